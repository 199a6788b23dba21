/*
 * Starts a device provisioning job and runs it in the background. SetJob builds a status entry for
 * each listed IP that matches a known device and publishes them in a new JobStatus on
 * GlobalSettings._jobStatus. It writes a CSV row per device, queues the job on a BackgroundWorker
 * and returns the plan id at once. BGW_DoWork unpacks a positional argument list, and ExcuteJob
 * picks the worker class by the job's runtime type name, so the names in InitJobStatus and
 * ExcuteJob must match the job classes exactly. Job state is shared through static GlobalSettings
 * fields, so each new job replaces the previous status.
 */
#define DEBUG
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selmeria.Device.Configuration;
using Selmeria.Device.Control;
using Selmeria.Device.Ethernet;
using Selmeria.Device.LinuxCommand;
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;
using Selmeria.Device.Registration;
using Selmeria.Device.SoftwareUpgrade;
using static Selmeria.Utility.SoftwareUpgradeCheck;
using Selmeria.Device.Certificate;

namespace Selmeria.Device.AIGQuickON
{

    public class SetJobUCO
    {
        /// <summary>
        /// Counts the LED workers CheckLed started. CheckLed resets this and LedUCO.ledfinish to
        /// zero first, then waits until they are equal.
        /// </summary>
        public static int edgeDevice = 0;
        public static PlanUCO _PlanUCO = new PlanUCO();

        /// <summary>
        /// Each construction resets the global base path and the log file location, which every
        /// later log call uses.
        /// </summary>
        public SetJobUCO()
        {
            SetLogPath();
        }

        /// <summary>
        /// The log file path is &lt;base&gt;/Log/Log.txt, with the base taken from
        /// GlobalSettings.SetBasePath.
        /// </summary>
        private static void SetLogPath()
        {
            GlobalSettings._BaseDirectoryPath = GlobalSettings.SetBasePath();
            GlobalSettings._logger.SetLogPath(System.IO.Path.Combine(GlobalSettings._BaseDirectoryPath, "Log", "Log.txt"));
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns a completed task. The returned
        /// plan id is read from the JobStatus that SetJobStatus just installed, and the job is
        /// still running on the worker when this returns. AutoDeployment is false here, so
        /// isScanning is false and the worker passes false to DeleteDownLoadFolder.
        /// </summary>
        public async Task<string> SetJob(AbstractJobs abstractJobs)
        {
            string time = InitTime();

            InitExportCSV(time);

            bool AutoDeployment = false;
            string provisioningAction = string.Empty;

            List<DeviceOperationStatusList> deviceOperationStatusList = InitDeviceOperationStatusList(abstractJobs, ref provisioningAction);

            // Must run before the worker starts, because ExcuteJob reads and changes
            // GlobalSettings._jobStatus.
            JobStatus jobStatus = SetJobStatus(AutoDeployment, provisioningAction, deviceOperationStatusList);

            List<object> arguments = ExcuteJobBackgroundWorker(abstractJobs, AutoDeployment);

            // Clears only this local reference; the worker still holds the job through its
            // argument list.
            abstractJobs = null;
            return GlobalSettings._jobStatus.planId;
        }

        /// <summary>
        /// Replaces the global exporter for this job. The null write comes before any device row,
        /// and later rows go through the same instance.
        /// </summary>
        private static void InitExportCSV(string time)
        {
            GlobalSettings._exportCSV = new ExportCSV(GlobalSettings._LoadTaskFolder, time);
            GlobalSettings._exportCSV.WriteToCSV(null);
        }

        /// <summary>
        /// IPs are matched to known devices by exact string equality with ipv6Address, and an IP
        /// with no match gets no entry and no CSV row. For example, three IPs with the second one
        /// unknown yield two entries. provisioningAction ends up with the value from the last
        /// matched device, which is the same for every device of one job type; with no match it
        /// stays empty.
        /// </summary>
        private static List<DeviceOperationStatusList> InitDeviceOperationStatusList(AbstractJobs abstractJobs, ref string provisioningAction)
        {
            List<DeviceOperationStatusList> deviceOperationStatusList = new List<DeviceOperationStatusList>();

            for (int i = 0; i < abstractJobs.deviceIpList.Count; i++)
            {
                DeviceOperationStatusList deviceOperationStatus = new DeviceOperationStatusList();

                int j = -1;
                
                j = GlobalSettings._tpeAndPlatformList.data.tpeDevices.FindIndex(tpeDevices => tpeDevices.ipv6Address.Equals(abstractJobs.deviceIpList[i]));

                if (j != -1)
                {
                    SetDeviceOperationStatus(abstractJobs, i, deviceOperationStatus, j);

                    provisioningAction = InitJobStatus(abstractJobs, deviceOperationStatus);

                    deviceOperationStatusList.Add(deviceOperationStatus);

                    GlobalSettings._exportCSV.WriteToCSV(deviceOperationStatus);
                }
            }
            return deviceOperationStatusList;
        }

        /// <summary>
        /// Round-trip ISO 8601 local time with colons replaced by hyphens, so the stamp contains no
        /// colon.
        /// </summary>
        private static string InitTime()
        {
            CultureInfo ci = CultureInfo.CreateSpecificCulture("en-US");
            string time = DateTime.Now.ToString("O", ci);
            time = time.Replace(":", "-");

            return time;
        }

        /// <summary>
        /// The argument order is a contract with BGW_DoWork, which reads by index: 0 job, 1 plan
        /// job index, 2 task folder, 3 plan id (empty here), 4 AutoDeployment, 5 first, 6 setled.
        /// </summary>
        private static List<object> ExcuteJobBackgroundWorker(AbstractJobs abstractJobs, bool AutoDeployment)
        {
            System.ComponentModel.BackgroundWorker BGW = new System.ComponentModel.BackgroundWorker();
            BGW.DoWork += new System.ComponentModel.DoWorkEventHandler(BGW_DoWork);
            List<object> arguments = new List<object>();
            arguments.Add(abstractJobs);
            arguments.Add(0);

            string folderName = GlobalSettings._TaskFolder;
            arguments.Add(folderName);
            arguments.Add("");
            arguments.Add(AutoDeployment);
            arguments.Add(true); //first
            arguments.Add(true);
            BGW.RunWorkerAsync(arguments);//啟動Worker
            BGW.WorkerReportsProgress = true;
            return arguments;
        }

        /// <summary>
        /// Every job here is "targeted" and starts with allJobsCompleted set to "running". Storing
        /// the object in GlobalSettings._jobStatus makes it the status that the job workers update.
        /// </summary>
        private static JobStatus SetJobStatus(bool AutoDeployment, string provisioningAction, List<DeviceOperationStatusList> deviceOperationStatusList)
        {
            JobStatus jobStatus = new JobStatus();
            jobStatus.provisioningMode = "targeted";
            jobStatus.isScanning = AutoDeployment ? true : false;
            jobStatus.allJobsCompleted = "running";
            jobStatus.deviceOperationStatusList = deviceOperationStatusList;
            jobStatus.provisioningAction = provisioningAction;

            GlobalSettings._jobStatus = jobStatus;

            return jobStatus;
        }

        /// <summary>
        /// Copies the identity fields from the matched device at index j and sets all seven step
        /// statuses to "none". InitJobStatus then switches the step for this job type to "running".
        /// latestUpdatedTime is UTC in round-trip ISO format.
        /// </summary>
        private static void SetDeviceOperationStatus(AbstractJobs abstractJobs, int i, DeviceOperationStatusList deviceOperationStatus, int j)
        {
            deviceOperationStatus.ipAddress = abstractJobs.deviceIpList[i];
            deviceOperationStatus.macAddress = GlobalSettings._tpeAndPlatformList.data.tpeDevices[j].macAddress;
            deviceOperationStatus.modelName = GlobalSettings._tpeAndPlatformList.data.tpeDevices[j].modelName;
            deviceOperationStatus.serialNumber = GlobalSettings._tpeAndPlatformList.data.tpeDevices[j].serialNumber;
            deviceOperationStatus.softwareVersion = GlobalSettings._tpeAndPlatformList.data.tpeDevices[j].softwareVersion;
            deviceOperationStatus.firmwareVersion = GlobalSettings._tpeAndPlatformList.data.tpeDevices[j].firmwareVersion;
            deviceOperationStatus.softwareUpgradeStatus = "none";
            deviceOperationStatus.configurationStatus = "none";
            deviceOperationStatus.registrationStatus = "none";
            deviceOperationStatus.securityStatus = "none";
            deviceOperationStatus.passwordStatus = "none";
            deviceOperationStatus.linuxCommandStatus = "none";
            deviceOperationStatus.ethernetStatus = "none";
            deviceOperationStatus.overallStatus = "running";

            Message message = new Message();
            deviceOperationStatus.message = message;
            deviceOperationStatus.latestUpdatedTime = DateTime.UtcNow.ToString("o");
        }

        /// <summary>
        /// Chooses by the runtime class name. Only import, export, software upgrade and Ethernet
        /// jobs return a provisioning action; the others return an empty string. An unlisted type
        /// leaves every step at "none". ConfigurationOfJobs returns empty here, although ExcuteJob
        /// later sets "importConfig" for it.
        /// </summary>
        private static string InitJobStatus(AbstractJobs abstractJobs, DeviceOperationStatusList deviceOperationStatus)
        {
            string provisioningAction = string.Empty;
            Type type = abstractJobs.GetType();
            switch (type.Name)
            {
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
                case "SecurityOfJobs":
                    deviceOperationStatus.securityStatus = "running";

                    break;
                case "ChangePasswordOfJobs":
                    deviceOperationStatus.passwordStatus = "running";
                    break;
                case "LinuxCommandOfJobs":
                    deviceOperationStatus.linuxCommandStatus = "running";
                    break;
                case "EthernetOfJobs":
                    deviceOperationStatus.ethernetStatus = "running";
                    provisioningAction = "setNetwork";
                    break;
            }

            return provisioningAction;
        }

        /// <summary>
        /// As an async void DoWork handler, it returns to BackgroundWorker at the first await that
        /// does not complete, and the rest continues as a continuation. Exceptions from ExcuteJob
        /// are caught and logged here. An empty IP list skips the job, but when first is true the
        /// download folder is still removed.
        /// </summary>
        public static async void BGW_DoWork(object sender, DoWorkEventArgs e)
        {
            List<object> genericlist = e.Argument as List<object>;
            var abstractJobs = (AbstractJobs)genericlist[0];
            int planJobIndex = (int)genericlist[1];
            string folderName = (string)genericlist[2];
            Type type = abstractJobs.GetType();
            string planId = (string)genericlist[3];
            bool AutoDeployment = (bool)genericlist[4];
            bool first = (bool)genericlist[5];
            bool setled = (bool)genericlist[6];

            if (abstractJobs.deviceIpList.Count != 0)
            {
                try
                {
                    await ExcuteJob(abstractJobs, folderName, type, planId, first);
                }
                catch (Exception ex)
                {
                    GlobalSettings._logger.LogEvent(ex.ToString());
                }
            }

            // Runs only after ExcuteJob's task completes or fails, so the folder is removed after
            // the job's awaited steps.
            if (first)
                JobUCO.DeleteDownLoadFolder(folderName, AutoDeployment);

        }

        /// <summary>
        /// Selects the IPs containing "]:", a bracketed host followed by a port, and starts one LED
        /// worker per IP with the state "running". It then polls every three seconds until
        /// LedUCO.ledfinish reaches the count. With no such IP both counts are zero and it returns
        /// at once. The calling thread is blocked while it waits.
        /// </summary>
        private static void CheckLed(AbstractJobs abstractJobs, bool setled)
        {
            if (setled)
            {
                LedUCO.ledfinish = 0;
                edgeDevice = 0;
                var ledlist = abstractJobs.deviceIpList.Where(ipString => ipString.Contains("]:")).ToList();
                ledlist.ForEach(ipString =>
                {
                    System.ComponentModel.BackgroundWorker BGW = new System.ComponentModel.BackgroundWorker();
                    BGW.DoWork += new System.ComponentModel.DoWorkEventHandler(LedUCO.Led_DoWork);
                    BGW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(LedUCO.Led_RunWorkerCompleted);
                    var genericlist2 = new List<object>();
                    genericlist2.Add(ipString);
                    genericlist2.Add("running");
                    BGW.RunWorkerAsync(genericlist2);//啟動Worker
                    SetJobUCO.edgeDevice += 1;
                });
                while (!(LedUCO.ledfinish == SetJobUCO.edgeDevice))
                {
                    Thread.Sleep(3000);
                }
            }
        }

        /// <summary>
        /// Dispatches by runtime type name, and an unlisted type does nothing. Most branches set
        /// _jobStatus.provisioningAction before building the worker class. Only the software
        /// upgrade branch awaits; the others call synchronous methods.
        /// </summary>
        private static async Task ExcuteJob(AbstractJobs abstractJobs, string folderName, Type type, string planId, bool first)
        {
            switch (type.Name)
            {
                case "DeviceRegistrationOfJobs":
                    System.Diagnostics.Debug.WriteLine("DeviceRegistrationOfJobs");
                    GlobalSettings._logger.LogEvent("DeviceRegistrationOfJobs");
                    var deviceRegistrationUCO = new DeviceRegistrationUCO(GlobalSettings._jobStatus, abstractJobs);
                    deviceRegistrationUCO.RegisterDevice(folderName);
                    break;
                case "ConfigurationOfJobs":
                    System.Diagnostics.Debug.WriteLine("ConfigurationOfJobs");
                    GlobalSettings._logger.LogEvent("ConfigurationOfJobs");
                    // Configuration jobs run as an import, on the same path as ImportConfigOfJobs.
                    GlobalSettings._jobStatus.provisioningAction = "importConfig";
                    var configurationUCO = new ConfigurationUCO(GlobalSettings._jobStatus, abstractJobs, folderName);
                    configurationUCO.ConfigurationTask();
                    break;
                case "ImportConfigOfJobs":
                    System.Diagnostics.Debug.WriteLine("ImportConfigOfJobs");
                    GlobalSettings._logger.LogEvent("ImportConfigOfJobs");
                    GlobalSettings._jobStatus.provisioningAction = "importConfig";
                    var importConfigUCO = new ConfigurationUCO(GlobalSettings._jobStatus, abstractJobs, folderName);
                    importConfigUCO.ConfigurationTask();
                    break;
                case "ExportConfigOfJobs":
                    System.Diagnostics.Debug.WriteLine("ExportConfigOfJobs");
                    GlobalSettings._logger.LogEvent("ExportConfigOfJobs");
                    GlobalSettings._jobStatus.provisioningAction = "exportConfig";
                    // Export passes an empty folder, unlike the import paths.
                    var exportConfigOfJobs = new ConfigurationUCO(GlobalSettings._jobStatus, abstractJobs, string.Empty);
                    exportConfigOfJobs.ConfigurationTask();
                    break;
                case "SoftwareUpgradeOfJobs":
                    System.Diagnostics.Debug.WriteLine("SoftwareUpgradeOfJobs");
                    GlobalSettings._logger.LogEvent("SoftwareUpgradeOfJobs");
                    GlobalSettings._jobStatus.provisioningAction = "upgradeFirmware";
                    var softwareUpgradeUCO = new SoftwareUpgradeUCO(GlobalSettings._jobStatus, abstractJobs);
                    // A new SoftwareUpgradeByUrl is created only when the global list is empty; it
                    // is tagged with the plan id and the first flag and added to the list. While
                    // any entry remains, the upgrade runs with null instead.
                    if (GlobalSettings._SoftwareUpgradeByUrlList.Count == 0)
                    {
                        var softwareUpgradeByUrl = new SoftwareUpgradeByUrl();
                        softwareUpgradeByUrl.planId = planId;
                        softwareUpgradeByUrl.firstDownload = first;
                        GlobalSettings._SoftwareUpgradeByUrlList.Add(softwareUpgradeByUrl);
                        bool result = await softwareUpgradeUCO.UpgradeSoftware(folderName, softwareUpgradeByUrl);
                    }
                    else
                    {
                        await softwareUpgradeUCO.UpgradeSoftware(folderName, null);
                    }

                    break;
                case "EthernetOfJobs":
                    System.Diagnostics.Debug.WriteLine("EthernetOfJobs");
                    GlobalSettings._logger.LogEvent("EthernetOfJobs");
                    GlobalSettings._jobStatus.provisioningAction = "setNetwork";
                    // The Ethernet settings are converted to the Job namespace type by a JSON
                    // serialize-and-deserialize round trip, so only properties whose JSON names
                    // match carry over.
                    var ethernetOfJobs = new EthernetUCO(Selmeria.Device.Job.Setting._jobStatus, new Selmeria.Device.Job.EthernetAIGOfJobs { deviceIpList = abstractJobs.deviceIpList, ethernet = Newtonsoft.Json.JsonConvert.DeserializeObject<Selmeria.Device.Job.Ethernet>(Newtonsoft.Json.JsonConvert.SerializeObject(((EthernetOfJobs)abstractJobs).ethernet)) });
                    ethernetOfJobs.ExecuteEthernetTask();
                    break;
                case "LinuxCommandOfJobs":
                    System.Diagnostics.Debug.WriteLine("LinuxCommandOfJobs");
                    GlobalSettings._logger.LogEvent("LinuxCommandOfJobs");
                    var linuxCommandUCO = new LinuxCommandUCO(GlobalSettings._jobStatus, abstractJobs);
                    linuxCommandUCO.ImportCommand(folderName);
                    break;
                case "SecurityOfJobs":
                    System.Diagnostics.Debug.WriteLine("SecurityOfJobs");
                    GlobalSettings._logger.LogEvent("SecurityOfJobs");
                    var deviceSecurityUCO = new DeviceSecurityUCO(GlobalSettings._jobStatus, abstractJobs);
                    deviceSecurityUCO.DeviceSecurity();
                    break;
                case "ChangePasswordOfJobs":
                    System.Diagnostics.Debug.WriteLine("ChangePasswordOfJobs");
                    GlobalSettings._logger.LogEvent("ChangePasswordOfJobs");
                    var deviceChangePasswordUCO = new DeviceChangePasswordUCO(GlobalSettings._jobStatus, abstractJobs);
                    deviceChangePasswordUCO.DeviceSecurity();
                    break;
            }
        }
    }
}
