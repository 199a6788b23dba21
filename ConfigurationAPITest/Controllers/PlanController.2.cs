/*
 * Serves the plan endpoints under api/v1/utility/plan: create, verify, apply or review, download,
 * creation status, overview, plan lists, capability, selecting a stored plan, and delete. Requests
 * share state through static fields. GlobalSettings holds the job status, the scan flags and the
 * plan content for the overview, and SetJobUCO._PlanUCO holds the last plan that passed
 * verification. A client must verify or select a plan before the apply/review endpoint will act.
 * Both verify and select first stop any running scan and wait for it to finish. Failures return a
 * Message with a key code and a readable value.
 */
using Selmeria.Device.AIGQuickON;
using Selmeria.Utility;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using static Selmeria.Utility.OperationStatus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ConfigurationAPITest.Controllers
{
    [ApiController]
    [Route("api/v1/utility/plan")]
    public class PlanController : ControllerBase
    {
        //共用 Tag  Create Plan and Upload Plan
        [HttpPost]
        [Consumes("multipart/form-data")]
        [DisableRequestSizeLimit]
        [RequestFormLimits(MultipartBodyLengthLimit = 468435456)]
        [ProducesResponseType(typeof(CreatePlanId), 200)]
        public async Task<ObjectResult> Post([FromForm] SmartPlanReceived smartPlanReceived)
        {
            // The form limit caps the multipart body at 468435456 bytes, about 446.7 MiB. The plan
            // id is read from the PlanUCO constructor before CreatePlan runs, so a 200 response
            // carries that id, and any other result becomes a 400.
            FileController.CreateDirectory(GlobalSettings._LoadTaskFolder); // 確保Loadtask資料夾的建立
            FileController.CreateDirectory(GlobalSettings._DebPoolPath); // 確保DebPool資料夾的建立
            FileController.CreateFile(GlobalSettings._DebCalculationFilePath); // 確保Debian Performance History檔案的建立
            FileController.CreateDirectory(GlobalSettings._SavePath); // Save Plan .cfg Path
            Message msg = new Message() { data = new ErrorData() };
            // Set before creation starts, so jobs are marked canceling even when creation then
            // fails.
            GlobalSettings._jobStatus.allJobsCompleted = "canceling";

            PlanUCO createPlanUCO = new PlanUCO(smartPlanReceived);
            CreatePlanId createPlanId = new CreatePlanId();
            CreatePlanIdData createPlanIdData = new CreatePlanIdData();
            createPlanIdData.planId = createPlanUCO.planId;
            createPlanId.data = createPlanIdData;

            var statusCode = await createPlanUCO.CreatePlan();

            if (statusCode == 200)
                return StatusCode(statusCode, createPlanId);
            else
            {
                GlobalSettings._logger.LogEvent("Create plan Exception");
                // This path sets key and value on the Message itself, while the verify and list
                // failures fill msg.data instead.
                msg.key= "CREATE_PLAN_UNKNOWN_ERROR";
                msg.value = "Create plan Exception";
                return StatusCode(400, msg);
            }              
        }

        //共用 Tag  Create Plan and Upload Plan
        [HttpPut]
        [Consumes("multipart/form-data")]
        [DisableRequestSizeLimit]
        [RequestFormLimits(MultipartBodyLengthLimit = 468435456)]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public async Task<ObjectResult> Put([FromForm] VerifyPlan verifyPlan)
        {
            FileController.CreateDirectory(GlobalSettings._LoadTaskFolder); // 確保Loadtask資料夾的建立
            FileController.CreateDirectory(GlobalSettings._SavePath); // Save Plan .cfg Path
            FileController.CreateDirectory(GlobalSettings._DebPoolPath); // 確保DebPool資料夾的建立
            FileController.CreateFile(GlobalSettings._DebCalculationFilePath); // 確保Debian Performance History檔案的建立

            Message msg = new Message() { data = new ErrorData() };            
            var statusCode = 0;

            var planContent = new PlanContent();

            try 
            {
                // Order matters: mark jobs canceling, clear the scanning flag, request the stop,
                // then poll every 5 seconds until the scanner clears _isScanning. The request
                // thread blocks for the whole wait, with no timeout.
                GlobalSettings._jobStatus.allJobsCompleted = "canceling";

                //Scanning Stop
                GlobalSettings._jobStatus.isScanning = false;
                GlobalSettings._planScanStop = true;

                //Loop until to Scan stop
                while (GlobalSettings._isScanning)
                {
                    //waiting for plan scanning to stop
                    System.Threading.Thread.Sleep(5000);
                }

                // The shared content and the kept plan are reset before verification, so a verify
                // that fails or throws leaves no plan for the apply endpoint.
                GlobalSettings._PlanContent = planContent;
                SetJobUCO._PlanUCO = null;
                PlanUCO planUCO = new PlanUCO(verifyPlan);
                planContent = await planUCO.VerifyPlanFile();
                // have planContent
                if (planContent != null)
                {
                    // Only a plan that verified to non-null content is kept for apply/review.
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
                msg.data.key = "VERIFY_PLAN_UNKNOWN_ERROR";
                msg.data.value = "Verify Plan Exception";
                msg.data.exception = ex.ToString();
                statusCode = 400;
            }

            // On 200 the verified content is returned; otherwise the Message is returned, and its
            // data stays empty when VerifyPlanFile returned null without throwing.
            var payload = statusCode == 200 ? (object)planContent : msg;
            return StatusCode(statusCode, payload);


        }

        //共用 2 Tag Execute Plan and Check Device Firmware
        [HttpPut]
        [Route("{planId?}")]
        [ProducesResponseType(typeof(String), 200)]
        public ObjectResult Put(string planId, ApplyPlanData applyPlanData, bool apply)
        {
            Message msg = new Message() { data = new ErrorData() };
            int statusCode = 0;
            // Without a plan kept by verify or select, both apply and review answer 400
            // VERIFY_PLAN_FILE_IS_NULL.
            if (SetJobUCO._PlanUCO != null)                      
            {
                PlanUCO _planUCO = new PlanUCO();
                _planUCO = SetJobUCO._PlanUCO;
                // With apply=true, the URL upgrade list is cleared, the job status is replaced by
                // a fresh one marked running, and the plan is loaded onto the given devices.
                // LoadPlan's code serves as both the HTTP status and the response body.
                if (apply)
                {
                    GlobalSettings._SoftwareUpgradeByUrlList.Clear();
                    GlobalSettings._jobStatus = new JobStatus();
                    GlobalSettings._jobStatus.allJobsCompleted = "running";
                    statusCode = _planUCO.LoadPlan(applyPlanData.provisioningDevices);
                    return StatusCode(statusCode, statusCode);
                }
                else
                {
                    // Review needs the route planId to match the plan in the shared overview
                    // content; a mismatch answers 400.
                    if (GlobalSettings._PlanContent.data.planId.Equals(planId))
                    {
                        // Checks device firmware for the requested devices against the scanned
                        // device list.
                        var review_Devices = CheckEligibleDeviceUCO.CheckDeviceFirmware(planId , applyPlanData.provisioningDevices , GlobalSettings._tpeAndPlatformList.data.tpeDevices);
                        return StatusCode(200, review_Devices);
                    }
                    else
                    {
                        msg.key = "VERIFY_PLAN_FILE_IS_NULL";
                        msg.value = "Verify Plan file is null";
                        return StatusCode(400, msg);
                    }

                }

            }
            else
            {
                msg.key = "VERIFY_PLAN_FILE_IS_NULL";
                msg.value = "Verify Plan file is null";
                return StatusCode(400, msg); ;
            }
        }

        [HttpGet]
        [Route("{planId?}")]
        public IActionResult DownloadPlanGet(string planId, bool download)
        {
            Message msg = new Message() { data = new ErrorData() };

            // The download flag must be true; otherwise the request answers 404
            // DOWNLOAD_PLAN_FALSE.
            if (download)
            {
                var downloadName = PlanUCO.DownloadPlanFile(planId);
                // DownloadPlanFile signals an unknown plan id by returning an empty string.
                if (!downloadName.Equals(String.Empty))
                {
                    string[] tmp;
                    // Splits on the separator for the current platform and keeps the last segment,
                    // so a path ending in \plans\p1 gives p1.
                    if(GlobalSettings._isWindows)
                        tmp = downloadName.Split(@"\");
                    else
                        tmp = downloadName.Split("/");
                    var fileName = tmp[tmp.Length - 1];

                    //Response
                    this.Response.Headers["Content-Disposition"] = $"attachment; filename={fileName}.zip";
                    this.Response.Headers["Content-Type"] = "application/zip";
                    // ReadAllBytes loads the whole archive into memory before it is sent.
                    var fileContentResult = new FileContentResult(System.IO.File.ReadAllBytes(downloadName), "application/zip") { FileDownloadName = fileName };
                    return fileContentResult;

                }
                else
                {
                    msg.key = "DOWNLOAD_PLAN_PLAN_ID_NOT_FOUND";
                    msg.value = "Download Plan: Plan ID not found";
                    return StatusCode(404, msg);
                }

            }
            else
            {
                msg.key = "DOWNLOAD_PLAN_FALSE";
                msg.value = "Download Plan: get false";
                return StatusCode(404, msg);
            }
        }
        [HttpGet]
        [Route("{planId?}/status")]
        [ProducesResponseType(typeof(CreatePlanStatusData), 200)]
        public IActionResult Get(string planId)
        {
            Message msg = new Message() { data = new ErrorData() };
            int statusCode = 400;
            var createStatus = new object();

            // GetCreatePlanStatus sets statusCode through out. Only 200 returns the status object;
            // every other code is reported as 404.
            createStatus = PlanUCO.GetCreatePlanStatus(planId , out statusCode);
            if (statusCode == 200)  //project complete  
                return StatusCode(statusCode, createStatus);
            else
            {
                msg.key = "GET_PLAN_CREATION_STATUS_FAIL";
                msg.value = "Get Plan Creation Status fail";
                return StatusCode(404, msg);
            }

        }

        [HttpGet]
        [Route("{planId?}/overview")]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public IActionResult OverviewGet(string planId)
        {
            Message msg = new Message() { data = new ErrorData() };
            var planContent = new PlanContent();
            try
            {
                // Returns the shared content last stored by verify or select; planId is not
                // compared here.
                planContent = GlobalSettings._PlanContent;
                return StatusCode(200, planContent);
            }
            catch (Exception e)
            {
                msg.data.key = "PLAN_OVERVIEW_UNKNOWN_ERROR";
                msg.data.value = "Plan Overview: Unknown Error";
                msg.data.exception = e.ToString();

                GlobalSettings._logger.LogEvent("Plan Overview: Unknown Error");
                return StatusCode(400, msg);
            }

        }

        //共用
        [HttpGet]
        [ProducesResponseType(typeof(PlanList), 200)]
        public ObjectResult Get()
        {
            Message msg = new Message() { data = new ErrorData() };
            try
            {
                // Any exception from GetPlanList becomes a 400 with the exception text in
                // msg.data.
                var planList = PlanUCO.GetPlanList();
                return StatusCode(200, planList);
            }
            catch (Exception e)
            {
                GlobalSettings._logger.LogEvent("GetPlanList Exception ");
                msg.data.key = "EXECUTE_PLAN_DEVICE_NOT FOUND";
                msg.data.value = "Execute Plan: Device [list, list, list] not found";
                msg.data.exception = e.ToString();
                return StatusCode(400, msg);
            }

        }

        [HttpGet]
        [Route("capability")]
        [ProducesResponseType(typeof(SupportModelData), 200)]
        public ObjectResult GetSupportMode()
        {
            Message msg = new Message() { data = new ErrorData() };
            try
            {
                // Reports the supported modes for the configured utility type.
                var dict = GeneralUCO.GetSupportMode(GlobalSettings.utility_type);
                SupportModelData supportModel = dict;
                return StatusCode(200, supportModel);
            }
            catch (Exception e)
            {
                GlobalSettings._logger.LogEvent("Get Support Mode: Unknown data : {0}", e);
                msg.data.key = "GET_SUPPORT_MODE_UNKNOWN_ERROR";
                msg.data.value = "Get Support Mode: Unknown Error";
                msg.data.exception = e.ToString();
                return StatusCode(400, msg);
            }

        }
        //2
        //For Loaded Plan Demo   Extra list  ,     GET Loaded Plan List
        [HttpGet]
        [Route("loadedPlanList")]
        [ProducesResponseType(typeof(LoadPlanList), 200)]
        public ObjectResult GetLoadPlanCount()
        {
            Message msg = new Message() { data = new ErrorData() };
            try
            {
                // Lists the stored plans that can be picked through selectLoadedPlan.
                var loadPlanList = PlanUCO.GetLoadPlanList();
                return StatusCode(200, loadPlanList);
            }
            catch (Exception e)
            {
                GlobalSettings._logger.LogEvent("GetLoadPlanList Exception ");
                msg.data.key = "GET_PLAN_LIST_ERROR";
                msg.data.value = "Get Load Plan List: Unknown Error";
                msg.data.exception = e.ToString();
                return StatusCode(400, msg);
            }

        }

        //3
        //For Loaded Plan Demo   Extra list
        //Select Loaded Plan
        [Route("selectLoadedPlan")]
        [HttpPost]
        [ProducesResponseType(typeof(PlanContent), 200)]
        public async Task<ObjectResult> SetLoadPlanID(SelectLoadPlanWeb selectLoadPlanWeb)
        {
            PlanContent planContent = new PlanContent();
            SelectLoadPlan selectLoadPlan = new SelectLoadPlan();
            // The file name and password are copied into a SelectLoadPlan, which then goes through
            // the same stop-scan, reset and verify steps as the multipart verify.
            selectLoadPlan.planFileName = selectLoadPlanWeb.planFileName;
            selectLoadPlan.password = selectLoadPlanWeb.password;

            Message msg = new Message() { data = new ErrorData() };
            int statusCode = 0;
            try
            {
                GlobalSettings._jobStatus.allJobsCompleted = "canceling";

                //Scanning Stop
                GlobalSettings._jobStatus.isScanning = false;
                GlobalSettings._planScanStop = true;

                //Loop until to Scan stop
                while (GlobalSettings._isScanning)
                {
                    //waiting for plan scanning to stop
                    System.Threading.Thread.Sleep(5000);
                }

                GlobalSettings._PlanContent = planContent;
                SetJobUCO._PlanUCO = null;
                PlanUCO planUCO = new PlanUCO(selectLoadPlan);
                planContent = await planUCO.VerifyPlanFile();
                // As with the uploaded plan, a non-null result becomes the plan that apply/review
                // acts on.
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
                msg.data.key = "VERIFY_PLAN_UNKNOWN_ERROR";
                msg.data.value = "Verify Plan Exception";
                msg.data.exception = ex.ToString();
                statusCode = 400;
            }

            var payload = statusCode == 200 ? (object)planContent : msg;
            return StatusCode(statusCode, payload);
        }

        //4
        //For Loaded Plan Demo
        //Extra list,   Delete Loaded Plan
        [HttpDelete]
        [ProducesResponseType(typeof(String), 200)]
        public ObjectResult DeletePlan(List<String> planFileNameList)
        {
            Message msg = new Message() { data = new ErrorData() };
            try
            {
                // Under ApiController binding, the list of file names comes from the request body
                // as a JSON array; the number DeletePlan returns is sent as the 200 body.
                var number = PlanUCO.DeletePlan(planFileNameList);
                return StatusCode(200, number);
            }
            catch (Exception e)
            {
                GlobalSettings._logger.LogEvent("Delete Loaded Plan Exception ");
                msg.data.key = "DELETE_LOADED_PLAN_UNKNOWN_ERROR";
                msg.data.value = "Delete Loaded Plan: Unknown Error";
                msg.data.exception = e.ToString();
                return StatusCode(400, msg);
            }

        }
    }
}
