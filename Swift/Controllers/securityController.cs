/*
 * Reads and changes device security settings. The three GETs each build a get object, set
 * serialNumber (and type for the firewall), call PrepareTask then ExecuteSecurityTask through
 * ISettingSecurityBehavior, and check GetErrorData before shaping a reply. Login attempts and
 * logout time run the same GetInvalidLoginLogoutUCO and differ only in which part of its
 * loginAndLogoutRoot they return. The PATCH queues a SecurityFirewallOfJobs on the shared
 * SwiftGlobalValues.setJobUCO. Exceptions become a 400 with ErrorData, and only the GETs log them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.ComputerInterface;
using Selmeria.Device.Job;
using Selmeria.Device.Security;
using Selmeria.Device.Swift;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using DeviceApi = Selmeria.Utility.DeviceApi;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Swift.Controllers
{
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class securityController : ControllerBase
    {
        /// <summary>
        /// ASP.NET Core creates a controller for each request by default, so these fields hold a
        /// get object only for the call that assigns it.
        /// </summary>
        GetInvalidLoginLogoutUCO? getLogoutTimeUCO;
        GetInvalidLoginLogoutUCO? getLoginAttemptsUCO;
        GetFirewallUCO? getFirewallUCO;


        [HttpGet("loginAttempts/{serialNumber}")]
        public ObjectResult GetLoginAttempts(string serialNumber)
        {
            try
            {
                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                getLoginAttemptsUCO = new GetInvalidLoginLogoutUCO();
                getLoginAttemptsUCO.serialNumber = serialNumber;
                ISettingSecurityBehavior settingBehavior = getLoginAttemptsUCO;
                settingBehavior.PrepareTask(null, null);
                // This handler never uses the returned status code; the reply status comes from
                // the error checks below or is 200.
                var statusCode = settingBehavior.ExecuteSecurityTask(null, 0, 0, null);

                ErrorData errorData = getLoginAttemptsUCO.GetErrorData();

                if (errorData.error != null)
                    return StatusCode(errorData.error.code, errorData);

                // Only the fail2ban part of the fetched data is returned; if data is null, the
                // access throws and the 400 branch answers.
                LoginRoot loginRoot = new LoginRoot();
                loginRoot.data = getLoginAttemptsUCO.loginAndLogoutRoot.data.fail2ban;
                // A second check uses errorMessage, separate from GetErrorData: if it holds an
                // error, its code and the whole errorMessage are returned, otherwise 200 with
                // loginRoot. The object cast lets both branches of the conditional share one type.
                return StatusCode(getLoginAttemptsUCO.errorMessage.error != null? getLoginAttemptsUCO.errorMessage.error.code: 200, getLoginAttemptsUCO.errorMessage.error != null? (object)getLoginAttemptsUCO.errorMessage: loginRoot);
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                Setting._logger.LogEvent("Get LoginAttempts: Unknown Error : {0}",ex);
                paraData.error.message = "Get LoginAttempts: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }

        [HttpGet("logoutTime/{serialNumber}")]
        public ObjectResult GetLogoutTime(string serialNumber)
        {
            try
            {

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                getLogoutTimeUCO = new GetInvalidLoginLogoutUCO();
                getLogoutTimeUCO.serialNumber = serialNumber;
                ISettingSecurityBehavior settingBehavior = getLogoutTimeUCO;
                settingBehavior.PrepareTask(null, null);
                // As in the login-attempts read, the status code returned here goes unused.
                var statusCode = settingBehavior.ExecuteSecurityTask(null, 0, 0, null);

                ErrorData errorData = getLogoutTimeUCO.GetErrorData();

                if (errorData.error != null)
                    return StatusCode(errorData.error.code, errorData);

                LogoutRoot loutRoot = new LogoutRoot();
                // Only idleTimeout is taken from the same data shape the login-attempts read uses.
                loutRoot.data = getLogoutTimeUCO.loginAndLogoutRoot.data.idleTimeout;
                // Same two-way choice as above: an error in errorMessage decides both status and
                // body, otherwise the reply is 200 with loutRoot.
                return StatusCode(getLogoutTimeUCO.errorMessage.error != null? getLogoutTimeUCO.errorMessage.error.code: 200, getLogoutTimeUCO.errorMessage.error != null? (object)getLogoutTimeUCO.errorMessage: loutRoot);
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                Setting._logger.LogEvent("Get Logout Time: Unknown Error : {0}",ex);
                paraData.error.message = "Get Logout Time: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }

        [HttpGet("firewall/{serialNumber}")]
        public ObjectResult GetFirewall(string serialNumber, string type)
        {
            try
            {

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                getFirewallUCO = new GetFirewallUCO();
                getFirewallUCO.serialNumber = serialNumber;
                getFirewallUCO.type = type;
                ISettingSecurityBehavior settingBehavior = getFirewallUCO;
                settingBehavior.PrepareTask(null, null);
                var statusCode = settingBehavior.ExecuteSecurityTask(null, 0, 0, null);

                ErrorData errorData = getFirewallUCO.GetErrorData();

                if (errorData.error != null)
                    return StatusCode(errorData.error.code, errorData);

                // Unlike the login reads, the code returned by ExecuteSecurityTask becomes the
                // success status.
                return StatusCode(statusCode, getFirewallUCO.firewallRoot);
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                Setting._logger.LogEvent("Get Firewall: Unknown Error : {0}",ex);
                paraData.error.message = "Get Firewall: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }

        [HttpPatch]
        public ObjectResult PatchSecurityAsync(SecurityFirewallOfJobs securtiyFirewallOfJobs)
        {
            try
            {
                // The ! only silences the nullable warning; the same list instance is reset and
                // stored back on the job.
                List<string> checkedDeviceIpList = securtiyFirewallOfJobs.deviceIpList!;
                DeviceApi.ResetDeviceIpList(checkedDeviceIpList);
                securtiyFirewallOfJobs.deviceIpList = checkedDeviceIpList;
                
                AbstractJobs parametersOfJobs = securtiyFirewallOfJobs;

                Setting.SetLogPath();

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                // The WebSocket status callback is set on the shared job object before SetJob, on
                // every request.
                SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);

                return StatusCode(200, "");
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                paraData.error.message = "Security  Setting: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }
    }

}
