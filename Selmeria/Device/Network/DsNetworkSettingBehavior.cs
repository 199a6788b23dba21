/*
 * Reads and writes the IPv4 and IPv6 settings of devices cached in the shared OneInfoList. It uses
 * the dsc_ library calls for entries whose dsci_type is Type_DSCI and the sdsc_ calls for
 * Type_SDSCI. GetNetworkSetting and SetNetworkSetting both turn the requested addresses into
 * OneInfoList indexes, start one BackgroundWorker per device, and rely on
 * BGW_NetworkSetting_compeleted to raise that entry's isBackgroundWorkerFinish flag. A device
 * whose IP address matches an earlier request in the same batch waits for the earlier worker
 * before it touches the device. Reads block the caller until every worker has finished. Writes
 * return at once, and BGW_setJobStatus later reports the shared _operationStatusList through
 * _setCallBack.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Threading;

using Selmeria.Device.TPEInformation;
using static Selmeria.Device.TPEInformation.DSCI;
using static Selmeria.Device.TPEInformation.SDSCI;
using static Selmeria.Device.TPEInformation.DsList;
using static Selmeria.Device.TPEInformation.DsIDMap;
using static Selmeria.Device.TPEInformation.IDDModel;
using static Selmeria.Device.TPEInformation.IDDMapping;
using static Selmeria.Device.TPEInformation.Setting;

namespace Selmeria.Device.Network
{
    /// <summary>
    /// Per-instance state covers only the batch in flight. The MAC search flags, the search list
    /// and the status lock are static, so every instance of this class shares them.
    /// </summary>
    public class DsNetworkSettingBehavior : INetworkSettingBehavior
    {
        /// <summary>
        /// Entry of FindMatchDeviceList. enumsearchprocSdsci compares Mac with each enumerated
        /// device and sets FindMatchDevice on the first entry that matches.
        /// </summary>
        public class FindDeviceByMac
        {
            public int index { set; get; }
            public bool FindMatchDevice { set; get; }
            public string Mac { set; get; }
        }
        /// <summary>
        /// OneInfoList indexes of the current batch, in request order. Position i pairs with
        /// element i of the caller's list, and GetNetworkSetting relies on this pairing when it
        /// builds its result. The list is cleared at the start of every Get or Set call, and
        /// BGW_setJobStatus compares its count with _operationStatusList to tell when every writer
        /// has registered.
        /// </summary>
        private List<int> SettingDsOneInfomationList;
        /// <summary>
        /// One status per device of the current Set batch, appended by BGW_SetNetworkSetting under
        /// _opStatusLock. Each worker remembers its own position and afterwards overwrites only
        /// that element. The same list object is handed to _setCallBack in both reports.
        /// </summary>
        private List<IDDDeviceOperationStatus> _operationStatusList;
        /// <summary>
        /// Runs BGW_setJobStatus once SetNetworkSetting has launched the device writers. When the
        /// previous run is still busy, a fresh worker replaces it.
        /// </summary>
        private BackgroundWorker webSocketWorker;
        /// <summary>
        /// When true, lets BGW_setJobStatus stop waiting for every writer to append its status
        /// before it sends the first report. The constructor starts it at false.
        /// </summary>
        public bool _restfulApiComplete;
        /// <summary>
        /// Must be assigned before SetNetworkSetting runs, because BGW_setJobStatus invokes it
        /// without checking for null.
        /// </summary>
        public SetCallBack _setCallBack { get; set; }
        /// <summary>
        /// In this class the event type is always "JOB_STATUS". The status is "running" or
        /// "complete", and the list is the live shared status list.
        /// </summary>
        public delegate void SetCallBack(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList);
        /// <summary>
        /// Static, so it serializes access to _operationStatusList and _deviceMessages across all
        /// instances, not just within one.
        /// </summary>
        private static readonly object _opStatusLock = new object();
        private StatusMessage message = new StatusMessage();
        /// <summary>
        /// IPv6 read errors recorded by BGW_GetNetworkSetting, keyed by OneInfoList index.
        /// GetNetworkSetting copies the matching entry into its result, or uses an empty
        /// StatusMessage when there is none. The dictionary is cleared at the start of every Get
        /// call.
        /// </summary>
        private readonly Dictionary<int, StatusMessage> _deviceMessages = new Dictionary<int, StatusMessage>();
        /// <summary>
        /// Seconds BGW_setJobStatus waits for each device's finish flag. The loop breaks once its
        /// counter exceeds this value, so each device gets at most 76 one-second sleeps.
        /// </summary>
        static int RestartTimeout = 75;
        /// <summary>
        /// MAC text of the device most recently restarted by a DSCI write. enumsearchproc compares
        /// enumerated devices against it.
        /// </summary>
        private static string CurrentMac;
        /// <summary>
        /// Raised by enumsearchproc on a match. BGW_SetNetworkSetting resets it to false after a
        /// successful write.
        /// </summary>
        private static bool FindMatchDevice;
        /// <summary>
        /// Search targets read by enumsearchprocSdsci. Because the list is static, every instance
        /// sees the same entries.
        /// </summary>
        private static List<FindDeviceByMac> FindMatchDeviceList = new List<FindDeviceByMac>();
        /// <summary>
        /// Marshals the native pointer into a DS_INFO. When BYTEtoMAC of its mac equals CurrentMac,
        /// the callback raises FindMatchDevice and returns 0; any other device gives 1. Lambdas in
        /// instance field initializers cannot reach instance members, which is why every piece of
        /// state they touch is static.
        /// </summary>
        private readonly WNDENUMSEARCHPROC enumsearchproc = (intPtr) =>
            {
            DS_INFO? ds_info = (DS_INFO?)Marshal.PtrToStructure(intPtr, typeof(DS_INFO));
            if (ds_info != null && CurrentMac == BYTEtoMAC(ds_info.Value.mac))
            {
                FindMatchDevice = true;
                return 0;
            }
            return 1;
        };

        /// <summary>
        /// The same search over SDS_INFO records, but against a list of MACs. The first
        /// FindMatchDeviceList entry whose Mac equals the record's MAC is flagged and the callback
        /// returns 0. With no match, or with an empty list, it returns 1.
        /// </summary>
        private readonly WNDSDSCENUMSEARCHPROC enumsearchprocSdsci = (intPtr) =>
            {
            SDS_INFO? sds_info = (SDS_INFO?)Marshal.PtrToStructure(intPtr, typeof(SDS_INFO));
            if (sds_info != null)
            {
                foreach (FindDeviceByMac findDevice in FindMatchDeviceList)
                {
                    if (findDevice.Mac == BYTEtoMAC(sds_info.Value.mac))
                    {
                        findDevice.FindMatchDevice = true;
                        return 0;
                    }
                }
            }
            return 1;
        };

        /// <summary>
        /// The reporter worker is wired to BGW_setJobStatus once here. SetNetworkSetting repeats
        /// this wiring whenever it has to swap in a new worker.
        /// </summary>
        public DsNetworkSettingBehavior()
        {
            SettingDsOneInfomationList = new List<int>();
            _operationStatusList = new List<IDDDeviceOperationStatus>();
            webSocketWorker = new BackgroundWorker();
            webSocketWorker.DoWork += new DoWorkEventHandler(BGW_setJobStatus);
            _restfulApiComplete = false;
        }
        /// <summary>
        /// Takes a List&lt;IDDDeviceAddress&gt; boxed as object and returns a boxed (int,
        /// List&lt;NetworkSetting&gt;) tuple. Null input gives (-1, empty list). Otherwise the
        /// result is (1, one setting per requested address, in request order). The calling thread
        /// is blocked until each device's reader has finished, polling every 100 ms with no time
        /// limit.
        /// </summary>
        public object GetNetworkSetting(object e)
        {
            List<IDDDeviceAddress> deviceAddressList;
            List<NetworkSetting> networkSettingList = new List<NetworkSetting>();
            if (e != null)
            {
                // A non-null argument of any other type throws InvalidCastException here.
                deviceAddressList = (List<IDDDeviceAddress>)e;
            }
            else
            {
                return (-1, networkSettingList);
            }

            // One address object is reused for every lookup. Its two fields are overwritten before
            // each GetIndexByDeviceAddress call.
            IDDDeviceAddress tempDeviceAddress = new IDDDeviceAddress();

            // Starts a fresh batch by discarding the indexes and stored IPv6 errors of any earlier
            // call, the latter under the lock that reader workers also take.
            SettingDsOneInfomationList.Clear();
            lock (_opStatusLock)
            {
                _deviceMessages.Clear();
            }
            int index;
            int j;
            for (j = 0; j < deviceAddressList.Count; j++)
            {
                // Collects the OneInfoList indexes of earlier requests with the same IP address,
                // so this device's worker waits for theirs first. Example: for requests A, B, C
                // where only A and C share an IP, A and B get empty lists and C's list holds A's
                // index.
                List<int> indexHasBeenSetting = new List<int>();
                for (int i = 0; i < j; i++)
                {
                    if (deviceAddressList[j].ipAddress == deviceAddressList[i].ipAddress)
                    {
                        int tempindex = GetIndexByDeviceAddress(new IDDDeviceAddress() { ipAddress = deviceAddressList[i].ipAddress, macAddress = deviceAddressList[i].macAddress });
                        indexHasBeenSetting.Add(tempindex);
                    }
                }
                
                tempDeviceAddress.ipAddress = deviceAddressList[j].ipAddress;
                tempDeviceAddress.macAddress = deviceAddressList[j].macAddress;
                index = GetIndexByDeviceAddress(tempDeviceAddress);
                // The reader receives (index, indexes to wait for) and casts e.Argument back to
                // exactly this (int, List<int>) shape.
                var listTuple = (index, indexHasBeenSetting);
                SettingDsOneInfomationList.Add(index);
                // A new worker is created per entry on every call. The finish flag is cleared
                // before RunWorkerAsync, so neither the wait loop below nor another device's
                // duplicate-IP wait sees a true left over from an earlier batch.
                OneInfoList[index].dsBackgroundWorker = new BackgroundWorker();
                OneInfoList[index].isBackgroundWorkerFinish = false;
                OneInfoList[index].dsBackgroundWorker.DoWork += new DoWorkEventHandler(BGW_GetNetworkSetting);
                OneInfoList[index].dsBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGW_NetworkSetting_compeleted);
                OneInfoList[index].dsBackgroundWorker.RunWorkerAsync(listTuple);
            }
            int i1 = 0;
            // Results are built in launch order. The inner loop blocks on each device in turn, so
            // the total wait is set by the slowest reader rather than the sum of all of them.
            while (i1 < SettingDsOneInfomationList.Count)
            {
                while (!OneInfoList[SettingDsOneInfomationList[i1]].isBackgroundWorkerFinish)
                {
                    Thread.Sleep(100);
                }
                NetworkSetting networkSetting = new NetworkSetting
                {
                    DeviceAddress = new IDDDeviceAddress(),
                    ipv4Configuration = new Ipv4Configuration(),
                    ipv6Configuration = new Ipv6Configuration(),
                };
                networkSetting.modelName = OneInfoList[SettingDsOneInfomationList[i1]].modelName;
                // The device address echoes the request at the same position, not fields read from
                // the cached entry.
                networkSetting.DeviceAddress.ipAddress = deviceAddressList[i1].ipAddress;
                networkSetting.DeviceAddress.macAddress = deviceAddressList[i1].macAddress;
                // When from_ip_flag carries FROM_IP_SDS, the IPv4 address comes from
                // pseudo_ip_addr2; otherwise it comes from pseudo_ip_addr. BGW_GetNetworkSetting
                // uses the same flag to choose which network_setting slot to read.
                if ((OneInfoList[SettingDsOneInfomationList[i1]].ds_info.from_ip_flag & FROM_IP_SDS) != 0)
                {
                    networkSetting.ipv4Configuration.ipAddress = IPAddressToString(OneInfoList[SettingDsOneInfomationList[i1]].ds_info.pseudo_ip_addr2);
                }
                else
                {
                    networkSetting.ipv4Configuration.ipAddress = IPAddressToString(OneInfoList[SettingDsOneInfomationList[i1]].ds_info.pseudo_ip_addr);
                }
                // These values come from the reader. When a device call failed, the reader's
                // defaults stay in place: None and empty strings for IPv4.
                networkSetting.ipv4Configuration.ipConfigOption = OneInfoList[SettingDsOneInfomationList[i1]].ipConfigOption;
                networkSetting.ipv4Configuration.netmask = OneInfoList[SettingDsOneInfomationList[i1]].netmask;
                networkSetting.ipv4Configuration.gateway = OneInfoList[SettingDsOneInfomationList[i1]].gateway;
                // IPv6 fields are filled only for entries marked support_ipv6. Other entries keep
                // the freshly built, empty Ipv6Configuration.
                if(OneInfoList[SettingDsOneInfomationList[i1]].support_ipv6)
                {
                    // The support mode depends only on the product line: Type_SDSCI entries report
                    // IPv6Supported, and every other type reports IPv6NotSupport.
                    if (OneInfoList[SettingDsOneInfomationList[i1]].suppInfo.dsci_type == Type_SDSCI)
                    {
                        networkSetting.ipv6Configuration.ipSupportMode = IPv6Supported;
                    }
                    else
                    {
                        networkSetting.ipv6Configuration.ipSupportMode = IPv6NotSupport;
                    }
                    
                    networkSetting.ipv6Configuration.ipConfigOption = OneInfoList[SettingDsOneInfomationList[i1]].ipv6ConfigOption;
                    // The link-local address in the FE80 slot wins over the global one. When both
                    // are empty strings, ipAddress keeps its default.
                    List<string> ipv6Arrays = GetIPv6ListFromDs_Info(OneInfoList[SettingDsOneInfomationList[i1]].ds_info);
                    if (ipv6Arrays[(int)IPv6AddressIndex.FE80Index] != "")
                    {
                        networkSetting.ipv6Configuration.ipAddress = ipv6Arrays[(int)IPv6AddressIndex.FE80Index];
                    }
                    else if (ipv6Arrays[(int)IPv6AddressIndex.GlobalIndex] != "")
                    {
                        networkSetting.ipv6Configuration.ipAddress = ipv6Arrays[(int)IPv6AddressIndex.GlobalIndex];
                    }

                    networkSetting.ipv6Configuration.prefix = OneInfoList[SettingDsOneInfomationList[i1]].prefix;
                    networkSetting.ipv6Configuration.gateway = OneInfoList[SettingDsOneInfomationList[i1]].gatewayIPv6;
                    // Read under the lock because reader workers write this dictionary. A device
                    // with no recorded error gets a new, empty StatusMessage.
                    lock (_opStatusLock)
                    {
                        networkSetting.ipv6Configuration.message = _deviceMessages.TryGetValue(SettingDsOneInfomationList[i1], out StatusMessage deviceMessage) ? deviceMessage : new StatusMessage();
                    }
                }
                networkSettingList.Add(networkSetting);
                i1++;
            }
            return (1, networkSettingList);
        }
        /// <summary>
        /// Builds one status record for a device. Model and server names come from the OneInfoList
        /// entry found by GetDsOneInfoByDeviceAddress, status and message come from the arguments,
        /// and the timestamp is the current UTC time in round-trip ("o") ISO 8601 form.
        /// </summary>
        public IDDDeviceOperationStatus CreateDeviceOperationStatus(IDDDeviceAddress deviceAddress, string status, string key, string value)
        {
            IDDDeviceOperationStatus newDeviceOperationStatus = new IDDDeviceOperationStatus() { message = new IDDDeviceOperationStatusMessage() };
            DsOneInfo dsInfo = new DsOneInfo();
            // The DsOneInfo built on the line above is replaced by the lookup result.
            dsInfo = GetDsOneInfoByDeviceAddress(deviceAddress);
            newDeviceOperationStatus.ipAddress = deviceAddress.ipAddress;
            newDeviceOperationStatus.macAddress = deviceAddress.macAddress;
            newDeviceOperationStatus.modelName = dsInfo.modelName;
            newDeviceOperationStatus.serverName = dsInfo.serverName;
            newDeviceOperationStatus.status = status;
            newDeviceOperationStatus.lastUpdatedTime = DateTime.UtcNow.ToString("o");
            newDeviceOperationStatus.message.key = key;
            newDeviceOperationStatus.message.value = value;
            return newDeviceOperationStatus;
        }
        /// <summary>
        /// Takes a List&lt;NetworkSetting&gt; boxed as object. It returns -1 for null; otherwise it
        /// returns 1 as soon as the writers and the reporter are started, before any device has
        /// been written. Per-device outcomes arrive later through _setCallBack from
        /// BGW_setJobStatus.
        /// </summary>
        public object SetNetworkSetting(object e)
        {
            List<NetworkSetting> networkSettingList = new List<NetworkSetting>();
            if (e != null)
            {
                networkSettingList = (List<NetworkSetting>)e;
            }
            else
            {
                return -1;
            }

            IDDDeviceAddress tempDeviceAddress = new IDDDeviceAddress();
            int index = 0;

            // Starts a fresh batch. BGW_setJobStatus compares the counts of these two lists, so
            // both are emptied before any writer starts appending.
            SettingDsOneInfomationList.Clear();
            lock (_opStatusLock)
            {
                _operationStatusList.Clear();
            }
            for (int j = 0; j < networkSettingList.Count; j++)
            {
                // The same duplicate-IP collection as in GetNetworkSetting. Two writes aimed at
                // one address therefore run one after the other instead of overlapping.
                List<int> indexHasBeenSetting = new List<int>();
                for (int i = 0; i < j; i++)
                {
                    if (networkSettingList[j].DeviceAddress.ipAddress == networkSettingList[i].DeviceAddress.ipAddress)
                    {
                        int tempindex = GetIndexByDeviceAddress(new IDDDeviceAddress()
                        {
                            ipAddress = networkSettingList[i].DeviceAddress.ipAddress,
                            macAddress = networkSettingList[i].DeviceAddress.macAddress
                        });
                        indexHasBeenSetting.Add(tempindex);
                    }
                }

                tempDeviceAddress.ipAddress = networkSettingList[j].DeviceAddress.ipAddress;
                tempDeviceAddress.macAddress = networkSettingList[j].DeviceAddress.macAddress;
                index = GetIndexByDeviceAddress(tempDeviceAddress);
                // Three-field tuple. BGW_SetNetworkSetting casts e.Argument back to exactly (int,
                // NetworkSetting, List<int>).
                var listTuple = (index, networkSettingList[j], indexHasBeenSetting);
                SettingDsOneInfomationList.Add(index);
                OneInfoList[index].dsBackgroundWorker = new BackgroundWorker();
                OneInfoList[index].isBackgroundWorkerFinish = false;
                OneInfoList[index].dsBackgroundWorker.DoWork += new DoWorkEventHandler(BGW_SetNetworkSetting);
                OneInfoList[index].dsBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGW_NetworkSetting_compeleted);
                OneInfoList[index].dsBackgroundWorker.RunWorkerAsync(listTuple);
            }
            // BackgroundWorker throws InvalidOperationException from RunWorkerAsync while busy. A
            // reporter still running from an earlier batch is left to finish on its own, and a new
            // worker takes over for this one.
            if (webSocketWorker.IsBusy)
            {
                webSocketWorker = new BackgroundWorker();
                webSocketWorker.DoWork += new DoWorkEventHandler(BGW_setJobStatus);
            }
            webSocketWorker.RunWorkerAsync();
            return 1;
        }
        public bool IsNetworkSettingFinish()
        {
            //assign ip not check finish
            return true;
        }

        /// <summary>
        /// Reader worker for one device. Its argument is (OneInfoList index, indexes of earlier
        /// same-IP requests). It fills the entry's ipConfigOption, netmask, gateway,
        /// ipv6ConfigOption, prefix and gatewayIPv6, and records IPv6 prefix errors in
        /// _deviceMessages. It sets e.Result to the index so the completion handler can raise the
        /// finish flag. The method is unsafe because several dsc_ getters write through pointers to
        /// locals.
        /// </summary>
        public unsafe void BGW_GetNetworkSetting(object sender, DoWorkEventArgs e)
        {
            int index;
            List<int> deviceIndextotal = new List<int>();

            (index, deviceIndextotal) = ((int, List<int>))e.Argument;

            // Returns without setting e.Result when the list is empty or the slot is null.
            if ((OneInfoList.Count == 0) || OneInfoList[index] == null)
            {
                return;
            }

            // Waits for each same-IP predecessor in turn, checking once a second. The counter
            // breaks out after the 16th sleep, so each predecessor delays this device by at most
            // about 16 seconds. An exception while indexing ends all remaining waits, not only the
            // current one.
            for (int i = 0; i < deviceIndextotal.Count; i++)
            {
                int q = 0;
                try
                {
                    while (!OneInfoList[deviceIndextotal[i]].isBackgroundWorkerFinish)
                    {
                        Thread.Sleep(1000);
                        q++;
                        Console.WriteLine("timer = {0}, wait index = {1}", q, i);
                        if (q > 15)
                        {
                            break;
                        }
                    }
                }
                catch (System.Exception)
                {
                    Console.WriteLine("Unfinished but refresh the web...");
                    break;
                }
            }

            try
            {
                // dsci_type selects the library. A value matching neither case leaves the entry
                // untouched, and e.Result is still set at end.
                int productLine = OneInfoList[index].suppInfo.dsci_type;
                switch (productLine)
                {
                    case Type_DSCI:
                        {
                            // Defaults reported when a query below fails: no IPv4 config option,
                            // empty strings, Auto for IPv6 and a prefix of 1.
                            OneInfoList[index].ipConfigOption = IPConfigOption.None;
                            OneInfoList[index].netmask = "";
                            OneInfoList[index].gateway = "";
                            OneInfoList[index].ipv6ConfigOption = IPConfigv6Option.Auto;
                            OneInfoList[index].prefix = 1;
                            OneInfoList[index].gatewayIPv6 = "";
                            int returnCode;
                           // Models whose flag carries MODEL_SUPPORT_SYSINFO_FLAG are asked for
                           // netmask and gateway separately; the others return both in one
                           // IFCONFIGINFO. The library timeout is set to (300, 2) for these reads
                           // and back to (1000, 15) afterwards.
                           if ((GetModelFlag(OneInfoList[index].suppInfo.dsinfo, OneInfoList[index].ds_info.apid, OneInfoList[index].ds_info.hwid) & MODEL_SUPPORT_SYSINFO_FLAG) != 0)
                            {
                                dsc_LibSetTimeout(OneInfoList[index].ds_handle, 300, 2);
                                uint netmask;
                                returnCode = dsc_GetNetmask(OneInfoList[index].ds_handle, 0xFF, &netmask);
                                if (returnCode == DSC_NO_ERROR)
                                {
                                    // A zero netmask is shown as an empty string rather than as a
                                    // formatted address.
                                    if (netmask == 0)
                                    {
                                        OneInfoList[index].netmask = "";
                                    }
                                    else
                                    {
                                        OneInfoList[index].netmask = IPAddressToString(netmask);
                                    }
                                }
                                uint gateway;
                                returnCode = dsc_GetGateway(OneInfoList[index].ds_handle, 0xFF, &gateway);
                                if (returnCode == DSC_NO_ERROR)
                                {
                                    // Both 0 and 0xFFFFFFFF mean no gateway and are shown as an
                                    // empty string.
                                    if (gateway == 0 || gateway == 0xFFFFFFFF)
                                    {
                                        OneInfoList[index].gateway = "";
                                    }
                                    else
                                    {
                                        OneInfoList[index].gateway = IPAddressToString(gateway);
                                    }
                                }
                                dsc_LibSetTimeout(OneInfoList[index].ds_handle, 1000, 15);
                            }
                            else
                            {
                                int ifIndex;
                                IFCONFIGINFO ifc = new IFCONFIGINFO();
                                dsc_LibSetTimeout(OneInfoList[index].ds_handle, 300, 2);
                                // Queried with IF_MAX_TYPE_SSI. ifIndex is filled by the call but
                                // not read afterwards.
                                returnCode = dsc_GetIfConfig(OneInfoList[index].ds_handle, IF_MAX_TYPE_SSI, &ifIndex, &ifc);
                                if (returnCode == DSC_NO_ERROR)
                                {
                                    // Unlike the separate-query path, a zero netmask here is still
                                    // formatted as an address.
                                    OneInfoList[index].netmask = IPAddressToString(ifc.netmask);
                                    if (ifc.gateway == 0 || ifc.gateway == 0xFFFFFFFF)
                                    {
                                        OneInfoList[index].gateway = "";
                                    }
                                    else
                                    {
                                        OneInfoList[index].gateway = IPAddressToString(ifc.gateway);
                                    }
                                }
                                // The IPv6 prefix and gateway are read only for entries marked
                                // support_ipv6.
                                if (OneInfoList[index].support_ipv6 == true)
                                {
                                    ushort ip_prefix_len_v6;
                                    byte[] ip_gateway_v6 = new byte[16];
                                    returnCode = dsc_GetPrefix_V6(OneInfoList[index].ds_handle, 0xFF, &ip_prefix_len_v6);
                                    if (returnCode == DSC_NO_ERROR)
                                    {
                                        // The prefix arrives with its two bytes in the other
                                        // order, so they are swapped. For example, a raw 0x4000
                                        // becomes 0x0040, which is a prefix of 64.
                                        OneInfoList[index].prefix = BinaryPrimitives.ReverseEndianness(ip_prefix_len_v6);
                                    }
                                    else
                                    {
                                        // Records an error message for this index, keyed by
                                        // failure type, and jumps to end. The IPv6 gateway is then
                                        // not read, and gatewayIPv6 keeps its empty default.
                                        StatusMessage deviceMessage = new StatusMessage();
                                        lock (_opStatusLock)
                                        {
                                            _deviceMessages[index] = deviceMessage;
                                        }
                                        switch (returnCode)
                                        {
                                            case DSC_ERR_TIMEOUT:
                                                deviceMessage.key = "CMD_ASSIGN_IP_IPV6_PREFIX_TOUT";
                                                goto end;
                                            case DSC_ERR_SOCKET:
                                                deviceMessage.key = "CMD_ASSIGN_IP_IPV6_PREFIX_SOCKET";
                                                goto end;
                                            case DSC_ERR_PARAM:
                                                deviceMessage.key = "CMD_ASSIGN_IP_IPV6_PREFIX_PARAM";
                                                goto end;
                                            default:
                                                deviceMessage.key = "CMD_ASSIGN_IP_IPV6_PREFIX_FAIL";
                                                goto end;
                                        }
                                    }
                                    returnCode = dsc_GetGateway_V6(OneInfoList[index].ds_handle, 0xFF, ip_gateway_v6);
                                    if (returnCode == DSC_NO_ERROR)
                                    {
                                        // The loop finds the first zero byte, but only a zero in
                                        // byte 0 leaves anyOneValue at 0. A gateway whose first
                                        // byte is 0 is therefore shown as empty. Any other
                                        // gateway, such as one starting with 0xFE, is formatted by
                                        // IPAddress from all 16 bytes.
                                        int anyOneValue = 0;
                                        for (anyOneValue = 0; anyOneValue < 16; anyOneValue++)
                                        {
                                            if (ip_gateway_v6[anyOneValue] == 0) break;
                                        }
                                        if (anyOneValue == 0)
                                        {
                                            OneInfoList[index].gatewayIPv6 = "";
                                        }
                                        else
                                        {
                                            OneInfoList[index].gatewayIPv6 = new IPAddress(ip_gateway_v6).ToString();
                                        }
                                    }
                                }
                                dsc_LibSetTimeout(OneInfoList[index].ds_handle, 1000, 15);
                            }
                            break;
                        }
                    case Type_SDSCI:
                        {
                            int returnCode;
                            LOGIN login = new LOGIN();
                            LOGIN_RESPONSE response = new LOGIN_RESPONSE();
                            login.username = OneInfoList[index].userName;
                            login.password = OneInfoList[index].password;
                            // A failed login is only written to the console; the read below still
                            // runs.
                            returnCode = sdsc_Login(OneInfoList[index].ds_handle, login, ref response);
                            if (returnCode != SDSC_SUCCESS)
                            {
                                Console.WriteLine("sdsc_Login failed returnCode = {0}", returnCode);
                            }
                            // Defaults kept when the read fails. IPv6 defaults to Static here,
                            // against Auto in the DSCI branch.
                            OneInfoList[index].ipConfigOption = IPConfigOption.None;
                            OneInfoList[index].netmask = "";
                            OneInfoList[index].gateway = "";
                            OneInfoList[index].dns1 = "";
                            OneInfoList[index].dns2 = "";
                            OneInfoList[index].ipv6ConfigOption = IPConfigv6Option.Static;
                            OneInfoList[index].prefix = 1;
                            OneInfoList[index].gatewayIPv6 = "";

                            NETWORK_RESPONSE network_response = new NETWORK_RESPONSE();
                            NETWORK network = new NETWORK();
                            returnCode = sdsc_GetNetworkSetting(OneInfoList[index].ds_handle, ref network_response);
                            if (returnCode == SDSC_SUCCESS)
                            {
                                network = network_response.network;
                            }
                            // Slot 1 of network_setting and network_setting_v6 is used when
                            // from_ip_flag carries FROM_IP_SDS, and slot 0 otherwise. When
                            // sdsc_GetNetworkSetting did not succeed, these lines read from the
                            // freshly constructed NETWORK rather than from device data.
                            if ((OneInfoList[index].ds_info.from_ip_flag & FROM_IP_SDS) != 0)
                            {
                                OneInfoList[index].ipConfigOption = network.network_setting[1].ip_config_option;
                                OneInfoList[index].netmask = network.network_setting[1].netmask;
                                OneInfoList[index].gateway = network.network_setting[1].gateway;
                                if (OneInfoList[index].support_ipv6)
                                {
                                    OneInfoList[index].ipv6ConfigOption = network.network_setting_v6[1].ip_config_option;
                                    OneInfoList[index].prefix = network.network_setting_v6[1].prefix;
                                    OneInfoList[index].gatewayIPv6 = network.network_setting_v6[1].gateway;
                                }
                            }
                            else //FROM_IP_INET or FROM_IP_BOTH
                            {
                                OneInfoList[index].ipConfigOption = network.network_setting[0].ip_config_option;
                                OneInfoList[index].netmask = network.network_setting[0].netmask;
                                OneInfoList[index].gateway = network.network_setting[0].gateway;
                                if (OneInfoList[index].support_ipv6)
                                {
                                    OneInfoList[index].ipv6ConfigOption = network.network_setting_v6[0].ip_config_option;
                                    OneInfoList[index].prefix = network.network_setting_v6[0].prefix;
                                    OneInfoList[index].gatewayIPv6 = network.network_setting_v6[0].gateway;
                                }
                            }
                            break;
                        }
                }
            // Reached by falling through or by the goto from a prefix error. Either way the index
            // goes back to the completion handler.
            end:
                e.Result = index;
            }
            catch (Exception ex)
            {
                // An exception still reports the index, so the entry is marked finished and
                // GetNetworkSetting's wait moves on. The exception itself is only logged.
                e.Result = index;
                logger.LogEvent("BGW_GetNetworkSetting Error : {0}", new object[] { ex });
            }
        }
        /// <summary>
        /// Runs when a reader or writer worker finishes. It marks the OneInfoList slot named by
        /// e.Result as finished; GetNetworkSetting, BGW_setJobStatus and the duplicate-IP waits all
        /// poll that flag. When the worker threw past its own handler, the error is printed and the
        /// flag is not raised.
        /// </summary>
        public void BGW_NetworkSetting_compeleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Console.WriteLine(e.Error.ToString());
                return;
            }
            int index = (int)e.Result;
            Console.WriteLine("BGW_NetworkSetting_compeleted " + index);
            OneInfoList[index].isBackgroundWorkerFinish = true;
        }
        /// <summary>
        /// Writer worker for one device. Its argument is (OneInfoList index, requested setting,
        /// indexes of earlier same-IP requests). Its first step appends a "running" status and
        /// remembers that position, and every later outcome overwrites that one element. e.Result
        /// is set to the index on every path except the early return below.
        /// </summary>
        public void BGW_SetNetworkSetting(object sender, DoWorkEventArgs e)
        {
            int index;
            int operationStatusIdx;
            // True between a DSCI login and its logout. The end label and the catch block use it
            // so an early exit logs out exactly once.
            bool dscLogoutPending = false;
            NetworkSetting networkSetting = new NetworkSetting();
            List<int> deviceIndextotal = new List<int>();

            (index, networkSetting, deviceIndextotal) = ((int, NetworkSetting, List<int>))e.Argument;

            // Appending under the lock keeps operationStatusIdx equal to this status's position
            // when several writers append at once. The status is added before the OneInfoList
            // check, so BGW_setJobStatus counts it even if this worker returns early.
            lock (_opStatusLock)
            {
                IDDDeviceOperationStatus tempDeviceOperationStatus = new IDDDeviceOperationStatus();
                tempDeviceOperationStatus = CreateDeviceOperationStatus(networkSetting.DeviceAddress, "running", "CMD_ASSIGN_IP_PROCESS", "Processing…");
                operationStatusIdx = _operationStatusList.Count;
                _operationStatusList.Add(tempDeviceOperationStatus);
            }

            if ((OneInfoList.Count == 0) || OneInfoList[index] == null)
            {
                return;
            }

            // The same bounded duplicate-IP wait as in the reader: at most about 16 seconds per
            // predecessor, and an exception ends all waiting.
            for (int c = 0; c < deviceIndextotal.Count; c++)
            {
                int q = 0;
                try
                {
                    while (!OneInfoList[deviceIndextotal[c]].isBackgroundWorkerFinish)
                    {
                        Thread.Sleep(1000);
                        q++;
                        Console.WriteLine("timer = {0}, wait index = {1}", q, c);
                        if (q > 15)
                        {
                            break;
                        }
                    }
                }
                catch (System.Exception)
                {
                    Console.WriteLine("Unfinished but refresh the web...");
                    break;
                }
            }

            try
            {
                int productLine = OneInfoList[index].suppInfo.dsci_type;
                switch (productLine)
                {
                    case Type_DSCI:
                        {
                            int returnCode;
                            // The login result is overwritten by the next call without being
                            // checked. From here on a logout is owed.
                            returnCode = dsc_Login_Express(OneInfoList[index].ds_handle, OneInfoList[index].userName, OneInfoList[index].password);
                            dscLogoutPending = true;
                            // IPv4 is written in a fixed order: address, netmask, gateway, then
                            // config option. The first failing call records a step-specific key
                            // and message and jumps to end. The remaining steps are not sent, and
                            // the device is neither saved nor restarted.
                            if (networkSetting.ipv4Configuration != null)
                            {
                                returnCode = dsc_SetIP(OneInfoList[index].ds_handle, 0xFF, IPStringToInt(networkSetting.ipv4Configuration.ipAddress));
                                // Every dsc_ setter maps its return code the same way.
                                // DSC_ERR_TIMEOUT, DSC_ERR_SOCKET and DSC_ERR_PARAM get their own
                                // key suffix (_TOUT, _SOCKET, _PARAM), and any other code gets
                                // _FAIL. The value string is the user-facing text.
                                if (returnCode != DSC_NO_ERROR)
                                {
                                    switch (returnCode)
                                    {
                                        case DSC_ERR_TIMEOUT:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_TOUT";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Session timeout. Please retry.";
                                            goto end;
                                        case DSC_ERR_SOCKET:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_SOCKET";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unable to connect Please check the network.";
                                            goto end;
                                        case DSC_ERR_PARAM:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_PARAM";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - IPV4 address value does not comply. Please check and retry.";
                                            goto end;
                                        default:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_FAIL";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error occured. Please retry.";
                                            goto end;
                                    }
                                }
                                // Netmask step; its keys carry _NETMASK_ so the caller can tell
                                // which step failed.
                                returnCode = dsc_SetNetmask(OneInfoList[index].ds_handle, 0xFF, IPStringToInt(networkSetting.ipv4Configuration.netmask));
                                if (returnCode != DSC_NO_ERROR)
                                {
                                    switch (returnCode)
                                    {
                                        case DSC_ERR_TIMEOUT:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_NETMASK_TOUT";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Session timeout. Please retry.";
                                            goto end;
                                        case DSC_ERR_SOCKET:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_NETMASK_SOCKET";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unable to connect. Please check the network.";
                                            goto end;
                                        case DSC_ERR_PARAM:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_NETMASK_PARAM";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - IPV4 netmask value does not comply. Please check  and retry.";
                                            goto end;
                                        default:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_NETMASK_FAIL";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error occured. Please retry.";
                                            goto end;
                                    }
                                }

                                // Gateway step, with _GATEWAY_ keys.
                                returnCode = dsc_SetGateway(OneInfoList[index].ds_handle, 0xFF, IPStringToInt(networkSetting.ipv4Configuration.gateway));
                                if (returnCode != DSC_NO_ERROR)
                                {
                                    switch (returnCode)
                                    {
                                        case DSC_ERR_TIMEOUT:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_GATEWAY_TOUT";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Session timeout. Please retry.";
                                            goto end;
                                        case DSC_ERR_SOCKET:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_GATEWAY_SOCKET";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unable to connect. Please check the network.";
                                            goto end;
                                        case DSC_ERR_PARAM:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_GATEWAY_PARAM";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - IPV4 gateway value does not comply. Please check and retry.";
                                            goto end;
                                        default:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV4_GATEWAY_FAIL";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error occured. Please retry.";
                                            goto end;
                                    }
                                }

                                // The config-option step closes the IPv4 sequence, with _IPCONFIG_
                                // keys.
                                returnCode = dsc_SetIPConfig(OneInfoList[index].ds_handle, 0xFF, networkSetting.ipv4Configuration.ipConfigOption);
                                if (returnCode != DSC_NO_ERROR)
                                {
                                    switch (returnCode)
                                    {
                                        case DSC_ERR_TIMEOUT:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPCONFIG_TOUT";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Session timeout. Please retry.";
                                            goto end;
                                        case DSC_ERR_SOCKET:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPCONFIG_SOCKET";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unable to connect Please check the network.";
                                            goto end;
                                        case DSC_ERR_PARAM:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPCONFIG_PARAM";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Input value does not comply. Please check and retry.";
                                            goto end;
                                        default:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPCONFIG_FAIL";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error occured. Please retry.";
                                            goto end;
                                    }
                                }
                            }

                            // IPv6 is written only when the entry supports it and the request
                            // carries an ipv6Configuration. The IPv4 steps above do not depend on
                            // this.
                            if ((OneInfoList[index].support_ipv6 == true) && networkSetting.ipv6Configuration != null)
                            {
                                // The address is passed as text bytes in a 40-byte buffer. Each
                                // character is copied as its low byte and the rest stays zero. For
                                // example, "fe80::1" fills bytes 0 to 6 and leaves 33 zero bytes
                                // after it. Text of 40 characters or more is cut at 40.
                                byte[] tempIPv6Addr = new byte[40];

                                int ipSize = networkSetting.ipv6Configuration.ipAddress.Length < tempIPv6Addr.Length ? networkSetting.ipv6Configuration.ipAddress.Length : tempIPv6Addr.Length;
                                for (int ipIdx = 0; ipIdx < ipSize; ipIdx++)
                                {
                                    tempIPv6Addr[ipIdx] = (byte)((byte)networkSetting.ipv6Configuration.ipAddress[ipIdx] & 0xFF);
                                }

                                returnCode = dsc_SetIP_V6(OneInfoList[index].ds_handle, 0xFF, tempIPv6Addr);
                                if (returnCode != DSC_NO_ERROR)
                                {
                                    switch (returnCode)
                                    {
                                        case DSC_ERR_TIMEOUT:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_TOUT";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Session timeout. Please retry.";
                                            goto end;
                                        case DSC_ERR_SOCKET:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_SOCKET";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unable to connect. Please check the network.";
                                            goto end;
                                        case DSC_ERR_PARAM:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_PARAM";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - IPV6 address value does not comply. Please check and retry.";
                                            goto end;
                                        default:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_FAIL";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error ocurred. Please retry.";
                                            goto end;
                                    }
                                }

                                // The int prefix is cast to ushort, keeping only its low 16 bits.
                                ushort tempPreFix = (ushort)networkSetting.ipv6Configuration.prefix;
                                returnCode = dsc_SetPrefix_V6(OneInfoList[index].ds_handle, 0xFF, tempPreFix);
                                if (returnCode != DSC_NO_ERROR)
                                {
                                    switch (returnCode)
                                    {
                                        case DSC_ERR_TIMEOUT:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_PREFIX_TOUT";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Session timeout. Please retry.";
                                            goto end;
                                        // On this step a socket failure reports the key
                                        // CMD_ACROSS_NETWORK_SEGMENTS_ERROR rather than an
                                        // _IPV6_PREFIX_ key.
                                        case DSC_ERR_SOCKET:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ACROSS_NETWORK_SEGMENTS_ERROR";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unable to connect. Please check the network.";
                                            goto end;
                                        case DSC_ERR_PARAM:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_PREFIX_PARAM";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - IPV6 prefix value do not comply. Please check and retry.";
                                            goto end;
                                        default:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_PREFIX_FAIL";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error ocurred. Please retry.";
                                            goto end;
                                    }
                                }

                                // Gateway text is copied into its own 40-byte buffer the same way
                                // as the address.
                                byte[] tempIPv6Gateway = new byte[40];

                                ipSize = networkSetting.ipv6Configuration.gateway.Length < tempIPv6Gateway.Length ? networkSetting.ipv6Configuration.gateway.Length : tempIPv6Gateway.Length;
                                for (int ipIdx = 0; ipIdx < ipSize; ipIdx++)
                                {
                                    tempIPv6Gateway[ipIdx] = (byte)((byte)networkSetting.ipv6Configuration.gateway[ipIdx] & 0xFF);
                                }

                                returnCode = dsc_SetGateway_V6(OneInfoList[index].ds_handle, 0xFF, tempIPv6Gateway);
                                if (returnCode != DSC_NO_ERROR)
                                {
                                    switch (returnCode)
                                    {
                                        case DSC_ERR_TIMEOUT:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_GATEWAY_TOUT";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Session timeout. Please retry.";
                                            goto end;
                                        case DSC_ERR_SOCKET:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_GATEWAY_SOCKET";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unable to connect. Please check the network.";
                                            goto end;
                                        case DSC_ERR_PARAM:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_GATEWAY_PARAM";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - IPV6 gateway value does not comply. Please check and retry.";
                                            goto end;
                                        default:
                                            _operationStatusList[operationStatusIdx].status = "failed";
                                            _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_IPV6_GATEWAY_FAIL";
                                            _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error ocurred. Please retry.";
                                            goto end;
                                    }
                                }
                            }
                            // Settings are saved and the device restarted in one call. Logout
                            // follows at once whatever the result, so nothing is owed afterwards.
                            returnCode = dsc_SaveAndRestart(OneInfoList[index].ds_handle);
                            dsc_Logout(OneInfoList[index].ds_handle);
                            dscLogoutPending = false;
                            if (returnCode != DSC_NO_ERROR)
                            {
                                // Restart failures use break rather than goto end; the end label
                                // follows anyway and finds no logout pending.
                                switch (returnCode)
                                {
                                    case DSC_ERR_SOCKET:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_RESTART_SOCKET";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unable to connect while trying to restart. Please restart the device manually. ";
                                        break;
                                    case DSC_ERR_TIMEOUT:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_RESTART_TOUT";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Session timeout while trying to restart. Please restart the device manually. ";
                                        break;
                                    default:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_RESTART_FAIL";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error occured while trying to restart. Please restart the device manually. ";
                                        break;
                                }
                            }
                            else
                            {
                                // The MAC that names the device depends on from_ip_flag: mac2 with
                                // FROM_IP_SDS, and mac otherwise. It is also stored in the static
                                // CurrentMac that enumsearchproc matches against.
                                byte[] mac_dev = new byte[6];
                                if ((OneInfoList[index].ds_info.from_ip_flag & FROM_IP_SDS) != 0)
                                {
                                    CurrentMac = BYTEtoMAC(OneInfoList[index].ds_info.mac2);
                                    mac_dev = OneInfoList[index].ds_info.mac2;
                                }
                                else
                                {
                                    CurrentMac = BYTEtoMAC(OneInfoList[index].ds_info.mac);
                                    mac_dev = OneInfoList[index].ds_info.mac;
                                }
                                // Only when DSINFO_FLAG_BCAST_ENABLE is clear, DoSetIpNetEntry and
                                // DoSetIpForwardEntry are called for the device's old address from
                                // the request. The forward entry uses mask 0xFFFFFFFF,
                                // host_ip_addr and 1. The matching DoDelete calls after the poll
                                // undo both.
                                if ((OneInfoList[index].ds_info.flag & DSINFO_FLAG_BCAST_ENABLE) == 0)
                                {
                                    DoSetIpNetEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), mac_dev, OneInfoList[index].ds_info.host_ip_addr);
                                    DoSetIpForwardEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), 0xFFFFFFFF, OneInfoList[index].ds_info.host_ip_addr, OneInfoList[index].ds_info.host_ip_addr, 1);
                                }
                                // Polls the device with dsc_GetKernelInfo once a second under a
                                // (5000, 12) timeout, restoring (1000, 15) after each call. The
                                // loop ends at the first failed query or after 15 answered ones.
                                // For example, if the third query fails, the loop stops after its
                                // third sleep.
                                int timer = 0;
                                do
                                {
                                    Thread.Sleep(1000);
                                    KERNELINFO kernelInfo = new KERNELINFO();
                                    dsc_LibSetTimeout(OneInfoList[index].ds_handle, 5000, 12);
                                    returnCode = dsc_GetKernelInfo(OneInfoList[index].ds_handle, ref kernelInfo);
                                    dsc_LibSetTimeout(OneInfoList[index].ds_handle, 1000, 15);
                                    if (returnCode != DSC_NO_ERROR)
                                    {
                                        break;
                                    }
                                    timer++;
                                } while (timer < 15);

                                Thread.Sleep(1000);

                                // Success is recorded once the poll ends, whichever way it ended.
                                // FindMatchDevice is cleared before the status is updated.
                                FindMatchDevice = false;
                                _operationStatusList[operationStatusIdx].status = "succeed";
                                _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_OK";
                                _operationStatusList[operationStatusIdx].message.value = "Assign IP - Succeeded.";

                                if ((OneInfoList[index].ds_info.flag & DSINFO_FLAG_BCAST_ENABLE) == 0)
                                {
                                    DoDeleteIpForwardEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress));
                                    DoDeleteIpNetEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), OneInfoList[index].ds_info.host_ip_addr, mac_dev);
                                }
                            }
                            break;
                        }
                    // The device's current settings are fetched first, and only the slot for this
                    // device's station type is changed. The other slot is sent back as read. A
                    // failed login is only printed; a failed fetch maps the SDSC_ code to a status
                    // and jumps to end.
                    case Type_SDSCI:
                        {
                            int returnCode;
                            LOGIN login = new LOGIN();
                            LOGIN_RESPONSE response = new LOGIN_RESPONSE();
                            login.username = OneInfoList[index].userName;
                            login.password = OneInfoList[index].password;
                            returnCode = sdsc_Login(OneInfoList[index].ds_handle, login, ref response);
                            if (returnCode != SDSC_SUCCESS)
                            {
                                Console.WriteLine("sdsc_Login failed returnCode = {0}", returnCode);
                            }
                            NETWORK_RESPONSE network_response = new NETWORK_RESPONSE();
                            NETWORK network = new NETWORK();
                            returnCode = sdsc_GetNetworkSetting(OneInfoList[index].ds_handle, ref network_response);
                            if (returnCode == SDSC_SUCCESS)
                            {
                                network = network_response.network;
                            }
                            else
                            {
                                // Error keys by code: SDSC_ERR_PARAM gives _PARAM,
                                // SDSC_ERR_CONNECT gives _LIB_INIT, SDSC_ERR_SEND gives
                                // _LIB_PERFORM, SDSC_ERR_NOT_SUPPORT gives _REQUEST,
                                // SDSC_ACCOUNT_AUTH_DENY gives _PERMISSION,
                                // SDSC_REQUEST_SESSION_TIMEOUT gives _NOT_LOGIN, and anything else
                                // gives _FAIL. The set call below uses the same table.
                                switch (returnCode)
                                {
                                    case SDSC_ERR_PARAM:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_PARAM";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Network setting values do not comply. Please check and retry.";
                                        goto end;
                                    case SDSC_ERR_CONNECT:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_LIB_INIT";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Failed to assign. Please retry.";
                                        goto end;
                                    case SDSC_ERR_SEND:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_LIB_PERFORM";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Failed to assign IP. Please retry.";
                                        goto end;
                                    case SDSC_ERR_NOT_SUPPORT:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_REQUEST";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - The device does not support the feature.";
                                        goto end;
                                    case SDSC_ACCOUNT_AUTH_DENY:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_PERMISSION";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Insufficient permission.";
                                        goto end;
                                    case SDSC_REQUEST_SESSION_TIMEOUT:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_NOT_LOGIN";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - You have not logged in or the login session timeout. ";
                                        goto end;
                                    default:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_FAIL";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error occurred. Please retry.";
                                        goto end;
                                }
                            }

                            int modelType;
                            // STATION_TYPE_SDS is chosen when from_ip_flag carries FROM_IP_SDS,
                            // and STATION_TYPE_INET otherwise. The value is the slot index into
                            // both setting arrays, in the request and in the response.
                            if ((OneInfoList[index].ds_info.from_ip_flag & FROM_IP_SDS) != 0)
                            {
                                modelType = STATION_TYPE_SDS;
                            }
                            else
                            {
                                modelType = STATION_TYPE_INET;
                            }
                            // Without an ipv4Configuration, the slot keeps the values fetched from
                            // the device.
                            if (networkSetting.ipv4Configuration != null)
                            {
                                network.network_setting[modelType].ip_config_option = networkSetting.ipv4Configuration.ipConfigOption;
                                network.network_setting[modelType].ip_address = networkSetting.ipv4Configuration.ipAddress;
                                network.network_setting[modelType].netmask = networkSetting.ipv4Configuration.netmask;
                                network.network_setting[modelType].gateway = networkSetting.ipv4Configuration.gateway;
                            }
                            // ipVersion becomes IPv6Supported only when the entry supports IPv6,
                            // the request has an ipv6Configuration, and its option is not None.
                            // Every other case sends IPv6NotSupport and leaves the IPv6 slot as
                            // fetched.
                            if (OneInfoList[index].support_ipv6)
                            {
                                if (networkSetting.ipv6Configuration != null)
                                {
                                    if (networkSetting.ipv6Configuration.ipConfigOption != IPConfigv6Option.None)
                                    {
                                        network.ipVersion = IPv6Supported;
                                        network.network_setting_v6[modelType].ip_config_option = networkSetting.ipv6Configuration.ipConfigOption;
                                        network.network_setting_v6[modelType].ip_address = networkSetting.ipv6Configuration.ipAddress;
                                        network.network_setting_v6[modelType].prefix = networkSetting.ipv6Configuration.prefix;
                                        network.network_setting_v6[modelType].gateway = networkSetting.ipv6Configuration.gateway;
                                    }
                                    else
                                    {
                                        network.ipVersion = IPv6NotSupport;
                                    }
                                }
                                else
                                {
                                    network.ipVersion = IPv6NotSupport;
                                }
                            }
                            else
                            {
                                network.ipVersion = IPv6NotSupport;
                            }
                            returnCode = sdsc_SetNetworkSetting(OneInfoList[index].ds_handle, network, ref network_response);

                            // On success the cached entry is refreshed from the response slot, not
                            // from the request. sds_info receives the new IPv4 address as an
                            // integer and the IPv6 address as a char array. The IPv6 fields are
                            // refreshed only when the request carried an ipv6Configuration.
                            if (returnCode == SDSC_SUCCESS)
                            {
                                OneInfoList[index].ipConfigOption = network_response.network.network_setting[modelType].ip_config_option;
                                OneInfoList[index].sds_info.pseudo_ip_addr = IPStringToInt(network_response.network.network_setting[modelType].ip_address);
                                OneInfoList[index].netmask = network_response.network.network_setting[modelType].netmask;
                                OneInfoList[index].gateway = network_response.network.network_setting[modelType].gateway;
                                if (OneInfoList[index].support_ipv6 && networkSetting.ipv6Configuration != null)
                                {
                                    OneInfoList[index].ipv6ConfigOption = network_response.network.network_setting_v6[modelType].ip_config_option;
                                    OneInfoList[index].sds_info.pseudo_ip_addr_v6 = network_response.network.network_setting_v6[modelType].ip_address.ToCharArray();
                                    OneInfoList[index].prefix = network_response.network.network_setting_v6[modelType].prefix;
                                    OneInfoList[index].gatewayIPv6 = network_response.network.network_setting_v6[modelType].gateway;
                                }
                                
                                // Polls sdsc_GetLoginInfo once a second until a call returns
                                // something other than DSC_NO_ERROR or 15 calls succeed, then
                                // waits 13 more seconds before reporting success. Even when the
                                // first poll fails, at least 14 seconds pass: one sleep plus the
                                // 13-second wait.
                                int timer = 0;
                                do
                                {
                                    Thread.Sleep(1000);
                                    LOGIN_PAGE login_page = new LOGIN_PAGE();
                                    login_page.login_message = "";
                                    login_page.server_name = "";
                                    returnCode = sdsc_GetLoginInfo(OneInfoList[index].ds_handle, ref login_page);
                                    if (returnCode != DSC_NO_ERROR)
                                    {
                                        break;
                                    }
                                    timer++;
                                } while (timer < 15);
                                Thread.Sleep(1000 * 13);
                                FindMatchDevice = false;
                                _operationStatusList[operationStatusIdx].status = "succeed";
                                _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_OK";
                                _operationStatusList[operationStatusIdx].message.value = "Assign IP - Succeeded.";
                            }
                            else
                            {
                                switch (returnCode)
                                {
                                    case SDSC_ERR_PARAM:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_PARAM";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Network setting values do not comply. Please check and retry.";
                                        goto end;
                                    case SDSC_ERR_CONNECT:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_LIB_INIT";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Failed to assign. Please retry.";
                                        goto end;
                                    case SDSC_ERR_SEND:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_LIB_PERFORM";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Failed to assign IP. Please retry.";
                                        goto end;
                                    case SDSC_ERR_NOT_SUPPORT:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_REQUEST";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - The device does not support the feature.";
                                        goto end;
                                    case SDSC_ACCOUNT_AUTH_DENY:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_PERMISSION";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Insufficient permission.";
                                        goto end;
                                    case SDSC_REQUEST_SESSION_TIMEOUT:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_NOT_LOGIN";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - You have not logged in or the login session timeout. ";
                                        goto end;
                                    default:
                                        _operationStatusList[operationStatusIdx].status = "failed";
                                        _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_FAIL";
                                        _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error occurred. Please retry.";
                                        // The default case uses break rather than goto end;
                                        // control reaches the same end label.
                                        break;
                                }
                            }
                            break;
                        }
                }
            // Normal completion and every goto land here. The DSCI logout runs if one is still
            // owed, then the index goes to the completion handler.
            end:
                if (dscLogoutPending)
                {
                    dsc_Logout(OneInfoList[index].ds_handle);
                }
                e.Result = index;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown inside a library call, leaves a generic
                // failure on this device's status after logging out if needed. The index is still
                // returned, so the finish flag is raised.
                if (dscLogoutPending)
                {
                    dsc_Logout(OneInfoList[index].ds_handle);
                }
                _operationStatusList[operationStatusIdx].status = "failed";
                _operationStatusList[operationStatusIdx].message.key = "CMD_ASSIGN_IP_NETWORK_SETTING_FAIL";
                _operationStatusList[operationStatusIdx].message.value = "Assign IP - Unknown error occurred. Please retry.";
                e.Result = index;
                logger.LogEvent("BGW_SetNetworkSetting Error : {0}", new object[] { ex });
            }
        }
        /// <summary>
        /// Progress reporter for a Set batch. It first waits until every started writer has
        /// appended its status, or until _restfulApiComplete is set, then sends "running". Next it
        /// waits for each device's finish flag in turn, up to about 76 seconds each, and finally
        /// sends "complete". Because these waits run in sequence, three devices that never finish
        /// delay "complete" by about 228 seconds.
        /// </summary>
        public void BGW_setJobStatus(object sender, DoWorkEventArgs e)
        {
            // Polls every 100 ms. Nothing but matching counts or _restfulApiComplete ends this
            // wait.
            while (_operationStatusList.Count != SettingDsOneInfomationList.Count && !_restfulApiComplete)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(100);
            // The callback gets the live shared list, so its elements keep changing while writers
            // are still working.
            _setCallBack("JOB_STATUS", "running", _operationStatusList);
            for (int i = 0; i < SettingDsOneInfomationList.Count; i++)
            {
                int temp = 0;
                while (!OneInfoList[SettingDsOneInfomationList[i]].isBackgroundWorkerFinish)
                {
                    Thread.Sleep(1000);
                    temp++;
                    // RestartTimeout bounds each device's wait. A device that does not finish in
                    // time is reported with whatever its status holds at that moment.
                    if (temp > RestartTimeout)
                    {
                        break;
                    }
                }
            }
            _setCallBack("JOB_STATUS", "complete", _operationStatusList);
        }
    }
}
