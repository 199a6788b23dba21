/*
 * Runs one backup-type job across the devices named in it. The constructor picks an
 * IBackupBehavior from the job's runtime type name and stores the task label used in every status
 * message. It then marks each selected entry pending. BackupTask calls PrepareTask once, then
 * starts a BackgroundWorker per pending entry; each worker marks its entry running, runs
 * ExecuteConfigTask and maps the returned status to succeed or failed. All workers share jobStatus
 * and write only to their own entry by index.
 */
using Selmeria.Utility;
using System;
using System.Threading;
using Selmeria.Device.Job;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Backup
{
    public class BackupUCO
    {
        public JobStatus jobStatus { get; set; }
        public IBackupBehavior iBackupBehavior { get; set; }

        public string task { get; set; }
        public int finish { get; set; }
        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }
        /// <summary>
        /// Positions in jobStatus.deviceOperationStatusList, not device ids; the createJob lists
        /// built later run parallel to it.
        /// </summary>
        public List<int> deviceIndexList { get; set; }

        /// <summary>
        /// DecideBackupJob must run before InitDeviceIndexList, whose pending message includes
        /// task.
        /// </summary>
        public BackupUCO(JobStatus jobStatus, AbstractJobs backupOfJobs, string folderName)
        {
            jobStatus.provisioningAction = "backup";
            DecideBackupJob(backupOfJobs, folderName);

            this.jobStatus = jobStatus;
            finish = 0;
            deviceCount = jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = backupOfJobs.deviceIpList.Count;
            InitDeviceIndexList(jobStatus, backupOfJobs);
        }
        void DecideBackupJob(AbstractJobs backupOfJobs, string folderName)
        {
            // Matches the simple type name only. CreateBackupFileOfJobs and any unmatched name set
            // neither behavior nor task, so both stay null and pending messages read "Processing "
            // with nothing after.
            Type jobType = backupOfJobs.GetType();
            if (jobType.Name.Equals("BackupFromFileOfJobs"))
            {
                BackupFromFileUCO backupFromFile = new BackupFromFileUCO();
                backupFromFile.backupFromFileOfJobs = (BackupFromFileOfJobs)backupOfJobs;
                backupFromFile.folderName = folderName;
                this.iBackupBehavior = backupFromFile;
                this.task = "Device Update";
            }
            else if (jobType.Name.Equals("CreateBackupFileOfJobs"))
            {
            }
            else if (jobType.Name.Equals("CreateBackupFileOfJobsMEM"))
            {
                CreateBackupFileUCO createBackupFile = new CreateBackupFileUCO();
                createBackupFile.createBackupFileOfJobsMEM = (CreateBackupFileOfJobsMEM)backupOfJobs;
                this.iBackupBehavior = createBackupFile;
                this.task = "Device Backup";
            }
            else if (jobType.Name.Equals("RestoreBackupFileOfJobsMEM"))
            {
                RestoreBackupFileUCO restoreBackupFile = new RestoreBackupFileUCO();
                restoreBackupFile.restoreBackupFileOfJobsMEM = (RestoreBackupFileOfJobsMEM)backupOfJobs;
                this.iBackupBehavior = restoreBackupFile;
                this.task = "Device Update";
            }
            else if (jobType.Name.Equals("DeleteBackupFileOfJobsMEM"))
            {
                DeleteBackupFileUCO restoreBackupFile = new DeleteBackupFileUCO();
                restoreBackupFile.deleteBackupFileOfJobsMEM = (DeleteBackupFileOfJobsMEM)backupOfJobs;
                this.iBackupBehavior = restoreBackupFile;
                this.task = "Delete Backup";
            }
        }

        void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs backupOfJobs)
        {
            //find index
            this.deviceIndexList = new List<int>();
            // Keeps the positions of entries not already failed whose IP is in the job. Example:
            // entries A, B (failed), C with job IPs A and B give [0].
            this.deviceIndexList =
                    jobStatus.deviceOperationStatusList.Select((deviceOperationStatus, index)
                        => new { deviceOperationStatus, index })
                        .Where(p => p.deviceOperationStatus.overallStatus != "failed" &&
                                backupOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                        .Select(x => x.index)
                        .ToList();
            //init
            deviceIndexList.ForEach(index =>
            {
                jobStatus.deviceOperationStatusList[index].backupStatus = "pending";
                jobStatus.deviceOperationStatusList[index].message.value = "Processing " + task;
                // Round-trip ISO 8601 UTC stamp, the same format used at each later update.
                jobStatus.deviceOperationStatusList[index].lastUpdatedTime = System.DateTime.UtcNow.ToString("o");
            });

        }

        public void BackupTask()
        {
            // Runs once, before any worker starts, so every device uses the same prepared state,
            // such as the restore file path.
            iBackupBehavior.PrepareTask(this.deviceIndexList,jobStatus);

            List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();
            // Ends after the first pass that leaves no entry both pending and unstarted. A pass
            // starts a worker for every pending entry, so this normally happens on the first pass,
            // and BackupTask returns without waiting for the workers to finish.
            while (true)
            {
                // Check if can start the upgrade task
                List<bool> createJob = CheckPreTaskStatus();
                bool allFinish = true;

                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);
                if (allFinish)
                {
                    break;
                }

                Thread.Sleep(5000);
            }

        }

        /// <summary>
        /// Builds a list parallel to deviceIndexList, true only where backupStatus is exactly
        /// "pending".
        /// </summary>
        List<bool> CheckPreTaskStatus()
        {
            List<bool> createJob = new List<bool>();
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                createJob.Add(false);
                if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].backupStatus.Equals("pending"))
                {
                    createJob[i] = false;
                    continue;
                }
                else
                {
                    createJob[i] = true;
                }
            }
            return createJob;
        }
        /// <summary>
        /// Starts a worker for each entry flagged in createJob; the extra status checks only
        /// exclude values a pending entry cannot have at that point. allFinish turns false only for
        /// an entry not started here that is still pending.
        /// </summary>
        bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
        {
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                if (createJob[i] &&
                    (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].backupStatus.Equals("skipped") &&
                    !jobStatus.deviceOperationStatusList[deviceIndexList[i]].backupStatus.Equals("none") &&
                    !jobStatus.deviceOperationStatusList[deviceIndexList[i]].backupStatus.Equals("running") &&
                    !jobStatus.deviceOperationStatusList[deviceIndexList[i]].backupStatus.Equals("succeed") &&
                    !jobStatus.deviceOperationStatusList[deviceIndexList[i]].backupStatus.Equals("failed")))
                {
                    BackgroundWorker backgroundWorker = new BackgroundWorker();
                    backgroundWorker.DoWork +=
                            new DoWorkEventHandler(BackupWork);
                    // The argument is the entry's position, which BackupWork unboxes as an int.
                    backgroundWorker.RunWorkerAsync(deviceIndexList[i]);
                    backgroundWorker.WorkerReportsProgress = true;
                    backgroundWorkers.Add(backgroundWorker);
                    // Starts are spaced one second apart, so with ten devices the pass itself
                    // takes about ten seconds.
                    Thread.Sleep(1000);
                }
                else if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].backupStatus.Equals("pending"))
                {
                    allFinish = false;
                }
            }
            return allFinish;
        }

        /// <summary>
        /// Runs on a worker thread. Any exception marks the entry failed and passes it to
        /// JobUCO.SetJobsSkipped, the same as a failed status; FinishTask then runs after both
        /// paths.
        /// </summary>
        void BackupWork(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            try
            {
                PrepareJobStatus(deviceIndex);

                // deviceInfo comes from JobUCO.GetMilAccount and is passed straight to the
                // behavior.
                DeviceInfo deviceInfo = JobUCO.GetMilAccount(deviceIndex, jobStatus);
                int statusCode = iBackupBehavior.ExecuteConfigTask(jobStatus, deviceIndex, deviceInfo);

                CheckErrorStatus(deviceIndex, statusCode);
            }
            catch (Exception ex)
            {
                Setting._logger.LogEvent("[Error]:Backup of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " threw: " + ex.Message);
                jobStatus.deviceOperationStatusList[deviceIndex].backupStatus = "failed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
                DeviceOperationStatusList jobStatusInfo = jobStatus.deviceOperationStatusList[deviceIndex];
                JobUCO.SetJobsSkipped(ref jobStatusInfo);
            }
            FinishTask(deviceIndex);
        }
        /// <summary>
        /// Marks the entry running, writes its CSV row and notifies the callback with the shared
        /// Setting._jobStatus, not this instance's jobStatus.
        /// </summary>
        void PrepareJobStatus(int deviceIndex)
        {
            Setting._logger.LogEvent("[Info]:Prepare to device Backup of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].backupStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = System.DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);

            if (JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }
        }

        /// <summary>
        /// Maps the status code: 200 succeeds and advances completedStep, and anything else fails.
        /// A 0 or 401 also locks the device with a DEVICE_DISCONNECT key, overwriting the
        /// messageDetails the behavior set. For example, five status-0 upload attempts in
        /// BackupFromFileUCO return 0 and end here as locked.
        /// </summary>
        DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
        {
            if (statusCode.Equals(200))
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep += 1;
                jobStatus.deviceOperationStatusList[deviceIndex].backupStatus = "succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = task +" succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
            }
            else
            {
                if (statusCode.Equals(0) || statusCode.Equals(401))
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
                }

                jobStatus.deviceOperationStatusList[deviceIndex].backupStatus = "failed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
            }
            DeviceOperationStatusList jobStatusInfo = jobStatus.deviceOperationStatusList[deviceIndex];
            if (jobStatus.deviceOperationStatusList[deviceIndex].backupStatus.Equals("failed"))
            {
                JobUCO.SetJobsSkipped(ref jobStatusInfo);
            }
            if (JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }
            return jobStatusInfo;
        }

        /// <summary>
        /// Runs after every worker path; stamps the time, writes the final CSV row and logs the
        /// resulting backupStatus.
        /// </summary>
        void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = System.DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Setting._logger.LogEvent("[Info]:Backup of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].backupStatus + "\n");

        }
    }
}
