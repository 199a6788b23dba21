/*
 * Uploads or deletes a named button-action file on a platform device, then reads back the device's
 * button-action list. ExecuteConfigTask finds the device by serial number in the shared platform
 * device list and copies that device's account into a login. It then calls PostButtonsActions when
 * upload is true, or DeleteButtonsActionsList otherwise, and calls GetButtonsActionsInfo only
 * after a 200. All three request methods write into the shared errorMessage field, so it must
 * exist before they run, and they mark the device locked in the shared list when a call returns 0
 * or 401.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.ComputerInterface
{
    public class SetButtonsUCO : ISettingComputerInterfaceBehavior
    {
        public delegate void StatusCallBack(string status,JobStatus jobStatus);
        public StatusCallBack _StatusCallBack { get; set; }
        public ButtonOfJobs buttonOfJobs { get; set; }
        public GetButtonsActions getButtonsActions { get; set; }
        /// <summary>
        /// Chooses the request in ExecuteConfigTask: true sends the job's file by POST, false
        /// deletes the entry named by fileName.
        /// </summary>
        public bool upload { get; set; }
        public string serialNumber { get; set; }
        /// <summary>
        /// Used as the last path segment of the DELETE request, inserted as given.
        /// </summary>
        public string fileName { get; set; }
        /// <summary>
        /// Replaced with a fresh object on each ExecuteConfigTask run; filled either with a built
        /// 401 session error or with an ErrorData parsed from a device response body.
        /// </summary>
        public ErrorData errorMessage { get; set; }
        private string folderName = string.Empty;


        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex,int ipIndex, DeviceLogin newdeviceLogin)
        {
            // This lookup sits outside the try, so anything it throws reaches the caller; a null
            // result instead fails at the next property read and lands in the
            // NullReferenceException handler.
            DeviceInfo deviceInfo = TPEInformation.Device.SearchIpBySerialNumber(serialNumber, Setting._tpeAndPlatformList.data.platformDevices);
            try
            {
                
                // Created before any request because the request methods assign errorMessage.error
                // and would otherwise throw; it also keeps an error from a previous run from being
                // reported again.
                errorMessage = new ErrorData();
                DeviceLogin deviceLogin = new DeviceLogin();
                deviceLogin.name = deviceInfo.platformAccount.name;
                deviceLogin.token = deviceInfo.platformAccount.token;
                deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                deviceLogin.password = deviceInfo.platformAccount.password;
                deviceLogin.id = deviceInfo.id;

                int statusCode = 0;

                

                if (upload == true)
                {
                    statusCode = PostButtonsActions(deviceInfo.tunnelIP, deviceLogin);
                }
                else
                {
                    statusCode = DeleteButtonsActionsList(deviceInfo.tunnelIP, deviceLogin);
                }

                // statusCode is passed by ref, so the GET's code replaces it: an upload returning
                // 200 followed by a GET returning 401 makes this method return 401.
                if (statusCode == 200)
                {
                    getButtonsActions = GetButtonsActionsInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);                   
                }

                // Set by whichever call failed last, whether by a built session error or by a
                // parsed response body.
                if (errorMessage.error != null)
                {                    
                    deviceInfo.messageDetails = errorMessage.error.message;
                    if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;                       
                    }

                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + statusCode.ToString() + " " + errorMessage.error.message, LogLevel.DEBUG);
                }
                

                return statusCode;
            }
            catch (System.NullReferenceException)
            {
                // A null deviceInfo gives -1 so nothing is locked; otherwise the device is matched
                // by ipAddress only, not by tunnel IP as the request methods do.
                int mmIndex = deviceInfo == null ? -1 : Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                if (mmIndex != -1)
                {
                    Setting._tpeAndPlatformList.data.platformDevices[mmIndex].lockStatus = true;
                }

                // Any null dereference inside the try is reported as an expired session with code
                // 401.
                errorMessage.error = new Error();
                errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                errorMessage.error.code = 401;

                return 401;
            }

            catch (Exception)
            {
                // Other exceptions only write a key and text into the job status and return 400;
                // errorMessage keeps whatever it held.
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Network] : Unknown Error";
                }

                return 400;
            }

        }

        public ErrorData GetErrorData()
        {
            return errorMessage;
        }

        public int PostButtonsActions(string ipAddress, Login deviceLogin)
        {
            int statusCode = 0;
            try
            {
                

                string strResult = string.Empty;
                MEMDeviceTask memTask = new MEMDeviceTask();

                memTask.method = "POST";
                memTask.path = $"/api/v1/device/buttons/actions/upload";
                MEMDeviceApi deviceAPI = new MEMDeviceApi(deviceLogin, ipAddress);
                
                // The file is read from the task folder by the job's file name, and
                // buttonOfJobs.name is sent with it as the action name.
                string filePathName = Path.Combine(Setting._TaskFolder, buttonOfJobs.file.FileName);
                
                deviceAPI.UploadFileAndName(memTask, ref statusCode, ref strResult, filePathName, buttonOfJobs.name);

                // A code of 0 is handled like 401: the device whose tunnel or plain IP matches is
                // locked and a session-expired error is recorded.
                if (statusCode == 0 || statusCode == 401)
                {
                    int mmIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.tunnelIP == ipAddress || existingDevice.ipAddress == ipAddress);
                    if (mmIndex != -1)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[mmIndex].lockStatus = true;
                    }
                    errorMessage.error = new Error();
                    errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                    errorMessage.error.code = 401;
                }
                else if ((!string.IsNullOrEmpty(strResult)) && strResult.Contains("error"))
                {
                    this.errorMessage = JsonConvert.DeserializeObject<ErrorData>(strResult);

                } 
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing buttonOfJobs, is logged and reported as 400.
                statusCode = 400;
                Setting._logger.LogEvent("PostButtonsActions Exception : {0}", ex);
            }
            return statusCode;
        }

        public int DeleteButtonsActionsList(string ipAddress, Login deviceLogin)
        {
            int statusCode = 0;
            try
            {
                string strResult = string.Empty;
                MEMDeviceTask memTask = new MEMDeviceTask();

                memTask.method = "DELETE";
                memTask.path = $"/api/v1/device/buttons/actions/{fileName}";
                MEMDeviceApi deviceAPI = new MEMDeviceApi(deviceLogin, ipAddress);

                // Execute fills statusCode and strResult by ref; the same 0/401 lock rule and
                // error-body parsing as the upload path follow.
                deviceAPI.Execute(memTask, ref statusCode, ref strResult);

                if (statusCode == 0 || statusCode == 401)
                {
                    int mmIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.tunnelIP == ipAddress || existingDevice.ipAddress == ipAddress);
                    if (mmIndex != -1)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[mmIndex].lockStatus = true;
                    }
                    errorMessage.error = new Error();
                    errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                    errorMessage.error.code = 401;
                }
                else if ((!string.IsNullOrEmpty(strResult)) && strResult.Contains("error"))
                {
                    this.errorMessage = JsonConvert.DeserializeObject<ErrorData>(strResult);

                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting._logger.LogEvent("DeleteButtonsActionsList  Exception : {0}", ex);
            }
            return statusCode;
        }       

        public GetButtonsActions GetButtonsActionsInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            GetButtonsActions buttonsActionsDetails = new GetButtonsActions();
            try
            {

                

                string strResult = string.Empty;
                
                MEMDeviceTask memTask = new MEMDeviceTask();

                memTask.method = "GET";
                memTask.path = $"/api/v1/device/buttons/actions";
                MEMDeviceApi deviceAPI = new MEMDeviceApi(deviceLogin, ipAddress);

                deviceAPI.Execute(memTask, ref statusCode, ref strResult);

                if (statusCode == 200)
                {                  
                    // Entries whose name is exactly "disabled" are dropped from the list. If data
                    // is null, the RemoveAll throws, so 400 is returned alongside the already
                    // parsed object.
                    buttonsActionsDetails = JsonConvert.DeserializeObject<GetButtonsActions>(strResult);                    
                    buttonsActionsDetails.data.RemoveAll(x => x.name.Equals("disabled"));


                }
                else if (!string.IsNullOrEmpty(strResult) && statusCode != 401)
                {
                    if (strResult.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(strResult);
                    }
                }
                else if (statusCode == 0 || statusCode == 401)
                {
                    int mmIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.tunnelIP == ipAddress || existingDevice.ipAddress == ipAddress);
                    if (mmIndex != -1)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[mmIndex].lockStatus = true;
                    }
                    errorMessage.error = new Error();
                    errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                    errorMessage.error.code = 401;
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting._logger.LogEvent("GetButtonsActions  Exception : {0}", ex);
            }
            // On paths that do not parse a 200 response, the empty GetButtonsActions created at
            // the start is returned, and callers must read statusCode to tell success from
            // failure.
            return buttonsActionsDetails;
        }
       
        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {

        }

        public void GetPayloadItem(Object payload)
        {

        }
        
    }
}
