/*
 * Runs a reboot job across the devices of a job status. The constructor marks the job as a reboot,
 * picks the reboot behavior from the job's runtime type and selects which status entries take
 * part, setting them to pending. ExecuteRebootTask then polls once a second: CheckPreTaskStatus
 * flags pending devices whose interface status passes, and ExecuteTaskBackgroundWorker starts one
 * BackgroundWorker per flagged device. Each worker moves its entry through running to succeed or
 * failed, writing CSV rows and firing the job callback. Status fields are read and written under
 * Setting.JobLock because the worker threads share them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selmeria.Device.Job;
using Selmeria.Device.Reboot;

namespace Selmeria.Device.Reboot
{
    public class RebootUCO
    {
        #region Property
        public JobStatus jobStatus { get; set; }
        public RebootOfJobs rebootOfJobs { get; set; }
        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }

        /// <summary>
        /// Holds indices into jobStatus.deviceOperationStatusList, not device numbers; positions in
        /// this list line up with the createJob flags.
        /// </summary>
        public List<int> deviceIndexList { get; set; }

        public int finish { get; set; }
        #endregion

        /// <summary>
        /// Set by DecideRebootJob only for RebootOfJobs jobs, and must be set before
        /// ExecuteRebootTask is called.
        /// </summary>
        public ISettingRebootBehavior iSettingRebootBehavior { get; set; }

        #region Reboot
        /// <summary>
        /// Leaves every property unset; the job-taking constructor is the one that prepares a run.
        /// </summary>
        public RebootUCO()
        { }
        /// <summary>
        /// Prepare the reboot job.
        /// </summary>
        /// <param name="jobStatus">Job status.</param>
        /// <param name="rebootOfJobs">Reboot job.</param>
        public RebootUCO(JobStatus jobStatus, AbstractJobs rebootOfJobs)
        {
            // provisioningAction is set on the passed job status object itself;
            // InitDeviceIndexList runs last and is the only step that changes device entries.
            this.jobStatus = jobStatus;
            jobStatus.provisioningAction = "reboot";
            DecideRebootJob(rebootOfJobs);
            this.finish = 0;
            this.deviceCount = jobStatus.deviceOperationStatusList.Count;
            this.jobDeviceCount = rebootOfJobs.deviceIpList.Count;
            InitDeviceIndexList(jobStatus, rebootOfJobs);
        }

        private void DecideRebootJob(AbstractJobs rebootOfJobs)
        {
            // Matches on the exact runtime type name, so a subclass of RebootOfJobs is not
            // matched.
            if (rebootOfJobs.GetType().Name.Equals(nameof(RebootOfJobs)))
            {
                this.iSettingRebootBehavior = new RebootDeviceUCO
                {
                    rebootOfJobs = (RebootOfJobs)rebootOfJobs
                };
            }
        }

        private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs rebootOfJobs)
        {

            // Held for the whole selection and marking because deviceOperationStatusList is shared
            // state.
            lock (Setting.JobLock)
            {
                this.deviceIndexList = new List<int>();
                // Keeps indices of entries not already failed whose ipAddress is in the job's
                // deviceIpList. Example: entries A (failed), B, C with deviceIpList {A, C} gives
                // [2].
                this.deviceIndexList = jobStatus.deviceOperationStatusList
                    .Select((deviceOperationStatus, index) => (deviceOperationStatus, index))
                    .Where(p => p.deviceOperationStatus.overallStatus != "failed")
                    .Where(p => rebootOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                    .Select(x => x.index)
                    .ToList();

                // Each chosen entry becomes pending, the only resetStatus CheckPreTaskStatus lets
                // start; timestamps use the round-trip "o" UTC format.
                this.deviceIndexList.ForEach(index =>
                {
                    jobStatus.deviceOperationStatusList[index].resetStatus = "pending";
                    jobStatus.deviceOperationStatusList[index].message.value = "Processing Device Reboot";
                    jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
                });
            }
        }

        /// <summary>
        /// Run the preset task.
        /// </summary>
        public void ExecuteRebootTask()
        {

            // Calls PrepareTask once, then repeats passes one second apart until a pass finds no
            // pending device left unstarted; it returns without waiting for started workers, whose
            // progress shows in the status entries and callback.
            this.iSettingRebootBehavior.PrepareTask(this.deviceIndexList, this.jobStatus);
            List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();
            while (true)
            {
                bool allFinish = true;
                // Flags are recomputed every pass so a device that was not ready earlier can be
                // started later.
                List<bool> createJob = CheckPreTaskStatus();
                // Example: deviceIndexList [0, 2], both pending and ready, starts two workers and
                // allFinish stays true, so the loop ends after one pass; if entry 2 is not ready,
                // only 0 starts, allFinish turns false and another pass follows a second later.
                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);
                if (allFinish == true)
                {
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                }

            }


        }

        /// <summary>
        /// Starts a worker for each flagged entry still in a startable state and returns false if
        /// any entry is pending but unflagged; entries started in this pass do not clear allFinish.
        /// </summary>
        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
        {
            
            for (int deviceIndex = 0;deviceIndex < this.deviceIndexList.Count;deviceIndex++)
            {
                string status;
                lock(Setting.JobLock)
                {
                    // Status is read under the lock and the lock is released before acting; the
                    // worker itself switches the entry to running.
                    status = this.jobStatus.deviceOperationStatusList[this.deviceIndexList[deviceIndex]].resetStatus;
                }
                if (createJob[deviceIndex]==true)
                {
                    // A flagged entry was pending when flagged; this check on the fresh read keeps
                    // a worker from starting if the status changed in between.
                    if (status != "skipped" && status != "none" && status != "running" && status != "succeed" && status != "failed")
                    {
   BackgroundWorker backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += Reboot_DoWork;
                        // The worker receives the real status-list index, which Reboot_DoWork and
                        // its helpers index by.
                        backgroundWorker.RunWorkerAsync(this.deviceIndexList[deviceIndex]); ;
                        backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorkers.Add(backgroundWorker);
                    }
                }
                            else if(status== "pending")
            {
                // Only an unflagged pending entry keeps the loop alive, for example one whose
                // interface status check has not passed yet.
                allFinish = false;
            }

            }
            return allFinish;
        }

        /// <summary>
        /// Check which pending devices are ready to start.
        /// </summary>
        private List<bool> CheckPreTaskStatus()
        {
            // Returns one flag per deviceIndexList position, true only for entries whose
            // resetStatus is pending and whose computerInterfaceStatus passes JobUCO.GetStatus.
            List<bool> createJob = new List<bool>();
            for (int deviceIndex = 0; deviceIndex < this.deviceIndexList.Count; deviceIndex++)
            {
                createJob.Add(false);
                lock (Setting.JobLock)
                {
                    // Entries that are running, succeed, failed or in any other non-pending state
                    // are never flagged, so they are not restarted.
                    if (!this.jobStatus.deviceOperationStatusList[this.deviceIndexList[deviceIndex]].resetStatus.Equals("pending"))
                    {
                        createJob[deviceIndex] = false;
                        continue;
                    }
                    DeviceOperationStatusList deviceOperationStatus = this.jobStatus.deviceOperationStatusList[this.deviceIndexList[deviceIndex]];
                    bool checkSucceed = true;
                    if (!JobUCO.GetStatus(deviceOperationStatus.computerInterfaceStatus))
                    {
                        checkSucceed = false;
                    }

                    if (checkSucceed)
                    {
                        createJob[deviceIndex] = true;
                    }
                }
            }
            return createJob;
        }


        /// <summary>
        /// Execute time cost job.
        /// </summary>
        private void Reboot_DoWork(object sender, DoWorkEventArgs e)
        {
            // deviceIndex is already an index into deviceOperationStatusList, not a position in
            // deviceIndexList.
            int deviceIndex = (int)e.Argument;
            // -1 remains when an exception escapes before ExecuteConfigTask returns, so
            // CheckErrorStatus takes the failed path without locking the device.
            int statusCode = -1;
            try
            {
                PrepareJobStatus(deviceIndex);
                Utility.DeviceInfo deviceInfo = JobUCO.GetMilAccount(deviceIndex, this.jobStatus);
                statusCode = this.iSettingRebootBehavior.ExecuteConfigTask(jobStatus, deviceIndex, deviceInfo);
            }
            catch (Exception ex)
            {
                Setting._logger.LogEvent("[Error]:Device reboot of index " + deviceIndex + " threw " + ex.Message);
            }
            // These run after the try, so a started worker records an outcome and a final CSV row
            // even when the work inside the try throws.
            CheckErrorStatus(deviceIndex, statusCode);
            FinishTask(deviceIndex);

        }


        /// <summary>
        /// Prepare job status.
        /// </summary>
        /// <param name="deviceIndex"></param>
        private void PrepareJobStatus(int deviceIndex)
        {
            Setting._logger.LogEvent("[Info]:Prepare to device reboot of" + this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            // Marks the entry running so later polling passes neither restart it nor wait on it,
            // and writes a CSV row for the new state.
            lock (Setting.JobLock)
            {
                this.jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
                this.jobStatus.deviceOperationStatusList[deviceIndex].resetStatus = "running";
                this.jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");

                Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            }

            // Fired after the lock is released and given a Clone(true) of Setting._jobStatus
            // rather than this.jobStatus.
            if (JobUCO._subJobCallBackIdx != null)
            {
                JobStatus currentStatus = Setting._jobStatus.Clone(true);
                JobUCO._subJobCallBackIdx?.Invoke("running", currentStatus);
            }
        }


        /// <summary>
        /// Check task whether failed.
        /// </summary>
        /// <param name="deviceIndex"></param>
        /// <param name="statusCode"></param>
        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
        {
            // Example: code 200 adds one completedStep and sets succeed; 401 or 0 sets failed and
            // also locks the device with the DEVICE_DISCONNECT key and an unlock prompt; 400 or -1
            // sets failed only.
            DeviceOperationStatusList currentDeviceStatus = new DeviceOperationStatusList();
            lock (Setting.JobLock)
            {
                if (statusCode == 200)
                {
                    this.jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                    this.jobStatus.deviceOperationStatusList[deviceIndex].resetStatus = "succeed";
                    this.jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Device Reboot succeed";
                    this.jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
                }
                else
                {
                    // 0 is grouped with 401 as a lost session, and the unlock prompt overwrites
                    // any messageDetails ExecuteConfigTask stored.
                    if (statusCode == 0 || statusCode == 401)
                    {
                        this.jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
                        this.jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                        this.jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
                    }
                    this.jobStatus.deviceOperationStatusList[deviceIndex].resetStatus = "failed";
                    this.jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Device Reboot failed";
                    this.jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
                    // The log line reads messageDetails after the unlock prompt may have replaced
                    // the device's own error text.
                    Setting._logger.LogEvent(this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " failed " + jobStatus.deviceOperationStatusList[deviceIndex].messageDetails);

                }

                currentDeviceStatus = this.jobStatus.deviceOperationStatusList[deviceIndex];
                // A failed entry is passed to JobUCO.SetJobsSkipped by ref while the lock is still
                // held.
                if (this.jobStatus.deviceOperationStatusList[deviceIndex].resetStatus.Equals("failed"))
                {
                    JobUCO.SetJobsSkipped(ref currentDeviceStatus);
                }

            }

            if (JobUCO._subJobCallBackIdx != null)
            {
                JobStatus currentStatus = Setting._jobStatus.Clone(true);
                JobUCO._subJobCallBackIdx?.Invoke("running", currentStatus);
            }

            return currentDeviceStatus;
        }

        /// <summary>
        /// Finish task.
        /// </summary>
        /// <param name="deviceIndex"></param>
        private void FinishTask(int deviceIndex)
        {
            // Writes the final timestamp, CSV row and log line under JobLock, after
            // CheckErrorStatus has set the final resetStatus that the log reports.
            lock (Setting.JobLock)
            {
                this.jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");

                Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
                Setting._logger.LogEvent("[Info]:Reboot of " + this.jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + this.jobStatus.deviceOperationStatusList[deviceIndex].resetStatus + "\n");
            }
        }

        #endregion

    }
}
