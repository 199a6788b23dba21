/*
 * Reverts one device to its stored snapshot and then waits for the device to come back.
 * ExecuteConfigTask posts the restore through RestoreSnapshotInfo. On 200 it marks the device as
 * rebooting, runs the welcome status check and resets the tunnel, then returns the tunnel reset's
 * status. On any other status it marks the revert as failed and copies any device error to the
 * device and job messages.
 */
using System.Net;
using Selmeria.Utility;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Job;
using Selmeria.Device.Scanning;
using Newtonsoft.Json;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Snapshot
{
    public class RestoreSnapshotUCO : ISettingSnapshoBehavior
    {
        public RestoreSnapshotOfJobsMEM restoreSnapshotOfJobsMEM { get; set; }
        public SnapshotSizeRoot getSnapshotSizeRoot { get; set; }
        public string serialNumber { get; set; }
        public string _spaceType { get; set; }
        public ErrorData errorMessage { get; set; }
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                errorMessage = new Job.ErrorData();
                DeviceLogin deviceLogin = new DeviceLogin
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };

                int statusCode = 0;
                // The parsed response is stored on the property; the status code alone picks the
                // branch.
                getSnapshotSizeRoot = RestoreSnapshotInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                if (statusCode == (int)HttpStatusCode.OK)
                {
                    int existingIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                    // The shared entry and deviceInfo both show the reboot message while the
                    // device restarts.
                    Setting._tpeAndPlatformList.data.platformDevices[existingIndex].message = "Processing Device Reboot";
                    deviceInfo.message = "Processing Device Reboot";
                    WelcomeUCO.CheckWelcomeStatus(deviceInfo.tunnelIP, deviceInfo.platformAccount, 10000, "restore");
                    // From here the returned code is the tunnel reset's result, replacing the
                    // restore call's 200.
                    statusCode = MEMDeviceUCO.ReSetTunnel(deviceInfo, deviceLogin, 60000, false);
                }
                else
                {
                    // Error details are copied only on this branch, so a 200 body containing an
                    // error is not reported.
                    deviceInfo.message = "Revert Snapshot failed";
                    if (errorMessage.error != null)
                    {
                        deviceInfo.messageDetails = errorMessage.error.message;
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                        Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + "" + statusCode + " " + errorMessage.error.message);
                    }
                }

                return statusCode;
            }
            catch (Exception e)
            {
                // Exceptions also mark the revert as failed and return 400.
                deviceInfo.message = "Revert Snapshot failed";
                Setting._logger.LogEvent("Execute Restore Snapshot Exception : {0}", e);
                return (int)HttpStatusCode.BadRequest;
            }
        }
        public BackupInfo GetPayloadItem(object payload)
        {
            throw new NotSupportedException();
        }
        public BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            return null;
        }
        /// <summary>
        /// Posts to the restore endpoint with an extra argument of 300 that the create and delete
        /// calls do not pass. Parsing and error capture work as in create and delete: 200 bodies
        /// are parsed, bodies containing the text error replace errorMessage, status 0 with a null
        /// body becomes an expired error with code 401, and exceptions yield 400 with an empty
        /// result.
        /// </summary>
        public SnapshotSizeRoot RestoreSnapshotInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            SnapshotSizeRoot snapshotSizeResult = new SnapshotSizeRoot();

            try
            {
                string resMsg = string.Empty;
                MEMDeviceTask task = new MEMDeviceTask();
                task.method = "POST";
                task.path = string.Format("/api/v1/system/snapshot/restore");
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(task, ref statusCode, ref resMsg, 300);
                if (statusCode == (int)HttpStatusCode.OK)
                {
                    snapshotSizeResult = JsonConvert.DeserializeObject<SnapshotSizeRoot>(resMsg);
                }
                if (resMsg != null)
                {
                    if (resMsg.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<Job.ErrorData>(resMsg);
                    }
                }
                else if (statusCode == 0 && resMsg == null)
                {
                    errorMessage.error = new Job.Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
            catch (Exception e)
            {
                statusCode = (int)HttpStatusCode.BadRequest;
                Setting._logger.LogEvent("Get Restore Snapshot Info  Exception : {0}", e);
            }

            return snapshotSizeResult;
        }
    }
}
