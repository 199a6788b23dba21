/*
 * Runs a device scan through a pluggable scanning strategy and turns the result into an error
 * report. GetScanDevices points the shared logger at the base directory and flags scanning in the
 * shared job settings. It then lets the strategy replace the caller's list before inspecting the
 * devices for lock, password and message flags. CheckDuplicateDevice copies scanned devices into
 * an output list and prunes entries whose IP address overlaps another's, and GetMacString
 * normalizes MAC text to colon-separated upper case.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;
using System.Text.RegularExpressions;
using Setting = Selmeria.Device.Job.Setting;
using ErrorData = Selmeria.Device.Job.ErrorData;

namespace Selmeria.Device.Scanning
{
    public class ScanDeviceUCO
    {
        public bool _TpeScanfinish;
        /// <summary>
        /// Strategy that produces the scan result; when it is null, scanning leaves the caller's
        /// list as it was passed.
        /// </summary>
        public IScanDeviceBehavior? scanDeviceBehavior { get; set; }
        /// <summary>
        /// Static, so one account is shared by every instance and is overwritten by each later
        /// constructor given a non-null argument.
        /// </summary>
        public static PlatformAccount platformAccount { get; set; }
        public bool _Platform_Scan = true;

        public ScanDeviceUCO(AbstractDeviceScanning? parameterForPlatformAndDeviceScanning)
        {

            // A null argument keeps whatever account an earlier instance stored.
            if (parameterForPlatformAndDeviceScanning != null)
            {
                platformAccount = parameterForPlatformAndDeviceScanning.platformAccount;
            }

        }

        public ErrorData GetScanDevices(ref TpeAndPlatformList tpeAndPlatformList)
        {
            // Must run before any logging, so that events go to Log/Log.txt under the base
            // directory.
            SetLogPath();
            Job.Setting._scaning = true;
            PerformScanDevice(ref tpeAndPlatformList);
            ErrorData errorData = new ErrorData();
            bool accountCorrect = tpeAndPlatformList.data.platformDevices.Any(existingDevice => existingDevice.lockStatus);
            bool unlockCorrect = tpeAndPlatformList.data.platformDevices.Any(existingDevice => existingDevice.changePassword);

            // Only the first device carrying message details is reported.
            int index = tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.messageDetails != null);

            // A locked device, with no device in the list asking for a password change, is
            // reported as bad credentials.
            if (accountCorrect && !unlockCorrect)
            {
                errorData.error = new Error();
                errorData.error.message = "The account or password you entered is not correct.";
                errorData.error.code = 200;
            }

            // Runs after the credential check, so a device message overwrites that error; if
            // neither case applies, errorData is returned without an error.
            if (index != -1)
            {
                errorData.error = new Error();
                errorData.error.message = tpeAndPlatformList.data.platformDevices[index].messageDetails;
                errorData.error.code = 200;
            }

            Job.Setting._logger.LogEvent("GetScanDevices Done...");
            return errorData;
        }

        private void SetLogPath()
        {
            Job.Setting._BaseDirectoryPath = Selmeria.Utility.Setting.SetBasePath();
            Job.Setting._logger.SetLogPath(Path.Combine(Job.Setting._BaseDirectoryPath, "Log", "Log.txt"));
        }

        public void PerformScanDevice(ref TpeAndPlatformList tpeAndPlatformList)
        {
            if (scanDeviceBehavior != null)
            {
                // Replaces the caller's list outright rather than merging into it.
                tpeAndPlatformList = scanDeviceBehavior.ScanTpeAndPlatformDevice();
            }
        }
        public void CheckDuplicateDevice(TpeAndPlatformList tpeAndPlatformList, List<DeviceInfo> newDeviceList)
        {
            // Adds every scanned device object itself to the output list before any pruning.
            for (int i = 0; i < tpeAndPlatformList.data.platformDevices.Count; i++)
            {
                DeviceInfo deviceInfo = new DeviceInfo();
                deviceInfo = tpeAndPlatformList.data.platformDevices[i];
                newDeviceList.Add(deviceInfo);
            }
            for (int i = 0; i < tpeAndPlatformList.data.platformDevices.Count; i++)
            {
                // Works on a copy whose information is reset to "none"; the copy is what gets
                // added when the device is kept.
                DeviceInfo newDeviceInfo = SetNewDeviceInfo(tpeAndPlatformList, i);
                bool existMac = CheckTPEDevice(tpeAndPlatformList, newDeviceInfo);
                if (!existMac)
                {
                    newDeviceList.Add(newDeviceInfo);
                }
                else
                {
                    Job.Setting._logger.LogEvent(tpeAndPlatformList.data.platformDevices[i].ipAddress + " Remove");
                    tpeAndPlatformList.data.platformDevices.RemoveAt(i);
                    i--;
                }
            }
        }

        private static DeviceInfo SetNewDeviceInfo(TpeAndPlatformList tpeAndPlatformList, int i)
        {
            return new DeviceInfo
            {
                ipAddress = tpeAndPlatformList.data.platformDevices[i].ipAddress,
                ipv6Address = tpeAndPlatformList.data.platformDevices[i].ipv6Address,
                ipv4Address = tpeAndPlatformList.data.platformDevices[i].ipv4Address,
                macAddress = tpeAndPlatformList.data.platformDevices[i].macAddress,
                modelName = tpeAndPlatformList.data.platformDevices[i].modelName,
                serialNumber = tpeAndPlatformList.data.platformDevices[i].serialNumber,
                swiftAgentVesion = tpeAndPlatformList.data.platformDevices[i].swiftAgentVesion,
                firmwareVersion = tpeAndPlatformList.data.platformDevices[i].firmwareVersion,
                information = "none"
            };
        }

        private static bool CheckTPEDevice(TpeAndPlatformList tpeAndPlatformList, DeviceInfo newDeviceInfo)
        {
            bool result = false;

            if (tpeAndPlatformList.data.platformDevices.Count(existingDevice => existingDevice.ipAddress.Contains(newDeviceInfo.ipAddress)) > 1)
            {
                result = true;
            }

            return result;
        }


        public static string GetMacString(string mac)
        {
            string setMac = string.Empty;
            // Dashes are stripped so that dash-separated input falls through to the regrouping
            // branch.
            if (mac.Contains("-"))
            {
                mac = mac.Replace("-", "");
            }

            // Input that already uses colons is only upper-cased.
            if (mac.Contains(":"))
            {
                setMac = mac;
            }
            else
            {
                // Groups the first twelve characters into six pairs, so 001a2b3c4d5e becomes
                // 00:1A:2B:3C:4D:5E. Shorter input does not match and is returned upper-cased but
                // otherwise unchanged.
                string pattern = @"(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})";
                string replacement = "$1:$2:$3:$4:$5:$6";
                setMac = Regex.Replace(mac, pattern, replacement);
            }
            return setMac.ToUpper();
        }
    }
}
