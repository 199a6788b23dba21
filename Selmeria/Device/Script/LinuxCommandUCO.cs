/*
 * Drives a script job across devices. The constructor picks the behavior for the job type and
 * marks the eligible devices pending; ImportCommand then resolves the files once and starts one
 * background worker per device. Each worker runs a fixed sequence on its own index: mark the
 * device running, look up its account, run the behavior, map the status code to succeed or failed,
 * then stamp the time. Every write to the shared jobStatus happens under Setting.JobLock, and the
 * job callback fires after each stage, outside the lock.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using JobStatus = Selmeria.Device.Job.JobStatus;
using DeviceOperationStatusList = Selmeria.Device.Job.DeviceOperationStatusList;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Script
{
    /// <summary>
    /// Runs an uploaded script (with its package) on each device of the job, one background worker
    /// per device, and reports each device through scriptStatus.
    /// </summary>
    public class LinuxCommandUCO
    {
        /// <summary>
        /// Holds positions in jobStatus.deviceOperationStatusList, not device identifiers; the
        /// constructor fills it.
        /// </summary>
        public JobStatus jobStatus { get; set; }
        public List<int> deviceIndexList { get; set; }
        /// <summary>
        /// Set only for ScriptOfJobs; for any other job type it stays null.
        /// </summary>
        public IScriptBehavior iScriptBehavior { get; set; }

        private const string task = "Script";

        public LinuxCommandUCO(JobStatus jobStatus, AbstractJobs abstractJobs, string folderName)
        {
            this.jobStatus = jobStatus;
            jobStatus.provisioningAction = "script";
            DecideScriptJob(abstractJobs, folderName);
            InitDeviceIndexList(jobStatus, abstractJobs);
        }

        private void DecideScriptJob(AbstractJobs abstractJobs, string folderName)
        {
            // Matches on the runtime type's simple name, so only an object whose class is named
            // exactly ScriptOfJobs selects ExecuteScriptUCO.
            if (abstractJobs.GetType().Name.Equals(nameof(ScriptOfJobs)))
            {
                iScriptBehavior = new ExecuteScriptUCO
                {
                    scriptOfJobs = (ScriptOfJobs)abstractJobs,
                    folderName = folderName
                };
            }
        }

        private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs abstractJobs)
        {
            lock (Setting.JobLock)
            {
                // Keeps each position whose device has not already failed and whose IP is in this
                // job's list; for example, statuses [A ok, B failed, C ok] with deviceIpList {A,
                // B} give [0].
                deviceIndexList = jobStatus.deviceOperationStatusList
                    .Select((deviceOperationStatus, index) => new { deviceOperationStatus, index })
                    .Where(p => p.deviceOperationStatus.overallStatus != "failed" && abstractJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                    .Select(x => x.index).ToList();

                // Every selected device is reset to pending inside the same lock as the selection,
                // before any worker starts.
                deviceIndexList.ForEach(index =>
                {
                    jobStatus.deviceOperationStatusList[index].scriptStatus = "pending";
                    jobStatus.deviceOperationStatusList[index].message.value = "Processing " + task;
                    jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
                });
            }
        }

        /// <summary>
        /// Starts one background worker for each pending device and returns; the job's status
        /// worker reports completion.
        /// </summary>
        public void ImportCommand()
        {
            // PrepareTask runs once, before any worker starts, so the paths it stores are in place
            // before the workers read them.
            ScriptInfo scriptInfo = iScriptBehavior.PrepareTask(deviceIndexList, jobStatus);
            Setting._logger.LogEvent("[Info]:Script " + scriptInfo.scriptFileName + " on " + deviceIndexList.Count + " device(s)");
            foreach (int deviceIndex in deviceIndexList)
            {
                // A new worker is created per device, and RunWorkerAsync passes that device's
                // index. This method returns without waiting for any worker.
                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += Script_DoWork;
                backgroundWorker.RunWorkerAsync(deviceIndex);
            }
        }

        /// <summary>
        /// Runs on a worker thread, and the steps must stay in this order because each status write
        /// builds on the one before it.
        /// </summary>
        private void Script_DoWork(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            PrepareJobStatus(deviceIndex);
            DeviceInfo deviceInfo = JobUCO.GetMilAccount(deviceIndex, jobStatus);
            int statusCode = iScriptBehavior.ExecuteConfigTask(jobStatus, deviceIndex, deviceInfo);
            CheckErrorStatus(deviceIndex, statusCode);
            FinishTask(deviceIndex);
        }

        private void PrepareJobStatus(int deviceIndex)
        {
            Setting._logger.LogEvent("[Info]:Prepare to run script of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            lock (Setting.JobLock)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
                jobStatus.deviceOperationStatusList[deviceIndex].scriptStatus = "running";
                jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
                Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            }
            // The callback is invoked outside the lock and receives the global Setting._jobStatus.
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }

        private void CheckErrorStatus(int deviceIndex, int statusCode)
        {
            lock (Setting.JobLock)
            {
                DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                // 200 is the only success code, and completedStep counts the finished step.
                if (statusCode == 200)
                {
                    deviceOperationStatus.completedStep++;
                    deviceOperationStatus.scriptStatus = "succeed";
                    deviceOperationStatus.message.value = task + " succeed";
                    deviceOperationStatus.overallStatus = "succeed";
                }
                else
                {
                    // 0 (no session) and 401 lock the device and replace messageDetails with the
                    // session message. Any other code, such as 400, keeps the reason the behavior
                    // wrote.
                    if (statusCode == 0 || statusCode == 401)
                    {
                        deviceOperationStatus.lockStatus = true;
                        deviceOperationStatus.message.key = "DEVICE_DISCONNECT";
                        deviceOperationStatus.messageDetails = "Your session has expired. Please unlock the device to continue";
                    }
                    deviceOperationStatus.scriptStatus = "failed";
                    deviceOperationStatus.message.value = task + " failed";
                    deviceOperationStatus.overallStatus = "failed";
                    Setting._logger.LogEvent(deviceOperationStatus.ipAddress + " failed " + deviceOperationStatus.messageDetails);
                    JobUCO.SetJobsSkipped(ref deviceOperationStatus);
                }
            }
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }

        /// <summary>
        /// Writes the final timestamp and CSV row after the result has been set, so the row holds
        /// the final scriptStatus.
        /// </summary>
        private void FinishTask(int deviceIndex)
        {
            lock (Setting.JobLock)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
                Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            }
            Setting._logger.LogEvent("[Info]:Script of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].scriptStatus + "\n");
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }
    }
}
