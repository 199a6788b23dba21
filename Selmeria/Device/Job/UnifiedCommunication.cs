/*
 * Tracks job progress per device in the shared Setting._jobStatus, turning each device's sub-task
 * statuses into an overall device status and an all-jobs status. A poller checks a download folder
 * once a second and recomputes statuses under Setting.JobLock. Once no device has a pending or
 * running sub-task, it records the result, writes each device to the CSV export and deletes the
 * folder; outside auto deployment it also reports completion through the static _subJobCallBackIdx
 * callback. GetStatus holds the per-device rule and SetAllJobsStatus the whole-job rule,
 * SetJobsSkipped ends a device early, and the account helpers pick a device login by IP address.
 */
using Selmeria.Utility;
using Selmeria.Device.TPEInformation;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.AspNetCore.Http;
using DeviceApi = Selmeria.Utility.DeviceApi;

namespace Selmeria.Device.Job
{
    /// <summary>
    /// Response envelopes: the plan id and the plan status each sit under a data property.
    /// </summary>
    public class CreatePlanId
    {
        public CreatePlanIdData data { get; set; }
    }

    public class CreatePlanIdData
    {
        public string planId { get; set; }
    }

    public class CreatePlanStatusData
    {
        public CreatePlanStatus data { get; set; }
    }

    /// <summary>
    /// allJobsCompleted is a string, matching status words such as succeed, failed and running that
    /// JobUCO writes to the same-named property of JobStatus.
    /// </summary>
    public class CreatePlanStatus
    {
        public string planId { get; set; }
        public string planName { get; set; }
        public DeviceOperationStatus deviceOperationStatusList { get; set; }
        public string allJobsCompleted { get; set; }
    }

    public class JobCsvData
    {
        public string filePath { get; set; }
        public string planId { get; set; }
        
    }
    /// <summary>
    /// Helpers over Setting._jobStatus, Setting._tpeAndPlatformList and Setting.JobLock. Every
    /// method except HandleUnknownError is static, so the state they touch is process-wide and
    /// shared by all callers.
    /// </summary>
    public class JobUCO
    {
        /// <summary>
        /// Process-wide callback for progress and completion. When it is null the ?. calls skip
        /// notification, and its bool result is ignored at every call in this class.
        /// </summary>
        public static SubJobCallBackIdxk _subJobCallBackIdx { get; set; }

        /// <summary>
        /// Polls once a second while folderName exists. Each pass resets finish to true and failed
        /// to false before CheckJobFinish, so both describe the current pass only. The method is
        /// async void with no await, so it runs synchronously on the calling thread until the loop
        /// ends, and callers cannot await it.
        /// </summary>
        public static async void DeleteDownLoadFolder(string folderName, bool AutoDeployment)
        {
            
                bool finish = false;
                bool failed = false;
                Setting._logger.LogEvent("DeleteDownLoadFolder Detect");
                try
                {
                    // The folder's existence is the loop condition. If the folder disappears
                    // before the jobs finish, the loop ends with allJobsCompleted as
                    // CheckJobFinish last set it, and no callback is sent.
                    while (Directory.Exists(folderName))
                    {
                        finish = true;
                        failed = false;
                        // Example: device A has every sub-status succeed and device B has
                        // configurationStatus running. CheckJobFinish sets B's overall status to
                        // running, finds the running sub-status, clears finish and sets
                        // allJobsCompleted to running, so this pass only sleeps.
                        CheckJobFinish(ref finish, ref failed);
                        if (finish)
                        {
                            // Manual run: under the lock, the result is set, the CSV rows are
                            // written, the folder is deleted and a clone is taken. The callback
                            // then receives that clone outside the lock.
                            if (!AutoDeployment) {
                                JobStatus tmp;
                                lock (Setting.JobLock)
                                {
                                    if (failed) {
                                        Setting._jobStatus.allJobsCompleted = "failed";
                                    } else {
                                        Setting._jobStatus.allJobsCompleted = "succeed";
                                    }
                                    DeleteDownLoadFolder(folderName);
                                    tmp = Setting._jobStatus.Clone(false);
                                }
                                // The callback runs outside JobLock, and _scaning is cleared only
                                // after it returns.
                                _subJobCallBackIdx?.Invoke("complete", tmp);
                                Setting._scaning = false;
                                Setting._logger.LogEvent("complete" + Setting._jobStatus.allJobsCompleted);
                                break;
                            }
                            // Auto deployment: while isScanning is true, finished jobs do not end
                            // the poll; the status stays running and polling continues. Only once
                            // scanning has stopped is the result set and the folder deleted, and
                            // no callback is sent.
                            if (AutoDeployment) {
                                lock (Setting.JobLock)
                                {
                                    if (Setting._jobStatus.isScanning) {
                                        Setting._jobStatus.allJobsCompleted = "running";
                                    } else {
                                        if (failed) {
                                            Setting._jobStatus.allJobsCompleted = "failed";
                                        } else {
                                            Setting._jobStatus.allJobsCompleted = "succeed";
                                        }
                                        DeleteDownLoadFolder(folderName);
                                        // This break leaves the while loop, because lock is not a
                                        // loop; JobLock is released on the way out.
                                        break;
                                    }
                                }
                            }
                           
                        }
                        // Thread.Sleep blocks the calling thread for one second between passes,
                        // since the method never awaits.
                        Thread.Sleep(1000);

                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the poll, including one raised when Equals is called on a
                    // null sub-status string. In manual mode the job is marked failed and
                    // completion is still reported with a snapshot. In auto mode the exception is
                    // only logged, the folder is not deleted and the status is left as it was.
                    Setting._logger.LogEvent("DeleteDownLoadFolder " + ex.Message);
                    if (!AutoDeployment) {
                        JobStatus tmp;
                        lock (Setting.JobLock)
                        {
                            Setting._jobStatus.allJobsCompleted = "failed";
                            tmp = Setting._jobStatus.Clone(false);
                        }
                        Setting._scaning = false;
                        _subJobCallBackIdx?.Invoke("complete", tmp);
                    }
                }

        }

        /// <summary>
        /// Expects finish true and failed false on entry. The first loop recomputes every device's
        /// overallStatus through GetStatus, which also raises failed when any device has a failed
        /// sub-status. The second loop looks only at devices that are neither succeed nor failed,
        /// and clears finish at the first one that still has a pending or running sub-status. A
        /// null or empty list leaves finish true, so the caller treats the job as done.
        /// </summary>
        private static void CheckJobFinish(ref bool finish, ref bool failed) {
            if (Setting._jobStatus.deviceOperationStatusList is not null) {
                JobStatus jobsTMP = null;
                lock (Setting.JobLock) {
                    for (int i = 0; i < Setting._jobStatus.deviceOperationStatusList.Count; i++) {
                        var s = Setting._jobStatus.deviceOperationStatusList[i];
                        // s refers to the same object as the list entry, so the changes GetStatus
                        // makes land in the shared list.
                        GetStatus(ref Setting._jobStatus, ref s, ref failed);
                    }
                    for (int j = 0; j < Setting._jobStatus.deviceOperationStatusList.Count; j++) {
                        // After the first loop every overallStatus is succeed, failed or running,
                        // so this test picks out the devices that GetStatus found running.
                        if (!(Setting._jobStatus.deviceOperationStatusList[j].overallStatus.Equals("succeed") || Setting._jobStatus.deviceOperationStatusList[j].overallStatus.Equals("failed"))) {
                            // A job class moves a status between pending and running without the lock:
                            // pending is checked on both sides of running, so that a status in either counts.
                            finish = CheckStatusPending(finish, j);
                            finish = CheckStatusRunning(finish, j);
                            if (finish) {
                                finish = CheckStatusPending(finish, j);
                            }
                            if (Setting._jobStatus.deviceOperationStatusList[j].overallStatus.Equals("failed")) {
                                failed = true;
                            }
                            // Stops at the first unfinished device. A canceling status is kept
                            // rather than overwritten with running.
                            if (!finish) {
                                if (Setting._jobStatus.allJobsCompleted.Equals(Constant.status_canceling)) {
                                    break;
                                }
                                Setting._jobStatus.allJobsCompleted = "running";
                                break;
                            } else {
                                // failed is the flag gathered from every device in the first loop,
                                // not from device j alone. Device j is therefore promoted to
                                // succeed only when no device has a failed sub-status; otherwise j
                                // keeps its overall status and only the callback fires. The
                                // callback gets the live shared status and runs while JobLock is
                                // held.
                                if (!failed & finish) {
                                    Setting._jobStatus.deviceOperationStatusList[j].overallStatus = "succeed";
                                    if (_subJobCallBackIdx is not null) {
                                        _subJobCallBackIdx?.Invoke(Constant.status_running, Setting._jobStatus);
                                    }
                                    continue;
                                } else if (failed & finish) {
                                    if (_subJobCallBackIdx is not null) {
                                        _subJobCallBackIdx?.Invoke(Constant.status_running, Setting._jobStatus);
                                    }
                                    continue;
                                }
                                continue;
                            }
                        }
                    }
                }
                if (jobsTMP is not null) {
                    _subJobCallBackIdx?.Invoke(Constant.status_running, jobsTMP);
                }
            }
        }

        /// <summary>
        /// Returns false when any of device i's twelve sub-statuses equals status_pending;
        /// otherwise it returns finish unchanged, so a false input stays false. Every sub-status
        /// must be non-null, because Equals is called on it.
        /// </summary>
        private static bool CheckStatusPending(bool finish,int i)
        {
            if (Setting._jobStatus.deviceOperationStatusList[i].tpeInstallationStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].configurationStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].softwareUpgradeStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].registrationStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].securityStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].protocolStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].scriptStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].ethernetStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].backupStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            
            if (Setting._jobStatus.deviceOperationStatusList[i].resetStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].snapshotStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }

            if (Setting._jobStatus.deviceOperationStatusList[i].computerInterfaceStatus.Equals(Constant.status_pending))
            {
                finish = false;
            }

            return finish;
        }

        /// <summary>
        /// Works like CheckStatusPending over the same twelve sub-statuses, but tests for
        /// status_running.
        /// </summary>
        private static bool CheckStatusRunning(bool finish, int i)
        {
            if (Setting._jobStatus.deviceOperationStatusList[i].tpeInstallationStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].configurationStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].softwareUpgradeStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].registrationStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].securityStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].protocolStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].scriptStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].ethernetStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].backupStatus.Equals(Constant.status_running))
            {
                finish = false;
            }

            if (Setting._jobStatus.deviceOperationStatusList[i].resetStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            if (Setting._jobStatus.deviceOperationStatusList[i].snapshotStatus.Equals(Constant.status_running))
            {
                finish = false;
            }

            if (Setting._jobStatus.deviceOperationStatusList[i].computerInterfaceStatus.Equals(Constant.status_running))
            {
                finish = false;
            }
            return finish;
        }

        /// <summary>
        /// Marks every device succeed, stamps it with the current UTC time in round-trip ISO 8601
        /// form and writes it to the CSV export. No lock is taken, and deviceOperationStatusList
        /// must be non-null. In auto deployment, allJobsCompleted is left unchanged.
        /// </summary>
        public static async void NoneJob(bool AutoDeployment)
        {
            int count = Setting._jobStatus.deviceOperationStatusList.Count;
            for (int i = 0; i < count; ++i)
            {
                DeviceOperationStatusList t = new DeviceOperationStatusList();
                // t now refers to the list entry itself, so the changes below update
                // Setting._jobStatus.
                t = Setting._jobStatus.deviceOperationStatusList[i];
                t.overallStatus = Constant.status_succeed;
                t.lastUpdatedTime = DateTime.UtcNow.ToString("o");
                Setting._exportCSV.WriteToCSV(t);

                t = null;
            }
            if (!AutoDeployment) {
                Setting._jobStatus.allJobsCompleted = Constant.status_succeed;
            }
            Setting._logger.LogEvent("None Job Finish");
        }

        /// <summary>
        /// Writes one CSV row per device with a fresh UTC timestamp, then deletes the folder. With
        /// a null list, nothing is written and the folder stays in place. The poller calls this
        /// while holding JobLock, so the rows reflect the statuses it has just settled.
        /// </summary>
        public static async void DeleteDownLoadFolder(string folderName)
        {

            if (Setting._jobStatus.deviceOperationStatusList is not null)
            {
                int count = Setting._jobStatus.deviceOperationStatusList.Count;
                for (int i = 0; i < count; ++i)
                {
                    DeviceOperationStatusList t = new DeviceOperationStatusList();
                    t = Setting._jobStatus.deviceOperationStatusList[i];
                    t.lastUpdatedTime = DateTime.UtcNow.ToString("o");
                    Setting._exportCSV.WriteToCSV(t);

                    t = null;
                }
                new FileController().DeleteDirectory(folderName, true);
                Setting._logger.LogEvent("DeleteDownLoadFolder Finish");
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

        }

        /// <summary>
        /// Recomputes the status and returns the shared status object itself, not a copy.
        /// allJobsCompleted is reset to succeed before the per-device pass, so SetAllJobsStatus
        /// starts from a known value. A canceling status first clears isScanning, which stops
        /// SetAllJobsStatus from forcing running unless a device is still running. With a null
        /// list, the object is returned untouched.
        /// </summary>
        public static JobStatus GetJobStatus()
        {


            if (Setting._jobStatus.deviceOperationStatusList is not null)
            {
                if (Setting._jobStatus.allJobsCompleted.Equals(Constant.status_canceling)) {
                    Setting._jobStatus.isScanning = false;
                }
                Setting._jobStatus.allJobsCompleted = Constant.status_succeed;
                bool failed = false;
                for (int i = 0; i < Setting._jobStatus.deviceOperationStatusList.Count; i++)
                {
                    var s = Setting._jobStatus.deviceOperationStatusList[i];
                    GetStatus(ref Setting._jobStatus, ref s, ref failed);
                }
                SetAllJobsStatus();
                return Setting._jobStatus;
            }
            else
            {
                return Setting._jobStatus;
            }

        }

        /// <summary>
        /// Precedence is scanning first, then any running device, then any failed device; otherwise
        /// the value already in allJobsCompleted stays. Example: devices [failed, running] with
        /// isScanning false give running, and [succeed, failed] give failed. [succeed, succeed]
        /// keep whatever the caller set, which is succeed when called from GetJobStatus. The list
        /// must be non-null.
        /// </summary>
        private static void SetAllJobsStatus()
        {
            bool failed = false;
            bool running = false;

            for (int i = 0; i < Setting._jobStatus.deviceOperationStatusList.Count; i++)
            {
                if (Setting._jobStatus.deviceOperationStatusList[i].overallStatus.Equals(Constant.status_failed))
                {
                    Setting._jobStatus.allJobsCompleted = Constant.status_failed;
                    failed = true;
                }
                if (Setting._jobStatus.deviceOperationStatusList[i].overallStatus.Equals(Constant.status_running))
                {
                    Setting._jobStatus.allJobsCompleted = Constant.status_running;
                    running = true;
                }
            }
            if (!Setting._jobStatus.isScanning) {
                if (failed) {
                    Setting._jobStatus.allJobsCompleted = Constant.status_failed;
                }
            }
            if (running) {

                Setting._jobStatus.allJobsCompleted = Constant.status_running;
            }

            if (Setting._jobStatus.isScanning) {
                Setting._jobStatus.allJobsCompleted = Constant.status_running;
            }
        }

        /// <summary>
        /// Derives one device's overallStatus from its twelve sub-statuses. A non-terminal overall
        /// status is first reset to succeed. Any failed sub-status then makes it failed and sets
        /// failed, which is never cleared here, so the flag accumulates across devices. Any running
        /// or pending sub-status finally makes it running, overriding failed, and every other
        /// sub-status value counts as done. Example: configuration failed and backup pending give
        /// running with failed true. An overall status that is already failed stays failed when no
        /// sub-status is failed, running or pending, but failed is not raised.
        /// </summary>
        public static void GetStatus(ref JobStatus newJobStatus, ref DeviceOperationStatusList deviceOperationStatus, ref bool failed)
        {
            if (!(deviceOperationStatus.overallStatus.Equals(Constant.status_failed) || deviceOperationStatus.overallStatus.Equals(Constant.status_succeed)))
                deviceOperationStatus.overallStatus = Constant.status_succeed;

            if (deviceOperationStatus.tpeInstallationStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }
            if (deviceOperationStatus.softwareUpgradeStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.registrationStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.configurationStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.scriptStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.securityStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.protocolStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.ethernetStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.backupStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.resetStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.snapshotStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.computerInterfaceStatus.Equals(Constant.status_failed))
            {
                deviceOperationStatus.overallStatus = Constant.status_failed;
                failed = true;
            }

            if (deviceOperationStatus.securityStatus.Equals(Constant.status_running) || deviceOperationStatus.securityStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.protocolStatus.Equals(Constant.status_running) ||deviceOperationStatus.protocolStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.tpeInstallationStatus.Equals(Constant.status_running) || deviceOperationStatus.tpeInstallationStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.configurationStatus.Equals(Constant.status_running) ||deviceOperationStatus.configurationStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }


            if (deviceOperationStatus.registrationStatus.Equals(Constant.status_running) ||deviceOperationStatus.registrationStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.softwareUpgradeStatus.Equals(Constant.status_running) ||deviceOperationStatus.softwareUpgradeStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.scriptStatus.Equals(Constant.status_running) ||deviceOperationStatus.scriptStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.ethernetStatus.Equals(Constant.status_running) ||deviceOperationStatus.ethernetStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.backupStatus.Equals(Constant.status_running) ||deviceOperationStatus.backupStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.resetStatus.Equals(Constant.status_running) ||deviceOperationStatus.resetStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.snapshotStatus.Equals(Constant.status_running)|| deviceOperationStatus.snapshotStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }

            if (deviceOperationStatus.computerInterfaceStatus.Equals(Constant.status_running)|| deviceOperationStatus.computerInterfaceStatus.Equals(Constant.status_pending))
            {
                deviceOperationStatus.overallStatus = Constant.status_running;
            }
        }

        /// <summary>
        /// Ends a device early: each sub-status still pending or running becomes skipped, finished
        /// ones are kept, and overallStatus is forced to failed. Example: configuration running,
        /// backup pending and registration succeed become skipped, skipped and succeed, and the
        /// device is marked failed. With nothing left pending or running, later GetStatus passes
        /// keep the device failed.
        /// </summary>
        public static void SetJobsSkipped(ref DeviceOperationStatusList deviceOperationStatus)
        {
            if (deviceOperationStatus.tpeInstallationStatus.Equals(Constant.status_pending) || deviceOperationStatus.tpeInstallationStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.tpeInstallationStatus = Constant.status_skipped;
            }
            if (deviceOperationStatus.softwareUpgradeStatus.Equals(Constant.status_pending) || deviceOperationStatus.softwareUpgradeStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.softwareUpgradeStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.configurationStatus.Equals(Constant.status_pending) || deviceOperationStatus.configurationStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.configurationStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.registrationStatus.Equals(Constant.status_pending) || deviceOperationStatus.registrationStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.registrationStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.scriptStatus.Equals(Constant.status_pending) || deviceOperationStatus.scriptStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.scriptStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.securityStatus.Equals(Constant.status_pending) || deviceOperationStatus.securityStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.securityStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.protocolStatus.Equals(Constant.status_pending) || deviceOperationStatus.protocolStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.protocolStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.ethernetStatus.Equals(Constant.status_pending) || deviceOperationStatus.ethernetStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.ethernetStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.backupStatus.Equals(Constant.status_pending) || deviceOperationStatus.backupStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.backupStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.resetStatus.Equals(Constant.status_pending) || deviceOperationStatus.resetStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.resetStatus = Constant.status_skipped;
            }

            if (deviceOperationStatus.snapshotStatus.Equals(Constant.status_pending) || deviceOperationStatus.snapshotStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.snapshotStatus = Constant.status_skipped;
            }


            if (deviceOperationStatus.computerInterfaceStatus.Equals(Constant.status_pending) || deviceOperationStatus.computerInterfaceStatus.Equals(Constant.status_running))
            {
                deviceOperationStatus.computerInterfaceStatus = Constant.status_skipped;
            }

            deviceOperationStatus.overallStatus = Constant.status_failed;
        }

        /// <summary>
        /// Reports whether one operation status is finished. It returns false only for pending or
        /// running, and true for null and every other value, such as succeed, failed or skipped.
        /// </summary>
        public static bool GetStatus(string Operation)
        {
            if (Operation is not null)
            {
                if (Operation.Equals(Constant.status_pending) || Operation.Equals(Constant.status_running))
                {
                    return false;
                }
                else
                    return true;
            }
            else {
                return true;
            }
        }
        /// <summary>
        /// Under JobLock, looks up the platform device whose IP matches this device's IP. The loop
        /// has no break, so the last match wins; with no match, the freshly constructed
        /// PlatformAccount is used. That account becomes a DeviceLogin with acceptEULA true, unless
        /// tpeInstallationStatus is anything other than status_none, in which case
        /// Setting._defaultLogin replaces it. deviceApi is built from the chosen login and the
        /// device IP. deviceIndex must be in range and the platform list loaded, since neither is
        /// checked.
        /// </summary>
        public static void SetDeviceApiAccount(int deviceIndex, out Login newlogin, out DeviceApi deviceApi, JobStatus jobStatus)
        {
            PlatformAccount tmp = new PlatformAccount();
            lock (Setting.JobLock) {
                for (int j = 0; j < Setting._tpeAndPlatformList.data.platformDevices.Count; j++) {
                    if (jobStatus.deviceOperationStatusList[deviceIndex].ipAddress.Equals(Setting._tpeAndPlatformList.data.platformDevices[j].ipAddress)) {
                        tmp = Setting._tpeAndPlatformList.data.platformDevices[j].platformAccount;
                    }
                }
            }

            newlogin = new DeviceLogin
            {
                acceptEULA = true,
                name = tmp.name,
                password = tmp.password,
            };
            if (!jobStatus.deviceOperationStatusList[deviceIndex].tpeInstallationStatus.Equals(Constant.status_none))
            {
                newlogin = Setting._defaultLogin;
            }
            deviceApi = new DeviceApi(newlogin, jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
        }

        /// <summary>
        /// Uses the same IP lookup as SetDeviceApiAccount but returns the whole matching platform
        /// device entry. The last match wins, and with no match a new DeviceInfo is returned, so
        /// the result is never null.
        /// </summary>
        public static DeviceInfo GetMilAccount(int deviceIndex, JobStatus jobStatus) {
            DeviceInfo tmp = new DeviceInfo();
            lock (Setting.JobLock) {
                for (int i = 0; i < Setting._tpeAndPlatformList.data.platformDevices.Count; i++) {
                    if (jobStatus.deviceOperationStatusList[deviceIndex].ipAddress.Equals(Setting._tpeAndPlatformList.data.platformDevices[i].ipAddress)) {
                        tmp = Setting._tpeAndPlatformList.data.platformDevices[i];
                    }
                }
            }
            return tmp;
        }

        /// <summary>
        /// Logs the failure and tags one device's message with the UNKNOW_ERROR key and a text
        /// naming actionLabel. A null jobStatus is only logged, without ex. A null list or an
        /// out-of-range deviceIndex leaves every device untouched. ex and the device's message
        /// object must be non-null. This is an instance method, so callers need a JobUCO.
        /// </summary>
        public void HandleUnknownError(string actionLabel, Exception ex, int deviceIndex, JobStatus jobStatus) {
            if (jobStatus is null) {
                Setting._logger.LogEvent($"{actionLabel} jobStatus is null");
                return;
            }
            Setting._logger.LogEvent($"{actionLabel} {ex.Message}");
            lock (Setting.JobLock) {
                if (jobStatus.deviceOperationStatusList is not null) {
                    if (deviceIndex >= 0 && deviceIndex < jobStatus.deviceOperationStatusList.Count) {
                        jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = $"{actionLabel} : Unknown Error";
                    } else {
                        Setting._logger.LogEvent($"{actionLabel} Invalid deviceIndex: {deviceIndex}, List count: {jobStatus.deviceOperationStatusList.Count}");
                    }
                }
            }
        }

        /// <summary>
        /// Signature for progress and completion reports. status is the literal complete at the end
        /// of a manual run, or status_running during polling.
        /// </summary>
        public delegate bool SubJobCallBackIdxk(string status, JobStatus jobStatus);
    }

    /// <summary>
    /// Error payload with message text, exception text and an int code, which ErrorData wraps under
    /// error.
    /// </summary>
    public class Error
    {
        public string message { get; set; }
        public string exception { get; set; }
        public int code { get; set; }
    }

    public class ErrorData
    {
        public Error error { get; set; }
    }

    /// <summary>
    /// Three task status strings for one device, identified by macAddress rather than the IP
    /// address used elsewhere in this file.
    /// </summary>
    public class SingleTaskStatus
    {
        public string macAddress { set; get; }
        public string registrationStatus { set; get; }
        public string softwareUpgradeStatus { set; get; }
        public string configurationStatus { set; get; }
    }
}
