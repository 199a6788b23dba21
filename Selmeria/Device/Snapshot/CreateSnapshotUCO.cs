/*
 * Creates a snapshot on one device through its tunnel address, after checking that the device has
 * room for it. ExecuteConfigTask finds the device in the shared platform device list by IP address
 * and reads the available and estimated snapshot space. It adds the size of any existing snapshot
 * to the available space and posts a new snapshot only when the estimate fits. It then polls the
 * device every five seconds until a snapshot size is reported, refreshes the size, time and space
 * figures, and copies them into both the shared list entry and the job's status row for this
 * device. Errors reported by the device end up in errorMessage and are copied to the device and
 * job messages.
 */
using System.Net;
using Selmeria.Device;
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using Newtonsoft.Json;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Snapshot
{
    public class CreateSnapshotUCO : ISettingSnapshoBehavior
    {
        public CreateSnapshotOfJobsMEM createSnapshotOfJobsMEM { get; set; }
        /// <summary>
        /// Holds the parsed body of the create call; the local variable of the same name inside
        /// ExecuteConfigTask is separate and holds the polled size responses.
        /// </summary>
        public SnapshotSizeRoot getSnapshotSizeRoot { get; set; }
        public string serialNumber { get; set; }
        public string _spaceType { get; set; }
        /// <summary>
        /// Replaced with a fresh ErrorData at the start of each ExecuteConfigTask run;
        /// SetCreateSnapshotInfo writes into it, and a non-null error at the end is what gets
        /// reported.
        /// </summary>
        public ErrorData errorMessage { get; set; }

        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                errorMessage = new Job.ErrorData();
                DeviceLogin deviceLogin = new DeviceLogin
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };
                // statusCode is passed by ref to every device call in turn, so the value returned
                // is whatever the last call left, unless a branch overwrites it.
                int statusCode = 0;
                // Matching is on ipAddress, while every device call below goes to tunnelIP.
                int existingIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                if (existingIndex < 0)
                {
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " device not found in platform device list");
                    return (int)HttpStatusCode.BadRequest;
                }
                EstimateRoot estimateRoot = MemPlatformInfo.Device.GetSnapshotInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                // A status of 0 is handled like 401: both stop here before the shared entry is
                // touched.
                if (statusCode == (int)HttpStatusCode.Unauthorized || statusCode == 0)
                {
                    return statusCode;
                }
                // These size strings are stored on the shared entry first and then read back from
                // it as integers.
                Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotAvailableSpace = estimateRoot.data.availableSizeMB;
                Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotEstimatedSpaceRequired = estimateRoot.data.estimationSizeMB;
                int snapshotreqsize = 0;
                snapshotreqsize = FileController.GetSizeAsINT(Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotAvailableSpace);
                int snapshoteststoragesize = FileController.GetSizeAsINT(Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotEstimatedSpaceRequired);
                SnapshotSizeRoot getSnapshotSizeRoot = new SnapshotSizeRoot();
                getSnapshotSizeRoot = MemPlatformInfo.Device.GetSnapShotSpaceSize(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                // The current snapshot's size is added to the available space: if GetSizeAsINT
                // gives 300 for available space, 200 for the current snapshot and 450 for the
                // estimate, the sum of 500 lets creation go ahead, while an estimate of 600 would
                // be refused.
                if (getSnapshotSizeRoot.data != null && !string.IsNullOrWhiteSpace(getSnapshotSizeRoot.data.size))
                {
                    int Dsize = FileController.GetSizeAsINT(getSnapshotSizeRoot.data.size);
                     snapshotreqsize  += Dsize;
                }
                if (snapshoteststoragesize <= snapshotreqsize)
                {
                    // The parsed create response is kept on the property; only the status code
                    // decides whether to wait.
                    this.getSnapshotSizeRoot = SetCreateSnapshotInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                    if (statusCode == (int)HttpStatusCode.OK)
                    {
                        // Polls until the device reports a non-empty size, then breaks; the loop
                        // also ends on a non-OK poll, or when the status reads idle while the size
                        // is still empty, in which case deviceInfo keeps its earlier values and
                        // those are copied below.
                        do
                        {

                            getSnapshotSizeRoot = MemPlatformInfo.Device.GetSnapShotSpaceSize(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                            if (getSnapshotSizeRoot.data.size == null || getSnapshotSizeRoot.data.size == string.Empty)
                            {
                                System.Threading.Thread.Sleep(5000);
                            }
                            else
                            {
                                deviceInfo.snapshotSize = getSnapshotSizeRoot.data.size;
                                deviceInfo.snapshotCreateTime = getSnapshotSizeRoot.data.createTime;
                                // In this branch size is already non-empty, so snapshotAvailable
                                // is set to true.
                                deviceInfo.snapshotAvailable = getSnapshotSizeRoot.data.size != null ? true : false;
                                GeneralRoot generalRoot = MemPlatformInfo.Device.GetCurrentInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                                // Free space comes from the first disk entry only, formatted as a
                                // readable string.
                                deviceInfo.availableSpace = FileController.FormatBytes(generalRoot.data.disk[0].free);
                                EstimateRoot estimate = MemPlatformInfo.Device.GetSnapshotInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                                // If the estimate has no data, the earlier snapshot space values
                                // on deviceInfo are kept.
                                if (estimate.data != null)
                                {
                                    deviceInfo.snapshotAvailableSpace = estimate.data.availableSizeMB;
                                    deviceInfo.snapshotEstimatedSpaceRequired = estimate.data.estimationSizeMB;
                                }
                                break;
                            }
                        }
                        while (!getSnapshotSizeRoot.data.status.Equals("idle") && statusCode == (int)HttpStatusCode.OK);
                        // The same six values go to the shared platform list and to the job status
                        // row so both views agree.
                        Setting._tpeAndPlatformList.data.platformDevices[existingIndex].availableSpace = deviceInfo.availableSpace;
                        Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotSize = deviceInfo.snapshotSize;
                        Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotCreateTime = deviceInfo.snapshotCreateTime;
                        Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotAvailable = deviceInfo.snapshotAvailable;
                        Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotAvailableSpace = deviceInfo.snapshotAvailableSpace;
                        Setting._tpeAndPlatformList.data.platformDevices[existingIndex].snapshotEstimatedSpaceRequired = deviceInfo.snapshotEstimatedSpaceRequired;
                        jobStatus.deviceOperationStatusList[deviceIndex].availableSpace = deviceInfo.availableSpace;
                        jobStatus.deviceOperationStatusList[deviceIndex].snapshotSize = deviceInfo.snapshotSize;
                        jobStatus.deviceOperationStatusList[deviceIndex].snapshotCreateTime = deviceInfo.snapshotCreateTime;
                        jobStatus.deviceOperationStatusList[deviceIndex].snapshotAvailable = deviceInfo.snapshotAvailable;
                        jobStatus.deviceOperationStatusList[deviceIndex].snapshotAvailableSpace = deviceInfo.snapshotAvailableSpace;
                        jobStatus.deviceOperationStatusList[deviceIndex].snapshotEstimatedSpaceRequired = deviceInfo.snapshotEstimatedSpaceRequired;
                    }
                }
                else
                {
                    // The refusal sets 400 without calling the create endpoint and flows into the
                    // shared error report below.
                    errorMessage.error = new Job.Error();
                    errorMessage.error.message = "Insufficient storage available. Please free up some space and attempt the operation again";
                    statusCode = (int)HttpStatusCode.BadRequest;
                }

                // Reached on both the success and refusal paths, so an error parsed from the
                // device body is reported even when the status code is OK.
                if (errorMessage.error != null)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + "" + statusCode + " " + errorMessage.error.message);
                }

                return statusCode;
            }
            catch (Exception e)
            {
                // Any exception is logged and reported as 400 without setting messageDetails.
                Setting._logger.LogEvent("Create Snapshot Exception : {0}", e);
                return (int)HttpStatusCode.BadRequest;
            }
        }

        public BackupInfo GetPayloadItem(object payload)
        {
            // Create has no payload to parse, so this always throws.
            throw new NotSupportedException();
        }

        public BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            // No preparation step is done for create; callers get null.
            return null;
        }
        /// <summary>
        /// Posts the create request and parses the body only on 200. A body containing the text
        /// error, matched as a plain substring, replaces errorMessage with the parsed error; a null
        /// body with status 0 is recorded as an expired session with code 401. That assignment
        /// writes into errorMessage, so ExecuteConfigTask must have created it first. On exception
        /// the status becomes 400 and an empty SnapshotSizeRoot is returned.
        /// </summary>
        public SnapshotSizeRoot SetCreateSnapshotInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            SnapshotSizeRoot snapshotSizeResult = new SnapshotSizeRoot();
            try
            {
                string resMsg = string.Empty;
                MEMDeviceTask task = new MEMDeviceTask();
                task.method = "POST";
                task.path = string.Format("/api/v1/system/snapshot");
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(task, ref statusCode, ref resMsg);
                if (statusCode == (int)HttpStatusCode.OK)
                {
                    snapshotSizeResult = JsonConvert.DeserializeObject<SnapshotSizeRoot>(resMsg);
                }

                if (resMsg != null)
                {
                    if (resMsg.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<Job.ErrorData>(resMsg);
                    }
                }
                else if (statusCode == 0 && resMsg == null)
                {
                    errorMessage.error = new Job.Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
            catch (Exception e)
            {
                statusCode = (int)HttpStatusCode.BadRequest;
                Setting._logger.LogEvent("Get Create Snapshot Info  Exception : {0}", e);
            }
            return snapshotSizeResult;
        }
    }
}
