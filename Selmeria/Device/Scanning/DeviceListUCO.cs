/*
 * Holds the device-list logic for scanning, unlocking and looking up devices, with most of its
 * state in static fields shared by all instances. ScanDevices runs under LockScan; on Windows it
 * defaults the timeout, records whether the caller supplied devices, and resets the shared result
 * list, and elsewhere it returns one fixed sample device. Native scan results are read by
 * ExcuteNewSelmeriaCmdScan, merged by MAC in CheckDuplicateDevices, and turned into DeviceInfo
 * entries by AddDeviceList and PrepareDeviceInfo. UnlockFunction starts one BackgroundWorker per
 * device and waits until each worker has logged in and added its device to newdeviceInfoList.
 * FindDeviceInfo and SetDeviceList look a device up by address and run a new ScanDevices call when
 * it is not found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Selmeria.Device.GeneralInformation;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using LoginDevice = Selmeria.Device.TPEInformation.LoginDevice;

namespace Selmeria.Device.Scanning
{
    public class DeviceListUCO
    {
        /// <summary>
        /// Static, so a value set through one instance applies to every instance; UnlockFunction
        /// also overwrites it from GeneralInformation.Setting.utility_type.
        /// </summary>
        private static UtilityType _utilityType;

        public DeviceListUCO()
        {
        }

        public void SetUtilityType(UtilityType utilityType)
        {
            _utilityType = utilityType;
        }

        /// <summary>
        /// The caller's list reference is replaced only on the non-Windows path; on Windows the
        /// list object passed in is kept.
        /// </summary>
        public void ScanDevices(ref List<DeviceInfo> deviceInfoList, string userName, string password, int timeout)
        {
            // LockScan is static, so scans from different instances run one at a time.
            lock (LockScan)
            {
                Job.Setting._logger.LogEvent("BaseDirectory = " + AppDomain.CurrentDomain.BaseDirectory);
                if (CheckPlatform.CheckOSWindows())
                {
                    InitScanValue(deviceInfoList, userName, password, ref timeout);
                }
                else
                {
                    deviceInfoList = TestValue(deviceInfoList);
                }
            }
        }

        /// <summary>
        /// Timeout is by ref, so a caller passing 0 sees 30 afterwards.
        /// </summary>
        private DeviceLogin InitScanValue(List<DeviceInfo> deviceInfoList, string userName, string password, ref int timeout)
        {
            if (timeout==0)
            {
                timeout = 30;
            }

            DeviceLogin deviceLogin = new DeviceLogin
            {
                name = userName,
                password = password,
                acceptEULA = true
            };


            // _withIP stays true while the caller supplied at least one device, and UnlockFunction
            // uses it to decide whether UC8200 devices are unlocked.
            if (deviceInfoList.Count != 0)
            {
                _withIP = true;
            }
            else
            {
                _withIP = false;
                deviceInfoList.Clear();
            }

            // Empties the shared list that PrepareUnlock fills and returns, so a list returned by
            // an earlier unlock is emptied here too.
            newdeviceInfoList.Clear();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return deviceLogin;
        }

        /// <summary>
        /// Keeps only devices whose model GeneralUCO.CheckIfModelSupported accepts, in scan order.
        /// </summary>
        private void AddDeviceList(List<DeviceInfo> deviceInfoList, List<NewSelmeriaCmdDeviceLib.Device> newDevices)
        {
            for (var i = 0; i < newDevices.Count; i++)
            {
                if (GeneralUCO.CheckIfModelSupported(newDevices[i].model))
                {
                    DeviceInfo deviceInfo = PrepareDeviceInfo(newDevices[i]);
                    deviceInfoList.Add(deviceInfo);
                }
            }
        }

        /// <summary>
        /// IPv4 and IPv6 forms both carry the scanned port; the device starts locked with empty
        /// version fields until LoginAndGetDeviceFirmware fills them in.
        /// </summary>
        private DeviceInfo PrepareDeviceInfo(NewSelmeriaCmdDeviceLib.Device newDevices)
        {
            var ipv6 = "[" + ConvertMACToIPV6(newDevices.mac) + "]";
            DeviceInfo deviceInfo = new DeviceInfo();
            deviceInfo.ipAddress = String.Format("{0}:{1}", newDevices.ip, newDevices.port);
            deviceInfo.ipv4Address = String.Format("{0}:{1}", newDevices.ip, newDevices.port);
            deviceInfo.ipv6Address = String.Format("{0}:{1}", ipv6, newDevices.port);
            // When Job.Setting._scanLock_LoadIPList is empty the primary ipAddress becomes the
            // bracketed link-local IPv6 form, otherwise it stays IPv4.
            if (Job.Setting._scanLock_LoadIPList.Count == 0)
            {
                deviceInfo.ipAddress = deviceInfo.ipv6Address;
            }
            deviceInfo.macAddress = newDevices.mac;
            deviceInfo.modelName = newDevices.model;
            deviceInfo.lockStatus = true;
            deviceInfo.serialNumber = newDevices.sn;
            deviceInfo.softwareVersion = string.Empty;
            deviceInfo.information = "none";
            deviceInfo.firmwareVersion = string.Empty;
            deviceInfo.softwareVersion = string.Empty;
            return deviceInfo;
        }

        /// <summary>
        /// Builds a link-local address the EUI-64 way: strip separators, insert fffe in the middle,
        /// flip bit 0x02 of the first byte. Example "00:11:22:33:44:55": "001122fffe334455", first
        /// byte 0x00^0x02 prints as "2", giving "21122fffe334455", so the result is
        /// "fe80::211:22ff:fe33:4455".
        /// </summary>
        public static string ConvertMACToIPV6(string mac)
        {
            string editMAC = Regex.Replace(mac, "[:-]", string.Empty);
            editMAC = editMAC.Insert(6, "fffe");

            var arr1 = Convert.ToInt32(editMAC.Substring(0, 2), 16);
            var arr2 = 0x02;
            var arr3 = arr1 ^ arr2;
            // "X" prints no leading zero, so a first byte below 0x10 gives one hex digit and the
            // string is 15 characters instead of 16.
            editMAC = arr3.ToString("X") + editMAC.Substring(2);

            string outputValue = string.Empty;
            // A leading '0' means the 15-character case, so the first group takes 3 characters and
            // the rest are split into groups of 4.
            if (mac[0] == '0')
            {
                outputValue += "fe80::" + editMAC.Substring(0, 3) + ":";
                outputValue += Regex.Replace(editMAC.Substring(3), ".{4}", "${0}:").TrimEnd(':');            
            }
            else
            {
                outputValue = ("fe80::" + Regex.Replace(editMAC, ".{4}", "${0}:")).TrimEnd(':');
            }
            
            // Drops only one leading zero after each colon, so ":0a1b" becomes ":a1b".
            outputValue = Regex.Replace(outputValue, ":0", ":");

            return outputValue;
        }

        /// <summary>
        /// The native call writes the entry count and a pointer to a contiguous array of Device
        /// structs; each entry is read at offset index × struct size, and the buffer is then
        /// released with Device_FreeData.
        /// </summary>
        private static void ExcuteNewSelmeriaCmdScan(int timeout, ref IntPtr binary, ref List<NewSelmeriaCmdDeviceLib.Device> scanDevices)
        {
            int length = 0;
            NewSelmeriaCmdDeviceLib.ScanDevice(ref length, ref binary, timeout);
            for (int iLoopIndex = 0; iLoopIndex < length; iLoopIndex++)
            {
                scanDevices.Add((NewSelmeriaCmdDeviceLib.Device)Marshal.PtrToStructure(binary + Marshal.SizeOf(typeof(NewSelmeriaCmdDeviceLib.Device)) * iLoopIndex, typeof(NewSelmeriaCmdDeviceLib.Device)));
            }
            NewSelmeriaCmdDeviceLib.Device_FreeData(binary);
            // Distinct on a struct compares every field, so only entries identical in all fields
            // are dropped.
            scanDevices = scanDevices.Distinct().ToList();
        }

        /// <summary>
        /// On retry 0 the scan result replaces the list; on later retries a device is appended only
        /// when no entry has its MAC, and the list passed in is changed in place.
        /// </summary>
        private static List<NewSelmeriaCmdDeviceLib.Device> CheckDuplicateDevices(List<NewSelmeriaCmdDeviceLib.Device> newDevices, int retry, List<NewSelmeriaCmdDeviceLib.Device> scanDevices)
        {
            if (retry == 0)
            {
                newDevices = scanDevices;
            }
            else
            {
                foreach (var device in scanDevices)
                {
                    if (!newDevices.Any(existingDevice => device.mac.Equals(existingDevice.mac)))
                    {
                        newDevices.Add(device);
                    }
                }
            }
            return newDevices;
        }

        #region Unlock
        /// <summary>
        /// Shared by every unlock worker; reads and writes of deviceCount and of newdeviceInfoList
        /// inside UnlockWork happen under Lock.
        /// </summary>
        private static List<DeviceInfo> newdeviceInfoList = new List<DeviceInfo>();
        private static int deviceCount = 0;
        private static readonly object Lock = new object();
        private static readonly object LockScan = new object();
        private static bool _withIP = false;

        /// <summary>
        /// Swift always unlocks; UC8200 unlocks only when the last InitScanValue saw a non-empty
        /// caller list; for any other type the input list is returned unchanged.
        /// </summary>
        public static List<DeviceInfo> UnlockFunction(List<DeviceInfo> deviceInfoList, DeviceLogin deviceLogin)
        {
            _utilityType = GeneralInformation.Setting.utility_type;

            switch (_utilityType)
            {
                case UtilityType.Swift:
                    deviceInfoList = PrepareUnlock(deviceInfoList, deviceLogin);
                    break;

                case UtilityType.UC8200:
                    if (_withIP)
                    {
                        deviceInfoList = PrepareUnlock(deviceInfoList, deviceLogin);
                    }
                    break;
            }

            return deviceInfoList;
        }

        private static List<DeviceInfo> PrepareUnlock(List<DeviceInfo> deviceInfoList, DeviceLogin deviceLogin)
        {
            // deviceCount begins as the number of workers started and is lowered by workers that
            // find their address already present, so the wait ends once every distinct address has
            // been added.
            deviceCount = 0;
            for (int i = 0; i < deviceInfoList.Count; i++)
            {
                lock (Lock)
                {
                    deviceCount++;
                }
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(UnlockWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                // UnlockWork reads index 0 as the DeviceInfo and index 1 as the DeviceLogin, so
                // the order here must stay the same.
                List<object> workValue = new List<object>();
                workValue.Add(deviceInfoList[i]);
                workValue.Add(deviceLogin);
                worker.RunWorkerAsync(workValue);
            }

            // Blocks the calling thread, checking once a second, until the worker count and the
            // list size match.
            while(newdeviceInfoList.Count != deviceCount)
            {
                Thread.Sleep(1000);
            }

            Job.Setting._logger.LogEvent("[Final_deviceCount] = " + deviceCount);
            // Returns the shared static list itself, not a copy.
            deviceInfoList = newdeviceInfoList;
            return deviceInfoList;
        }

        public static void UnlockWork(object sender, DoWorkEventArgs e)
        {
            // The DeviceInfo is updated in place, so the same objects from the caller's list end
            // up in the result.
            List<object> getValue = e.Argument as List<object>;
            DeviceInfo newDevices = (DeviceInfo)getValue[0];
            DeviceLogin newLogin = (DeviceLogin)getValue[1];

            LoginAndGetDeviceFirmware(newDevices, newLogin);
            lock (Lock)
            {
                // Devices are compared by ipAddress; a duplicate is not added and lowers the
                // expected count instead.
                if (newdeviceInfoList.Any(existingDevice => newDevices.ipAddress.Equals(existingDevice.ipAddress)))
                {
                    deviceCount = deviceCount - 1;
                }
                else
                {
                    newdeviceInfoList.Add(newDevices);
                }
            }

        }
        /// <summary>
        /// 200 reads firmware and software versions and unlocks; 401 marks failure with no retry; 0
        /// or 500 marks failure and retries, giving at most three attempts (retry reaches 3 and the
        /// loop exits); any other code ends the loop with the device fields unchanged.
        /// </summary>
        private static int LoginAndGetDeviceFirmware(DeviceInfo newDevices,DeviceLogin newLogin)
        {
            string currentFirmware = string.Empty;
            string currentSoftware = string.Empty;
            int statusCode = 0;
            int retry = 0;
            do
            {
                string httpResponseBody = string.Empty;
                statusCode = LoginDevice.GetLogin(newLogin, newDevices.ipAddress, "/api/v1/auth", ref httpResponseBody);
                if (statusCode == 200)
                {
                    TPEInformation.Device.GetCurrentFirmwareVersion(newDevices.ipAddress, ref statusCode, ref currentSoftware, ref currentFirmware, newLogin);
                    newDevices.firmwareVersion = currentFirmware;
                    newDevices.softwareVersion = currentSoftware;
                    newDevices.lockStatus = false;
                    break;
                }

                if (statusCode == 401)
                {
                    newDevices.status = "Failed";
                    newDevices.message = "Unlock failed";
                    newDevices.lockStatus = true;
                    Job.Setting._logger.LogEvent(newDevices.ipv4Address + " " + newDevices.ipv6Address + " GetLogin statusCode=" + statusCode);
                    break;
                }

                if (statusCode == 0 || statusCode == 500)
                {
                    newDevices.status = "Failed";
                    newDevices.message = "Unlock failed";
                    newDevices.lockStatus = true;
                    retry++;
                    Job.Setting._logger.LogEvent(newDevices.ipv4Address + " " + newDevices.ipv6Address + " GetLogin statusCode=" + statusCode);
                }
            } while (retry <= 2 && (statusCode == 0 || statusCode == 500));

            return statusCode;
        }

        public static void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }
        #endregion

        #region Other Scan Function 
        /// <summary>
        /// Matches when a listed ipAddress contains ip as a substring; on no match or a null list
        /// it falls back to a fresh scan, which can still return null.
        /// </summary>
        public DeviceInfo FindDeviceInfo(string ip, Login deviceLogin, List<DeviceInfo> newdeviceList)
        {
            DeviceInfo newDevice = new DeviceInfo();
            if (newdeviceList != null)
            {
                newDevice = newdeviceList
                    .Where(existingDevice => existingDevice.ipAddress.Contains(ip))
                    .FirstOrDefault();

                if (newDevice == null)
                {
                    SetDeviceList(ip, ref newDevice, deviceLogin);
                }
            }
            else
            {
                SetDeviceList(ip, ref newDevice, deviceLogin);
            }

            return newDevice;
        }

        public List<DeviceInfo> SetDeviceList(string ip, ref DeviceInfo deviceInfo, Login deviceLogin)
        {
            // Throws InvalidCastException if the Login passed in is not a DeviceLogin.
            DeviceLogin newLogin = (DeviceLogin)deviceLogin;
            List<DeviceInfo> newdeviceInfoList = new();
            ScanDevices(ref newdeviceInfoList, newLogin.name, newLogin.password, 10);
            // The match goes the other way from FindDeviceInfo: ip must contain the device's
            // bracketed IPv6 form.
            deviceInfo = newdeviceInfoList.FirstOrDefault(device => ip.Contains(device.ipv6Address));
            return newdeviceInfoList;
        }
        #endregion

        #region others
        private void PrintDevices(NewSelmeriaCmdDeviceLib.Device newDevices)
        {
            Console.WriteLine("ip = {0}", newDevices.ip);
            Console.WriteLine("port = {0}", newDevices.port);
            Console.WriteLine("mac = {0}", newDevices.mac);
            Console.WriteLine("model = {0}", newDevices.model);
            Console.WriteLine("sn = {0}", newDevices.sn);
            Console.WriteLine("firmwarVersion = {0}", newDevices.firmwarVersion);
        }

        /// <summary>
        /// Used off Windows: clears the shared list and the caller's list, stores one fixed sample
        /// device, and returns a copy of the shared list.
        /// </summary>
        private static List<DeviceInfo> TestValue(List<DeviceInfo> deviceInfoList)
        {
            newdeviceInfoList.Clear();
            deviceInfoList.Clear();
            DeviceInfo scanDevice = new DeviceInfo();
            scanDevice.modelName = "UC-8220-T-LX-EU-S";
            scanDevice.firmwareVersion = "1.3";
            scanDevice.softwareVersion = "2.2.1-2369";
            scanDevice.ipv4Address = "192.168.4.127:8443";
            scanDevice.ipv6Address = "[fe80::290:e8ff:fe8b:2538]:8443";
            scanDevice.macAddress = "0090e88b2537";
            scanDevice.serialNumber = "TBZFB1013160";
            scanDevice.information = "none";
            newdeviceInfoList.Add(scanDevice);
            deviceInfoList = new List<DeviceInfo>(newdeviceInfoList);

            return deviceInfoList;
        }
        #endregion
    }
}
