/*
 * Runs a protocol configuration job across the devices of a JobStatus. The constructor marks the
 * job as a "protocol" action, gives the job to a SetProtocolUCO and selects the devices to work
 * on, marking each one "pending". ExecuteProtocolTask then makes passes five seconds apart, and
 * each pass starts a BackgroundWorker running Protocol_DoWork for each device still pending. The
 * worker marks its device running and pushes the settings through
 * SetProtocolUCO.ExecuteConfigTask. CheckErrorStatus maps the returned code to succeed or failed,
 * and FinishTask records the result. Each status change is written to CSV and announced through
 * JobUCO._subJobCallBackIdx. The polling loop and the workers share the device entries of
 * jobStatus, and the protocolStatus string on each entry is what they use to coordinate.
 */
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using System.ComponentModel;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Protocol
{
    /// <summary>
    /// Set Protocol UCO
    /// </summary>
    public class ProtocolUCO
    {
        /// <summary>
        /// Shared with the job's caller; the workers write their status changes straight into its
        /// deviceOperationStatusList.
        /// </summary>
        public JobStatus jobStatus { get; set; }
        public ProtocolOfJobs protocolOfJobs { get; set; }
        /// <summary>
        /// Number of status entries in the job, captured once in the constructor.
        /// </summary>
        public int deviceCount { get; set; }
        /// <summary>
        /// Number of IP addresses listed in the job itself, captured once in the constructor.
        /// </summary>
        public int jobDeviceCount { get; set; }
        /// <summary>
        /// Positions in jobStatus.deviceOperationStatusList, not in the job's IP list, of the
        /// devices this run handles.
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        public int finish { get; set; }
        /// <summary>
        /// A single SetProtocolUCO serves every worker, so its errorMessage field is shared by all
        /// devices running at the same time.
        /// </summary>
        public SetProtocolUCO setSNMPUCO { get; set; }

        /// <summary>
        /// Leaves every member unset; ExecuteProtocolTask needs the constructor that takes a job.
        /// </summary>
        public ProtocolUCO()
        {

        }

        /// <summary>
        /// Initialises the protocol UCO.
        /// </summary>
        /// <param name="jobStatus"></param>
        /// <param name="protocolOfJobs"></param>
        public ProtocolUCO(JobStatus jobStatus, AbstractJobs protocolOfJobs)
        {
            this.jobStatus = jobStatus;
            // Changes the shared JobStatus object, so the caller sees the job as a protocol
            // action.
            jobStatus.provisioningAction = "protocol";
            setSNMPUCO = new SetProtocolUCO();
            // The cast throws InvalidCastException if the job passed in is not a ProtocolOfJobs.
            setSNMPUCO.protocolOfJobs = (ProtocolOfJobs)protocolOfJobs;
            this.finish = 0;
            this.deviceCount = this.jobStatus.deviceOperationStatusList.Count;
            this.jobDeviceCount = protocolOfJobs.deviceIpList.Count;
            // Must run after jobStatus is set, because it writes "pending" into the entries that
            // CheckPreTaskStatus later looks for.
            InitDeviceIndexList(jobStatus, protocolOfJobs);
        }

        /// <summary>
        /// Set Device Index 
        /// </summary>
        /// <param name="jobStatus"></param>
        /// <param name="protocolOfJobs"></param>
        private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs protocolOfJobs)
        {
            this.deviceIndexList = new List<int>();
            // Keeps entries that are not "failed" and whose IP is in the job; for example, with
            // statuses [ok in job, failed, ok not in job, ok in job] the result is [0, 3].
            this.deviceIndexList = jobStatus.deviceOperationStatusList.Select((deviceOperationStatus, index) => new { deviceOperationStatus, index }).Where(p => p.deviceOperationStatus.overallStatus != "failed" && protocolOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress)).Select(x => x.index).ToList();

            this.deviceIndexList.ForEach(index =>
            {
                // "pending" is the only state that CheckPreTaskStatus flags, so this is what makes
                // the device eligible for a worker.
                jobStatus.deviceOperationStatusList[index].protocolStatus = "pending";

                jobStatus.deviceOperationStatusList[index].message.value = "Processing configuration";
                jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }

        /// <summary>
        /// Executes the security task.
        /// </summary>
        public async void ExecuteProtocolTask()
        {
            // SetProtocolUCO.PrepareTask has an empty body.
            setSNMPUCO.PrepareTask(deviceIndexList, jobStatus);
            List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();

            while (true)
            {
                // createJob is parallel to deviceIndexList: entry i tells whether the device at
                // deviceIndexList[i] is pending now.
                List<bool> createJob = CheckPreTaskStatus();
                bool allFinish = true;

                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);
                if (allFinish == true)
                {
                    break;
                }
                // Sleep blocks the calling thread for five seconds between passes.
                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// Executes the task background worker.
        /// </summary>
        /// <param name="backgroundWorkers"></param>
        /// <param name="createJob"></param>
        /// <param name="allFinish"></param>
        /// <returns></returns>
        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
        {
            // i indexes deviceIndexList and createJob, while deviceIndexList[i] indexes the job's
            // status list.
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                if (createJob[i])
                {
                    // A flagged device is already "pending", so it passes this check and gets a
                    // worker.
                    if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].protocolStatus.Equals("skipped") &&
                        !jobStatus.deviceOperationStatusList[deviceIndexList[i]].protocolStatus.Equals("none") &&
                        !jobStatus.deviceOperationStatusList[deviceIndexList[i]].protocolStatus.Equals("running") &&
                        !jobStatus.deviceOperationStatusList[deviceIndexList[i]].protocolStatus.Equals("succeed") &&
                        !jobStatus.deviceOperationStatusList[deviceIndexList[i]].protocolStatus.Equals("failed"))
                    {
                        List<object> arguments = new List<object>();
                        // The device index is boxed into a list, and Protocol_DoWork unpacks it
                        // from e.Argument.
                        arguments.Add(deviceIndexList[i]);

                        BackgroundWorker backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += Protocol_DoWork;
                        // DoWork runs on a thread-pool thread, so several devices can be
                        // configured at the same time.
                        backgroundWorker.RunWorkerAsync(arguments);
                        backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorkers.Add(backgroundWorker);
                    }
                }
                else
                {
                    // allFinish becomes false only when a device that was not flagged in createJob
                    // reads "pending" at this moment.
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].protocolStatus.Equals("pending"))
                    {
                        allFinish = false;
                    }
                }
            }

            return allFinish;
        }
        /// <summary>
        /// Check Pre Task Status
        /// </summary>
        /// <returns></returns>
        private List<bool> CheckPreTaskStatus()
        {
            List<bool> createJob = new List<bool>();
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                createJob.Add(false);
                if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].protocolStatus.Equals("pending"))
                {
                    createJob[i] = false;
                }
                else
                {
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]] != null)
                    {
                        createJob[i] = true;
                    }
                }
            }
            return createJob;
        }
        /// <summary>
        /// Set Protocol Start
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Protocol_DoWork(object? sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)(e.Argument as List<object>)[0];
            try
            {
                // Marking the device "running" before the configuration call stops later passes
                // from flagging it again.
                PrepareJobStatus(deviceIndex);
                // Supplies the DeviceInfo whose platform account, id and tunnel IP
                // ExecuteConfigTask uses to log in.
                DeviceInfo deviceInfo = JobUCO.GetMilAccount(deviceIndex, jobStatus);
                int protocolStatusCodeValue = setSNMPUCO.ExecuteConfigTask(jobStatus, deviceIndex, deviceInfo);
                // Turns the returned HTTP status into the device's final state; an exception on
                // the way skips this and goes to the catch.
                CheckErrorStatus(deviceIndex, protocolStatusCodeValue);
            }
            catch (Exception ex)
            {
                // On this path the device is marked failed directly, so SetJobsSkipped, which
                // CheckErrorStatus calls, does not run.
                Setting._logger.LogEvent("[Error]:Set Protocol of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " " + ex.Message);
                jobStatus.deviceOperationStatusList[deviceIndex].protocolStatus = "failed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
            }
            // Runs after both success and exception, so every handled device gets a final
            // timestamp, CSV row and log line.
            FinishTask(deviceIndex);
        }
        /// <summary>
        /// Prepare Status
        /// </summary>
        /// <param name="deviceIndex"></param>
        private void PrepareJobStatus(int deviceIndex)
        {
            Setting._logger.LogEvent("[Info]:Prepare to device Set Protocol of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);

            // Both the overall and the protocol status move to "running", which CheckPreTaskStatus
            // does not flag.
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].protocolStatus = "running";


            jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Processing Configuration";
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            // Writes the "running" state to CSV before the device call starts.
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            if (JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }
        }
        /// <summary>
        /// Check Status
        /// </summary>
        /// <param name="deviceIndex"></param>
        /// <param name="statusCode"></param>
        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
        {
            // Only 200 counts as success, and only success increases completedStep.
            if (statusCode == 200)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].protocolStatus = "succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
            }
            else
            {
                // Status 0 or 401 means the session was lost. For example, a request with no
                // response leaves 0 from ExecuteConfigTask, so the device is locked and its
                // details are replaced with the unlock prompt.
                if (statusCode == 0 || statusCode == 401)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
                }
                // Every other code, such as 400 from an exception, fails the device without
                // locking it.
                jobStatus.deviceOperationStatusList[deviceIndex].protocolStatus = "failed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
                Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " failed " + jobStatus.deviceOperationStatusList[deviceIndex].messageDetails);
            }

            DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];


            // A failed protocol step passes the entry to JobUCO.SetJobsSkipped.
            if (jobStatus.deviceOperationStatusList[deviceIndex].protocolStatus.Equals("failed"))
            {
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);
            }
            if (JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }

            // Protocol_DoWork ignores this return value; the changes are already in jobStatus.
            return deviceOperationStatus;
        }
        /// <summary>
        /// Report Process
        /// </summary>
        /// <param name="deviceIndex"></param>
        private void FinishTask(int deviceIndex)
        {

            // The timestamp is refreshed after the final state is set, so the CSV row shows when
            // the device finished.
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);

            // Logs the final protocolStatus, which is "succeed" or "failed" after CheckErrorStatus
            // or the catch in Protocol_DoWork.
            Setting._logger.LogEvent("[Info]:Set Protocol of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress +
                                      " is " + jobStatus.deviceOperationStatusList[deviceIndex].protocolStatus + "\n");
            if (JobUCO._subJobCallBackIdx != null)
            {
                JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            }
        }
    }
}
