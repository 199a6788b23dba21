/*
 * Runs the configuration import or export step of a provisioning job. The constructor picks an
 * import or export behavior from the job's runtime type, selects devices that have not failed and
 * whose IP is in the job, and marks them pending. ConfigurationTask calls the behavior's
 * PrepareConfigurationTask once, then polls every five seconds. It starts one BackgroundWorker per
 * pending device whose password and software-upgrade steps pass JobUCO.GetStatus. Each worker
 * marks its device running, gets a login, fails devices without a software version, runs the
 * behavior's ExecuteConfigTask, maps the status code to succeed or failed, updates the LED, and
 * writes a CSV row.
 */
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;
using Selmeria.Device.Control;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Selmeria.Device.Certificate;
using System.Security.Cryptography.X509Certificates;

namespace Selmeria.Device.Configuration
{
    /// <summary>
    /// Single-field JSON shape carrying a downloadLink string.
    /// </summary>
    public class ConfigFileExport
    {
        public string downloadLink { get; set; }
    }

    public class ConfigurationUCO
    {
        /// <summary>
        /// JSON shape: data holds fileName, fileSize and a diff whose imported and current parts
        /// each carry model and tpeversion.
        /// </summary>
        public class ImportConfigRoot
        {
            public ImportConfigData data { get; set; }

        }

        public class ImportConfigData
        {
            public string      fileName { get; set; }
            public int         fileSize { get; set; }
            public Diff        diff     { get; set; }

        }

        public class Diff
        {
            public Imported imported { get; set; }
            public Current  current { get; set; }
        }

        public class Imported
        {
            public string model { get; set; }
            public string tpeversion { get; set; }
        }

        public class Current
        {
            public string model { get; set; }
            public string tpeversion { get; set; }
        }

        /// <summary>
        /// Shared job state: workers running in parallel update entries of its
        /// deviceOperationStatusList, one entry per worker.
        /// </summary>
        public JobStatus jobStatus { get; set; }
        public Selmeria.Utility.ConfigurationOfJobs configurationOfJobs { get; set; }
        /// <summary>
        /// Set by DecideExportOrImportJob. It stays null when the job is neither an import nor an
        /// export.
        /// </summary>
        public IConfigurationBehavior iConfigurationBehavior { get; set; }


        public int finish { get; set; }
        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }
        public List<int> deviceIndexList { get; set; }

        /// <summary>
        /// DecideExportOrImportJob runs before any field is set, so it depends only on its
        /// arguments. folderName is passed only to the import behavior.
        /// </summary>
        public ConfigurationUCO(JobStatus jobStatus, AbstractJobs configurationOfJobs, string folderName)
        {
            DecideExportOrImportJob(configurationOfJobs, folderName);

            this.jobStatus = jobStatus;
            this.finish = 0;
            this.deviceCount = jobStatus.deviceOperationStatusList.Count;
            this.jobDeviceCount = configurationOfJobs.deviceIpList.Count;

            InitDeviceIndexList(jobStatus, configurationOfJobs);
        }

        private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs configurationOfJobs)
        {
            // Values are indexes into deviceOperationStatusList for devices whose overallStatus
            // isn't failed and whose ipAddress is in the job's IP list.
            deviceIndexList = jobStatus.deviceOperationStatusList
            .Select((deviceOperationStatus, index) => new { deviceOperationStatus, index }) // 添加索引值
            .Where(p => p.deviceOperationStatus.overallStatus != "failed" && configurationOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
            .Select(x => x.index)
            .ToList();

            deviceIndexList
                    .ForEach((index) =>
                    {
                        jobStatus.deviceOperationStatusList[index].configurationStatus = "pending";
                        jobStatus.deviceOperationStatusList[index].latestUpdatedTime = DateTime.UtcNow.ToString("o");
                    });
        }

        /// <summary>
        /// Matches Type.Name, the simple class name without namespace. A subclass of
        /// ImportConfigOfJobs or ExportConfigOfJobs therefore matches neither branch, and
        /// iConfigurationBehavior stays null.
        /// </summary>
        private void DecideExportOrImportJob(AbstractJobs configurationOfJobs, string folderName)
        {
            Type type = configurationOfJobs.GetType();
            //this is decide import or export json
            if (type.Name.Equals("ImportConfigOfJobs"))
            {
                this.iConfigurationBehavior = new ImportConfigurationUCO()
                {
                    importConfigOfJobs = (ImportConfigOfJobs)configurationOfJobs,
                    folderName = folderName
                };
            }
            else if (type.Name.Equals("ExportConfigOfJobs"))
            {
                this.iConfigurationBehavior = new ExportConfigurationUCO()
                {
                    exportConfigOfJobs = (ExportConfigOfJobs)configurationOfJobs,
                };
            }
        }


        /// <summary>
        /// PrepareConfigurationTask runs once before polling. The loop ends on the first pass in
        /// which no device is left waiting as pending.
        /// </summary>
        public async void ConfigurationTask()
        {
            Utility.Configuration mainConfiguration = iConfigurationBehavior.PrepareConfigurationTask(deviceIndexList, jobStatus);

            List<BackgroundWorker>? backgroundWorkers = new List<BackgroundWorker>();
            while (true)
            {
                List<bool>? createJob = CheckPreTaskStatus();
                bool allFinish = true;
                //update job
                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);
                if (allFinish)
                {
                    break;
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// A device chosen here is set to running before its worker starts, so the next five-second
        /// pass does not start it again.
        /// </summary>
        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
        {
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                if (createJob[i])
                {
                    if (!(jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("skipped") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("none") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("running") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("succeed") ||
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("failed")))
                    {
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus = "running";
                        BackgroundWorker backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += new DoWorkEventHandler(ConfigurationWork);
                        // Passes the status-list index boxed as object; ConfigurationWork unboxes
                        // it with an int cast.
                        backgroundWorker.RunWorkerAsync(deviceIndexList[i]);
                        backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorkers.Add(backgroundWorker);
                    }
                }
                else
                {
                    // A pending device that CheckPreTaskStatus held back because an earlier step
                    // has not passed keeps the loop alive.
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("pending"))
                        allFinish = false;
                }
            }

            return allFinish;
        }

        /// <summary>
        /// createJob[i] is true only when the status is not skipped, none, running, succeed or
        /// failed, and both passwordStatus and softwareUpgradeStatus pass JobUCO.GetStatus.
        /// Example: a pending device whose password step passes but whose upgrade step does not
        /// gets false, and polling continues for it.
        /// </summary>
        private List<bool> CheckPreTaskStatus()
        {
            //preDevice upgrade firmware
            List<bool> createJob = new List<bool>();

            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                createJob.Add(false);
                if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("skipped"))
                {
                    createJob[i] = false;
                    continue;
                }
                else if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("none") ||
                          jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("running") ||
                          jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("succeed") ||
                          jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("failed"))
                {
                    createJob[i] = false;
                    continue;
                }

                DeviceOperationStatusList currentDevice = jobStatus.deviceOperationStatusList[deviceIndexList[i]];
                bool previousPass = true;

                if (!JobUCO.GetStatus(currentDevice.passwordStatus))
                    previousPass = false;

                if (!JobUCO.GetStatus(currentDevice.softwareUpgradeStatus))
                    previousPass = false;

                if (previousPass == true)
                {
                    createJob[i] = true;
                }
            }

            return createJob;
        }


        /// <summary>
        /// Handles one device on a thread-pool thread. FinishTask runs even when CheckHasFirmware
        /// stops the import, so a device without a software version still gets a final CSV row.
        /// </summary>
        private async void ConfigurationWork(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;

            PrepareJobStatus(deviceIndex);

            Login newlogin;
            DeviceApi deviceApi;

            // The last argument is true when softwareUpgradeStatus is anything but none.
            if(!jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus.Equals("none"))
                JobUCO.SetDeviceApiAccount(deviceIndex, out newlogin, out deviceApi, jobStatus, true);
            else
                JobUCO.SetDeviceApiAccount(deviceIndex, out newlogin, out deviceApi, jobStatus, false);

            bool has_firmware = CheckHasFirmware(deviceIndex);

            if (has_firmware)
            {
                int statusCode = UpdateDeviceConfig(deviceIndex, newlogin);

                var deviceOperationStatus = CheckErrorStatus(deviceIndex, newlogin, statusCode);
                CheckLEDStatus(deviceOperationStatus, newlogin);
            }

            FinishTask(deviceIndex);
        }

        /// <summary>
        /// Turns any exception from the behavior into 400 and puts the exception text into the
        /// device message, so CheckErrorStatus then marks the step failed.
        /// </summary>
        private int UpdateDeviceConfig(int deviceIndex, Login newlogin)
        {
            int statusCode;
            try
            {
                statusCode = iConfigurationBehavior.ExecuteConfigTask(jobStatus, deviceIndex, newlogin);
            }
            catch (Exception exception)
            {
                statusCode = 400;
                Debug.WriteLine("Update Device Configuration Exception : {0}", exception);
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UPDATE_DEVICE_CONFIGURATION_EXCEPTION";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Unknown Error - Code: {" + exception + "}";
                GlobalSettings._logger.LogEvent("Update Device Configuration Exception : {0}", exception);
            }

            return statusCode;
        }
        

        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);

            Debug.WriteLine("[Info]:Import Configuration of {0} is {1}\n", jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus);
            GlobalSettings._logger.LogEvent("[Info]:Import Configuration of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus + "\n");
        }

        /// <summary>
        /// For models whose name does not contain AIG-101, tries up to three times to enable
        /// provisioning, pausing five seconds after each failure including the last, and returns
        /// the code of the last enable call. For AIG-101 it makes no call and returns 200. Example:
        /// 500, 500, 200 returns 200 after two pauses.
        /// </summary>
        private int EnableProvisionStatus(int deviceIndex, Login newlogin)
        {
            int retry = 0;
            string message = string.Empty;
            int code = 200;

            if (!jobStatus.deviceOperationStatusList[deviceIndex].modelName.Contains("AIG-101"))
            {
                var result = new ProvisioningConfiguration();
                do
                {
                    // The code set by ref here is overwritten by the enable call on the next line.
                    result = DeviceSecurityUCO.GetProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref code, newlogin);
                    code = DeviceSecurityUCO.EnableProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref message, false, newlogin);

                    if (code == 200)
                        break;
                    retry++;
                    Thread.Sleep(5000);
                } while (retry < 3);

            }
            return code;
        }

        /// <summary>
        /// A null softwareVersion marks the step failed and passes the entry to SetJobsSkipped; the
        /// import is then not attempted.
        /// </summary>
        private bool CheckHasFirmware(int deviceIndex)
        {
            bool has_firmware = true;

            if (jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion == null)
            {
                has_firmware = false;

                jobStatus.deviceOperationStatusList[deviceIndex].message.key   = "NO_OPTION_TO_INSTALL_TPE";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Can't proceed the provision plan due to the option of TPE installation is disabled.";

                jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "failed";
                DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);
            }

            return has_firmware;
        }

        /// <summary>
        /// Sets overall and step status to running and writes a CSV row before any login or
        /// request.
        /// </summary>
        private void PrepareJobStatus(int deviceIndex)
        {
            Debug.WriteLine("[Info]:Prepare to device Import Configuration of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            GlobalSettings._logger.LogEvent("[Info]:Prepare to device Import Configuration of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);

            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
        }

        /// <summary>
        /// On 200, advances completedStep and reports progress against
        /// GlobalSettings._allStepCount. Example: completedStep 2 with 4 steps becomes "Step 3 of 4
        /// is completed." Status 0 sets a timeout message. Any other failure keeps the message the
        /// behavior left. overallStatus is not changed here.
        /// </summary>
        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, Login newlogin, int statusCode)
        {
            if (statusCode == 200)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep += 1;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] Step " + jobStatus.deviceOperationStatusList[deviceIndex].completedStep + " of " + GlobalSettings._allStepCount + " is completed.";

                jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "succeed";
            }
            else
            {
                if (statusCode == 0)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Unknown Error - code: TIMEOUT";
                }
                jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "failed";
            }

            DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];

            // Only failed entries go through SetJobsSkipped. The local reference is passed by ref
            // and then returned for the LED update.
            if (jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus.Equals("failed"))
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);

            return deviceOperationStatus;
        }

        /// <summary>
        /// Passes the entry by ref to LedUCO.SetLedStatus. A replacement assigned there reaches
        /// only this method's parameter, not the caller's variable.
        /// </summary>
        private void CheckLEDStatus(DeviceOperationStatusList deviceOperationStatus, Login newlogin)
        {
            LedUCO.SetLedStatus(ref deviceOperationStatus, newlogin);
        }
        // ProgressChanged
        private static void BGW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }
    }
}
