/*
 * Requests a factory reset from a device through its HTTP API and then waits for the device to
 * come back on the network. ExecuteConfigTask builds login data from the device's platform account
 * and calls SetReset against the tunnel address. Only after an HTTP 200 does it mark the device as
 * rebooting, sleep and poll it with pings. A device that answers is marked as an existing scan
 * result and yields 200; any other outcome yields 0, and 400 is returned only when an exception
 * escapes. SetReset records an error body in errorMessage, which ExecuteConfigTask copies into the
 * device's message details.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Setting = Selmeria.Device.Job.Setting;
using ErrorData = Selmeria.Device.Job.ErrorData;

namespace Selmeria.Device.Reset
{
    /// <summary>
    /// Its result is 200 for a reset device that answered a ping, 0 for a rejected request or a
    /// device that never came back, and 400 when an exception is caught.
    /// </summary>
    public class ResetFactoryDefaultUCO : ISettingResetBehavior
    {
        public SystemResetOfJobs systemResetOfJobs { get; set; }
        public Selmeria.Device.Job.ErrorData errorMessage { get; set; }
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                // A fresh object for every call keeps an error from an earlier device out of this
                // device's details; SetReset may replace it with a deserialized error body.
                errorMessage = new Selmeria.Device.Job.ErrorData();
                var deviceLogin = new DeviceLogin
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };
                int statusCode = 0;
                // The request goes to tunnelIP, while the list lookup and the pings below use
                // ipAddress.
                SetReset(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                // Gives -1 when the device is not in the shared platform list, which is why every
                // write to that list checks _index first.
                int _index = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                var result = false;

                if (statusCode == 200)
                {
                    if (_index >= 0)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[_index].message = "Processing Device Reboot";
                    }
                    deviceInfo.message = "Processing Device Reboot";
                    // Gives the device 90 seconds to go down and restart before the first ping.
                    System.Threading.Thread.Sleep(90000);
                    int pingRetry = 0;
                    // Up to 20 attempts 10 seconds apart, so about 90 + 200 seconds pass before
                    // giving up. If the ping scoped to interfaceIndex fails, an unscoped ping is
                    // tried and interfaceIndex is set to 0, so later attempts use the plain
                    // address.
                    do
                    {
                        new FindPlatform().PingIPv6NetworkInterfaces();
                        if (deviceInfo.interfaceIndex != 0)
                        {
                            result = new SSHController().PingHost($"{deviceInfo.ipAddress}%{deviceInfo.interfaceIndex}");
                        }
                        else
                        {
                            result = new SSHController().PingHost($"{deviceInfo.ipAddress}");
                        }
                        if (!result)
                        {
                            result = new SSHController().PingHost($"{deviceInfo.ipAddress}");
                            deviceInfo.interfaceIndex = 0;
                        }
                        if (result) { break; }
                        System.Threading.Thread.Sleep(10000);
                        pingRetry++;
                    } while (!result && pingRetry < 20);

                    // Logs how many attempts failed; 0 means the first ping answered.
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " ping retry" + pingRetry.ToString());

                }
                // result is still false when the reset request did not return 200, so a rejected
                // request ends in the else branch as 0.
                if (result)
                {
                    if (_index >= 0)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[_index].message = "Reset succeed";
                    }
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Reset succeed";
                    jobStatus.deviceOperationStatusList[deviceIndex].scanType = ScanType.Existing;
                    if (_index >= 0)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[_index].scanType = ScanType.Existing;
                    }
                    // A device that accepted the reset but never answered a ping returns 0, which
                    // ResetUCO records as a disconnect.
                    statusCode = 200;
                }
                else
                {
                    statusCode = 0;
                }
                // Set by SetReset from an error body, or to the expired error when the call
                // returned no body with status 0.
                if (errorMessage.error != null)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                }
                return statusCode;
            }
            catch (Exception e)
            {
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Reset] : Unknown Error";
                }
                // Any exception gives 400; the status text is written only when the status list
                // exists.
                return 400;
            }
        }
        /// <summary>
        /// statusCode and result are filled by MEMDeviceApi.Execute. A body containing "error" is
        /// parsed into errorMessage, a null body with status 0 is recorded as an expired session
        /// with code 401, and an exception sets statusCode to 400.
        /// </summary>
        private string SetReset(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            string result = string.Empty;
            try
            {
                var task = new MEMDeviceTask();
                task.method = "PUT";
                task.path = string.Format("/api/v1/system/reset-default?mode=factory");
                var api = new MEMDeviceApi(deviceLogin, ipAddress);
                api.Execute(task, ref statusCode, ref result);

                if (result != null)
                {
                    if (result.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(result);
                    }
                }
                else if (statusCode == 0 && result == null)
                {
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting._logger.LogEvent("Set Reset  Exception : {0}", ex);
            }
            return result;
        }
        public void GetPayloadItem(object payload)
        {
        }
        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
        }
    }
}
