/*
 * Applies a job's connection-manager and network settings to a platform device through its tunnel
 * address, using a chain of requests that share one ref status code. ExecuteConfigTask first
 * enables or disables the connection manager. Only after a successful enable does it set the log
 * level, and only after that succeeds does it read the device's current interfaces into
 * overallEthernetRoot and send the merged network setup. SetNetworkOverall depends on that read,
 * because it matches every interface in the job by id against the device's current lists to fill
 * in names and fallbacks. On full success the address fields of deviceInfo are copied into both
 * the shared platform device list and the job's status entry, and errorMessage carries any error
 * body or "expired" error back for reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using Newtonsoft.Json;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Ethernet
{
    public class SetMEMEthernetUCO : ISettingEthernetBehavior
    {
        private string folderName = string.Empty;
        private string originFolderName = string.Empty;
        private string connectionManagerConf = string.Empty;

        /// <summary>
        /// The job's wanted state: enableMCM, the log level and the network lists with their route;
        /// every Set method reads it directly.
        /// </summary>
        public AgentEthernetConfigOfJobs agentEthernetConfigOfJobs { get; set; }

        /// <summary>
        /// Reset by each ExecuteConfigTask; SetLogLevelOfMCM and SetNetworkOverall may replace it
        /// with a parsed error body or an "expired" error.
        /// </summary>
        public ErrorData errorMessage { get; set; }

        /// <summary>
        /// Filled by ExecuteConfigTask just before SetNetworkOverall runs; SetNetworkOverall reads
        /// its ethernets, cellulars and wifis lists without setting it itself.
        /// </summary>
        private OverallEthernetRoot overallEthernetRoot {get;set;}

        /// <summary>
        /// deviceInfo carries both the platform account used to log in and the new address values
        /// that are stored once the device accepts the setup.
        /// </summary>
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                errorMessage = new ErrorData();
                DeviceLogin deviceLogin = new DeviceLogin
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };
                // Cleared first so a message from an earlier run does not remain after a
                // successful one.
                deviceInfo.messageDetails = string.Empty;
                int statusCode = 0;
                SetMCMEnable(deviceInfo.tunnelIP, ref statusCode, deviceLogin, agentEthernetConfigOfJobs.enableMCM);
                // When the job disables the manager, only the disable request is sent and its
                // status is returned unchanged.
                if(agentEthernetConfigOfJobs.enableMCM && statusCode == 200)
                {
                    SetLogLevelOfMCM(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                    if (statusCode == 200)
                    {
                        // The status from this read is overwritten by the PUT that follows, so a
                        // failed read still leads to SetNetworkOverall, which then works from
                        // whatever lists the read returned.
                        this.overallEthernetRoot = Selmeria.Device.MemPlatformInfo.Device.GetEthernetsInfo( deviceInfo.tunnelIP, ref statusCode,deviceLogin);
                        SetNetworkOverall(deviceInfo.tunnelIP, ref statusCode, deviceLogin);

                    }
                    // This also catches a failed log-level request, because statusCode still holds
                    // that failure.
                    if (statusCode == 200)
                    {
                        // The entry is found by ipAddress; a device missing from the list gives
                        // -1, the indexer throws, and the run ends in the catch with 400.
                        int findIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                        Setting._tpeAndPlatformList.data.platformDevices[findIndex].ethernetConnect = deviceInfo.ethernetConnect;
                        Setting._tpeAndPlatformList.data.platformDevices[findIndex].netmask = deviceInfo.netmask;
                        Setting._tpeAndPlatformList.data.platformDevices[findIndex].ipv6Mode = deviceInfo.ipv6Mode;
                        Setting._tpeAndPlatformList.data.platformDevices[findIndex].ipv4Mode = deviceInfo.ipv4Mode;
                        Setting._tpeAndPlatformList.data.platformDevices[findIndex].ipv4Address = deviceInfo.ipv4Address;
                        Setting._tpeAndPlatformList.data.platformDevices[findIndex].ethernetId = deviceInfo.ethernetId;
                        Setting._tpeAndPlatformList.data.platformDevices[findIndex].profileId = deviceInfo.profileId;
                        jobStatus.deviceOperationStatusList[deviceIndex].ethernetConnect = deviceInfo.ethernetConnect;
                        jobStatus.deviceOperationStatusList[deviceIndex].netmask = deviceInfo.netmask;
                        jobStatus.deviceOperationStatusList[deviceIndex].ipv6Mode = deviceInfo.ipv6Mode;
                        jobStatus.deviceOperationStatusList[deviceIndex].ipv4Mode = deviceInfo.ipv4Mode;
                        jobStatus.deviceOperationStatusList[deviceIndex].ipv4Address = deviceInfo.ipv4Address;
                        jobStatus.deviceOperationStatusList[deviceIndex].ethernetId = deviceInfo.ethernetId;
                        jobStatus.deviceOperationStatusList[deviceIndex].profileId = deviceInfo.profileId;
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = string.Empty;
                    }
                }

                // Only the log-level and network requests fill errorMessage; a failed enable or
                // disable request shows only in the returned status.
                if (errorMessage.error != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode "+ statusCode.ToString() + " " +errorMessage.error.message);
                }
                return statusCode;
            }
            catch (Exception)
            {
                // Any exception, such as a failed lookup by id, ends here with 400 and an
                // unknown-error message on the job entry.
                if(jobStatus != null)
                {
                    if(jobStatus.deviceOperationStatusList != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Network] : Unknown Error";
                    }

                }

                return 400;
            }
            
        }

        /// <summary>
        /// Sends a single PUT with either enable=true or disable=true and returns the raw body; an
        /// error body is not parsed.
        /// </summary>
        public string SetMCMEnable(string ipAddress, ref int statusCode, Login deviceLogin, bool mcm_enable)
        {
            string responseContentData = string.Empty;
            try
            {
                MEMDeviceTask task = new MEMDeviceTask();
                task.method = "PUT";
                if (mcm_enable)
                {
                    task.path = string.Format($"/api/v1/system/connection-manager?enable=true");
                }
                else
                {
                    task.path = string.Format($"/api/v1/system/connection-manager?disable=true");
                }
                new MEMDeviceApi(deviceLogin, ipAddress).Execute(task, ref statusCode, ref responseContentData);
            }
            catch (Exception ex)
            {
                // A throw before or during the request reports 400 and returns the empty string
                // set at the start.
                statusCode = 400;
                Setting._logger.LogEvent("Set LogLevel  Exception : {0}", ex);
            }

            return responseContentData;
        }

        public string SetLogLevelOfMCM(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            string responseContentData = string.Empty;
            try
            {
                MEMDeviceTask task = new MEMDeviceTask();
                task.method = "PUT";

                // The job's log level is appended to the query text as is, without URL encoding.
                task.path = string.Format($"/api/v1/system/connection-manager?log-level=" + agentEthernetConfigOfJobs.logLevelOfMCM.logLevel);

                new MEMDeviceApi(deviceLogin, ipAddress).Execute(task, ref statusCode, ref responseContentData);

                // Any body containing the text "error" becomes errorMessage, even when the status
                // is 200.
                if (responseContentData != null)
                {
                    if (responseContentData.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseContentData);
                    }
                }
                else
                {
                    // A null body with status 0 means no response and is recorded as an expired
                    // session with code 401.
                    if (statusCode == 0 && responseContentData == null)
                    {
                        errorMessage.error = new Error();
                        errorMessage.error.message = "expired";
                        errorMessage.error.code = 401;
                    }
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting._logger.LogEvent("Set LogLevel  Exception : {0}", ex);
            }

            return responseContentData;
        }

        /// <summary>
        /// Merges each interface listed in the job with the device's current entry of the same id,
        /// then sends the whole set in one PUT; interfaces on the device but absent from the job
        /// are not included in the payload.
        /// </summary>
        public string SetNetworkOverall(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            string responseContentData = string.Empty;

            try
            {
                // The one-second pauses before building the payload and before and after the PUT
                // make the call last at least three seconds even when the device answers at once.
                Thread.Sleep(1000);
                AssignNetworkRelatedConfigurations networkRelatedConfigurations = new AssignNetworkRelatedConfigurations();
                networkRelatedConfigurations.ethernets = new List<EthernetsAssignBaseItem>();
                networkRelatedConfigurations.cellulars = new List<CellularsAssignItem>();
                networkRelatedConfigurations.wifis = new List<WifisAssignItem>();
                // The job's own route object is reused rather than copied, so setting its default
                // below also changes agentEthernetConfigOfJobs.
                networkRelatedConfigurations.route = agentEthernetConfigOfJobs.networkRelatedConfigurations.route;

                if(agentEthernetConfigOfJobs.networkRelatedConfigurations.route.priorityList.Count != 0)
                {
                    // The first entry of the priority list becomes the default route; with an
                    // empty list, the default the job already holds is kept.
                    networkRelatedConfigurations.route.@default = agentEthernetConfigOfJobs.networkRelatedConfigurations.route.priorityList[0];
                }

                foreach (EthernetsItem ethernetItem in agentEthernetConfigOfJobs.networkRelatedConfigurations.ethernets)
                {
                    // Every job interface must exist on the device: an id that is not found gives
                    // -1, the indexer throws, the catch reports 400, and no PUT is sent.
                    int findIndex = this.overallEthernetRoot.data.ethernets.FindIndex(item => item.id == ethernetItem.id);
                    EthernetsItem ethernetsItem = this.overallEthernetRoot.data.ethernets[findIndex];
                    EthernetsAssignItem ethernetsAssignItem= new EthernetsAssignItem();
                    // wan is true only for a mode of exactly "wan", since Equals compares
                    // case-sensitively; a null mode throws.
                    ethernetsAssignItem.wan = ethernetItem.mode.Equals("wan") ? true : false;
                    ethernetsAssignItem.id = ethernetItem.id;
                    ethernetsAssignItem.displayName = ethernetsItem.displayName;
                    ethernetsAssignItem.name = ethernetsItem.name;
                    ethernetsAssignItem.mode = ethernetItem.mode;
                    // Every listed interface is sent as enabled, whatever the job or the device
                    // holds.
                    ethernetsAssignItem.enable = true;
                    ethernetsAssignItem.profileTimeout = ethernetItem.profileTimeout;
                    ethernetsAssignItem.profileRetry = ethernetItem.profileRetry;
                    ethernetsAssignItem.bridgeIpv4 = ethernetsItem.bridgeIpv4;
                    // The job's bridgeIpv4 is used only when the device already reports one; if
                    // the device has none, the value stays null even when the job sets one.
                    if (ethernetsAssignItem.bridgeIpv4 != null)
                    {
                        ethernetsAssignItem.bridgeIpv4 = ethernetItem.bridgeIpv4;
                    }
                    // 0 counts as unset: a timeout of 0 becomes 90 and a retry count of 0 becomes
                    // 2, while other values pass through unchanged.
                    if (ethernetsAssignItem.profileTimeout == 0)
                    {
                        ethernetsAssignItem.profileTimeout = 90;
                    }
                    if (ethernetsAssignItem.profileRetry == 0)
                    {
                        ethernetsAssignItem.profileRetry = 2;
                    }
                    ethernetsAssignItem.dhcpServer = ethernetsItem.dhcpServer;
                    // The device's DHCP server value set above never survives: the result is the
                    // job's value, or null when the job has none.
                    if (ethernetItem.dhcpServer != null)
                    {
                        ethernetsAssignItem.dhcpServer = ethernetItem.dhcpServer;
                    }
                    else
                    {
                        ethernetsAssignItem.dhcpServer = null;
                    }
                    // Without a job value, keep-alive is sent explicitly disabled rather than left
                    // out.
                    if (ethernetItem.connectionKeepAlive != null)
                    {
                        ethernetsAssignItem.connectionKeepAlive = ethernetItem.connectionKeepAlive;
                    }
                    else
                    {
                        ethernetsAssignItem.connectionKeepAlive = new ConnectionKeepAlive();
                        ethernetsAssignItem.connectionKeepAlive.enable = false;
                    }
                    // Profiles fall back to the device's current ones when the job gives none.
                    if(ethernetItem.profiles != null)
                    {
                        ethernetsAssignItem.profiles = ethernetItem.profiles;
                    }
                    else
                    {
                        ethernetsAssignItem.profiles = ethernetsItem.profiles;
                    }
                    networkRelatedConfigurations.ethernets.Add(ethernetsAssignItem);
                }

                foreach (CellularsItem cellularItem in agentEthernetConfigOfJobs.networkRelatedConfigurations.cellulars)
                {
                    int findIndex = this.overallEthernetRoot.data.cellulars.FindIndex(item => item.id == cellularItem.id);
                    CellularsItem cellularsItem = this.overallEthernetRoot.data.cellulars[findIndex];
                    CellularsAssignItem cellularsAssignItem = new CellularsAssignItem();
                    cellularsAssignItem.id = cellularItem.id;
                    cellularsAssignItem.wan = cellularItem.mode.Equals("wan") ? true : false;
                    cellularsAssignItem.displayName = cellularsItem.displayName;
                    cellularsAssignItem.name = cellularsItem.name;
                    cellularsAssignItem.mode = cellularItem.mode;
                    cellularsAssignItem.enable = true;
                    cellularsAssignItem.profileTimeout = cellularItem.profileTimeout;
                    cellularsAssignItem.profileRetry = cellularItem.profileRetry;
                    // The device's keep-alive set here is replaced in both cases: by the job's
                    // value, or later by a disabled object when the job has none.
                    cellularsAssignItem.connectionKeepAlive = cellularsItem.connectionKeepAlive;
                    if (cellularItem.connectionKeepAlive != null)
                    {
                        cellularsAssignItem.connectionKeepAlive = cellularItem.connectionKeepAlive;
                    }

                    if (cellularItem.profiles != null)
                    {
                        cellularsAssignItem.profiles = cellularItem.profiles;
                    }
                    else
                    {
                        cellularsAssignItem.profiles = cellularsItem.profiles;
                    }
                    // Cellular entries get the same defaults as ethernets, 90 for a zero timeout
                    // and 2 for a zero retry count.
                    if (cellularsAssignItem.profileTimeout == 0)
                    {
                        cellularsAssignItem.profileTimeout = 90;
                    }
                    if (cellularsAssignItem.profileRetry == 0)
                    {
                        cellularsAssignItem.profileRetry = 2;
                    }
                    if (cellularItem.connectionKeepAlive == null)
                    {
                        cellularsAssignItem.connectionKeepAlive = new ConnectionKeepAlive();
                        cellularsAssignItem.connectionKeepAlive.enable = false;
                    }
                    networkRelatedConfigurations.cellulars.Add(cellularsAssignItem);
                }

                foreach (WifisItem wifiItem in agentEthernetConfigOfJobs.networkRelatedConfigurations.wifis)
                {
                    int findIndex = this.overallEthernetRoot.data.wifis.FindIndex(item => item.id == wifiItem.id);
                    WifisItem wifisItem = this.overallEthernetRoot.data.wifis[findIndex];
                    WifisAssignItem wifisAssignItem = new WifisAssignItem();
                    wifisAssignItem.wan = wifiItem.mode.Equals("wan") ? true : false;
                    wifisAssignItem.id = wifiItem.id;
                    wifisAssignItem.displayName = wifisItem.displayName;
                    wifisAssignItem.name = wifisItem.name;
                    wifisAssignItem.mode = wifiItem.mode;
                    wifisAssignItem.enable = true;
                    wifisAssignItem.profileTimeout = wifiItem.profileTimeout;
                    wifisAssignItem.profileRetry = wifiItem.profileRetry;
                    // As with cellulars, the keep-alive ends as the job's value or a disabled
                    // object, never the device's current one.
                    wifisAssignItem.connectionKeepAlive = wifisItem.connectionKeepAlive;
                    if (wifiItem.connectionKeepAlive != null)
                    {
                        wifisAssignItem.connectionKeepAlive = wifiItem.connectionKeepAlive;
                    }

                    if (wifiItem.profiles != null)
                    {
                        wifisAssignItem.profiles = wifiItem.profiles;
                    }
                    else
                    {
                        wifisAssignItem.profiles = wifisItem.profiles;
                    }
                    if (wifisAssignItem.profileTimeout == 0)
                    {
                        wifisAssignItem.profileTimeout = 90;
                    }
                    if (wifisAssignItem.profileRetry == 0)
                    {
                        wifisAssignItem.profileRetry = 2;
                    }
                    if (wifiItem.connectionKeepAlive == null)
                    {
                        wifisAssignItem.connectionKeepAlive = new ConnectionKeepAlive();
                        wifisAssignItem.connectionKeepAlive.enable = false;
                    }
                    networkRelatedConfigurations.wifis.Add(wifisAssignItem);
                }

                Thread.Sleep(1000);
                MEMDeviceTask networkOverallTask = new MEMDeviceTask();
                networkOverallTask.method = "PUT";
                networkOverallTask.path = string.Format($"/api/v1/device/network/overall");
                // The whole merged set, including the route, is serialized as indented JSON in one
                // request body.
                networkOverallTask.payload = JsonConvert.SerializeObject(networkRelatedConfigurations,Newtonsoft.Json.Formatting.Indented);
                new MEMDeviceApi(deviceLogin, ipAddress).Execute(networkOverallTask, ref statusCode, ref responseContentData);
                Thread.Sleep(1000);

                if(responseContentData != null)
                {
                    // Any body containing the text "error" is parsed as ErrorData and replaces
                    // errorMessage, whatever statusCode the PUT returned.
                    if (responseContentData.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseContentData);
                    }
                }
                else
                {
                    {
                        // A null body with status 0 means no response and is recorded as an
                        // expired session with code 401.
                        if (statusCode == 0 && responseContentData == null)
                        {
                            errorMessage.error = new Error();
                            errorMessage.error.message = "expired";
                            errorMessage.error.code = 401;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // A throw, such as an interface id missing on the device, reports 400, and the
                // empty string set at the start is returned.
                statusCode = 400;
                Setting._logger.LogEvent("Set Network Overall  Exception : {0}", ex);
            }

            return responseContentData;
        }

        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {

        }
        public void GetPayloadItem(object payload)
        {

        }


    }
}
