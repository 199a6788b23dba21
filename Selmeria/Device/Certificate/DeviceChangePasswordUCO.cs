/*
 * Runs a password-change job across the devices named in a job, tracking each device's progress in
 * the shared jobStatus.deviceOperationStatusList. The constructor marks the matching devices as
 * pending and records their list indexes. DeviceSecurity then reads the new password from the job
 * payload and polls every 3 seconds, starting one BackgroundWorker per pending device. Each worker
 * changes that device's password over its HTTP API, logs in again to refresh the stored token, and
 * writes the outcome back into the same status entry. The loop ends once no tracked entry is
 * pending or running. The static provisioning helpers read and switch a device's provisioning
 * service and schedule, retrying a schedule change until a read-back confirms it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;

namespace Selmeria.Device.Certificate
{

    public class DeviceChangePasswordUCO
    {
        /// <summary>
        /// This is the shared status list that the job reports from; the polling loop and every
        /// worker thread read and write its entries at the same time.
        /// </summary>
        public JobStatus jobStatus { get; set; }
        public ChangePasswordOfJobs changePasswordOfJobs { get; set; }
        public Utility.Security security { get; set; }
        public int deviceCount { get; set; }

        public int jobDeviceCount { get; set; }
        /// <summary>
        /// These are indexes into jobStatus.deviceOperationStatusList, not into deviceIpList. A
        /// device is added once for each time its IP appears in the job's list.
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        /// <summary>
        /// The cast throws InvalidCastException if the job passed in is not a ChangePasswordOfJobs.
        /// </summary>
        public DeviceChangePasswordUCO(JobStatus jobStatus, AbstractJobs changePasswordOfJobs)
        {
            this.jobStatus = jobStatus;
            this.changePasswordOfJobs = (ChangePasswordOfJobs) changePasswordOfJobs;
            
                        this.deviceCount = jobStatus.deviceOperationStatusList.Count;
            this.jobDeviceCount = changePasswordOfJobs.deviceIpList.Count;
            this.deviceIndexList = new List<int>();
            //Set which devices passwordStatus are pending and get the index that needed to change password
            for (int i = 0; i < jobDeviceCount; i++)
            {
                for (int j = 0; j < deviceCount; j++)
                {
                    if ((jobStatus.deviceOperationStatusList[j].overallStatus != "failed"))
                        if (this.changePasswordOfJobs.deviceIpList[i].Equals(jobStatus.deviceOperationStatusList[j].ipAddress))
                    {
                        // The pending status is what makes DeviceSecurity pick this device up; the
                        // constructor must therefore run before DeviceSecurity.
                        jobStatus.deviceOperationStatusList[j].passwordStatus = "pending";
                        jobStatus.deviceOperationStatusList[j].latestUpdatedTime = DateTime.UtcNow.ToString("o");
                        this.deviceIndexList.Add(j);
                    }
                }
            }
        }

       

        /// <summary>
        /// This call blocks the calling thread until every tracked device leaves pending and
        /// running. It returns at once if no device was tracked, because the completion flag starts
        /// true.
        /// </summary>
        public void DeviceSecurity()
        {
            // The payload is parsed before any worker starts, because every worker reads
            // this.security.newPassword.
            GetPayloadItem(this.changePasswordOfJobs.security);
            List<BackgroundWorker> BackgroundWorkerList = new List<BackgroundWorker>();
            while (true)
            {
                // The loop polls every 3 seconds and rebuilds the eligibility list on each pass.
                Thread.Sleep(3000);
                List<bool> isDeviceSecurityExecute = new List<bool>();
                bool isDeviceSecurityCompleted = true;
                for (int i = 0; i < this.deviceIndexList.Count; i++)
                {
                    isDeviceSecurityExecute.Add(false);
                    // Skipped, none, running, succeed and failed are never eligible. Only pending,
                    // or any status outside that set, can make a device eligible.
                    if (this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("skipped"))
                    {
                        continue;
                    }
                    if (this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("none")
                      || this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("running")
                      || this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("succeed")
                      || this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("failed")
                      )
                    {
                        continue;
                    }
                    var r = this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]];
                    bool isExistFailedRequired = true;
                    if (isExistFailedRequired)
                    {
                        isDeviceSecurityExecute[i] = true;
                    }
                }
                // The second pass starts workers for eligible entries and decides whether the loop
                // may end.
                for (int i = 0; i < this.deviceIndexList.Count; i++)
                {
                    if (isDeviceSecurityExecute[i])
                    {
                        // The status is checked again because an earlier index in this pass may
                        // point to the same device and may already have set it to running.
                        if (this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("skipped")
                        || this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("none")
                        || this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("running")
                        || this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("succeed")
                        || this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("failed")
                        )
                        {
                            continue;
                        }
                        // Setting running before the worker starts stops a later pass, or a
                        // duplicate index, from starting a second worker for the same device.
                        this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus = "running";
                        var BGW = new BackgroundWorker();
                        BGW.DoWork += new DoWorkEventHandler(BGW_DoWork2);
                        // The worker receives the index into deviceOperationStatusList, not the
                        // position in deviceIndexList.
                        BGW.RunWorkerAsync(this.deviceIndexList[i]);
                        BGW.WorkerReportsProgress = true;
                        BackgroundWorkerList.Add(BGW);
                        // A device whose worker was just started keeps the loop alive. The loop
                        // ends only after that worker writes succeed or failed.
                        isDeviceSecurityCompleted = false;

                    }else if (this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("pending")
                        || this.jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].passwordStatus.Equals("running"))
                        isDeviceSecurityCompleted = false;
                }

                // The loop ends only when a whole pass finds no entry that is pending or running.
                if (isDeviceSecurityCompleted) { break; }
            }
        }
        /// <summary>
        /// The payload must yield the keys newPassword and disableProvisionService. A missing key
        /// throws KeyNotFoundException, and a value that is not true or false, in any letter case,
        /// makes Boolean.Parse throw FormatException.
        /// </summary>
        void GetPayloadItem(dynamic payload)
        {
            this.security = new Utility.Security();
            string payloadStr = Convert.ToString(payload);
            // Payload text without braces is wrapped, and its double quotes become single quotes,
            // which Json.NET accepts. For example,
            // "newPassword":"x","disableProvisionService":false becomes
            // {'newPassword':'x','disableProvisionService':false}.
            if (!payloadStr.StartsWith("{"))
                payloadStr = "{" + payloadStr.Replace("\"", "'") + "}";
            var payloadItem = JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadStr);
            this.security.newPassword = payloadItem["newPassword"].ToString();
            this.security.disableProvisionService = Boolean.Parse(payloadItem["disableProvisionService"].ToString());
        }
        /// <summary>
        /// The worker body for one device. It resets the entry's message, marks the entry running,
        /// changes the password if one was given, and then publishes succeed or failed as
        /// passwordStatus.
        /// </summary>
        async void BGW_DoWork2(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            // The result starts as failed, so any path that does not reach a success branch
            // reports failed.
            string result = "failed";
            Debug.WriteLine("[Info]:Prepare to device security of"+this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            GlobalSettings._logger.LogEvent("[Info]:Prepare to device security of" + this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            this.jobStatus.deviceOperationStatusList[deviceIndex].message.key = null;
            this.jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            this.jobStatus.deviceOperationStatusList[deviceIndex].passwordStatus = "running";
            this.jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            // The CSV export gets a snapshot of the entry both when work starts and when it ends.
            GlobalSettings._exportCSV.WriteToCSV(this.jobStatus.deviceOperationStatusList[deviceIndex]);

            Login NewDeviceLogin = new DeviceLogin();

            int statusCode = 0;                    
            string responseString = String.Empty;

           
            // An empty new password skips all device calls, and the device is reported as succeed.
            if (!this.security.newPassword.Equals(String.Empty)) //Update new password API
            {
                DeviceInfo newdevice = new DeviceInfo();
                int globalDeviceIndex = 0;
                // The device is looked up in the global device list by comparing its ipv6Address
                // with the entry's ipAddress, and the first match is used.
                for (int i = 0; i < GlobalSettings._tpeAndPlatformList.data.tpeDevices.Count; i++) 
                {
                    if (GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].ipv6Address.Equals(this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress))
                    {
                        newdevice = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i];
                        globalDeviceIndex = i;
                        break;
                    }
                }

                // This login uses the credentials already stored for device scanning, so the
                // request is made with the device's current password.
                Login login = new DeviceLogin
                {
                    name = newdevice.parameterForDeviceScanning.userName,
                    password = newdevice.parameterForDeviceScanning.password,
                    acceptEULA = true
                };

                DeviceApi deviceApiWorker = new DeviceApi(newdevice, login);

                // ChangePassword fills statusCode and responseString. An exception inside it is
                // reported as status 400.
                ChangePassword(deviceIndex, ref statusCode, ref responseString, login);

                // These credentials use the global device account name with the new password. They
                // are used to log in again after a successful change.
                NewDeviceLogin = new DeviceLogin
                {
                    name = GlobalSettings._parameterForPlatformAndDeviceScanning.tpeDeviceAccount.userName,
                    password = this.security.newPassword
                };

                // The token from the old-credentials login is carried over to the new login
                // object.
                NewDeviceLogin.token = login.token;

                if (statusCode == 200)                    
                {
                    bool isPwdMustChange = false;
                    string newdeviceToken = String.Empty;

                    // After a successful change, the worker logs in again at /api/v1/auth and
                    // stores the fresh token on the global device entry, so later operations use a
                    // token valid for the new password.
                    LoginDevice.GetLogin(NewDeviceLogin, this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, "/api/v1/auth", ref newdeviceToken, ref isPwdMustChange);
                    GlobalSettings._tpeAndPlatformList.data.tpeDevices[globalDeviceIndex].parameterForDeviceScanning.token = newdeviceToken;
                }
                else if (responseString.Contains("same password is not allowed")) 
                {
                    // A device that rejects the change because the password is the same is treated
                    // as a success, so rerunning a job with the same password does not fail.
                    statusCode = 200;
                }

                if (statusCode == 200)
                    GlobalSettings._tpeAndPlatformList.data.tpeDevices[globalDeviceIndex].parameterForDeviceScanning.password = this.security.newPassword;

            }

            if (!this.security.newPassword.Equals(String.Empty))
            {
                if (!(statusCode == 200))
                {
                    // The message key and text are only set when the device rejected the change or
                    // the request threw.
                    this.jobStatus.deviceOperationStatusList[deviceIndex].message.key = "SECURITY_PASSWORD_ERROR";
                    this.jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Security setting] :Failed to update the target device's password";
                    result = "failed";
                }
                else
                {
                    result = "succeed";
                }
            }
            else 
            {
                result = "succeed";
            }

            this.jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(this.jobStatus.deviceOperationStatusList[deviceIndex]);

            Debug.WriteLine("[Info]:Security of {0} is {1}\n", this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, result);
            GlobalSettings._logger.LogEvent("[Info]:Security of " + this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + result + "\n");
            // passwordStatus is written last. Once it reads succeed or failed, the polling loop
            // stops counting this device as active.
            this.jobStatus.deviceOperationStatusList[deviceIndex].passwordStatus = result;
            DeviceOperationStatusList dos = this.jobStatus.deviceOperationStatusList[deviceIndex];
        }
        /// <summary>
        /// Sends a GET for the device's provisioning settings and returns the data object from the
        /// response. A non-200 reply returns null with the device's status code, and an exception
        /// returns null with statusCode set to 400.
        /// </summary>
        public static ProvisioningConfiguration GetProvisioningConfiguration(string ipAddress, ref int statusCode, Login deviceLogin)
      {
            try {

                statusCode = 0;
                string responseString = SetGetProvisionStatusAPI(ipAddress, ref statusCode, deviceLogin);
                if (statusCode == 200)
                {
                    ProvisioningConfigurationRoot provisioningConfiguration = JsonConvert.DeserializeObject<ProvisioningConfigurationRoot>(responseString);
                    GlobalSettings._logger.LogEvent(ipAddress + " GetProvisioningConfiguration " + statusCode.ToString());
                    // The response wraps the settings under a "data" key, which
                    // ProvisioningConfigurationRoot maps.
                    return provisioningConfiguration.data;
                }
                return null;
            } catch (Exception e)
            {
                Debug.WriteLine(ipAddress + "Get Provisioning Configuration Exception : " + e);
                GlobalSettings._logger.LogEvent(ipAddress + "Get Provisioning Configuration Exception : " + e);
                statusCode = 400;
            }
            return null;
        }
        /// <summary>
        /// Builds and sends the GET request with no body. It returns the raw response text and
        /// leaves the HTTP status in statusCode.
        /// </summary>
        private static string SetGetProvisionStatusAPI(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            DeviceTask deviceTask = new DeviceTask();
            deviceTask.method = "GET";
            deviceTask.path = "/api/v1/system/provision";
            deviceTask.payload = null;
            DeviceApi deviceApiWorker = new DeviceApi(deviceLogin, ipAddress);

            string responseString = string.Empty;
            deviceApiWorker.Execute(deviceTask, ref statusCode, ref responseString);
            return responseString;
        }
        /// <summary>
        /// Switches the provisioning schedule on or off and confirms the change through
        /// RetryGetProvisioningConfiguration. Any exception during the attempt is returned as
        /// status 400.
        /// </summary>
        public static int EnableProvisioningConfiguration(string ipAddress, ref string responseString, bool schedule_open, Login deviceLogin)
        {
            int statusCode = 0;
            try
            {
                ProvisioningConfiguration provisioningConfiguration = new ProvisioningConfiguration();
                provisioningConfiguration.enable = true;
                Schedule schedule = new Schedule();
                schedule.enable = schedule_open;
                schedule.disableAfterSec = 900;
                provisioningConfiguration.schedule = schedule;
                string provisioningConfigurationBody = JsonConvert.SerializeObject(provisioningConfiguration, Formatting.Indented);


                DeviceTask deviceTask = SetProvisionscheduleApi(schedule_open);

                // The status returned is the one left by the last request the retry loop made.
                statusCode = RetryGetProvisioningConfiguration(ipAddress, ref responseString, schedule_open, deviceLogin, deviceTask);




            }
            catch (Exception e)
            {
                statusCode = 400;
                Debug.WriteLine("Provisioning Configuration Exception : {0}", e);
                GlobalSettings._logger.LogEvent("Provisioning Configuration Exception : {0}", e);
            }
            return statusCode;
        }
        /// <summary>
        /// The final path depends only on schedule_open: /provisionschedule/enable when true and
        /// /disable when false. The task is sent as PUT with no payload.
        /// </summary>
        static private DeviceTask SetProvisionscheduleApi(bool schedule_open)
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
        /// Sends the schedule PUT, then reads the settings back to check that schedule.enable
        /// equals schedule_open. It repeats until the two match, a PUT returns a non-200 status, or
        /// five attempts have failed the check.
        /// </summary>
        static private int RetryGetProvisioningConfiguration(string ipAddress, ref string responseString, bool schedule_open, Login deviceLogin, DeviceTask deviceTask)
        {
            DeviceApi deviceApiWorker = new DeviceApi(deviceLogin, ipAddress);
            int retryTimes = 0;
            int statusCode = 0;
            do
            {
                deviceApiWorker.Execute(deviceTask, ref statusCode, ref responseString);
                if (statusCode == 200)
                {
                    // The read-back overwrites statusCode, so after a confirmed change the value
                    // returned is the GET's status.
                    ProvisioningConfiguration dataRoot = GetProvisioningConfiguration(ipAddress, ref statusCode, deviceLogin);
                    if (dataRoot == null)
                        retryTimes++;
                    else
                    {
                        // A read-back whose schedule is null throws here.
                        // EnableProvisioningConfiguration catches that and reports status 400.
                        if (dataRoot.schedule.enable != schedule_open)
                        {
                            retryTimes++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Any non-200 reply to the PUT ends the loop at once, and that status is
                    // returned.
                    break;
                }
                // Each failed check waits 30 seconds before the next try, so five failed checks
                // block for about 150 seconds.
                Thread.Sleep(30000);
            } while (retryTimes < 5);
            GlobalSettings._logger.LogEvent(ipAddress + " EnableProvisioningConfiguration " + statusCode.ToString());
            return statusCode;
        }
        /// <summary>
        /// Sends a PUT to /api/v1/system/provision that turns the provisioning service on or off
        /// according to disableProvisionService, with its schedule turned off. The result comes
        /// back through statusCode and responseString, and an exception gives status 400.
        /// </summary>
        private void SetProvisioningConfiguration(int deviceIndex, ref int statusCode, ref string responseString, Login deviceLogin)
        {
            try
            {
                ProvisioningConfiguration provisioningConfiguration = new ProvisioningConfiguration();
                // The flag is inverted: disableProvisionService true sends enable false.
                provisioningConfiguration.enable = !this.security.disableProvisionService;
                Schedule schedule = new Schedule();
                schedule.enable = false;
                schedule.disableAfterSec = 900;
                provisioningConfiguration.schedule = schedule;
                string provisioningConfigurationBody = JsonConvert.SerializeObject(provisioningConfiguration, Formatting.Indented);

                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "PUT";
                deviceTask.path = "/api/v1/system/provision";
                deviceTask.payload = provisioningConfigurationBody;
                DeviceApi deviceApiWorker = new DeviceApi(deviceLogin, this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
                deviceApiWorker.Execute(deviceTask, ref statusCode, ref responseString);
            }
            catch (Exception e)
            {
                statusCode = 400;
                Debug.WriteLine("Provisioning Configuration Exception : {0}", e);
                GlobalSettings._logger.LogEvent("Provisioning Configuration Exception : {0}", e);
            }
        }
        /// <summary>
        /// Sends a PUT to /api/v1/users/me/password with the old and new passwords as a JSON body.
        /// The outcome is reported through the ref parameters, and an exception gives status 400.
        /// </summary>
        private void ChangePassword(int deviceIndex, ref int statusCode, ref string responseString, Login deviceLogin)
        {
            try
            {
                UpdatePassword updatePassword = new UpdatePassword();
                // The old password comes from the global device account settings, not from the
                // per-device scanning credentials that the login used.
                updatePassword.oldPassword = GlobalSettings._parameterForPlatformAndDeviceScanning.tpeDeviceAccount.password;
                updatePassword.newPassword = this.security.newPassword;
                string updatePasswordBody = JsonConvert.SerializeObject(updatePassword, Formatting.Indented);

                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "PUT";
                deviceTask.path = "/api/v1/users/me/password";
                deviceTask.payload = updatePasswordBody;
                DeviceApi deviceApiWorker = new DeviceApi(deviceLogin, this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
                deviceApiWorker.Execute(deviceTask, ref statusCode, ref responseString);
            }
            catch (Exception e)
            {
                statusCode = 400;
                Debug.WriteLine("Security password Exception : {0}", e);
                GlobalSettings._logger.LogEvent("Security password Exception : {0}", e);
            }
        }
    }
    /// <summary>
    /// The body of the password-change request; the property names become the JSON keys.
    /// </summary>
    public class UpdatePassword
    {
        public string newPassword { get; set; }
        public string oldPassword { get; set; }
        public UpdatePassword()
        {
                
        }
    }
    /// <summary>
    /// The schedule part of the provisioning settings; disableAfterSec is sent as 900 wherever this
    /// code builds one.
    /// </summary>
    public class Schedule
    {
        public bool enable { get; set; }
        public int disableAfterSec { get; set; }

        public Schedule()
        {
                
        }
    }
    /// <summary>
    /// The provisioning settings that are sent in a PUT and read back from a GET.
    /// </summary>
    public class ProvisioningConfiguration
    {
        public bool enable { get; set; }
        public Schedule schedule{ get; set; }
        
        public ProvisioningConfiguration()
        {
                
        }
    }
    /// <summary>
    /// The envelope of the GET reply, which holds the settings under "data".
    /// </summary>
    public class ProvisioningConfigurationRoot
    {
        public ProvisioningConfiguration data { get; set; }
        
        public ProvisioningConfigurationRoot()
        {
                
        }
    }
}
