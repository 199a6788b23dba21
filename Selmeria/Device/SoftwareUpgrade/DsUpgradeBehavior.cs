/*
 * Runs upgrades on a list of devices in parallel and reports their progress through a callback.
 * UpgradeFirmware starts one BackgroundWorker per device, each running BGW_UpgradeFirmware with a
 * (index, file, address, pending indexes) tuple, and then starts the webSocketWorker monitor. Each
 * worker first adds its own status entry to _operationStatusList under _opStatusLock. It then
 * upgrades through the DSCI or the SDSCI library and writes the outcome into that entry. When a
 * worker stores its index in e.Result, the completion handler flags that device entry as finished.
 * The monitor waits until every worker has added its entry, then polls progress per device and
 * sends "running" and finally "complete".
 */
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using static Selmeria.Device.TPEInformation.DSCI;
using static Selmeria.Device.TPEInformation.DsList;
using static Selmeria.Device.TPEInformation.SDSCI;

namespace Selmeria.Device.SoftwareUpgrade
{
    /// <summary>
    /// Keeps per-job state between UpgradeFirmware and the workers it starts, so one instance
    /// drives one upgrade job at a time.
    /// </summary>
    public class DsUpgradeBehavior
    {
        /// <summary>
        /// Receives an event type ("JOB_STATUS"), a phase ("start", "running" or "complete") and
        /// the whole status list. It is called from the caller's thread and from worker threads.
        /// </summary>
        public delegate void SetCallBack(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList);

        /// <summary>
        /// Device-list indexes in the order the caller passed the addresses. The monitor uses the
        /// count as the number of status entries to wait for, and position i as the device whose
        /// progress it reports in _operationStatusList[i].
        /// </summary>
        private List<int> UpgradeDsOneInfomationList;
        /// <summary>
        /// One entry per device. Workers add entries concurrently under _opStatusLock, and
        /// UpgradeFirmware replaces the list with a new one for each job.
        /// </summary>
        private List<IDDDeviceOperationStatus> _operationStatusList;
        private BackgroundWorker webSocketWorker;
        /// <summary>
        /// Static, so it guards adds to the status list across every instance of this class, not
        /// just this one.
        /// </summary>
        private static readonly object _opStatusLock = new object();
        /// <summary>
        /// True once a worker has taken a firmware (dsc_Upgrade) path for that device index, and
        /// false while it is on the web/kernel path. The monitor reads it to choose how proc_step
        /// and proc_value map to progress keys.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _isUpgradeFirmByIndex = new ConcurrentDictionary<int, bool>();
        /// <summary>
        /// Counted in one-second monitor ticks. Each DSCI worker overwrites it with its computed
        /// upgrade time and each SDSCI worker with total_time, so every instance reads the last
        /// value stored.
        /// </summary>
        private static int UpgradeTimeout = 40;
        /// <summary>
        /// Extra one-second ticks the monitor allows per device on top of UpgradeTimeout, e.g. 40 +
        /// 75 = 115 ticks with the defaults.
        /// </summary>
        private static int RestartTimeout = 75;

        /// <summary>
        /// Carries a device address with IPv4/IPv6 settings. The upgrade worker fills only
        /// DeviceAddress, from its argument tuple.
        /// </summary>
        public class NetworkSetting
        {
            public string modelName { get; set; }
            public IDDDeviceAddress DeviceAddress { get; set; }
            public Ipv4Configuration ipv4Configuration { get; set; }
            public Ipv6Configuration ipv6Configuration { get; set; }
        }

        /// <summary>
        /// IPv4 settings. ipConfigOption takes ConfigOptionStatic or ConfigOptionIPv4DHCP.
        /// </summary>
        public class Ipv4Configuration
        {
            public const int ConfigOptionStatic = 0;            //Static IP address.
            public const int ConfigOptionIPv4DHCP = 1;         // Obtains IPv4 address from  DHCP server.

            public int ipConfigOption { get; set; }
            public string? ipAddress { get; set; }
            public string? netmask { get; set; }
            public string? gateway { get; set; }

        }
        /// <summary>
        /// IPv6 settings. ipConfigOption takes one of the three ConfigOption constants, and prefix
        /// is the prefix length.
        /// </summary>
        public class Ipv6Configuration
        {
            public const int ConfigOptionStatic = 0;            //Static IP address.
            public const int ConfigOptionAuto = 1;              // Obtains IPv6 address from DHCP server
            public const int ConfigOptionDisable = 2;           // Disable IPv6.

            public int ipConfigOption { get; set; }
            public string? ipAddress { get; set; }
            public int prefix { get; set; }
            public string? gateway { get; set; }
        }
        /// <summary>
        /// The monitor worker is wired once here and started by UpgradeFirmware, so a new job can
        /// only start after the previous monitor run has ended. RunWorkerAsync on a busy
        /// BackgroundWorker throws InvalidOperationException.
        /// </summary>
        public DsUpgradeBehavior()
        {
            _operationStatusList = new List<IDDDeviceOperationStatus>();
            UpgradeDsOneInfomationList = new List<int>();

            webSocketWorker = new BackgroundWorker();
            webSocketWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(BGW_WebSocket);

        }
        /// <summary>
        /// Must be set before UpgradeFirmware is called, because it is invoked directly with no
        /// null check.
        /// </summary>
        public SetCallBack _setCallBack { get; set; }

        public bool restfulComplete;

        /// <summary>
        /// Instance-wide copy of the latest per-device firmware flag. With several workers it holds
        /// whichever worker wrote last, so per-device decisions use _isUpgradeFirmByIndex instead.
        /// </summary>
        public bool IsUpgradeFirm;
        /// <summary>
        /// MAC text of the device the DSCI search callback looks for. Workers set it after the
        /// upgrade, from mac or mac2 depending on from_ip_flag.
        /// </summary>
        private static string CurrentMac;
        /// <summary>
        /// Set by the DSCI search callback when CurrentMac matches. Workers reset it to false when
        /// they finish.
        /// </summary>
        private static bool FindMatchDevice;
        /// <summary>
        /// One MAC to look for in an SDSCI search. FindMatchDevice turns true when the search
        /// callback meets it.
        /// </summary>
        public class FindDeviceByMac
        {
            public int index { get; set; }
            public bool FindMatchDevice { get; set; }
            public string Mac { get; set; }
        }
        /// <summary>
        /// Static list that the SDSCI search callback scans, so entries are shared by all
        /// instances.
        /// </summary>
        private static List<FindDeviceByMac> FindMatchDeviceList = new List<FindDeviceByMac>();

        /// <summary>
        /// Search callback for DSCI enumerations. It marshals the pointer into a DS_INFO, compares
        /// its MAC text with CurrentMac, and returns 0 with FindMatchDevice set on a match, or 1
        /// otherwise.
        /// </summary>
        readonly WNDENUMSEARCHPROC enumsearchproc = new WNDENUMSEARCHPROC((IntPtr hHandle) =>
        {
            DS_INFO? dsinfo = (DS_INFO?)Marshal.PtrToStructure(hHandle, typeof(DS_INFO));
            DsList.DsOneInfo DsInfo = new DsList.DsOneInfo();

            if (dsinfo != null)
            {
                if (CurrentMac == BYTEtoMAC(dsinfo.Value.mac))
                {
                    FindMatchDevice = true;
                    return 0;
                }
            }
            return 1;
        });
        /// <summary>
        /// Search callback for SDSCI enumerations. It marshals an SDS_INFO, logs its MAC, and marks
        /// the first FindMatchDeviceList entry whose Mac equals it, returning 0 on that match and 1
        /// otherwise.
        /// </summary>
        readonly WNDSDSCENUMSEARCHPROC enumsearchprocSdsci = new WNDSDSCENUMSEARCHPROC((IntPtr hHandle) => 
        {
            SDS_INFO? dsinfo = (SDS_INFO?)Marshal.PtrToStructure(hHandle, typeof(SDS_INFO));
            if (dsinfo != null) {
                Console.WriteLine("mac = {0}", BYTEtoMAC(dsinfo.Value.mac));
                foreach (FindDeviceByMac item in FindMatchDeviceList)
                {
                    if (item.Mac == BYTEtoMAC(dsinfo.Value.mac))
                    {
                        item.FindMatchDevice = true;
                        return 0;
                    }
                }
            }
            return 1;
        });

        /// <summary>
        /// Starts the job and returns 1 at once. Results arrive only through _setCallBack. Every
        /// address must resolve through GetIndexByDeviceAddress to an existing OneInfoList index,
        /// because the index is used without a range check.
        /// </summary>
        public int UpgradeFirmware(List<IDDDeviceAddress> deviceAddressList, string fileName)
        {
            IDDDeviceAddress deviceAddress = new IDDDeviceAddress() { };
            int index_0 = 0;

            // Clears per-job state before any worker starts, so the monitor's count comparison and
            // the per-index firmware flags refer to this job alone.
            UpgradeDsOneInfomationList.Clear();
            _operationStatusList = new List<IDDDeviceOperationStatus>();
            _isUpgradeFirmByIndex.Clear();

            // Sent with the new, still empty status list. Workers fill it afterwards.
            _setCallBack("JOB_STATUS", "start", _operationStatusList);

            for (int i = 0; i < deviceAddressList.Count; i++)
            {
                // Devices sharing an IP with an earlier list entry must wait for it. For addresses
                // [A ip1, B ip2, C ip1], C gets A's index in this list and B gets none.
                List<int> deviceIndexPendingForUpgrade = new();

                for (int j = 0; j < i; j++)
                {
                    if (deviceAddressList[i].ipAddress == deviceAddressList[j].ipAddress)
                    {
                        int first_encounter = GetIndexByDeviceAddress(new() { ipAddress = deviceAddressList[j].ipAddress, macAddress = deviceAddressList[j].macAddress }); ;
                        deviceIndexPendingForUpgrade.Add(first_encounter);
                    }
                }

                deviceAddress.ipAddress = deviceAddressList[i].ipAddress;
                deviceAddress.macAddress = deviceAddressList[i].macAddress;

                // deviceAddress is a single object reused each pass. Only its ip/mac are read
                // here; the worker receives deviceAddressList[i] itself.
                index_0 = GetIndexByDeviceAddress(deviceAddress);

                // The worker unpacks this tuple by casting e.Argument to exactly (int, string,
                // IDDDeviceAddress, List<int>), so the element types and order must stay as they
                // are.
                var arg = (index_0, fileName, deviceAddressList[i], deviceIndexPendingForUpgrade);

                UpgradeDsOneInfomationList.Add(index_0);
                // A fresh worker per device entry, with the finish flag cleared first, so pending
                // waiters and the monitor see the device as busy until the completion handler sets
                // it.
                DsList.OneInfoList[index_0].dsBackgroundWorker = new BackgroundWorker();
                DsList.OneInfoList[index_0].isBackgroundWorkerFinish = false;
                DsList.OneInfoList[index_0].dsBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(BGW_UpgradeFirmware);
                DsList.OneInfoList[index_0].dsBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGW_UpgradeFirmware_compeleted);
                DsList.OneInfoList[index_0].dsBackgroundWorker.RunWorkerAsync(arg);
            }

            // Started after all device workers are queued. Its first loop waits until each of them
            // has added a status entry.
            webSocketWorker.RunWorkerAsync();

            return 1;
        }

        /// <summary>
        /// Builds a status record for one device. modelName and serverName come from the matching
        /// device entry, and lastUpdatedTime is the current UTC time in round-trip ("o") format.
        /// </summary>
        public IDDDeviceOperationStatus CreateDeviceOperationStatus(IDDDeviceAddress deviceAddress, string status, string key, string value)
        {
            IDDDeviceOperationStatus deviceOpStatus = new() { message = new IDDDeviceOperationStatusMessage() { } }; ;
            DsList.DsOneInfo dsOneInfo = new();
            dsOneInfo = DsList.GetDsOneInfoByDeviceAddress(deviceAddress);

            deviceOpStatus.ipAddress = deviceAddress.ipAddress;
            deviceOpStatus.macAddress = deviceAddress.macAddress;
            deviceOpStatus.modelName = dsOneInfo.modelName;
            deviceOpStatus.serverName = dsOneInfo.serverName;
            deviceOpStatus.status = status;
            deviceOpStatus.lastUpdatedTime = DateTime.UtcNow.ToString("o");
            deviceOpStatus.message.key = key;
            deviceOpStatus.message.value = value;
            return deviceOpStatus;
        }

        /// <summary>
        /// Runs when a device worker ends. It flags the device entry finished only when the worker
        /// stored its index in e.Result, which every path inside the worker's try block does except
        /// the default dsci_type case.
        /// </summary>
        public void BGW_UpgradeFirmware_compeleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Must come before reading e.Result, because RunWorkerCompletedEventArgs.Result
            // rethrows when Error is set. A worker that threw here leaves isBackgroundWorkerFinish
            // false.
            if (e.Error != null)
            {
                Console.WriteLine(e.Error.ToString());
                return;
            }

            try
            {
                // Null when the worker returned early, for example on an empty or null device
                // entry, so its entry stays unfinished and waiters time out instead.
                if (e.Result == null)
                {
                    return;
                }

                int result_dsOneInfoIndex = (int)e.Result;

                // Releases same-IP workers waiting on this index, and lets the monitor move on to
                // the next device.
                DsList.OneInfoList[result_dsOneInfoIndex].isBackgroundWorkerFinish = true;

                Console.WriteLine("BGW_UpgradeFirmware_compeleted " + result_dsOneInfoIndex.ToString());
            }
            catch (Exception)
            {
                Console.WriteLine("Unfinished but refresh the web...");
            }
        }

        /// <summary>
        /// Upgrades one device. It records a "running" status, waits for earlier same-IP devices,
        /// then takes the DSCI path (dsci_type 0) or the SDSCI path (dsci_type 1). Failures set
        /// "failed" with a message key and break out of the outer switch, so they still reach
        /// e.Result = index_0 but skip logout, the routing entries and the reboot wait.
        /// </summary>
        public void BGW_UpgradeFirmware(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            int index_0;
            int result;
            string filename;
            NetworkSetting networkSetting = new() { DeviceAddress = new IDDDeviceAddress(), ipv4Configuration = new Ipv4Configuration(), ipv6Configuration = new Ipv6Configuration() };
            List<int> deviceIndexPendingForUpgrade = new();
            IDDDeviceOperationStatus deviceOpStatus;


            // The tuple built by UpgradeFirmware: device index, upgrade file path, the caller's
            // address and indexes to wait for.
            index_0 = (((int, string, IDDDeviceAddress, List<int>))e.Argument).Item1;
            filename = (((int, string, IDDDeviceAddress, List<int>))e.Argument).Item2;

            networkSetting.DeviceAddress = (((int, string, IDDDeviceAddress, List<int>))e.Argument).Item3;

            deviceIndexPendingForUpgrade = (((int, string, IDDDeviceAddress, List<int>))e.Argument).Item4;


            // The entry is added before any check that can return, so the monitor's count wait is
            // met for every worker that gets this far. All later progress and outcome changes go
            // into deviceOpStatus.
            lock (_opStatusLock)
            {
                IDDDeviceOperationStatus status_running = new IDDDeviceOperationStatus();
                status_running = CreateDeviceOperationStatus(networkSetting.DeviceAddress, "running", "CMD_UPGRADE_PROCESS", "Upgrade - Processing");

                deviceOpStatus = status_running;
                _operationStatusList.Add(deviceOpStatus);

            }

            // Returning here leaves e.Result unset, so this device is never flagged finished, and
            // the monitor keeps polling it until its tick limit.
            if (OneInfoList.Count == 0 || OneInfoList[index_0] == null)
            {
                return;
            }

            /* Wait for other device to finish upgrade process --- Start */
            for (int i = 0; i < deviceIndexPendingForUpgrade.Count; i++)
            {
                // Waits for each earlier same-IP device in turn, checking once a second and giving
                // up on one after about 150 seconds. Any exception ends all waiting and the
                // upgrade goes ahead.
                int timer = 0;

                try
                {
                    while (!DsList.OneInfoList[deviceIndexPendingForUpgrade[i]].isBackgroundWorkerFinish)
                    {
                        Thread.Sleep(1000);
                        timer++;
                        Console.WriteLine("timer = {0}, wait index = {1}", timer, i);
                        if (timer > 150)
                        {
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("Unfinished but refresh the web...");
                    break;
                }
            }
            /* Wait for other device to finish upgrade process --- End */

            try
            {
                // 0 selects the DSCI library calls (dsc_*), 1 the SDSCI calls (sdsc_). Any other
                // value returns without a result.
                int dsci_type = DsList.OneInfoList[index_0].suppInfo.dsci_type;
                switch (dsci_type)
                {
                    case 0:
                        {
                            // The flag bits decide the path below. DS_NO_UPGRADE_WEB or DS_REFORK
                            // sends a common model to the plain firmware upgrade instead of the
                            // web/kernel upgrade.
                            uint model_flag = DsIDMap.GetModelFlag(DsList.OneInfoList[index_0].suppInfo.dsinfo, DsList.OneInfoList[index_0].ds_info.apid, DsList.OneInfoList[index_0].ds_info.hwid);
                            FSINFO fsinfo = new FSINFO();

                            // A model with DS_OS_NAME_V6 but without DS_IS_V6 has its whole flag
                            // replaced by DS_REFORK, which later forces the firmware path and
                            // drops every other bit.
                            if (((model_flag & (uint)DS_FLAG_NEW.DS_IS_V6) == 0) && ((model_flag & (uint)DS_FLAG_NEW.DS_OS_NAME_V6) != 0))
                            {
                                model_flag = (uint)DS_FLAG_NEW.DS_REFORK;
                            }

                            if (DsList.OneInfoList[index_0].suppInfo.supp_stat == 2)
                            {
                                int InfoBuffCap = 0;
                                GetDSBuffCap(DsList.OneInfoList[index_0].suppInfo.dsinfo, ref InfoBuffCap);
                            }

                            // The login result is overwritten by the next call that assigns
                            // result, so a failed login surfaces only as an upgrade error such as
                            // -12.
                            result = dsc_Login_Express(DsList.OneInfoList[index_0].ds_handle, DsList.OneInfoList[index_0].userName, DsList.OneInfoList[index_0].password);
                            int f_upgtout = 0;
                            int k_upgtout = 0;
                            string value = "";
                            // Upgtout, when present, is split evenly between f_upgtout and
                            // k_upgtout. For "120000", each is 60000 and UpgradeTimeout becomes
                            // 120 ticks. A non-numeric value makes int.Parse throw into the catch,
                            // and the device is reported as failed.
                            GetDSBuff(DsList.OneInfoList[index_0].suppInfo.dsinfo, "Upgtout", ref value);
                            if (value != "")
                            {
                                f_upgtout = int.Parse(value) / 2;
                                k_upgtout = int.Parse(value) / 2;
                            }
                            else
                            {
                                // Without Upgtout, value is rebuilt from the entry's f_upgtout
                                // alone (30000 gives "60000"), because the web/kernel path later
                                // parses value for its session timeout. k_upgtout may differ from
                                // f_upgtout here.
                                value = (DsList.OneInfoList[index_0].f_upgtout * 2).ToString();
                                f_upgtout = DsList.OneInfoList[index_0].f_upgtout;
                                k_upgtout = DsList.OneInfoList[index_0].k_upgtout;
                            }
                            UpgradeTimeout = (f_upgtout + k_upgtout) / 1000;

                            // Cleared before choosing a path so the monitor treats the device as a
                            // web/kernel upgrade until a firmware branch sets it true.
                            IsUpgradeFirm = _isUpgradeFirmByIndex[index_0] = false;
                            // MGate devices, except those with is_mgate_mos equal to 1, check the
                            // file's leading bytes before a plain firmware upgrade and never take
                            // the web/kernel path.
                            if ((DsList.OneInfoList[index_0].is_mgate != 0) && !((DsList.OneInfoList[index_0].is_mgate_mos == 1)))
                            {

                                dsc_LibSetUpgTimeout(DsList.OneInfoList[index_0].ds_handle, f_upgtout + k_upgtout);
                                // Returns -1 when the first eight characters of the file differ
                                // from the expected magic. That ends this device with a
                                // file-format failure before anything is sent.
                                result = DoMgateFirmwareCheck(DsList.OneInfoList[index_0].ds_info, DsList.OneInfoList[index_0].suppInfo.dsinfo, filename, DsList.OneInfoList[index_0].is_mgate);

                                if (result == -1)
                                {
                                    deviceOpStatus.status = "failed";
                                    deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FILE_FORMAT";
                                    deviceOpStatus.message.value = "Upgrade - File format is incorrect.";
                                    break;
                                }
                                else
                                {
                                    IsUpgradeFirm = _isUpgradeFirmByIndex[index_0] = true;
                                    // Returns 1 on success. Each negative code maps to a message
                                    // key below, and unlisted codes map to
                                    // CMD_UPGRADE_FIRMWARE_FAIL.
                                    result = dsc_Upgrade(DsList.OneInfoList[index_0].ds_handle, filename);
                                    if (result != 1)
                                    {
                                        switch (result)
                                        {
                                            case -2:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_TOUT";
                                                deviceOpStatus.message.value = "Upgrade - Session timeout. Please retry.";
                                                break;
                                            case -3:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_SOCKET";
                                                deviceOpStatus.message.value = "Upgrade - Unable to connect. Please check the network.";
                                                break;
                                            case -5:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_PARAM";
                                                deviceOpStatus.message.value = "Upgrade - Input values do not comply. Please check and retry.";
                                                break;
                                            case -6:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FOPEN";
                                                deviceOpStatus.message.value = "Upgrade - Selected file cannot be opened.";
                                                break;
                                            case -7:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FLASH_LEN";
                                                deviceOpStatus.message.value = "Upgrade - Not enough space on the device.";
                                                break;
                                            case -9:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FILE_FORMAT";
                                                deviceOpStatus.message.value = "Upgrade - File format is incorrect.";
                                                break;
                                            case -12:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_NOT_LOGIN";
                                                deviceOpStatus.message.value = "Upgrade - You have not logged in or the login session timeout.";
                                                break;
                                            default:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FAIL";
                                                deviceOpStatus.message.value = "Upgrade - Unknown error occured. Please retry.";
                                                break;
                                        }
                                        // This break leaves the outer dsci_type switch, not just
                                        // the error switch, so the worker goes straight to storing
                                        // its result.
                                        break;
                                    }
                                    // UpgedWait is only read for logging, and no wait here depends
                                    // on it.
                                    string timeout = "";
                                    GetDSBuff(DsList.OneInfoList[index_0].suppInfo.dsinfo, "UpgedWait", ref timeout);
                                    Console.WriteLine("UpgedWait = {0}, UpgradeTimeout = {1}", timeout, UpgradeTimeout);
                                }
                            }
                            else    /* for common model */
                            {

                                // Neither DS_NO_UPGRADE_WEB nor DS_REFORK is set, so file-system
                                // info is fetched for the web/kernel upgrade below. The same test
                                // is repeated before the upgrade call.
                                if (((model_flag & (uint)DS_FLAG_NEW.DS_NO_UPGRADE_WEB) == 0) && ((model_flag & (uint)DS_FLAG_NEW.DS_REFORK) == 0))
                                {
                                    //Chech device has WEB image;
                                    if (DsList.OneInfoList[index_0].support_ipv6)
                                    {
                                        // The IPv6 query runs when either of the first two
                                        // addresses in this list is non-empty. When both are
                                        // empty, fsinfo stays at its default.
                                        List<string> ipv6List = GetIPv6ListFromDs_Info(DsList.OneInfoList[index_0].ds_info);
                                        if (ipv6List[1] != "")
                                        {
                                            result = dsc_GetFsInfo_V6(DsList.OneInfoList[index_0].ds_handle, (int)DS_INFO_CAP.INFOCAP_VER_V6, ref fsinfo, ref DsList.OneInfoList[index_0].ds_info);
                                        }
                                        else if (ipv6List[0] != "")
                                        {
                                            result = dsc_GetFsInfo_V6(DsList.OneInfoList[index_0].ds_handle, (int)DS_INFO_CAP.INFOCAP_VER_V6, ref fsinfo, ref DsList.OneInfoList[index_0].ds_info);

                                        }
                                    }
                                    else
                                    {
                                        // Devices without IPv6 support use the IPv4 query into the
                                        // same fsinfo.
                                        result = dsc_GetFsInfo(DsList.OneInfoList[index_0].ds_handle, ref fsinfo);
                                    }
                                }

                                if (((model_flag & (uint)DS_FLAG_NEW.DS_NO_UPGRADE_WEB) == 0) && ((model_flag & (uint)DS_FLAG_NEW.DS_REFORK) == 0))
                                {
                                    dsc_LibSetUpgTimeout(DsList.OneInfoList[index_0].ds_handle, f_upgtout + k_upgtout);
                                    // The session timeout is set from value for the duration of
                                    // the web/kernel upload, e.g. "120000" gives 120, and it is
                                    // set back to (1000, 15) right after. Later calls on this
                                    // handle depend on that restore.
                                    dsc_LibSetTimeout(DsList.OneInfoList[index_0].ds_handle, 1000, int.Parse(value) / 1000);
                                    result = dsc_Upgrade_WebKernel(DsList.OneInfoList[index_0].ds_handle, filename, ref fsinfo);
                                    dsc_LibSetTimeout(DsList.OneInfoList[index_0].ds_handle, 1000, 15);

                                    // Same error-code mapping as the firmware path but with
                                    // WEB_KERNEL keys, except that -9 keeps the FIRMWARE
                                    // file-format key.
                                    if (result != 1)
                                    {
                                        switch (result)
                                        {
                                            case -2:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_WEB_KERNEL_TOUT";
                                                deviceOpStatus.message.value = "Upgrade - Session timeout. Please retry.";
                                                break;
                                            case -3:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_WEB_KERNEL_SOCKET";
                                                deviceOpStatus.message.value = "Upgrade - Unable to connect. Please check the network.";
                                                break;
                                            case -5:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_WEB_KERNEL_PARAM";
                                                deviceOpStatus.message.value = "Upgrade - Input values do not comply. Please check and retry.";
                                                break;
                                            case -6:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_WEB_KERNEL_FOPEN";
                                                deviceOpStatus.message.value = "Upgrade - Selected file cannot be opened.";
                                                break;
                                            case -7:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_WEB_KERNEL_FLASH_LEN";
                                                deviceOpStatus.message.value = "Upgrade - Not enough space on the device.";
                                                break;
                                            case -9:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FILE_FORMAT";
                                                deviceOpStatus.message.value = "Upgrade - File format is incorrect.";
                                                break;
                                            case -12:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_WEB_KERNEL_NOT_LOGIN";
                                                deviceOpStatus.message.value = "Upgrade - You have not logged in or the login session timeout.";
                                                break;
                                            default:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_WEB_KERNEL_FAIL";
                                                deviceOpStatus.message.value = "Upgrade - Unknown error occured. Please retry.";
                                                break;
                                        }
                                        // Leaves the outer switch, so the device is reported
                                        // failed without the reboot wait.
                                        break;
                                    }
                                }
                                else
                                {
                                    // Firmware path for common models whose flag carries
                                    // DS_NO_UPGRADE_WEB or DS_REFORK. It marks the device as a
                                    // firmware upgrade before the call, so the monitor reads
                                    // progress with the firmware mapping while it runs.
                                    dsc_LibSetUpgTimeout(DsList.OneInfoList[index_0].ds_handle, f_upgtout + k_upgtout);

                                    IsUpgradeFirm = _isUpgradeFirmByIndex[index_0] = true;
                                    result = dsc_Upgrade(DsList.OneInfoList[index_0].ds_handle, filename);
                                    if (result != 1)
                                    {
                                        switch (result)
                                        {
                                            case -2:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_TOUT";
                                                deviceOpStatus.message.value = "Upgrade - Session timeout. Please retry.";
                                                break;
                                            case -3:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_SOCKET";
                                                deviceOpStatus.message.value = "Upgrade - Unable to connect. Please check the network.";
                                                break;
                                            case -5:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_PARAM";
                                                deviceOpStatus.message.value = "Upgrade - Input values do not comply. Please check and retry.";
                                                break;
                                            case -6:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FOPEN";
                                                deviceOpStatus.message.value = "Upgrade - Selected file cannot be opened.";
                                                break;
                                            case -7:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FLASH_LEN";
                                                deviceOpStatus.message.value = "Upgrade - Not enough space on the device.";
                                                break;
                                            case -9:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FILE_FORMAT";
                                                deviceOpStatus.message.value = "Upgrade - File format is incorrect.";
                                                break;
                                            case -12:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_NOT_LOGIN";
                                                deviceOpStatus.message.value = "Upgrade - You have not logged in or the login session timeout.";
                                                break;
                                            default:
                                                deviceOpStatus.status = "failed";
                                                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FAIL";
                                                deviceOpStatus.message.value = "Upgrade - Unknown error occured. Please retry.";
                                                break;
                                        }
                                        break;
                                    }
                                    string timeout = "";
                                    GetDSBuff(DsList.OneInfoList[index_0].suppInfo.dsinfo, "UpgedWait", ref timeout);
                                    Console.WriteLine("UpgedWait = {0}, UpgradeTimeout = {1}", timeout, UpgradeTimeout);
                                }
                            }

                            // Reached only after a successful upgrade call on either branch.
                            dsc_Logout(DsList.OneInfoList[index_0].ds_handle);

                            // The MAC taken here is used both for the search text in CurrentMac
                            // and for the entries set and deleted around the reboot wait.
                            var ignoreMAC = new byte[6];

                            // Bit value 2 of from_ip_flag selects mac2 over mac.
                            if ((DsList.OneInfoList[index_0].ds_info.from_ip_flag & 2) != 0)
                            {
                                CurrentMac = BYTEtoMAC(DsList.OneInfoList[index_0].ds_info.mac2);
                                ignoreMAC = DsList.OneInfoList[index_0].ds_info.mac2;
                            }
                            else
                            {
                                CurrentMac = BYTEtoMAC(DsList.OneInfoList[index_0].ds_info.mac);
                                ignoreMAC = DsList.OneInfoList[index_0].ds_info.mac;
                            }

                            // When bit 0 of ds_info.flag is clear, entries keyed by the device IP
                            // are set with the chosen MAC and host_ip_addr (mask 0xffffffff). The
                            // delete calls after the wait test the same bit, so each set call is
                            // paired with a delete.
                            if ((DsList.OneInfoList[index_0].ds_info.flag & 1) == 0)
                            {
                                DoSetIpNetEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), ignoreMAC, DsList.OneInfoList[index_0].ds_info.host_ip_addr);
                                DoSetIpForwardEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), 0xffffffff, DsList.OneInfoList[index_0].ds_info.host_ip_addr, DsList.OneInfoList[index_0].ds_info.host_ip_addr, 1);
                            }

                            // Polls kernel info once a second with a longer (5000, 12) timeout,
                            // restoring (1000, 15) after each call. It stops at the first failed
                            // poll or after 15 successful ones, so it lasts about 1 to 15 seconds.
                            int timer = 0;
                            do
                            {
                                Thread.Sleep(1000);
                                KERNELINFO kerninfo = new KERNELINFO();
                                dsc_LibSetTimeout(DsList.OneInfoList[index_0].ds_handle, 5000, 12);
                                result = dsc_GetKernelInfo(DsList.OneInfoList[index_0].ds_handle, ref kerninfo);
                                dsc_LibSetTimeout(DsList.OneInfoList[index_0].ds_handle, 1000, 15);
                                if (result != 1)
                                {
                                    break;
                                }
                                timer++;
                            } while (timer < 15);

                            FindMatchDevice = false;
                            // Success is recorded however the poll loop ended, because a failed
                            // poll only ends the wait.
                            deviceOpStatus.status = "succeed";
                            deviceOpStatus.message.key = "CMD_UPGRADE_OK";
                            deviceOpStatus.message.value = "Upgrade - Succeeded";
                            FindMatchDevice = false;
                            if ((DsList.OneInfoList[index_0].ds_info.flag & 1) == 0)
                            {
                                DoDeleteIpForwardEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress));
                                DoDeleteIpNetEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), DsList.OneInfoList[index_0].ds_info.host_ip_addr, ignoreMAC);
                            }
                            break;
                        }
                    // SDSCI path. It logs in, uploads the file, and then spends total_time seconds
                    // (from the upgrade response) reporting timed progress before marking success.
                    case 1:
                        {
                            int sdst;
                            LOGIN login = new LOGIN();
                            LOGIN_RESPONSE login_response = new LOGIN_RESPONSE();
                            login.username = DsList.OneInfoList[index_0].userName;
                            login.password = DsList.OneInfoList[index_0].password;

                            // A failed login is only logged, and the upgrade request is still
                            // sent.
                            sdst = sdsc_Login(DsList.OneInfoList[index_0].ds_handle, login, ref login_response);
                            if (sdst != 1)
                            {
                                Console.WriteLine("sdsc_Login failed returnCode = {0}", sdst);
                            }

                            UPGRADE_RESPONSE upgrade_response = new UPGRADE_RESPONSE();

                            sdst = sdsc_FirmwareUpgrade(DsList.OneInfoList[index_0].ds_handle, filename, ref upgrade_response);
                            if (sdst != 1)
                            {
                                // SDSCI codes differ from DSCI ones. Here -2 means the feature is
                                // unsupported and -7 means not logged in.
                                switch (sdst)
                                {
                                    case -2:
                                        deviceOpStatus.status = "failed";
                                        deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_REQUEST";
                                        deviceOpStatus.message.value = "Upgrade - The device does not support the feature.";
                                        break;
                                    case -3:
                                        deviceOpStatus.status = "failed";
                                        deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_LIB_INIT";
                                        deviceOpStatus.message.value = "Upgrade - Unable to upgrade. Please retry.";
                                        break;
                                    case -4:
                                        deviceOpStatus.status = "failed";
                                        deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_LIB_PERFORM";
                                        deviceOpStatus.message.value = "Upgrade - Unable to upgrade. Please retry.";
                                        break;

                                    case -6:
                                        deviceOpStatus.status = "failed";
                                        deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_PARAM";
                                        deviceOpStatus.message.value = "Upgrade - Input values do not comply. Please check and retry.";
                                        break;
                                    case -7:
                                        deviceOpStatus.status = "failed";
                                        deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_NOT_LOGIN";
                                        deviceOpStatus.message.value = "Upgrade - You have not logged in or the login session timeout.";
                                        break;
                                    case -8:
                                        deviceOpStatus.status = "failed";
                                        deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_PERMISSION";
                                        deviceOpStatus.message.value = "Upgrade - Insufficient permission.";
                                        break;
                                    default:
                                        deviceOpStatus.status = "failed";
                                        deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FAIL";
                                        deviceOpStatus.message.value = "Upgrade - Unknown error occured. Please retry.";
                                        break;
                                }

                                break;
                            }

                            // Same MAC choice and routing-entry setup as the DSCI path, done after
                            // the upload.
                            var ignoreMAC = new byte[6];
                            if ((DsList.OneInfoList[index_0].ds_info.from_ip_flag & 2) != 0)
                            {
                                CurrentMac = BYTEtoMAC(DsList.OneInfoList[index_0].ds_info.mac2);
                                ignoreMAC = DsList.OneInfoList[index_0].ds_info.mac2;
                            }
                            else
                            {
                                CurrentMac = BYTEtoMAC(DsList.OneInfoList[index_0].ds_info.mac);
                                ignoreMAC = DsList.OneInfoList[index_0].ds_info.mac;
                            }

                            if ((DsList.OneInfoList[index_0].ds_info.flag & 1) == 0)
                            {
                                DoSetIpNetEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), ignoreMAC, DsList.OneInfoList[index_0].ds_info.host_ip_addr);
                                DoSetIpForwardEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), 0xffffffff, DsList.OneInfoList[index_0].ds_info.host_ip_addr, DsList.OneInfoList[index_0].ds_info.host_ip_addr, 1);
                            }

                            // Progress is driven by time alone. With total_time 90, the loop runs
                            // 80 one-second ticks: elapsed 1–19 reports 25, 20–39 reports 50 and
                            // 40–79 reports 75. A total_time of 10 or less skips the loop.
                            UpgradeTimeout = upgrade_response.total_time;
                            int elapsed = 0;
                            string message_transform = "";
                            while (elapsed < UpgradeTimeout - 10)
                            {
                                Thread.Sleep(1000);
                                elapsed++;
                                if (elapsed < (UpgradeTimeout - 10) / 4)
                                {
                                    deviceOpStatus.message.key = "CMD_UPGRADE_PROCESS_25";
                                }
                                else if (elapsed < (UpgradeTimeout - 10) / 2)
                                {
                                    deviceOpStatus.message.key = "CMD_UPGRADE_PROCESS_50";
                                }
                                else
                                {
                                    deviceOpStatus.message.key = "CMD_UPGRADE_PROCESS_75";
                                }

                                // The callback fires only when the key changes, so each stage is
                                // sent once rather than every second.
                                if (deviceOpStatus.message.key != message_transform)
                                {
                                    _setCallBack("JOB_STATUS", "running", _operationStatusList);
                                    message_transform = deviceOpStatus.message.key;
                                }
                            }

                            // After the timed loop, 90 is reported and the worker sleeps a fixed
                            // 13 seconds before reporting success.
                            deviceOpStatus.message.key = "CMD_UPGRADE_PROCESS_90";
                            _setCallBack("JOB_STATUS", "running", _operationStatusList);
                            Thread.Sleep(13000);

                            FindMatchDevice = false;
                            deviceOpStatus.status = "succeed";
                            deviceOpStatus.message.key = "CMD_UPGRADE_OK";
                            deviceOpStatus.message.value = "Upgrade - Succeeded";
                            FindMatchDevice = false;
                            if ((DsList.OneInfoList[index_0].ds_info.flag & 1) == 0)
                            {
                                DoDeleteIpForwardEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress));
                                DoDeleteIpNetEntry(IPStringToInt(networkSetting.DeviceAddress.ipAddress), DsList.OneInfoList[index_0].ds_info.host_ip_addr, ignoreMAC);
                            }
                            break;
                        }
                    // Returns with no e.Result, so the completion handler leaves this device
                    // unfinished.
                    default:
                        return;
                }

                // Storing the index is what lets the completion handler flag the device finished,
                // on both success and reported failure.
                e.Result = index_0;
            }
            catch (Exception ex)
            {
                // Any exception in the upgrade steps, including a failed parse or file read,
                // becomes a generic failure. The index is still stored so waiters and the monitor
                // move on.
                Selmeria.Device.TPEInformation.Setting.logger.LogEvent("BGW_UpgradeFirmware Error : {0}", ex);
                deviceOpStatus.status = "failed";
                deviceOpStatus.message.key = "CMD_UPGRADE_FIRMWARE_FAIL";
                deviceOpStatus.message.value = "Upgrade - Unknown error occured. Please retry.";
                e.Result = index_0;
            }
        }

        //
        // Check for MGATE's firmware image
        //

        public int DoMgateFirmwareCheck(DS_INFO info, DSINFO dsinfo, string filename, int is_mgate)
        {
            // Returns 0 when the file's first eight characters equal the device's expected magic,
            // and -1 otherwise.
            int result = -1;
            string InfoBuffMagic = "";
            string checkmagic = "";
            // For this series the magic is built from the model's apid: a fixed base plus one
            // digit. An unlisted apid leaves the seven-character base, which can never equal the
            // eight characters read, so the check returns -1.
            if (is_mgate == (int)IS_MGATESERIES.didMgate10x)
            {
                InfoBuffMagic = "MGAT510";
                uint apid = info.apid;
                switch ((int)apid)
                {
                    // unchecked lets the enum's uint values serve as int case labels even above
                    // int.MaxValue, matching the (int) cast of apid.
                    case unchecked((int)MGATE_APID.MGATE_APID_MGAT510):
                        InfoBuffMagic = InfoBuffMagic + "1";
                        break;
                    case unchecked((int)MGATE_APID.MGATE_APID_MGMT010_NP):
                        InfoBuffMagic = InfoBuffMagic + "2";
                        break;
                    case unchecked((int)MGATE_APID.MGATE_APID_MGAT510_MOF):
                        InfoBuffMagic = InfoBuffMagic + "5";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Other MGate series read the expected magic from the device's info buffer under
                // "Magic".
                GetDSBuff(dsinfo, "Magic", ref InfoBuffMagic);
            }

            // A missing file makes OpenRead throw. The caller's catch turns that into a generic
            // upgrade failure.
            using (FileStream fs = File.OpenRead(filename))
            {
                using (BinaryReader reader = new(fs))
                {
                    char[] chars = new char[fs.Length];  /* for input file reading purpose */

                    // Reads eight characters using BinaryReader's default UTF-8 decoding. A file
                    // shorter than eight bytes makes Read return -1, which Convert.ToChar rejects
                    // with an exception.
                    for (int i = 0; i < 8; i++)
                    {
                        chars[i] = Convert.ToChar(reader.Read());
                        checkmagic += string.Format("{0}", chars[i]);
                    }
                }
            }
            // An exact, case-sensitive string comparison of the eight characters read against the
            // expected magic.
            if(checkmagic == InfoBuffMagic)
            {
                result = 0;
            }
            return result;
        }
        //
        //  Check for MGATE's firmware image END
        //

        private int StatusOrder(IDDDeviceOperationStatus s)
        {
            // Sort key: the device's position in the caller's order, resolved again from the
            // status's ip/mac. An address not in the list gives -1 and sorts first.
            return UpgradeDsOneInfomationList.IndexOf(GetIndexByDeviceAddress(new() { ipAddress = s.ipAddress, macAddress = s.macAddress }));
        }

        /*SSE MSG*/
        public void BGW_WebSocket(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Busy-waits until each started worker has added its status entry. A worker that
            // throws before reaching its lock never adds one, and this loop then never ends.
            while (_operationStatusList.Count != UpgradeDsOneInfomationList.Count)
            {
                Thread.Sleep(100);
            }

            // Workers add entries in whatever order they start. Sorting makes
            // _operationStatusList[i] belong to UpgradeDsOneInfomationList[i], which the polling
            // loop below relies on.
            _operationStatusList = _operationStatusList.OrderBy(StatusOrder).ToList();
            _setCallBack("JOB_STATUS", "running", _operationStatusList);

            // Devices are watched one after another. A device's progress is reported only after
            // every earlier device has finished or hit its tick limit.
            for (int i = 0; i < UpgradeDsOneInfomationList.Count; i++)
            {
                string message_transform = "";
                int timer = 0;

                try
                {
                    // Each device gets at most UpgradeTimeout + RestartTimeout ticks, using the
                    // static UpgradeTimeout as it stands at each tick, e.g. 120 + 75 = 195
                    // seconds.
                    while (!(DsList.OneInfoList[UpgradeDsOneInfomationList[i]].isBackgroundWorkerFinish))
                    {
                        Thread.Sleep(1000);
                        timer++;

                        if ((timer > (UpgradeTimeout + RestartTimeout)) || DsList.OneInfoList[UpgradeDsOneInfomationList[i]].isBackgroundWorkerFinish)
                        {
                            break;
                        }

                        // Only DSCI devices are polled here. SDSCI workers send their own timed
                        // progress through the callback.
                        if (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].suppInfo.dsci_type == 0)
                        {
                            // The flag is keyed by device index, so a device whose worker has not
                            // reached its flag assignment yet is read as a web/kernel upgrade.
                            if (_isUpgradeFirmByIndex.TryGetValue(UpgradeDsOneInfomationList[i], out bool isFirm) && isFirm)  /*firmware upgrade*/
                            {
                                // Firmware mapping: step 20 leaves the key alone, step 0 means 90,
                                // and step 40 scales by proc_value, e.g. 60 gives 50 and 75 gives
                                // 75.
                                switch (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].proc_step)
                                {
                                    case 20:
                                        break;
                                    case 0:
                                        _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS_90";
                                        break;
                                    case 40:
                                        if (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].proc_value > 70)
                                        {
                                            _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS_75";
                                        }
                                        else if (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].proc_value > 50)
                                        {
                                            _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS_50";
                                        }
                                        else if (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].proc_value > 20)
                                        {
                                            _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS_25";
                                        }
                                        else
                                        {
                                            _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS";
                                        }
                                        break;
                                }
                            }
                            else /*WEB Kernel upgrade*/
                            {
                                // Web/kernel mapping: step 20 scales by proc_value with the same
                                // thresholds, and step 40 means 90.
                                switch (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].proc_step)
                                {
                                    case 20:
                                        if (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].proc_value > 70)
                                        {
                                            _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS_75";
                                        }
                                        else if (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].proc_value > 50)
                                        {
                                            _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS_50";
                                        }
                                        else if (DsList.OneInfoList[UpgradeDsOneInfomationList[i]].proc_value > 20)
                                        {
                                            _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS_25";
                                        }
                                        else
                                        {
                                            _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS";
                                        }
                                        break;
                                    case 40:
                                        _operationStatusList[i].message.key = "CMD_UPGRADE_PROCESS_90";
                                        break;
                                }

                            }
                            // Sends the whole list, but only when this device's key has changed
                            // since the last send.
                            if (_operationStatusList[i].message.key != message_transform)
                            {
                                _setCallBack("JOB_STATUS", "running", _operationStatusList);
                                message_transform = _operationStatusList[i].message.key;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("Unfinished but refresh the web...");
                    break;
                }
            }

            // Sent after every device has finished or timed out, with the list in caller order.
            _setCallBack("JOB_STATUS", "complete", _operationStatusList);
        }
    }
}
