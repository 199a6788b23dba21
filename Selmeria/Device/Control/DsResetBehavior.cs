/*
 * Factory-resets a batch of devices in parallel and reports progress through a callback supplied
 * by the caller. Reset maps each address to its DsList.OneInfoList index, starts one BGW_Reset
 * worker per address, and then starts BGW_WebSocket, which sends the "running" and "complete" job
 * statuses. Each worker appends one entry to a shared status list under a static lock and drives
 * either the DSCI or the SDSCI library, chosen by device type. On the DSCI path it can first save
 * the network settings and restore them after the reset. Completion flows through each device's
 * isBackgroundWorkerFinish flag: BGW_Reset_compeleted sets it from the worker's result, and later
 * same-IP workers and BGW_WebSocket poll it.
 */
#pragma warning disable CS0169
#pragma warning disable CS1591
#pragma warning disable CS8602
#pragma warning disable CS8625
using System;
using System.ComponentModel;
using System.Threading;
using System.Net;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Selmeria.Device.TPEInformation;
using DSCI = Selmeria.Device.TPEInformation.DSCI;
using SDSCI = Selmeria.Device.TPEInformation.SDSCI;

namespace Selmeria.Device.Control
{
    /// <summary>
    /// Per-job state lives in instance fields: the index list, the status list, the callback and
    /// the reporting worker. State shared across threads lives in static fields: the status lock,
    /// the timeout and the MAC match fields. Static members are shared by every instance, so two
    /// instances running resets at the same time share the lock, CurrentMac, FindMatchDevice and
    /// FindMatchDeviceList.
    /// </summary>
    public class DsResetBehavior
    {
        /// <summary>
        /// Guards the append to _operationStatusList in BGW_Reset, where several reset workers run
        /// in parallel and List&lt;T&gt; is not safe for concurrent Add. Because the lock is
        /// static, one lock serves every instance of the class. Only the append and the read-back
        /// of the new entry happen inside it; the later status and message updates on that entry
        /// happen outside the lock.
        /// </summary>
        private static readonly object _opStatusLock = new object();
        
        /// <summary> Reboot will be timeout after 75 sec / restart = 1 min 15 sec
        /// </summary>
        private static int RestartTimeout = 75; 
        /// <summary>
        /// Holds indexes into DsList.OneInfoList, one per entry of the list passed to Reset, in
        /// call order. BGW_WebSocket compares its Count with the status list to know when every
        /// worker has registered, then walks it to poll each device's isBackgroundWorkerFinish
        /// flag. An address listed twice appears here twice.
        /// </summary>
        private List<int> ResetDsOneInfomationList;
        /// <summary>
        /// Signature of the progress callback. It takes an event type (only "JOB_STATUS" here), a
        /// status string ("start", "running" or "complete"), and the live status list, whose
        /// entries workers may still be changing while the callee holds it.
        /// </summary>
        public delegate void SetCallBack(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList);
        /// <summary>
        /// Must be assigned before Reset is called. Reset invokes it directly with no null check,
        /// so an unset callback throws there before any worker starts.
        /// </summary>
        public SetCallBack _setCallBack {get;set;}
        /// <summary>
        /// Holds one entry per reset worker. Workers append in the order they reach the lock, which
        /// need not match the input order. Each worker then updates the status and message of its
        /// own entry, and the same list object is passed to every callback.
        /// </summary>
        private List<IDDDeviceOperationStatus> _operationStatusList;
        /// <summary>
        /// Runs BGW_WebSocket once per Reset call. BackgroundWorker.RunWorkerAsync throws
        /// InvalidOperationException while the worker is still busy, so a second Reset on this
        /// instance must wait until the previous reporting pass has ended.
        /// </summary>
        BackgroundWorker webSocketWorker;
        /// <summary>
        /// Formatted MAC of the device most recently restarted. BGW_Reset writes it and
        /// enumsearchproc compares against it. It is static and unsynchronized, so with several
        /// workers it holds whichever device wrote last.
        /// </summary>
        static string CurrentMac;
        /// <summary>
        /// Set true by enumsearchproc when an enumerated device's MAC equals CurrentMac. BGW_Reset
        /// clears it to false after each restart.
        /// </summary>
        static bool FindMatchDevice;
        /// <summary>
        /// Search callback for the DSCI library. It copies the native DS_INFO that the pointer
        /// refers to, formats its mac bytes with DSCI.BYTEtoMAC and compares the text with
        /// CurrentMac. On a match it sets FindMatchDevice and returns 0; for any other device it
        /// returns 1. The comparison is on formatted strings, so both sides must come from
        /// BYTEtoMAC to be equal.
        /// </summary>
        private readonly DSCI.WNDENUMSEARCHPROC enumsearchproc = (intPtr) =>
        {
            // Marshal.PtrToStructure copies the unmanaged structure into a new managed DS_INFO
            // value, so later changes to the native memory do not affect searchItem.
            DSCI.DS_INFO? searchItem = (DSCI.DS_INFO?)Marshal.PtrToStructure(intPtr, typeof(DSCI.DS_INFO));
            
            if (searchItem != null && CurrentMac == DSCI.BYTEtoMAC(searchItem.Value.mac))
            {
                FindMatchDevice = true;
                return 0;
            }
            
            return 1;
        };

        /// <summary>
        /// Search callback for the SDSCI library, which matches against a list of MACs rather than
        /// a single one. For each enumerated SDS_INFO it walks FindMatchDeviceList, marks the first
        /// entry whose Mac equals the formatted device MAC, and returns 0. If no entry matches, it
        /// returns 1. Entries already marked are checked again, so a device reported twice leaves
        /// the flag true.
        /// </summary>
        private readonly SDSCI.WNDSDSCENUMSEARCHPROC enumsearchprocSdsci = (intPtr) =>
        {
            SDSCI.SDS_INFO? searchItem = (SDSCI.SDS_INFO?)Marshal.PtrToStructure(intPtr, typeof(SDSCI.SDS_INFO));
            

            if (searchItem != null)
            {
                // FindMatchDeviceList is static and is iterated here without the lock. It must not
                // be modified while an enumeration is running, or the foreach throws
                // InvalidOperationException.
                foreach(var i in FindMatchDeviceList)
                {
                    if (i.Mac == DSCI.BYTEtoMAC(searchItem.Value.mac))
                    {
                        Console.WriteLine("mac = {0}", DSCI.BYTEtoMAC(searchItem.Value.mac));
                        i.FindMatchDevice = true;
                        return 0;
                    }
                }
            }
   
            return 1;
        };

        /// <summary>
        /// Creates the empty index and status lists and wires BGW_WebSocket to the reporting worker
        /// once. Repeated Reset calls therefore reuse the same handler rather than stacking
        /// subscriptions.
        /// </summary>
        public DsResetBehavior()
        {
            ResetDsOneInfomationList = new List<int>();
            _operationStatusList = new List<IDDDeviceOperationStatus>();
            webSocketWorker = new BackgroundWorker() ;
            webSocketWorker.DoWork += new DoWorkEventHandler(BGW_WebSocket);
        }

        /// <summary>
        /// Starts a reset of every address in deviceAddressList and returns right away, before any
        /// device has been touched; results arrive later through _setCallBack. keepNetworkSetting
        /// is passed unchanged to every worker. Each address is resolved to its DsList.OneInfoList
        /// index, and that record then holds the device's worker and finish flag. An empty list
        /// still sends "start"; BGW_WebSocket then sees 0 == 0 and, after its short sleep, sends
        /// "running" and "complete".
        /// </summary>
        public int Reset(bool keepNetworkSetting, List<IDDDeviceAddress> deviceAddressList)
        {
            IDDDeviceAddress deviceAddress = new IDDDeviceAddress();
            var resetListLength = 0;
            // Both lists are cleared in place rather than replaced, so a caller that kept a
            // reference from an earlier callback sees them emptied.
            ResetDsOneInfomationList.Clear();
            _operationStatusList.Clear();
            //set job status.
            _setCallBack("JOB_STATUS", "start", _operationStatusList);
            // Runs on the caller's thread. Each iteration only creates and starts a worker, so the
            // loop itself does not block on device I/O.
            for (int i = 0; i < deviceAddressList.Count; i++)
            {
                // Collects the indexes of earlier entries that share this entry's IP, so that this
                // worker can wait for them first. Example: for [A at ip1, B at ip2, C at ip1], C
                // gets A's index, while A and B get empty lists. Only earlier entries are scanned,
                // so the first entry of a group never waits. A third repeat gets two indexes, one
                // per earlier match.
                List<int> duplicateResetIndex = new List<int>();
                for (int j = 0; j < i; j++)
                {
                    if (deviceAddressList[i].ipAddress == deviceAddressList[j].ipAddress)
                    {
                        // Resolves the earlier entry by both its IP and its MAC, so the index is
                        // whatever DsList maps that exact pair to.
                        int index = DsList.GetIndexByDeviceAddress(new IDDDeviceAddress {ipAddress = deviceAddressList[j].ipAddress, macAddress = deviceAddressList[j].macAddress});
                        duplicateResetIndex.Add(index);
                    }
                }
                // One IDDDeviceAddress object is reused and overwritten on every iteration. It
                // serves only the lookup; the worker argument takes deviceAddressList[i] itself.
                deviceAddress.ipAddress = deviceAddressList[i].ipAddress;
                deviceAddress.macAddress = deviceAddressList[i].macAddress;
                // resetListLength holds the DsList.OneInfoList index for this address. It is used
                // for every access below and is packed into the worker argument as the device
                // index.
                resetListLength = DsList.GetIndexByDeviceAddress(deviceAddress);
                (int, bool, IDDDeviceAddress, List<int>) arg = (resetListLength, keepNetworkSetting, deviceAddressList[i], duplicateResetIndex);
        
                // Added for every entry, duplicates included, so the count equals the number of
                // workers started and BGW_WebSocket's wait on the status count can be met.
                ResetDsOneInfomationList.Add(resetListLength);
                // A new BackgroundWorker is stored on the shared device record, replacing any
                // earlier one at that index. When the same address appears twice, the second
                // iteration replaces the first worker's reference, though both workers still run.
                DsList.OneInfoList[resetListLength].dsBackgroundWorker = new BackgroundWorker();
                // Cleared before the worker starts, so BGW_WebSocket and later duplicates wait for
                // this run rather than seeing a flag left true by an earlier reset. Workers for a
                // repeated address share this flag, so a later worker's wait ends when the earlier
                // worker's completion sets it.
                DsList.OneInfoList[resetListLength].isBackgroundWorkerFinish = false;
                DsList.OneInfoList[resetListLength].dsBackgroundWorker.DoWork += new DoWorkEventHandler(BGW_Reset);
                // The completed handler runs after BGW_Reset returns and turns its e.Result into
                // the finish flag. Without this handler no flag is ever set, and waiters run until
                // RestartTimeout.
                DsList.OneInfoList[resetListLength].dsBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGW_Reset_compeleted);
                // The tuple is boxed into DoWorkEventArgs.Argument, and BGW_Reset unpacks it by
                // position. The element order (index, keep flag, address, duplicate indexes) must
                // therefore match that deconstruction.
                DsList.OneInfoList[resetListLength].dsBackgroundWorker.RunWorkerAsync(arg);
            }
            // Started after all reset workers, so ResetDsOneInfomationList is complete before
            // BGW_WebSocket compares counts with it.
            webSocketWorker.RunWorkerAsync();
            // Always 1. Failures are reported per device through the status list, not through this
            // value.
            return 1;
        }
        /// <summary>
        /// Builds a new status record for one device. The address fields are copied from the
        /// argument. The model and server names come from the DsList record that
        /// GetDsOneInfoByDeviceAddress finds for that address. lastUpdatedTime is the current UTC
        /// time in the round-trip "o" format (ISO 8601 with fractional seconds). The record is not
        /// added to any list here; BGW_Reset does that under the lock.
        /// </summary>
        public IDDDeviceOperationStatus CreateDeviceOperationStatus(IDDDeviceAddress deviceAddress, string status, string key, string value)
        {
            IDDDeviceOperationStatus operationStatus = new IDDDeviceOperationStatus {message = new IDDDeviceOperationStatusMessage()};
            DsList.DsOneInfo dsOneInfomation = new DsList.DsOneInfo();
            dsOneInfomation = DsList.GetDsOneInfoByDeviceAddress(deviceAddress);
            operationStatus.ipAddress = deviceAddress.ipAddress;
            operationStatus.macAddress = deviceAddress.macAddress;
            operationStatus.modelName = dsOneInfomation.modelName;
            operationStatus.serverName = dsOneInfomation.serverName;
            operationStatus.status = status;
            // Set only at creation. BGW_Reset later updates status and message but never this
            // field, so it keeps the time the job entry was created.
            operationStatus.lastUpdatedTime = DateTime.UtcNow.ToString("o");
            operationStatus.message.key = key;
            operationStatus.message.value = value;
            return operationStatus;
        }
        /// <summary>
        /// Working copy of one device's network settings in BGW_Reset. When settings are kept, it
        /// is filled from the device before the factory reset and then written back field by field.
        /// </summary>
        public class NetworkSetting
        {
            public string modelName { get; set; }
            public IDDDeviceAddress DeviceAddress { get; set; }
            public Ipv4Configuration ipv4Configuration { get; set; }
            public Ipv6Configuration ipv6Configuration { get; set; }
        }

        /// <summary>
        /// IPv4 values as the DSCI calls return and accept them, held as raw uint values and passed
        /// through unchanged. ipConfigOption takes ConfigOptionStatic (0) or ConfigOptionIPv4DHCP
        /// (1).
        /// </summary>
        public class Ipv4Configuration
        {
            public const int ConfigOptionStatic = 0;
            public const int ConfigOptionIPv4DHCP = 1;
            public int ipConfigOption { get; set; }
            public uint ipAddress {get;set;}
            public uint netmask {get;set;}
            public uint gateway {get;set;}
            public uint dns1 {get;set;}
            public uint dns2 {get;set;}
        }

        /// <summary>
        /// IPv6 values. ipAddress and gateway are text for IPAddress.Parse, prefix is a 16-bit
        /// length, and ipConfigOption is one of the three ConfigOption constants (static 0, auto 1,
        /// disabled 2).
        /// </summary>
        public class Ipv6Configuration
        {
            public const int ConfigOptionStatic = 0;
            public const int ConfigOptionAuto = 1;
            public const int ConfigOptionDisable = 2;
            public int ipConfigOption { get; set; }
            public string ipAddress {get;set;}
            /// <summary>
            /// Stored after a byte swap. BGW_Reset swaps it when reading from the device and swaps
            /// it again when writing it back.
            /// </summary>
            public UInt16 prefix {get;set;}
            public string gateway {get;set;}
        }

        /// <summary>
        /// One MAC that the SDSCI search callback looks for. Mac is compared with BYTEtoMAC output,
        /// and FindMatchDevice is set true when a device with that MAC is enumerated.
        /// </summary>
        public class FindDeviceByMac
        {
            public int index {get;set;}
            public bool FindMatchDevice {get;set;}
            public string Mac {get;set;}
        }
        /// <summary>
        /// Runs after each BGW_Reset and turns its outcome into the device's
        /// isBackgroundWorkerFinish flag. The flag is set only when the worker ended without an
        /// unhandled exception and stored its device index in e.Result. Otherwise the flag stays
        /// false, and anything polling it waits until RestartTimeout.
        /// </summary>
        public void BGW_Reset_compeleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error holds an exception that escaped BGW_Reset, for example one from code before
            // its try block. It is only logged, so the device stays unfinished. Returning here
            // also avoids reading e.Result, which throws when e.Error is set.
            if (e.Error != null)
            {
                Console.WriteLine(e.Error.ToString());
                return;
            }

            try
            {
                // Recheck for null
                if (e.Result == null)
                    return;

                // Retrieve the int result
                int resultIndex = (int)e.Result;

                Console.WriteLine("BGW_Reset_compeleted " + resultIndex.ToString());
                // The result is the device index, so this marks the same DsList record that
                // BGW_WebSocket and duplicate workers poll. An index no longer present in
                // OneInfoList throws and lands in the catch below.
                DsList.OneInfoList[resultIndex].isBackgroundWorkerFinish = true;
            }
            catch (Exception){
                // Exceptions from the cast or the list index are swallowed after one log line,
                // leaving the flag unset.
                Console.WriteLine("Unfinished but refresh the web...");}
        }

        /// <summary>
        /// Static list read by enumsearchprocSdsci. Each FindDeviceByMac entry records a MAC to
        /// look for and whether it has been seen.
        /// </summary>
        private static List<FindDeviceByMac> FindMatchDeviceList = new List<FindDeviceByMac> {};

        /// <summary>
        /// Worker body for one device. It registers a "running" status and waits for earlier resets
        /// of the same IP. It then resets the device through DSCI (TPE2) or SDSCI (TPE3) and
        /// updates its status entry with the outcome. Every failure return and the normal end set
        /// e.Result to the device index first, so the completed handler marks the device finished.
        /// Paths that return without it (no device record, unknown dsci_type, or a caught
        /// exception) leave the entry at "running" and the flag false.
        /// </summary>
        public void BGW_Reset(object? sender, DoWorkEventArgs e)
        {
            (int devIndex, bool keepNetworkSetting, IDDDeviceAddress replaceDeviceAddress, List<int> duplicateResetIndex) = ((int, bool , IDDDeviceAddress, List<int>))e.Argument;

            // DeviceAddress keeps the caller's address for the entries added after the restart.
            // The IPv4 and IPv6 parts start empty and are filled only when keepNetworkSetting is
            // true.
            NetworkSetting resetNetworkSettingIP = new NetworkSetting() 
            {
                DeviceAddress = replaceDeviceAddress,
                ipv4Configuration = new Ipv4Configuration() ,
                ipv6Configuration = new Ipv6Configuration() ,
            };

            IDDDeviceOperationStatus operationStatus;
            int arrayIndex = 0;
            //append new job status.
            lock (_opStatusLock)
            {
                IDDDeviceOperationStatus operationStatusTmp = new IDDDeviceOperationStatus();
                operationStatusTmp = CreateDeviceOperationStatus(replaceDeviceAddress, "running", "CMD_RESET_PROCESS", "Reset - Processing");
                // arrayIndex is the position this worker's entry takes. Reading it and adding
                // under the same lock keeps another worker's Add from landing between the two, so
                // _operationStatusList[arrayIndex] is this worker's own entry.
                arrayIndex = _operationStatusList.Count;
                _operationStatusList.Add(operationStatusTmp);
                operationStatus = _operationStatusList[arrayIndex];
            }

            // The status entry is added before this check, so the count BGW_WebSocket waits for is
            // still reached. The check sits outside the try, so an out-of-range devIndex throws
            // from here and reaches the completed handler as e.Error.
            if(DsList.OneInfoList.Count == 0 || DsList.OneInfoList[devIndex] == null)
                return;

            // Waits in turn for each earlier reset of the same IP, polling its finish flag once a
            // second. Each wait gives up after RestartTimeout + 1 seconds: with 75, timer reaches
            // 76 before the check ends the loop. The worker then goes ahead anyway. With k earlier
            // duplicates, the total wait can reach k × 76 seconds.
            for(int i = 0; i < duplicateResetIndex.Count; i++)
            {
                int timer = 0;
                try
                {
                    while (!DsList.OneInfoList[duplicateResetIndex[i]].isBackgroundWorkerFinish)
                    {
                        Thread.Sleep(1000);
                        timer++;
                        if(timer > RestartTimeout)
                            break;
                    }
                }
                catch (Exception){
                    Console.WriteLine("Unfinished but refresh the web...");
                    // An exception from the index lookup ends all duplicate waiting, not just the
                    // current wait, and the reset goes ahead.
                    break;
                }
            }

            // Tells the finally block whether a DSCI session is open. Only the TPE2 path ever sets
            // it, so the finally logs out only there.
            bool loggedIn = false;
            try
            {
                int returnCode;
                // The device's library type picks the protocol. DSCI_TYPE_TPE2 uses the DSCI calls
                // and saves and restores the network settings in this method. DSCI_TYPE_TPE3 uses
                // SDSCI, whose factory-default call takes the keep-network choice as an argument.
                switch (DsList.OneInfoList[devIndex].suppInfo.dsci_type)
                {
                    case (int)DSCIReturnCode.DSCI_TYPE_TPE2:
                    {
                        // loggedIn is set straight after the login call, so the finally block logs
                        // out on every early return or exception below.
                        returnCode = DSCI.dsc_Login_Express(DsList.OneInfoList[devIndex].ds_handle, DsList.OneInfoList[devIndex].userName, DsList.OneInfoList[devIndex].password);
                        loggedIn = true;
                        // The unsafe block allows the addresses of local uint, int and struct
                        // variables to be passed to the DSCI getters as out pointers.
                        unsafe
                        {
                            // With keepNetworkSetting, the current settings are read from the
                            // device here, before dsc_SetToFactoryDefault below, so the saved
                            // values are the pre-reset ones. They are written back after the
                            // factory reset and before dsc_SaveAndRestart. Any failed read returns
                            // before the reset is issued, which leaves the device unreset.
                            if (keepNetworkSetting)
                            {
                                // The IPv4 mode is always restored as static; the device's
                                // previous mode is not read.
                                resetNetworkSettingIP.ipv4Configuration.ipConfigOption = Ipv4Configuration.ConfigOptionStatic;
                                resetNetworkSettingIP.ipv6Configuration.ipConfigOption = Ipv6Configuration.ConfigOptionAuto;
                                //check new netmask / DHCP mode on Dual LAN / LAN2 or not
                                if ((DsIDMap.GetModelFlag(DsList.OneInfoList[devIndex].suppInfo.dsinfo, DsList.OneInfoList[devIndex].ds_info.apid, DsList.OneInfoList[devIndex].ds_info.hwid) & (UInt32)ModelFlag.MF_SUPPORT_MULTINET) != 0)
                                {
                                    // Devices whose model flags include MF_SUPPORT_MULTINET take
                                    // this branch and read netmask, gateway and DNS one call at a
                                    // time. The else branch reads netmask and gateway together
                                    // through dsc_GetIfConfig, reads DNS, and can also read IPv6
                                    // values. This branch reads no IPv6 settings.
                                    uint netmask;
                                    /* (1) netmask */
                                    returnCode = DSCI.dsc_GetNetmask(DsList.OneInfoList[devIndex].ds_handle, 255, &netmask);

                                    // Each DSCI read and write in the keep-IP and factory-default
                                    // steps follows this pattern. DSC_NOERR continues. Any other
                                    // code maps to a message key naming the step and the cause:
                                    // TOUT for DSCE_TIMEOUT, SOCKET for DSCE_SOCKET, PARAM for
                                    // DSCE_PARAM and FAIL for anything else. The entry is then
                                    // marked "failed" and the worker returns with e.Result set.
                                    if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                    {
                                        switch (returnCode)
                                        {
                                            case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_TOUT";
                                                operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_SOCKET:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_SOCKET";
                                                operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_PARAM:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_PARAM";
                                                operationStatus.message.value = "Reset - Error in IPV4 netmask. Please check the IP configuration in device before processing further.";
                                                break;

                                            default:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_FAIL";
                                                operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                break;
                                        }
                                        // Setting Result before returning lets the completed
                                        // handler mark this device finished, so waiters move on at
                                        // once instead of timing out. The finally block still logs
                                        // out.
                                        e.Result = devIndex;
                                        return;
                                    }

                                    resetNetworkSettingIP.ipv4Configuration.netmask = netmask;


                                    uint gateway;
                                    /* (2) gateway */
                                    returnCode = DSCI.dsc_GetGateway(DsList.OneInfoList[devIndex].ds_handle, 255, &gateway);

                                    if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                    {
                                        switch (returnCode)
                                        {
                                            case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_GATEWAY_TOUT";
                                                operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_SOCKET:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_GATEWAY_SOCKET";
                                                operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_PARAM:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_GATEWAY_PARAM";
                                                operationStatus.message.value = "Reset - Error in IPV4 gateway. Please check the IP configuration in device before processing further.";
                                                break;

                                            default:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_GATEWAY_FAIL";
                                                operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                break;
                                        }
                                        e.Result = devIndex;
                                        return;
                                    }
                                    resetNetworkSettingIP.ipv4Configuration.gateway = gateway;

                                    uint dns1;
                                    uint dns2;
                                    /* (3) dns */
                                    returnCode = DSCI.dsc_GetDNS(DsList.OneInfoList[devIndex].ds_handle, 255, &dns1, &dns2);

                                    if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                    {
                                        switch (returnCode)
                                        {
                                            case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_DNS_TOUT";
                                                operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_SOCKET:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_DNS_SOCKET";
                                                operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_PARAM:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_DNS_PARAM";
                                                operationStatus.message.value = "Reset - Error in IPV4 DNS. Please check the IP configuration in device before processing further.";
                                                break;

                                            default:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_DNS_FAIL";
                                                operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further..";
                                                break;
                                        }
                                        e.Result = devIndex;
                                        return;
                                    }
                                    resetNetworkSettingIP.ipv4Configuration.dns1 = dns1;
                                    resetNetworkSettingIP.ipv4Configuration.dns2 = dns2;
                                }
                                else
                                {
                                    int ifaceIndex;
                                    uint dns1;
                                    uint dns2;
                                    // ifconfig is filled by dsc_GetIfConfig through its address.
                                    DSCI.IFCONFIGINFO ifconfig = new DSCI.IFCONFIGINFO();
                                    /* (1) netmask & gateway */
                                    returnCode = DSCI.dsc_GetIfConfig(DsList.OneInfoList[devIndex].ds_handle, 2, &ifaceIndex, &ifconfig);

                                    if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                    {
                                        switch (returnCode)
                                        {
                                            case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_GATEWAY_TOUT";
                                                operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_SOCKET:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_GATEWAY_SOCKET";
                                                operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_PARAM:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_GATEWAY_PARAM";
                                                operationStatus.message.value = "Reset - Error in IPV4 netmask & gateway. Please check the IP configuration in device before processing further.";
                                                break;

                                            default:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_GATEWAY_FAIL";
                                                operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                break;
                                        }
                                        e.Result = devIndex;
                                        return;
                                    }
                                    // Only netmask and gateway are taken from the interface
                                    // record. The IPv4 address itself comes from the discovery
                                    // record further down.
                                    resetNetworkSettingIP.ipv4Configuration.netmask = ifconfig.netmask;
                                    resetNetworkSettingIP.ipv4Configuration.gateway = ifconfig.gateway;

                                    // DNS is read the same way, with the same message keys, in
                                    // both branches, so a DNS failure is reported the same way
                                    // whichever branch ran.
                                    returnCode = DSCI.dsc_GetDNS(DsList.OneInfoList[devIndex].ds_handle, 255, &dns1, &dns2);
                                    if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                    {
                                        switch (returnCode)
                                        {
                                            case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_DNS_TOUT";
                                                operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_SOCKET:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_DNS_SOCKET";
                                                operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                break;

                                            case (int)DSCIReturnCode.DSCE_PARAM:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_DNS_PARAM";
                                                operationStatus.message.value = "Reset - Error in IPV4 DNS. Please check the IP configuration in device before processing further.";
                                                break;

                                            default:
                                                operationStatus.status = "failed";
                                                operationStatus.message.key = "CMD_RESET_IPV4_DNS_FAIL";
                                                operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further..";
                                                break;
                                        }
                                        e.Result = devIndex;
                                        return;
                                    }
                                    resetNetworkSettingIP.ipv4Configuration.dns1 = dns1;
                                    resetNetworkSettingIP.ipv4Configuration.dns2 = dns2;
                                    /* (2) ipv6 related */
                                    if (DsList.OneInfoList[devIndex].support_ipv6)
                                    {
                                        UInt16 prefix;
                                        byte[] gateway = new byte[16];
                                        // Read only when the device record reports IPv6 support.
                                        // The prefix and gateway reads must then both succeed;
                                        // either failure stops the worker before the reset.
                                        returnCode = DSCI.dsc_GetPrefix_V6(DsList.OneInfoList[devIndex].ds_handle, 255, &prefix);
                                        if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                        {
                                            switch (returnCode)
                                            {
                                                case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PREFIX_TOUT";
                                                    operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_SOCKET:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PREFIX_SOCKET";
                                                    operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_PARAM:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PREFIX_PARAM";
                                                    operationStatus.message.value = "Reset - Error in IPV6 prefix. Please check the IP configuration in device before processing further.";
                                                    break;

                                                default:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PREFIX_FAIL";
                                                    operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                    break;
                                            }
                                            e.Result = devIndex;
                                            return;
                                        }
                                        // ReverseEndianness swaps the two bytes, so a raw 0x4000
                                        // is stored as 0x0040 (64). The write path swaps it again,
                                        // so the device receives the same byte layout it returned.
                                        resetNetworkSettingIP.ipv6Configuration.prefix = BinaryPrimitives.ReverseEndianness(prefix);
                                        // gateway is a managed 16-byte array, so it is passed
                                        // directly rather than by pointer.
                                        returnCode = DSCI.dsc_GetGateway_V6(DsList.OneInfoList[devIndex].ds_handle, 255, gateway);
                                        if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                        {
                                            switch (returnCode)
                                            {
                                                case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_GATEWAY_TOUT";
                                                    operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_SOCKET:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_GATEWAY_SOCKET";
                                                    operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_PARAM:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_GATEWAY_PARAM";
                                                    operationStatus.message.value = "Reset - Error in IPV6 gateway. Please check the IP configuration in device before processing further.";
                                                    break;

                                                default:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_GATEWAY_FAIL";
                                                    operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                    break;
                                            }
                                            e.Result = devIndex;
                                            return;
                                        }
                                        // Finds the index of the first zero byte, or 16 if there
                                        // is none; below, only whether it is 0 matters. Example:
                                        // bytes starting with 0x00 give i = 0 and an empty gateway
                                        // string, while bytes starting with 0xFE give i ≥ 1, and
                                        // the address is then formatted with IPAddress.
                                        int i = 0;
                                        for (i = 0; i < 16; i++)
                                        {
                                            if (gateway[i] == 0)
                                                break;
                                        }
                                        string ipV6Gateway;
                                        if (i == 0)
                                        {
                                            ipV6Gateway = "";
                                        }
                                        else
                                        {
                                            // A 16-byte array makes IPAddress an IPv6 address.
                                            // ToString gives its standard text form, which
                                            // IPAddress.Parse reads back on the write path.
                                            ipV6Gateway = new IPAddress(gateway).ToString();
                                        }
                                        resetNetworkSettingIP.ipv6Configuration.gateway = ipV6Gateway;

                                    }
                                }

                                // The IPv4 address to restore comes from the discovery record, not
                                // from the device. When bit 1 (value 2) of from_ip_flag is set,
                                // pseudo_ip_addr2 is used; otherwise pseudo_ip_addr is used. The
                                // same bit picks mac2 or mac after the restart.
                                if ((DsList.OneInfoList[devIndex].ds_info.from_ip_flag & 2) != 0)
                                {
                                    resetNetworkSettingIP.ipv4Configuration.ipAddress = DsList.OneInfoList[devIndex].ds_info.pseudo_ip_addr2;
                                }
                                else
                                {
                                    resetNetworkSettingIP.ipv4Configuration.ipAddress = DsList.OneInfoList[devIndex].ds_info.pseudo_ip_addr;
                                }
                            }

                            // Issued for both keep and non-keep resets. With keepNetworkSetting,
                            // the saved values are applied after this call and before
                            // dsc_SaveAndRestart. A failure returns before any setting is written
                            // back or the restart is requested.
                            returnCode = DSCI.dsc_SetToFactoryDefault(DsList.OneInfoList[devIndex].ds_handle);
                            if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                            {
                                switch (returnCode)
                                {
                                    case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_TOUT";
                                        operationStatus.message.value = "Reset - Session timeout. Please retry.";
                                        break;

                                    case (int)DSCIReturnCode.DSCE_SOCKET:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_SOCKET";
                                        operationStatus.message.value = "Reset - Unable to connect. Please check the network.";
                                        break;

                                    case (int)DSCIReturnCode.DSCE_PARAM:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_PARAM";
                                        operationStatus.message.value = "Reset - Input value does not comply to. Please check and retry.";
                                        break;

                                    default:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_FAIL";
                                        operationStatus.message.value = "Reset - Unknown error occured. Please retry.";
                                        break;
                                }
                                e.Result = devIndex;
                                return;
                            }

                            // Writes the saved settings back in a fixed order: IPv4 address,
                            // netmask, gateway, IPv4 mode, then the IPv6 address, prefix and
                            // gateway. The first failing call stops the sequence, so later values
                            // are not written and dsc_SaveAndRestart is not reached.
                            if (keepNetworkSetting)
                            {
                                returnCode = DSCI.dsc_SetIP(DsList.OneInfoList[devIndex].ds_handle, 255, resetNetworkSettingIP.ipv4Configuration.ipAddress);

                                if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                {
                                    switch (returnCode)
                                    {
                                        case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_TOUT";
                                            operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;

                                        case (int)DSCIReturnCode.DSCE_SOCKET:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_SOCKET";
                                            operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;

                                        case (int)DSCIReturnCode.DSCE_PARAM:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_PARAM";
                                            operationStatus.message.value = "Reset - Error in IPV4 address. Please check the IP configuration in device before processing further.";
                                            break;

                                        default:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_FAIL";
                                            operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    e.Result = devIndex;
                                    return;
                                }

                                // The netmask and gateway written here are the raw uint values
                                // from the earlier reads, passed through unchanged.
                                returnCode = DSCI.dsc_SetNetmask(DsList.OneInfoList[devIndex].ds_handle, 255, resetNetworkSettingIP.ipv4Configuration.netmask);


                                if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                {
                                    switch (returnCode)
                                    {
                                        case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_TOUT";
                                            operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;

                                        case (int)DSCIReturnCode.DSCE_SOCKET:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_SOCKET";
                                            operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;

                                        case (int)DSCIReturnCode.DSCE_PARAM:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_PARAM";
                                            operationStatus.message.value = "Reset - Error in IPV4 netmask. Please check the IP configuration in device before processing further.";
                                            break;

                                        default:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_NETMASK_FAIL";
                                            operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    e.Result = devIndex;
                                    return;
                                }

                                returnCode = DSCI.dsc_SetGateway(DsList.OneInfoList[devIndex].ds_handle, 255, resetNetworkSettingIP.ipv4Configuration.gateway);


                                if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                {
                                    switch (returnCode)
                                    {
                                        case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_GATEWAY_TOUT";
                                            operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;

                                        case (int)DSCIReturnCode.DSCE_SOCKET:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_GATEWAY_SOCKET";
                                            operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;

                                        case (int)DSCIReturnCode.DSCE_PARAM:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_GATEWAY_PARAM";
                                            operationStatus.message.value = "Reset - Error in IPV4 gateway. Please check the IP configuration in device before processing further.";
                                            break;

                                        default:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPV4_GATEWAY_FAIL";
                                            operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    e.Result = devIndex;
                                    return;
                                }
                                // Applies the mode chosen when the settings were read,
                                // ConfigOptionStatic (0).
                                returnCode = DSCI.dsc_SetIPConfig(DsList.OneInfoList[devIndex].ds_handle, 255, resetNetworkSettingIP.ipv4Configuration.ipConfigOption);

                                if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                {
                                    switch (returnCode)
                                    {
                                        case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPConfig_TOUT";
                                            operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;

                                        case (int)DSCIReturnCode.DSCE_SOCKET:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPConfig_SOCKET";
                                            operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;

                                        case (int)DSCIReturnCode.DSCE_PARAM:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPConfig_PARAM";
                                            operationStatus.message.value = "Reset - Error in IPV4 config option. Please check the IP configuration in device before processing further.";
                                            break;

                                        default:
                                            operationStatus.status = "failed";
                                            operationStatus.message.key = "CMD_RESET_IPConfig_FAIL";
                                            operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    e.Result = devIndex;
                                    return;
                                }


                                // IPv6 values are written only when the device supports IPv6 and
                                // ipv6Configuration.ipAddress is non-null. The prefix and gateway
                                // writes sit inside that address check, so they depend on it as
                                // well.
                                if (DsList.OneInfoList[devIndex].support_ipv6)
                                {
                                    if (resetNetworkSettingIP.ipv6Configuration.ipAddress != null)
                                    {
                                        byte[] ipv6Address;
                                        // IPAddress.Parse throws FormatException on text that is
                                        // not an address. That exception reaches the catch below,
                                        // which logs it and leaves the status at "running".
                                        ipv6Address = IPAddress.Parse(resetNetworkSettingIP.ipv6Configuration.ipAddress).GetAddressBytes();
                                        returnCode = DSCI.dsc_SetIP_V6(DsList.OneInfoList[devIndex].ds_handle, 255, ipv6Address);
                                        if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                        {
                                            switch (returnCode)
                                            {
                                                case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_TOUT";
                                                    operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_SOCKET:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_SOCKET";
                                                    operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_PARAM:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PARAM";
                                                    operationStatus.message.value = "Reset - Error in IPV6 address. Please check the IP configuration in device before processing further.";
                                                    break;

                                                default:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_FAIL";
                                                    operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                    break;
                                            }
                                            e.Result = devIndex;
                                            return;
                                        }

                                        UInt16 prefix;
                                        byte[] netmask;
                                        // Swaps the bytes back, so a stored 64 (0x0040) is sent as
                                        // 0x4000, the layout dsc_GetPrefix_V6 returned.
                                        prefix = BinaryPrimitives.ReverseEndianness((UInt16)resetNetworkSettingIP.ipv6Configuration.prefix);
                                        returnCode = DSCI.dsc_SetPrefix_V6(DsList.OneInfoList[devIndex].ds_handle, 255, prefix);
                                        if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                        {
                                            switch (returnCode)
                                            {
                                                case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PREFIX_TOUT";
                                                    operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_SOCKET:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PREFIX_SOCKET";
                                                    operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_PARAM:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PREFIX_PARAM";
                                                    operationStatus.message.value = "Reset - Error in IPV6 prefix. Please check the IP configuration in device before processing further.";
                                                    break;

                                                default:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_PREFIX_FAIL";
                                                    operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                    break;
                                            }
                                            e.Result = devIndex;
                                            return;
                                        }
                                        // The gateway text is parsed into its 16 address bytes and
                                        // sent as an array. The local named netmask holds these
                                        // gateway bytes.
                                        netmask = IPAddress.Parse(resetNetworkSettingIP.ipv6Configuration.gateway).GetAddressBytes();
                                        returnCode = DSCI.dsc_SetGateway_V6(DsList.OneInfoList[devIndex].ds_handle, 255, netmask);
                                        if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                        {
                                            switch (returnCode)
                                            {
                                                case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_GATEWAY_TOUT";
                                                    operationStatus.message.value = "Reset - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_SOCKET:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_GATEWAY_SOCKET";
                                                    operationStatus.message.value = "Reset - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                    break;

                                                case (int)DSCIReturnCode.DSCE_PARAM:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_GATEWAY_PARAM";
                                                    operationStatus.message.value = "Reset - Error in IPV6 gateway. Please check the IP configuration in device before processing further.";
                                                    break;

                                                default:
                                                    operationStatus.status = "failed";
                                                    operationStatus.message.key = "CMD_RESET_IPV6_GATEWAY_FAIL";
                                                    operationStatus.message.value = "Reset - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                    break;
                                            }
                                            e.Result = devIndex;
                                            return;
                                        }
                                    }
                                }
                            }

                            returnCode = DSCI.dsc_SaveAndRestart(DsList.OneInfoList[devIndex].ds_handle);

                            // The session is closed right after the save-and-restart call,
                            // whatever its result. loggedIn is cleared first, so the finally block
                            // does not log out a second time.
                            loggedIn = false;
                            DSCI.dsc_Logout(DsList.OneInfoList[devIndex].ds_handle);

                            // A restart failure only updates the status. Unlike the steps above,
                            // it does not return, so control falls through to e.Result = devIndex
                            // at the end and the device is still marked finished. DSCE_PARAM has
                            // no case here and maps to CMD_RESET_RESTART_FAIL.
                            if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                            {
                                switch (returnCode)
                                {
                                    case (int)DSCIReturnCode.DSCE_TIMEOUT:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_RESTART_TOUT";
                                        operationStatus.message.value = "Reset - Session timeout while trying to restart. Please restart the device manually.";
                                        break;

                                    case (int)DSCIReturnCode.DSCE_SOCKET:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_RESTART_SOCKET";
                                        operationStatus.message.value = "Reset - Unable to connect while trying to restart. Please restart the device manually.";
                                        break;

                                    default:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_RESTART_FAIL";
                                        operationStatus.message.value = "Reset - Unknown error occured while trying to restart. Please restart the device manually.";
                                        break;
                                }
                            }
                            else
                            {
                                // The MAC and CurrentMac follow the same bit 1 of from_ip_flag as
                                // the address choice above, so mac2 goes with pseudo_ip_addr2.
                                // newMac is assigned the record's array itself, not a copy of its
                                // bytes.
                                byte[] newMac = new byte[6];
                                if ((DsList.OneInfoList[devIndex].ds_info.from_ip_flag & 2) != 0)
                                {
                                    CurrentMac = DSCI.BYTEtoMAC(DsList.OneInfoList[devIndex].ds_info.mac2);
                                    newMac = DsList.OneInfoList[devIndex].ds_info.mac2;
                                }
                                else
                                {
                                    CurrentMac = DSCI.BYTEtoMAC(DsList.OneInfoList[devIndex].ds_info.mac);
                                    newMac = DsList.OneInfoList[devIndex].ds_info.mac;
                                }

                                /* Sync with dsc_FindAll(). */
                                if ((DsList.OneInfoList[devIndex].ds_info.flag & 1) == 0)
                                {
                                    // When bit 0 of ds_info.flag is clear, DoSetIpNetEntry and
                                    // DoSetIpForwardEntry are called with the caller's IP
                                    // (converted by IPStringToInt), newMac and host_ip_addr before
                                    // polling. The matching delete calls undo them after the poll.
                                    DSCI.DoSetIpNetEntry(DSCI.IPStringToInt(resetNetworkSettingIP.DeviceAddress.ipAddress), newMac, DsList.OneInfoList[devIndex].ds_info.host_ip_addr);
                                    // 4294967295 is uint.MaxValue, with all 32 bits set.
                                    DSCI.DoSetIpForwardEntry(DSCI.IPStringToInt(resetNetworkSettingIP.DeviceAddress.ipAddress), 4294967295, DsList.OneInfoList[devIndex].ds_info.host_ip_addr, DsList.OneInfoList[devIndex].ds_info.host_ip_addr, 1);
                                }

                                // Polls the device with dsc_GetKernelInfo once a second for at
                                // most 15 rounds, stopping at the first failed call. Success is
                                // reported after the loop in either case, so the result is the
                                // same whether the device stopped answering or answered all 15
                                // checks.
                                int timer = 0;
                                do
                                {
                                    Thread.Sleep(1000);
                                    
                                    DSCI.KERNELINFO kernelInfo = new DSCI.KERNELINFO();
                                    // The library timeout is set to (5000, 12) only around this
                                    // probe and to (1000, 15) right after it, so the latter values
                                    // are in force once the loop ends.
                                    DSCI.dsc_LibSetTimeout(DsList.OneInfoList[devIndex].ds_handle, 5000, 12);
                                    returnCode = DSCI.dsc_GetKernelInfo(DsList.OneInfoList[devIndex].ds_handle, ref kernelInfo);
                                    DSCI.dsc_LibSetTimeout(DsList.OneInfoList[devIndex].ds_handle, 1000, 15);

                                    //device no longer responds
                                    if (returnCode != (int)DSCIReturnCode.DSC_NOERR)
                                        break;
                                    
                                    timer++;
                                } while (timer < 15);//wait max 15 second

                                // Cleared for the next search that compares against CurrentMac.
                                FindMatchDevice = false;
                                
                                Console.WriteLine("CMD_RESET_RESTART");
                                // Success here means the restart call returned DSC_NOERR and the
                                // poll ended. This method does not wait for the device to come
                                // back.
                                operationStatus.status = "succeed";
                                operationStatus.message.key = "CMD_RESET_OK";
                                operationStatus.message.value = "Reset - Succeeded";

                                // Removes the entries added before polling, using the same IP,
                                // host address and MAC and the same flag check.
                                if ((DsList.OneInfoList[devIndex].ds_info.flag & 1) == 0)
                                {
                                    DSCI.DoDeleteIpForwardEntry(DSCI.IPStringToInt(resetNetworkSettingIP.DeviceAddress.ipAddress));
                                    DSCI.DoDeleteIpNetEntry(DSCI.IPStringToInt(resetNetworkSettingIP.DeviceAddress.ipAddress), DsList.OneInfoList[devIndex].ds_info.host_ip_addr, newMac);
                                }
                            }
                        }
                        break;
                    }

                    // The SDSCI path logs in, requests the factory default with the keep-network
                    // choice passed to the device, polls until the device stops answering, and
                    // then waits a fixed time. No DSCI session is opened, so loggedIn stays false
                    // and the finally block does not log out.
                    case (int)DSCIReturnCode.DSCI_TYPE_TPE3:
                    {
                        int returnCode2;
                        SDSCI.LOGIN login = new SDSCI.LOGIN();
                        SDSCI.LOGIN_RESPONSE response2 = new SDSCI.LOGIN_RESPONSE();

                        {
                            login.username = DsList.OneInfoList[devIndex].userName;
                            login.password = DsList.OneInfoList[devIndex].password;
                            //Login
                            returnCode2 = SDSCI.sdsc_Login(DsList.OneInfoList[devIndex].ds_handle, login, ref response2);
                            // A failed login is only logged. The factory-default call still runs,
                            // and its own return code decides the outcome.
                            if (returnCode2 != (int)DSCIReturnCode.DSC_NOERR)
                            {
                                Console.WriteLine("sdsc_Login failed returnCode = {0}", returnCode2);
                            }
                        }
                        SDSCI.LOAD_FACTORY_DEFAULT_RESPONSE loadFactoryDefaultResponse = new SDSCI.LOAD_FACTORY_DEFAULT_RESPONSE();

                        {
                            //sdsc_LoadFactoryDefault
                            if (keepNetworkSetting)
                            {
                                // Unlike TPE2, keeping the network settings is left to the device
                                // through the mode argument; no settings are read or restored on
                                // this path.
                                returnCode2 = SDSCI.sdsc_LoadFactoryDefault(DsList.OneInfoList[devIndex].ds_handle, (int)SDSCI.ENUM_SDSCI_KEEP_NETWORK_SETTING.SDSCI_KEEP_NETWORK_SETTING, ref loadFactoryDefaultResponse);
                            }
                            else
                            {
                                returnCode2 = SDSCI.sdsc_LoadFactoryDefault(DsList.OneInfoList[devIndex].ds_handle, (int)SDSCI.ENUM_SDSCI_KEEP_NETWORK_SETTING.SDSCI_LOAD_FACTORY_DEFAULT, ref loadFactoryDefaultResponse);
                            }
                            

                            // SDSCI failures have their own mapping, which adds cases for
                            // unsupported, library, not-logged-in and permission errors. As on the
                            // TPE2 path, the worker returns with e.Result set.
                            if (returnCode2 != (int)DSCIReturnCode.DSC_NOERR)
                            {
                                switch (returnCode2)
                                {
                                    case (int)DSCIReturnCode.DSCE_UNSUPPORTED:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_REQUEST";
                                        operationStatus.message.value = "Reset - The device does not support the feature.";
                                        break;

                                    case (int)DSCIReturnCode.DSCE_LIB_INITIAL:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_LIB_INIT";
                                        operationStatus.message.value = "Reset - Unable to reset. Please retry.";
                                        break;

                                    case (int)DSCIReturnCode.DSCE_LIB_PERFORM:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_LIB_PERFORM";
                                        operationStatus.message.value = "Reset - Unable to reset. Please retry.";
                                        break;

                                   case -6:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_PARAM";
                                        operationStatus.message.value = "Reset - Input value does not comply to. Please check and retry.";
                                        break;

                                   case (int)DSCIReturnCode.DSCE_NOT_LOGIN:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_NOT_LOGIN";
                                        operationStatus.message.value = "Reset - You have not logged in or the login session timeout. ";
                                        break;

                                   case (int)DSCIReturnCode.DSCE_PERMISSION:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_PERMISSION";
                                        operationStatus.message.value = "Reset - Insufficient permission.";
                                        break;

                                    default:
                                        operationStatus.status = "failed";
                                        operationStatus.message.key = "CMD_RESET_FACTORY_DEFAULT_FAIL";
                                        operationStatus.message.value = "Reset - Unknown error occured while trying to restart. Please restart the device manually.";
                                        break;
                                }
                                e.Result = devIndex;
                                return;
                            }


                        }

                        // Polls sdsc_GetLoginInfo once a second for up to 15 rounds and stops at
                        // the first failed call.
                        int timeout = 0;
                        do
                        {
                            Thread.Sleep(1000);
                            SDSCI.LOGIN_PAGE loginInfo = new SDSCI.LOGIN_PAGE();
                            loginInfo.login_message = "";
                            loginInfo.server_name = "";
                            // The poll ends at the first failed call or after 15 successful
                            // rounds, whichever comes first. Either way, control continues to the
                            // same success path.
                            returnCode2 = SDSCI.sdsc_GetLoginInfo(DsList.OneInfoList[devIndex].ds_handle, ref loginInfo);
                            
                            
                            if (returnCode2 != (int)DSCIReturnCode.DSC_NOERR)
                            {
                                break;
                            }
                            timeout++;
                        } while (timeout < 15);

                        // Uses the same MAC and address choice as the TPE2 path, keyed on bit 1 of
                        // from_ip_flag.
                        byte[] newMac = new byte[6];
                        if ((DsList.OneInfoList[devIndex].ds_info.from_ip_flag & 2) != 0)
                        {
                            CurrentMac = DSCI.BYTEtoMAC(DsList.OneInfoList[devIndex].ds_info.mac2);
                            newMac = DsList.OneInfoList[devIndex].ds_info.mac2;
                        }
                        else
                        {
                            CurrentMac = DSCI.BYTEtoMAC(DsList.OneInfoList[devIndex].ds_info.mac);
                            newMac = DsList.OneInfoList[devIndex].ds_info.mac;
                        }

                        // On this path the entries are added after the poll rather than before it,
                        // and they stay in place through the 13-second wait below.
                        if ((DsList.OneInfoList[devIndex].ds_info.flag & 1) == 0)
                        {
                            DSCI.DoSetIpNetEntry(DSCI.IPStringToInt(resetNetworkSettingIP.DeviceAddress.ipAddress), newMac, DsList.OneInfoList[devIndex].ds_info.host_ip_addr);
                            DSCI.DoSetIpForwardEntry(DSCI.IPStringToInt(resetNetworkSettingIP.DeviceAddress.ipAddress), 4294967295, DsList.OneInfoList[devIndex].ds_info.host_ip_addr, DsList.OneInfoList[devIndex].ds_info.host_ip_addr, 1);
                        }


                        // A fixed 13-second wait follows the poll before success is reported and
                        // the entries are removed. Together with the roughly 1 to 15 seconds the
                        // poll sleeps, a TPE3 reset takes about 14 to 28 seconds plus call time.
                        Thread.Sleep(13000);
                        FindMatchDevice = false;
                        // Success is set however the poll ended. The message text here is "Reset -
                        // Succeed", which differs from the TPE2 text.
                        operationStatus.status = "succeed";
                        operationStatus.message.key = "CMD_RESET_OK";
                        operationStatus.message.value = "Reset - Succeed";
                        FindMatchDevice = false;


                        if ((DsList.OneInfoList[devIndex].ds_info.flag & 1) == 0)
                        {
                            DSCI.DoDeleteIpForwardEntry(DSCI.IPStringToInt(resetNetworkSettingIP.DeviceAddress.ipAddress));
                            DSCI.DoDeleteIpNetEntry(DSCI.IPStringToInt(resetNetworkSettingIP.DeviceAddress.ipAddress), DsList.OneInfoList[devIndex].ds_info.host_ip_addr, newMac);
                        }

                        break;
                    }

                    // Any other dsci_type returns without touching the device and without setting
                    // e.Result. The entry stays "running", and the finish flag stays false until
                    // waiters time out.
                    default:
                        return;
                }
                // Reached after either device path, including a TPE2 restart failure, so the
                // completed handler marks the device finished.
                e.Result = devIndex;
            }
            catch (Exception ex)
            {
                // An exception from any device call or parse is logged and no Result is set.
                // BGW_Reset_compeleted then returns without marking the device finished, and the
                // status entry keeps whatever state it had.
                Setting.logger.LogEvent("BGW_Reset Error : {0}", ex);
            }
            finally
            {
                // Runs on every exit from the try, including the early failure returns. It logs
                // out only the DSCI session opened on the TPE2 path; after dsc_SaveAndRestart the
                // flag is already false.
                if (loggedIn)
                    DSCI.dsc_Logout(DsList.OneInfoList[devIndex].ds_handle);
            }
        }

        /// <summary>
        /// Reports the job to the callback in three phases. It waits until every worker has
        /// appended its status entry (checking every 100 ms), sends "running", waits on each
        /// device's finish flag in input order, and then sends "complete". Each device wait is
        /// capped at RestartTimeout + 1 seconds, about 76 s, so three devices that never finish
        /// hold back "complete" for up to about 228 s. A device that finished while an earlier one
        /// was awaited adds no extra wait.
        /// </summary>
        public void BGW_WebSocket(object? sender, DoWorkEventArgs e)
        {
            //wait for the _operationStatusList has all reset devices.
            while(_operationStatusList.Count != ResetDsOneInfomationList.Count)
                Thread.Sleep(100);
            //wait for last job status send to web
            Thread.Sleep(100);
            //set job status to running
            _setCallBack("JOB_STATUS", "running", _operationStatusList);
            for(int i = 0; i < ResetDsOneInfomationList.Count; i++)
            {
                int timer = 0;
                try
                {
                    // A duplicate address appears twice in ResetDsOneInfomationList, so its flag
                    // is polled twice; the second poll returns at once if the flag is already
                    // true.
                    while (!DsList.OneInfoList[ResetDsOneInfomationList[i]].isBackgroundWorkerFinish)
                    {
                        Thread.Sleep(1000);
                        timer++;
                        Console.WriteLine("timer = {0}, RestartTimeout", timer, RestartTimeout);
                        if(timer > RestartTimeout)
                            break;
                    }
                }
                catch(Exception){
                    Console.WriteLine("Unfinished but refresh the web...");
                    // An exception while reading a flag ends the whole loop, and "complete" is
                    // still sent with the statuses as they stand.
                    break;
                }

            }
            // The final callback receives the same list object. Entries whose workers are still
            // running or that timed out may still read "running" at this point.
            _setCallBack("JOB_STATUS", "complete", _operationStatusList);
        }
    }
}
#pragma warning restore CS0169
#pragma warning restore CS1591
#pragma warning restore CS8602
#pragma warning restore CS8625
