/*
 * Creates, checks and deploys device provisioning plans, moving each plan from a request to a
 * working folder, a password-protected zip and per-device jobs. The SmartPlanReceived constructor
 * leads to CreatePlan, which saves the uploaded files, turns the request into a SmartPlan and lets
 * a background worker write plan.json and pack the zip. The VerifyPlan and SelectLoadPlan
 * constructors lead to VerifyPlanFile, which extracts a zip and reads plan.json back. LoadPlan
 * relies on the smartPlan and loadPlanfolderPath set there, and it starts one worker per job.
 * Progress is shared through GlobalSettings fields, and static helpers keep the JSON list of
 * loaded plans matched to the zips on disk.
 */
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Selmeria.Device.AIGQuickON
{
    /// <summary>
    /// One instance serves one plan operation. Its fields are filled step by step as the flow runs,
    /// so later steps read what earlier steps stored instead of receiving it as arguments.
    /// </summary>
    public class PlanUCO
    {
        /// <summary>
        /// Working folder plan_&lt;planId&gt; under GlobalSettings._LoadTaskFolder, set by
        /// DownloadSWPackage. CreatePackage writes plan.json there, zips the folder and then
        /// deletes it.
        /// </summary>
        public string folderName { get; set; }

        /// <summary>
        /// Folder holding the plan's files. In the create flow it is the same as folderName. In the
        /// verify flow ExtractSWPackage sets it to the zip path without its extension.
        /// GetLoadPlanFile and the file checks search it.
        /// </summary>
        public string loadPlanfolderPath { get; set; }

        public SmartPlanReceived smartPlanReceived { get; set; }

        public SmartPlan smartPlan { get; set; }

        public PlanProtection planProtection { get; set; }

        /// <summary>
        /// Starts as a fresh GUID for a new plan or as the id part of a stored file name. It is
        /// replaced by the planId read from plan.json once a zip has been extracted and parsed.
        /// </summary>
        public string planId { get; set; }

        public string planName { get; set; }

        /// <summary>
        /// Zip name without its extension. UpdateLoadPlanLastUsedTime uses it as the key into the
        /// loaded-plan list.
        /// </summary>
        public string planFileName { get; set; }

        /// <summary>
        /// True when the plan comes from a zip already in the load folder (SelectLoadPlan) and
        /// false for an uploaded file. CheckLoadPlanFile and ExtractSWPackage branch on it.
        /// </summary>
        public bool local = false;

        /// <summary>
        /// Set when SoftwareUpgradeCheck.CheckFileExist finds the upgrade package already on disk.
        /// CheckDownloadDeb then reports success without downloading.
        /// </summary>
        public bool _is_exist_deb { get; set; }

        /// <summary>
        /// Switches SetDeviceOperationStatusList, SetJobList and SetJobIpList between the create
        /// flow and the load flow. The create flow has no device rows and takes its files from the
        /// request. The load flow builds per-device rows and takes its files from the extracted
        /// folder.
        /// </summary>
        public bool createPlan { get; set; }

        public bool loadPlanFinish { get; set; }

        public VerifyPlan verifyPlan { get; set; }

        public PlanContent planContent { get; set; }

        /// <summary>
        /// LoadPlan sets this to false. When it is true, the target list is rebuilt from every
        /// known device minus those the eligibility check rejects, and an empty job list is
        /// reported through NoneJob(true).
        /// </summary>
        public bool AutoDeployment { get; set; }

        public List<string> deviceIpList { get; set; }

        public SelectLoadPlan selectLoadPlan { get; set; }

        /// <summary>
        /// Jobs in the order SetJobList adds them: software upgrade, configuration import, cloud
        /// registration, Linux command, security, password change. Each job's index is passed to
        /// its worker, and index 0 also gets two extra true flags.
        /// </summary>
        public List<AbstractJobs> parametersOfJobsList { get; set; }

        /// <summary>
        /// Leaves createPlan false and local at its false default, so the object acts as an
        /// uploaded-plan load until its fields are set.
        /// </summary>
        public PlanUCO()
        {
            createPlan = false;
        }

        /// <summary>
        /// Create flow. The GUID becomes the plan id used in the working folder name and in the zip
        /// name built by CreatePackage.
        /// </summary>
        public PlanUCO(SmartPlanReceived smartPlanReceived)
        {
            this.smartPlanReceived = smartPlanReceived;
            planId = Guid.NewGuid().ToString();
            createPlan = true;
            _is_exist_deb = false;
        }

        public PlanUCO(VerifyPlan verifyPlan)
        {
            this.verifyPlan = verifyPlan;
            createPlan = false;
            local = false;
        }

        /// <summary>
        /// Loads a stored zip. The file name is split into name and id first, and that id then
        /// selects the zip in ExtractSWPackage.
        /// </summary>
        public PlanUCO(SelectLoadPlan selectLoadPlan)
        {
            this.selectLoadPlan = selectLoadPlan;
            createPlan = false;
            local = true;
            SplitPlanIDName(selectLoadPlan);
            planId = selectLoadPlan.planId;
        }

        /// <summary>
        /// Splits a file name of the form name_id on underscores. The last segment becomes the id,
        /// and the other segments are joined back with underscores as the name. For example,
        /// "site_A_1234" gives id "1234" and name "site_A", and "plan_1234" gives name "plan". A
        /// name without underscores becomes both the id and the name. The name is appended to
        /// whatever planName already holds.
        /// </summary>
        private static void SplitPlanIDName(SelectLoadPlan selectLoadPlan)
        {
            string[] temp = selectLoadPlan.planFileName.Split('_');
            selectLoadPlan.planId = temp[temp.Length - 1];
            if (temp.Length > 2)
            {
                for (int i = 0; i < temp.Length - 1; i++)
                {
                    selectLoadPlan.planName += temp[i];
                    // The separator goes only between name segments, so none trails at the end
                    // where the id segment was removed.
                    if (i != temp.Length-2)
                        selectLoadPlan.planName += "_";
                }
            }
            else
            {
                selectLoadPlan.planName += temp[0];
            }
        }

        /// <summary>
        /// Runs the verification and keeps the parsed plan. CheckLoadPlanFile returns either a
        /// PlanContent or an int status code, so the runtime type name tells success from failure,
        /// and an int leaves planContent null. An exception is logged, and the method then returns
        /// whatever planContent held at that point.
        /// </summary>
        public async Task<PlanContent> VerifyPlanFile()
        {
            try
            {
                var response = await CheckLoadPlanFile();

                if (response.GetType().Name.Equals("PlanContent"))
                {
                    planContent = response;
                    // Published globally so other parts of the program can read the verified plan.
                    GlobalSettings._PlanContent = planContent;
                }
                else
                    planContent = null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"VerifyPlanFile Exception: {ex}");
                GlobalSettings._logger.LogEvent($"VerifyPlanFile Exception: {ex}");
            }

            return planContent;
        }

        /// <summary>
        /// Starts deployment of the verified plan to the given devices. It clears the global
        /// download list, records the devices, builds the per-device status rows and returns 200,
        /// or 400 if that setup threw. The worker that builds and launches the jobs starts in
        /// either case, so the returned code describes only the setup step.
        /// </summary>
        public int LoadPlan(List<string> deviceIpList)
        {
            GlobalSettings._debDownloadList.Clear();
            int statusCode = 0;
            try
            {
                this.deviceIpList = deviceIpList;

                AutoDeployment = false;
                // Must run before the worker, because SetJobList marks steps pending on the rows
                // in GlobalSettings._jobStatus that are created here.
                SetDeviceOperationStatusList();
                statusCode = 200;
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Debug.WriteLine("LoadPlan Exception : {0}", ex);
            }
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += LoadPlan_DoWork;
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.RunWorkerAsync();
            return statusCode;
        }

        /// <summary>
        /// Extracts the plan zip, reads plan.json into a PlanContent and checks that the files the
        /// plan needs are in the extracted folder. Returns the PlanContent on success. Otherwise it
        /// returns an int: the extraction code when that is not 200, or 400 for a missing package
        /// file, a missing configuration file or any exception.
        /// </summary>
        private async Task<dynamic> CheckLoadPlanFile()
        {
            var message = new Message();
            message.data = new ErrorData();
            try
            {
                FileController fileController = new FileController();
                bool planGuid = true;
                PlanContent planContent = new PlanContent();

                if (local)
                    planFileName = Path.GetFileNameWithoutExtension(selectLoadPlan.planFileName);
                else
                    planFileName = Path.GetFileNameWithoutExtension(verifyPlan.file.FileName);

                // An uploaded name without an underscore has no id part, so a new GUID is used.
                // That GUID is replaced by the planId from plan.json if extraction succeeds.
                if (!local)
                {
                    if (!verifyPlan.file.FileName.Contains("_"))
                    {
                        Debug.WriteLine("Verify Plan file missing planID");
                        GlobalSettings._logger.LogEvent($"Verify Plan file missing planID");
                        planGuid = false;
                        planId = Guid.NewGuid().ToString();
                    }
                }

                // Saves or finds the zip, extracts it and sets loadPlanfolderPath, which the reads
                // below depend on.
                var statusCode = await ExtractSWPackage();
                if (statusCode == 200)
                {
                    string filePath = Path.GetFullPath(Path.Combine(loadPlanfolderPath, "plan.json"));
                    string json = System.IO.File.ReadAllText(filePath);
                    planContent.data = Newtonsoft.Json.JsonConvert.DeserializeObject<SmartPlan>(json);
                    planId = planContent.data.planId;
                    planName = planContent.data.planName;
                    planContent.data.planName = planContent.data.planName;

                    // A plan.json without supportModel gets an empty model, so the Contains checks
                    // below do not dereference null.
                    if (planContent.data.supportModel == null)
                        planContent.data.supportModel = new SupportModel() { model = string.Empty };

                    smartPlan = planContent.data;

                    // Enabled cloud settings are brought into list form by FixCloudPost. Disabled
                    // ones are blanked, so no post, service type or list from the file reaches the
                    // jobs.
                    if (planContent.data.cloudService.enable)
                        FixCloudPost(planContent);
                    else
                    {
                        planContent.data.cloudService.post = string.Empty;
                        planContent.data.cloudService.serviceType = string.Empty;
                        planContent.data.cloudService.cloudServiceList = null;
                    }

                    // When the upgrade is not automatic, the package must be inside the zip. The
                    // search looks for .deb files, but for the two models named below it looks for
                    // .tar files instead.
                    if (smartPlan.softwareUpgrade.enable == true)
                    {
                        //Check for folder exists DEB
                        var directoriesPath = fileController.GetFilesPath(loadPlanfolderPath, "*.deb");

                        //Check for folder exists TAR
                        if (smartPlan.supportModel.model.Contains("AIG-302") || smartPlan.supportModel.model.Contains("AIG-502"))
                            directoriesPath = fileController.GetFilesPath(loadPlanfolderPath, "*.tar");


                        if (smartPlan.softwareUpgrade.auto == false)
                        {
                            if (directoriesPath.Count == 0)
                            {
                                statusCode = 400;
                                message.key = "SOFTWARE_UPGRADE_DEB_FILE_MISSING";
                                message.value = "Plan: Software Upgrade - Deb file missing";
                                return statusCode;
                            }
                        }

                        directoriesPath = null;
                    }

                    // An enabled configuration step needs a .tar.gz archive in the extracted
                    // folder, otherwise 400 is returned.
                    if (smartPlan.configuration.enable == true)
                    {
                        //Check for folder exists 
                        var directoriesPath = fileController.GetFilesPath(loadPlanfolderPath, "*.tar.gz");
                        if (directoriesPath.Count == 0)
                        {
                            statusCode = 400;
                            GlobalSettings._logger.LogEvent("Plan: Configuration File - File missing");
                            message.key = "CONFIGURATION_FILE_MISSING";
                            message.value = "Plan: Configuration File - File missing";
                            return statusCode;
                        }

                        directoriesPath = null;
                    }

                    // Returned as dynamic, so the caller receives either this object or an int.
                    return planContent;
                }
                else
                {
                    return statusCode;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Verify Plan: Unknown data : {0}", ex);

                message.data.key = "VERIFY_PLAN_UNKNOWN_ERROR";
                message.data.value = "Verify Plan: Unknown Error";
                message.data.exception = ex.ToString();
                return 400;
            }
        }

        /// <summary>
        /// Brings cloud settings into list form. If cloudServiceList exists, each item's post is
        /// rewritten in place. Otherwise the single top-level post and serviceType are moved into a
        /// new one-item list, and the top-level fields are set to null. In both cases
        /// UpdateCloudPost turns each post into typed values.
        /// </summary>
        public static void FixCloudPost(PlanContent planContent)
        {
            if (planContent.data.cloudService.cloudServiceList != null)
            {
                for (int i = 0; i < planContent.data.cloudService.cloudServiceList.Count; i++)
                {
                    var post = planContent.data.cloudService.cloudServiceList[i].post;
                    var str = planContent.data.cloudService.cloudServiceList[i].serviceType;
                    planContent.data.cloudService.cloudServiceList[i].post = UpdateCloudPost(planContent, post, str);
                }
            }
            else
            {
                var post = planContent.data.cloudService.post;
                var str = planContent.data.cloudService.serviceType;
                planContent.data.cloudService.cloudServiceList = new List<CloudServiceListItem>();
                CloudServiceListItem cloudServiceListItem = new CloudServiceListItem();
                cloudServiceListItem.post = UpdateCloudPost(planContent, post, str);
                cloudServiceListItem.serviceType = planContent.data.cloudService.serviceType;
                planContent.data.cloudService.cloudServiceList.Add(cloudServiceListItem);
                planContent.data.cloudService.post = null;
                planContent.data.cloudService.serviceType = null;
            }
        }

        /// <summary>
        /// Rebuilds a post as an ExpandoObject. Every top-level property is copied first: string
        /// values as their text and other values as compact JSON, so {"a":"x","b":{"c":1}} gives a
        /// = x and b = {"c":1} as text. For three known service types, selected keys are then
        /// overwritten with typed values parsed from the same post, while for any other type all
        /// values stay text. A key named in a branch but absent from the post throws to the caller.
        /// </summary>
        private static dynamic UpdateCloudPost(PlanContent planContent, dynamic post, string type)
        {
            dynamic result;
            string str = Convert.ToString(post);
            List<Newtonsoft.Json.Linq.JProperty> substr = Newtonsoft.Json.Linq.JObject.Parse(str).Properties().ToList();
            IDictionary<string, dynamic> completed = new System.Dynamic.ExpandoObject();
            for (int j = 0; j < substr.Count; j++)
            {
                completed.Add(substr[j].Name, substr[j].Value.Type == Newtonsoft.Json.Linq.JTokenType.String ? substr[j].Value.ToString() : substr[j].Value.ToString(Newtonsoft.Json.Formatting.None));
            }

            // For azureDPS the hub list becomes a list of distinct strings, and the flag and
            // policy become bool and int. initialTwin loses its line breaks and backslashes.
            if (type == "azureDPS")
            {
                string containsAssignIotHub = Convert.ToString(post);

                var jsonAssignIotHub = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(containsAssignIotHub);

                // The hub list is a JSON array whose text may be indented, so line breaks are
                // removed before it is read as a list of strings.
                var iotHubTemp = jsonAssignIotHub["assignIotHub"].ToString().Replace("\r\n", "");

                var iotHubObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(iotHubTemp);

                // Duplicates are dropped while first-seen order is kept, so [h1, h1, h2] becomes
                // [h1, h2].
                iotHubObject = iotHubObject.Distinct().ToList();

                completed["assignIotHub"] = iotHubObject;

                completed["reProvisioningPolicy"] = jsonAssignIotHub["reProvisioningPolicy"].ToString();

                completed["isIotEdgeCapable"] = bool.Parse(jsonAssignIotHub["isIotEdgeCapable"].ToString());

                completed["assignPolicy"] = int.Parse(jsonAssignIotHub["assignPolicy"].ToString());

                completed["initialTwin"] = jsonAssignIotHub["initialTwin"].ToString().Replace("\r\n", "").Replace("\\", "");

                // globalEndpoint is overwritten only when the post already had it, so it is not
                // added when missing.
                if (completed.ContainsKey("globalEndpoint"))
                {
                    completed["globalEndpoint"] = jsonAssignIotHub["globalEndpoint"].ToString();
                }

                completed.Remove("properties");
            }
            else if (type == "thingsProCloud")
            {
                // Converts enableAutoConnect to bool and reconnectInterval to int. A value that
                // bool.Parse or int.Parse cannot read throws to the caller.
                string containsAssignIotHub = Convert.ToString(post);

                var jsonAssignIotHub = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(containsAssignIotHub);

                completed["projectName"] = jsonAssignIotHub["projectName"].ToString();
                completed["enableAutoConnect"] = bool.Parse(jsonAssignIotHub["enableAutoConnect"].ToString());
                completed["reconnectInterval"] = int.Parse(jsonAssignIotHub["reconnectInterval"].ToString());
            }
            else if (type == "awsIotCore")
            {
                // Copies the access key, the secret and the region as strings.
                string containsAssignIotHub = Convert.ToString(post);

                var jsonAssignIotHub = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(containsAssignIotHub);

                completed["accessKeyId"] = jsonAssignIotHub["accessKeyId"].ToString();
                completed["secretAccessKey"] = jsonAssignIotHub["secretAccessKey"].ToString();
                completed["region"] = jsonAssignIotHub["region"].ToString();
            }
            result = completed;
            completed = null;
            return result;
        }

        /// <summary>
        /// Worker body of LoadPlan. It builds the job list and sets the global step count to the
        /// job count plus one. It then either reports that there is nothing to do or starts one
        /// BackgroundWorker per job. The workers are not awaited, so they run alongside each other,
        /// and the last-used time is written right after they start.
        /// </summary>
        private void LoadPlan_DoWork(object sender, DoWorkEventArgs e)
        {
            ExtractPlanPayload();

            GlobalSettings._allStepCount = parametersOfJobsList.Count + 1;

            // With no jobs in a manual load, NoneJob(false) is reported and the extracted folder
            // is deleted. An automatic deployment calls NoneJob(true) and keeps the folder.
            if (parametersOfJobsList.Count == 0 && AutoDeployment == false)
            {
                JobUCO.NoneJob(false);
                JobUCO.DeleteDownLoadFolder(loadPlanfolderPath);
                
            }
            else if (parametersOfJobsList.Count == 0 && AutoDeployment == true)
            {
                JobUCO.NoneJob(true);
            }
            else
            {
                for (int i = 0; i < parametersOfJobsList.Count; i++)
                {
                    BackgroundWorker backgroundWorker = new BackgroundWorker();
                    backgroundWorker.DoWork += SetJobUCO.BGW_DoWork;
                    // Positional argument list for SetJobUCO.BGW_DoWork: job, index, folder path,
                    // plan id and AutoDeployment, then two flags that are true only for the first
                    // job. The handler receives the values in the order of the Add calls, so that
                    // order is part of the contract.
                    List<dynamic> dataPosition = new List<dynamic>();
                    dataPosition.Add(parametersOfJobsList[i]);
                    dataPosition.Add(i);
                    dataPosition.Add(loadPlanfolderPath);
                    dataPosition.Add(planId);
                    dataPosition.Add(AutoDeployment);
                    if (i == 0)
                    {
                        dataPosition.Add(true);
                        dataPosition.Add(true);
                    }
                    else
                    {
                        dataPosition.Add(false);
                        dataPosition.Add(false);
                    }

                    backgroundWorker.RunWorkerAsync(dataPosition);
                    backgroundWorker.WorkerReportsProgress = true;
                    dataPosition = null;
                }
            }

            UpdateLoadPlanLastUsedTime();
        }

        /// <summary>
        /// Stamps the current plan in the loaded-plan JSON file with the current UTC time in
        /// round-trip "o" format, adding an entry if none matches planFileName. Read errors are
        /// printed and rethrown. The whole list is written back afterwards.
        /// </summary>
        private void UpdateLoadPlanLastUsedTime()
        {
            LoadPlanList loadPlanList = new LoadPlanList();
            string loadPlanLists = string.Empty;
            string loadPlanListPath = GlobalSettings.LoadPlanListFilePath;
            try
            {
                loadPlanLists = System.IO.File.ReadAllText(loadPlanListPath);
                // An empty file starts an empty list instead of failing to parse.
                if (loadPlanLists.Equals(string.Empty))
                    loadPlanList.data = new List<loadPlanFileData>();
                else
                    loadPlanList = Newtonsoft.Json.JsonConvert.DeserializeObject<LoadPlanList>(loadPlanLists);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }

            var isExist = false;

            // Walks by the stored count field, so count and data must stay in step. The add branch
            // below increments both.
            for (int i = 0; i < loadPlanList.count; i++)
            {
                if (loadPlanList.data[i].planFileName.Equals(planFileName))
                {
                    isExist = true;
                    loadPlanList.data[i].latestUsedTime = DateTime.UtcNow.ToString("o");
                    break;
                }
            }

            if (!isExist)
            {
                loadPlanFileData _loadPlanFileData = new loadPlanFileData();
                _loadPlanFileData.planFileName = planFileName;
                _loadPlanFileData.latestUsedTime = DateTime.UtcNow.ToString("o");
                loadPlanList.data.Add(_loadPlanFileData);
                loadPlanList.count++;
            }

            System.IO.File.WriteAllText(loadPlanListPath, Newtonsoft.Json.JsonConvert.SerializeObject(loadPlanList));
        }

        /// <summary>
        /// Entry point of the create flow. If free space on the root of the base directory path is
        /// below 1 in GetHardDiskFreeSpace's unit, it returns 400. Otherwise it resets the create
        /// status, saves the request files and builds smartPlan on a pool thread. Only when both
        /// steps return 200 does it start the worker that writes and packs the plan. Returns that
        /// status, or 500 on an exception.
        /// </summary>
        public async Task<int> CreatePlan()
        {
            var message = new Message();
            message.data = new ErrorData();
            int statusCode = 200;
            try
            {
                FileController fileController = new FileController();
                GlobalSettings._logger.LogEvent("CreatePlan");    

                var diskName = Path.GetPathRoot(GlobalSettings._BaseDirectoryPath);

                if (fileController.GetHardDiskFreeSpace(diskName) < 1)
                {
                    statusCode = 400;
                    Debug.WriteLine("Plan: Not Enough Free Space Error");
                    GlobalSettings._logger.LogEvent("Plan: Not Enough Free Space Error");
                    message.data.key = "PLAN_ENOUGH_FREE_SPACE_ERROR";
                    message.data.value = "Plan: Not Enough Free Space Error";
                    message.data.exception = string.Empty;
                }
                else
                {
                    GlobalSettings._logger.LogEvent("SetDeviceOperationStatusList");                   
                    SetDeviceOperationStatusList();
                    // The task is awaited, so the statusCode set inside the lambda is final when
                    // checked below. CreatePlanJson runs only after a successful download.
                    await Task.Run(async () =>
                    {                        
                        statusCode = await DownloadSWPackage();

                        if (statusCode == 200)
                            statusCode = await CreatePlanJson();
                    });

                    if (statusCode == 200)
                    {
                        BackgroundWorker backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += CreatePlan_DoWork;
                        backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorker.RunWorkerAsync();
                    }

                    
                }

                return statusCode;
            }
            catch (Exception ex)
            {
                if (message.key == null)
                {
                    Debug.WriteLine("Plan: Unknown Error");
                    message.data.key = "PLAN_UNKNOWN_ERROR";
                    message.data.value = "Plan: Unknown Error";
                    message.data.exception = ex.ToString();
                }

                return 500;
            }
        }

        /// <summary>
        /// Creates the save folder and the plan_&lt;planId&gt; working folder, then puts the
        /// request's files in it. Along the way it moves the matching create-status fields from
        /// running to succeed. Returns 200, or 400 if any step throws, including when the model
        /// cannot be read from supportModel.
        /// </summary>
        private async Task<int> DownloadSWPackage()
        {
            var message = new Message();
            message.data = new ErrorData();
            try
            {
                FileController fileController = new FileController();
                fileController.CreateDirectory(GlobalSettings._SavePath);
                folderName = Path.GetFullPath(Path.Combine(GlobalSettings._LoadTaskFolder, "plan_" + planId));
                System.IO.Directory.CreateDirectory(folderName);
                loadPlanfolderPath = folderName;
                Thread.Sleep(1000);
                //Copy local file to folder
                if (smartPlanReceived.softwareUpgradeFile != null)
                {
                    GlobalSettings._createPlanStatus.deviceOperationStatusList.softwareUpgradeStatus = "running";
                    // A package already on disk is copied instead of being saved from the upload.
                    // debPath receives the place where it was found.
                    _is_exist_deb = SoftwareUpgradeCheck.CheckFileExist(smartPlanReceived.softwareUpgradeFile.FileName, out var debPath, "*.deb");

                    if (_is_exist_deb)
                    {
                        string destFilePath = Path.GetFullPath(Path.Combine(folderName, smartPlanReceived.softwareUpgradeFile.FileName));
                        // The upload's file name could carry path parts, so the full destination
                        // must stay inside the working folder. Otherwise the copy is refused with
                        // an exception and the method returns 400.
                        if (!IsPathInsideFolder(folderName, destFilePath))
                            throw new InvalidOperationException("File name resolves outside the plan folder.");
                        fileController.CopyFile(debPath, destFilePath, true);
                    }
                    else
                    {
                        await fileController.DownloadFile(smartPlanReceived.softwareUpgradeFile, folderName);
                    }
                    GlobalSettings._createPlanStatus.deviceOperationStatusList.softwareUpgradeStatus = "succeed";
                }

                if (smartPlanReceived.configurationFile != null)
                {
                    GlobalSettings._createPlanStatus.deviceOperationStatusList.configurationStatus = "running";
                    await fileController.DownloadFile(smartPlanReceived.configurationFile, folderName);
                    GlobalSettings._createPlanStatus.deviceOperationStatusList.configurationStatus = "succeed";
                    Thread.Sleep(1000);
                }

                if (smartPlanReceived.linuxCommandFile != null)
                {
                    GlobalSettings._createPlanStatus.deviceOperationStatusList.linuxCommandStatus = "running";
                    await fileController.DownloadFile(smartPlanReceived.linuxCommandFile, folderName);
                    GlobalSettings._createPlanStatus.deviceOperationStatusList.linuxCommandStatus = "succeed";
                    Thread.Sleep(1000);
                }

                // Reads the model from supportModel's JSON text by splitting. {"model": "X-1"}
                // loses its spaces, the part after model":" is X-1"}, and the text before the next
                // quote is X-1. Spaces inside the model name are removed too, and text with no
                // model key throws on [1].
                var modelName = smartPlanReceived.supportModel.Replace(" ", "").Split("model\":\"")[1].Split("\"")[0];

                // The three cloud certificate files from the request are saved into the same
                // folder.
                await fileController.DownloadFile(smartPlanReceived.cloudCaCertFile, folderName);
                await fileController.DownloadFile(smartPlanReceived.cloudCaPkFile, folderName);
                await fileController.DownloadFile(smartPlanReceived.cloudrootCaCertFile, folderName);
                return 200;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Plan: Download file failed");
                message.data.key = "PLAN_DOWNLOAD_FILE_ERROR";
                message.data.value = "Plan: Software Upgrade (URL) - Download file failed";
                message.data.exception = ex.ToString();
                return 400;
            }
        }

        /// <summary>
        /// Worker body of CreatePlan, run after the files are saved and smartPlan is built. It
        /// builds the job list and fetches the upgrade package if still needed, blocking on that
        /// task. It then writes and packs the zip with the plan's name and password, sets the final
        /// step statuses and finally the overall result. The request is released at the end.
        /// </summary>
        private void CreatePlan_DoWork(object sender, DoWorkEventArgs e)
        {
            ExtractPlanPayload();          
            CheckDownloadDeb().Wait();
            int packageStatusCode = CreatePackage(planProtection.planName, planProtection.password);
            DeviceOperationStatusForCreatePlan(GlobalSettings._createPlanStatus.deviceOperationStatusList, true);

            // CreatePackage returns 200 or 400, so a failed package marks the whole create as
            // failed even when the step statuses above say succeed.
            if (packageStatusCode == 200 || packageStatusCode == 201)
            {
                GlobalSettings._createPlanStatus.allJobsCompleted = "succeed";
            }
            else
                GlobalSettings._createPlanStatus.allJobsCompleted = "failed";
            smartPlanReceived = null;
        }

        /// <summary>
        /// Builds smartPlan from the request by serializing it and walking its top-level properties
        /// in serialized order. Properties whose name contains File are skipped, and so are null
        /// values. Each other value is turned into text, its double quotes become single quotes,
        /// and it is parsed again as a dictionary, which Json.NET allows because it reads
        /// single-quoted strings. Each known key fills one section. A failed check returns 400, and
        /// so does any exception such as a missing key.
        /// </summary>
        private async Task<int> CreatePlanJson()
        {
            var message = new Message();
            message.data = new ErrorData();
            try
            {
                FileController fileController = new FileController();
                planProtection = new PlanProtection();
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(smartPlanReceived);
                Dictionary<string, dynamic> results = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(json);
                smartPlan = new SmartPlan();

                smartPlan.planId = planId;
                foreach (KeyValuePair<string, dynamic> item in results)
                {
                    if (item.Key.Contains("File"))
                        continue;
                    else
                    {
                        if (item.Value == null)
                            continue;

                        // The quote swap lets text that is itself JSON, such as a string-valued
                        // section, be parsed as an object.
                        var itemvalue = item.Value.ToString().Replace("\"", "'");

                        Dictionary<string, dynamic> stepsResults = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(itemvalue);

                        if (item.Key.Equals("softwareUpgrade"))
                        {
                            Selmeria.Utility.SoftwareUpgrade softwareUpgrade = new Selmeria.Utility.SoftwareUpgrade();
                            softwareUpgrade.enable = bool.Parse(stepsResults["enable"].ToString());
                            softwareUpgrade.isLocal = bool.Parse(stepsResults["isLocal"].ToString());

                            if (stepsResults.ContainsKey("auto"))
                                softwareUpgrade.auto = bool.Parse(stepsResults["auto"].ToString());

                            softwareUpgrade.url = stepsResults["url"].ToString();

                            if (stepsResults.ContainsKey("softwareUpgradeFileName"))
                                softwareUpgrade.softwareUpgradeFileName = stepsResults["softwareUpgradeFileName"].ToString();

                            smartPlan.softwareUpgrade = softwareUpgrade;
                            

                            // Checks run only for a manual upgrade. A remote source must be a
                            // .yaml URL whose package is either on disk or reachable. A local
                            // source needs a package file name that matches the pattern below.
                            if (softwareUpgrade.enable)
                            {
                                if (softwareUpgrade.auto == false)
                                {
                                    if (softwareUpgrade.isLocal == false)
                                    {
                                        var exist = SoftwareUpgradeCheck.VerifyYaml(softwareUpgrade.url);
                                        if (!exist)
                                        {
                                            message.key = "PLAN_INVALID_URL";
                                            message.value = "Plan: Software Upgrade (URL) - Invalid URL (must be ending with .yaml)";
                                            GlobalSettings._logger.LogEvent("Plan: Software Upgrade (URL) - Invalid URL (must be ending with .yaml)");
                                            return 400;
                                        }
                                        //Get Info
                                        SoftwareUpgradeCheck.DebInfo debInfo = new SoftwareUpgradeCheck.DebInfo();
                                        // GetDebName reads the package details from the URL and
                                        // uses the working folder. The returned file name is
                                        // stored so the zip records which package it carries.
                                        debInfo = await SoftwareUpgradeCheck.GetDebName(softwareUpgrade.url, folderName);
                                        smartPlan.softwareUpgrade.softwareUpgradeFileName = debInfo.debfilename;

                                        _is_exist_deb = SoftwareUpgradeCheck.CheckFileExist(debInfo.debfilename, out var debPath, "*.deb");
                                        if (_is_exist_deb)
                                        {
                                            string destFilePath = Path.GetFullPath(Path.Combine(folderName, debInfo.debfilename));
                                            if (!IsPathInsideFolder(folderName, destFilePath))
                                                throw new InvalidOperationException("File name resolves outside the plan folder.");
                                            fileController.CopyFile(debPath, destFilePath, true);
                                        }
                                        else
                                        {
                                            // The package URL is the folder URL followed by the
                                            // file name. It is only probed here, and
                                            // CheckDownloadDeb downloads it later in the worker.
                                            string debUrl = debInfo.folderUrl + debInfo.debfilename;
                                            bool debUrlOK = SoftwareUpgradeCheck.CheckUrl(debUrl);
                                            if (!debUrlOK)
                                            {
                                                message.key = "PLAN_INVALID_FILE";
                                                message.value = "Plan: Software Upgrade (URL) - File not found";
                                                GlobalSettings._logger.LogEvent("Plan: Software Upgrade (URL) - File not found");
                                                return 400;
                                            }
                                                
                                        }
                                    }
                                    else
                                    {
                                        // Match searches anywhere in the name, so "fw_1.2.deb"
                                        // matches. This branch reads smartPlan.supportModel, so
                                        // supportModel must come earlier in the loop; otherwise
                                        // the null access ends in the catch with 400.
                                        string pattern = @"[/a-zA-Z_0-9-.+=@]*.deb";
                                        if (smartPlan.supportModel.model.Contains("AIG-302") || smartPlan.supportModel.model.Contains("AIG-502"))//AIG-302/AIG-502
                                            pattern = @"[/a-zA-Z_0-9-.+=@]*.tar";

                                        Regex r = new Regex(pattern);
                                        Match m = r.Match(softwareUpgrade.softwareUpgradeFileName);
                                        if (!m.Success)
                                        {
                                            message.key = "PLAN_INVALID_FILE_EXTENSION";
                                            message.value = "Plan: Software Upgrade (Local) - Invalid file extension";
                                            GlobalSettings._logger.LogEvent("Plan: Software Upgrade (Local) - Invalid file extension");
                                            return 400;
                                        }
                                    }
                                }
                            }
                        }
                        else if (item.Key.Equals("configuration"))
                        {
                            Selmeria.Utility.Configuration configuration = new Selmeria.Utility.Configuration();
                            configuration.enable = bool.Parse(stepsResults["enable"].ToString());
                            configuration.password = stepsResults["password"].ToString();
                            configuration.configurationFileName = stepsResults["configurationFileName"].ToString();

                            smartPlan.configuration = configuration;

                            // An enabled configuration step needs a file name that matches the
                            // .tar.gz pattern. Unlike the upgrade checks, this failure is not
                            // logged.
                            if (configuration.enable)
                            {
                                string pattern = @"[/a-zA-Z_0-9-.+=@]*.tar.gz";
                                Regex r = new Regex(pattern);
                                Match m = r.Match(configuration.configurationFileName);
                                if (!m.Success)
                                {
                                    message.key = "PLAN_INVALID_FILE_EXTENSION";
                                    message.value = "Plan: Configuration - Invalid file extension";
                                    return 400;
                                }
                            }
                        }
                        else if (item.Key.Equals("linuxCommand"))
                        {
                            Selmeria.Utility.LinuxCommand linuxCommand = new Selmeria.Utility.LinuxCommand();
                            linuxCommand.enable = bool.Parse(stepsResults["enable"].ToString());
                            // An empty timeout text becomes 0. Any other value must parse as int.
                            if (stepsResults["timeout"].ToString() != string.Empty)
                                linuxCommand.timeout = int.Parse(stepsResults["timeout"].ToString());
                            else
                                linuxCommand.timeout = 0;

                            linuxCommand.linuxCommandFileName = stepsResults["linuxCommandFileName"].ToString();
                            linuxCommand.linuxAccount = stepsResults["linuxAccount"].ToString();
                            linuxCommand.linuxPassword = stepsResults["linuxPassword"].ToString();

                            smartPlan.linuxCommand = linuxCommand;
                        }
                        else if (item.Key.Equals("cloudService"))
                        {
                            CloudService cloudService = new CloudService();
                            // A section with one key or none is kept as a default CloudService.
                            if (stepsResults.Count > 1)
                            {
                                cloudService.enable = bool.Parse(stepsResults["enable"].ToString());
                                if (stepsResults.ContainsKey("cloudServiceList") == true)
                                {
                                    if (cloudService.enable)
                                    {
                                        if (stepsResults["cloudServiceList"] != null)
                                        {
                                            // Undoes the quote swap above and turns posts stored
                                            // as JSON strings into objects. Backslashes become
                                            // asterisks and are then removed along with every
                                            // asterisk. Line breaks go, single quotes become
                                            // double quotes, and quoted braces lose their quotes.
                                            // So 'post': '{'k':'v'}' becomes "post": {"k":"v"} and
                                            // deserializes as an object.
                                            string cloudServiceList = stepsResults["cloudServiceList"].ToString();
                                            cloudServiceList = cloudServiceList.Replace("\\", "*").Replace("\r\n","").Replace("*", "").Replace("'", "\"").Replace("\"{", "{").Replace("}\"", "}");
                                            cloudService.cloudServiceList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CloudServiceListItem>>(cloudServiceList);
                                        }
                                    }
                                    else
                                    {
                                        cloudService.cloudServiceList = null;
                                    }
                                }
                                else
                                {
                                    // Single-post form: the post text's quotes are normalized to
                                    // double quotes before it is parsed as a dynamic object.
                                    cloudService.serviceType = stepsResults["serviceType"].ToString();
                                    var postTemp = stepsResults["post"].ToString();
                                    postTemp = postTemp.Replace("\"", "'").Replace("\r\n","").Replace("'","\"");
                                    cloudService.post = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(postTemp);
                                }                                                               
                            }
                            smartPlan.cloudService = cloudService;                            
                        }
                        else if (item.Key.Equals("security"))
                        {
                            Selmeria.Utility.Security security = new Selmeria.Utility.Security();
                            security.disableProvisionService = bool.Parse(stepsResults["disableProvisionService"].ToString());
                            security.newPassword = stepsResults["newPassword"].ToString();
                            smartPlan.security = security;
                        }
                        else if (item.Key.Equals("planProtection"))
                        {                            
                            // planProtection carries the zip name and password to CreatePackage,
                            // and the name also appears in the global create status.
                            planProtection.planName = stepsResults["planName"].ToString();
                            smartPlan.planName = planProtection.planName;
                            planProtection.password = stepsResults["password"].ToString();

                            GlobalSettings._createPlanStatus.planName = planProtection.planName;
                        }
                        else if (item.Key.Equals("supportModel"))
                        {
                            SupportModel supportModel = new SupportModel();
                            supportModel.model = stepsResults["model"].ToString();
                            smartPlan.supportModel = supportModel;
                        }
                    }
                }

                return 200;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Plan: Create Plan Json failed");
                message.data.key = "PLAN_CREATE_PLAN_JSON_ERROR";
                message.data.value = "Plan: Create Plan Json failed";
                message.data.exception = ex.ToString();
                return 400;
            }
        }

        /// <summary>
        /// Builds the job list and reports 200. Exceptions from SetJobList are not caught here.
        /// </summary>
        public int ExtractPlanPayload()
        {
            int statusCode = 0;
            
            SetJobList();

            statusCode = 200;

            return statusCode;
        }

        /// <summary>
        /// Settles the upgrade package after the plan JSON is built. A package already on disk
        /// counts as done. Otherwise a remote URL is downloaded into the working folder, and on
        /// success the plan is rewritten as local with an empty URL, so the zip carries the package
        /// itself. An exception sets the status to failed.
        /// </summary>
        private async Task CheckDownloadDeb()
        {
            try
            {
                if (smartPlan.softwareUpgrade.enable)
                {
                    if (_is_exist_deb)
                        GlobalSettings._createPlanStatus.deviceOperationStatusList.softwareUpgradeStatus = "succeed";
                    else
                    {
                        if (!smartPlan.softwareUpgrade.isLocal && smartPlan.softwareUpgrade.url != string.Empty)
                        {
                            GlobalSettings._createPlanStatus.deviceOperationStatusList.softwareUpgradeStatus = "running";
                            smartPlan.softwareUpgrade.softwareUpgradeFileName = await SoftwareUpgradeCheck.DownloadDeb(smartPlan.softwareUpgrade.url, folderName);
                            if (smartPlan.softwareUpgrade.softwareUpgradeFileName.Equals(string.Empty))
                            {
                                GlobalSettings._createPlanStatus.deviceOperationStatusList.softwareUpgradeStatus = "failed";
                            }
                            else
                            {
                                smartPlan.softwareUpgrade.isLocal = true;
                                smartPlan.softwareUpgrade.url = string.Empty;
                            }
                        }
                    }

                    // This final check overrides the status set above: manual mode with no file
                    // name is failed, and anything else is succeed. For example, auto true with a
                    // failed download still ends as succeed, because only manual mode needs a
                    // file.
                    if (smartPlan.softwareUpgrade.auto == false && smartPlan.softwareUpgrade.softwareUpgradeFileName.Equals(string.Empty))
                    {
                        GlobalSettings._createPlanStatus.deviceOperationStatusList.softwareUpgradeStatus = "failed";
                    }
                    else
                        GlobalSettings._createPlanStatus.deviceOperationStatusList.softwareUpgradeStatus = "succeed";
                }
            }
            catch (Exception)
            {
                GlobalSettings._createPlanStatus.deviceOperationStatusList.softwareUpgradeStatus = "failed";
                return;
            }
        }

        /// <summary>
        /// Writes smartPlan as indented plan.json into the working folder and zips the folder with
        /// the password beside it. It then copies the zip to the save path and removes the folder
        /// and the temporary zip. Returns 200, or 400 if any step throws, which can leave earlier
        /// files in place.
        /// </summary>
        private int CreatePackage(string name, string password)
        {
            int statusCode = 200;
            try
            {                
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(smartPlan, Newtonsoft.Json.Formatting.Indented);
                string filePath = System.IO.Path.Combine(folderName, "plan.json");
                System.IO.File.WriteAllText(filePath, json);

                FileController fileController = new FileController();

                // The name is planName_planId.zip, the shape SplitPlanIDName splits apart when the
                // zip is loaded. Path.GetFileName keeps only the last path segment of the plan
                // name, so a/b gives b.
                string zipFileName = Path.GetFileName(name) + "_" + planId + ".zip";
                string zipFilePath = Path.Combine((Path.GetDirectoryName(folderName)), zipFileName);
                fileController.CreateZipFile(folderName, zipFilePath, password);

                string targetFilePath = Path.GetFullPath(Path.Combine(GlobalSettings._SavePath, zipFileName));
                // Copied before the deletes below, so the saved zip exists before the working
                // files are removed.
                fileController.CopyFile(zipFilePath, targetFilePath, true);

                fileController.DeleteDirectory(folderName, true);

                fileController.DeleteFile(zipFilePath);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("CreatePackage " + ex.Message.ToString());
                statusCode = 400;
            }

            return statusCode;
        }

        /// <summary>
        /// With end false, it resets all seven step statuses to none. With end true, software
        /// upgrade becomes succeed when automatic or when a file name exists, without checking
        /// enable, and otherwise keeps its earlier value. Linux command, configuration and
        /// registration become succeed when enabled. Password and security become succeed or none
        /// from the security section. Ethernet is left unchanged in that case. Returns the same
        /// object it changed.
        /// </summary>
        private DeviceOperationStatus DeviceOperationStatusForCreatePlan(DeviceOperationStatus deviceOperationStatus, bool end)
        {
            if (end)
            {
                if (smartPlan.softwareUpgrade.auto)
                {
                    deviceOperationStatus.softwareUpgradeStatus = "succeed";
                }
                else
                {//Not Auto
                    if (!smartPlan.softwareUpgrade.softwareUpgradeFileName.Equals(string.Empty))
                    {
                        deviceOperationStatus.softwareUpgradeStatus = "succeed";
                    }
                }

                if (smartPlan.linuxCommand != null)
                    if (smartPlan.linuxCommand.enable)
                    {
                        deviceOperationStatus.linuxCommandStatus = "succeed";
                    }
                
                if (smartPlan.configuration.enable)
                {
                    deviceOperationStatus.configurationStatus = "succeed";
                }
                if (smartPlan.cloudService.enable)
                {
                    deviceOperationStatus.registrationStatus = "succeed";
                }
                if (smartPlan.security.newPassword.Equals(string.Empty))
                {
                    deviceOperationStatus.passwordStatus = "none";
                }
                else
                {
                    deviceOperationStatus.passwordStatus = "succeed";
                }
                if (!smartPlan.security.disableProvisionService)
                {
                    deviceOperationStatus.securityStatus = "none";
                }
                else
                {
                    deviceOperationStatus.securityStatus = "succeed";
                }
            }
            else
            {
                deviceOperationStatus.softwareUpgradeStatus = "none";
                deviceOperationStatus.configurationStatus = "none";
                deviceOperationStatus.registrationStatus = "none";
                deviceOperationStatus.securityStatus = "none";
                deviceOperationStatus.passwordStatus = "none";
                deviceOperationStatus.linuxCommandStatus = "none";
                deviceOperationStatus.ethernetStatus = "none";
            }

            return deviceOperationStatus;
        }

        /// <summary>
        /// Prepares the shared progress state before work starts. Create mode stores a fresh
        /// CreatePlanStatus with every step none and the overall state running. Load mode builds
        /// one status row per target device, resets the CSV export for the plan, publishes the plan
        /// id and a new JobStatus, and writes one CSV row per device.
        /// </summary>
        private void SetDeviceOperationStatusList()
        {
            GlobalSettings._logger.LogEvent("SetDeviceOperationStatusList1.." + GlobalSettings._createPlanStatus.allJobsCompleted);
            if (createPlan)
            {
                CreatePlanStatus createPlanStatus = new CreatePlanStatus();
                createPlanStatus.deviceOperationStatusList = new DeviceOperationStatus();
                DeviceOperationStatusForCreatePlan(createPlanStatus.deviceOperationStatusList, false);
                createPlanStatus.planId = planId;
                createPlanStatus.allJobsCompleted = "running";
                GlobalSettings._createPlanStatus = createPlanStatus;
                createPlanStatus = null;
            }
            else
            {
                List<DeviceOperationStatusList> deviceOperationStatusList = new List<DeviceOperationStatusList>();
                DeviceOperationStatusList deviceOperationStatus = new DeviceOperationStatusList();

                if (AutoDeployment == false)
                {
                    // Manual targets keep the order of deviceIpList. An address not found among
                    // the known devices gets no row.
                    for (int i = 0; i < deviceIpList.Count; i++)
                    {
                        for (int j = 0; j < GlobalSettings._tpeAndPlatformList.data.tpeDevices.Count; j++)
                        {
                            if (GlobalSettings._tpeAndPlatformList.data.tpeDevices[j].ipv6Address.Equals(deviceIpList[i]))
                            {
                                InitDeviceOperationStatus(deviceOperationStatusList, j);
                                break;
                            }
                        }
                    }
                }
                else//set all valid & can deploy devices
                {
                    // Automatic deployment targets every known device and then filters them with
                    // the eligibility check.
                    deviceIpList = new List<string>();
                    for (int i = 0; i < GlobalSettings._tpeAndPlatformList.data.tpeDevices.Count; i++)
                    {
                        deviceIpList.Add(GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].ipv6Address);
                    }

                    ReviewDeviceData reviewDeviceData = new Selmeria.Device.GeneralInformation.CheckEligibleDeviceUCO().CheckDeviceFirmware(planId, deviceIpList , GlobalSettings._tpeAndPlatformList.data.tpeDevices);

                    GlobalSettings._logger.LogEvent("IneligibleDevices " + reviewDeviceData.data.ineligibleDevices.Count.ToString());

                    /// real remove(change status at JobUCO)
                    for (int i = 0; i < reviewDeviceData.data.ineligibleDevices.Count; i++)
                    {
                        for (int j = 0; j < GlobalSettings._tpeAndPlatformList.data.tpeDevices.Count; j++)
                        {
                            DeviceInfo deviceInfo = GlobalSettings._tpeAndPlatformList.data.tpeDevices[j];
                            if (reviewDeviceData.data.ineligibleDevices[i].ipv6Address.Equals(deviceInfo.ipv6Address))
                            {
                                // Ineligible devices are removed from the global device list
                                // itself, so they disappear for every later reader, not only for
                                // this plan.
                                GlobalSettings._tpeAndPlatformList.data.tpeDevices.Remove(deviceInfo);
                            }
                        }
                    }

                    // Rows are built by index into the filtered global list, and
                    // InitDeviceOperationStatus reads the device at that same index.
                    for (int i = 0; i < GlobalSettings._tpeAndPlatformList.data.tpeDevices.Count; i++)
                    {
                        InitDeviceOperationStatus(deviceOperationStatusList, i);
                    }
                }

                GlobalSettings._exportCSV = new ExportCSV(planId);               
                // Called once with null before any per-device row is written.
                GlobalSettings._exportCSV.WriteToCSV(null);   

                GlobalSettings._planId = planId;

                JobStatus _jobStatus = new JobStatus();
                _jobStatus.provisioningMode = "targeted";
                _jobStatus.isScanning = false;
                _jobStatus.planId = planId;
                _jobStatus.planName = planName;
                _jobStatus.allJobsCompleted = "running";
                _jobStatus.deviceOperationStatusList = deviceOperationStatusList;
                GlobalSettings._jobStatus = _jobStatus;
                
                for (int i = 0; i < deviceOperationStatusList.Count; i++)
                {
                    GlobalSettings._exportCSV.WriteToCSV(deviceOperationStatusList[i]);
                }

                deviceOperationStatusList = null;
                _jobStatus = null;
            }
        }

        /// <summary>
        /// Appends a status row for the device at index i of the global device list. It copies the
        /// device's identity fields, sets every step to none and the overall status to running, and
        /// adds an empty message and the current UTC time in round-trip format.
        /// </summary>
        private static void InitDeviceOperationStatus(List<DeviceOperationStatusList> deviceOperationStatusList, int i)
        {
            DeviceOperationStatusList tempObject = new DeviceOperationStatusList();


            tempObject.ipAddress = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].ipv6Address;
            tempObject.macAddress = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].macAddress;
            tempObject.modelName = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].modelName;
            tempObject.serialNumber = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].serialNumber;
            tempObject.softwareVersion = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].softwareVersion;
            tempObject.firmwareVersion = GlobalSettings._tpeAndPlatformList.data.tpeDevices[i].firmwareVersion;

            tempObject.softwareUpgradeStatus = "none";
            tempObject.configurationStatus = "none";
            tempObject.registrationStatus = "none";
            tempObject.securityStatus = "none";
            tempObject.passwordStatus = "none";
            tempObject.linuxCommandStatus = "none";
            tempObject.ethernetStatus = "none";
            tempObject.overallStatus = "running";

            Message message = new Message();

            tempObject.message = message;

            tempObject.latestUpdatedTime = DateTime.UtcNow.ToString("o");
            deviceOperationStatusList.Add(tempObject);
            tempObject = null;
        }

        /// <summary>
        /// Turns smartPlan into job objects, each holding its section serialized as JSON. In load
        /// mode it first marks each enabled step pending on every device row, so
        /// SetDeviceOperationStatusList must have run. Files come from the request in create mode
        /// and from the extracted folder in load mode. Ends by giving the jobs their device
        /// addresses.
        /// </summary>
        private void SetJobList()
        {
            if (createPlan == false)
            {
                var index = 0;
                for (int i = 0; i < GlobalSettings._jobStatus.deviceOperationStatusList.Count; i++)
                {
                    if (smartPlan.softwareUpgrade.enable)
                        GlobalSettings._jobStatus.deviceOperationStatusList[i].softwareUpgradeStatus = "pending";
                    if (smartPlan.configuration.enable)
                        GlobalSettings._jobStatus.deviceOperationStatusList[i].configurationStatus = "pending";
                    if (smartPlan.linuxCommand != null)
                        if (smartPlan.linuxCommand.enable)
                            GlobalSettings._jobStatus.deviceOperationStatusList[i].linuxCommandStatus = "pending";
                    if (smartPlan.cloudService.enable)
                        GlobalSettings._jobStatus.deviceOperationStatusList[i].registrationStatus = "pending";
                    if (!smartPlan.security.newPassword.Equals(string.Empty))
                        GlobalSettings._jobStatus.deviceOperationStatusList[i].passwordStatus = "pending";
                    if (smartPlan.security.disableProvisionService)
                        GlobalSettings._jobStatus.deviceOperationStatusList[i].securityStatus = "pending";
                }
            }

            parametersOfJobsList = new List<AbstractJobs>();

            if (smartPlan.softwareUpgrade.enable)
            {
                SoftwareUpgradeOfJobs softwareUpgradeOfJobs = new SoftwareUpgradeOfJobs();
                softwareUpgradeOfJobs.softwareUpgrade = Newtonsoft.Json.JsonConvert.SerializeObject(smartPlan.softwareUpgrade);

                if (createPlan)
                {
                    softwareUpgradeOfJobs.softwareUpgradeFile = smartPlanReceived.softwareUpgradeFile;
                }
                else
                {

                    // An automatic upgrade in load mode carries no package file.
                    if (smartPlan.softwareUpgrade.auto == false)
                        softwareUpgradeOfJobs.softwareUpgradeFile = GetLoadPlanFile(smartPlan.softwareUpgrade.softwareUpgradeFileName);
                }

                parametersOfJobsList.Add(softwareUpgradeOfJobs);
                softwareUpgradeOfJobs = null;
            }

            if (smartPlan.configuration.enable)
            {
                ImportConfigOfJobs importConfigOfJobs = new ImportConfigOfJobs();
                importConfigOfJobs.configuration = Newtonsoft.Json.JsonConvert.SerializeObject(smartPlan.configuration);

                if (createPlan)
                {
                    importConfigOfJobs.configurationFile = smartPlanReceived.configurationFile;
                }
                else
                {
                    importConfigOfJobs.configurationFile = GetLoadPlanFile(smartPlan.configuration.configurationFileName);
                }

                parametersOfJobsList.Add(importConfigOfJobs);
                importConfigOfJobs = null;
            }

            if (smartPlan.cloudService.enable)
            {
                DeviceRegistrationOfJobs deviceRegistrationOfJobs = new DeviceRegistrationOfJobs();
                deviceRegistrationOfJobs.cloudService = Newtonsoft.Json.JsonConvert.SerializeObject(smartPlan.cloudService);
                parametersOfJobsList.Add(deviceRegistrationOfJobs);
                deviceRegistrationOfJobs = null;
            }

            if (smartPlan.linuxCommand != null)
            {
                if (smartPlan.linuxCommand.enable)
                {
                    LinuxCommandOfJobs linuxCommandOfJobs = new LinuxCommandOfJobs();
                    linuxCommandOfJobs.linuxCommand = Newtonsoft.Json.JsonConvert.SerializeObject(smartPlan.linuxCommand);

                    if (createPlan)
                    {
                        linuxCommandOfJobs.linuxCommandFile = smartPlanReceived.linuxCommandFile;
                    }
                    else
                    {
                        linuxCommandOfJobs.linuxCommandFile = GetLoadPlanFile(smartPlan.linuxCommand.linuxCommandFileName);
                    }

                    parametersOfJobsList.Add(linuxCommandOfJobs);
                    linuxCommandOfJobs = null;
                }
            }

            if (smartPlan.security.disableProvisionService)
            {
                SecurityOfJobs securityOfJobs = new SecurityOfJobs();
                securityOfJobs.security = Newtonsoft.Json.JsonConvert.SerializeObject(smartPlan.security);
                parametersOfJobsList.Add(securityOfJobs);
                securityOfJobs = null;
            }

            // The password job gets the whole security section, the same text the security job
            // gets.
            if (!smartPlan.security.newPassword.Equals(string.Empty))
            {
                ChangePasswordOfJobs changePasswordOfJobs = new ChangePasswordOfJobs();
                changePasswordOfJobs.security = Newtonsoft.Json.JsonConvert.SerializeObject(smartPlan.security);
                parametersOfJobsList.Add(changePasswordOfJobs);
                changePasswordOfJobs = null;
            }

            SetJobIpList();
        }

        /// <summary>
        /// type is a file name used as the search pattern in loadPlanfolderPath. The first match is
        /// wrapped in a FormFile with its length and bare file name. No match or any I/O error
        /// prints the exception and returns null.
        /// </summary>
        private Microsoft.AspNetCore.Http.IFormFile GetLoadPlanFile(string type)
        {
            Microsoft.AspNetCore.Http.IFormFile file = null;
            try
            {
                FileController fileController = new FileController();

                var fileName = fileController.GetFilesPath(loadPlanfolderPath, type)[0].ToString();
                //获得文件名
                using (var stream = new FileStream(fileName, FileMode.Open))
                {                    
                    file = new Microsoft.AspNetCore.Http.FormFile(stream, 0, stream.Length, null, Path.GetFileName(stream.Name))
                    {
                        Headers = new Microsoft.AspNetCore.Http.HeaderDictionary(),
                        ContentType = "multipart/form-data"
                    };
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                file = null;
                Console.WriteLine("Get LoadPlan File Exception : {0}", ex);
            }

            return file;
        }

        /// <summary>
        /// In load mode, gives every job the same list instance, holding each status row's address
        /// in row order. Create mode leaves the jobs without addresses. Errors are only written to
        /// debug output.
        /// </summary>
        private void SetJobIpList()
        {
            var message = new Message();
            message.data = new ErrorData();
            try
            {
                if (createPlan == false)
                {
                    List<string> deviceIpList = new List<string>();
                    for (int i = 0; i < GlobalSettings._jobStatus.deviceOperationStatusList.Count; i++)
                        deviceIpList.Add(GlobalSettings._jobStatus.deviceOperationStatusList[i].ipAddress);
                    for (int i = 0; i < parametersOfJobsList.Count; i++)
                    {
                        parametersOfJobsList[i].deviceIpList = deviceIpList;
                    }

                    deviceIpList = null;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Plan: Set Job Ip List failed");
                message.data.key = "PLAN_SET_JOB_LIST_ERROR";
                message.data.value = "Plan: Set Job Ip List failed";
                message.data.exception = ex.ToString();
            }
        }

        /// <summary>
        /// Reports the plan that is still running, if any. While _planId is set and the job status
        /// is not succeed, the id is returned. Once the status is succeed, the call clears _planId
        /// and returns an empty list, so reading the list also retires a finished plan.
        /// </summary>
        public static PlanList GetPlanList()
        {
            List<string> planIdList = new List<string>();
            if (GlobalSettings._planId != null && GlobalSettings._jobStatus.allJobsCompleted != "succeed")
            {
                planIdList.Add(GlobalSettings._planId);
            }
            else if (GlobalSettings._planId != null && GlobalSettings._jobStatus.allJobsCompleted == "succeed") {
                GlobalSettings._planId = null;
            }

            PlanList planList = new PlanList();
            planList.count = planIdList.Count;
            planList.data = planIdList;
            planIdList = null;
            return planList;
        }

        /// <summary>
        /// Returns the global create status, with statusCode 200, only when its planId equals the
        /// requested one. Otherwise it returns an empty result and 400. A null planId throws on
        /// Equals and also yields 400.
        /// </summary>
        public static CreatePlanStatusData GetCreatePlanStatus(string planId, ref int statusCode)
        {

            CreatePlanStatusData createPlanStatus = new CreatePlanStatusData();
            statusCode = 400;
            try
            {
                if (planId.Equals(GlobalSettings._createPlanStatus.planId))
                {
                    CreatePlanStatus data = GlobalSettings._createPlanStatus;
                    createPlanStatus.data = data;
                    statusCode = 200;
                }
            }
            catch (Exception)
            {
                Debug.WriteLine("Get Create Plan Status Exception ");
                statusCode = 400;
            }

            return createPlanStatus;
        }

        /// <summary>
        /// Finds the first .zip in the save path whose full path contains the plan id, matching the
        /// planName_planId.zip names CreatePackage writes. Returns that path, an empty string when
        /// nothing matches, or null on an exception.
        /// </summary>
        public static string DownloadPlanFile(string planId)
        {
            var message = new Message();
            message.data = new ErrorData();

            try
            {
                string PlanLocation = GlobalSettings._SavePath;
                string filePath = string.Empty;
                FileController fileController = new FileController();
                ArrayList filesPath = fileController.GetFilesPath(PlanLocation, "*.zip");
                for (int i = 0; i < filesPath.Count; i++)
                {
                    if (filesPath[i].ToString().IndexOf(planId) != -1)
                    {
                        filePath = filesPath[i].ToString();
                        break;
                    }
                }
                filesPath = null;
                return filePath;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Download Plan Exception ");

                message.data.key = "DOWNLOAD_PLAN_UNKNOWN_ERROR";
                message.data.value = "Download Plan: Unknown Error";
                message.data.exception = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Finds and downloads a software package of one version for a model. It picks the
        /// repository environment, then asks the repository for up to 100 packages of the category
        /// and model, using a client certificate. It looks for an exact version match and saves
        /// that file into folder. Returns the saved file name, or an empty string when no list or
        /// no matching version is found.
        /// </summary>
        public static string DownloadDeb(string modelName, string DebVersion, string folder, string category)
        {
            string fileName = string.Empty;
            string Versions = string.Empty;

            try
            {
                var url = string.Empty;
                var urlType = string.Empty;
                int flag = 0;
                dynamic reg32Result = null;
                // On Windows the registry value is read up to three times, with prod as the
                // fallback when it is absent. Elsewhere the DLM value from the configuration is
                // used. If that value stays null, Equals below throws, the empty catch keeps
                // Versions empty, and the method returns an empty name.
                do
                {
                    if (GlobalSettings._isWindows)
                    {
                        reg32Result = RegistryHelpers.GetRegistryValue(@"SOFTWARE\SELMERIA\AIG QuickON", "DLM");
                        if (reg32Result != null)
                        {
                            urlType = reg32Result.ToString();
                            break;
                        }
                        urlType = "prod";
                    }
                    else
                    {
                        var eligibleDevice = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                        reg32Result = eligibleDevice.data.DLM;
                        urlType = eligibleDevice.data.DLM;
                    }
                    flag++;
                } while (reg32Result == null && flag < 3);

                // dev and develop share one repository, and any unknown value uses the prod
                // repository.
                if (urlType.Equals("prod"))
                    url = "https://repo.prod.example";
                else if (urlType.Equals("stage"))
                    url = "https://repo.stage.example";
                else if (urlType.Equals("dev"))
                    url = "https://repo.dev.example";
                else if (urlType.Equals("develop"))
                    url = "https://repo.dev.example";
                else
                    url = "https://repo.prod.example";

                // The client certificate file sits in the curl folder under the application base
                // directory and is sent with the request. The connection uses the shared handler
                // from GlobalSettings.
                var cert = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "curl", "thingspro-proxy.pfx"));

                var clientCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert, "<CLIENT_CERT_PASSWORD>");

                var options = new RestClientOptions(url)
                {
                    ConfigureMessageHandler = handler => GlobalSettings._clientHandler,
                    ClientCertificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection { clientCert }
                };

                var client = new RestClient(options);

                var request = new RestRequest($"/api/v1/packages?category={category}&model={modelName}&offset=0&limit=100", Method.Get);
                request.RequestFormat = DataFormat.Json;
                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", ParameterType.RequestBody);

                var response = client.Execute(request);
                var statusCode = (int)response.StatusCode;
                // Only the body of a 200 response is kept. Any other status leaves Versions empty.
                Versions = statusCode == 200 ? response.Content : string.Empty;
            }
            catch (Exception)
            {                
            }

            string debUrl = string.Empty;
            bool checkGetUrl = false;
            bool checkDownLoadDeb = false;

            try
            {
                if (!Versions.Equals(string.Empty) && Versions != null)
                {
                    Selmeria.Utility.Repo.RepoInfo latest = Newtonsoft.Json.JsonConvert.DeserializeObject<Selmeria.Utility.Repo.RepoInfo>(Versions);

                    if (latest.data.Count == 0)
                    {
                        Console.WriteLine("There is no applicable ThingsPro Edge versions for the device.");
                    }

                    // Walks by the reported count and takes the first entry whose version equals
                    // DebVersion exactly.
                    for (int i = 0; i < latest.count; i++)
                    {
                        if (latest.data[i].version == DebVersion)
                        {
                            debUrl = latest.data[i].downloadUrl;
                            checkGetUrl = true;
                            break;
                        }
                    }

                    if (checkGetUrl)
                    {
                        using (WebClient myWebClient = new WebClient())
                        {
                            // The file name is the URL's last segment, so a/b/tool_1.0.deb gives
                            // tool_1.0.deb. The save path must stay inside folder.
                            string[] tmp = debUrl.Split('/');
                            string debFileName = tmp[tmp.Length - 1];
                            string saveAs = Path.GetFullPath(Path.Combine(folder, debFileName));
                            if (!IsPathInsideFolder(folder, saveAs))
                                throw new InvalidOperationException("File name resolves outside the target folder.");
                            fileName = debFileName;
                            myWebClient.DownloadFile(debUrl, saveAs);
                            checkDownLoadDeb = true;
                        }

                        if (!checkDownLoadDeb)
                        {
                            Console.WriteLine("Download deb fail");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Get deb url fail");
                        GlobalSettings._logger.LogEvent("Get deb url fail");
                    }
                }
                else
                {
                    Console.WriteLine("The software repo page was not found.");
                    GlobalSettings._logger.LogEvent("The software repo page was not found.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("The software repo page was not found.");
                GlobalSettings._logger.LogEvent("The software repo exception" + ex);
            }

            return fileName;
        }

        /// <summary>
        /// Returns the loaded plans that are both in the JSON list and present as zips. It first
        /// may evict the least recently used plan: on Windows when GetFolderSize of the load folder
        /// is at least 1.0, elsewhere when the list holds more than 10 entries. A failure while
        /// reading the list or evicting is rethrown. Errors in the second part are logged, and the
        /// partial response is returned.
        /// </summary>
        public static LoadPlanList GetLoadPlanList()
        {
            var message = new Message();
            message.data = new ErrorData();
            LoadPlanList loadPlanList = new LoadPlanList();
            string jsonString = string.Empty;
            string loadPlanListPath = GlobalSettings.LoadPlanListFilePath;
            string loadPlanLocation = GlobalSettings._LoadTaskFolder;

            FileController fileController = new FileController();
            try
            {
                jsonString = System.IO.File.ReadAllText(loadPlanListPath);
                if (jsonString.Equals(string.Empty))
                    loadPlanList.data = new List<loadPlanFileData>();
                else
                    loadPlanList = Newtonsoft.Json.JsonConvert.DeserializeObject<LoadPlanList>(jsonString);

                loadPlanFileData willDel = new loadPlanFileData();
                int willDelIndex = 0;
                if (loadPlanList.data.Count > 0)
                {
                    willDel = loadPlanList.data[0];

                    // Keeps the entry with the earliest latestUsedTime, since a positive Compare
                    // means the kept entry is later. Times 10:00, 09:00 and 11:00 select index 1.
                    for (int i = 1; i < loadPlanList.data.Count; i++)
                    {
                        int diff = DateTime.Compare(Convert.ToDateTime(willDel.latestUsedTime), Convert.ToDateTime(loadPlanList.data[i].latestUsedTime));
                        if (diff > 0)
                        {
                            willDelIndex = i;
                            willDel = loadPlanList.data[i];
                        }
                    }
                }

                // At most one entry is evicted per call. Its zip and extracted folder are deleted,
                // and the list is saved without it.
                if ((GlobalSettings._isWindows && SoftwareUpgradeCheck.GetFolderSize(GlobalSettings._LoadTaskFolder) >= 1.0) ||
                    (!GlobalSettings._isWindows && loadPlanList.count > 10) ) 
                {
                    fileController.DeleteFile(Path.GetFullPath(Path.Combine(loadPlanLocation, loadPlanList.data[willDelIndex].planFileName + ".zip")));
                    fileController.DeleteDirectory(Path.GetFullPath(Path.Combine(loadPlanLocation, loadPlanList.data[willDelIndex].planFileName)), true);

                    loadPlanList.data.RemoveAt(willDelIndex);
                    loadPlanList.count = loadPlanList.data.Count;
                    System.IO.File.WriteAllText(loadPlanListPath, Newtonsoft.Json.JsonConvert.SerializeObject(loadPlanList));

                    //release all zip file
                    var Directorys = fileController.GetDirectories(loadPlanLocation);
                    // Every subfolder of the load folder is deleted, so only the zips remain, and
                    // a plan is extracted again when it is next verified.
                    for (int i = 0; i < Directorys.Count; i++)
                        fileController.DeleteDirectory(Path.GetFullPath(Path.Combine(loadPlanLocation, Directorys[i].ToString())), true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }


            LoadPlanList response = new LoadPlanList();
            response.data = new List<loadPlanFileData>();
            try
            {
                // Zips without a list entry are deleted along with their folders, so the JSON list
                // decides which plans remain.
                string[] fileArray = Directory.GetFiles(loadPlanLocation, "*.zip").Select(Path.GetFileNameWithoutExtension).ToArray();

                for (var i = 0; i < fileArray.Length; i++)
                {
                    loadPlanFileData loadPlanFileData = new loadPlanFileData();
                    loadPlanFileData.planFileName = fileArray[i];
                    bool isExist = false;

                    for (int j = 0; j < loadPlanList.data.Count; j++)
                    {
                        if (loadPlanList.data[j].planFileName.Equals(loadPlanFileData.planFileName))
                        {
                            loadPlanFileData.latestUsedTime = loadPlanList.data[j].latestUsedTime;
                            isExist = true;
                            break;
                        }
                    }

                    if (isExist)
                        response.data.Add(loadPlanFileData);
                    else
                    {
                        fileController.DeleteFile(Path.GetFullPath(Path.Combine(loadPlanLocation, fileArray[i] + ".zip")));
                        fileController.DeleteDirectory(Path.GetFullPath(Path.Combine(loadPlanLocation, fileArray[i])), true);
                    }
                }

                response.count = response.data.Count;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Get Load Plan List Exception ");
                GlobalSettings._logger.LogEvent("Get Load Plan List Exception  : {0}", ex);

                message.data.key = "GET_LOAD_PLAN_LIST_UNKNOWN_ERROR";
                message.data.value = "Get Load Plan List: Unknown Error";
                message.data.exception = ex.ToString();
            }

            return response;

        }

        /// <summary>
        /// Deletes each loaded plan whose zip path contains one of the given ids, along with its
        /// extracted folder, and saves the list. Each matched id is removed from the caller's list,
        /// so what remains was not found. Returns 200 when that list is empty, 404 otherwise, and
        /// 400 on an exception. For example, ids a and b with only a zip containing a leaves b and
        /// returns 404.
        /// </summary>
        public static int DeletePlan(List<string> planIdList)
        {
            int result = 0;

            LoadPlanList loadPlanList = new LoadPlanList();
            string jsonString = string.Empty;
            string loadPlanListPath = GlobalSettings.LoadPlanListFilePath;
            try
            {
                jsonString = System.IO.File.ReadAllText(loadPlanListPath);
                if (jsonString.Equals(string.Empty))
                    loadPlanList.data = new List<loadPlanFileData>();
                else
                    loadPlanList = Newtonsoft.Json.JsonConvert.DeserializeObject<LoadPlanList>(jsonString);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
            try
            {
                FileController fileController = new FileController();
                string loadPlanLocation = GlobalSettings._LoadTaskFolder;
                string[] planFiles = Directory.GetFiles(loadPlanLocation, "*.zip").Select(Path.GetFullPath).ToArray();
                for (int i = 0; i < planFiles.Length; i++)
                {
                    string fileName = string.Empty;
                    for (int j = 0; j < planIdList.Count; j++)
                    {
                        if (planFiles[i].Contains(planIdList[j]))
                        {
                            fileController.DeleteFile(planFiles[i]);
                            // The folder to delete is named after the zip without its extension
                            // and sits beside it, which is where ExtractSWPackage extracts to.
                            var directory = Path.Combine(loadPlanLocation, Path.GetFileNameWithoutExtension(planFiles[i]));
                            fileController.DeleteDirectory(directory, true);
                            fileName = planIdList[j];
                            planIdList.RemoveAt(j);
                            break;
                        }
                    }

                    for (int j = 0; j < loadPlanList.data.Count; j++)
                    {
                        if (fileName.Contains(loadPlanList.data[j].planFileName))
                        {
                            loadPlanList.data.RemoveAt(j);
                            break;
                        }
                    }

                    // Stops scanning once every requested id has been matched.
                    if (planIdList.Count == 0)
                        break;
                }
                loadPlanList.count = loadPlanList.data.Count;
                System.IO.File.WriteAllText(loadPlanListPath, Newtonsoft.Json.JsonConvert.SerializeObject(loadPlanList));

                result = 200;
                if (planIdList.Count != 0)
                    result = 404;
            }
            catch (Exception)
            {
                GlobalSettings._logger.LogEvent("Delete Loaded Plan Exception ");
                result = 400;
            }
            
            return result;
        }

        /// <summary>
        /// Gets the plan zip into the load folder and extracts it with the plan password. A stored
        /// plan is found by a name ending in the id plus .zip. An upload is first saved there, but
        /// only if its name resolves inside that folder. The extracted folder is taken to be the
        /// zip path without its extension. Returns ExtractZipFile's status, or 0 when no zip was
        /// found or the upload name was rejected.
        /// </summary>
        private async Task<int> ExtractSWPackage()
        {
            FileController fileController = new FileController();
            var message = new Message();
            message.data = new ErrorData();
            int statusCode = 0;
            string zipFilePath = string.Empty;
            string[] swZipFilePath;

            if (local)
            {
                // Path.GetFileName strips any folder parts from the id before it goes into the
                // search pattern.
                swZipFilePath = Directory.GetFiles(GlobalSettings._LoadTaskFolder, "*" + Path.GetFileName(selectLoadPlan.planId) + ".zip").Select(Path.GetFullPath).ToArray();
                if (swZipFilePath.Length != 0)
                {
                    // If several zips match, the first one in the directory listing is used.
                    zipFilePath = swZipFilePath[0];
                    message = fileController.ExtractZipFile(zipFilePath, selectLoadPlan.password, ref statusCode);
                }
                swZipFilePath = null;
            }
            else
            {
                string uploadPath = Path.GetFullPath(Path.Combine(GlobalSettings._LoadTaskFolder, verifyPlan.file.FileName));
                if (IsPathInsideFolder(GlobalSettings._LoadTaskFolder, uploadPath))
                {
                    await fileController.DownloadFile(verifyPlan.file, GlobalSettings._LoadTaskFolder);
                    zipFilePath = uploadPath;
                    if (verifyPlan.file != null)
                    {
                        message = fileController.ExtractZipFile(zipFilePath, verifyPlan.password, ref statusCode);
                    }
                }
            }

            // With no zip, zipFilePath is empty, and this yields an empty folder path.
            loadPlanfolderPath = Path.Combine(Path.GetDirectoryName(zipFilePath) ?? string.Empty, Path.GetFileNameWithoutExtension(zipFilePath));

            if (statusCode != 200)
            {
                Debug.WriteLine("Verify Plan file is null");
                message.key = "VERIFY_PLAN_FILE_IS_NULL";
                message.value = "Verify Plan file is null";
            }
            return statusCode;
        }

        /// <summary>
        /// Tells whether path resolves to a location under baseFolder. Both are made absolute, and
        /// a separator is added to the base so /data/p does not accept /data/p2/x. The comparison
        /// ignores case only on Windows. For base /tmp/p, the path /tmp/p/../x.deb resolves to
        /// /tmp/x.deb and fails. An empty base means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!Path.EndsInDirectorySeparator(basePath))
                basePath += Path.DirectorySeparatorChar;
            var comparison = GlobalSettings._isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Path.GetFullPath(path).StartsWith(basePath, comparison);
        }
    }
}
