/*
 * Reads the current network setup and connection-manager log level of a platform device through
 * its tunnel address and merges them into memEthernetRoot for the caller. ExecuteConfigTask looks
 * the device up by serialNumber in the shared platform device list, builds a DeviceLogin from its
 * stored account, then calls GetNetworkOverallInfo and GetLogLevelInfo, each of which reports its
 * HTTP status through a ref int. errorMessage is state shared across these calls:
 * ExecuteConfigTask resets it, GetNetworkOverallInfo may replace it with an error body or an
 * "expired" error, and GetErrorData returns it afterwards. No response or a 401 is treated as an
 * expired session and reported through _StatusCallBack.
 */
using Selmeria.Device.Job;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Ethernet
{
    public class GetMEMEthernetConfigUCO : ISettingEthernetBehavior
    {
        public StatusCallBack _StatusCallBack { get; set; }
        /// <summary>
        /// Rebuilt on each ExecuteConfigTask: the network lists from the overall query, the
        /// log-level data, and enableMCM set when at least one ethernet was reported.
        /// </summary>
        public AgentEthernetRoot memEthernetRoot { get; set; }
        public string serialNumber { get; set; }
        /// <summary>
        /// Reset at the start of each run; a non-null error inside means the run failed and
        /// GetErrorData hands it back.
        /// </summary>
        public ErrorData errorMessage { get; set; }
        private string folderName = string.Empty;
        /// <summary>
        /// Receives a status word and a job snapshot; this class only ever sends "stop".
        /// </summary>
        public delegate void StatusCallBack(string status, JobStatus jobStatus);
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo newdeviceInfo)
        {
            try
            {
                errorMessage = new ErrorData();
                // If the lookup yields null or the account is missing, the member access throws
                // NullReferenceException, which the first catch turns into an "expired" 401.
                DeviceInfo deviceInfo = TPEInformation.Device.SearchIpBySerialNumber(serialNumber, Setting._tpeAndPlatformList.data.platformDevices);
                DeviceLogin deviceLogin = new DeviceLogin()
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id,
                };
                int statusCode = 0;
                // Starts at 0, so a call that never sets it reads as "no response".
                OverallEthernetRoot overallEthernetRoot = GetNetworkOverallInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                int logLevelStatusCode = 200;
                LogLevelOfMCM lLogLevelOfMCM = new LogLevelOfMCM();
                lLogLevelOfMCM = GetLogLevelInfo(deviceInfo.tunnelIP, ref logLevelStatusCode, deviceLogin);
                // The log-level status replaces the overall status only when the overall query
                // succeeded, so the first failure wins: overall 200 with log level 401 gives 401,
                // while overall 500 with log level 200 stays 500.
                if (statusCode == 200)
                {
                    statusCode = logLevelStatusCode;
                }

                memEthernetRoot = new AgentEthernetRoot();
                memEthernetRoot.data = new AgentEthernetData();
                memEthernetRoot.data.networkRelatedConfigurations = overallEthernetRoot.data;
                memEthernetRoot.data.logLevelOfMCM = lLogLevelOfMCM;
                // ethernets is never null here because GetNetworkOverallInfo pre-fills an empty
                // list, so a failed query simply leaves enableMCM unset.
                if (memEthernetRoot.data.networkRelatedConfigurations.ethernets.Count != 0)
                {
                    memEthernetRoot.data.enableMCM = true;
                }
                // Both 0 and 401 are handled as an expired session, and the fixed 401 error is set
                // even when the status is 0.
                if (statusCode == 0 || statusCode == 401)
                {
                    errorMessage = new ErrorData();
                    errorMessage.error = new Error();
                    errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                    errorMessage.error.code = 401;

                    Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                    // A one-entry job status describes only this device as locked and
                    // disconnected, so the listener can stop the setNetwork action for it.
                    JobStatus tmpJobStatus = new JobStatus();
                    tmpJobStatus.deviceOperationStatusList = new List<DeviceOperationStatusList>();
                    var tmpDeviceOperationStatus = new DeviceOperationStatusList();
                    tmpDeviceOperationStatus.modelName = deviceInfo.modelName;
                    tmpDeviceOperationStatus.ipAddress = deviceInfo.ipAddress;
                    tmpDeviceOperationStatus.ipv4Address = deviceInfo.ipv4Address;
                    tmpDeviceOperationStatus.ipv6Address = deviceInfo.ipv6Address;
                    tmpDeviceOperationStatus.interfaceIndex = deviceInfo.interfaceIndex;
                    tmpDeviceOperationStatus.serialNumber = deviceInfo.serialNumber;
                    tmpDeviceOperationStatus.lockStatus = true;
                    tmpDeviceOperationStatus.overallStatus = "disconnected";
                    tmpDeviceOperationStatus.message = new Message();
                    tmpDeviceOperationStatus.message.value = "Locked";
                    tmpJobStatus.deviceOperationStatusList.Add(tmpDeviceOperationStatus);

                    tmpJobStatus.provisioningAction = "setNetwork";
                    _StatusCallBack?.Invoke("stop", tmpJobStatus);
                    // Swapping in a no-op delegate makes later runs on this instance send no
                    // further callbacks, so the "stop" is reported once.
                    _StatusCallBack = (string status, JobStatus jobStatus) => { };
                }

                // The error may come from the session check above or from an error body parsed in
                // GetNetworkOverallInfo; either way it reaches deviceInfo, the job entry if there
                // is one, and the log.
                if (errorMessage.error != null)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    }
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + statusCode + " " + errorMessage.error.message);
                }
                return statusCode;
            }
            catch (NullReferenceException ex)
            {
                // Any null dereference in the try, not only a failed lookup, becomes "expired"
                // with 401; no callback fires and nothing is logged.
                errorMessage.error = new Error();
                errorMessage.error.message = "expired";
                errorMessage.error.code = 401;
                return 401;
            }
            catch (Exception exception)
            {
                // Other failures are logged and return 400; the job entry gets a message only when
                // jobStatus exists and deviceIndex is within its list.
                Setting._logger.LogEvent("Get Network Config Exception : {0}", exception);
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null
                    && deviceIndex >= 0 && deviceIndex < jobStatus.deviceOperationStatusList.Count)
                {
                    if (jobStatus.deviceOperationStatusList[deviceIndex].message == null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].message = new Message();
                    }
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Get Network] : Unknown Error";
                }
                return 400;
            }
        }
        /// <summary>
        /// Returns the error left by the last ExecuteConfigTask, or an ErrorData with a null error
        /// when that run succeeded.
        /// </summary>
        public ErrorData GetErrorData()
        {
            return errorMessage;
        }
        public OverallEthernetRoot GetNetworkOverallInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            // All collections and the route start out non-empty objects, so callers get usable
            // lists even when the request fails or the device omits a list.
            OverallEthernetRoot overallEthernetRoot = new OverallEthernetRoot();
            overallEthernetRoot.data = new NetworkRelatedConfigurations();
            overallEthernetRoot.data.ethernets = new List<EthernetsItem>();
            overallEthernetRoot.data.cellulars = new List<CellularsItem>();
            overallEthernetRoot.data.wifis = new List<WifisItem>();
            overallEthernetRoot.data.route = new Route();
            try
            {
                string responseString = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/device/network/overall";
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);

                if (statusCode == 200)
                {
                    OverallEthernetRoot telInfoData = JsonConvert.DeserializeObject<OverallEthernetRoot>(responseString);
                    if (telInfoData.data.wifis != null)
                    {
                        overallEthernetRoot.data.wifis = telInfoData.data.wifis;
                    }
                    if (telInfoData.data.ethernets != null)
                    {
                        overallEthernetRoot.data.ethernets = telInfoData.data.ethernets;
                    }
                    if (telInfoData.data.cellulars != null)
                    {
                        overallEthernetRoot.data.cellulars = telInfoData.data.cellulars;
                    }
                    // Unlike the lists, the route is taken as the device sent it, even when that
                    // is null.
                    overallEthernetRoot.data.route = telInfoData.data.route;
                }
                // Any body containing the text "error" is parsed as ErrorData, whatever the status
                // code, and replaces errorMessage.
                if (responseString != null)
                {
                    if (responseString.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseString);
                    }
                }
                else if (statusCode == 0 && responseString == null)
                {
                    // Only a null body with status 0 sets "expired"; this relies on errorMessage
                    // being non-null, which ExecuteConfigTask ensures before calling.
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
            catch (Exception exception)
            {
                // A throw during the request or the parsing reports 400, and whatever was filled
                // in before it is still returned.
                statusCode = 400;
                Setting._logger.LogEvent("Set serialPort  Exception : {0}", exception);
            }
            return overallEthernetRoot;
        }
        /// <summary>
        /// Static and free of errorMessage, so failures show only through statusCode.
        /// </summary>
        public static LogLevelOfMCM GetLogLevelInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            LogLevelOfMCMData logLevelOfMCMData = new LogLevelOfMCMData();

            try
            {
                string responseString = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/system/connection-manager";
                MEMDeviceApi MEMDeviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                MEMDeviceApi.Execute(deviceTask, ref statusCode, ref responseString);

                if (statusCode == 200)
                {
                    logLevelOfMCMData = JsonConvert.DeserializeObject<LogLevelOfMCMData>(responseString);
                }
            }
            catch (Exception exception)
            {
                statusCode = 400;
                Setting._logger.LogEvent("Get Log Level Of MCM  Exception : {0}", exception);
            }
            // On failure this returns the data member of a freshly constructed LogLevelOfMCMData,
            // not anything read from the device.
            return logLevelOfMCMData.data;
        }
        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {

        }

        public void GetPayloadItem(object payload)
        {
        }
    }
}
