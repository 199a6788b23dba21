/*
 * Runs a reset job over the devices in a job status list, with one background worker per device.
 * The constructor marks the job as a reset, picks a behavior from the runtime type name of the
 * job, and queues each requested device that has not already failed by setting its resetStatus to
 * pending. ExecuteResetTask polls once a second and starts a worker for each pending entry. Each
 * worker moves its entry to running, calls the behavior's ExecuteConfigTask, maps the returned
 * code to succeed or failed, writes a CSV row and logs. The entries in jobStatus are the state
 * that the workers and the polling loop share.
 */
using Selmeria.Device.Job;
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Reset
{
    public class ResetUCO
    {
        public JobStatus jobStatus { get; set; }
        public ResetOfJobs resetOfJobs { get; set; }
        public Job.Ethernet ethernet { get; set; }

        /// <summary>
        /// Label used in status messages such as "Processing Device Reset" and "Device Reset
        /// failed".
        /// </summary>
        public string task { get; set; }

        /// <summary>
        /// deviceCount is the size of the whole status list; jobDeviceCount is the number of IPs
        /// the job names.
        /// </summary>
        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }

        /// <summary>
        /// Positions in jobStatus.deviceOperationStatusList, not device identifiers.
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        public int finish { get; set; }

        public ISettingResetBehavior iSettingResetBehavior { get; set; }

        public ResetUCO()
        {
        }

        /// <summary>
        /// DecideResetJob has to run before InitDeviceIndexList, because the queued message is
        /// built from task.
        /// </summary>
        public ResetUCO(JobStatus jobStatus, AbstractJobs resetOfJobs)
        {
            this.jobStatus = jobStatus;

            jobStatus.provisioningAction = "reset";

            DecideResetJob(resetOfJobs);

            finish = 0;
            deviceCount = jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = resetOfJobs.deviceIpList.Count;

            InitDeviceIndexList(jobStatus, resetOfJobs);
        }
        /// <summary>
        /// Matches on the simple type name: ResetDefaultOfJobs gets the connection-manager reset
        /// and SystemResetOfJobs the factory reset. For any other type neither the behavior nor
        /// task is set.
        /// </summary>
        private void DecideResetJob(AbstractJobs resetOfJobs)
        {
            Type t = resetOfJobs.GetType();
            if (t.Name.Equals("ResetDefaultOfJobs"))
            {
                iSettingResetBehavior = new ResetMCMUCO
                {
                    resetDefaultOfJobs = (ResetDefaultOfJobs)resetOfJobs
                };
                task = "Device Reset";
            }
            else if (t.Name.Equals("SystemResetOfJobs"))
            {
                iSettingResetBehavior = new ResetFactoryDefaultUCO
                {
                    systemResetOfJobs = (SystemResetOfJobs)resetOfJobs
                };
                this.task = "Device Reset";
            }
        }

        private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs resetOfJobs)
        {
            deviceIndexList = new List<int>();
            // Keeps the indexes of entries that have not already failed and whose ipAddress is in
            // the job's list. Example: entries A (running), B (failed) and C with deviceIpList {A,
            // B} give [0].
            deviceIndexList = jobStatus.deviceOperationStatusList
                .Select((deviceOperationStatus, index) => new { deviceOperationStatus, index })
                .Where(p => p.deviceOperationStatus.overallStatus != "failed" && resetOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                .Select(x => x.index).ToList();

            // Queues each selected entry as pending; only pending entries are ever handed to a
            // worker.
            deviceIndexList.ForEach(index =>
            {
                jobStatus.deviceOperationStatusList[index].resetStatus = "pending";
                jobStatus.deviceOperationStatusList[index].message.value = "Processing " + task;
                jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }

        public void ExecuteResetTask()
        {
            iSettingResetBehavior.PrepareTask(deviceIndexList, jobStatus);
            List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();
            // Each pass rebuilds the pending flags and starts workers, and the loop ends on the
            // first pass that reports all finished.
            while (true)
            {
                List<bool> createJob = CheckPreTaskStatus();
                bool allFinish = true;
                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);
                if (allFinish) { break; }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A worker starts for an entry flagged in createJob whose status, read again, is none of
        /// skipped, none, running, succeed or failed. allFinish is cleared only for an entry that
        /// was not flagged but now reads as pending.
        /// </summary>
        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
        {
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                if (createJob[i])
                {
                    if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].resetStatus.Equals("skipped")
                    && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].resetStatus.Equals("none")
                    && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].resetStatus.Equals("running")
                    && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].resetStatus.Equals("succeed")
                    && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].resetStatus.Equals("failed"))
                    {
                        BackgroundWorker _backgroundWorker = new BackgroundWorker();
                        _backgroundWorker.DoWork += Reset_DoWork;
                        // The worker receives the status-list index rather than the position i,
                        // and its own code moves the entry to running.
                        _backgroundWorker.RunWorkerAsync(deviceIndexList[i]);
                        _backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorkers.Add(_backgroundWorker);
                    }
                }
                else if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].resetStatus.Equals("pending"))
                {
                    allFinish = false;
                }
            }
            return allFinish;
        }

        /// <summary>
        /// One flag per deviceIndexList position, true exactly when that entry's resetStatus is
        /// pending.
        /// </summary>
        private List<bool> CheckPreTaskStatus()
        {
            List<bool> createJob = new List<bool>();
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                createJob.Add(false);
                if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].resetStatus.Equals("pending"))
                {
                    createJob[i] = false;
                }
                else
                {
                    createJob[i] = true;
                }
            }
            return createJob;
        }

        /// <summary>
        /// Runs on a worker thread. statusCode starts at -1, so an exception before
        /// ExecuteConfigTask returns is recorded as a failure without the disconnect key, and the
        /// entry is still finished and logged.
        /// </summary>
        private void Reset_DoWork(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            int statusCode = -1;
            try
            {
                PrepareJobStatus(deviceIndex);

                var deviceInfo = JobUCO.GetMilAccount(deviceIndex, jobStatus);

                statusCode = iSettingResetBehavior.ExecuteConfigTask(jobStatus, deviceIndex, deviceInfo);
            }
            catch (Exception ex)
            {
                Setting._logger.LogEvent("[Error]:Device reset of index " + deviceIndex + " threw " + ex.Message);
            }

            CheckErrorStatus(deviceIndex, statusCode);

            FinishTask(deviceIndex);
        }

        /// <summary>
        /// Marking the entry running before the reset starts keeps the polling loop from treating
        /// it as pending; a CSV row is written and the sub-job callback is notified when one is
        /// registered.
        /// </summary>
        private void PrepareJobStatus(int deviceIndex)
        {
            Setting._logger.LogEvent("[Info]:Prepare to device reset of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].resetStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);

            if (JobUCO._subJobCallBackIdx != null)
            {
                // The callback receives the global Setting._jobStatus, not this instance's
                // jobStatus.
                JobUCO._subJobCallBackIdx("running", Setting._jobStatus);
            }
        }

        /// <summary>
        /// Only 200 counts as success and adds one to completedStep. Any other code marks the entry
        /// failed; for 0 the key becomes DEVICE_DISCONNECT, and the value ends as "Device Reset
        /// failed" because the later assignment replaces the timeout text.
        /// </summary>
        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
        {
            if (statusCode == 200)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep = jobStatus.deviceOperationStatusList[deviceIndex].completedStep + 1;
                jobStatus.deviceOperationStatusList[deviceIndex].resetStatus = "succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
            }
            else
            {
                if (statusCode == 0)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Reset] : Unknown Error - code: TIMEOUT";
                }
                jobStatus.deviceOperationStatusList[deviceIndex].resetStatus = "failed";

                jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
            }
            var deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
            // A failed reset is passed to JobUCO.SetJobsSkipped by reference.
            if (jobStatus.deviceOperationStatusList[deviceIndex].resetStatus.Equals("failed"))
            {
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);
            }
            if (JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx("running", Setting._jobStatus);
            }
            return deviceOperationStatus;
        }

        /// <summary>
        /// Stamps the time again, writes the final CSV row and logs the resulting resetStatus.
        /// </summary>
        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Setting._logger.LogEvent("[Info]:Reset of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].resetStatus + "\n");
        }
    }
}
