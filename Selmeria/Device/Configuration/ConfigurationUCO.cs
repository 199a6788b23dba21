/*
 * Runs one configuration job over a batch of devices. The constructor chooses an import or export
 * behavior from the job's runtime type, then selects the status entries that take part and marks
 * them pending. ConfigurationTask polls every five seconds and starts one BackgroundWorker for
 * each pending device whose software upgrade stage reports ready. Each worker marks its device
 * running, logs in, runs the chosen behavior and turns the returned status code into succeed or
 * failed with a message. It then updates the LED and writes the row to the CSV report. All workers
 * share jobStatus, and each writes only to the entry at its own index.
 */
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Selmeria.Device.Control;
using Selmeria.Device.Scanning;
using static Selmeria.Utility.OperationStatus;
using Selmeria.Utility;
using Selmeria.Device.Certificate;
using System.Diagnostics;

using JsonSerializer = System.Text.Json.JsonSerializer;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Selmeria.Device.TPEInformation;

using System.Linq;

namespace Selmeria.Device.Configuration
{
    /// <summary>
    /// Lower-case property names match JSON keys exactly, which System.Text.Json needs by default
    /// because its name matching is case-sensitive.
    /// </summary>
    public class ImportConfigData
    {
        public string fileName { get; set; }
        public int fileSize { get; set; }
        public Diff diff { get; set; }
    }
    public class Current
    {
        public string model { get; set; }
        public string tpeversion { get; set; }
    }
    public class Imported
    {
        public string model { get; set; }
        public string tpeversion { get; set; }
    }
    public class Diff
    {
        public Imported imported { get; set; }
        public Current current { get; set; }
    }
    public class ImportConfigRoot
    {
        public ImportConfigData data { get; set; }
    }

    /// <summary>
    /// Wraps a single url under a data object and uses the same lower-case naming as the import
    /// shapes above.
    /// </summary>
    public class ExportConfigUrlData
    {
        public string url { get; set; }
    }
    public class ExportConfigUrlRoot
    {
        public ExportConfigUrlData data { get; set; }
    }
    public class ConfigFileExport
    {
        public string downloadLink { get; set; }
    }
    public class ConfigurationUCO
    {
        /// <summary>
        /// Shared by every worker thread; each entry of deviceOperationStatusList is read and
        /// written by the poll loop and by the worker started for that entry.
        /// </summary>
        public JobStatus jobStatus { get; set; }
        public ConfigurationOfJobs configurationOfJobs { get; set; }
        public IConfigurationBehavior iConfigurationBehavior { get; set; }
        public int finish { get; set; }
        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }
        /// <summary>
        /// Holds positions in jobStatus.deviceOperationStatusList, not IP addresses, so every loop
        /// reads statuses through deviceIndexList[i].
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        public ConfigurationUCO(JobStatus jobStatus, AbstractJobs configurationOfJobs, string folderName)
        {
            // The behavior is chosen first because ConfigurationTask calls it. If the job type
            // matches neither name, iConfigurationBehavior stays null and ConfigurationTask throws
            // on its first call.
            DecideExportOrImportJob(configurationOfJobs, folderName);
            this.jobStatus = jobStatus;
            finish = 0;
            deviceCount = jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = configurationOfJobs.deviceIpList.Count;
            InitDeviceIndexList(jobStatus, configurationOfJobs);
        }
        private void InitDeviceIndexList(JobStatus jobStatus,AbstractJobs configurationOfJobs)
        {
            // Keeps the positions of entries that have not failed and whose IP is in the job. For
            // example, with entries A, B (failed), C and D and job IPs A, B and D, the result is
            // [0, 3].
            deviceIndexList = jobStatus.deviceOperationStatusList
            .Select((deviceOperationStatus, index) => new { deviceOperationStatus, index })
            .Where(p => p.deviceOperationStatus.overallStatus != "failed" && configurationOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
            .Select(x => x.index).ToList();
            // set device configuration status to pending
            deviceIndexList.ForEach((index) => {
               // Marks each selected device pending, which later lets CheckPreTaskStatus consider
               // starting a worker for it.
               jobStatus.deviceOperationStatusList[index].configurationStatus = "pending";
               jobStatus.deviceOperationStatusList[index].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }
        private void DecideExportOrImportJob(AbstractJobs configurationOfJobs, string folderName)
        {
            Type configType = configurationOfJobs.GetType();
            // Compares only the simple type name, so a subclass with another name matches neither
            // branch.
            if (configType.Name.Equals("ImportConfigOfJobs"))
            {
                ImportConfigurationUCO import = new ImportConfigurationUCO();
                import.importConfigOfJobs = (ImportConfigOfJobs)configurationOfJobs;
                import.folderName = folderName;
                this.iConfigurationBehavior = import;
            }
            else if (configType.Name.Equals("ExportConfigOfJobs"))
            {
                ExportConfigurationUCO export = new ExportConfigurationUCO();
                export.exportConfigOfJobs = (ExportConfigOfJobs)configurationOfJobs;
                this.iConfigurationBehavior = export;
            }
        }
        /// <summary>
        /// Configuration task - Main Logic of Task
        /// </summary>
        public async void ConfigurationTask()
        {
            // Runs once, before any worker starts; for export, the result carries only the job
            // password.
            Selmeria.Utility.Configuration configuration = iConfigurationBehavior.PrepareConfigurationTask(deviceIndexList, jobStatus);

            List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();
           
            // The loop ends on the first pass in which no selected device is both pending and not
            // ready. A running device does not keep the loop alive, so the loop can end while
            // workers still run.
            while (true)
            {
                List<bool> createJob = CheckPreTaskStatus();

                bool allFinish = true;

                allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);

                if (allFinish == true)
                {
                    break;
                }
                // Blocks this thread for five seconds between passes. Because each worker sets its
                // device to running first, the next pass normally skips a device whose worker has
                // already started.
                Thread.Sleep(5 * 1000);
            }

        }

        /// <summary>
        /// allFinish comes in true and becomes false only for a pending device that was not ready
        /// on this pass. Devices that were ready get a worker instead.
        /// </summary>
        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
        {
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                if (createJob[i] == true)
                {

                    if ((jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("skipped") == true) ||
                        (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("none") == true) ||
                        (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("running") == true) ||
                        (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("succeed") == true) ||
                        (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("failed") == true))
                    {
                        continue;
                    }
                    else
                    {
                        jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus = "running";
                        BackgroundWorker backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += new DoWorkEventHandler(ConfigurationWork);
                        // Passes the index into deviceOperationStatusList, not the loop position;
                        // ConfigurationWork casts e.Argument back to int.
                        backgroundWorker.RunWorkerAsync(deviceIndexList[i]);
                        backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorkers.Add(backgroundWorker);
                    }
                }
                else
                {
                    // A pending device that is still waiting for its upgrade stage keeps the poll
                    // loop going.
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("pending") == true)
                    {
                        allFinish = false;
                        continue;
                    }
                }
            }

            return allFinish;
        }

        /// <summary>
        /// Builds a list parallel to deviceIndexList. An entry is true only when the status is
        /// outside skipped, none, running, succeed and failed, such as pending, and
        /// JobUCO.GetStatus accepts the device's softwareUpgradeStatus.
        /// </summary>
        private List<bool> CheckPreTaskStatus()
        {
            List<bool> createJob = new List<bool>();
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                createJob.Add(false);

                if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("skipped") == true)
                {
                    createJob[i] = false;
                }
                else if ((jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("none") == true) ||
                   (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("running") == true) ||
                   (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("succeed") == true) ||
                   (jobStatus.deviceOperationStatusList[deviceIndexList[i]].configurationStatus.Equals("failed") == true))
                {
                    createJob[i] = false;
                }
                else
                {
                    DeviceOperationStatusList deviceOperationStatusList = jobStatus.deviceOperationStatusList[deviceIndexList[i]];
                    bool isReady = true;

                    // Holds the device back until its software upgrade stage lets configuration go
                    // ahead; the device is checked again on the next pass.
                    if (!JobUCO.GetStatus(deviceOperationStatusList.softwareUpgradeStatus))
                        isReady = false;

                    if (isReady)
                    {
                        createJob[i] = true;
                    }
                }
            }
            return createJob;
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread. The steps go in order: mark running, log in, check
        /// the firmware version, run the behavior, map the status, set the LED and write the final
        /// report row.
        /// </summary>
        private async void ConfigurationWork(object sender, DoWorkEventArgs e)
        {
            int deviceIndex = (int)e.Argument;
            PrepareJobStatus(deviceIndex);
            Login newLogin = null;
            DeviceApi deviceApi = null;
            // A device with an upgrade step in this job, where the status is not none, logs in
            // with the TPE account; otherwise the default account is used.
            if (!jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus.Equals("none"))
            {
                JobUCO.SetDeviceApiAccount(deviceIndex, out newLogin, out deviceApi, this.jobStatus, accountTPE: true);
            }
            else
            {
                JobUCO.SetDeviceApiAccount(deviceIndex, out newLogin, out deviceApi, this.jobStatus);
            }

            // Without a software version the device is already marked failed, so the behavior and
            // the LED update are skipped, but FinishTask still records the result.
            bool has_firmware = CheckHasFirmware(deviceIndex);
            if (has_firmware)
            {
                int statusCode = UpdateDeviceConfig(deviceIndex, newLogin);
                DeviceOperationStatusList deviceOperationStatus = CheckErrorStatus(deviceIndex, newLogin, statusCode);
                CheckLEDStatus(deviceOperationStatus, newLogin);
            }
            FinishTask(deviceIndex);
        }

        /// <summary>
        /// Any exception from the behavior becomes status 400, which CheckErrorStatus maps to
        /// failed. The message keeps the exception text so the report shows the cause.
        /// </summary>
        private int UpdateDeviceConfig(int deviceIndex, Login newLogin)
        {
            int statusCode;
            try
            {
                statusCode = iConfigurationBehavior.ExecuteConfigTask( this.jobStatus, deviceIndex, newLogin);
            }
            catch (Exception e)
            {
                statusCode = 400;

                Debug.WriteLine("Update Device Configuration Exception : {0}", e);
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UPDATE_DEVICE_CONFIGURATION_EXCEPTION";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Unknown Error - Code: {" + e + "} Please refer to the user manul for further information or contact your vendors for further assistance";
                GlobalSettings._logger.LogEvent("Update Device Configuration Exception : {0}", e);
            }
            return statusCode;
        }

        /// <summary>
        /// Called on every worker path, so each device gets a final timestamp, a CSV row and a log
        /// line with its last configuration status.
        /// </summary>
        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);

            Debug.WriteLine("[Info]:Import Configuration of {0} is {1}\n", jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus);
            GlobalSettings._logger.LogEvent("[Info]:Import Configuration of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus + "\n");
        }

        private int EnableProvisionStatus(int deviceIndex, Login newLogin)
        {
            int retry_time = 0;
            string erroeCode = String.Empty;
            int returnStatus = 200;
            // Check if it is a QuickON device.
            if (!(jobStatus.deviceOperationStatusList[deviceIndex].modelName.Contains("AIG-101")))
            {
                ProvisioningConfiguration config = new ProvisioningConfiguration();
                do
                {
                    config = DeviceSecurityUCO.GetProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref returnStatus, newLogin);
                    returnStatus = DeviceSecurityUCO.EnableProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref erroeCode, false, newLogin);
                    if (returnStatus == 200)
                    {
                        break;
                    }
                    retry_time++;
                    Thread.Sleep(5 * 1000);
                } while (retry_time < 3);
            }
            return returnStatus;
        }

        private bool CheckHasFirmware(int deviceIndex)
        {
            //Check the package version id  
            bool HasFirmware = true;
            // A null softwareVersion fails the device and marks its remaining jobs skipped through
            // JobUCO.SetJobsSkipped.
            if (jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion == null)
            {
                HasFirmware = false;
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "NO_OPTION_TO_INSTALL_TPE";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Can't proceed the provision plan due to the option of TPE installation is disabled.";
                jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "failed";
                DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);
            }

            return HasFirmware;
        }
        //Initial task progress
        private void PrepareJobStatus(int deviceIndex)
        {
            Debug.WriteLine("[Info]:Prepare to device Import Configuration of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            GlobalSettings._logger.LogEvent("[Info]:Prepare to device Import Configuration of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            // Setting running here keeps later poll passes from starting a second worker for this
            // device.
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
        }
        //Analysis error status
        private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, Login newLogin, int statusCode)
        {
            // 200 adds one to completedStep and reports it against the global step count. For
            // example, with completedStep at 2 and five steps, the message reads Step 3 of 5.
            if (statusCode == 200)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] Step " + jobStatus.deviceOperationStatusList[deviceIndex].completedStep + " of " + GlobalSettings._allStepCount + " is completed.";
                jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "succeed";

            }
            else
            {
                // Status 0 means no HTTP response came back, so a connection timeout message is
                // used. Other codes keep whatever message the behavior or the exception handler
                // set.
                if (statusCode == 0)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Configuration Import] : Connection timeout. Please check the connection between AIG QuickON and the target devices";
                }

                jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus = "failed";
            }
            DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
            // A failed configuration marks the device's remaining jobs skipped before the entry is
            // returned for the LED update.
            if (jobStatus.deviceOperationStatusList[deviceIndex].configurationStatus.Equals("failed") == true)
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);

            return deviceOperationStatus;

        }
        //Check led status
        private void CheckLEDStatus(DeviceOperationStatusList deviceOperationStatus, Login newLogin)
        {
            // Runs after both success and failure, so the LED reflects the final status set by
            // CheckErrorStatus.
            LedUCO.SetLedStatus(ref deviceOperationStatus, newLogin);
        }

        private static void BGW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        public class ImportConfigData
        {
            public string fileName { get; set; }
            public int fileSize { get; set; }
            public Diff diff { get; set; }
        }
        public class Current
        {
            public string model { get; set; }
            public string tpeversion { get; set; }
        }
        public class Imported
        {
            public string model { get; set; }
            public string tpeversion { get; set; }
        }
        public class Diff
        {
            public Imported imported { get; set; }
            public Current current { get; set; }
        }
        public class ImportConfigRoot
        {
            public ImportConfigData data { get; set; }
        }
    }
}
