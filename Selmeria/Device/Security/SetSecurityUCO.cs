/*
 * Pushes one job's security settings to a single device through its API: first the SSH server's
 * fail2ban setting, then its idle timeout, then the inbound firewall rules grouped by type.
 * ExecuteConfigTask chains these steps, and each stage needs the previous one to return 200. Once
 * the firewall stage is reached, however, every type is sent. securtiyFirewallOfJobs must be set
 * before any call, since every request body comes from its securityItem. Each reply that contains
 * an error replaces errorMessage, so the last one wins.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Security
{
    public class SetSecurityUCO
    {
        public SecurityFirewallOfJobs securtiyFirewallOfJobs { get; set; }

        public string serialNumber { get; set; }

        public ErrorData errorMessage { get; set; }

        private string folderName = string.Empty;

        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                // errorMessage is replaced on every call, so a reply from an earlier device or run
                // does not carry over.
                errorMessage = new ErrorData();
                DeviceLogin deviceLogin = new DeviceLogin();
                deviceLogin.name = deviceInfo.platformAccount.name;
                deviceLogin.token = deviceInfo.platformAccount.token;
                deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                deviceLogin.password = deviceInfo.platformAccount.password;
                deviceLogin.id = deviceInfo.id;
                // Details on both deviceInfo and the job entry are cleared first, so a successful
                // run leaves no text from an earlier attempt.
                deviceInfo.messageDetails = string.Empty;
                int statusCode = 0;
                SetLoginInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                if(statusCode == 200) 
                {
                    // idleTimeout is sent only if the fail2ban PATCH returned 200. Otherwise
                    // statusCode keeps the failing value and both later stages are skipped.
                    SetLogoutInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                }
                if (statusCode == 200 && securtiyFirewallOfJobs.securityItem.firewall != null)
                {
                    // Each distinct type gets one POST. For example, items of types A, A and B
                    // make two requests, and the first carries both A items. The loop does not
                    // stop on a failure, so the returned status is that of the last type sent.
                    foreach (string type in securtiyFirewallOfJobs.securityItem.firewall.Select(firewallItem => firewallItem.type).Distinct())
                    {
                        SetFirewallInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin, type);
                    }
                }
                
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = string.Empty;
                // Error text is copied only when some reply carried an error and the final status
                // is not 200. The stored error may come from an earlier request than the one that
                // set statusCode.
                if (errorMessage.error != null && statusCode != 200)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + statusCode.ToString() + " " + errorMessage.error.message);
                }
                return statusCode;
            }
            catch (Exception)
            {
                // Any exception, including a null deviceInfo, is reported as an unknown error with
                // status 400. Unlike the two reading classes, a null here does not map to 401.
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Security] : Unknown Error";
                }
                return 400;
            }
        }

        public string SetLoginInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            string getResult = string.Empty;
            try
            {
                MEMDeviceTask memDeviceTask = new MEMDeviceTask();
                memDeviceTask.method = "PATCH";
                memDeviceTask.path = string.Format("/api/v1/system/sshserver");
                var setLoginRoot = new SetLoginRoot();
                // Only fail2ban goes into this body. idleTimeout is sent to the same path in a
                // separate PATCH afterwards.
                setLoginRoot.fail2ban = securtiyFirewallOfJobs.securityItem.fail2ban;
                memDeviceTask.payload = JsonConvert.SerializeObject(setLoginRoot, Formatting.Indented);
                MEMDeviceApi memDeviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                memDeviceApi.Execute(memDeviceTask, ref statusCode, ref getResult);
                if (getResult != null && getResult.Contains("error"))
                {
                    errorMessage = JsonConvert.DeserializeObject<ErrorData>(getResult);
                }
            }
            catch (Exception ex)
            {
                // An exception forces 400 and returns whatever body was read before it, or the
                // empty string.
                statusCode = 400;
                Setting._logger.LogEvent("Set Login  Exception : {0}", ex);
            }
            return getResult;
        }

        public string SetLogoutInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            string getResult = string.Empty;
            try
            {
                MEMDeviceTask memDeviceTask = new MEMDeviceTask();
                memDeviceTask.method = "PATCH";
                memDeviceTask.path = string.Format("/api/v1/system/sshserver");
                var setLogoutRoot = new SetLogoutRoot();
                // The body carries only idleTimeout, taken from the same securityItem as fail2ban.
                setLogoutRoot.idleTimeout = securtiyFirewallOfJobs.securityItem.idleTimeout;
                memDeviceTask.payload = JsonConvert.SerializeObject(setLogoutRoot, Formatting.Indented);
                MEMDeviceApi memDeviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                memDeviceApi.Execute(memDeviceTask, ref statusCode, ref getResult);
                if (getResult != null && getResult.Contains("error"))
                {
                    errorMessage = JsonConvert.DeserializeObject<ErrorData>(getResult);
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting._logger.LogEvent("Set Logout Info  Exception : {0}", ex);
            }
            return getResult;
        }

        public string SetFirewallInfo(string ipAddress, ref int statusCode, Login deviceLogin,string type)
        {
            string getResult = string.Empty;
            try
            {
                MEMDeviceApi memDeviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                MEMDeviceTask memDeviceTask = new MEMDeviceTask();
                memDeviceTask.method = "POST";
                List<SetFirewallItem> setfirewall = new List<SetFirewallItem>();
                // The body is the JSON array of the job's rules whose type equals this type,
                // compared with ordinal Equals.
                setfirewall = securtiyFirewallOfJobs.securityItem.firewall.Where(firewallItem => firewallItem.type.Equals(type)).ToList();

                memDeviceTask.payload = JsonConvert.SerializeObject(setfirewall, Formatting.Indented);
                // The type is appended directly to the query, with override=true added on every
                // request.
                memDeviceTask.path = string.Format("/api/v1/device/firewall/user/inbounds?type="+ type + "&override=true");
                memDeviceApi.Execute(memDeviceTask, ref statusCode, ref getResult);
                if (getResult != null && getResult.Contains("error"))
                {
                    errorMessage = JsonConvert.DeserializeObject<ErrorData>(getResult);
                }
            }
            catch (Exception ex)
            {
                // An exception sets 400. Because the loop in ExecuteConfigTask continues, a later
                // type can still overwrite that status.
                statusCode = 400;
                Setting._logger.LogEvent("Set serialPort  Exception : {0}", ex);
            }
            return getResult;
        }

        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            
        }

        public void GetPayloadItem(object payload)
        {
            
        }
    }
}
