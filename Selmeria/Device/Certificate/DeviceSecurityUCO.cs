/*
 * Applies a provisioning-service setting to each device in a security job, tracking progress in
 * securityStatus on the shared jobStatus.deviceOperationStatusList. The constructor marks matching
 * devices as pending. DeviceSecurity parses the payload, then polls every 3 seconds. It starts a
 * BackgroundWorker for a pending device only after that device's registration, configuration,
 * software-upgrade and password statuses all pass JobUCO.GetStatus. Each worker sends one
 * provisioning PUT using the device's stored token and records succeed or failed. The static
 * helpers read the provisioning settings and switch the provisioning schedule, retrying until a
 * read-back confirms the change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading;
using Selmeria.Utility;
using Newtonsoft.Json;
using static Selmeria.Utility.OperationStatus;

namespace Selmeria.Device.Certificate
{
    public class DeviceSecurityUCO
    {
        public JobStatus jobStatus { get; set; }
        public SecurityOfJobs securityOfJobs { get; set; }
        public Utility.Security security { get; set; }
        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }
        public List<int> deviceIndexList { get; set; }

        /// <summary>
        /// The cast throws InvalidCastException if the job is not a SecurityOfJobs. The device
        /// indexes are collected here, so this must happen before DeviceSecurity runs.
        /// </summary>
        public DeviceSecurityUCO(Utility.OperationStatus.JobStatus jobStatus, AbstractJobs securityOfJobs)
        {
            this.jobStatus = jobStatus;
            this.securityOfJobs = (SecurityOfJobs) securityOfJobs;
            deviceCount = jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = securityOfJobs.deviceIpList.Count;
            deviceIndexList = new List<int>();

            for (int i = 0; i < jobDeviceCount; i++)
            {
                for (int j = 0; j < deviceCount; j++)
                {
                    // Filter failed devices
                    if (jobStatus.deviceOperationStatusList[j].overallStatus == "failed")
                        continue;

                    // Matching is by exact IP string. An IP listed twice in the job adds the same
                    // index twice, and the running check in DeviceSecurity stops a second worker
                    // from starting.
                    if (this.securityOfJobs.deviceIpList[i].Equals(jobStatus.deviceOperationStatusList[j].ipAddress))
                    {
                        // Pending marks the device as waiting for its prerequisites and a worker.
                        jobStatus.deviceOperationStatusList[j].securityStatus = "pending";
                        jobStatus.deviceOperationStatusList[j].latestUpdatedTime =
                            DateTime.UtcNow.ToString("o");
                        deviceIndexList.Add(j);
                    }
                }
            }
        }

        /// <summary>
        /// This method blocks while polling. Only a device that is still pending and not yet
        /// eligible keeps the loop going. Starting a worker does not, so the method can return
        /// while started workers are still running.
        /// </summary>
        public void DeviceSecurity()
        {
            GetPayloadItem(securityOfJobs.security);

            List<BackgroundWorker> bgwList = new List<BackgroundWorker>();

            while (true)
            {
                // The loop polls every 3 seconds. A pending device stays waiting until its
                // prerequisites pass.
                Thread.Sleep(3000);
                List<bool> queryDeviceBasicSettingStatus = new List<bool>();
                bool bGWProgressStatus = true;

                for (int i = 0; i < deviceIndexList.Count; i++)
                {
                    queryDeviceBasicSettingStatus.Add(false);
                    // Skipped and the other settled or active statuses are never eligible; only
                    // pending, or a status outside this set, can be.
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("skipped"))
                        continue;
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("none") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("running") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("succeed") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("failed"))
                        continue;

                    var deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndexList[i]];

                    // A device becomes eligible only when all four earlier steps pass
                    // JobUCO.GetStatus. If any one fails the check, the device waits for a later
                    // pass.
                    bool flag = true;
                    if (!JobUCO.GetStatus(deviceOperationStatus.registrationStatus))
                        flag = false;
                    if (!JobUCO.GetStatus(deviceOperationStatus.configurationStatus))
                        flag = false;
                    if (!JobUCO.GetStatus(deviceOperationStatus.softwareUpgradeStatus))
                        flag = false;
                    if (!JobUCO.GetStatus(deviceOperationStatus.passwordStatus))
                        flag = false;

                    if (flag)
                    {
                        queryDeviceBasicSettingStatus[i] = true;
                    }
                }

                for (int i = 0; i < deviceIndexList.Count; i++)
                {
                    // An ineligible device holds the loop open only while its securityStatus is
                    // pending. A device that is running, settled or skipped does not.
                    if (!queryDeviceBasicSettingStatus[i])
                    {
                        if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("pending"))
                        {
                            bGWProgressStatus = false;
                        }
                        continue;
                    }

                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("skipped")
                        || jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("none")
                        || jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("running")
                        || jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("succeed")
                        || jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("failed"))
                        continue;

                    // Marking running before the worker starts stops later passes, and duplicate
                    // indexes, from starting another worker for this device.
                    jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus = "running";
                    BackgroundWorker bgwDeviceSecurity = new BackgroundWorker();
                    bgwDeviceSecurity.DoWork += BGW_DoWork2;
                    bgwDeviceSecurity.RunWorkerAsync(deviceIndexList[i]);
                    bgwDeviceSecurity.WorkerReportsProgress = true;
                    bgwList.Add(bgwDeviceSecurity);

                }

                // The flag stays true when nothing is left pending but ineligible. This includes a
                // pass that has just started workers for every remaining device.
                if (bGWProgressStatus) break;
            }
        }

        /// <summary>
        /// Requires the keys newPassword and disableProvisionService. A missing key throws
        /// KeyNotFoundException, and a flag that is not true or false makes bool.Parse throw
        /// FormatException.
        /// </summary>
        private void GetPayloadItem(dynamic payload)
        {
            security = new Utility.Security();
            string converted_payload = Convert.ToString(payload);

            // Unbraced text is wrapped and its double quotes become single quotes. For example,
            // "newPassword":"","disableProvisionService":true becomes
            // {'newPassword':'','disableProvisionService':true}.
            if (!converted_payload.StartsWith("{"))
            {
                converted_payload = "{" + converted_payload.Replace("\"", "'") + "}";
            }

            IDictionary<string, object> payload_jsonObj =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(converted_payload);

            security.newPassword = payload_jsonObj["newPassword"].ToString();
            security.disableProvisionService = bool.Parse(payload_jsonObj["disableProvisionService"].ToString());
        }

        /// <summary>
        /// The worker body for one device. It resets the entry's message, marks the entry running,
        /// applies the provisioning setting, and publishes the result as securityStatus.
        /// </summary>
        private async void BGW_DoWork2(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int) e.Argument;
            string result = "failed";
            // update the device status
            System.Diagnostics.Debug.WriteLine("[Info]:Prepare to device security of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            GlobalSettings._logger.LogEvent("[Info]:Prepare to device security of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            jobStatus.deviceOperationStatusList[deviceIndex].message.key = null;
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].securityStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);


            Login NewDeviceLogin = new DeviceLogin();

            // A device without a softwareVersion is not contacted. It gets the
            // NO_OPTION_TO_INSTALL_TPE message, the remaining job steps are handed to
            // JobUCO.SetJobsSkipped, and the result stays failed.
            if (jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion == null)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "NO_OPTION_TO_INSTALL_TPE";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Security setting] : Can't proceed the provision plan due to the option of TPE installation is disabled.";
                jobStatus.deviceOperationStatusList[deviceIndex].securityStatus = "failed";

                var newdeviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                JobUCO.SetJobsSkipped(ref newdeviceOperationStatus);
            }
            else
            {
                int statusCode = 0;
                string responseString = string.Empty;

                DeviceInfo newdevice = new DeviceInfo();
                // The device is looked up by comparing ipv6Address with the entry's ipAddress, and
                // the first match is used.
                for (int i = 0; i < GlobalSettings._tpeAndPlatformList.data.tpeDevices.Count; ++i)
                {
                    if (GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].ipv6Address.Equals(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress))
                    {
                        newdevice = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i];
                        break;
                    }
                }


                // Only the token stored during device scanning is used. No user name or password
                // is sent here.
                NewDeviceLogin = new DeviceLogin() { token = newdevice.parameterForDeviceScanning.token };

                // On failure, statusCode is whatever the device returned, or 400 if the request
                // threw.
                SetProvisioningConfiguration(deviceIndex, ref statusCode, ref responseString, NewDeviceLogin);

                //4.5.1.Set Provisioning Configuration
                if (statusCode == 200)
                {
                    // Only a 200 reply counts as success. Any other code records the
                    // PROVISIONING_CONFIGURATION_ERROR message.
                    result = "succeed";
                }
                else
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "PROVISIONING_CONFIGURATION_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Security setting] :Failed to set provisioning service on the target device";
                    result = "failed";
                }
            }

            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            System.Diagnostics.Debug.WriteLine(
                "[Info]:Security of {0} is {1}\n",
                jobStatus.deviceOperationStatusList[deviceIndex].ipAddress,
                result);
            GlobalSettings._logger.LogEvent(
                "[Info]:Security of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + result + "\n");
            // securityStatus is written last, and this overwrites whatever SetJobsSkipped set, so
            // the polling loop sees only the final result.
            jobStatus.deviceOperationStatusList[deviceIndex].securityStatus = result;
        }

        //4.5.1.Get Provisioning Configuration API
        public static ProvisioningConfiguration GetProvisioningConfiguration(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            // Sends a GET for the provisioning settings and returns the data object on a 200
            // reply. Any other status returns null, and an exception returns null with statusCode
            // set to 400.
            try
            {
                statusCode = 0;

                string responseString = SetGetProvisionStatusAPI(ipAddress, ref statusCode, deviceLogin);

                if (statusCode == (int)HttpStatusCode.OK)
                {
                    ProvisioningConfigurationRoot jsonObj =
                    JsonConvert.DeserializeObject<ProvisioningConfigurationRoot>(responseString);
                    GlobalSettings._logger.LogEvent(ipAddress + " GetProvisioningConfiguration " + statusCode.ToString());
                    return jsonObj.data;
                }

                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ipAddress + "Get Provisioning Configuration Exception : " + ex?.ToString());
                GlobalSettings._logger.LogEvent(ipAddress + "Get Provisioning Configuration Exception : " + ex?.ToString());

                // An exception is reported as 400, so callers cannot tell it apart from a device
                // that replied 400.
                statusCode = (int)HttpStatusCode.BadRequest;

                return null;
            }
        }

        /// <summary>
        /// Builds and sends the GET with no body. It returns the raw response text and leaves the
        /// HTTP status in statusCode.
        /// </summary>
        private static string SetGetProvisionStatusAPI(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            DeviceTask deviceTask = new DeviceTask();
            deviceTask.method = "GET";
            deviceTask.path = "/api/v1/system/provision";
            deviceTask.payload = null;

            DeviceApi deviceApi = new DeviceApi(deviceLogin, ipAddress);

            string responseString = string.Empty;
            deviceApi.Execute(deviceTask, ref statusCode, ref responseString, true);
            return responseString;
        }


        //4.5.2.Enable/Disable Provisioning Configuration API
        public static int EnableProvisioningConfiguration(string ipAddress, ref string responseString, bool schedule_open, Login deviceLogin)
        {
            // Switches the provisioning schedule on or off and confirms it through
            // RetryGetProvisioningConfiguration. Any exception gives status 400.
            int statusCode = 0;
            try
            {
                ProvisioningConfiguration provision_configuration = new ProvisioningConfiguration();
                provision_configuration.enable = true;
                Schedule provisioning_schedule = new Schedule
                {
                    enable = schedule_open,
                    disableAfterSec = 900
                };

                provision_configuration.schedule = provisioning_schedule;

                string payload = JsonConvert.SerializeObject(provision_configuration, Formatting.Indented);

                DeviceTask deviceTask = SetProvisionscheduleApi(schedule_open);

                // The returned code is 400 after five failed confirmations. Otherwise it is the
                // last status that the retry loop saw.
                statusCode = RetryGetProvisioningConfiguration(ipAddress, ref responseString, schedule_open, deviceLogin, deviceTask);
            }
            catch (Exception ex)
            {
                statusCode = (int)HttpStatusCode.BadRequest;
                System.Diagnostics.Debug.WriteLine("Provisioning Configuration Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Provisioning Configuration Exception : {0}", ex);
            }
            return statusCode;
        }

        /// <summary>
        /// The final path depends only on schedule_open: /provisionschedule/enable when true and
        /// /disable when false. The task is sent as PUT with no payload.
        /// </summary>
        private static DeviceTask SetProvisionscheduleApi(bool schedule_open)
        {
            DeviceTask deviceTask = new DeviceTask();
            deviceTask.method = "PUT";
            deviceTask.path = "/api/v1/system/provision";
            if (!schedule_open)
                deviceTask.path = "/api/v1/system/services/provisionschedule/disable";
            else
                deviceTask.path = "/api/v1/system/services/provisionschedule/enable";

            return deviceTask;
        }

        /// <summary>
        /// Sends the schedule PUT and then reads the settings back. It repeats until
        /// schedule.enable equals schedule_open, a PUT returns a non-200 status, or five checks
        /// have failed.
        /// </summary>
        private static int RetryGetProvisioningConfiguration(string ipAddress, ref string responseString,
            bool schedule_open, Login deviceLogin, DeviceTask deviceTask)
        {
            DeviceApi deviceApi = new DeviceApi(deviceLogin, ipAddress);
            int retry = 0;
            int statusCode = 0;
            do
            {
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString, true);

                if (statusCode == (int)HttpStatusCode.OK)
                {
                    // A null read-back or a schedule that does not match counts as a retry. A null
                    // schedule throws, and the caller turns that into status 400.
                    ProvisioningConfiguration GetProvision_configuration = GetProvisioningConfiguration(ipAddress, ref statusCode, deviceLogin);
                    if (GetProvision_configuration == null)
                        retry++;
                    else if (GetProvision_configuration.schedule.enable != schedule_open)
                        retry++;
                    else
                        break;
                }
                else
                {
                    break;
                }

                // Each failed check waits 30 seconds, so five failures block for about 150 seconds
                // before giving up.
                Thread.Sleep(30 * 1000);
            } while (retry < 5);

            // After five failed confirmations the status becomes 400, even though the last GET
            // returned 200.
            if (retry >= 5)
                statusCode = (int)HttpStatusCode.BadRequest;

            GlobalSettings._logger.LogEvent(ipAddress + " EnableProvisioningConfiguration " + statusCode.ToString());
            return statusCode;
        }

        //4.5.2.Set Provisioning Configuration API
        private void SetProvisioningConfiguration(int deviceIndex, ref int statusCode, ref string responseString, Login deviceLogin)
        {
            // Sends a PUT that turns the provisioning service on or off according to
            // disableProvisionService, with its schedule turned off. The result is returned
            // through the ref parameters, and an exception gives status 400.
            try
            {
                ProvisioningConfiguration provision_configuration = new ProvisioningConfiguration();
                // The flag is inverted: disableProvisionService false sends enable true.
                provision_configuration.enable = !security.disableProvisionService;
                Schedule provisioning_schedule = new Schedule
                {
                    enable = false,
                    disableAfterSec = 900
                };

                provision_configuration.schedule = provisioning_schedule;

                string payload = JsonConvert.SerializeObject(provision_configuration, Formatting.Indented);

                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "PUT";
                deviceTask.path = "/api/v1/system/provision";
                deviceTask.payload = payload;

                // The request goes to the tracked device's ipAddress, using whatever login the
                // caller passed in.
                DeviceApi deviceApi = new DeviceApi(deviceLogin, jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);

                deviceApi.Execute(deviceTask, ref statusCode, ref responseString, true);
            }
            catch (Exception ex)
            {
                statusCode = (int)HttpStatusCode.BadRequest;
                System.Diagnostics.Debug.WriteLine("Provisioning Configuration Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Provisioning Configuration Exception : {0}", ex);
            }
        }
    }

}
