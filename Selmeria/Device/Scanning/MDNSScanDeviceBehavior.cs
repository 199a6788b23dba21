/*
 * Finds industrial computers by DNS-SD (mDNS) on a background worker and reports them to a caller
 * through _scanCallBack. ScanTpeAndPlatformDevice drives the scan: it hooks AddNewDevice into
 * MDNSUCO, resets the static _tpeAndPlatformList, starts the worker, polls the finish flags, and
 * then adds ping-checked devices from a loaded IP list. The worker either keeps every device found
 * or, when _deviceIpList is given, keeps only those addresses and swaps them into
 * Job.Setting._tpeAndPlatformList. Results are shared through static fields and Job.Setting. The
 * static _LockScan makes scans from different instances take turns while searching.
 */
using Makaretu.Dns;
using Selmeria.Device.GeneralInformation;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using System.Net.Sockets;
using System.Xml.Serialization;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Scanning
{
    public class MDNSScanDeviceBehavior : IScanDeviceBehavior
    {
        public PlatformAccount platformAccount { get; set; }
        public bool _tpp;
        public bool _TpeScanfinish;
        public bool _DNSSDScanfinish;
        /// <summary>
        /// Static, so it is shared by all instances; Platform_RunWorkerCompleted sets it when
        /// DNSSDScan hooked that handler because _Platform_Scan was true.
        /// </summary>
        public static bool _PlatformScanfinish = false;
        public bool _Platform_Scan = true;
        /// <summary>
        /// Replaced by InitTpeAndPlatformList at the start of each scan; static, so all instances
        /// and their workers add to the same list.
        /// </summary>
        public static TpeAndPlatformList _tpeAndPlatformList;
        public DeviceListUCO deviceListUCO;
        public MDNSUCO dnsSDUCO = new MDNSUCO();
        /// <summary>
        /// Static, so a scan on one instance waits while another instance is searching.
        /// </summary>
        private static readonly object _LockScan = new object();
        /// <summary>
        /// Empty means a broadcast scan, and the workers then keep every device found; otherwise
        /// they keep only devices at these addresses.
        /// </summary>
        public List<string> _deviceIpList = new List<string>();
        public bool _unlock;

        /// <summary>
        /// Gets the devices found so far, with the action, the status (start, scanning, complete,
        /// stop) and the websocket index.
        /// </summary>
        public delegate void ScanCallBack(string action, string status, List<AbstractDeviceInfo> deviceInfoList, int wsidx);
        public delegate void JobStatusCallBack(string status, JobStatus jobStatus);
        public ScanCallBack _scanCallBack { get; set; }
        public JobStatusCallBack _jobStatusCallBack { get; set; }

        public MDNSScanDeviceBehavior()
        {
            deviceListUCO = new DeviceListUCO();

        }

        public TpeAndPlatformList ScanTpeAndPlatformDevice()
        {
            // A broadcast scan comes without account and without IP list.
            platformAccount ??= new PlatformAccount();
            _deviceIpList ??= new List<string>();
            MDNSUCO._findDeviceCallBackIdx = AddNewDevice;
            if (_jobStatusCallBack != null)
            {
                // Adapts the caller's void callback to the bool-returning form that MEMDeviceUCO
                // stores, always answering true.
                MEMDeviceUCO._subJobCallBackIdx = (status, jobStatus) => { _jobStatusCallBack(status, jobStatus); return true; };
            }
            if (!_unlock)
            {
                _scanCallBack?.Invoke("scan", "start", new List<AbstractDeviceInfo>(), MDNSUCO._MDNSUCO_wsidx);
            }
            // Must come before DNSSDScan, because its worker adds devices to this list.
            InitTpeAndPlatformList();
            lock (_LockScan)
            {
                Job.Setting._logger.LogEvent("ScanTpeAndPlatformDevice Start");
                DNSSDScan();
                WaitingScanFininsh();
                if (!_unlock && Job.Setting._scanLock_LoadIPList.Count != 0)
                {
                    AddLoadedIpDevices();
                }
            }
            Job.Setting._scaning = false;
            if (!_unlock)
            {
                // The complete report sends Job.Setting._scanLock_MDNSPlatformList, not the
                // returned _tpeAndPlatformList.
                _scanCallBack?.Invoke("scan", "complete", Job.Setting._scanLock_MDNSPlatformList.data.platformDevices.Cast<AbstractDeviceInfo>().ToList(), MDNSUCO._MDNSUCO_wsidx);
            }
            return _tpeAndPlatformList;
        }

        /// <summary>
        /// Passes the devices that MDNSUCO found on to _scanCallBack, with the status for stat
        /// (0 start, 1 scanning, 2 complete, 3 stop).
        /// </summary>
        private bool AddNewDevice(List<AbstractDeviceInfo> deviceInfoList, string action, int stat, int wsidx)
        {
            // stat indexes this array, so a value outside 0 to 3 throws IndexOutOfRangeException.
            string[] status = { "start", "scanning", "complete", "stop" };
            // The list is copied, so later changes that MDNSUCO makes to its own list do not alter
            // what the callback got; the devices themselves are shared.
            _scanCallBack?.Invoke(action, status[stat], new List<AbstractDeviceInfo>(deviceInfoList), wsidx);
            return true;
        }

        /// <summary>
        /// Devices of a loaded IP list are not looked for by mDNS: each address that answers a
        /// ping is listed as a locked device, ready to be unlocked by its address.
        /// </summary>
        private void AddLoadedIpDevices()
        {
            List<AbstractDeviceInfo> found = new List<AbstractDeviceInfo>();
            SSHController ssh = new SSHController();
            // No mDNS ran in this pass, so what this list holds is left from an earlier scan.
            Job.Setting._scanLock_MDNSPlatformList.data.platformDevices.Clear();
            foreach (string ip in Job.Setting._scanLock_LoadIPList)
            {
                // Skips an address already added in this pass (a duplicate in the loaded list) or
                // one that does not answer a ping.
                if (Job.Setting._scanLock_MDNSPlatformList.data.platformDevices.Any(device => ip.Equals(device.ipAddress)) || !ssh.PingHost(ip))
                {
                    continue;
                }
                bool ipv6 = ip.Contains(':');
                DeviceInfo device = new DeviceInfo
                {
                    ipAddress = ip,
                    ipv4Address = ipv6 ? null : ip,
                    ipv6Address = ipv6 ? ip : null,
                    lockStatus = true,
                    scanType = ScanType.IPV6
                };
                Job.Setting._scanLock_MDNSPlatformList.data.platformDevices.Add(device);
                _tpeAndPlatformList.data.platformDevices.Add(device);
                found.Add(device);
            }
            // Publishes the whole list, while the callback gets only the devices added here.
            Job.Setting._scanLock_tpeAndPlatformList = _tpeAndPlatformList;
            _scanCallBack?.Invoke("scan", "scanning", found, MDNSUCO._MDNSUCO_wsidx);
        }

        private static void InitTpeAndPlatformList()
        {
            _tpeAndPlatformList = new TpeAndPlatformList
            {
                data = new TpeAndPlatformListData
                {
                    platformDevices = new List<DeviceInfo>()
                }
            };
        }

        /// <summary>
        /// Follows the same pattern as DNSSDScan for the search through deviceListUCO; its
        /// completion sets _TpeScanfinish, which WaitingScanFininsh does not read.
        /// </summary>
        private void TpeScan()
        {
            _TpeScanfinish = false;
            System.ComponentModel.BackgroundWorker backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += new(TPE_DoWork);
            backgroundWorker.RunWorkerCompleted += new(TPE_RunWorkerCompleted);
            backgroundWorker.RunWorkerAsync();
        }

        private void WaitingScanFininsh()
        {
            int setCount = 0;
            // Once the list holds a device, every one-second round counts, and the 11th such round
            // ends the wait even if the worker is still running; while the list is empty, only
            // both finish flags end it.
            while (!(_DNSSDScanfinish) || !(_PlatformScanfinish))
            {
                Thread.Sleep(1000);

                if (_tpeAndPlatformList.data.platformDevices.Count != 0)
                {
                    setCount += 1;
                    if (setCount > 10)
                    {
                        break;
                    }
                }

            }
            Console.WriteLine("Scan device List count : " + _tpeAndPlatformList.data.platformDevices.Count.ToString());
            Job.Setting._logger.LogEvent("Scan device List count : " + _tpeAndPlatformList.data.platformDevices.Count.ToString());
        }

        private void TPE_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // With an empty _deviceIpList this is an empty list, so a broadcast scan starts fresh;
            // otherwise it starts from the earlier published devices at those addresses.
            List<DeviceInfo> deviceList = InitDeviceList();
            UtilityType utilityType = UtilityType.Platform;
            deviceListUCO.SetUtilityType(utilityType);
            // deviceList is passed by ref, so the scan may hand back a different list, and the
            // checks below use whatever it returns.
            deviceListUCO.ScanDevices(ref deviceList, platformAccount.name, platformAccount.password, platformAccount.timeout);

            if (_deviceIpList.Count != 0)
            {
                for (int i = 0; i < deviceList.Count; i++)
                {
                    if (_deviceIpList.Any(existingDevice => existingDevice.Equals(deviceList[i].ipAddress)))
                    {
                        // Order matters: UpdateSettingDeviceList removes the old entry from
                        // Job.Setting first, then AddUnlockDevice puts the new one back only if it
                        // is usable, so a device that is still locked ends up missing from
                        // Job.Setting.
                        UpdateSettingDeviceList(deviceList, i);
                        AddUnlockDevice(deviceList, i);
                    }
                }
            }
            else
            {
                _tpeAndPlatformList.data.platformDevices.AddRange(deviceList);
                Job.Setting._scanLock_tpeAndPlatformList = _tpeAndPlatformList;

            }


        }

        private void AddUnlockDevice(List<DeviceInfo> deviceList, int i)
        {
            // A device is added when it is unlocked or when it still needs its first password
            // change.
            if (!deviceList[i].lockStatus || deviceList[i].changePassword)
            {
                Job.Setting._tpeAndPlatformList.data.platformDevices.Add(deviceList[i]);
            }
        }

        private static void UpdateSettingDeviceList(List<DeviceInfo> deviceList, int i)
        {
            _tpeAndPlatformList.data.platformDevices.Add(deviceList[i]);
            DeviceInfo existingDeviceInfo = Job.Setting._tpeAndPlatformList.data.platformDevices.Where(existingDevice => existingDevice.ipAddress.Contains(deviceList[i].ipAddress)).FirstOrDefault();
            if (existingDeviceInfo != null)
            {
                Job.Setting._tpeAndPlatformList.data.platformDevices.Remove(existingDeviceInfo);
            }
            Console.WriteLine(Job.Setting._tpeAndPlatformList.data.platformDevices.Count);
        }

        private List<DeviceInfo> InitDeviceList()
        {
            return Job.Setting._scanLock_tpeAndPlatformList.data.platformDevices.Where(device => _deviceIpList.Contains(device.ipAddress)).ToList();
        }

        private void TPE_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            _TpeScanfinish = true;
            Console.WriteLine("TPE Done now...");
            Job.Setting._logger.LogEvent("TPE Done now...");
        }

        private void Platform_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // WaitingScanFininsh keeps looping until this flag and _DNSSDScanfinish are both true,
            // unless its device-count limit ends the wait first.
            _PlatformScanfinish = true;
            Console.WriteLine("Platform Done now...");
            Job.Setting._logger.LogEvent("Platform Done now...");
        }

        private void DNSSDScan()
        {
            _TpeScanfinish = false;
            System.ComponentModel.BackgroundWorker backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += new(DNSSD_DoWork);
            backgroundWorker.RunWorkerCompleted += new(DNSSD_RunWorkerCompleted);
            // Completion handlers run in the order they were added, so DNSSD_RunWorkerCompleted
            // sets its flag first; without this handler _PlatformScanfinish keeps the value it had
            // before.
            if (_Platform_Scan)
            {
                backgroundWorker.RunWorkerCompleted += new(Platform_RunWorkerCompleted);
            }
            backgroundWorker.RunWorkerAsync();
        }

        private void DNSSD_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            List<DeviceInfo> deviceList = InitDeviceList();
            // Also passes _unlock on to MDNSUCO; the list comes back by ref, as in TPE_DoWork.
            dnsSDUCO.DNSSDscan(ref deviceList, platformAccount.name, platformAccount.password, platformAccount.timeout, _unlock);
            if (_deviceIpList.Count != 0)
            {
                for (int i = 0; i < deviceList.Count; i++)
                {
                    // Uses the same per-address selection as TPE_DoWork: the device replaces its
                    // old Job.Setting entry, and it is kept there only if AddUnlockDevice accepts
                    // it.
                    if (_deviceIpList.Any(existingDevice => existingDevice.Equals(deviceList[i].ipAddress)))
                    {
                        UpdateSettingDeviceList(deviceList, i);
                        AddUnlockDevice(deviceList, i);
                    }
                }
            }
            else
            {
                _tpeAndPlatformList.data.platformDevices.AddRange(deviceList);
                Job.Setting._scanLock_tpeAndPlatformList = _tpeAndPlatformList;
            }

            Console.WriteLine("DNSSD DoWork now...");
        }

        private void DNSSD_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // BackgroundWorker raises RunWorkerCompleted even when DoWork threw, with the
            // exception in e.Error, so this flag is set either way.
            _DNSSDScanfinish = true;
            Console.WriteLine("DNSSD Done now...");
            Job.Setting._logger.LogEvent("DNSSD Done now...");
        }


    }

}
