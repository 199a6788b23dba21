/*
 * Applies a DIO hook change to one platform device through its REST API. ExecuteConfigTask finds
 * the device by serialNumber in the global platform list and copies its platform account into a
 * DeviceLogin. It then either uploads the job's file as a hook (upload true) or deletes the hook
 * named by fileName. A 200 from that call is followed by a GET that refreshes getHooks. Each
 * request treats status 0 or 401 as an expired session: it locks the matching platform device and
 * records a 401 error in errorMessage, which ExecuteConfigTask copies into the device's
 * messageDetails.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.ComputerInterface
{
    /// <summary>
    /// Works from properties set before ExecuteConfigTask runs. serialNumber picks the device,
    /// upload picks upload or delete, dioOfJobs supplies the file and hook name, and fileName names
    /// the hook to delete.
    /// </summary>
    public class SetDIOUCO : ISettingComputerInterfaceBehavior
    {
        public delegate void StatusCallBack(string status, JobStatus jobStatus);
        public StatusCallBack _StatusCallBack { get; set; }
        public GetHooks getHooks { get; set; }
        public DIOOfJobs dioOfJobs { get; set; }
        public string serialNumber { get; set; }
        public bool upload { get; set; }
        public string fileName { get; set; }
        private string folderName = string.Empty;
        /// <summary>
        /// Holds the error of the current call. ExecuteConfigTask replaces it with a fresh
        /// ErrorData at the start, and the request methods fill it in; they rely on it already
        /// existing.
        /// </summary>
        public ErrorData errorMessage { get; set; }

        /// <summary>
        /// Returns the HTTP status of the last request made. Example: an upload answered 200
        /// followed by a GET answered 401 gives 401, so the caller sees a failure even though the
        /// upload itself returned 200.
        /// </summary>
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex,int ipIndex, DeviceLogin newdeviceLogin)
        {
            DeviceInfo deviceInfo = TPEInformation.Device.SearchIpBySerialNumber(serialNumber, Setting._tpeAndPlatformList.data.platformDevices); 
            
            try
            {
                // Created before deviceInfo is dereferenced, so the NullReferenceException handler
                // below has an object on which to set error.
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
                    statusCode = PostHooks(deviceInfo.tunnelIP, deviceLogin);
                }
                else
                {
                    statusCode = DeleteHooksList(deviceInfo.tunnelIP, deviceLogin);
                }

                if (statusCode == 200)
                {
                    // statusCode is passed by ref, so the GET's status replaces the upload or
                    // delete status.
                    getHooks = GetHooksList(deviceInfo.tunnelIP, ref statusCode, deviceLogin);                   
                }

                // error stays null unless a request saw 0/401 or an error body, so successful
                // calls leave messageDetails untouched.
                if (errorMessage.error != null)
                {                   
                    deviceInfo.messageDetails = errorMessage.error.message;
                    // jobStatus or its list may be null. In that case only deviceInfo receives the
                    // message.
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
                // deviceInfo may itself be the null value. The lookup by ipAddress is then skipped
                // and mmIndex stays -1.
                int mmIndex = deviceInfo == null ? -1 : Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                if (mmIndex != -1)
                {
                    Setting._tpeAndPlatformList.data.platformDevices[mmIndex].lockStatus = true;
                }

                errorMessage.error = new Error();
                errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                errorMessage.error.code = 401;

                return 401;
            }

            catch(Exception)
            {
                // Any other exception yields 400, with an unknown-error message when the status
                // list exists.
                if (jobStatus.deviceOperationStatusList != null)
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

        /// <summary>
        /// Uploads the file at Setting._TaskFolder/dioOfJobs.file.FileName under the hook name
        /// dioOfJobs.name. ipAddress may be a tunnel IP, so the device lookup accepts a match on
        /// either tunnelIP or ipAddress.
        /// </summary>
        public int PostHooks(string ipAddress, Login deviceLogin)
        {
            int statusCode = 0;
            try
            {
              

                string strResult = string.Empty;
                MEMDeviceTask memTask = new MEMDeviceTask();

                memTask.method = "POST";
                memTask.path = $"/api/v1/device/dios/hooks/upload";
                MEMDeviceApi deviceAPI = new MEMDeviceApi(deviceLogin, ipAddress);
                
                string filePathName = Path.Combine(Setting._TaskFolder, dioOfJobs.file.FileName);

                deviceAPI.UploadFileAndName(memTask, ref statusCode, ref strResult, filePathName, dioOfJobs.name);
                
                // Status 0 is handled exactly like 401: the device is locked and a session-expired
                // error is recorded.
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
                    // A body containing the text "error" anywhere is parsed as ErrorData,
                    // replacing the object set up by ExecuteConfigTask.
                    this.errorMessage = JsonConvert.DeserializeObject<ErrorData>(strResult);                  

                }             

            }
            catch (Exception ex)
            {
                // An exception during the request becomes 400 and leaves errorMessage as it was.
                statusCode = 400;
                Setting._logger.LogEvent("Get getHooks Info  Exception : {0}", ex);
            }
            return statusCode;
        }
       
        /// <summary>
        /// Deletes the hook named by the fileName property. A null or empty fileName leaves the
        /// path ending in /hooks/.
        /// </summary>
        public int DeleteHooksList(string ipAddress, Login deviceLogin)
        {
            int statusCode = 0;
            try
            {
              

                string strResult = string.Empty;
                MEMDeviceTask memTask = new MEMDeviceTask();

                memTask.method = "DELETE";
                memTask.path = $"/api/v1/device/dios/hooks/{fileName}";
                MEMDeviceApi deviceAPI = new MEMDeviceApi(deviceLogin, ipAddress);
                               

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
                Setting._logger.LogEvent("DeleteHooksList  Exception : {0}", ex);
            }
            return statusCode;
        }

        /// <summary>
        /// Returns an empty GetHooks unless the GET answers 200. statusCode is written back through
        /// ref, so the caller sees the server's code, or 400 after an exception.
        /// </summary>
        public GetHooks GetHooksList(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            GetHooks getHooksDetails = new GetHooks();
            try
            {
                

                string strResult = string.Empty;
                MEMDeviceTask memTask = new MEMDeviceTask();

                memTask.method = "GET";
                memTask.path = $"/api/v1/device/dios/hooks";
                MEMDeviceApi deviceAPI = new MEMDeviceApi(deviceLogin, ipAddress);

                deviceAPI.Execute(memTask, ref statusCode, ref strResult);

                if (statusCode == 200)
                {
                    // If deserialization throws, the catch sets statusCode to 400 and the empty
                    // GetHooks created above is returned.
                    getHooksDetails = JsonConvert.DeserializeObject<GetHooks>(strResult);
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
                else if ((!string.IsNullOrEmpty(strResult)) && strResult.Contains("error"))
                {
                    this.errorMessage = JsonConvert.DeserializeObject<ErrorData>(strResult);

                }

            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting._logger.LogEvent("Get getHooks Info  Exception : {0}", ex);
            }
            return getHooksDetails;
        }

        /// <summary>
        /// Does nothing for DIO hooks, and so does GetPayloadItem below.
        /// </summary>
        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {

        }

        public void GetPayloadItem(Object payload)
        {

        }
    }

}
