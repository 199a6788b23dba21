/*
 * Creates a backup on one device after checking there is room for it, then waits for the device to
 * report the finished backup. ExecuteConfigTask reads the device's space estimate and adds the
 * size of any existing backup to the available figure. Only if the estimate fits does it call
 * SetCreateBackupInfo to POST the backup request. It then polls the backup size every five seconds
 * and, once a size appears, refreshes disk and estimate figures and copies them into both the
 * shared platform entry and the job's per-device status. SetCreateBackupInfo records
 * device-reported errors in the errorMessage property, which ExecuteConfigTask later writes to the
 * device message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Backup;

using Device = Selmeria.Device.MemPlatformInfo.Device;

public class CreateBackupFileUCO : IBackupBehavior
{
    public CreateBackupFileOfJobsMEM createBackupFileOfJobsMEM { get; set; }
    public BackupSizeRoot getBackupInfoRoot { get; set; }
    public string serialNumber { get; set; }
    public string _spaceType { get; set; }
    /// <summary>
    /// Reset at the start of each ExecuteConfigTask run and possibly replaced by
    /// SetCreateBackupInfo; it must be non-null before SetCreateBackupInfo runs.
    /// </summary>
    public ErrorData errorMessage { get; set; }

    /// <summary>
    /// Returns an HTTP-style status: 0 or 401 early for a dead session, 400 for too little space or
    /// any exception, otherwise the status of the last device call made during polling and refresh.
    /// </summary>
    public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
    {
        try
        {
            errorMessage = new ErrorData();
            var deviceLogin = new DeviceLogin();
            deviceLogin.name = deviceInfo.platformAccount.name;
            deviceLogin.token = deviceInfo.platformAccount.token;
            deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
            deviceLogin.password = deviceInfo.platformAccount.password;
            deviceLogin.id = deviceInfo.id;
            int statusCode = 0;
            
            // Resolved by ipAddress in the shared list; if the device is absent, index is -1, the
            // first write below throws, and the catch turns that into 400.
            int index = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice =>
                existingDevice.ipAddress == deviceInfo.ipAddress);
            
            EstimateRoot estimateRootForSpace =
                Device.GetBackupInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
            // A 0 or 401 estimate response returns at once without touching the shared entry or
            // errorMessage.
            if (statusCode == 401 || statusCode == 0)
            {
                return statusCode;
            }
            else
            {
                Setting._tpeAndPlatformList.data.platformDevices[index].backupAvailableSpace =
                    estimateRootForSpace.data.availableSizeMB;
                Setting._tpeAndPlatformList.data.platformDevices[index].backupEstimatedSpaceRequired =
                    estimateRootForSpace.data.estimationSizeMB;
            }

            // Both figures go through FileController.GetSizeAsINT so they can be compared as
            // integers.
            int availableSpaceInBytes = 0;
            availableSpaceInBytes =
                FileController.GetSizeAsINT(Setting._tpeAndPlatformList.data.platformDevices[index]
                    .backupAvailableSpace);
            int estimatedSpaceRequiredInBytes = 0;
            estimatedSpaceRequiredInBytes =
                FileController.GetSizeAsINT(Setting._tpeAndPlatformList.data.platformDevices[index]
                    .backupEstimatedSpaceRequired);
            BackupSizeRoot obj = new BackupSizeRoot();
            obj = Device.GetBackupSpaceSize(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
            // An existing backup's size is added to the available space before the comparison; for
            // example, if the values convert to 500 available, 300 existing and 700 required, 800
            // ≥ 700 and the backup proceeds, while 500 alone would be refused.
            if (obj.data != null && !string.IsNullOrWhiteSpace(obj.data.size))
            {
                int sizeAsBytes = FileController.GetSizeAsINT(obj.data.size);
                availableSpaceInBytes += sizeAsBytes;
            }

            if (estimatedSpaceRequiredInBytes <= availableSpaceInBytes)
            {
                // Sends the create request; a response body containing "error" replaces
                // errorMessage, which is reported after this block.
                getBackupInfoRoot = SetCreateBackupInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);

                if (statusCode == 200)
                {
                    // Polls every five seconds until the device reports a non-empty size, then
                    // captures the new figures and breaks. It also stops when the device reports
                    // idle without a size or a call returns non-200, and in that case the
                    // deviceInfo backup fields keep their old values.
                    do
                    {
                        obj = Device.GetBackupSpaceSize(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                        if (obj.data.size != null && obj.data.size != string.Empty)
                        {
                            deviceInfo.backupSize = obj.data.size;
                            deviceInfo.backupCreateTime = obj.data.createTime;
                            deviceInfo.backupAvailable = obj.data.size != null;
                            // Replaces any earlier list with a single entry describing the new
                            // backup.
                            deviceInfo.backupList = new List<BackupFileData> { BackupFileData.Of(deviceInfo.backupCreateTime, deviceInfo.modelName, deviceInfo.backupSize) };


                            GeneralRoot generalRoot = Device.GetCurrentInfo(deviceInfo.tunnelIP,
                                ref statusCode, deviceLogin);
                            // Uses the free space of the first disk in the current-info response.
                            deviceInfo.availableSpace = FileController.FormatBytes(generalRoot.data.disk[0].free);

                            estimateRootForSpace = Device.GetBackupInfo(deviceInfo.tunnelIP, ref statusCode,
                                deviceLogin);
                            if (estimateRootForSpace.data != null)
                            {
                                deviceInfo.backupAvailableSpace =
                                    estimateRootForSpace.data.availableSizeMB;
                                deviceInfo.backupEstimatedSpaceRequired =
                                    estimateRootForSpace.data.estimationSizeMB;
                            }

                            break;
                        }
                        else
                        {
                            Thread.Sleep(5000);
                        }
                    } while (!obj.data.status.Equals("idle") && statusCode == 200);

                    // The results are copied to both the shared platform entry and the job status
                    // row so every view of the device shows the same figures.
                    Setting._tpeAndPlatformList.data.platformDevices[index].availableSpace =
                        deviceInfo.availableSpace;
                    Setting._tpeAndPlatformList.data.platformDevices[index].backupSize = deviceInfo.backupSize;
                    Setting._tpeAndPlatformList.data.platformDevices[index].backupCreateTime =
                        deviceInfo.backupCreateTime;
                    Setting._tpeAndPlatformList.data.platformDevices[index].backupAvailable =
                        deviceInfo.backupAvailable;
                    Setting._tpeAndPlatformList.data.platformDevices[index].backupList = deviceInfo.backupList;
                    Setting._tpeAndPlatformList.data.platformDevices[index].backupAvailableSpace =
                        deviceInfo.backupAvailableSpace;
                    Setting._tpeAndPlatformList.data.platformDevices[index].backupEstimatedSpaceRequired =
                        deviceInfo.backupEstimatedSpaceRequired;
                    jobStatus.deviceOperationStatusList[deviceIndex].availableSpace = deviceInfo.availableSpace;
                    jobStatus.deviceOperationStatusList[deviceIndex].backupSize = deviceInfo.backupSize;
                    jobStatus.deviceOperationStatusList[deviceIndex].backupCreateTime = deviceInfo.backupCreateTime;
                    jobStatus.deviceOperationStatusList[deviceIndex].backupAvailable = deviceInfo.backupAvailable;
                    jobStatus.deviceOperationStatusList[deviceIndex].backupAvailableSpace =
                        deviceInfo.backupAvailableSpace;
                    jobStatus.deviceOperationStatusList[deviceIndex].backupEstimatedSpaceRequired =
                        deviceInfo.backupEstimatedSpaceRequired;
                }
            }
            else
            {
                // No create request is sent; the 400 and this message flow into the reporting
                // block below.
                errorMessage.error = new Error();
                errorMessage.error.message =
                    "Insufficient storage available. Please free up some space and attempt the operation again";
                statusCode = 400;
            }

            // Set either by the space check or from the device's error response during the create
            // request.
            if (errorMessage.error != null)
            {
                deviceInfo.messageDetails = errorMessage.error.message;
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + statusCode + " " +
                                         errorMessage.error.message);
            }


            return statusCode;
        }
        catch (Exception ex)
        {
            // Ensures an ErrorData exists before recording the exception message.
            errorMessage ??= new ErrorData();
            errorMessage.error = new Error();
            errorMessage.error.message = ex.Message;
            if (jobStatus != null)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = ex.Message;
            }
            Setting._logger.LogEvent("Create Backup File Exception : {0}", ex);
            return 400;
        }
    }

    public BackupInfo GetPayloadItem(object payload)
    {
        return null;
    }

    public BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
    {
        return null;
    }

    /// <summary>
    /// Returns the deserialized response only on 200; on other statuses or an exception it returns
    /// the empty BackupSizeRoot created at the start, and statusCode carries the outcome, 400 on
    /// exception.
    /// </summary>
    public BackupSizeRoot SetCreateBackupInfo(string ipAddress, ref int statusCode, Login deviceLogin)
    {
        BackupSizeRoot networkGetRoot = new BackupSizeRoot();
        try
        {
            string returnValue = string.Empty;
            MEMDeviceTask deviceTask = new MEMDeviceTask();

            {
                deviceTask.method = "POST";
                deviceTask.path = string.Format("/api/v1/system/backup");
                new MEMDeviceApi(deviceLogin, ipAddress).Execute(deviceTask,
                    ref statusCode, ref returnValue);
                if (statusCode == 200)
                {
                    networkGetRoot = Newtonsoft.Json.JsonConvert.DeserializeObject<BackupSizeRoot>(returnValue);
                }

                // Any body containing the text "error" is parsed as ErrorData, even on a 200
                // response.
                if (returnValue != null)
                {
                    if (returnValue.Contains("error"))
                    {
                        errorMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorData>(returnValue);
                    }
                }
                else if (statusCode == 0 && returnValue == null)
                {
                    // A null body with status 0 is treated as an expired session and recorded in
                    // errorMessage with code 401.
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
        }
        catch (Exception ex)
        {
            statusCode = 400;
            Setting._logger.LogEvent("Get Create Backup Info  Exception : {0}", ex);
        }

        return networkGetRoot;
    }
}
