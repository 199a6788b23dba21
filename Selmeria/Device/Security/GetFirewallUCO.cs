/*
 * Reads one type of a device's inbound firewall rules through the device API and returns the
 * resulting status code. ExecuteSecurityTask finds the device by serialNumber in the shared
 * platform list and copies its platform account into a login. It then calls GetFirewallInfo, which
 * stores the parsed rules in firewallRoot and any device error in errorMessage. The type and
 * serialNumber properties must be set before ExecuteSecurityTask runs, and errorMessage is rebuilt
 * on each run.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Security
{
    public class GetFirewallUCO : ISettingSecurityBehavior
    {
        public FirewallRoot firewallRoot { get; set; }

        public string type { get; set; }

        public string serialNumber { get; set; }

        public ErrorData errorMessage { get; set; }

        private string folderName = string.Empty;
       
        public int ExecuteSecurityTask(JobStatus jobStatus, int deviceIndex, int ipIndex, DeviceLogin newdeviceLogin)
        {
            try
            {
                errorMessage = new ErrorData();
                // If the lookup yields null, or a device without platformAccount, the next lines
                // throw NullReferenceException, which the first catch reports as an expired
                // session.
                DeviceInfo deviceInfo = TPEInformation.Device.SearchIpBySerialNumber(serialNumber, Setting._tpeAndPlatformList.data.platformDevices);
                DeviceLogin deviceLogin = new DeviceLogin();
                deviceLogin.name = deviceInfo.platformAccount.name;
                deviceLogin.token = deviceInfo.platformAccount.token;
                deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                deviceLogin.password = deviceInfo.platformAccount.password;
                deviceLogin.id = deviceInfo.id;
                int statusCode = 0;
                firewallRoot = GetFirewallInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);               
                // error is set only when the reply body contained "error", or when the call ended
                // with status 0 and no body.
                if (errorMessage.error != null)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    }
                        
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + statusCode.ToString() + " " + errorMessage.error.message);
                }
                return statusCode;
            }
            catch (NullReferenceException)
            {
                // Any null dereference in the try is reported as an expired session. The code 401
                // goes into errorMessage and is also the return value.
                errorMessage.error = new Error();
                errorMessage.error.message = "expired";
                errorMessage.error.code = 401;
                return 401;
            }
            catch (Exception)
            {
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Security] : Unknown Error";
                }
                return 400;
            }
        }

        public ErrorData GetErrorData()
        {
            return errorMessage;
        }

        public FirewallRoot GetFirewallInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            FirewallRoot firewallRoot = new FirewallRoot();
            try
            {
                string getResult = string.Empty;
                MEMDeviceTask memDeviceTask = new MEMDeviceTask();
                memDeviceTask.method = "GET";
                memDeviceTask.path = string.Format("/api/v1/device/firewall/user/inbounds?type=" + type);
                MEMDeviceApi memDeviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                // Execute fills statusCode and getResult through ref. The body is parsed as rules
                // only on 200, but it is checked for "error" whatever the status.
                memDeviceApi.Execute(memDeviceTask, ref statusCode, ref getResult);
                if (statusCode == 200)
                {
                    firewallRoot = JsonConvert.DeserializeObject<FirewallRoot>(getResult);
                }
                if (getResult != null)
                {
                    if (getResult.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(getResult);
                    }
                }else if(statusCode == 0 && getResult == null)
                {
                    // A status of 0 with a null body counts as an expired session. The code 401 is
                    // recorded in errorMessage, but statusCode itself stays 0 for the caller.
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
            catch (Exception ex)
            {
                // Any exception during the request or parsing forces status 400. The method still
                // returns firewallRoot, which is the empty instance unless parsing had already
                // succeeded.
                statusCode = 400;
                Setting._logger.LogEvent("Get Login And Logout  Exception : {0}", ex);   
            }
            return firewallRoot;
        }

        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            
        }

        public void GetPayloadItem(object payload)
        {
            
        }
    }
}
