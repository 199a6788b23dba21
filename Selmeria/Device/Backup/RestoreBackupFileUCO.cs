/*
 * Starts a restore of the device's stored backup, then checks whether the device still answers.
 * ExecuteConfigTask builds a login from the given device record, lets RestoreBackupInfo send the
 * restore request, and on 200 marks the device as rebooting and pings it to decide success. Errors
 * reach the job status through an ErrorData instance that RestoreBackupInfo may replace by
 * reference.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using Newtonsoft.Json;
using System.Net;
using static System.Net.WebRequestMethods;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Backup
{
    public class RestoreBackupFileUCO : IBackupBehavior

    {
        public RestoreBackupFileOfJobsMEM restoreBackupFileOfJobsMEM { get; set; }
        /// <summary>
        /// Holds the parsed restore response from the last ExecuteConfigTask call.
        /// </summary>
        public BackupSizeRoot getBackupInfoRoot { get; set; }
        public string serialNumber { get; set; }
        public string _spaceType { get; set; }

        /// <summary>
        /// Returns 0 or 401 as received, 200 when the device answers after the restore, and 400
        /// when it does not or when anything throws; any other device status is returned unchanged.
        /// jobStatus is used without a null check, so a null job throws and returns 400.
        /// </summary>
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                ErrorData errorMessage = new ErrorData();
                DeviceLogin deviceLogin = new DeviceLogin()
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };
                int statusCode = 0;
                getBackupInfoRoot = RestoreBackupInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin, ref errorMessage);
                // On 0 or 401, RestoreBackupInfo has already filled a session-expired message, but
                // returning here keeps it off the job status.
                if (statusCode == (int)HttpStatusCode.Unauthorized || statusCode == 0)
                {
                    return statusCode;
                }
                else if(statusCode == (int)HttpStatusCode.OK)
                {
                    // The device may be missing from the shared list. An index of -1 skips those
                    // updates, while the passed deviceInfo is still changed.
                    int platformIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);                    
                    if (platformIndex >= 0) Setting._tpeAndPlatformList.data.platformDevices[platformIndex].message = "Processing Device Reboot";
                    deviceInfo.message = "Processing Device Reboot";
                    // The ping result alone decides success; the restore response body is not
                    // inspected.
                    bool pingStatus = FindPlatform.CheckPingStatus(deviceInfo);
                    if (pingStatus == true)
                    {
                        if (platformIndex >= 0) Setting._tpeAndPlatformList.data.platformDevices[platformIndex].message = "Device Update succeed";                        
                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Device Update succeed";                        
                        // scanType becomes SCANTYPE_UPDATE on both the job entry and the shared
                        // device record.
                        jobStatus.deviceOperationStatusList[deviceIndex].scanType = ScanType.SCANTYPE_UPDATE;
                        if (platformIndex >= 0) Setting._tpeAndPlatformList.data.platformDevices[platformIndex].scanType = ScanType.SCANTYPE_UPDATE;
                        statusCode = (int)HttpStatusCode.OK;
                    }
                    else
                    {
                        errorMessage.error = new Job.Error();
                        errorMessage.error.message = "Swift cannot determine the backup restore result because the device became unreachable after the reboot attempt. Please ensure the device is still accessible.";
                        errorMessage.error.code = (int)HttpStatusCode.BadRequest;
                        statusCode = (int)HttpStatusCode.BadRequest;
                    }                                               
                }
                // Errors come either from the unreachable-device branch or from an error body the
                // device returned with some other status.
                if (errorMessage.error != null){
                    jobStatus!.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                }                
                return statusCode;
            }
            catch (Exception ex)
            {
                Setting._logger.LogEvent("Restore Backup Task Exception : {0}", ex);
                return (int)HttpStatusCode.BadRequest;
            }
        }

        public BackupInfo GetPayloadItem(object payload)
        {
            throw new NotImplementedException();
        }

        public BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            return null;
        }

        /// <summary>
        /// The caller's ErrorData is passed by reference because an error body replaces it with a
        /// newly parsed instance. Only on 200 is the body parsed as BackupSizeRoot; 0 and 401 get a
        /// fixed session message with code 401.
        /// </summary>
        public BackupSizeRoot RestoreBackupInfo(string ipAddress, ref int statusCode, Login deviceLogin, ref ErrorData errorMessage)
        {

            BackupSizeRoot getRestoreStatusRoot = new BackupSizeRoot();
            try
            {
                string responseString = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask
                {
                    method = "POST",
                    path = string.Format("/api/v1/system/backup/restore")
                };
                MEMDeviceApi memData = new MEMDeviceApi(deviceLogin,ipAddress);
                memData.Execute(deviceTask, ref statusCode, ref responseString);
                if (statusCode == (int)HttpStatusCode.OK)
                {
                    getRestoreStatusRoot = JsonConvert.DeserializeObject<BackupSizeRoot>(responseString);

                }
                else if (statusCode == 0 || statusCode == (int)HttpStatusCode.Unauthorized)
                {
                    errorMessage.error = new Job.Error();
                    errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                    errorMessage.error.code = (int)HttpStatusCode.Unauthorized;
                }
                else if (!string.IsNullOrEmpty(responseString))
                {
                    // Only bodies containing the text error are parsed; other non-OK bodies leave
                    // errorMessage unchanged.
                    if (responseString!=null && responseString.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseString);
                    }
                }
            }
            catch ( Exception ex)
            {
                // An exception sets 400 but adds no error details, so ExecuteConfigTask returns
                // 400 with no messageDetails.
                statusCode = (int)HttpStatusCode.BadRequest;
                Setting._logger.LogEvent("Get Restore Backup Info  Exception : {0}", ex);
            }            
            return getRestoreStatusRoot;
        }      
    }
}
