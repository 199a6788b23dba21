/*
 * Exposes the AIG QuickON self-update controls over HTTP: toggling automatic checks and the close
 * status, reading the update message and the shared state, checking the cloud for a package,
 * re-running the check, and starting an update. Each action is forwarded to static AutoUpdateUCO
 * calls. The endpoints also read and change process-wide values in GlobalSettings: _stateItem,
 * _planId and _jobStatus. Every failure is wrapped in a Message whose ErrorData carries a fixed
 * key, readable text and, for exceptions, the exception's full text, and is returned as status
 * 400.
 */
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.AIGQuickON;
using Selmeria.Utility;
using System;
using System.Threading.Tasks;

namespace BackendService_DotNetCore.Controllers
{
    [Route("api/v1/utility/aigQuickOn-upgrade")]
    [ApiController]
    public class AutoUpdateController : ControllerBase
    {
        [HttpPost("autoCheckSetting")]
        [ProducesResponseType(typeof(bool), 200)]
        public async Task<ObjectResult> SetAutoCheckSetting([FromBody]autoCheckSetting autoCheckSetting) {
            try
            {
                AutoUpdateUCO.SetAutoChecking(autoCheckSetting.enable); 
                return StatusCode(200, autoCheckSetting.enable);
            }
            catch (Exception e)
            {
                Message message = new Message();
                message.data = new ErrorData();
                GlobalSettings._logger.LogEvent("Set Auto Checking Exception");
                message.data.key = "SET_AUTO_CHECKING_UNKNOWN_ERROR";
                message.data.value = "Set Auto Checking Exception";
                message.data.exception = e.ToString();
                return StatusCode(400,message);
            }
        }

        [HttpPost("closeStatusSetting")]
        [ProducesResponseType(typeof(bool), 200)]
        public ObjectResult SetCloseStatusSetting([FromBody]CloseStatusSetting closeStatusSetting) {
            try
            {
                AutoUpdateUCO.SetCloseStatus(closeStatusSetting.closeStatus); 
                return StatusCode(200, closeStatusSetting.closeStatus);
            }
            catch (Exception e)
            {
                Message message = new Message();
                message.data = new ErrorData();
                GlobalSettings._logger.LogEvent("Set Close Status Exception");
                message.data.key = "SET_CLOSE_STATUS_UNKNOWN_ERROR";
                message.data.value = "Set Close Status Exception";
                message.data.exception = e.ToString();
                return StatusCode(400,message);
            }
        }

        [HttpGet("message")]
        [ProducesResponseType(typeof(string), 200)]
        public ObjectResult GetMessage() {
            try
            {
                // Returns whatever upgrade message the use-case layer holds, unchanged.
                tppUpgradeMessage tppUpgradeMessage = AutoUpdateUCO.GetMessage();
                return StatusCode(200, tppUpgradeMessage);
            }
            catch (Exception e)
            {
                Message message = new Message();
                message.data = new ErrorData();
                GlobalSettings._logger.LogEvent("Get Message Exception");
                message.data.key = "GET_MESSAGE_UNKNOWN_ERROR";
                message.data.value = "Get Message Exception";
                message.data.exception = e.ToString();
                return StatusCode(400, message);
            }
        }

        [HttpGet("state")]
        [ProducesResponseType(typeof(StateItem), 200)]
        public ObjectResult GetState() {
            try
            {
                // Returns the shared GlobalSettings._stateItem object itself rather than a copy,
                // so the body reflects its current contents, including the empty state string that
                // LastCheck writes.
                return StatusCode(200, GlobalSettings._stateItem);
            }
            catch (Exception e)
            {
                Message message = new Message();
                message.data = new ErrorData();
                GlobalSettings._logger.LogEvent("Get State Exception");
                message.data.key = "GET_STATES_UNKNOWN_ERROR";
                message.data.value = "Get State Exception";
                message.data.exception = e.ToString();
                return StatusCode(400, message);
            }
        }

        [HttpPost]
        [ProducesResponseType(typeof(Int32), 200)]
        public ObjectResult Post() {
            // The message is built before the try so both the refusal path and the catch path can
            // fill it; on a successful update it goes out with its ErrorData fields unset.
            Message message = new Message();
            message.data = new ErrorData();
            try
            {
                // An update is refused only while a plan exists whose jobs have not all finished
                // with "succeed": with _planId set and allJobsCompleted "running" the request is
                // refused, while with _planId null the update starts whatever the job status says.
                if(GlobalSettings._planId != null && GlobalSettings._jobStatus.allJobsCompleted != "succeed"){
                    GlobalSettings._logger.LogEvent("Unable to update AIG QuickON version because other tasks are processed.");
                    message.data.key = "UPDATE_NEW_VERSION_UNKNOWN_ERROR";
                    message.data.value = "Unable to update AIG QuickON version because other tasks are processed.";
                    // The refusal still answers 200, so callers must inspect data.key rather than
                    // the HTTP status to see that nothing was started.
                    return StatusCode(200, message);
                }
                else{
                    AutoUpdateUCO.UpdateNewVersion();
                    return StatusCode(200, message);
                }
            }
            catch (Exception e)
            {
                GlobalSettings._logger.LogEvent("Update New AIG QuickON version Exception");
                message.data.key = "UPDATE_NEW_VERSION_UNKNOWN_ERROR";
                message.data.value = "Update New AIG QuickON version Exception";
                message.data.exception = e.ToString();
                return StatusCode(400,message);
            }
        }

        [HttpPost("cloudPackage")]
        [ProducesResponseType(typeof(Int32), 200)]
        public ObjectResult CheckCloudPackage() {
            Message message = new Message();
            message.data = new ErrorData();
            try
            {
                // The use-case call reports an HTTP-style status code, and it is mapped to this
                // endpoint's own response here.
                int status = AutoUpdateUCO.GetNewVersionInfo();
                // Both 200 and 404 count as a completed check and yield 200 with an empty body;
                // any other value, for example 500, becomes 400 with no exception text, since none
                // was thrown.
                if(status != 200 && status != 404){
                    GlobalSettings._logger.LogEvent("Get Cloud Package Exception");                  
                    message.data.key = "GET_CLOUD_PACKAGE_UNKNOWN_ERROR";
                    message.data.value = "Get Cloud Package Exception";
                    return StatusCode(400,message);
                }
                else{
                    return StatusCode(200,"");
                }
                
            }
            catch (Exception e)
            {
                {
                    GlobalSettings._logger.LogEvent("Get Cloud Package Exception");
                    message.data.key = "GET_CLOUD_PACKAGE_UNKNOWN_ERROR";
                    message.data.value = "Get Cloud Package Exception";
                    message.data.exception = e.ToString();
                    return StatusCode(400,message);
                }
            }
        }

        [HttpPost("lastCheck")]
        [ProducesResponseType(typeof(Int32), 200)]
        public ObjectResult LastCheck() {
            Message message = new Message();
            message.data = new ErrorData();
            try
            {
                // The existing updater is removed before the automatic check runs again.
                AutoUpdateUCO.RemoveUpdater();
                AutoUpdateUCO.AutoCheckUpdate();
                // After the re-check the shared state string is cleared, so the next GET state
                // returns an empty state instead of the one set earlier; if either call above
                // throws, the state is left as it was.
                GlobalSettings._stateItem.data.state = "";
                return StatusCode(200,"");
            }
            catch (Exception e)
            {
                GlobalSettings._logger.LogEvent("Get Last Checked Time Exception");
                message.data.key = "GET_LAST_CHECKED_TIME_UNKNOWN_ERROR";
                message.data.value = "Get Last Checked Time Exception";
                message.data.exception = e.ToString();
                return StatusCode(400,message);
            }
        }
    }
}
