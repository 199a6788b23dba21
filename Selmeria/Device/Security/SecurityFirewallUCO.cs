/*
 * Runs one job's security configuration across its devices, with one BackgroundWorker per device.
 * The constructor picks the status entries that are not failed and whose IP belongs to the job,
 * marks them "pending", and wraps the job in a SetSecurityUCO. ExecuteSecurityTask starts a worker
 * for each pending entry. Each worker marks its entry "running", applies the settings through
 * ExecuteConfigTask, records "succeed" or "failed", writes the entry to CSV and fires the sub-job
 * callback. All workers share the one SetSecurityUCO instance, including its errorMessage field.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Security
{
    public class SecurityFirewallUCO
    {
        public JobStatus jobStatus { get; set; }
        public SecurityFirewallOfJobs securtiyFirewallOfJobs { get; set; }

        public SecurityFirewallItem securityItem { get; set; }

        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }
        public List<int> deviceIndexList { get; set; }

        public int finish { get; set; }

        public SetSecurityUCO setSecurityUCO { get; set; }

        public SecurityFirewallUCO()
        {

        }
        /// <summary>
        /// The job is cast to SecurityFirewallOfJobs, so any other AbstractJobs subtype throws
        /// InvalidCastException here. The job must also carry deviceIpList, and jobStatus must
        /// carry deviceOperationStatusList.
        /// </summary>
        public SecurityFirewallUCO(JobStatus jobStatus, AbstractJobs securtiyFirewallOfJobs)
        {
            this.jobStatus = jobStatus;
            jobStatus.provisioningAction = "security";
            setSecurityUCO = new SetSecurityUCO();
            setSecurityUCO.securtiyFirewallOfJobs = (SecurityFirewallOfJobs)securtiyFirewallOfJobs;
            finish = 0;
            deviceCount = jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = securtiyFirewallOfJobs.deviceIpList.Count;
            InitDeviceIndexList(jobStatus, securtiyFirewallOfJobs);
        }

        private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs securtiyOfJobs)
        {
            deviceIndexList = new List<int>();
            // The list keeps positions in deviceOperationStatusList, not IPs. For example, entries
            // [A failed, B, C] with job IPs {A, B, C} give [1, 2], because entry 0 is dropped for
            // being failed.
            deviceIndexList = jobStatus.deviceOperationStatusList.Select((deviceOperationStatus, index) => new
            {
                deviceOperationStatus,
                index
            }).Where(p => p.deviceOperationStatus.overallStatus != "failed" && securtiyOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress)).Select(x => x.index).ToList();
            // Every selected entry starts as "pending", the only status for which
            // CheckPreTaskStatus allows a worker to start.
            deviceIndexList.ForEach((int index) =>
            {
                jobStatus.deviceOperationStatusList[index].securityStatus = "pending";
                jobStatus.deviceOperationStatusList[index].message.value = "Processing Configuration";
                jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }

        /// <summary>
        /// This method contains no await, so it runs on the caller's thread until the loop ends,
        /// sleeping between passes.
        /// </summary>
        public async void ExecuteSecurityTask()
        {
            setSecurityUCO.PrepareTask(deviceIndexList, jobStatus); 

            List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();
            while (true)
            {
                List<bool> createJob = CheckPreTaskStatus();
                bool allFinish = true;

                // allFinish starts each pass as true, and ExecuteTaskBackgroundWorker can only
                // clear it. The loop therefore ends on the first pass where it comes back true.
                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);

                if (allFinish)
                {
                    break;
                }
                // A 5000 ms pause between passes, while the started workers keep running.
                System.Threading.Thread.Sleep(5000);
            }
        }

        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob,
            bool allFinish)
        {
            // createJob[i] lines up with deviceIndexList[i] by position, because
            // CheckPreTaskStatus built one flag per entry in the same order.
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                if (createJob[i])
                {
                    // A flagged entry reads "pending", which is none of the five excluded values,
                    // so it passes this test and gets a worker.
                    if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("skipped")
                        && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("none")
                        && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("running")
                        && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("succeed")
                        && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("failed"))
                    {
                        List<object> argument = new List<object>();
                        // The worker receives the index into deviceOperationStatusList, not the
                        // position i in deviceIndexList.
                        argument.Add(deviceIndexList[i]);


                        BackgroundWorker backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += new DoWorkEventHandler(this.Security_DoWork);
                        // RunWorkerAsync returns at once and runs Security_DoWork on a thread-pool
                        // thread. The entry becomes "running" only when that handler starts.
                        backgroundWorker.RunWorkerAsync(argument);
                        backgroundWorker.WorkerReportsProgress = true;


                        backgroundWorkers.Add(backgroundWorker);
                    }
                }
                else if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("pending"))
                {
                    // An entry counts as unfinished only if it was not flagged in createJob but
                    // reads "pending" at this point.
                    allFinish = false;
                }
            }

            return allFinish;
        }

        private List<bool> CheckPreTaskStatus()
        {
            List<bool> createJob = new List<bool>();

            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                createJob.Add(false);
                // The flag is true exactly for entries whose securityStatus is "pending". Every
                // other status, including "running", gets false.
                if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].securityStatus.Equals("pending") == false)
                {
                    createJob[i] = false;
                    continue;
                }
                else
                {
                    createJob[i] = true;
                    continue;
                }
            }
            return createJob;
        }

        private void Security_DoWork(object sender, DoWorkEventArgs e)
        {
            // e.Argument is the List<object> built in ExecuteTaskBackgroundWorker, and its single
            // element is the boxed status-list index.
            int deviceIndex = (int)((List<object>)e.Argument)[0];
            PrepareJobStatus(deviceIndex);

            // New Device Login
            DeviceInfo newdeviceLogin = JobUCO.GetMilAccount(deviceIndex, jobStatus);
            // The status decides the outcome in CheckErrorStatus: 200 is success, 0 and 401 also
            // lock the device as disconnected, and anything else is a plain failure.
            int statusCode = setSecurityUCO.ExecuteConfigTask(jobStatus, deviceIndex, newdeviceLogin);
            CheckErrorStatus(deviceIndex, statusCode);
            FinishTask(deviceIndex);
        }

        private void PrepareJobStatus(int deviceIndex)
        {
            Setting._logger.LogEvent("[Info]:Prepare to device Set Security of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);

            // Both statuses become "running" before any request is sent, so later scans no longer
            // flag this entry.
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].securityStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Processing Configuration";
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            // The callback receives the shared Setting._jobStatus, not this instance's jobStatus
            // property.
            if (JobUCO._subJobCallBackIdx != null)
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }

        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
        {
            if (statusCode == 200)
            {
                // completedStep advances only when the status is 200.
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].securityStatus = "succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
            }
            else
            {
                if (statusCode == 0 || statusCode == 401)
                {
                    // For 0 and 401, the fixed session-expired text replaces any device error text
                    // in messageDetails, so that fixed text is what gets logged.
                    jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
                }
                jobStatus.deviceOperationStatusList[deviceIndex].securityStatus = "failed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
                Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " failed " +
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails);
            }
            DeviceOperationStatusList deviceOperationStatusList = jobStatus.deviceOperationStatusList[deviceIndex];
            // A failed entry is passed by reference, through the local variable, to
            // JobUCO.SetJobsSkipped.
            if (jobStatus.deviceOperationStatusList[deviceIndex].securityStatus.Equals("failed"))
                JobUCO.SetJobsSkipped(ref deviceOperationStatusList);

            if (JobUCO._subJobCallBackIdx != null)
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            return deviceOperationStatusList;
        }

        private void FinishTask(int deviceIndex)
        {
            // Whatever the outcome, this stamps the finish time and writes the entry's final state
            // to CSV.
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Setting._logger.LogEvent("[Info]:Set Security of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " +
                jobStatus.deviceOperationStatusList[deviceIndex].securityStatus + "\n");
            if (JobUCO._subJobCallBackIdx != null)
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }

    }
}
