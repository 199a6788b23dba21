/*
 * Reboots one device through its management API and reports the outcome as an HTTP-style status
 * code. ExecuteConfigTask builds login data from the device's platform account, marks the device
 * as rebooting in the shared platform device list, and calls SetReboot, which sends a PUT with a
 * serialized RebootRoot body to the device's tunnel address. When the reboot call returns 200 or
 * 0, the tunnel is reset, and on success the device's network fields are copied into both the
 * shared platform list and the job's status entry. The returned code is what
 * RebootUCO.CheckErrorStatus turns into succeed or failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Scanning;
using Selmeria.Device.Job;
using Selmeria.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Selmeria.Device.MemPlatformInfo.MEMDeviceApi;
using static Selmeria.Device.Reboot.RebootDeviceUCO;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Reboot
{
    /// <summary>
    /// Reboot behavior that RebootUCO.DecideRebootJob creates for jobs whose runtime type is
    /// RebootOfJobs, storing that job in rebootOfJobs.
    /// </summary>
    public class RebootDeviceUCO : ISettingRebootBehavior
    {
        #region Property
        public RebootOfJobs rebootOfJobs { get; set; }
        #endregion

        #region Set MIL task
        /// <summary>
        /// Returns the reboot call's code if it is neither 200 nor 0, otherwise the tunnel reset's
        /// code; 400 means an exception was handled here. Example: the PUT returns 401, so the
        /// tunnel step is skipped, "expired" is copied into messageDetails, and 401 is returned.
        /// </summary>
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                // 0 is treated like 200 at the tunnel check below, so this starting value counts
                // as a pass unless SetReboot changes it.
                int statusCode = 0;
                // Filled by SetReboot on a 401 or an error-bearing body; its error field is tested
                // for null before any details are copied.
                ErrorData errorMessage = new ErrorData();

                // Credentials come from the device's platform account plus the device id, and are
                // reused for both the reboot call and the tunnel reset.
                DeviceLogin deviceLogin = new DeviceLogin()
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };


#region MIL API run code
                System.Threading.Thread.Sleep(1000); 
                int existingArrayId;
                // Looks up the shared platform entry by IP under JobLock because the list is
                // shared state; the found index is reused for every later write to that entry.
                lock (Device.Job.Setting.JobLock)
                {
                    existingArrayId = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                }

                Setting._tpeAndPlatformList.data.platformDevices[existingArrayId].message = "Processing Device Reboot";
                deviceInfo.message = "Processing Device Reboot";
                // The request goes to tunnelIP, while ipAddress is only used to match the shared
                // list entry above.
                SetReboot(deviceInfo.tunnelIP, ref statusCode, deviceLogin, ref errorMessage);
#endregion

#region MIL Tunnel connection test
                // 0 and 200 both count as an accepted reboot request; any other code skips the
                // tunnel step and is returned unchanged.
                if (statusCode == 200 || statusCode == 0)
                {
                    deviceInfo.message = "Processing Device Reboot";
                    // statusCode is overwritten by the reset result, so the value returned
                    // reflects the tunnel after the reboot rather than the reboot request itself.
                    statusCode = MEMDeviceUCO.ReSetTunnel(deviceInfo, deviceLogin,60000, false);

                    // Network settings go into the shared list and the job status inside one lock,
                    // so a reader holding JobLock sees both updated or neither.
                    if (statusCode == 200)
                    {
                        lock (Device.Job.Setting.JobLock)
                        {
                            Setting._tpeAndPlatformList.data.platformDevices[existingArrayId].ethernetConnect = deviceInfo.ethernetConnect;
                            Setting._tpeAndPlatformList.data.platformDevices[existingArrayId].netmask = deviceInfo.netmask;
                            Setting._tpeAndPlatformList.data.platformDevices[existingArrayId].ipv6Mode = deviceInfo.ipv6Mode;
                            Setting._tpeAndPlatformList.data.platformDevices[existingArrayId].ipv4Mode = deviceInfo.ipv4Mode;
                            Setting._tpeAndPlatformList.data.platformDevices[existingArrayId].ipv4Address = deviceInfo.ipv4Address;
                            Setting._tpeAndPlatformList.data.platformDevices[existingArrayId].ethernetId = deviceInfo.ethernetId;
                            Setting._tpeAndPlatformList.data.platformDevices[existingArrayId].profileId = deviceInfo.profileId;

                            jobStatus.deviceOperationStatusList[deviceIndex].ethernetConnect = deviceInfo.ethernetConnect;
                            jobStatus.deviceOperationStatusList[deviceIndex].netmask = deviceInfo.netmask;
                            jobStatus.deviceOperationStatusList[deviceIndex].ipv6Mode = deviceInfo.ipv6Mode;
                            jobStatus.deviceOperationStatusList[deviceIndex].ipv4Mode = deviceInfo.ipv4Mode;
                            jobStatus.deviceOperationStatusList[deviceIndex].ipv4Address = deviceInfo.ipv4Address;
                            jobStatus.deviceOperationStatusList[deviceIndex].ethernetId = deviceInfo.ethernetId;
                            jobStatus.deviceOperationStatusList[deviceIndex].profileId = deviceInfo.profileId;
                        }
                    }
                }
#endregion
                // Copies the device's error text into both the local info and the job status
                // entry, where CheckErrorStatus later logs it.
                if (errorMessage.error != null)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    lock (Device.Job.Setting.JobLock)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    }
                }
                return statusCode;
            }
            catch (Exception ex)
            {
                // Failures are recorded through JobUCO.HandleUnknownError, and 400 makes RebootUCO
                // mark the device failed without locking it.
                JobUCO job = new JobUCO();
                job.HandleUnknownError("[Reboot] ", ex, deviceIndex, jobStatus);
                return 400;

            }

        }

        #region Setting
        /// <summary>
        /// Sends the reboot request and reports through the ref parameters; the returned string is
        /// the raw response text, or empty if the call threw before setting it.
        /// </summary>
        private string SetReboot(string ipAddress, ref int statusCode, Login deviceLogin, ref ErrorData errorMessage)
        {
            string responseResult = string.Empty;

            try
            {
                var deviceTask = new MEMDeviceTask();
                deviceTask.method = "PUT";
                deviceTask.path = string.Format($"/api/v1/system/reboot");
                RebootRoot rebootRoot = new RebootRoot();
                // The body always asks for an immediate reboot (now) together with a fixed
                // scheduler setting; none of these values come from the job.
                rebootRoot.cronSchedule = "0 0 ? * *";
                rebootRoot.enableScheduler = true;
                rebootRoot.now = true;
                deviceTask.payload = JsonConvert.SerializeObject(rebootRoot, Formatting.Indented);

                new MEMDeviceApi(deviceLogin, ipAddress).Execute(deviceTask, ref statusCode, ref responseResult);
                // A 401 is turned into a synthetic error with message "expired" and code 401
                // instead of parsing the body; RebootUCO also treats 401 as a lost session.
                if (statusCode == 401)
                {
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
                else
                {
                    // Any body containing the substring "error" is deserialized as ErrorData,
                    // replacing the caller's instance through the ref parameter.
                    if (!string.IsNullOrEmpty(responseResult) && responseResult.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseResult);
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception becomes 400, which ExecuteConfigTask does not accept for the tunnel
                // step, so the device ends up failed.
                statusCode = 400;
                Setting._logger.LogEvent("Set Reboot  Exception : {0}",ex);
            }
            return responseResult;
        }

        /// <summary>
        /// Request body for the reboot endpoint; Newtonsoft writes these property names as the JSON
        /// keys.
        /// </summary>
        public class RebootRoot
        {
            public bool enableScheduler { get; set; }
            public string cronSchedule { get; set; }
            public bool now { get; set; }

        }
#endregion
        public void GetPayloadItem(object payload)
        {

        }

        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {

        }



        #endregion
    }

}
