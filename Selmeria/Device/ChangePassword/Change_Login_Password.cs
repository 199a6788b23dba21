/*
 * Changes the login password on a set of devices picked by IP address and gathers each device's
 * outcome into one result list. For every address it finds the device in the shared
 * Setting._tpeAndPlatformList. A device with an account and the mem scan type gets a
 * BackgroundWorker that runs BGW_ChangeMemPassword, which sends a PUT request to the device API.
 * Any other device gets a worker that runs FindPlatform.BGW_GetPlatformInfo with its
 * changePassword flag set. ExecuteConfigTask then polls every 500 ms until no worker in either
 * list is busy, and returns the static result list with the scanner's results appended.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.ChangePassword
{
    /// <summary>
    /// Contract for a password change: take target IP addresses and the account holding the current
    /// and new passwords, and return the per-device results.
    /// </summary>
    public interface IChangePasswordBehavior
    {
        TpeAndPlatformList ExecuteConfigTask(List<string> deviceIpList, PlatformAccount newlogin);
    }
    public class LoginPasswordUCO : IChangePasswordBehavior
    {
        /// <summary>
        /// Static, so it is shared by every instance. It is reset at the start of each
        /// ExecuteConfigTask, and the mem workers add to it under a lock.
        /// </summary>
        private static TpeAndPlatformList _tpeAndPlatformList = new TpeAndPlatformList();
        /// <summary>
        /// Both worker lists are kept so the wait loop in ExecuteConfigTask can poll IsBusy on
        /// every worker it started.
        /// </summary>
        private static List<BackgroundWorker> changeDefaultDevicePassword_BackgroundWorkerList = new List<BackgroundWorker>();
        private static List<BackgroundWorker> changeMEMDevicePassword_BackgroundWorkerList = new List<BackgroundWorker>();
        public PlatformAccount _newlogin { get; set; }
        public int _deviceCount { get; set; }
        /// <summary>
        /// Starts at -1. The first worker to finish raises it to 0 and then to 1, so after n
        /// workers finish it equals n.
        /// </summary>
        public int _deviceFinishCount { get; set; }
        public ErrorData errorMessage { get; set; }
        /// <summary>
        /// Each worker thread gets its own ErrorData. ChangeMemPassword resets it, and
        /// BGW_ChangeMemPassword reads it afterward on the same thread, so concurrent workers never
        /// see each other's errors.
        /// </summary>
        private readonly ThreadLocal<ErrorData> _deviceError = new ThreadLocal<ErrorData>(() => new ErrorData());
        public TpeAndPlatformList ExecuteConfigTask(List<string> deviceIpList, PlatformAccount newlogin)
        {
            errorMessage = new ErrorData();
            changeDefaultDevicePassword_BackgroundWorkerList = new List<BackgroundWorker>();
            changeMEMDevicePassword_BackgroundWorkerList = new List<BackgroundWorker>();
            // The result data is replaced for this run so entries from an earlier call do not
            // carry over.
            _tpeAndPlatformList.data = new TpeAndPlatformListData();
            _tpeAndPlatformList.data.platformDevices = new List<DeviceInfo>();
            _deviceCount = 0;
            _deviceFinishCount = -1;
            _newlogin = newlogin;
            FindPlatform Scanning = new FindPlatform();
            Scanning._deviceCount = 0;
            Scanning._deviceFinishCount = -1;
            // The scanner is given the same account, so its platform workers use the new login
            // details.
            Scanning.platformAccount = newlogin;
            Scanning.SetWaitTime(30);
            for (var i = 0; i < deviceIpList.Count; i++)
            {
                // Looks up the stored device by exact IP match and takes the first match.
                DeviceInfo deviceInfo = Setting._tpeAndPlatformList.data.platformDevices.Where(existingDevice => existingDevice.ipAddress == deviceIpList[i]).FirstOrDefault();
                // Clears details left over from a previous run before the new attempt is reported.
                deviceInfo.messageDetails = string.Empty;
                // Devices without an account are skipped entirely and are not counted.
                if (deviceInfo.platformAccount != null)
                {
                    if (deviceInfo.scanType == ScanType.mem)
                    {
                        Setting._logger.LogEvent(deviceInfo.ipAddress + "BGW_ChangeMemPassword");

                        BackgroundWorker worker = new BackgroundWorker();
                        worker.DoWork += new DoWorkEventHandler(BGW_ChangeMemPassword);
                        // The device is wrapped in a list because the worker reads it back as
                        // list[0] from DoWorkEventArgs.Argument.
                        List<object> list = new List<object>();
                        list.Add(deviceInfo);
                        changeMEMDevicePassword_BackgroundWorkerList.Add(worker);
                        worker.RunWorkerAsync(list);

                        // Counts only mem workers. Devices on the platform path are counted on
                        // Scanning._deviceCount instead.
                        _deviceCount += 1;

                    }
                    else
                    {
                        DeviceInfo deviceInfo_Platform = Setting._tpeAndPlatformList.data.platformDevices.Where(existingDevice => existingDevice.ipAddress == deviceIpList[i]).FirstOrDefault();
                        deviceInfo_Platform.messageDetails = string.Empty;
                        if (deviceInfo_Platform != null)
                        {
                            Setting._logger.LogEvent(deviceInfo.ipAddress + "BGW_GetPlatformInfo");

                            Scanning._deviceCount += 1;
                            // Marks the device so the scanner's worker handles it as a password
                            // change.
                            deviceInfo_Platform.changePassword = true;
                            BackgroundWorker worker = new BackgroundWorker();
                            worker.DoWork += new DoWorkEventHandler(Scanning.BGW_GetPlatformInfo);
                            List<object> list = new List<object>();
                            list.Add(deviceInfo_Platform);
                            changeDefaultDevicePassword_BackgroundWorkerList.Add(worker);
                            worker.RunWorkerAsync(list);
                        }
                    }
                }
            }

            // The loop repeats while any worker in either list is still busy, and existBusyWorker
            // is true only when none are. Because the thread sleeps before each check, the call
            // blocks for at least 500 ms.
            bool existBusyWorker;
            do
            {
                Thread.Sleep(500);
                existBusyWorker = true;
                foreach (var backgroundWorker in changeDefaultDevicePassword_BackgroundWorkerList)
                {
                    if (backgroundWorker.IsBusy == true)
                    {
                        existBusyWorker = false;
                        break;
                    }
                }
                foreach (var backgroundWorker in changeMEMDevicePassword_BackgroundWorkerList)
                {
                    if (backgroundWorker.IsBusy == true)
                    {
                        existBusyWorker = false;
                        break;
                    }
                }
            }
            while (existBusyWorker == false);
            Setting._logger.LogEvent("change Password_BackgroundWorkerList end ");

            // Platform-path results come from the scanner's own list and are appended only after
            // every worker has stopped.
            _tpeAndPlatformList.data.platformDevices.AddRange(Scanning._newplatformInfoList);
            return _tpeAndPlatformList;
        }

        public void BGW_ChangeMemPassword(object sender, DoWorkEventArgs e)
        {
            List<object> list = e.Argument as List<object>;
            DeviceInfo deviceInfo = (DeviceInfo)list[0];

            // On a 200 response, the stored account in the shared settings takes the new password
            // so later requests authenticate with it.
            int code = ChangeMemPassword(deviceInfo, _newlogin);
            var refindex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
            if (code == 200)
            {
                Setting._tpeAndPlatformList.data.platformDevices[refindex].platformAccount.password = _newlogin.newPassword;
            }

            // This error was filled in by ChangeMemPassword on this same thread, either from the
            // device's error response or from the "expired" case.
            if (_deviceError.Value.error != null)
            {
                Setting._tpeAndPlatformList.data.platformDevices[refindex].status = "Failed";
                Setting._tpeAndPlatformList.data.platformDevices[refindex].messageDetails = _deviceError.Value.error.message;
                Setting._tpeAndPlatformList.data.platformDevices[refindex].message = "Configuration failed";
                Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + code.ToString() + " " + _deviceError.Value.error.message);
            }
            else
                Setting._tpeAndPlatformList.data.platformDevices[refindex].messageDetails = null;

            // A code of 400 is what ChangeMemPassword returns when it catches an exception. It
            // overwrites the status, message and details set above.
            if(code == 400)           
            {
                Setting._tpeAndPlatformList.data.platformDevices[refindex].status = "Failed";
                Setting._tpeAndPlatformList.data.platformDevices[refindex].message = "Configuration failed";
                Setting._tpeAndPlatformList.data.platformDevices[refindex].messageDetails = "Change Password Exception";
                Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + code.ToString() + " Change Password Exception");
            }
            // Several workers add results at the same time, so the shared result list is locked
            // while adding.
            lock (_tpeAndPlatformList)
            {
                _tpeAndPlatformList.data.platformDevices.Add(Setting._tpeAndPlatformList.data.platformDevices[refindex]);
            }

            // This raises the count from -1 to 0 only on the first finish, so the increment below
            // gives the true number of finished devices.
            if (_deviceFinishCount == -1)
                _deviceFinishCount += 1;

            _deviceFinishCount += 1;
        }

        public int ChangeMemPassword(DeviceInfo deviceInfo, PlatformAccount newlogin)
        {
            // Stays 0 if Execute never sets a status code.
            int code = 0;
            _deviceError.Value = new ErrorData();
            try
            {
                ChangePasswordRoot changePasswordRoot = new ChangePasswordRoot();
                // newlogin.password is sent as the current password and newPassword as its
                // replacement, serialized as indented JSON.
                changePasswordRoot.newPassword = newlogin.newPassword;
                changePasswordRoot.oldPassword = newlogin.password;

                var responseString = string.Empty;
                Selmeria.Device.MemPlatformInfo.MEMDeviceTask task = new MEMDeviceTask();
                task.method = "PUT";
                task.path = string.Format($"/api/v1/users/me/password");
                task.payload = JsonConvert.SerializeObject(changePasswordRoot, Formatting.Indented);

                // Execute returns the HTTP status and body through the ref parameters.
                new MEMDeviceApi(deviceInfo.platformAccount, deviceInfo.tunnelIP).Execute(task, ref code, ref responseString);
                if (responseString != null)
                {
                    // Any body containing the text "error" is parsed as ErrorData. If
                    // deserialization returns null, an empty ErrorData is used instead.
                    if (responseString.Contains("error"))
                    {
                        _deviceError.Value = JsonConvert.DeserializeObject<ErrorData>(responseString) ?? new ErrorData();
                        errorMessage = _deviceError.Value;
                    }
                }
                else if (code == 0 && responseString == null)
                {
                    _deviceError.Value.error = new Job.Error();
                    _deviceError.Value.error.message = "expired";
                    _deviceError.Value.error.code = 401;
                    errorMessage = _deviceError.Value;
                }
            }
            catch (Exception e)
            {
                code = 400;
                Console.WriteLine("Change Password Exception : {0}", e);
            }
            return code;
        }

        /// <summary>
        /// Request body for the password change endpoint.
        /// </summary>
        public class ChangePasswordRoot
        {
            public string newPassword { get; set; }
            public string oldPassword { get; set; }
        }

        /// <summary>
        /// Returns the error most recently recorded by any mem worker, or an empty ErrorData if no
        /// worker recorded one.
        /// </summary>
        public ErrorData GetErrorData()
        {
            return errorMessage;
        }
    }
}
