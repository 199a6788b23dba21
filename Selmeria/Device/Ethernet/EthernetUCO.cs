/*
 * Runs the network-setting step of a provisioning job across devices. The constructor chooses a
 * per-device behavior from the runtime type name of the jobs object. It then selects the entries
 * that have not failed and whose IP is in the job's list, and marks them pending.
 * ExecuteEthernetTask calls the behavior's PrepareTask, then polls and starts one BackgroundWorker
 * per pending entry. Each worker marks its entry running, runs the behavior's configuration,
 * records succeed or failed, writes CSV rows and logs. The JobStatus object is shared between the
 * polling thread and every worker. A static helper copies a directory over an SSH shell stream.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Selmeria.Device.Job;
using Selmeria.Utility;
using Renci.SshNet;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using EthernetOfJobs = Selmeria.Device.Job.EthernetOfJobs;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Ethernet
{
    public class EthernetUCO
    {
        public JobStatus jobStatus { get; set; }
        public EthernetOfJobs ethernetOfJobs { get; set; }
        public Job.Ethernet ethernet { get; set; }
        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }
        /// <summary>
        /// Holds positions in jobStatus.deviceOperationStatusList, not IPs; the polling loops walk
        /// this list by position and pass its values to workers.
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        public int finish { get; set; }
        public ISettingEthernetBehavior iSettingEthernetBehavior { get; set; }
        public EthernetUCO() { }
        /// <summary>
        /// deviceCount counts every status entry, while jobDeviceCount counts the job's IP list,
        /// duplicates included. The two differ whenever entries are excluded or IPs have no entry.
        /// </summary>
        public EthernetUCO(JobStatus jobStatus, AbstractJobs ethernetOfJobs)
        {
            this.jobStatus = jobStatus;
            jobStatus.provisioningAction = "setNetwork";

            DecideBackupJob(ethernetOfJobs);
            finish = 0;
            deviceCount = jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = ethernetOfJobs.deviceIpList.Count;
            InitDeviceIndexList(jobStatus, ethernetOfJobs);
        }

        /// <summary>
        /// Compares only the simple type name, ignoring the namespace; any other type leaves
        /// iSettingEthernetBehavior null.
        /// </summary>
        private void DecideBackupJob(AbstractJobs ethernetOfJobs)
        {
            Type objectType = ethernetOfJobs.GetType();
            if (objectType.Name.Equals("EthernetAIGOfJobs"))
            {
                iSettingEthernetBehavior = new EthernetAIGUCO
                {
                    ethernetAIGOfJobs = (EthernetAIGOfJobs)ethernetOfJobs
                };
            }
            else if (objectType.Name.Equals("AgentEthernetConfigOfJobs"))
            {
                iSettingEthernetBehavior = new SetMEMEthernetUCO
                {
                    agentEthernetConfigOfJobs = (AgentEthernetConfigOfJobs)ethernetOfJobs
                };
            }
        }

        /// <summary>
        /// Pairing each entry with its index before filtering keeps the original positions.
        /// Example: entries [A listed, B failed, C listed] give [0, 2]. IP matching is exact string
        /// equality. Each selected entry gets pending, which CheckPreTaskStatus looks for, plus a
        /// message and a round-trip UTC timestamp.
        /// </summary>
        private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs ethernetOfJobs)
        {
            deviceIndexList = new List<int>();

            deviceIndexList = jobStatus.deviceOperationStatusList.
            Select((deviceOperationStatus, index) => new { deviceOperationStatus, index }).
            Where(p => p.deviceOperationStatus.overallStatus != "failed" &&
                        ethernetOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress)).
            Select(x => x.index).ToList();

            deviceIndexList.ForEach(index =>
            {
                jobStatus.deviceOperationStatusList[index].ethernetStatus = "pending";
                jobStatus.deviceOperationStatusList[index].message.value = "Processing ethernet";
                jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }

        /// <summary>
        /// Sleeps 5 seconds between passes and stops as soon as a pass returns true. Workers are
        /// added to backgroundWorkers but never awaited, so returning does not mean they have
        /// finished.
        /// </summary>
        public void ExecuteEthernetTask()
        {
            iSettingEthernetBehavior.PrepareTask(deviceIndexList, jobStatus);
            List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();
            while (true)
            {
                List<bool> createJob = CheckPreTaskStatus();
                bool allFinish = true;
                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);
                if (allFinish)
                    break;
                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// createJob lines up with deviceIndexList by position. A worker starts only when the
        /// entry's status is none of the five listed values. allFinish becomes false only for an
        /// entry that was not flagged for launch yet still reads pending.
        /// </summary>
        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
        {
            for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
            {
                if (createJob[deviceIndex])
                {
                    if (!jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].ethernetStatus.Equals("skipped") &&
                        !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].ethernetStatus.Equals("none") &&
                        !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].ethernetStatus.Equals("running") &&
                        !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].ethernetStatus.Equals("succeed") &&
                        !jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].ethernetStatus.Equals("failed"))
                    {
                        var backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += Ethernet_DoWork;
                        // The argument is the list value, the real entry index, which
                        // Ethernet_DoWork unboxes as int.
                        backgroundWorker.RunWorkerAsync(deviceIndexList[deviceIndex]);
                        backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorkers.Add(backgroundWorker);
                    }

                }
                else
                {
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].ethernetStatus.Equals("pending"))
                    {
                        allFinish = false;
                    }
                }
            }
            return allFinish;
        }

        /// <summary>
        /// Yields one flag per position in deviceIndexList, true exactly when that entry's
        /// ethernetStatus is pending; an empty deviceIndexList yields an empty result.
        /// </summary>
        private List<bool> CheckPreTaskStatus()
        {
            List<bool> createJob = new List<bool>();
            for (int deviceIndex = 0; deviceIndex < deviceIndexList.Count; deviceIndex++)
            {
                createJob.Add(false);
                if (!jobStatus.deviceOperationStatusList[deviceIndexList[deviceIndex]].ethernetStatus.Equals("pending"))
                {
                    createJob[deviceIndex] = false;
                    continue;
                }

                createJob[deviceIndex] = true;
            }
            return createJob;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The order matters: CheckErrorStatus overwrites the running
        /// status set by PrepareJobStatus, and FinishTask then exports and logs that final status.
        /// </summary>
        private void Ethernet_DoWork(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            PrepareJobStatus(deviceIndex);

            DeviceInfo deviceInfo = JobUCO.GetMilAccount(deviceIndex, jobStatus);

            int statusCode = iSettingEthernetBehavior.ExecuteConfigTask(jobStatus, deviceIndex, deviceInfo);
            CheckErrorStatus(deviceIndex, statusCode);

            FinishTask(deviceIndex);
        }

        /// <summary>
        /// The progress callback receives Setting._jobStatus rather than this instance's jobStatus;
        /// the null-conditional call skips it when no callback is registered.
        /// </summary>
        private void PrepareJobStatus(int deviceIndex)
        {
            Setting._logger.LogEvent("[Info]:Prepare to device Set Network of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }

        /// <summary>
        /// Only 200 counts as success; it increments completedStep and sets both statuses to
        /// succeed. Codes 0 and 401 also set lockStatus and a session-expired detail before the
        /// common failure path. Other codes, such as 400, fail without locking. SetJobsSkipped runs
        /// only after a failure has been recorded.
        /// </summary>
        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
        {
            if (statusCode == 200)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus = "succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
            }
            else
            {
                if (statusCode == 0 || statusCode == 401)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
                }
                jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus = "failed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration failed";
                jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
                Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " failed " + jobStatus.deviceOperationStatusList[deviceIndex].messageDetails);
            }
            DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];

            if (jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus.Equals("failed"))
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
            return deviceOperationStatus;
        }
        /// <summary>
        /// Refreshes the timestamp and writes the final CSV row; the logged ethernetStatus is
        /// whatever CheckErrorStatus set.
        /// </summary>
        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
            Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Setting._logger.LogEvent("[Info]:Set Network of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus + "\n");
        }

        /// <summary>
        /// Writes commands into an interactive shell without reading any output. A true result
        /// therefore means only that the writes did not throw, not that cp or chmod succeeded. The
        /// fixed sleeps are the only pacing between commands, and chmod 755 applies recursively
        /// under dirPath.
        /// </summary>
        public static bool CopySelmeriaConnectionManager(ShellStream shellStreamSSH, string sourcePath, string dirPath)
        {
            bool result = false;
            try
            {
                shellStreamSSH.WriteLine("cp -R " + QuoteShellArgument(sourcePath) + " " + QuoteShellArgument(dirPath));
                Thread.Sleep(1000);
                shellStreamSSH.WriteLine("chmod -R 755 " + QuoteShellArgument(dirPath));
                Thread.Sleep(500);
                result = true;
            }
            catch (Exception)
            {
                Setting._logger.LogEvent("Copy SelmeriaConnectionManager error");
            }
            return result;
        }

        /// <summary>
        /// Wraps the value in single quotes and rewrites each embedded quote as close, escaped
        /// quote, reopen, so the shell sees one literal argument. Null becomes an empty quoted
        /// string. Example: it's becomes 'it'\''s'.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }
    }
}
