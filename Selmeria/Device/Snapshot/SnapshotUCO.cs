/*
 * Runs one create, delete or restore snapshot job across the devices in a shared job status. The
 * constructor picks the operation-specific behavior from the job's runtime type name, then picks
 * the eligible device indexes and marks them pending. ExecuteSnapshotTask calls the behavior's
 * PrepareTask once. It then polls every five seconds and starts a BackgroundWorker for each
 * pending device. Each worker marks its device running, calls ExecuteConfigTask, maps the returned
 * status code onto the device entry, writes a CSV row and logs the result. An exception inside a
 * worker is recorded as a failure by the completion handler.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Snapshot
{
    public class SnapshotUCO
    {
        /// <summary>
        /// The polling thread reads entries in its deviceOperationStatusList while every worker
        /// writes to them.
        /// </summary>
        public JobStatus jobStatus { get; set; }
        public SnapshotOfJobs snapshotOfJobs { get; set; }
        /// <summary>
        /// A label taken from the job type and used in messages such as "Processing Create
        /// Snapshot" or "Create Snapshot failed"; it stays null when no type name matched.
        /// </summary>
        public string task { get; set; }
        /// <summary>
        /// Counts all entries in the job status, including ones left out of this run.
        /// </summary>
        public int deviceCount { get; set; }
        /// <summary>
        /// Counts the IP addresses named by the job itself.
        /// </summary>
        public int jobDeviceCount { get; set;}
        /// <summary>
        /// Holds positions in jobStatus.deviceOperationStatusList, not positions in the job's IP
        /// list.
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        public int finish { get; set; }
        /// <summary>
        /// Only DecideBackupJob sets this, so it stays null when the job type matched none of the
        /// three names.
        /// </summary>
        public ISettingSnapshoBehavior iSettingSnapshoBehavior { get; set; }
        public SnapshotUCO() { }
        public SnapshotUCO(JobStatus jobStatus, AbstractJobs snapshotOfJobs)
        {
            this.jobStatus = jobStatus;
            this.jobStatus.provisioningAction = "snapshot";
            // This must run before InitDeviceIndexList, which reads task to build the pending
            // message.
            DecideBackupJob(snapshotOfJobs);
            finish = 0;
            deviceCount = this.jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = snapshotOfJobs.deviceIpList.Count;
            InitDeviceIndexList(this.jobStatus, snapshotOfJobs);
        }

        private void DecideBackupJob(AbstractJobs snapshotOfJobs)
        {
            var jobType = snapshotOfJobs.GetType();
            // Matching uses the simple runtime type name, so a type with any other name falls
            // through every branch.
            if (jobType.Name.Equals("CreateSnapshotOfJobsMEM"))
            {
                var createSnapshotUCO = new CreateSnapshotUCO();
                createSnapshotUCO.createSnapshotOfJobsMEM = (CreateSnapshotOfJobsMEM)snapshotOfJobs;
                iSettingSnapshoBehavior = createSnapshotUCO;
                task = "Create Snapshot";
            }
            else if (jobType.Name.Equals("DeleteSnapshotOfJobsMEM"))
            {
                var deleteSnapshotUCO = new DeleteSnapshotUCO();
                deleteSnapshotUCO.deleteSnapshotOfJobsMEM = (DeleteSnapshotOfJobsMEM)snapshotOfJobs;
                iSettingSnapshoBehavior = deleteSnapshotUCO;
                task = "Delete Snapshot";
            }
            else if (jobType.Name.Equals("RestoreSnapshotOfJobsMEM"))
            {
                var restoreSnapshotUCO = new RestoreSnapshotUCO();
                restoreSnapshotUCO.restoreSnapshotOfJobsMEM = (RestoreSnapshotOfJobsMEM)snapshotOfJobs;
                iSettingSnapshoBehavior = restoreSnapshotUCO;
                task = "Restore Snapshot";
            }
        }
        /// <summary>
        /// Picks the entries that are not already failed and whose IP appears in the job, then
        /// marks them pending. Example: for entries A (ok, in job), B (failed, in job) and C (ok,
        /// not in job), only index 0 remains.
        /// </summary>
        private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs ethernetOfJobs)
        {
            deviceIndexList = new List<int>();
            deviceIndexList = jobStatus.deviceOperationStatusList
                         .Select((deviceOperationStatus, index) => new { deviceOperationStatus, index })
                         .Where(p => p.deviceOperationStatus.overallStatus != "failed" && ethernetOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                         .Select(x => x.index)
                         .ToList();
            deviceIndexList.ForEach(index =>
            {
                // The polling loop in ExecuteSnapshotTask looks for the pending state when it
                // decides which devices to start.
                jobStatus.deviceOperationStatusList[index].snapshotStatus = "pending";
                jobStatus.deviceOperationStatusList[index].message.value = "Processing " + task;
                jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }

        public void ExecuteSnapshotTask()
        {
            // This is called once for the whole batch, before any worker starts.
            iSettingSnapshoBehavior.PrepareTask(deviceIndexList, jobStatus);
            var backgroundWorkers = new List<System.ComponentModel.BackgroundWorker>();

            // Each pass recomputes which devices are pending and starts workers for them. The loop
            // stops when a pass leaves allFinish true; otherwise it waits five seconds and runs
            // another pass.
            while (true)
            {
                var createJob = CheckPreTaskStatus();
                var allFinish = true;
                ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, ref allFinish);

                if (allFinish)
                {
                    break;
                }

                System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Starts one worker for each index flagged in createJob whose status is not skipped, none,
        /// running, succeed or failed. For an unflagged device whose status reads pending, it
        /// clears allFinish so polling goes on.
        /// </summary>
        private void ExecuteTaskBackgroundWorker(List<System.ComponentModel.BackgroundWorker> backgroundWorkers, List<bool> createJob, ref bool allFinish)
        {
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                if (createJob[i])
                {
                    if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].snapshotStatus.Equals("skipped") && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].snapshotStatus.Equals("none")
                    && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].snapshotStatus.Equals("running") && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].snapshotStatus.Equals("succeed")
                    && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].snapshotStatus.Equals("failed"))
                    {
                        var backgroundWorker = new System.ComponentModel.BackgroundWorker();
                        // The index is copied into a local so each completion handler captures its
                        // own device index rather than the shared loop counter.
                        var workerDeviceIndex = deviceIndexList[i];
                        backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(Snapshot_DoWork);
                        // An exception thrown in Snapshot_DoWork is not raised on this thread;
                        // BackgroundWorker passes it here as args.Error, where it is recorded as a
                        // device failure.
                        backgroundWorker.RunWorkerCompleted += (s, args) =>
                        {
                            if (args.Error != null)
                            {
                                Snapshot_WorkerFailed(workerDeviceIndex, args.Error);
                            }
                        };
                        // The device index reaches Snapshot_DoWork as e.Argument.
                        backgroundWorker.RunWorkerAsync(deviceIndexList[i]);
                        backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorkers.Add(backgroundWorker);
                        // Worker starts are spaced one second apart, so starting N devices adds
                        // about N seconds to this pass.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                else
                {
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].snapshotStatus.Equals("pending"))
                    {
                        allFinish = false;
                    }
                }
            }
        }
        /// <summary>
        /// Returns one flag per position in deviceIndexList, aligned index for index. A flag is
        /// true only when that device's snapshotStatus is exactly "pending".
        /// </summary>
        private List<bool> CheckPreTaskStatus()
        {
            var createJob = new List<bool>();
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                createJob.Add(false);
                if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].snapshotStatus.Equals("pending"))
                {
                    createJob[i] = false;
                    continue;
                }

                createJob[i] = true;

            }
            return createJob;
        }

        /// <summary>
        /// job 底層背景工作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Snapshot_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // This runs on a worker thread. The steps are ordered so the device shows running
            // before ExecuteConfigTask is called, and so FinishTask logs the status that
            // CheckErrorStatus set.
            var deviceIndex = (int)(e.Argument);
            PrepareJobStatus(deviceIndex);
            // Looks up the DeviceInfo that ExecuteConfigTask receives for this device.
            var deviceInfo = JobUCO.GetMilAccount(deviceIndex, jobStatus);
            int statusCode = iSettingSnapshoBehavior.ExecuteConfigTask(jobStatus, deviceIndex, deviceInfo);
            CheckErrorStatus(deviceIndex, statusCode);
            FinishTask(deviceIndex);
        }

        /// <summary>
        /// Records a worker exception: the snapshot and overall status become failed, and the
        /// exception message becomes the detail. The entry is then passed to JobUCO.SetJobsSkipped.
        /// Unlike the normal path, no CSV row is written and no result is logged here.
        /// </summary>
        private void Snapshot_WorkerFailed(int deviceIndex, Exception error)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].snapshotStatus = "failed";
            jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " failed";
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
            jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = error.Message;
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            var jobDeviceStatus = jobStatus.deviceOperationStatusList[deviceIndex];
            JobUCO.SetJobsSkipped(ref jobDeviceStatus);
            // The callback receives the shared Setting._jobStatus, not this instance's jobStatus
            // field.
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }

        private void PrepareJobStatus(int deviceIndex)
        {

            Setting._logger.LogEvent("[Info]:Prepare to " + "Snapshot" + " of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            // Setting snapshotStatus to running takes the device out of the pending set, so
            // polling passes after this point do not start a second worker for it.
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].snapshotStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            // Writes the running state as a CSV row; FinishTask writes the final row.
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            if (JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }
        }
        /// <summary>
        /// Maps the behavior's status code onto the device entry. 200 means success and any other
        /// code means failure; 0 and 401 also mark a lost session. Example: 401 sets lockStatus
        /// true, sets the key DEVICE_DISCONNECT and marks both statuses failed, while 500 only
        /// marks the failed statuses and message.
        /// </summary>
        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
        {
            if (statusCode == 200)
            {
                // completedStep advances only on success.
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].snapshotStatus = "succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
            }
            else
            {
                if (statusCode == 0 || statusCode == 401)
                {
                    // A status code of 0 is handled like 401, as a lost session rather than an
                    // ordinary failure, and the device is marked locked.
                    jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
                }
                jobStatus.deviceOperationStatusList[deviceIndex].snapshotStatus = "failed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
                Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " failed " + jobStatus.deviceOperationStatusList[deviceIndex].messageDetails);
                
            }
            var jobDeviceStatus = jobStatus.deviceOperationStatusList[deviceIndex];
            // A failed entry is passed to JobUCO.SetJobsSkipped, the same call
            // Snapshot_WorkerFailed makes.
            if (jobStatus.deviceOperationStatusList[deviceIndex].snapshotStatus.Equals("failed"))
            {
                JobUCO.SetJobsSkipped(ref jobDeviceStatus);
            }
            if (JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }
            return jobDeviceStatus;
        }

        /// <summary>
        /// Stamps the time, writes the final CSV row and logs the outcome. It runs only when
        /// Snapshot_DoWork reaches its end without an exception.
        /// </summary>
        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Setting._logger.LogEvent("[Info]:" + "Snapshot" + " of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].snapshotStatus + "\n");
        }
    }
}
