/*
 * Runs a software upgrade across the devices of one job. The constructor picks the job's devices
 * that have not failed overall and marks them pending. UpgradeSoftware then parses the job's
 * upgrade payload and hands preparation to an auto or manual ISoftwareUpgradeBehavior. PrepareTask
 * polls every five seconds and starts a BackgroundWorker for each device that is still pending and
 * whose password step is ready; each worker marks its entry running, runs the behavior's upgrade,
 * sets the final status from the returned message key and writes a CSV row. The public and static
 * helpers wrap the device's HTTP endpoints for uploading, starting, watching and rebooting.
 */
using System;
using System.Collections.Generic;
using Selmeria.Utility;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Net.Security;
using Selmeria.Device.Control;
using Selmeria.Device.Certificate;
using RestSharp;
using System.Linq;
using static Selmeria.Utility.SoftwareUpgradeCheck;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Selmeria.Device.SoftwareUpgrade
{
    /// <summary>
    /// One instance holds the state of one job run: the index list and the behavior chosen here are
    /// read later by the worker threads, and each worker writes to the status entry at the index it
    /// was started with.
    /// </summary>
    public class SoftwareUpgradeUCO
    {
        public Selmeria.Utility.OperationStatus.JobStatus jobStatus { get; set; }
        public SoftwareUpgradeOfJobs softwareUpgradeOfJobs { get; set; }
        public Selmeria.Utility.SoftwareUpgrade softwareUpgrade { get; set; }
        public string _folderpath { get; set; }
        public int debBuildDate { get; set; }
        public Version newTPEVersion { get; set; }
        public int finish { get; set; }
        public int deviceCount { get; set; }
        public int jobDeviceCount { get; set; }
        /// <summary>
        /// Holds positions in jobStatus.deviceOperationStatusList, not device IPs. Every loop below
        /// reaches the status list through it, and the workers receive these values as their
        /// argument.
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        /// <summary>
        /// Set by ApplySoftwareToDevice. PrepareTask and ApplyFirmwareWork call through it, so it
        /// must be set by UpgradeSoftware before either of them runs.
        /// </summary>
        public ISoftwareUpgradeBehavior iSoftwareUpgradeBehavior { get; set; }
        public SoftwareUpgradeUCO()
        {
            
        }
      
        /// <summary>
        /// The jobs argument must be a SoftwareUpgradeOfJobs, because the cast below throws
        /// InvalidCastException for any other type.
        /// </summary>
        public SoftwareUpgradeUCO(Selmeria.Utility.OperationStatus.JobStatus jobStatus, AbstractJobs softwareUpgradeOfJobs)
        {
            this.jobStatus = jobStatus;
            this.softwareUpgradeOfJobs = (SoftwareUpgradeOfJobs)softwareUpgradeOfJobs;
            finish = 0;
            deviceCount = jobStatus.deviceOperationStatusList.Count;
            jobDeviceCount = softwareUpgradeOfJobs.deviceIpList.Count;
            // Keeps the position of every status entry whose overallStatus is not "failed" and
            // whose IP is in the job's list. Example: entries 0, 1 and 2 with IPs A, B and C,
            // where entry 1 has failed and the job lists {A, B}, give [0].
            deviceIndexList = jobStatus.deviceOperationStatusList.Select((deviceOperationStatus, index) => new { deviceOperationStatus, index })
                .Where(p => p.deviceOperationStatus.overallStatus != "failed"
                    && softwareUpgradeOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                .Select(x => x.index).ToList();
            
            // Pending is not among the five statuses that CheckPreTaskStatus rejects, and it is
            // the status that keeps PrepareTask's loop alive. The "o" format writes an ISO 8601
            // round-trip UTC timestamp.
            deviceIndexList.ForEach(index =>
            {
                jobStatus.deviceOperationStatusList[index].softwareUpgradeStatus = "pending";
                jobStatus.deviceOperationStatusList[index].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            });

        }
        // Overall Progress Step
        /// <summary>
        /// [SoftwareUpgrade Section] All Steps
        /// </summary>
        public async Task<bool> UpgradeSoftware(string folderName, SoftwareUpgradeByUrl softwareUpgradeByUrl)
        {
            // The folder is created before parsing because the behaviors receive this path. The
            // returned value is the preparation result; for a disabled payload it is true and
            // nothing else is done.
            _folderpath = folderName;
            new FileController().CreateDirectory(_folderpath);
            // Must run before ApplySoftwareToDevice, which reads the parsed softwareUpgrade
            // fields.
            GetPayloadItem(softwareUpgradeOfJobs.softwareUpgrade);
            bool downloadSucceed = await ApplySoftwareToDevice(folderName, softwareUpgradeByUrl);

            return downloadSucceed;
        }

        /// <summary>
        /// Fills softwareUpgrade from the job payload. A payload string that does not start with
        /// "{" is treated as a bare member list: it is wrapped in braces and its double quotes
        /// become single quotes, which Json.NET also accepts. Example: enable:true,url:"x" becomes
        /// {enable:true,url:'x'}.
        /// </summary>
        private void GetPayloadItem(object payload)
        {
            softwareUpgrade = new Selmeria.Utility.SoftwareUpgrade(); 
            string payloadstr = Convert.ToString(payload);
            

            if (!payloadstr.StartsWith("{"))
            {
                payloadstr = "{" + payloadstr.Replace("\"", "'") + "}";
            }
            
            // The keys enable, isLocal and url are required, because the Dictionary indexer throws
            // KeyNotFoundException when one is missing. A JSON boolean arrives as a bool whose
            // ToString gives "True" or "False", and bool.Parse accepts both.
            var jsonresult = JsonConvert.DeserializeObject<Dictionary<string, Object>>(payloadstr);

            softwareUpgrade.enable = bool.Parse(jsonresult["enable"].ToString());
            softwareUpgrade.isLocal = bool.Parse(jsonresult["isLocal"].ToString());
            // The auto key is optional. Without it, auto keeps the value that a new
            // SoftwareUpgrade starts with.
            if (jsonresult.ContainsKey("auto"))
            {
                softwareUpgrade.auto = bool.Parse(jsonresult["auto"].ToString());
            }           
            softwareUpgrade.url = jsonresult["url"].ToString();
            // A file name is read only for a manual upgrade; for auto it is left unset.
            if (!softwareUpgrade.auto)
            {
                if (jsonresult.ContainsKey("softwareUpgradeFileName"))
                {
                    softwareUpgrade.softwareUpgradeFileName = jsonresult["softwareUpgradeFileName"].ToString();
                }
            }
        }

        /// <summary>
        /// Chooses the behavior from the parsed flags and runs its preparation. A disabled payload
        /// skips everything and still returns true.
        /// </summary>
        private async Task<bool> ApplySoftwareToDevice(string folderName, SoftwareUpgradeByUrl softwareUpgradeByUrl)
        {
            bool downloadSucceed = true;
            if (softwareUpgrade.enable)
            {
                //Auto update
                if (softwareUpgrade.auto)
                {
                    // Auto mode runs PrepareTask whatever the preparation returned, while the
                    // manual branch runs it only on success. In both modes the returned flag is
                    // the preparation result.
                    AutoUpdate autoUpdate = new AutoUpdate();
                    autoUpdate.softwareUpgrade = softwareUpgrade;
                    autoUpdate.softwareUpgradeOfJobs = softwareUpgradeOfJobs;
                    autoUpdate._folderpath = _folderpath;
                    // Stored on the instance because PrepareTask and each worker call back into
                    // it.
                    iSoftwareUpgradeBehavior = autoUpdate;
                    downloadSucceed = await iSoftwareUpgradeBehavior.PrepareISoftwareUpgradeTaskAsync(deviceIndexList, jobStatus);
                    PrepareTask(); 
                }
                //Manual update
                else
                {
                    ManualUpdate manualUpdate = new ManualUpdate();
                    manualUpdate.softwareUpgrade = softwareUpgrade;
                    // Only the manual behavior receives the URL object and the folder name.
                    manualUpdate.softwareUpgradeByUrl = softwareUpgradeByUrl;
                    manualUpdate.folderName = folderName;
                    manualUpdate.softwareUpgradeOfJobs = softwareUpgradeOfJobs;
                    manualUpdate._folderpath = _folderpath;

                    iSoftwareUpgradeBehavior = manualUpdate;
                    downloadSucceed = await iSoftwareUpgradeBehavior.PrepareISoftwareUpgradeTaskAsync(deviceIndexList, jobStatus);

                    if (downloadSucceed)
                        PrepareTask();
                }
                
            }
            return downloadSucceed;
        }

        // Overall Progress Step
        /// <summary>
        /// [SoftwareUpgrade Section] All Steps
        /// </summary>
        public int PrepareTask()
        {
            // Blocks the calling thread until no selected device is left pending without a worker,
            // checking every five seconds. It returns 200 in every case.
            Debug.WriteLine("[Info]:ApplyFirmware");
            // The behavior sets its download path before any worker starts.
            iSoftwareUpgradeBehavior.SetDownloadpath();
            int statusCode = 200;
            var backgroundWorkers = new List<BackgroundWorker>();
            while (true)
            {
                // The flags are rebuilt on each pass, so a device whose password step finishes
                // later is picked up on a later pass.
                var createJob = CheckPreTaskStatus();
                var exit = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob);
                if (exit)
                {
                    break;
                }
                // Pauses five seconds between passes. It is PrepareJobStatus moving an entry to
                // running that stops a device from being started again.
                Thread.Sleep(5000);
            }
            return statusCode;
        }
        /// <summary>
        /// Builds one flag per position in deviceIndexList. A flag is true only when the entry's
        /// status is none of skipped, none, running, succeed or failed (such as pending) and
        /// JobUCO.GetStatus accepts its passwordStatus. Example: statuses [pending, running,
        /// pending] with only the first password ready give [true, false, false].
        /// </summary>
        private List<bool> CheckPreTaskStatus()
        {
            var createJob = new List<bool>();
            for (int i = 0; i < deviceIndexList.Count; i++)
            {
                createJob.Add(false);
                //skip case
                if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("skipped"))
                {
                    createJob[i] = false;
                }
                else 
                if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("none")
                    || jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("running")
                    || jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("succeed")
                    || (jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("failed")))
                {
                    createJob[i] = false;
                }
                else
                {
                    var existjob = jobStatus.deviceOperationStatusList[deviceIndexList[i]];
                    //Check dependency
                    bool dependencyReady = true;
                    // The password step is the only dependency checked. While it is not ready the
                    // flag stays false and the device stays pending.
                    if (!JobUCO.GetStatus(existjob.passwordStatus))
                        dependencyReady = false;
                    if (dependencyReady)
                    {
                        createJob[i] = true;
                    }
                }
            }
            return createJob;
        }

        /// <summary>
        /// Starts a worker for each flagged device and reports whether polling may stop. exit
        /// becomes false only for a device that was not flagged and is still pending. With flags
        /// [true, false, false] and the third entry pending, the first device gets a worker and the
        /// method returns false.
        /// </summary>
        private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob)
        {
            bool exit = true;
            for (int i = 0; i < deviceIndexList.Count; i++)
            {

                if (createJob[i] == true)
                {
                    // Checks the status again, because a worker from an earlier pass may have
                    // changed its entry since the flags were built.
                    if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("skipped")
                        && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("none")
                        && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("running")
                        && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("succeed")
                        && !jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("failed")
                        )
                    {
                      
                        var backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += new DoWorkEventHandler(ApplyFirmwareWork);
                        // The argument is the index in the status list, not the position in
                        // deviceIndexList; ApplyFirmwareWork casts it back to int.
                        backgroundWorker.RunWorkerAsync(deviceIndexList[i]);
                        backgroundWorker.WorkerReportsProgress = true;
                        // The workers are only collected here. Nothing waits for them, so
                        // PrepareTask may return while they are still running.
                        backgroundWorkers.Add(backgroundWorker);
                    }
                }
                else
                {
                    if (jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("pending"))
                        exit = false;
                }

            }
            return exit;
        }

        /// <summary>
        /// Downloads url to the file path filename with WebClient and logs the start and the end.
        /// The call blocks, so the returned task is already complete. Any exception is logged and
        /// turned into false rather than rethrown.
        /// </summary>
        public static async Task<bool> DownloadFile(string url, string filename)
        {
            try
            {
                using WebClient myWebClient = new WebClient();
                var myStringWebResource = url;
                Debug.WriteLine("Downloading File \"{0}\" from \"{1}\" .......\n\n", filename, myStringWebResource);
                GlobalSettings._logger.LogEvent("Downloading File " + filename + " from " + myStringWebResource);
                Console.WriteLine("Downloading File \"{0}\" from \"{1}\" .......\n\n", filename, myStringWebResource);
                myWebClient.DownloadFile(myStringWebResource, filename);
                Console.WriteLine("Successfully Downloaded File \"{0}\" from \"{1}\"", filename, myStringWebResource);
                Debug.WriteLine("Successfully Downloaded File \"{0}\" from \"{1}\"", filename, myStringWebResource);
                GlobalSettings._logger.LogEvent("Successfully Downloading File " + filename + " from " + myStringWebResource);
                myWebClient.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Set Operate Upgrade Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Set Operate Upgrade Exception : {0}", ex);
                return false;
            }
            
        }

        /// <summary>
        /// Sends the upgrade file to the device over HTTPS as a multipart field named file, with
        /// the login token as the bearer. It returns the new upgrade record id for the POST branch,
        /// 0 for the PUT branch, and -1 for any HTTP status other than 200, 201 or 202. The status
        /// is also written back through statusCode.
        /// </summary>
        public int UploadFile(string ipAddress, string fileName, string modelName, ref int statusCode, Login deviceLogin)
        {
            string responseString = String.Empty;
            // The incoming statusCode is only logged here; the upload result overwrites it below.
            GlobalSettings._logger.LogEvent("Login statusCode: {0}", statusCode);
            string url = String.Empty;
            url = string.Format("https://{0}", ipAddress);

            //Solve SSL validation errors
            var clientHandler = new HttpClientHandler();
            clientHandler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicydatas) =>
            {
                return true;
            };

            // This setting is static on ServicePointManager, so it changes the default for the
            // whole process, not only for this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return true; };

            var options = new RestClientOptions(url)
            {
                ConfigureMessageHandler = _ => clientHandler
            };


            var client = new RestClient(options);
            var request = new RestRequest();
            // The model name picks the endpoint: the first model string posts to the upgrade list,
            // and the second puts to the system update path. Any other model keeps the empty
            // RestRequest, which targets the base URL with RestSharp's default GET.
            if (modelName.Contains("AIG-101"))
                request = new RestRequest("/api/v1/upgrades", Method.Post);
            else if (modelName.Contains("AIG-302"))            
                request = new RestRequest("/api/v1/system/update", Method.Put);           

            request.RequestFormat = RestSharp.DataFormat.Json;
            // Ten-minute timeout, because the request carries the whole upgrade file.
            request.Timeout = TimeSpan.FromSeconds(600);

            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddHeader("Authorization", "Bearer "
                + deviceLogin.token);
            request.AddFile("file", fileName);
            RestResponse Aresponse = client.Execute(request);
            var content = Aresponse.Content;
            GlobalSettings._logger.LogEvent("Response: " + content);
            Debug.WriteLine("Response: {0}", content);
            statusCode = (int)Aresponse.StatusCode;
            Debug.WriteLine(string.Format("[Info]:Status code = {0}", statusCode));
            GlobalSettings._logger.LogEvent(string.Format("[Info]:Status code = {0}", statusCode));
            CreateUpgradeData createUpgradeData = new CreateUpgradeData();

            // The condition is true for 200, 201 and 202. Example: for 201 the inner test is
            // false, so its negation is true; for 404 both parts are false.
            if (!(statusCode != 200 && statusCode != 201) || statusCode == 202)
            {
                // The PUT branch reads no body and returns 0. The POST branch returns the id of
                // the created record, which SetOperateUpgrade and GetUpgradeStatus take.
                if (modelName.Contains("AIG-302"))            
                    return 0;
                else
                {
                    createUpgradeData = JsonConvert.DeserializeObject<CreateUpgradeData>(content);
                    return createUpgradeData.data.id;
                }                
            }
            else
            {
                GlobalSettings._logger.LogEvent("Response: " + content);
                return -1;
            }
        }

        /// <summary>
        /// Worker body for one device, run on a BackgroundWorker thread. It marks the entry running
        /// and logs in. It then either fails the device or runs the upgrade and settles its status.
        /// FinishTask runs on every path that does not throw.
        /// </summary>
        private void ApplyFirmwareWork(object sender, DoWorkEventArgs e)
        {
            new FileController().CreateDirectory(_folderpath);
            var deviceIndex = (int)e.Argument;
            // Moving the entry to running first keeps the polling loop from starting a second
            // worker for this device once it reads the entry.
            PrepareJobStatus(deviceIndex);
            Login newlogin;
            DeviceApi deviceApi;
            // Fills newlogin, which every device call below uses.
            JobUCO.SetDeviceApiAccount(deviceIndex, out newlogin, out deviceApi, jobStatus, false);
            // A null softwareVersion fails the device with the not-installable message, and an
            // empty one is reported as a wrong password. Both paths also call
            // JobUCO.SetJobsSkipped.
            if (jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion == null) {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "NO_OPTION_TO_INSTALL_TPE";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Software Upgrade] : Can't proceed the provision plan due to the option of AIG installation is disabled.";
                jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "failed";
                // Members are assigned through the list indexer, so DeviceOperationStatusList is a
                // class and this local refers to the list entry itself. The ref only lets the
                // callee replace the local.
                var newdeviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                JobUCO.SetJobsSkipped(ref newdeviceOperationStatus);
            }else if(jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion.Equals(string.Empty))
            {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_PASSWORD_ERROR";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Software Upgrade] : Wrong password for the target device.";
                jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "failed";
                var newdeviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                JobUCO.SetJobsSkipped(ref newdeviceOperationStatus);
            }
            else
            {
                // For models other than the two that UploadFile handles, the provisioning schedule
                // is switched off around the upgrade, and its earlier enable flag is restored
                // afterwards.
                ProvisioningConfiguration provisioningConfiguration = new ProvisioningConfiguration();
                if (!jobStatus.deviceOperationStatusList[deviceIndex].modelName.Contains("AIG-101") && !jobStatus.deviceOperationStatusList[deviceIndex].modelName.Contains("AIG-302"))
                    provisioningConfiguration = DisableProvisionSchedule(deviceIndex, newlogin).GetAwaiter().GetResult();
                // Runs the behavior's async upgrade synchronously on this worker thread. The key
                // of the returned message drives CheckdataStatus.
                jobStatus.deviceOperationStatusList[deviceIndex].message = iSoftwareUpgradeBehavior.UpgradeSoftware(jobStatus, deviceIndex, newlogin).GetAwaiter().GetResult();
                string responseString = string.Empty;
                if(!jobStatus.deviceOperationStatusList[deviceIndex].modelName.Contains("AIG-101") && !jobStatus.deviceOperationStatusList[deviceIndex].modelName.Contains("AIG-302"))
                    Device.Certificate.DeviceSecurityUCO.EnableProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref responseString, provisioningConfiguration.schedule.enable, newlogin);
                // Decides succeed, none or failed from the message key, and hands the entry to the
                // LED step.
                Selmeria.Utility.OperationStatus.DeviceOperationStatusList deviceOperationStatus = CheckdataStatus(deviceIndex, newlogin);
                CheckLEDStatus(deviceOperationStatus, newlogin);
            }


            FinishTask(deviceIndex);
        }

        /// <summary>
        /// Sets both the overall status and the upgrade status to running, stamps the time and
        /// writes the entry's CSV row. The change to the upgrade status is what takes the device
        /// out of the pending set.
        /// </summary>
        private void PrepareJobStatus(int deviceIndex)
        {
            Debug.WriteLine("[Info]:Prepare to SoftwareUpgrade of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
        }

        /// <summary>
        /// Stamps the time and writes the final CSV row and log line for the device, whatever its
        /// status is.
        /// </summary>
        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Debug.WriteLine("[Info]:SoftwareUpgrade status of {0} is {1}\n",
             jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus);
            GlobalSettings._logger.LogEvent("[Info]:SoftwareUpgrade status of " +
               jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus + "\n");
        }        

        // Overall Progress Step
        /// <summary>
        /// [SoftwareUpgrade Section] Decide the software upgrade status from the upgrade result
        /// </summary>
        /// <param name="deviceIndex">Index of the device in the job status list</param>
        private Selmeria.Utility.OperationStatus.DeviceOperationStatusList CheckdataStatus(int deviceIndex, Login newlogin)
        {
            // Maps the message key set by the behavior to a status. SUCCESS and the two no-upgrade
            // keys each count one completed step; for example, completedStep 2 and _allStepCount 5
            // give "Step 3 of 5 is completed." or "is skipped.". Only SUCCESS yields succeed, the
            // other two yield none, and any other key yields failed plus JobUCO.SetJobsSkipped.
            Selmeria.Utility.OperationStatus.DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
            
            if (jobStatus.deviceOperationStatusList[deviceIndex].message.key.Equals("SUCCESS"))
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Software Upgrade] Step " + jobStatus.deviceOperationStatusList[deviceIndex].completedStep + " of " + GlobalSettings._allStepCount + " is completed.";
                jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "succeed";
            }
            else if (jobStatus.deviceOperationStatusList[deviceIndex].message.key.Equals("LASTEST")|| jobStatus.deviceOperationStatusList[deviceIndex].message.key.Equals("NOAPPLICABLEVERSION"))
            {
                jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Software Upgrade] Step " + jobStatus.deviceOperationStatusList[deviceIndex].completedStep + " of " + GlobalSettings._allStepCount + " is skipped.";
                jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "none";
            }
            else
            {
                jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "failed";
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);
            }
            // Returns the same entry object that the list holds.
            return deviceOperationStatus;
        }


        /// <summary>
        /// Passes the settled entry and the login to LedUCO.SetLedStatus; the ref affects only this
        /// method's parameter.
        /// </summary>
        private void CheckLEDStatus(Selmeria.Utility.OperationStatus.DeviceOperationStatusList deviceOperationStatus, Login newlogin)
        {
            LedUCO.SetLedStatus(ref deviceOperationStatus, newlogin);            
        }

        /// <summary>
        /// Reads the provisioning configuration and then disables its schedule, for up to three
        /// attempts with a five-second wait before each. It stops once the disable call returns
        /// 200, so the worst case waits 15 seconds. It runs synchronously and returns the
        /// configuration from the last read, which ApplyFirmwareWork uses to restore the flag.
        /// </summary>
        private async Task<ProvisioningConfiguration> DisableProvisionSchedule(int deviceIndex, Login newlogin)
        {
            int statusCode = 400;
            string responseString = string.Empty;
            ProvisioningConfiguration provisioningConfiguration = new ProvisioningConfiguration();

            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(5000);
                provisioningConfiguration = Device.Certificate.DeviceSecurityUCO.GetProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref statusCode, newlogin);
                // The read's status code is overwritten here; only the result of the disable call
                // decides whether to retry.
                statusCode = Device.Certificate.DeviceSecurityUCO.EnableProvisioningConfiguration(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress, ref responseString, false, newlogin);
                if (statusCode == 200)
                {
                    break;
                }
            }
            return provisioningConfiguration;
        }

        /// <summary>
        /// Turns on the device's discovery service with a PUT of {"enable": true} through the given
        /// DeviceApi, and returns the HTTP status that Execute reports.
        /// </summary>
        public int EnableDiscoveryService(DeviceApi deviceApi)
        {
            int statusCode = 0;
            string responseString = string.Empty;
            var task = new DeviceTask();

            task.method = "PUT";
            task.path = string.Format("/api/v1/system/discovery");

            var DiscoveryServiceConfiguration = new DiscoveryServiceConfiguration();
            DiscoveryServiceConfiguration.enable = true;

            task.payload = JsonConvert.SerializeObject(DiscoveryServiceConfiguration, Formatting.Indented);
            deviceApi.Execute(task, ref statusCode, ref responseString, true);
            return statusCode;
        }

        /// <summary>
        /// Starts an uploaded upgrade record by putting id, action start and
        /// deleteFileAfterInstallComplete true to /api/v1/upgrades/{id}/start; for example, id 17
        /// goes to /api/v1/upgrades/17/start. The HTTP status comes back through statusCode, and
        /// any exception is logged and reported as 400.
        /// </summary>
        public void SetOperateUpgrade(string ipAddress, string modelName, int id, ref int statusCode, Login deviceLogin)
        {
            try
            {
                Debug.WriteLine("{0} Set Operate Upgrade id : {1}", ipAddress, id);
                GlobalSettings._logger.LogEvent(ipAddress + " Set Operate Upgrade id : " + id);
                string responseString = String.Empty;
                var parameterForOperateUpgrade = new ParameterForOperateUpgrade();
                parameterForOperateUpgrade.id = id;

                parameterForOperateUpgrade.action = "start";
                parameterForOperateUpgrade.deleteFileAfterInstallComplete = true;
                var payload = JsonConvert.SerializeObject(parameterForOperateUpgrade, Formatting.Indented);
                DeviceTask setOperateUpgrade = new DeviceTask();
                setOperateUpgrade.method = "PUT";
                setOperateUpgrade.path = String.Format("/api/v1/upgrades/{0}/start", id);
                setOperateUpgrade.payload = payload;
                var deviceApi = new DeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(setOperateUpgrade, ref statusCode, ref responseString, true);
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Debug.WriteLine("Set Operate Upgrade Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Set Operate Upgrade Exception : {0}", ex);
            }

        }
       
        /// <summary>
        /// Polls the upgrade list once a minute for the record with this id and returns the last
        /// state seen. On a 401 it logs in again and writes the new token into the caller's
        /// deviceLogin object. An exception sets statusCode to 400 and returns the string "data".
        /// </summary>
        public string GetUpgradeStatus(string ipAddress, int id, ref int statusCode, Login deviceLogin)
        {
            try
            {
                string recordState = string.Empty;
                var parameterForFindUpgrade = new ParameterForFindUpgrade();
                parameterForFindUpgrade.id = id;
                string upgradeData = string.Empty;
                DeviceTask findOperateUpgrade = new DeviceTask();
                findOperateUpgrade.method = "GET";
                findOperateUpgrade.path = String.Format("/api/v1/upgrades");
                statusCode = 0;
                int retry_times = 0;
                // Loops while the last status is 0, 500 or 502, or while the record is running.
                // statusCode starts at 0, so the first request always runs; any other status, such
                // as 404, ends the loop unless the state is running.
                while (!(statusCode != 0 && statusCode != 500 && statusCode != 502) || recordState.Equals("running"))
                {
                    
                    var deviceApi = new DeviceApi(deviceLogin, ipAddress);
                    deviceApi.Execute(findOperateUpgrade, ref statusCode, ref upgradeData, true);
                    if (statusCode == 200)
                    {
                        // If no record carries this id, recordState keeps its earlier value.
                        AllUpgradeData data = JsonConvert.DeserializeObject<AllUpgradeData>(upgradeData);
                        for (int i = 0; i < data.data.Count; i++)
                        {                           
                            if (data.data[i].id == id)
                            {
                                recordState = data.data[i].state;
                                break;
                            }
                        }
                    }else if(statusCode == 401)
                    {
                        string token = string.Empty;
                        bool loginForService = false;
                        statusCode = LoginDevice.GetLogin(deviceLogin, ipAddress, "/api/v1/auth", ref token, ref loginForService);
                        deviceLogin.token = token;
                        // A successful re-login becomes 0, which the loop condition treats as a
                        // reason to poll again.
                        if (statusCode == 200) statusCode = 0;
                    }
                    // The check comes before the sleep, so the 41st pass breaks: at most 41
                    // requests and 40 one-minute waits.
                    retry_times++;
                    if (retry_times > 40)
                    {                        
                        break;
                    }
                    deviceApi = null;
                    Thread.Sleep(60000);
                }

                Debug.WriteLine("{0} Get Operate Upgrade state : {1}", ipAddress, recordState);
                GlobalSettings._logger.LogEvent(ipAddress + " Get Operate Upgrade state : " + recordState);

                return recordState;
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Debug.WriteLine("Get Upgrade Status Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Get Upgrade Status Exception : {0}", ex);
                return "data";
            }

        }

        /// <summary>
        /// Reads the current versions up to ten times. On the first 200 it copies the firmware and
        /// software versions into the given entry and stops; otherwise it waits five seconds before
        /// the next try. It returns the last status code, and the caller's own variable does not
        /// change because statusCode is passed by value.
        /// </summary>
        public static int SetFirmwareVersion(
            Selmeria.Utility.OperationStatus.DeviceOperationStatusList deviceOperationStatusList,
            Login newlogin, 
            SoftwareUpgradeUCO softwareUpgradeUCO,
            int statusCode,
            string ipAddress)
        {
            GeneralConfigurationData generalConfigurationData = new GeneralConfigurationData();
            for (int i = 0; i < 10; i++)
            {
                int retStatusCode = Selmeria.Utility.Device.GetCurrentFirmwareVersion(ipAddress, ref statusCode, ref generalConfigurationData, newlogin, true);
                if (statusCode == 200)
                {
                    deviceOperationStatusList.firmwareVersion = generalConfigurationData.data.firmwareVersion;
                    deviceOperationStatusList.softwareVersion = generalConfigurationData.data.thingsproVersion;
                    Debug.WriteLine("New AIGQuickON Version : {0}", generalConfigurationData.data.thingsproVersion);
                    GlobalSettings._logger.LogEvent("New AIGQuickON Version : {0}", generalConfigurationData.data.thingsproVersion);
                    break;
                }
                Thread.Sleep(5000);
            }

            return statusCode;
        }
        
        /// <summary>
        /// Asks the device to reboot and, if the request got 200, waits for the device to come
        /// back. The request is sent until 200 or 201 arrives, with a 30-second pause after each
        /// send; a 201 ends without waiting. Any exception, including a malformed welcome reply,
        /// sets statusCode to 400.
        /// </summary>
        public static void SetReboot(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            try
            {
                Debug.WriteLine(ipAddress + " Reboot Device ");
                GlobalSettings._logger.LogEvent(ipAddress + " Reboot Device ");
                string responseData = String.Empty;
                var nowDate = new RebootDate();
                nowDate.now = true;
                var payload = JsonConvert.SerializeObject(nowDate, Newtonsoft.Json.Formatting.Indented);
                var task = new DeviceTask();
                task.method = "PUT";
                task.path = string.Format("/api/v1/system/reboot");
                task.payload = payload;

                var deviceApi = new DeviceApi(deviceLogin, ipAddress);
                int retry_times = 0;
                do
                {
                    deviceApi.Execute(task, ref statusCode, ref responseData, true);
                    GlobalSettings._logger.LogEvent(ipAddress + " Reboot Device statusCode" + statusCode);
                    Thread.Sleep(30000);
                    retry_times++;
                    // retry_times reaches 6 on the sixth send, so there are at most six sends and
                    // about three minutes of pauses.
                    if (retry_times > 5)
                    {                       
                        break;
                    }
                }
                while (statusCode != 200 && statusCode != 201);

                if (statusCode == 200)
                {
                    // Gives the device 200 seconds to go down and start again before polling
                    // begins.
                    Thread.Sleep(200000);
                    int successcount = 0;
                    int reboot_retry = 0;

                    // Polls the welcome endpoint every ten seconds until three replies report
                    // state normal and stateInternal ready. successcount is never reset, so the
                    // three replies need not come in a row. The loop gives up after 91 polls.
                    do
                    {
                        task.method = "GET";
                        task.path = string.Format("/api/_/welcome");
                        task.payload = String.Empty;
                        deviceApi.Execute(task, ref statusCode, ref responseData, false);
                        Thread.Sleep(10000);

                        if (statusCode == 200)
                        {
                            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Selmeria.Device.TPEInformation.WelcomeUCO.WelcomeRoot>(responseData);
                            if (result.data.state.Equals("normal") && result.data.stateInternal.Equals("ready"))
                            {
                                successcount++;
                            }
                        }
                        reboot_retry++;
                        if (reboot_retry > 90)
                        {                            
                            break;
                        }
                    } while (successcount < 3);
                    GlobalSettings._logger.LogEvent(ipAddress + " reboot_retry = " + reboot_retry);
                }
            }
            catch(Exception ex)
            {
                statusCode = 400;
                Debug.WriteLine("Reboot Device  Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Reboot Device  Exception : {0}", ex);
            }
            
        }


        /// <summary>
        /// Body of the start request sent by SetOperateUpgrade.
        /// </summary>
        public class ParameterForOperateUpgrade
        {
            public int id { get; set; }
            public string  action { get; set; }
            public bool deleteFileAfterInstallComplete { get; set; }            
        }

        public class ParameterForFindUpgrade
        {
            public int id { get; set; }
        }

        /// <summary>
        /// Parameter, TasksItem and Data mirror an upgrade record as the device returns it; this
        /// class reads only Data.id and Data.state.
        /// </summary>
        public class Parameter
        {
            public string download { get; set; }
            public string install { get; set; }
            public string url { get; set; }
            public string id { get; set; }
            public string at { get; set; }
            public string deleteFileAfterInstallComplete { get; set; }
            public string snapshot { get; set; }
        }
        public class TasksItem
        {
            public int id { get; set; }
            public string type { get; set; }
            public string name { get; set; }
            public string state { get; set; }
            public string startedAt { get; set; }
            public string completedAt { get; set; }
            public int progress { get; set; }
        }
        public class Data
        {
            public int id { get; set; }
            public string name { get; set; }
            public Parameter parameter { get; set; }
            public List<TasksItem> tasks { get; set; }
            public string isDeleted { get; set; }
            public int jobID { get; set; }
            public string state { get; set; }
            public string lastState { get; set; }
            public int completedTask { get; set; }
            public int totalTask { get; set; }
            public string owner { get; set; }
            public string createdAt { get; set; }
            public string pendingAt { get; set; }
            public string startedAt { get; set; }
            public string completedAt { get; set; }
            public string triggerdAt { get; set; }
        }
        /// <summary>
        /// Reply to the GET on /api/v1/upgrades, which GetUpgradeStatus scans by id.
        /// </summary>
        public class AllUpgradeData
        {
            public int count { get; set; }
            public List<Data> data { get; set; }
        }
        /// <summary>
        /// Reply to the upload POST; UploadFile returns data.id from it.
        /// </summary>
        public class CreateUpgradeData
        {
            public Data data { get; set; }
        }
        /// <summary>
        /// Payload sent by EnableDiscoveryService.
        /// </summary>
        public class DiscoveryServiceConfiguration
        {
            public bool enable { get; set; }
        }
        public class Tags
        {
            public string used { get; set; }
            public string free { get; set; }
            public string percent { get; set; }
        }
        public class DiskItem
        {
            public string name { get; set; }
            public string mount { get; set; }
            public string device { get; set; }
            public long total { get; set; }
            public long free { get; set; }
            public long used { get; set; }
            public double percent { get; set; }
            public Tags tags { get; set; }
        }
        /// <summary>
        /// Payload of the reboot request, which SetReboot serializes with now set to true.
        /// </summary>
        public class RebootDate
        {
            public bool now { get; set; }
        }


    }
}
