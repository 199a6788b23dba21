/*
 * Reads a device's provision setting with a GET on "/api/v1/system/provision" through
 * MEMDeviceApi. ExecuteProtocolTask finds the device by serialNumber in the platform device list
 * and builds a DeviceLogin from that device's platform account. It then calls GetMdnsInfo with the
 * device's tunnel IP, keeps the parsed result in getMdnsRoot and returns the HTTP status code. The
 * two methods share errorMessage: ExecuteProtocolTask resets it, GetMdnsInfo replaces or fills it,
 * and ExecuteProtocolTask then copies any error text onto the device and its job entry.
 * serialNumber must be set before ExecuteProtocolTask runs.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Protocol
{
    /// <summary>
    /// GetMDNS Service Class
    /// </summary>
    public class GetMdnsUCO : ISettingProtocolBehavior
    {
        private string folderName = string.Empty;
        public GetMdnsRoot getMdnsRoot { get; set; }
        public string serialNumber { get; set; }
        public ErrorData errorMessage { get; set; }
        public int ExecuteProtocolTask(JobStatus jobStatus, int deviceIndex, int ipIndex, DeviceLogin newdeviceLogin)
        {
            try
            {
                // Reset before anything else so that GetMdnsInfo has an object to write into and
                // GetErrorData does not return an earlier run's error.
                this.errorMessage = new ErrorData();
                // A null result here, or a device without a platform account, throws
                // NullReferenceException on the next lines, and the first catch reports that as a
                // 401 "expired".
                DeviceInfo deviceInfo = TPEInformation.Device.SearchIpBySerialNumber(serialNumber, Setting._tpeAndPlatformList.data.platformDevices);
                DeviceLogin deviceLogin = new DeviceLogin();
                deviceLogin.name = deviceInfo.platformAccount.name;
                deviceLogin.token = deviceInfo.platformAccount.token;
                deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                deviceLogin.password = deviceInfo.platformAccount.password;
                deviceLogin.id = deviceInfo.id;
                // Starts at 0 and is overwritten through the ref parameters of GetMdnsInfo and
                // Execute, so it stays 0 only if Execute does not set it.
                int getMdnsStatusCode = 0;
                this.getMdnsRoot = GetMdnsInfo(deviceInfo.tunnelIP, ref getMdnsStatusCode, deviceLogin);

                // error stays null unless GetMdnsInfo saw an error body, or a null body together
                // with status 0.
                if (errorMessage.error != null)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    }
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + getMdnsStatusCode + " " + errorMessage.error.message);
                }

                return getMdnsStatusCode;
            }
            catch (NullReferenceException)
            {
                // Any null dereference in the steps above, such as a device that was not found, is
                // reported as an expired session with code 401.
                this.errorMessage.error = new Error();
                this.errorMessage.error.message = "expired";
                this.errorMessage.error.code = 401;
                return 401;
            }
            catch (Exception)
            {
                // Other exceptions put an unknown-error message on the job entry, when a status
                // list exists, and return 400 without changing errorMessage.
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Protocol] : Unknown Error";
                }

                return 400;
            }
        }
        /// <summary>
        /// Returns the error state left by the most recent ExecuteProtocolTask call, which holds a
        /// null error when that call found no problem.
        /// </summary>
        public ErrorData GetErrorData()
        {
            return errorMessage;
        }
        /// <summary>
        /// Get Mdns Information
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="statusCode"></param>
        /// <param name="deviceLogin"></param>
        /// <returns></returns>
        public GetMdnsRoot GetMdnsInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            // Returned as it is when the status is not 200 or the request throws, so callers get
            // an empty object in those cases.
            GetMdnsRoot getMdnsRoot = new GetMdnsRoot();

            try
            {
                string? response = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();

                deviceTask.method = "GET";
                deviceTask.path = string.Format("/api/v1/system/provision");


                MEMDeviceApi memDevice = new MEMDeviceApi(deviceLogin, ipAddress);
                memDevice.Execute(deviceTask, ref statusCode, ref response);
                // Only a 200 body is parsed as provision data.
                if (statusCode == 200)
                {
                    getMdnsRoot = JsonConvert.DeserializeObject<GetMdnsRoot>(response);
                }
                if (response != null && !response.Equals(""))
                {
                    // Any non-empty body that contains the substring "error", even with status
                    // 200, replaces errorMessage with that body parsed as ErrorData.
                    if (response.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(response);
                    }
                }
                else if (statusCode == 0 && response == null)
                {
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }

            }
            catch (Exception ex)
            {
                // Request or JSON failures are logged and reported as 400, and whatever
                // getMdnsRoot held at that point is returned.
                statusCode = 400;
                Setting._logger.LogEvent("Get MDNS  Exception : {0}", ex);
            }
            return getMdnsRoot;
        }
        /// <summary>
        /// Prepare Task
        /// </summary>
        /// <param name="deviceIndexList"></param>
        /// <param name="jobStatus"></param>
        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {

        }
        public void GetPayloadItem(object payload)
        {
        }
    }
}
