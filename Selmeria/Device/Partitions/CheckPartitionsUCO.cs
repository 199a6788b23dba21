/*
 * Queries partition options for each serial number in serialNumberList in turn and updates the
 * shared platform device list in Setting. Devices that report neither SD nor USB partitions are
 * collected into NoneUSBSD_serialNumberList. A status of 0 or 401 marks the device locked, records
 * a session-expired error and sends a one-device "stop" job status through _StatusCallBack, while
 * any other non-200 status records a generic error. One _statuscode and one errorMessage are
 * shared by all iterations, so later devices overwrite earlier results, and the outcome is copied
 * into jobStatus before the code is returned.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using System;
using System.Collections.Generic;

namespace Selmeria.Device.Partitions
{
    public class CheckPartitionsUCO
    {
        public PartitionOptions partitionOptions { get; set; }
        public StatusCallBack _StatusCallBack { get; set; }
        public List<string> serialNumberList { get; set; }
        public ErrorPartitionList NoneUSBSD_serialNumberList { get; set; }
        public ErrorData errorMessage { get; set; }
        public delegate void StatusCallBack(string status, JobStatus jobStatus);

        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo? newdeviceInfo)
        {
            try
            {
                // The list is rebuilt on every run, so it reflects only the latest call.
                NoneUSBSD_serialNumberList = new ErrorPartitionList();
                NoneUSBSD_serialNumberList.data = new List<string>();
                MemPlatformInfo.Device device = new MemPlatformInfo.Device();
                int _statuscode = 0;

                errorMessage = new ErrorData();

                for(int i = 0; i < serialNumberList.Count; i++)
                {
                    DeviceInfo deviceInfo = TPEInformation.Device.SearchIpBySerialNumber(serialNumberList[i], Setting._tpeAndPlatformList.data.platformDevices);

                    DeviceLogin deviceLogin = new DeviceLogin();
                    deviceLogin.name = deviceInfo.platformAccount.name;
                    deviceLogin.token = deviceInfo.platformAccount.token;
                    deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                    deviceLogin.password = deviceInfo.platformAccount.password;
                    deviceLogin.id = deviceInfo.id;

                    // The entry is located by IP address. An unmatched device gives -1, so the
                    // indexed write below throws into the catch.
                    int index = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(
                          existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress
                    );

                    deviceInfo.partitionOptions = device.GetPartitionList(deviceInfo, ref _statuscode, deviceLogin);

                    if (_statuscode == 200)
                    {
                        // This ends up holding the options of the last device that answered 200.
                        partitionOptions = deviceInfo.partitionOptions;

                        // Devices with partitions on neither SD nor USB are listed for the caller.
                        if(deviceInfo.partitionOptions.SD.Count == 0 && deviceInfo.partitionOptions.USB.Count == 0)
                        {
                            NoneUSBSD_serialNumberList.data.Add(serialNumberList[i]);
                        }

                        Setting._tpeAndPlatformList.data.platformDevices[index].partitionOptions = deviceInfo.partitionOptions;
                    }
                    else if (_statuscode == 0 || _statuscode == 401)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[index].lockStatus = true;
                        errorMessage.error = new Error();
                        errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                        errorMessage.error.code = 401;

                        DeviceOperationStatusList deviceInfo_OStatus = new DeviceOperationStatusList();

                        deviceInfo_OStatus.modelName = deviceInfo.modelName;
                        deviceInfo_OStatus.ipAddress = deviceInfo.ipAddress;
                        deviceInfo_OStatus.ipv4Address = deviceInfo.ipv4Address;
                        deviceInfo_OStatus.ipv6Address = deviceInfo.ipv6Address;
                        deviceInfo_OStatus.interfaceIndex = deviceInfo.interfaceIndex;
                        deviceInfo_OStatus.serialNumber = deviceInfo.serialNumber;
                        deviceInfo_OStatus.lockStatus = true;

                        deviceInfo_OStatus.overallStatus = "disconnected";
                        deviceInfo_OStatus.message = new Message();
                        deviceInfo_OStatus.message.value = "Locked";

                        JobStatus rebootJobStatus = new JobStatus();
                        rebootJobStatus.deviceOperationStatusList = new List<DeviceOperationStatusList>();
                        rebootJobStatus.deviceOperationStatusList.Add(deviceInfo_OStatus);
                        rebootJobStatus.provisioningAction = "firmwareUpgrade";
                        _StatusCallBack?.Invoke("stop", rebootJobStatus);

                        // Replacing the callback with an empty delegate means only the first
                        // locked device in this run triggers the stop notification. Later locked
                        // devices are still marked locked but are not reported.
                        _StatusCallBack = delegate { };                     
                    }
                    else
                    {
                        errorMessage.error = new Error();
                        errorMessage.error.message = "[Calculate Partitions] : Calculate Partitions error";
                        errorMessage.error.code = 400;
                    }
                }

                // errorMessage.error holds the message of the last failing device, since each
                // failure overwrites it.
                if (errorMessage.error != null && jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = errorMessage.error.message;
                }

                // For example, if device A returns 401 and device B returns 200, error is set and
                // _statuscode is 200, so 401 is returned. If B instead returns 500, 500 is
                // returned. With an empty serialNumberList no call is made, _statuscode stays 0,
                // and 0 is returned.
                return (errorMessage.error != null && _statuscode == 200) ? (int)errorMessage.error.code : _statuscode;
            }
            catch (Exception ex)
            {
                // An exception ends the loop at that device, so later serial numbers are not
                // queried. 400 is returned whatever the earlier devices reported.
                new JobUCO().HandleUnknownError("[Calculate Partitions] ", ex, deviceIndex, jobStatus);

                return 400;
            }
        }

        public BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            return new BackupInfo();
        }

        public ErrorData GetErrorData()
        {
            return errorMessage;
        }
    }
}
