/*
 * Tracks a plan run by folding each device's seven task status strings in
 * GlobalSettings._jobStatus into that device's overallStatus, then into the plan-wide
 * allJobsCompleted string. GetStatus does the per-device fold. GetJobStatus applies it to every
 * device under a lock, then SetAllJobsStatus derives the plan result; CheckJobFinish does a
 * similar pass without the lock. WaitforFinish and the two-argument DeleteDownLoadFolder poll
 * every 5 seconds until the run settles. The one-argument DeleteDownLoadFolder then writes a CSV
 * row per device and deletes the download folder. SetDeviceApiAccount builds a DeviceApi for one
 * device from the scan results.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using static Selmeria.Utility.OperationStatus;


namespace Selmeria.Utility
{
    public class JobUCO
    {
        /// <summary>
        /// Only GetJobStatus takes this lock, so it serialises GetJobStatus calls but not the other
        /// writers of _jobStatus.
        /// </summary>
        private static readonly object _jobStatusLock = new object();
        public static int edgeDevice = 0;

        /// <summary>
        /// Blocks the calling thread, polling every 5 seconds, until GetJobStatus reports succeed
        /// or failed. That cannot happen while _jobStatus.isScanning is true. jobsList is assigned
        /// only on the exit path, and only to null.
        /// </summary>
        public static void WaitforFinish(out List<AbstractJobs> jobsList, string planfolderPath)
        {
            while (true)
            {
                GetJobStatus();
                if (GlobalSettings._jobStatus.allJobsCompleted.Equals("succeed") ||
                        GlobalSettings._jobStatus.allJobsCompleted.Equals("failed"))
                {
                            Debug.WriteLine("DeleteDownLoadFolder ");

                    // The one-argument overload contains no await, so it runs to completion first.
                    // The CSV rows and the delete call therefore happen before _planScanStop is
                    // set.
                    DeleteDownLoadFolder(planfolderPath);      
                    jobsList = null;
                    GlobalSettings._planScanStop = true;
                    return;
                }
                Thread.Sleep(5000);
            }
        }

        #region DeleteDownLoadFolder
        /// <summary>
        /// Although declared async void, this method contains no await, so the whole polling loop
        /// runs on the caller's thread. The loop ends silently, with no status change or CSV
        /// output, once the folder no longer exists.
        /// </summary>
        public static async void DeleteDownLoadFolder(string folderName, bool AutoDeployment)
        {
            Debug.WriteLine("DeleteDownLoadFolder Detect");
            GlobalSettings._logger.LogEvent("DeleteDownLoadFolder Detect");
            while (true)
            {
                if (!Directory.Exists(folderName))
                {
                    break;
                }


                // finish starts true and the checks can only clear it; failed starts false and can
                // only be set. With a null device list neither changes, so the run counts as
                // finished and successful.
                bool finish = true;
                bool failed = false;
                CheckJobFinish(ref finish, ref failed);

                if (finish)
                {
                    Debug.WriteLine("Job finish");
                    if (!AutoDeployment)
                    {
                        if (failed)
                            GlobalSettings._jobStatus.allJobsCompleted = "failed";
                        else
                            GlobalSettings._jobStatus.allJobsCompleted = "succeed";
                        // Passing one argument selects the one-argument overload, so this is not a
                        // recursive call.
                        DeleteDownLoadFolder(folderName);
                        break;
                    }
                    else if (AutoDeployment && GlobalSettings._jobStatus.isScanning)
                    {
                        // With AutoDeployment, a finished device set is not final while scanning
                        // is on: the status is held at running and polling continues.
                        GlobalSettings._jobStatus.allJobsCompleted = "running";
                    }
                    else if (AutoDeployment && !GlobalSettings._jobStatus.isScanning)
                    {
                        if (failed)
                            GlobalSettings._jobStatus.allJobsCompleted = "failed";
                        else
                            GlobalSettings._jobStatus.allJobsCompleted = "succeed";
                        DeleteDownLoadFolder(folderName);
                        break;
                    }
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// The first pass refreshes each device through GetStatus. The second pass stops at the
        /// first device with a pending or running task; devices before it with no failure seen so
        /// far are marked succeed. Example: A all succeed, B ethernet failed, C all succeed. A is
        /// forced to succeed, failed is set at B, and C keeps the succeed that GetStatus gave it.
        /// </summary>
        private static void CheckJobFinish(ref  bool finish, ref bool failed)
        {
            if (GlobalSettings._jobStatus.deviceOperationStatusList != null)
            {
                for (int i = 0; i < GlobalSettings._jobStatus.deviceOperationStatusList.Count; i++)
                {
                    var deviceOperationStatus = GlobalSettings._jobStatus.deviceOperationStatusList[i];
                    GetStatus(ref GlobalSettings._jobStatus, ref deviceOperationStatus, ref failed);
                    GlobalSettings._jobStatus.deviceOperationStatusList[i] = deviceOperationStatus;
                    
                }
                for (int i = 0; i < GlobalSettings._jobStatus.deviceOperationStatusList.Count; i++)
                {
                    // a job class moves a status from pending to running without the lock: pending is checked on both sides of running
                    finish = CheckStatusPending(finish, i);
                    finish = CheckStatusRunning(finish, i);
                    if (finish) finish = CheckStatusPending(finish, i);

                    if (GlobalSettings._jobStatus.deviceOperationStatusList[i].overallStatus.Equals("failed")) failed = true;

                    if (!finish) {
                        // A cancel in progress is kept instead of being overwritten with running.
                        if (!GlobalSettings._jobStatus.allJobsCompleted.Equals("canceling"))
                        GlobalSettings._jobStatus.allJobsCompleted = "running";
                        break;
                    }
                    // failed accumulates across devices, so after any earlier failure this
                    // overwrite is skipped for every later device. Using & on two bools gives the
                    // same result as &&.
                    if (!failed & finish)
                    {
                        GlobalSettings._jobStatus.deviceOperationStatusList[i].overallStatus = "succeed";
                        GlobalSettings._jobStatus.deviceOperationStatusList[i].message.value = "Tasks are completed !";
                    }
                   
                }
            }
        }

        /// <summary>
        /// Returns false if any of the seven statuses is pending and otherwise returns finish
        /// unchanged, so it can only clear the flag. Each status must be non-null, because Equals
        /// is called on it.
        /// </summary>
        private static bool CheckStatusPending(bool finish, int i)
        {
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].configurationStatus.Equals("pending"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].softwareUpgradeStatus.Equals("pending"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].registrationStatus.Equals("pending"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].securityStatus.Equals("pending"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].passwordStatus.Equals("pending"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].linuxCommandStatus.Equals("pending"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].ethernetStatus.Equals("pending"))
                finish = false;
            return finish;
        }

        /// <summary>
        /// Works like CheckStatusPending, but tests for running.
        /// </summary>
        private static bool CheckStatusRunning(bool finish, int i)
        {
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].configurationStatus.Equals("running"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].softwareUpgradeStatus.Equals("running"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].registrationStatus.Equals("running"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].securityStatus.Equals("running"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].passwordStatus.Equals("running"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].linuxCommandStatus.Equals("running"))
                finish = false;
            if (GlobalSettings._jobStatus.deviceOperationStatusList[i].ethernetStatus.Equals("running"))
                finish = false;
            return finish;
        }

        //For jobs without operation
        public static async void NoneJob(bool AutoDeployment)
        {
            // Needs non-null _exportCSV and deviceOperationStatusList, because neither is checked.
            // Each device is marked succeed, stamped with the current UTC time in round-trip "o"
            // format and written to the CSV, whatever its task statuses are.
            for (int count = GlobalSettings._jobStatus.deviceOperationStatusList.Count, i = 0; i < count; i++)
            {
                var deviceOperationStatus = new DeviceOperationStatusList();
                // The new instance is discarded at once. The variable now refers to the list
                // element itself, so the edits change the shared entry.
                deviceOperationStatus = GlobalSettings._jobStatus.deviceOperationStatusList[i];
                deviceOperationStatus.overallStatus = "succeed";
                deviceOperationStatus.latestUpdatedTime = DateTime.UtcNow.ToString("o");

                GlobalSettings._exportCSV.WriteToCSV(deviceOperationStatus);
                deviceOperationStatus = null;
            }
            // With AutoDeployment, settling the plan-wide status is left to the polling loop.
            if (!AutoDeployment)GlobalSettings._jobStatus.allJobsCompleted = "succeed";
 
            Debug.WriteLine("None Job Finish");
            GlobalSettings._logger.LogEvent("None Job Finish");
        }

        /// <summary>
        /// Does nothing at all, including no folder deletion, when the device list is null. It has
        /// no await, so it runs synchronously on the caller.
        /// </summary>
        public static async void DeleteDownLoadFolder(string folderName)
        {
            if (GlobalSettings._jobStatus.deviceOperationStatusList != null)
            {
                for (int count = GlobalSettings._jobStatus.deviceOperationStatusList.Count, i = 0; i < count; i++)
                {
                    var deviceOperationStatus = new DeviceOperationStatusList();
                    deviceOperationStatus = GlobalSettings._jobStatus.deviceOperationStatusList[i];
                    deviceOperationStatus.latestUpdatedTime = DateTime.UtcNow.ToString("o");

                    GlobalSettings._exportCSV.WriteToCSV(deviceOperationStatus);   
                    deviceOperationStatus = null;
                }

                FileController fileController = new FileController();
                fileController.DeleteDirectory(folderName, true);

                Debug.WriteLine("DeleteDownLoadFolder Finish");
                GlobalSettings._logger.LogEvent("DeleteDownLoadFolder Finish");

                // Forces a full garbage collection and blocks until pending finalizers have run.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
        #endregion

        #region GetJobStatus

        /// <summary>
        /// allJobsCompleted is reset to succeed before each pass, so only SetAllJobsStatus can move
        /// it to running or failed. A canceling value is replaced too, after isScanning is cleared
        /// so the run can settle. With a null list, the object is returned unchanged.
        /// </summary>
        public static JobStatus GetJobStatus()
        {
            lock (_jobStatusLock)
            {
                if (GlobalSettings._jobStatus.deviceOperationStatusList != null)
                {
                    if (GlobalSettings._jobStatus.allJobsCompleted.Equals("canceling"))
                    {
                        GlobalSettings._jobStatus.isScanning = false;
                    }
                    GlobalSettings._jobStatus.allJobsCompleted = "succeed";
                    bool failed = false;
                    for (int i = 0; i < GlobalSettings._jobStatus.deviceOperationStatusList.Count; i++)
                    {
                        var deviceOperationStatus = GlobalSettings._jobStatus.deviceOperationStatusList[i];
                        GetStatus(ref GlobalSettings._jobStatus, ref deviceOperationStatus, ref failed);
                        GlobalSettings._jobStatus.deviceOperationStatusList[i] = deviceOperationStatus;

                    }
                    SetAllJobsStatus();
                }
                return GlobalSettings._jobStatus;
            }
        }

        /// <summary>
        /// Precedence, highest first: isScanning gives running, then any running device gives
        /// running, then any failed device gives failed; otherwise the caller's succeed stays.
        /// Example: [failed, running] with no scan gives running, and [failed, succeed] gives
        /// failed. The list must be non-null.
        /// </summary>
        private static void SetAllJobsStatus()
        {
            bool done = false;
            bool running = false;
            for (int i = 0; i < GlobalSettings._jobStatus.deviceOperationStatusList.Count; i++)
            {
                if (GlobalSettings._jobStatus.deviceOperationStatusList[i].overallStatus.Equals("failed"))
                {
                    GlobalSettings._jobStatus.allJobsCompleted = "failed";
                    done = true;
                }
                if (GlobalSettings._jobStatus.deviceOperationStatusList[i].overallStatus.Equals("running"))
                {
                    GlobalSettings._jobStatus.allJobsCompleted = "running";
                    running = true;
                }
            }
            if (!GlobalSettings._jobStatus.isScanning && done) GlobalSettings._jobStatus.allJobsCompleted = "failed";
            if (running) GlobalSettings._jobStatus.allJobsCompleted = "running";

            if (GlobalSettings._jobStatus.isScanning)
            {
                GlobalSettings._jobStatus.allJobsCompleted = "running";
            }
        }

        /// <summary>
        /// Three ordered steps. First, any overallStatus other than failed or succeed resets to
        /// succeed. Second, any failed task sets failed. Third, any pending or running task sets
        /// running, overriding failed. Example: ethernet failed plus configuration pending gives
        /// running, with the failed flag set. An earlier failed overallStatus survives step one and
        /// stays failed. skipped counts as neither failed nor running. The failed flag is only ever
        /// set here, never cleared.
        /// </summary>
        public static void GetStatus(ref  JobStatus newJobStatus, ref DeviceOperationStatusList deviceOperationStatus, ref bool failed)
        {
            if (!deviceOperationStatus.overallStatus.Equals("failed") && !deviceOperationStatus.overallStatus.Equals("succeed"))
            {
                deviceOperationStatus.overallStatus = "succeed";
            }
            if (deviceOperationStatus.softwareUpgradeStatus.Equals("failed"))
            {
                deviceOperationStatus.overallStatus = "failed";
                failed = true;
            }
            if (deviceOperationStatus.registrationStatus.Equals("failed"))
            {
                deviceOperationStatus.overallStatus = "failed";
                failed = true;
            }
            if (deviceOperationStatus.configurationStatus.Equals("failed"))
            {
                deviceOperationStatus.overallStatus = "failed";
                failed = true;
            }
            if (deviceOperationStatus.linuxCommandStatus.Equals("failed"))
            {
                deviceOperationStatus.overallStatus = "failed";
                failed = true;
            }
            if (deviceOperationStatus.securityStatus.Equals("failed"))
            {
                deviceOperationStatus.overallStatus = "failed";
                failed = true;
            }
            if (deviceOperationStatus.passwordStatus.Equals("failed"))
            {
                deviceOperationStatus.overallStatus = "failed";
                failed = true;
            }
            if (deviceOperationStatus.ethernetStatus.Equals("failed"))
            {
                deviceOperationStatus.overallStatus = "failed";
                failed = true;
            }

            if (deviceOperationStatus.securityStatus.Equals("running") || deviceOperationStatus.securityStatus.Equals("pending"))
            {
                deviceOperationStatus.overallStatus = "running";
            }
            if (deviceOperationStatus.passwordStatus.Equals("running") || deviceOperationStatus.passwordStatus.Equals("pending"))
            {
                deviceOperationStatus.overallStatus = "running";
            }
            if (deviceOperationStatus.configurationStatus.Equals("running") || deviceOperationStatus.configurationStatus.Equals("pending"))
            {
                deviceOperationStatus.overallStatus = "running";
            }
            if (deviceOperationStatus.registrationStatus.Equals("running") || deviceOperationStatus.registrationStatus.Equals("pending"))
            {
                deviceOperationStatus.overallStatus = "running";
            }
            if (deviceOperationStatus.softwareUpgradeStatus.Equals("running") || deviceOperationStatus.softwareUpgradeStatus.Equals("pending"))
            {
                deviceOperationStatus.overallStatus = "running";
            }
            if (deviceOperationStatus.linuxCommandStatus.Equals("running") || deviceOperationStatus.linuxCommandStatus.Equals("pending"))
            {
                deviceOperationStatus.overallStatus = "running";
            }
            if (deviceOperationStatus.ethernetStatus.Equals("running") || deviceOperationStatus.ethernetStatus.Equals("pending"))
            {
                deviceOperationStatus.overallStatus = "running";
            }
            // Only a device that ends as succeed gets the completion message; the others keep
            // their previous message.
            if (deviceOperationStatus.overallStatus.Equals("succeed"))
            {
                deviceOperationStatus.message.value = "Tasks are completed !";

            }
        }

        /// <summary>
        /// Turns every pending or running task into skipped and forces overallStatus to failed.
        /// GetStatus keeps a failed overallStatus and treats skipped as done, so the device then
        /// counts as finished and failed.
        /// </summary>
        public static void SetJobsSkipped(ref DeviceOperationStatusList deviceOperationStatus)
        {
            if (deviceOperationStatus.softwareUpgradeStatus.Equals("pending") || deviceOperationStatus.softwareUpgradeStatus.Equals("running"))
                deviceOperationStatus.softwareUpgradeStatus = "skipped";
            if (deviceOperationStatus.configurationStatus.Equals("pending") || deviceOperationStatus.configurationStatus.Equals("running"))
                deviceOperationStatus.configurationStatus = "skipped";
            if (deviceOperationStatus.registrationStatus.Equals("pending") || deviceOperationStatus.registrationStatus.Equals("running"))
                deviceOperationStatus.registrationStatus = "skipped";
            if (deviceOperationStatus.linuxCommandStatus.Equals("pending") || deviceOperationStatus.linuxCommandStatus.Equals("running"))
                deviceOperationStatus.linuxCommandStatus = "skipped";
            if (deviceOperationStatus.securityStatus.Equals("pending") || deviceOperationStatus.securityStatus.Equals("running"))
                deviceOperationStatus.securityStatus = "skipped";
            if (deviceOperationStatus.passwordStatus.Equals("pending") || deviceOperationStatus.passwordStatus.Equals("running"))
                deviceOperationStatus.passwordStatus = "skipped";
            if (deviceOperationStatus.ethernetStatus.Equals("pending") || deviceOperationStatus.ethernetStatus.Equals("running"))
                deviceOperationStatus.ethernetStatus = "skipped";
            deviceOperationStatus.overallStatus = "failed";
        }

        /// <summary>
        /// Works as a finished test: returns false only for pending or running, and true for
        /// anything else, including null and skipped.
        /// </summary>
        public static bool GetStatus(String Operation)
        {
            if (Operation != null)
            {
                if (Operation.Equals("pending") || Operation.Equals("running"))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        public static void SetDeviceApiAccount(int deviceIndex, out Login newlogin, out DeviceApi deviceApi, JobStatus jobStatus, bool reLogin = false)
        {
            ParameterForDeviceScanning parameterForDeviceScanning = new ParameterForDeviceScanning();

            string acctivedeviceIP = "";
            // Only tpeDevices is searched, and the loop does not stop at a match, so with
            // duplicate addresses the last entry wins. With no match, the credentials come from a
            // fresh ParameterForDeviceScanning.
            for (int i = 0; i < GlobalSettings._tpeAndPlatformList.data.tpeDevices.Count; i++)
            {
                if (jobStatus.deviceOperationStatusList[deviceIndex].ipAddress.Equals(GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].ipv6Address))
                {
                    parameterForDeviceScanning = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].parameterForDeviceScanning;
                    acctivedeviceIP = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].ipv6Address;
                }
            }
            newlogin = new DeviceLogin()
            {
                acceptEULA = true,
                name = parameterForDeviceScanning.userName,
                password = parameterForDeviceScanning.password,
                token = parameterForDeviceScanning.token,
            };

            // Replaces the scan token with one fetched from the device's /api/v1/auth endpoint.
            // deviceToken starts empty, so the token ends empty if GetLogin does not set it.
            if (reLogin)
            {
                string deviceToken = string.Empty;
                bool flagPwdChange = false;
                LoginDevice.GetLogin(newlogin, jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, "/api/v1/auth", ref deviceToken, ref flagPwdChange);
                newlogin.token = deviceToken;
            }
            deviceApi = new DeviceApi(newlogin, jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);


        }



    }
}
