/*
 * Fetches the partition options of one platform device, found by serialNumber, and writes them to
 * partitionOptions and to the matching entry of the shared platform device list in Setting. The
 * device's stored account fields are copied into a DeviceLogin for the GetPartitionList call, and
 * the entry to update is located by IP address. Any status other than 200 returns 400, and so does
 * any exception.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using System;
using System.Collections.Generic;

namespace Selmeria.Device.Partitions
{
    public class CalculatePartitionsUCO
    {
        public PartitionOptions partitionOptions { get; set; }
        public string serialNumber { get; set; }
        public ErrorData errorMessage { get; set; }

        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo? newdeviceInfo)
        {
            try
            {
                MemPlatformInfo.Device device = new MemPlatformInfo.Device();
                int _statuscode = 0;

                errorMessage = new ErrorData();

                DeviceInfo deviceInfo = TPEInformation.Device.SearchIpBySerialNumber(serialNumber, Setting._tpeAndPlatformList.data.platformDevices);

                DeviceLogin deviceLogin = new DeviceLogin();
                deviceLogin.name = deviceInfo.platformAccount.name;
                deviceLogin.token = deviceInfo.platformAccount.token;
                deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                deviceLogin.password = deviceInfo.platformAccount.password;
                deviceLogin.id = deviceInfo.id;

                // The entry is matched by ipAddress, not by serial number. If nothing matches,
                // index is -1, so the later list writes throw and the catch returns 400.
                int index = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(
                      existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress
                );

                deviceInfo.partitionOptions = device.GetPartitionList(deviceInfo, ref _statuscode, deviceLogin);

                partitionOptions = deviceInfo.partitionOptions;

                // This is stored before the status check, so the shared entry receives whatever
                // GetPartitionList returned even when the call fails.
                Setting._tpeAndPlatformList.data.platformDevices[index].partitionOptions = deviceInfo.partitionOptions;

                if (_statuscode != 200)
                {
                    Setting._tpeAndPlatformList.data.platformDevices[index].message = "[Calculate Partitions] : Calculate Partitions error";
                    return 400;
                }

                return _statuscode;
            }
            catch (Exception)
            {

                return 400;
            }
        }

        public BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            return new BackupInfo();
        }

        /// <summary>
        /// This is null until ExecuteConfigTask has run, and that method only sets a fresh
        /// ErrorData.
        /// </summary>
        public ErrorData GetErrorData()
        {
            return errorMessage;
        }
    }
}
