/*
 * Serves the same plan endpoints under api/v1/utility/plan, keeping shared state in GlobalSettings
 * and the plan that passed verification in SetJobUCO._PlanUCO. The apply/review endpoint also adds
 * devices named only by address to the global scanned-device list. It logs into each one with the
 * request's device account and reads its general information and interfaces, so devices that were
 * never scanned can be checked and provisioned. Verify and select stop any running scan and wait
 * for it before they replace the kept plan.
 */
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.AIGQuickON;
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;
using System.IO;
using Selmeria.Device.Scanning;
using Microsoft.AspNetCore.Hosting.Server;
namespace ConfigurationAPITest.Controllers
{
    [ApiController]
    [Route("api/v1/utility/plan")]

    public class PlanController : ControllerBase
    {
        /// <summary>
        /// With the multipart limit set to Int64.MaxValue and the request size limit disabled, the
        /// size of an uploaded plan is not capped by this action.
        /// </summary>
        [HttpPost]
        [Consumes("multipart/form-data")]
        [DisableRequestSizeLimit]
        [RequestFormLimits(MultipartBodyLengthLimit = Int64.MaxValue)]
        [ProducesResponseType(typeof(CreatePlanId), 200)]

        public async Task<ObjectResult> Post([FromForm] SmartPlanReceived smartPlanReceived)
        {

            // Makes sure the task, package pool and save folders and the performance history file
            // exist before the plan is built.
            FileController fileController = new FileController();
            fileController.CreateDirectory(GlobalSettings._LoadTaskFolder);
            fileController.CreateDirectory(GlobalSettings._DebPoolPath);
            fileController.CreateFile(GlobalSettings._DebCalculationFilePath);
            fileController.CreateDirectory(GlobalSettings._SavePath);
            Message message = new Message();
            message.data = new ErrorData();
            // Jobs are marked canceling before creation, whatever the outcome.
            GlobalSettings._jobStatus.allJobsCompleted = "canceling";
            PlanUCO createPlanUCO = new PlanUCO(smartPlanReceived);

            CreatePlanId createPlanId = new CreatePlanId();
            CreatePlanIdData createPlanIdData = new CreatePlanIdData();
            createPlanIdData.planId = createPlanUCO.planId;
            createPlanId.data = createPlanIdData;


            // The id returned on success is the one PlanUCO assigned in its constructor; any
            // status other than 200 becomes a 400 with CREATE_PLAN_UNKNOWN_ERROR.
            int statusCode = await createPlanUCO.CreatePlan();
            if (statusCode == 200)
            {
                return StatusCode(200, createPlanId);
            }

            GlobalSettings._logger.LogEvent("Create plan Exception");
            message.key = "CREATE_PLAN_UNKNOWN_ERROR";
            message.value = "Create plan Exception";

            return StatusCode(400, message);
        }

        [HttpPut]
        [Consumes("multipart/form-data")]
        [DisableRequestSizeLimit]
        [RequestFormLimits(MultipartBodyLengthLimit = Int64.MaxValue)]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public async Task<ObjectResult> Put([FromForm] VerifyPlan verifyPlan)
        {

            FileController fileController = new FileController();
            fileController.CreateDirectory(GlobalSettings._LoadTaskFolder);
            fileController.CreateDirectory(GlobalSettings._SavePath);
            fileController.CreateDirectory(GlobalSettings._DebPoolPath);
            fileController.CreateFile(GlobalSettings._DebCalculationFilePath);

            Message message = new Message();
            message.data = new ErrorData();
            int statusCode = 0;
            PlanContent planContent = new PlanContent();

            try
            {

                // Asks the scan to stop and then waits: while the scanner still reports
                // _isScanning, the thread sleeps 5 seconds at a time, so a scan that never stops
                // holds this request indefinitely.
                GlobalSettings._jobStatus.allJobsCompleted = "canceling";

                GlobalSettings._jobStatus.isScanning = false;
                GlobalSettings._planScanStop = true;
                while (GlobalSettings._isScanning)
                {
                    Thread.Sleep(5000);
                }

                // The previous plan is dropped before verification starts; if verification fails
                // or throws, the apply endpoint finds no plan.
                GlobalSettings._PlanContent = planContent;
                SetJobUCO._PlanUCO = null;
                PlanUCO planUCO = new PlanUCO(verifyPlan);
                planContent = await planUCO.VerifyPlanFile();
                // Only a plan that produced content is kept for apply/review.
                if (planContent != null)
                {
                    SetJobUCO._PlanUCO = planUCO;
                    statusCode = 200;
                }
                else
                {
                    statusCode = 400;
                }
                verifyPlan = null;


            }
            catch (Exception ex)
            {
                GlobalSettings._logger.LogEvent("Verify Plan Exception ");
                message.data.key = "VERIFY_PLAN_UNKNOWN_ERROR";
                message.data.value = "Verify Plan Exception";
                message.data.exception = ex.ToString();
                statusCode = 400;

            }

            // The body is the plan content on 200; otherwise it is the Message, whose data is
            // empty when verification returned null without an exception.
            return StatusCode(statusCode, statusCode == 200 ? (object)planContent : message);
        }


        [HttpPut("{planId?}")]
        [ProducesResponseType(typeof(string), 200)]
        public ObjectResult Put(string planId, ApplyPlanData applyPlanData, bool apply)
        {
            Message message = new Message();
            message.data = new ErrorData();
            int statusCode = 0;
            // Both apply and review need a plan kept by verify or select.
            if (SetJobUCO._PlanUCO != null)
            {
                PlanUCO planUCO = new PlanUCO();
                planUCO = SetJobUCO._PlanUCO;
                // Runs before the apply/review branch, so a review request also logs into the
                // listed addresses and grows the global device list.
                AddProvisioningDevices(applyPlanData);

                if (apply)
                {
                    GlobalSettings._SoftwareUpgradeByUrlList.Clear();

                    GlobalSettings._jobStatus = new JobStatus();
                    GlobalSettings._jobStatus.allJobsCompleted = "running";

                    // LoadPlan's result is used as both the HTTP status and the body.
                    statusCode = planUCO.LoadPlan(applyPlanData.provisioningDevices);
                    return StatusCode(statusCode, statusCode);
                }
                else
                {

                    // Review requires the route planId to equal the id of the plan content held
                    // for the overview.
                    if (GlobalSettings._PlanContent.data.planId.Equals(planId))
                    {
                        // Compares the requested devices' firmware with the global device list,
                        // which now includes the devices just added.
                        ReviewDeviceData reviewDeviceData = new Selmeria.Device.GeneralInformation.CheckEligibleDeviceUCO().CheckDeviceFirmware(planId, applyPlanData.provisioningDevices, GlobalSettings._tpeAndPlatformList.data.tpeDevices);

                        return StatusCode(200, reviewDeviceData);
                    }
                    else
                    {
                        message.key = "VERIFY_PLAN_FILE_IS_NULL";
                        message.value = "Verify Plan file is null";
                        return StatusCode(400, message);
                    }

                }
            }
            else
            {
                message.key = "VERIFY_PLAN_FILE_IS_NULL";
                message.value = "Verify Plan file is null";
                return StatusCode(400, message);
            }

        }


        /// <summary>
        /// The devices that the request names, read with its device account (general information, firmware and
        /// the first ethernet's MAC), as the gateway scan would have listed them; an address that does not answer or refuses the login stays out.
        /// </summary>
        private static void AddProvisioningDevices(ApplyPlanData applyPlanData)
        {
            // Replaces the global scan parameters with the request's accounts; the device
            // account's user name fills both userName and name.
            GlobalSettings._parameterForPlatformAndDeviceScanning = new ParameterForPlatformAndDeviceScanning()
            {
                tpeDeviceAccount = new PlatformAccount() { userName = applyPlanData.tpeDeviceAccount.userName, name = applyPlanData.tpeDeviceAccount.userName, password = applyPlanData.tpeDeviceAccount.password, timeout = applyPlanData.tpeDeviceAccount.timeout },
                platformAccount = applyPlanData.platformAccount
            };
            // Works through each requested address in turn; an address whose login, or whose
            // general-information read, does not return 200 is skipped without error.
            foreach (string ipAddress in applyPlanData.provisioningDevices)
            {
                // Addresses already present as a device's ipv6Address are skipped; entries added
                // below store the address in both fields, so a repeat request does not add them
                // twice.
                if (GlobalSettings._tpeAndPlatformList.data.tpeDevices.Any(device => device.ipv6Address.Equals(ipAddress)))
                    continue;
                DeviceLogin deviceLogin = new DeviceLogin() { acceptEULA = true, name = applyPlanData.tpeDeviceAccount.userName, password = applyPlanData.tpeDeviceAccount.password };
                string deviceToken = string.Empty;
                bool flagPwdChange = false;
                // GetLogin fills the token and the password-change flag through ref; the flag is
                // stored on the new entry as pwdMustChange.
                int statusCode = LoginDevice.GetLogin(deviceLogin, ipAddress, "/api/v1/auth", ref deviceToken, ref flagPwdChange);
                if (statusCode != 200)
                    continue;
                deviceLogin.token = deviceToken;
                GeneralConfigurationData generalConfigurationData = null;
                // The login status is reused and overwritten here, and a non-200 value skips the
                // address before any entry is made.
                Selmeria.Utility.Device.GetCurrentFirmwareVersion(ipAddress, ref statusCode, ref generalConfigurationData, deviceLogin, true);
                if (statusCode != 200)
                    continue;
                // This status is not checked. The MAC comes from the first ethernet through
                // null-conditional access and is null when there is no data or no interface.
                var ethernets = Selmeria.Device.MemPlatformInfo.Device.GetEthernetsInfo(ipAddress, ref statusCode, deviceLogin);
                // The regex class [A-Z,a-z] removes ASCII letters and also commas, so a firmware
                // version of "1.4.0b" is stored as "1.4.0". The login token is stored in the scan
                // parameters so later device calls can use it.
                GlobalSettings._tpeAndPlatformList.data.tpeDevices.Add(new DeviceInfo()
                {
                    ipAddress = ipAddress,
                    ipv6Address = ipAddress,
                    macAddress = ethernets.data?.ethernets?.FirstOrDefault()?.mac,
                    modelName = generalConfigurationData.data.modelName,
                    serialNumber = generalConfigurationData.data.serialNumber,
                    hostName = generalConfigurationData.data.hostName,
                    softwareVersion = generalConfigurationData.data.thingsproVersion,
                    firmwareVersion = System.Text.RegularExpressions.Regex.Replace(generalConfigurationData.data.firmwareVersion, "[A-Z,a-z]", string.Empty),
                    pwdMustChange = flagPwdChange,
                    parameterForDeviceScanning = new ParameterForDeviceScanning() { userName = applyPlanData.tpeDeviceAccount.userName, password = applyPlanData.tpeDeviceAccount.password, timeout = applyPlanData.tpeDeviceAccount.timeout, token = deviceToken }
                });
            }
        }

        [HttpGet("{planId?}")]
        public IActionResult DownloadPlanGet(string planId, bool download)
        {
            Message message = new Message();
            message.data = new ErrorData();
            if (download)
            {
                string filePath = PlanUCO.DownloadPlanFile(planId);
                // An empty path from DownloadPlanFile means the plan id was not found, which
                // answers 404.
                if (!filePath.Equals(String.Empty))
                {
                    string[] directoryArray;
                    // The path is split on the current platform's separator to get the last
                    // segment: a path ending in /plans/p1 gives p1.
                    if (GlobalSettings._isWindows)
                        directoryArray = filePath.Split("\\", StringSplitOptions.None);
                    else
                        directoryArray = filePath.Split("/", StringSplitOptions.None);
                    string fileName = directoryArray[directoryArray.Length - 1];
                    Response.Headers["Content-Disposition"] = "attachment; filename=" + fileName + ".zip";
                    Response.Headers["Content-Type"] = "application/zip";
                    // The archive is read fully into memory and sent as application/zip.
                    var fileResult = new FileContentResult(System.IO.File.ReadAllBytes(filePath), "application/zip") { FileDownloadName = fileName };
                    return fileResult;
                }

                else
                {
                    message.key = "DOWNLOAD_PLAN_PLAN_ID_NOT_FOUND";
                    message.value = "Download Plan: Plan ID not found";
                    return StatusCode(404, message);
                }
            }
            else
            {
                message.key = "DOWNLOAD_PLAN_FALSE";
                message.value = "Download Plan: get false";
                return StatusCode(404, message);
            }
        }


        [HttpGet("{planId?}/status")]
        [ProducesResponseType(typeof(CreatePlanStatusData), 200)]
        public IActionResult Get(string planId)
        {
            Message message = new Message();
            message.data = new ErrorData();

            int statusCode = 400;

            object createPlanStatusData = null;

            // Here statusCode is passed by ref and starts at 400, so if GetCreatePlanStatus leaves
            // it unchanged the request answers 404.
            createPlanStatusData = PlanUCO.GetCreatePlanStatus(planId, ref statusCode);

            if (statusCode == 200)
            {
                return StatusCode(statusCode, createPlanStatusData);

            }

            else
            {
                message.key = "GET_PLAN_CREATION_STATUS_FAIL";
                message.value = "Get Plan Creation Status fail";
                return StatusCode(404, message);
            }
        }

        [HttpGet("{planId?}/overview")]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public IActionResult OverviewGet(string planId)
        {
            Message message = new Message();
            message.data = new ErrorData();
            PlanContent planContent = new PlanContent();
            try
            {
                // Returns the shared plan content as stored, whatever planId the route carries.
                planContent = GlobalSettings._PlanContent;
                return StatusCode(200, planContent);

            }
            catch (Exception ex)
            {
                message.data.key = "PLAN_OVERVIEW_UNKNOWN_ERROR";
                message.data.value = "Plan Overview: Unknown Error";
                message.data.exception = ex.ToString();
                GlobalSettings._logger.LogEvent("Plan Overview: Unknown Error");

                return StatusCode(400, message);

            }

        }

        [HttpGet]
        [ProducesResponseType(typeof(PlanList), 200)]
        public ObjectResult Get()
        {
            Message message = new Message();
            message.data = new ErrorData();
            try
            {

                // Any exception from GetPlanList becomes a 400 carrying the exception text.
                PlanList plan = PlanUCO.GetPlanList();

                return StatusCode(200, plan);
            }
            catch (Exception ex)
            {
                GlobalSettings._logger.LogEvent("GetPlanList Exception ");
                message.data.key = "EXECUTE_PLAN_DEVICE_NOT FOUND";
                message.data.value = String.Format("Execute Plan: Device [list, list, list] not found");
                message.data.exception = ex.ToString();
                return StatusCode(400, message);

            }

        }

        [HttpGet("capability")]
        [ProducesResponseType(typeof(SupportModelData), 200)]
        public ObjectResult GetSupportMode()
        {
            Message message = new Message();
            message.data = new ErrorData();
            try
            {

                // If the returned object cannot be cast, the exception is caught below and
                // returned as a 400 with GET_SUPPORT_MODE_UNKNOWN_ERROR.
                SupportModelData supportMode = (SupportModelData)GeneralUCO.GetSupportMode(GlobalSettings.utility_type);
                return StatusCode(200, supportMode);
            }
            catch (Exception ex)
            {
                GlobalSettings._logger.LogEvent("Get Support Mode: Unknown data : {0}", ex);
                message.data.key = "GET_SUPPORT_MODE_UNKNOWN_ERROR";
                message.data.value = "Get Support Mode: Unknown Error";
                message.data.exception = ex.ToString();
                return StatusCode(400, message);

            }

        }

        [HttpGet("loadedPlanList")]
        [ProducesResponseType(typeof(LoadPlanList), 200)]
        public ObjectResult GetLoadPlanCount()
        {
            Message message = new Message();
            message.data = new ErrorData();
            try
            {

                // Returns the stored plans that selectLoadedPlan can choose from.
                LoadPlanList plan = PlanUCO.GetLoadPlanList();

                return StatusCode(200, plan);
            }
            catch (Exception ex)
            {
                GlobalSettings._logger.LogEvent("GetLoadPlanList Exception ");
                message.data.key = "GET_PLAN_LIST_ERROR";
                message.data.value = "Get Load Plan List: Unknown Error";
                message.data.exception = ex.ToString();
                return StatusCode(400, message);

            }

        }

        [HttpPost("selectLoadedPlan")]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public async Task<ObjectResult> SetLoadPlanID(SelectLoadPlanWeb selectLoadPlanWeb)
        {
            PlanContent planContent = new PlanContent();
            SelectLoadPlan selectLoadPlan = new SelectLoadPlan();
            // The stored plan's file name and password form the SelectLoadPlan that is then
            // verified the same way as an uploaded file.
            selectLoadPlan.planFileName = selectLoadPlanWeb.planFileName;
            selectLoadPlan.password = selectLoadPlanWeb.password;
            Message message = new Message();
            message.data = new ErrorData();
            int statusCode = 0;
            try
            {
                // The same stop-and-wait as in verify: running jobs are marked canceling and the
                // request waits for the scan to finish.
                GlobalSettings._jobStatus.allJobsCompleted = "canceling";
                GlobalSettings._jobStatus.isScanning = false;
                GlobalSettings._planScanStop = true;
                while (GlobalSettings._isScanning)
                {
                    Thread.Sleep(5000);
                }

                GlobalSettings._PlanContent = planContent;
                SetJobUCO._PlanUCO = null;
                PlanUCO planUCO = new PlanUCO(selectLoadPlan);
                planContent = await planUCO.VerifyPlanFile();
                // A verified stored plan replaces the kept plan and becomes the target of
                // apply/review.
                if (planContent != null)
                {
                    SetJobUCO._PlanUCO = planUCO;
                    statusCode = 200;
                }
                else
                {
                    statusCode = 400;
                }

            }
            catch (Exception ex)
            {
                GlobalSettings._logger.LogEvent("Verify Plan Exception ");
                message.data.key = "VERIFY_PLAN_UNKNOWN_ERROR";
                message.data.value = "Verify Plan Exception";
                message.data.exception = ex.ToString();
                statusCode = 400;
            }

            return StatusCode(statusCode, statusCode == 200 ? (object)planContent : message);
        }

        [HttpDelete]
        [ProducesResponseType(typeof(string), 200)]
        public ObjectResult DeletePlan(List<string> planFileNameList)
        {
            Message message = new Message();
            message.data = new ErrorData();
            try
            {
                // The value DeletePlan returns is sent as the 200 body; the file names come from
                // the request body as a JSON array.
                int statusCode = PlanUCO.DeletePlan(planFileNameList);

                return StatusCode(200, statusCode);
            }
            catch (Exception ex)
            {
                GlobalSettings._logger.LogEvent("Delete Loaded Plan Exception ");
                message.data.key = "DELETE_LOADED_PLAN_UNKNOWN_ERROR";
                message.data.value = "Delete Loaded Plan: Unknown Error";
                message.data.exception = ex.ToString();
                return StatusCode(400, message);

            }

        }

    }
}
