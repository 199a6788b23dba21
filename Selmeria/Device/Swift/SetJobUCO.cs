/*
 * Starts device provisioning jobs and keeps the shared per-device status in Setting._jobStatus up
 * to date. SetJob and SetJobWaitForResponse follow the same sequence. They create the task folder
 * and open a timestamped CSV export. They merge the requested device IPs into the status list, set
 * the job-level fields, start the status worker, wait one second, and then start the job worker.
 * The job worker picks a handler class from the job's runtime type name and runs it on its own
 * thread. SetJob returns after starting the workers, while SetJobWaitForResponse polls until both
 * workers are idle and turns the outcome into 200 or 400.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.ComponentModel;
using System.Globalization;

using Selmeria.Utility;
using Selmeria.Device.Job;
using Setting = Selmeria.Device.Job.Setting;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using JobUCO = Selmeria.Device.Job.JobUCO;
using ErrorData = Selmeria.Device.Job.ErrorData;
using ExportCSV = Selmeria.Device.Job.ExportCSV;


namespace Selmeria.Device.Swift
{
    /// <summary>
    /// Most of the state this class touches lives in static Setting fields, so all instances read
    /// and write the same job status, exporter and logger.
    /// </summary>
    public class SetJobUCO
    {
        /// <summary>
        /// Reset to zero each time SetJobWaitForResponse starts.
        /// </summary>
        public int execDetectCount = 0;

        /// <summary>
        /// When null, no "start" or "running" notifications are sent and status_DoWork does not
        /// register AddStatus; SetJobWaitForResponse sets it to null on purpose.
        /// </summary>
        public JobStatusCallBack? _jobStatusCallBack {get; set;} = null;
        
        /// <summary>
        /// Replaced with a fresh instance every time a job is started, so IsBusy always refers to
        /// the most recently started job.
        /// </summary>
        public BackgroundWorker jobBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Replaced only when no earlier status worker is still busy, so one status worker can span
        /// several SetJob calls.
        /// </summary>
        public BackgroundWorker statusBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Static, so SetJob calls on different instances also run one at a time;
        /// SetJobWaitForResponse does not take this lock.
        /// </summary>
        private static readonly object _LockSetJob = new object();
        /// <summary>
        /// Static lock that makes the IsBusy check and the replacement of statusBackgroundWorker
        /// one step, so two concurrent starts cannot both start a worker.
        /// </summary>
        private static readonly object _statusWorkerLock = new object();

        public CancellationTokenSource jobCts = new CancellationTokenSource();

        /// <summary>
        /// Each construction points the shared logger at the log file before any job can log.
        /// </summary>
        public SetJobUCO()
        {
            SetLogPath();
        }

        /// <summary>
        /// Resolves the base directory into the shared Setting._BaseDirectoryPath and points the
        /// logger at Log/Log.txt below it; because both values are static, every new instance
        /// overwrites them with the same result.
        /// </summary>
        private static void SetLogPath()
        {
            Setting._BaseDirectoryPath = Selmeria.Utility.Setting.SetBasePath();

            string logFilePath = Path.Combine(Setting._BaseDirectoryPath, "Log","Log.txt");
            Setting._logger.SetLogPath(logFilePath);
        }

        /// <summary>
        /// Non-blocking entry point: it prepares the status, starts both workers and returns while
        /// the job is still running. Any exception is logged and swallowed, and the method still
        /// returns the planId held in the shared status, which this method never sets.
        /// </summary>
        public string SetJob(AbstractJobs abstractJobs)
        {
            try
            {
                lock (_LockSetJob)
                {
                    // CreateDirectory does nothing if the folder already exists, so repeated jobs
                    // reuse the same task folder.
                    Directory.CreateDirectory(Setting._TaskFolder);

                    // Every call replaces the shared exporter with a new one, so each job start
                    // gets its own CSV named by the start time.
                    InitExportCSV(InitTime());

                    bool autoDeployment = false;
                    string provisioningAction = string.Empty;
                    
                    // Checked before the merge below, so it records whether devices were already
                    // being tracked; this decides between "start" and "running" for the callback.
                    bool DeviceOperationStatusListInit = false;
                    if(Setting._jobStatus.deviceOperationStatusList.Count > 0){
                        DeviceOperationStatusListInit = true;
                    }
                    
                    // provisioningAction takes the value from the last device that was merged; if
                    // no device qualifies, it stays empty and is stored that way.
                    InitDeviceOperationStatusList(abstractJobs, ref provisioningAction);

                    // autoDeployment is fixed to false above, so the mode is always "targeted" and
                    // isScanning false in this method.
                    Setting._jobStatus.provisioningMode = autoDeployment ? "onAir" : "targeted";
                    Setting._jobStatus.isScanning = autoDeployment ? true : false;
                    Setting._jobStatus.allJobsCompleted = "running";
                    Setting._jobStatus.provisioningAction = provisioningAction;

                    if(_jobStatusCallBack != null )
                    {
                        if(DeviceOperationStatusListInit == false){
                            _jobStatusCallBack("start", Setting._jobStatus);    
                        }else{
                            _jobStatusCallBack("running", Setting._jobStatus); // 继续加入设备
                        }
                        
                    }

                    // Does nothing if a status worker from an earlier call is still busy; the
                    // existing worker carries on.
                    ExcuteStatusBackgroundWorker(autoDeployment);
                    
                    // Gives the status worker a one-second head start, during which it can send
                    // "running" and install AddStatus as JobUCO._subJobCallBackIdx before the job
                    // worker begins.
                    Thread.Sleep(1000);

                    ExcuteJobBackgroundWorker(abstractJobs, autoDeployment);
                    
                    // Clears only this method's parameter; the worker's argument list still holds
                    // the job object, so the running job is unaffected.
                    abstractJobs = null;
                }
            } catch (Exception e)
            {
                Setting._logger.LogEvent("SetJob: " + e.ToString());
            }

            // Read after the workers have started, so it reflects whatever planId the shared
            // status holds at that moment.
            return Setting._jobStatus.planId;
        }
        /// <summary>
        /// Replaces Setting._exportCSV with an exporter under _LoadTaskFolder named by the given
        /// time, then calls WriteToCSV once with null before any device row is written.
        /// </summary>
        private static void InitExportCSV(string time){
            Setting._exportCSV = new ExportCSV(Setting._LoadTaskFolder, time);
            Setting._exportCSV.WriteToCSV(null);
        }

        /// <summary>
        /// For each requested IP, looks the device up both in the current job's status list and in
        /// the discovered platform list. Devices missing from the platform list, or locked there,
        /// are skipped. A device already in the job is reused and restarted for the new job type;
        /// otherwise a new entry is filled from the platform device and appended. Example: for IPs
        /// [A, B, C], with A already in the job, B unlocked and new, and C not discovered, A is
        /// reused, B is appended and C is ignored.
        /// </summary>
        private static void InitDeviceOperationStatusList(AbstractJobs abstractJobs, ref string provisioningAction){

            List<DeviceOperationStatusList> deviceOperationStatusList = new List<DeviceOperationStatusList>();
            for(int i = 0; i < abstractJobs.deviceIpList.Count ; i++){

                DeviceOperationStatusList deviceOperationStatus = new DeviceOperationStatusList();

                int jobDeviceIndex;
                lock (Setting.JobLock)
                {
                    // FindIndex returns -1 when the IP is not yet part of the job, which selects
                    // the append path further down.
                    jobDeviceIndex = Setting._jobStatus.deviceOperationStatusList.FindIndex(tpeDevice => tpeDevice.ipAddress.Equals(abstractJobs.deviceIpList[i]));
                }

                int tpeDeviceIndex = -1;
                lock (Setting.JobLock)
                {
                    tpeDeviceIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(tpeDevice => tpeDevice.ipAddress.Equals(abstractJobs.deviceIpList[i]));
                }

                // An IP missing from the discovered platform list gets no status entry and no CSV
                // row.
                if (tpeDeviceIndex != -1)
                {
                    bool lockStatus;
                    lock (Setting.JobLock)
                    {
                        lockStatus = Setting._tpeAndPlatformList.data.platformDevices[tpeDeviceIndex].lockStatus;
                    }
                    // A device whose platform entry is locked is likewise left out of the job.
                    if (!lockStatus)
                    {
                        lock (Setting.JobLock)
                        {
                            // Reuse path: the existing entry object stays in the list and is
                            // updated in place.
                            if (jobDeviceIndex != -1)
                            {
                                // Marks the stage for this job type as "running" before
                                // ResetDeviceStatus runs; because that reset leaves "running"
                                // values alone, the new stage survives and only other finished
                                // stages are cleared.
                                provisioningAction = InitJobStatus(abstractJobs, Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex]);

                                // A new Message replaces the previous one, so text from an earlier
                                // job on this device is not shown again.
                                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].message = new Message();
                                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].message.value = "Processing";
                                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].messageDetails = null;

                                ResetDeviceStatus(jobDeviceIndex);

                                deviceOperationStatus = Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex];

                                Setting._exportCSV.WriteToCSV(deviceOperationStatus);
                                // Skips the append and the CSV write at the end of the loop, so a
                                // reused device is written to the CSV exactly once.
                                continue;
                            }
                            // New device: copy its platform data and set every stage to "none"
                            // first, then let InitJobStatus mark the single stage for this job as
                            // "running".
                            SetDeviceOperationStatus(deviceOperationStatus, tpeDeviceIndex);
                            provisioningAction = InitJobStatus(abstractJobs, deviceOperationStatus);

                            Setting._jobStatus.deviceOperationStatusList.Add(deviceOperationStatus);
                        }
                        // Written after leaving JobLock, once the new entry is already in the
                        // shared list.
                        Setting._exportCSV.WriteToCSV(deviceOperationStatus);
                    }

                }

            }

        }

        /// <summary>
        /// Sets each of the twelve stage fields to "none" unless it is "running" or "pending", so
        /// stages still in progress from an earlier job keep their state. Example:
        /// configurationStatus "failed" becomes "none", while softwareUpgradeStatus "pending" is
        /// left as it is. The caller holds Setting.JobLock while this runs.
        /// </summary>
        private static void ResetDeviceStatus(int jobDeviceIndex)
        {
            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].tpeInstallationStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].tpeInstallationStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].tpeInstallationStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].configurationStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].configurationStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].configurationStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].softwareUpgradeStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].softwareUpgradeStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].softwareUpgradeStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].registrationStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].registrationStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].registrationStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].securityStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].securityStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].securityStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].protocolStatus.Equals("running")  && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].protocolStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].protocolStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].backupStatus.Equals("running")  && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].backupStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].backupStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].resetStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].resetStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].resetStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].snapshotStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].snapshotStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].snapshotStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].computerInterfaceStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].computerInterfaceStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].computerInterfaceStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].scriptStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].scriptStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].scriptStatus = "none";
            }

            if (!Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].ethernetStatus.Equals("running") && !Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].ethernetStatus.Equals("pending"))
            {
                Setting._jobStatus.deviceOperationStatusList[jobDeviceIndex].ethernetStatus = "none";
            }
        }
        /// <summary>
        /// Formats the current local time with the round-trip "O" pattern and replaces every colon
        /// with a hyphen, so the result can be used in a file name; for example, a time part
        /// hh:mm:ss becomes hh-mm-ss.
        /// </summary>
        private static string InitTime()
        {
            CultureInfo enUS = CultureInfo.CreateSpecificCulture("en-US");
            string time = DateTime.Now.ToString("O", enUS).Replace(":", "-");

            return time;
        }

        /// <summary>
        /// Packs seven positional arguments that BGW_DoWork reads back by index: the job, 0, the
        /// task folder, an empty string, the auto-deployment flag, and two true flags. Adding or
        /// reordering entries here needs the same change to the indices in BGW_DoWork.
        /// </summary>
        private List<object> ExcuteJobBackgroundWorker(AbstractJobs abstractJobs, bool AutoDeployment)
        {
            List<object> jobWorkerArgument = new List<object>();

            // A new worker per job, so SetJobWaitForResponse waits only on the worker started for
            // its own job.
            jobBackgroundWorker = new BackgroundWorker();
            jobBackgroundWorker.DoWork += new DoWorkEventHandler(BGW_DoWork);

            jobWorkerArgument.Add(abstractJobs);
            jobWorkerArgument.Add(0);

            string path = Setting._TaskFolder;
            jobWorkerArgument.Add(path);

            // Index 3 is read back as AutoIP and passed to ExcuteJob as planId.
            jobWorkerArgument.Add("");

            jobWorkerArgument.Add(AutoDeployment);

            jobWorkerArgument.Add(true); // first

            jobWorkerArgument.Add(true); // needCleanup

            jobBackgroundWorker.RunWorkerAsync(jobWorkerArgument);
            jobBackgroundWorker.WorkerReportsProgress = true;
            jobBackgroundWorker.WorkerSupportsCancellation = true;

            return jobWorkerArgument;
        }

        /// <summary>
        /// Starts status_DoWork with the task folder at index 0 and the auto-deployment flag at
        /// index 1. The busy check and the replacement happen under one lock, so when SetJob is
        /// called again while a job is running, no second status worker is started.
        /// </summary>
        private void ExcuteStatusBackgroundWorker(bool AutoDeployment)
        {
            lock (_statusWorkerLock)
            {
                if (statusBackgroundWorker.IsBusy)
                {
                    Setting._logger.LogEvent("statusBackgroundWorker is already running. Skipping start.");
                    return;
                }

                statusBackgroundWorker = new BackgroundWorker();
                statusBackgroundWorker.DoWork += new DoWorkEventHandler(status_DoWork);
                List<object> statusWorkerArgument = new List<object>();
                statusWorkerArgument.Add(Setting._TaskFolder);
                statusWorkerArgument.Add(AutoDeployment);

                statusBackgroundWorker.RunWorkerAsync(statusWorkerArgument);
                statusBackgroundWorker.WorkerReportsProgress = true;
                statusBackgroundWorker.WorkerSupportsCancellation = true;
            }
        }
        /// <summary>
        /// Runs on a worker thread. When a callback is present, it first reports "running" and
        /// registers AddStatus as the sub-job callback, so sub-jobs report through this instance's
        /// _jobStatusCallBack. It then calls JobUCO.DeleteDownLoadFolder, and the worker stays busy
        /// until that call returns; SetJobWaitForResponse waits on this too.
        /// </summary>
        private void status_DoWork(object? sender, DoWorkEventArgs e)
        {
            List<object> worker_arguments = e.Argument as List<object>;
            string path = (string)(worker_arguments[0]);
            bool AutoDeployment = (bool)(worker_arguments[1]);
          
            if(_jobStatusCallBack != null)
            {   
                _jobStatusCallBack("running", Setting._jobStatus);
                // Skipped when _jobStatusCallBack is null, as in SetJobWaitForResponse, which
                // leaves JobUCO._subJobCallBackIdx null.
                JobUCO._subJobCallBackIdx = AddStatus;
            }

            JobUCO.DeleteDownLoadFolder(path,  AutoDeployment);
            
        }

        /// <summary>
        /// Forwards to _jobStatusCallBack and returns true only if that call completes. Invoking a
        /// null delegate throws a NullReferenceException, so with no callback set the exception is
        /// caught here and the result is false.
        /// </summary>
        public bool AddStatus(string action, JobStatus jobStatus)
        {
            bool callbackState = false;
            try{
                //Important: initial _jobStatusCallBack and _subJobCallBackIdx!!!
                _jobStatusCallBack(action, jobStatus);
                callbackState = true;
            }catch(Exception e){
                callbackState = false;
            }
            return callbackState;
    
        }

        /// <summary>
        /// Builds a fresh JobStatus with the mode, scanning flag, "running" completion state and
        /// action, installs it as Setting._jobStatus, and reports it as "start" when a callback is
        /// set.
        /// </summary>
        private JobStatus SetJobStatus(bool AutoDeployment, string provisioningAction, List<DeviceOperationStatusList> deviceOperationStatusList)
        {
            JobStatus jobStatus = new JobStatus();
            jobStatus.provisioningMode = AutoDeployment ? "onAir" : "targeted";
            jobStatus.isScanning = AutoDeployment ? true : false;
            jobStatus.allJobsCompleted = "running";
            Setting._jobStatus.deviceOperationStatusList.AddRange(deviceOperationStatusList);
            jobStatus.provisioningAction = provisioningAction;
            Setting._jobStatus = jobStatus;

            if (_jobStatusCallBack != null)
            {
                _jobStatusCallBack("start", jobStatus);
            }

            return jobStatus;
        }

        /// <summary>
        /// Copies the identity, network, version, backup and snapshot fields of platform device j
        /// into the entry. It then sets every stage to "none", the overall state to "running" and
        /// the message to "Connected". j comes from a FindIndex result already checked against -1,
        /// and the caller holds JobLock.
        /// </summary>
        private static void SetDeviceOperationStatus(DeviceOperationStatusList deviceOperationStatus, int j)
        {
            deviceOperationStatus.ipAddress = Setting._tpeAndPlatformList.data.platformDevices[j].ipAddress;
            deviceOperationStatus.ipv6Address = Setting._tpeAndPlatformList.data.platformDevices[j].ipv6Address;
            deviceOperationStatus.interfaceIndex = Setting._tpeAndPlatformList.data.platformDevices[j].interfaceIndex;
            deviceOperationStatus.ipv4Address = Setting._tpeAndPlatformList.data.platformDevices[j].ipv4Address;
            deviceOperationStatus.macAddress = Setting._tpeAndPlatformList.data.platformDevices[j].macAddress;
            deviceOperationStatus.modelName = Setting._tpeAndPlatformList.data.platformDevices[j].modelName;
            deviceOperationStatus.serialNumber = Setting._tpeAndPlatformList.data.platformDevices[j].serialNumber;
            deviceOperationStatus.swiftAgentVesion = Setting._tpeAndPlatformList.data.platformDevices[j].swiftAgentVesion;
            deviceOperationStatus.softwareVersion = Setting._tpeAndPlatformList.data.platformDevices[j].softwareVersion;
            deviceOperationStatus.firmwareVersion = Setting._tpeAndPlatformList.data.platformDevices[j].firmwareVersion;
            deviceOperationStatus.biosVersion = Setting._tpeAndPlatformList.data.platformDevices[j].biosVersion;
            deviceOperationStatus.hostName = Setting._tpeAndPlatformList.data.platformDevices[j].hostName;
            deviceOperationStatus.secureType = Setting._tpeAndPlatformList.data.platformDevices[j].secureType;
            deviceOperationStatus.ethernetConnect = Setting._tpeAndPlatformList.data.platformDevices[j].ethernetConnect;
            deviceOperationStatus.hostName = Setting._tpeAndPlatformList.data.platformDevices[j].hostName;
            deviceOperationStatus.backupEstimatedSpaceRequired = Setting._tpeAndPlatformList.data.platformDevices[j].backupEstimatedSpaceRequired;
            deviceOperationStatus.backupAvailableSpace = Setting._tpeAndPlatformList.data.platformDevices[j].backupAvailableSpace;
            deviceOperationStatus.availableSpace = Setting._tpeAndPlatformList.data.platformDevices[j].availableSpace;
            deviceOperationStatus.snapshotAvailableSpace = Setting._tpeAndPlatformList.data.platformDevices[j].snapshotAvailableSpace;
            deviceOperationStatus.snapshotEstimatedSpaceRequired = Setting._tpeAndPlatformList.data.platformDevices[j].snapshotEstimatedSpaceRequired;
            deviceOperationStatus.snapshotAvailable = Setting._tpeAndPlatformList.data.platformDevices[j].snapshotAvailable;
            deviceOperationStatus.snapshotCreateTime = Setting._tpeAndPlatformList.data.platformDevices[j].snapshotCreateTime;
            deviceOperationStatus.snapshotSize = Setting._tpeAndPlatformList.data.platformDevices[j].snapshotSize;
            deviceOperationStatus.backupCreateTime = Setting._tpeAndPlatformList.data.platformDevices[j].backupCreateTime;
            deviceOperationStatus.backupSize = Setting._tpeAndPlatformList.data.platformDevices[j].backupSize;
            deviceOperationStatus.backupAvailable = Setting._tpeAndPlatformList.data.platformDevices[j].backupAvailable;
            deviceOperationStatus.netmask = Setting._tpeAndPlatformList.data.platformDevices[j].netmask;
            deviceOperationStatus.ipv6Mode = Setting._tpeAndPlatformList.data.platformDevices[j].ipv6Mode;
            deviceOperationStatus.ipv4Mode = Setting._tpeAndPlatformList.data.platformDevices[j].ipv4Mode;
            deviceOperationStatus.scanType = Setting._tpeAndPlatformList.data.platformDevices[j].scanType;
            deviceOperationStatus.mdns = Setting._tpeAndPlatformList.data.platformDevices[j].mdns;
            deviceOperationStatus.ethernetId = Setting._tpeAndPlatformList.data.platformDevices[j].ethernetId;
            deviceOperationStatus.profileId = Setting._tpeAndPlatformList.data.platformDevices[j].profileId;

            // All twelve stages start at "none" so that InitJobStatus, called next, leaves exactly
            // one stage "running" for a new device.
            deviceOperationStatus.softwareUpgradeStatus = "none";
            deviceOperationStatus.configurationStatus = "none";
            deviceOperationStatus.registrationStatus = "none";
            deviceOperationStatus.securityStatus = "none";
            deviceOperationStatus.protocolStatus = "none";
            deviceOperationStatus.tpeInstallationStatus = "none";
            deviceOperationStatus.scriptStatus = "none";
            deviceOperationStatus.ethernetStatus = "none";
            deviceOperationStatus.backupStatus = "none";
            deviceOperationStatus.resetStatus = "none";
            deviceOperationStatus.snapshotStatus = "none";
            deviceOperationStatus.computerInterfaceStatus = "none";
            deviceOperationStatus.overallStatus = "running";

            deviceOperationStatus.message = new Message();
            deviceOperationStatus.messageDetails = null;
            deviceOperationStatus.message.value = "Connected";

            // The "o" format of a UTC time gives an ISO 8601 timestamp that ends in Z.
            deviceOperationStatus.lastUpdatedTime = DateTime.UtcNow.ToString("o");
        }

        /// <summary>
        /// Maps the job's runtime class name to the stage field to mark as "running" and to the
        /// action keyword stored on the job. Matching uses only the short type name, so renaming a
        /// job class silently changes the branch taken. An unknown name marks no stage and returns
        /// an empty action, but still sets the overall state to "running". Example:
        /// "SystemUpgradeOfJobs" sets softwareUpgradeStatus and returns "firmwareUpgrade".
        /// </summary>
        private static string InitJobStatus(AbstractJobs abstractJobs, DeviceOperationStatusList deviceOperationStatus)
        {
            string provisioningAction = string.Empty;

            switch (abstractJobs.GetType().Name)
            {
                // Registration, configuration, plain security and TPE installation jobs mark their
                // stage but leave the action empty.
                case "DeviceRegistrationOfJobs":
                    deviceOperationStatus.registrationStatus = "running";
                    break;
                case "ConfigurationOfJobs":
                    deviceOperationStatus.configurationStatus = "running";
                    break;
                case "ImportConfigOfJobs":
                    deviceOperationStatus.configurationStatus = "running";
                    provisioningAction = "importConfig";
                    break;
                case "ExportConfigOfJobs":
                    deviceOperationStatus.configurationStatus = "running";
                    provisioningAction = "exportConfig";
                    break;
                case "SoftwareUpgradeOfJobs":
                    deviceOperationStatus.softwareUpgradeStatus = "running";
                    provisioningAction = "upgradeFirmware";
                    break;
                case "SystemUpgradeOfJobs": //Upgrade package file
                    deviceOperationStatus.softwareUpgradeStatus = "running";
                    provisioningAction = "firmwareUpgrade";
                    break;
                case "SystemImageFromFileOfJobsMEM": //Upgrade firmware image package file
                    deviceOperationStatus.softwareUpgradeStatus = "running";
                    provisioningAction = "firmwareUpgrade";
                    break;
                case "SecurityOfJobs":
                    deviceOperationStatus.securityStatus = "running";
                    break;
                case "SecurityFirewallOfJobs":
                    deviceOperationStatus.securityStatus = "running";
                    provisioningAction = "security";
                    break;
                case "ProtocolOfJobs":
                    deviceOperationStatus.protocolStatus = "running";
                    provisioningAction = "protocol";
                    break;
                // All three command-style job types share the script stage and action.
                case "LinuxCommandOfJobs":
                case "TPELinuxCommandOfJobs":
                case "ScriptOfJobs":
                    deviceOperationStatus.scriptStatus = "running";
                    provisioningAction = "script";
                    break;
                case "TPEInstallationOfJobs":
                    deviceOperationStatus.tpeInstallationStatus = "running";
                    break;
                case "EthernetAIGOfJobs":
                case "EthernetConfigOfJobs":
                case "AgentEthernetConfigOfJobs":
                    deviceOperationStatus.ethernetStatus = "running";
                    provisioningAction = "setNetwork";
                    break;
                // Space calculation counts as a backup stage, the same as backup from file.
                case "CalculateSpaceOfJobs":
                case "BackupFromFileOfJobs":
                    deviceOperationStatus.backupStatus = "running";
                    provisioningAction = "backup";
                    break;
                case "SystemResetOfJobs":
                    deviceOperationStatus.resetStatus = "running";
                    provisioningAction = "reset";
                    break;
                case "ResetDefaultOfJobs":
                    deviceOperationStatus.resetStatus = "running";
                    provisioningAction = "reset";
                    break;
                case "CreateSnapshotOfJobs":
                    deviceOperationStatus.snapshotStatus = "running";
                    provisioningAction = "snapshot";
                    break;
                case "RebootOfJobs":
                    deviceOperationStatus.resetStatus = "running";
                    provisioningAction = "reboot";
                    break;
                case "ComputerInterfaceOfJobs":
                    deviceOperationStatus.computerInterfaceStatus = "running";
                    provisioningAction = "computerInterface";
                    break;
                case "AssignIPOfJobs":
                    deviceOperationStatus.ethernetStatus = "running";
                    provisioningAction = "setNetwork";
                    break;
                case "CreateBackupFileOfJobsMEM":
                    deviceOperationStatus.backupStatus = "running";
                    provisioningAction = "backup";
                    break;
                case "RestoreBackupFileOfJobsMEM":
                    deviceOperationStatus.backupStatus = "running";
                    provisioningAction = "backup";
                    break;
                case "DeleteBackupFileOfJobsMEM":
                    deviceOperationStatus.backupStatus = "running";
                    provisioningAction = "backup";
                    break;
                case "CreateSnapshotOfJobsMEM":
                    deviceOperationStatus.snapshotStatus = "running";
                    provisioningAction = "snapshot";
                    break;
                case "RestoreSnapshotOfJobsMEM":
                    deviceOperationStatus.snapshotStatus = "running";
                    provisioningAction = "snapshot";
                    break;
                case "DeleteSnapshotOfJobsMEM":
                    deviceOperationStatus.snapshotStatus = "running";
                    provisioningAction = "snapshot";
                    break;
                default:
                    break;
            }

            deviceOperationStatus.overallStatus = "running";
            return provisioningAction;
        }
        
        /// <summary>
        /// Unpacks the arguments built by ExcuteJobBackgroundWorker by position and runs the job on
        /// this worker thread. A job with no device IPs runs nothing and leaves allJobsCompleted at
        /// "running".
        /// </summary>
        private void BGW_DoWork(object? sender, DoWorkEventArgs e)
        {
            List<object> worker_arguments = e.Argument as List<object>;

            AbstractJobs abstractJobs = (AbstractJobs)(worker_arguments[0]);
            int indexOfJob = (int)worker_arguments[1];
            string folderFullname = (string)worker_arguments[2];
            Type typeOfJob = abstractJobs.GetType();
            string AutoIP = (string)worker_arguments[3];
            bool AutoDeployment = (bool)worker_arguments[4];
            bool first = (bool)worker_arguments[5];
            bool needCleanup = (bool)worker_arguments[6];

            if (abstractJobs.deviceIpList.Count != 0){
                try
                {
                    // AutoIP, the empty string from index 3, is passed on as the planId parameter.
                    ExcuteJob(abstractJobs, folderFullname, typeOfJob, AutoIP, first);
                }
                catch (Exception ex)
                {
                    Setting._logger.LogEvent("BGW_DoWork: " + ex.ToString());
                    // The only outcome this worker records: any exception from the handler marks
                    // the whole job "failed", which SetJobWaitForResponse turns into 400.
                    Setting._jobStatus.allJobsCompleted = "failed";
                }
            }
        }
        /// <summary>
        /// Each case logs the type name, sets the shared provisioningAction, builds a handler
        /// around the shared status and the job, and runs its task synchronously on the calling
        /// worker thread. Type names without a case here run no handler, and the worker finishes at
        /// once.
        /// </summary>
        private static void ExcuteJob(AbstractJobs abstractJobs, string folderName, Type type, string planId, bool first)
        {
            switch (type.Name)
            {
                case "CalculateSpaceOfJobs":
                    {
                        Setting._logger.LogEvent("CalculateSpaceOfJobs");
                        Setting._jobStatus.provisioningAction = "backup";
                        // Passes an empty folder, whereas BackupFromFileOfJobs below passes the
                        // task folder.
                        var backup = new Backup.BackupUCO(Setting._jobStatus, abstractJobs, String.Empty);
                        backup.BackupTask();
                        break;
                    }
                case "BackupFromFileOfJobs":
                    {
                        Setting._logger.LogEvent("BackupFromFileOfJobs");
                        Setting._jobStatus.provisioningAction = "backup";
                        var backup = new Backup.BackupUCO(Setting._jobStatus, abstractJobs, folderName);
                        backup.BackupTask();
                        break;
                    }
                case "ScriptOfJobs":
                    {
                        Setting._logger.LogEvent("ScriptOfJobs");
                        Setting._jobStatus.provisioningAction = "script";
                        
                        // Among the handlers here, only the script, file backup and system upgrade
                        // handlers receive the task folder.
                        var script = new Script.LinuxCommandUCO(Setting._jobStatus, abstractJobs, folderName);
                        script.ImportCommand();
                        break;
                    }
                case "AgentEthernetConfigOfJobs":
                    {
                        Setting._logger.LogEvent("AgentEthernetConfigOfJobs");
                        Setting._jobStatus.provisioningAction = "setNetwork";
                        
                        var ethernet = new Ethernet.EthernetUCO(Setting._jobStatus, abstractJobs);
                        ethernet.ExecuteEthernetTask();
                        
                        break;
                    }
                case "SystemResetOfJobs":
                    {
                        Setting._logger.LogEvent("SystemResetOfJobs");
                        Setting._jobStatus.provisioningAction = "reset";
                        
                        var reset = new Reset.ResetUCO(Setting._jobStatus, abstractJobs);
                        reset.ExecuteResetTask();
                        
                        break;
                    }
                case "ResetDefaultOfJobs":
                    {
                        Setting._logger.LogEvent("ResetDefaultOfJobs");
                        Setting._jobStatus.provisioningAction = "reset";
                        
                        var reset = new Reset.ResetUCO(Setting._jobStatus, abstractJobs);
                        reset.ExecuteResetTask();
                        
                        break;
                    }
                case "RebootOfJobs":
                    {
                        Setting._logger.LogEvent("RebootOfJobs");
                        Setting._jobStatus.provisioningAction = "reboot";
                        
                        var reboot = new Reboot.RebootUCO(Setting._jobStatus, abstractJobs);
                        reboot.ExecuteRebootTask();

                        break;
                    }
                case "CreateSnapshotOfJobs":
                    {
                        Setting._logger.LogEvent("CreateSnapshotOfJobs");
                        Setting._jobStatus.provisioningAction = "snapshot";
                        
                        var snapshot = new Snapshot.SnapshotUCO(Setting._jobStatus, abstractJobs);
                        snapshot.ExecuteSnapshotTask();
                        break;
                    }
                case "SystemUpgradeOfJobs":
                    {
                        Setting._logger.LogEvent("SystemUpgradeOfJobs");
                        Setting._jobStatus.provisioningAction = "firmwareUpgrade";
                        
                        // Both upgrade job types build the same handler with the same arguments.
                        var system = new SystemUpgrade.SystemUpgradeUCO(Setting._jobStatus, abstractJobs, folderName);
                        system.ExecuteUpgradeTask();
                        break;
                    }
                case "SystemImageFromFileOfJobsMEM":
                    {
                        Setting._logger.LogEvent("SystemImageFromFileOfJobsMEM");
                        Setting._jobStatus.provisioningAction = "firmwareUpgrade";
                        
                        var system = new SystemUpgrade.SystemUpgradeUCO(Setting._jobStatus, abstractJobs, folderName);
                        system.ExecuteUpgradeTask();
                        break;
                    }
                case "ComputerInterfaceOfJobs":
                    {
                        Setting._logger.LogEvent("ComputerInterfaceOfJobs");
                        Setting._jobStatus.provisioningAction = "computerInterface";
                        
                        var computerInterface = new ComputerInterface.ComputerInterfacetUCO(Setting._jobStatus, abstractJobs);
                        computerInterface.ExecuteComputerInterfaceTask();
                        break;
                    }
                case "AssignIPOfJobs":
                    {
                        Setting._logger.LogEvent("AssignIPOfJobs");
                        Setting._jobStatus.provisioningAction = "setNetwork";
                        
                        var AssignIP = new AssignIP.AssignIPUCO(Setting._jobStatus, abstractJobs);
                        AssignIP.ExecuteAssignIPTask();
                        break;
                    }
                case "SecurityFirewallOfJobs":
                    {
                        Setting._logger.LogEvent("SecurityFirewallOfJobs");
                        Setting._jobStatus.provisioningAction = "security";
                        
                        var security = new Security.SecurityFirewallUCO(Setting._jobStatus, abstractJobs);
                        security.ExecuteSecurityTask();
                        break;
                    }
                case "ProtocolOfJobs":
                    {
                        Setting._logger.LogEvent("ProtocolOfJobs");
                        Setting._jobStatus.provisioningAction = "protocol";

                        var protocol = new Protocol.ProtocolUCO(Setting._jobStatus, abstractJobs);
                        protocol.ExecuteProtocolTask();
                        break;
                    }
                case "CreateBackupFileOfJobsMEM":
                    {
                        Setting._logger.LogEvent("CreateBackupFileOfJobsMEM");
                        Setting._jobStatus.provisioningAction = "backup";
                        
                        // The create, restore and delete backup variants build the same handler in
                        // the same way, so any difference between them must come from the job
                        // object passed in.
                        var createBackup = new Backup.BackupUCO(Setting._jobStatus, abstractJobs, String.Empty);
                        createBackup.BackupTask();
                        break;
                    }
                case "RestoreBackupFileOfJobsMEM":
                    {
                        Setting._logger.LogEvent("RestoreBackupFileOfJobsMEM");
                        Setting._jobStatus.provisioningAction = "backup";
                        
                        var restoreBackup = new Backup.BackupUCO(Setting._jobStatus, abstractJobs, String.Empty);
                        restoreBackup.BackupTask();
                        break;
                    }
                case "DeleteBackupFileOfJobsMEM":
                    {
                        Setting._logger.LogEvent("DeleteBackupFileOfJobsMEM");
                        Setting._jobStatus.provisioningAction = "backup";
                        
                        var deleteBackup = new Backup.BackupUCO(Setting._jobStatus, abstractJobs, String.Empty);
                        deleteBackup.BackupTask();
                        break;
                    }
                case "CreateSnapshotOfJobsMEM":
                    {
                        Setting._logger.LogEvent("CreateSnapshotOfJobsMEM");
                        Setting._jobStatus.provisioningAction = "snapshot";
                        
                        // The three snapshot variants likewise differ only in the job object the
                        // handler receives.
                        var createSnapshot = new Snapshot.SnapshotUCO(Setting._jobStatus, abstractJobs);
                        createSnapshot.ExecuteSnapshotTask();
                        break;
                    }
                case "RestoreSnapshotOfJobsMEM":
                    {
                        Setting._logger.LogEvent("RestoreSnapshotOfJobsMEM");
                        Setting._jobStatus.provisioningAction = "snapshot";
                        
                        var restoreSnapshot = new Snapshot.SnapshotUCO(Setting._jobStatus, abstractJobs);
                        restoreSnapshot.ExecuteSnapshotTask();
                        break;
                    }
                case "DeleteSnapshotOfJobsMEM":
                    {
                        Setting._logger.LogEvent("DeleteSnapshotOfJobsMEM");
                        Setting._jobStatus.provisioningAction = "snapshot";
                        
                        var deleteSnapshot = new Snapshot.SnapshotUCO(Setting._jobStatus, abstractJobs);
                        deleteSnapshot.ExecuteSnapshotTask();
                        break;
                    }
            }
        }

        /// <summary>
        /// Blocking variant of SetJob that returns a status code instead of a planId. It first
        /// clears both the instance callback and the sub-job callback, so nothing is reported while
        /// it runs, and it does not take _LockSetJob. After the same setup as SetJob, it polls once
        /// a second until both workers are idle.
        /// </summary>
        public int SetJobWaitForResponse(AbstractJobs abstractJobs){
            int result = 0;

            try{
                execDetectCount = 0; //for old API
                _jobStatusCallBack = null;
                JobUCO._subJobCallBackIdx = null;

                Directory.CreateDirectory(Setting._TaskFolder);

                InitExportCSV(InitTime());

                bool autoDeployment = false;
                string provisioningAction = string.Empty;

                // Same merge as in SetJob; devices that are not discovered or are locked are left
                // out.
                InitDeviceOperationStatusList(abstractJobs, ref provisioningAction);

                Setting._jobStatus.provisioningMode = autoDeployment ? "onAir" : "targeted";
                Setting._jobStatus.isScanning = autoDeployment ? true : false;
                Setting._jobStatus.allJobsCompleted = "running";
                Setting._jobStatus.provisioningAction = provisioningAction;
                
                // _jobStatusCallBack was set to null at the start of this method, so this runs
                // only if another thread sets it in between.
                if(_jobStatusCallBack != null)
                {
                    _jobStatusCallBack("start", Setting._jobStatus);
                }
                
                ExcuteStatusBackgroundWorker(autoDeployment);
                Thread.Sleep(1000);
                
                ExcuteJobBackgroundWorker(abstractJobs, autoDeployment);
                
                // The do-while always sleeps at least once. If the status worker was skipped
                // because an earlier one was still busy, the loop also waits for that older
                // worker. Example: a job that finishes after 3.5 seconds ends the loop on about
                // the fourth check.
                do
                {
                    Thread.Sleep(1000);
                } while(statusBackgroundWorker.IsBusy || jobBackgroundWorker.IsBusy);
                
                // A "failed" value, such as the one BGW_DoWork writes when the job throws, gives
                // 400; any other value, including "running", gives 200.
                if(Setting._jobStatus.allJobsCompleted == "failed"){
                    result = 400;
                }else{
                    result = 200;
                }
                
            }catch(Exception e){
                // An exception during setup or while waiting also gives 400; only the integer
                // result leaves this method.
                ErrorData errorData = new ErrorData ();
                errorData.error = new Error();
                errorData.error.message = "SetJobWaitForResponse: Unknown Error";
                errorData.error.exception = e.ToString();
                errorData.error.code = 400;            
                result = 400;
            }

            return result;
        }

        /// <summary>
        /// Receives a status keyword, "start" or "running" in this class, together with the shared
        /// JobStatus held in Setting._jobStatus.
        /// </summary>
        public delegate void JobStatusCallBack(string status, JobStatus jobStatus);
        /// <summary>
        /// Static, so the value is shared by every instance.
        /// </summary>
        public static int edgeDevice = 0; //0:TPE, 1:Edge
    }
}
