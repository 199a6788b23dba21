/*
 * Runs the computer-interface step of a provisioning job. The constructor keeps the devices in
 * jobStatus.deviceOperationStatusList that have not failed and whose IP is in the job, marks them
 * pending, and hands the job to a SetComputerInterfaceUCO. ExecuteComputerInterfaceTask calls
 * PrepareTask once, then polls every five seconds and starts one BackgroundWorker per device whose
 * computerInterfaceStatus is pending. Each worker marks its device running, gets a login, runs
 * ExecuteConfigTask, turns the returned status code into succeed or failed, and writes a CSV row.
 * Workers running in parallel all write into the same jobStatus object and fire
 * JobUCO._subJobCallBackIdx after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.ComputerInterface
{
    public class ComputerInterfacetUCO
    {

        /// <summary>
        /// Shared job state: workers running in parallel update entries of its
        /// deviceOperationStatusList, one entry per worker.
        /// </summary>
        public JobStatus jobStatus {get;set;}
        public ComputerInterfaceOfJobs computerInterfaceOfJobs {get;set;}
        public ComputerInterfaceItem computerInterfaceItem {get;set;}

        public int deviceCount {get;set;}
        public int jobDeviceCount {get;set;}

        /// <summary>
        /// Holds indexes into jobStatus.deviceOperationStatusList, not positions in the job's IP
        /// list. The createJob list is walked in step with this one, so position i there matches
        /// position i here.
        /// </summary>
        public List<int> deviceIndexList {get;set;}
        
        public int finish {get;set;}

        public SetComputerInterfaceUCO setComputerInterfaceUCO {get;set;}

        public ComputerInterfacetUCO()
        {

        }
        
        /// <summary>
        /// The cast throws InvalidCastException for any AbstractJobs subtype other than
        /// ComputerInterfaceOfJobs. deviceCount and jobDeviceCount are plain counts taken here and
        /// not recomputed.
        /// </summary>
        public ComputerInterfacetUCO(JobStatus jobStatus,AbstractJobs computerInterfaceOfJobs)
        {
            this.jobStatus = jobStatus;
            this.jobStatus.provisioningAction = "computerInterface";
            setComputerInterfaceUCO = new SetComputerInterfaceUCO();
            this.setComputerInterfaceUCO.computerInterfaceOfJobs = (ComputerInterfaceOfJobs)computerInterfaceOfJobs;

            this.finish = 0;

            this.deviceCount = jobStatus.deviceOperationStatusList.Count;
            this.jobDeviceCount = computerInterfaceOfJobs.deviceIpList.Count;
            InitDeviceIndexList(jobStatus,computerInterfaceOfJobs);
        }
        
        /// <summary>
        /// Keeps devices whose overallStatus isn't "failed" and whose ipAddress is in the job's
        /// deviceIpList. Example: statuses [A succeed, B failed, C pending] with job IPs [A, B]
        /// give [0]. B is dropped because it failed, and C because it is not in the job.
        /// </summary>
        void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs computerInterfaceOfJobs)
        {
            this.deviceIndexList = new List<int>();
            this.deviceIndexList = jobStatus.deviceOperationStatusList
                .Select((deviceOperationStatus,index) => new{deviceOperationStatus,index})
                .Where(p => p.deviceOperationStatus.overallStatus != "failed" && computerInterfaceOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                .Select(x => x.index)
                .ToList();
            
            // Resets each chosen device to pending, the only status CheckPreTaskStatus selects.
            // Without this, a device keeping an earlier status would never be started.
            deviceIndexList.ForEach(index => {
                jobStatus.deviceOperationStatusList[index].computerInterfaceStatus = "pending";
                jobStatus.deviceOperationStatusList[index].message.value = "Processing Configuration";
                jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }
        
        /// <summary>
        /// Callers get no Task to wait on. The loop blocks its thread, sleeping five seconds
        /// between passes, and ends on the first pass in which ExecuteTaskBackgroundWorker returns
        /// true.
        /// </summary>
        public async void ExecuteComputerInterfaceTask()
        {
            // PrepareTask runs once with the full index list, before any worker is started.
            this.setComputerInterfaceUCO.PrepareTask(deviceIndexList, jobStatus);

            // Keeps a reference to every worker started across all passes of the loop.
            List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();
            
            while (true)
            {
                List<bool> createJob = CheckPreTaskStatus();
                bool allFinish = true;
                
                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);

                if (allFinish)
                {
                    break;
                }
                // wait 5 sec for next update 
                System.Threading.Thread.Sleep(5000);

            }
        }
        
        /// <summary>
        /// Starts a worker for each position i where createJob[i] is true and the status is none of
        /// skipped, none, running, succeed or failed. allFinish is returned unchanged unless a
        /// device not selected for a job is still pending.
        /// </summary>
        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
        {
            for (int i = 0; i < this.deviceIndexList.Count; i++)
            {
                if (createJob[i])
                {
                    if (!jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].computerInterfaceStatus.Equals("skipped")
                        && !jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].computerInterfaceStatus.Equals("none")
                        && !jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].computerInterfaceStatus.Equals("running")
                        && !jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].computerInterfaceStatus.Equals("succeed")
                        && !jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].computerInterfaceStatus.Equals("failed"))
                    {
                        // The worker receives the status-list index, not i, boxed inside a
                        // List<object> that ComputerInterface_DoWork unpacks.
                        List<object> runBackgroundWorkerArgument = new List<object>();
                        runBackgroundWorkerArgument.Add(this.deviceIndexList[i]);
                        BackgroundWorker bg = new BackgroundWorker();
                        bg.DoWork += new DoWorkEventHandler(ComputerInterface_DoWork);
                        // RunWorkerAsync returns at once and the work runs on a thread-pool
                        // thread, so this loop goes on to the next device without waiting.
                        bg.RunWorkerAsync(runBackgroundWorkerArgument);
                        bg.WorkerReportsProgress = true;
                        backgroundWorkers.Add(bg);
                    }
                }
                else
                {
                    if (jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].computerInterfaceStatus.Equals("pending"))
                    {
                        allFinish = false;
                    }
                }
            }

            return allFinish;
        }
        
        /// <summary>
        /// result[i] is true exactly when the device at deviceIndexList[i] is pending. Example:
        /// statuses [pending, succeed, pending] give [true, false, true].
        /// </summary>
        private List<bool> CheckPreTaskStatus()
        {
            List<bool> result = new List<bool>();
            for (int i = 0; i < this.deviceIndexList.Count; i++)
            {
                result.Add(false);
                if (!jobStatus.deviceOperationStatusList[this.deviceIndexList[i]].computerInterfaceStatus.Equals("pending"))
                {
                    result[i] = false;
                    continue;
                }
                else
                {
                    result[i] = true;
                }                
            }

            return result;
        }
        
        /// <summary>
        /// Handles one device on a thread-pool thread. statusCode starts at -1, so if any call in
        /// the try throws, CheckErrorStatus takes the plain failed branch without locking the
        /// device, because -1 is neither 0 nor 401.
        /// </summary>
        private void ComputerInterface_DoWork(object sender, DoWorkEventArgs e)
        {
            List<object> arg = e.Argument as List<object>;
            int deviceIndex = (int)arg[0];
            int statusCode = -1;
            try
            {
                PrepareJobStatus(deviceIndex);
                DeviceInfo deviceLogin = JobUCO.GetMilAccount(deviceIndex, jobStatus);
                statusCode = setComputerInterfaceUCO.ExecuteConfigTask(jobStatus, deviceIndex, deviceLogin);
            }
            catch (Exception ex)
            {
                Setting._logger.LogEvent("[Error]:Set ComputerInterface of index " + deviceIndex + " threw " + ex.Message);
            }

            // Runs after the try even when the configuration call threw, so the device moves from
            // running to succeed or failed.
            CheckErrorStatus(deviceIndex, statusCode);

            FinishTask(deviceIndex);
        }
        
        /// <summary>
        /// Marks the device running both overall and for this step, writes a CSV row, and notifies
        /// listeners. The callback receives Setting._jobStatus, not this instance's jobStatus.
        /// </summary>
        private void PrepareJobStatus(int deviceIndex)
        {
            Setting._logger.LogEvent("[Info]:Prepare to device Set ComputerInterface of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            this.jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            this.jobStatus.deviceOperationStatusList[deviceIndex].computerInterfaceStatus = "running";
            this.jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Processing Configuration";
            this.jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            if(JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }
        }

        /// <summary>
        /// Maps the status code onto the device entry. 200 succeeds and advances completedStep. 0
        /// and 401 fail and also lock the device with a session-expired message. Every other code,
        /// including -1 from a thrown call, just fails. Example: 401 gives lockStatus true, key
        /// DEVICE_DISCONNECT and status failed.
        /// </summary>
        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex,int statusCode)
        {
            if(statusCode == 200)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].computerInterfaceStatus = "succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
            }
            else
            {
                if(statusCode == 0 || statusCode == 401)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
                }
                jobStatus.deviceOperationStatusList[deviceIndex].computerInterfaceStatus = "failed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
                Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " failed " + jobStatus.deviceOperationStatusList[deviceIndex].messageDetails);
            }

            // The local reference is passed by ref below, so whatever SetJobsSkipped leaves in it
            // is what gets returned.
            DeviceOperationStatusList deviceOperationStatusList = jobStatus.deviceOperationStatusList[deviceIndex];

            if (jobStatus.deviceOperationStatusList[deviceIndex].computerInterfaceStatus.Equals("failed"))
            {
                // Only failed entries go through SetJobsSkipped.
                JobUCO.SetJobsSkipped(ref deviceOperationStatusList);
            }
            if(JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }         
            return deviceOperationStatusList;
        }
        
        /// <summary>
        /// Stamps the finish time, then writes the final CSV row and log line. It runs after
        /// CheckErrorStatus, so both show succeed or failed.
        /// </summary>
        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Setting._logger.LogEvent("[Info]:Set ComputerInterface of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].computerInterfaceStatus + "\n");
            if(JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }
        }
    }
}
