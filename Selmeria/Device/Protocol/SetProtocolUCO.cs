/*
 * Applies a job's protocol settings to one device with up to two requests. First a PATCH sends the
 * SNMP settings to "/api/v1/system/snmp". Only if that returns 200 does a PUT send the mDNS enable
 * flag to "/api/v1/system/provision". ExecuteConfigTask builds the login from the device's
 * platform account and runs both requests through one statusCode, so the code it returns is the
 * last request's. It then copies any error text to the device and its job entry. protocolOfJobs
 * must be set before use, because both requests read their payloads from protocolItem, and
 * errorMessage is reset for each call and replaced by either request when it gets an error body.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using Newtonsoft.Json;
using System.Threading.Tasks;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Protocol
{
    /// <summary>
    /// Set Protocol UCO
    /// </summary>
    public class SetProtocolUCO
    {
        public ProtocolOfJobs protocolOfJobs { get; set; }
        public string serialNumber { get; set; }
        public ErrorData errorMessage { get; set; }
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                // The error object is created up front, so the "expired" branches in the requests
                // have something to write to. Because error is therefore never null here, the
                // check below depends on statusCode.
                this.errorMessage = new ErrorData();
                this.errorMessage.error = new Error();
                DeviceLogin deviceLogin = new DeviceLogin();
                deviceLogin.name = deviceInfo.platformAccount.name;
                deviceLogin.token = deviceInfo.platformAccount.token;
                deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                deviceLogin.password = deviceInfo.platformAccount.password;
                deviceLogin.id = deviceInfo.id;
                // Clears old details so a successful run leaves the device without an error
                // message.
                deviceInfo.messageDetails = String.Empty;
                int statusCode = 0;
                SetSNMPInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                // The provision request runs only after SNMP succeeds; a failed PATCH returns its
                // own code and the mDNS setting is not sent.
                if (statusCode == 200)
                {
                    SetProvision(deviceInfo, ref statusCode);
                }


                // Cleared on every run; it is refilled below only when the final status is not
                // 200.
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = string.Empty;
                // For example, if the PATCH returns 200 and the PUT returns 500 with a body
                // containing "error", errorMessage holds that body's message and 500 is returned.
                if (errorMessage.error != null && statusCode != 200)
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
            catch (Exception)
            {
                // Unexpected exceptions set the unknown-error message and return 400, and
                // ProtocolUCO then marks the device failed.
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Protocol] : Unknown Error";
                }

                return 400;
            }
        }
        /// <summary>
        /// Set SNMP Information
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="statusCode"></param>
        /// <param name="deviceLogin"></param>
        /// <returns></returns>
        public string SetSNMPInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {

            // Passed by ref to Execute, which replaces it with the response body.
            string responseMsg = String.Empty;

            try
            {
                MEMDeviceTask memDeviceTask = new MEMDeviceTask();
                memDeviceTask.method = "PATCH";
                memDeviceTask.path = string.Format("/api/v1/system/snmp");
                // Sends the snmp section of the job's protocolItem, serialized as indented JSON.
                memDeviceTask.payload = JsonConvert.SerializeObject(protocolOfJobs.protocolItem.snmp, Formatting.Indented);
                MEMDeviceApi memDevice = new MEMDeviceApi(deviceLogin, ipAddress);
                memDevice.Execute(memDeviceTask, ref statusCode, ref responseMsg);
                if (responseMsg != null && !responseMsg.Equals(""))
                {
                    // Any non-empty body that contains the substring "error" replaces
                    // errorMessage, including a body that came with status 200.
                    if (responseMsg.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseMsg);
                    }
                }
                else if (statusCode == 0 && responseMsg == null)
                {
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
            catch (Exception e)
            {
                // Serialization or request failures are logged and reported as 400.
                statusCode = 400;
                Setting._logger.LogEvent("Set SNMP  Exception : {0}", e);
            }
            // Returns the raw response body, which ExecuteConfigTask does not use.
            return responseMsg;
        }
        /// <summary>
        /// Set Provision Information
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns> 
        public ProvisionRoot SetProvision(DeviceInfo deviceInfo, ref int statusCode)
        {

            ProvisionRoot provisionRoot = new ProvisionRoot();
            try
            {
                // Builds its own login from the same platform account fields that
                // ExecuteConfigTask uses.
                DeviceLogin deviceLogin = new DeviceLogin
                {
                    name = deviceInfo.platformAccount.name,
                };
                deviceLogin.token = deviceInfo.platformAccount.token;
                deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                deviceLogin.password = deviceInfo.platformAccount.password;
                deviceLogin.id = deviceInfo.id;

                string? response = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();

                deviceTask.method = "PUT";
                deviceTask.path = string.Format("/api/v1/system/provision");
                ProvisionItem provisionItem = new ProvisionItem();
                // Only the enable flag of the job's mdns settings goes into the provision payload.
                provisionItem.enable = this.protocolOfJobs.protocolItem.mdns.enable;

                deviceTask.payload = JsonConvert.SerializeObject(provisionItem, Formatting.Indented);

                MEMDeviceApi memDevice = new MEMDeviceApi(deviceLogin, deviceInfo.tunnelIP);
                memDevice.Execute(deviceTask, ref statusCode, ref response);
                // The body is parsed as ProvisionRoot whatever the status code.
                provisionRoot = JsonConvert.DeserializeObject<ProvisionRoot>(response);

                if (response != null && !response.Equals(""))
                {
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
            catch (Exception e)
            {
                // Exceptions set the status to 400 and are written to the console, not to the job
                // logger.
                statusCode = 400;
                Console.WriteLine("Set provision Exception : {0}", e);
            }
            return provisionRoot;
        }
        /// <summary>
        /// Prepare Task
        /// </summary>
        /// <param name="deviceIndexList"></param>
        /// <param name="jobStatus"></param>
        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {

        }

        private string folderName = String.Empty;
        public void GetPayloadItem(object payload)
        {

        }
    }
}
