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
    public class NormalScanDeviceBehavior : IScanDeviceBehavior
    {
        public PlatformAccount platformAccount { get; set; }
        public bool _tpp;
        public bool _TpeScanfinish;
        public bool _DNSSDScanfinish;
        public static bool _PlatformScanfinish = false;
        public bool _Platform_Scan = true;
        public static TpeAndPlatformList _tpeAndPlatformList;
        public DeviceListUCO deviceListUCO;
        public MDNSUCO dnsSDUCO = new MDNSUCO();
        private static readonly object _LockScan = new object();
        public List<string> _deviceIpList = new List<string>();
        public bool _unlock;

        public NormalScanDeviceBehavior()
        {
            deviceListUCO = new DeviceListUCO();

        }

        public TpeAndPlatformList ScanTpeAndPlatformDevice()
        {
            InitTpeAndPlatformList();
            lock (_LockScan)
            {
                Setting._logger.LogEvent("ScanTpeAndPlatformDevice Start");
                DNSSDScan();
                WaitingScanFininsh();
            }
            return _tpeAndPlatformList;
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
            Setting._logger.LogEvent("Scan device List count : " + _tpeAndPlatformList.data.platformDevices.Count.ToString());
        }

        private void TPE_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            List<DeviceInfo> deviceList = InitDeviceList();
            UtilityType utilityType = UtilityType.Platform;
            deviceListUCO.SetUtilityType(utilityType);
            deviceListUCO.ScanDevices(ref deviceList, platformAccount.name, platformAccount.password, platformAccount.timeout);

            if (_deviceIpList.Count != 0)
            {
                for (int i = 0; i < deviceList.Count; i++)
                {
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
                Setting._scanLock_tpeAndPlatformList = _tpeAndPlatformList;

            }


        }

        private void AddUnlockDevice(List<DeviceInfo> deviceList, int i)
        {
            if (!deviceList[i].lockStatus)
            {
                Setting._tpeAndPlatformList.data.platformDevices.Add(deviceList[i]);
            }
        }

        private static void UpdateSettingDeviceList(List<DeviceInfo> deviceList, int i)
        {
            _tpeAndPlatformList.data.platformDevices.Add(deviceList[i]);
            DeviceInfo existingDeviceInfo = Setting._tpeAndPlatformList.data.platformDevices.Where(existingDevice => existingDevice.ipAddress.Contains(deviceList[i].ipAddress)).FirstOrDefault();
            if (existingDeviceInfo != null)
            {
                Setting._tpeAndPlatformList.data.platformDevices.Remove(existingDeviceInfo);
            }
            Console.WriteLine(Setting._tpeAndPlatformList.data.platformDevices.Count);
        }

        private List<DeviceInfo> InitDeviceList()
        {
            return Setting._scanLock_tpeAndPlatformList.data.platformDevices.Where(device => _deviceIpList.Contains(device.ipAddress)).ToList();
        }

        private void TPE_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            _TpeScanfinish = true;
            Console.WriteLine("TPE Done now...");
            Setting._logger.LogEvent("TPE Done now...");
        }

        private void Platform_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            _PlatformScanfinish = true;
            Console.WriteLine("Platform Done now...");
            Setting._logger.LogEvent("Platform Done now...");
        }

        private void DNSSDScan()
        {
            _TpeScanfinish = false;
            System.ComponentModel.BackgroundWorker backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += new(DNSSD_DoWork);
            backgroundWorker.RunWorkerCompleted += new(DNSSD_RunWorkerCompleted);
            backgroundWorker.RunWorkerAsync();
        }

        private void DNSSD_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            List<DeviceInfo> deviceList = InitDeviceList();
            dnsSDUCO.DNSSDscan(ref deviceList, platformAccount.name, platformAccount.password, platformAccount.timeout, _unlock);
            if (_deviceIpList.Count != 0)
            {
                for (int i = 0; i < deviceList.Count; i++)
                {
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
                Setting._scanLock_tpeAndPlatformList = _tpeAndPlatformList;
            }

            Console.WriteLine("DNSSD DoWork now...");
        }

        private void DNSSD_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            _DNSSDScanfinish = true;
            Console.WriteLine("DNSSD Done now...");
            Setting._logger.LogEvent("DNSSD Done now...");
        }


    }

}
