/*
 * Accepts multipart uploads for scripts and packages. The plain POST saves the optional package
 * and script files into a Package subfolder of the task folder and queues the ScriptOfJobs on the
 * shared SwiftGlobalValues.setJobUCO. POST content saves one script and returns what
 * ScriptUCO.GetContent reads from it. Request size caps are lifted on both endpoints, and any
 * exception becomes a 400 with ErrorData.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.ComputerInterface;
using Selmeria.Device.Job;
using Selmeria.Device.Swift;
using Selmeria.Utility;
using Swift;
using System.Net.Http.Headers;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Swift.Controllers
{
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class packageController : ControllerBase
    {
        [HttpPost]
        [Consumes("multipart/form-data")]
        [RequestFormLimits(MultipartBodyLengthLimit = Int32.MaxValue)]
        [DisableRequestSizeLimit]
        public async Task<ObjectResult> PostScriptAsync([FromForm] ScriptOfJobs scriptOfJobs)
        {
            try
            {
                scriptOfJobs.deviceIpList = new List<string>(scriptOfJobs.deviceIpList[0].Split(","));
                AbstractJobs parametersOfJobs = scriptOfJobs;

                Setting.SetLogPath();

                var folderName = Path.Combine(Setting._TaskFolder, "Package");
                Directory.CreateDirectory(folderName);

                // Each file is saved only when it was sent, and both land in the same Package
                // folder before the job is queued.
                if (scriptOfJobs.packageFile != null)
                    await new Selmeria.Utility.FileController().DownloadFile(scriptOfJobs.packageFile, folderName);

                if (scriptOfJobs.scriptFile != null)
                    await new Selmeria.Utility.FileController().DownloadFile(scriptOfJobs.scriptFile, folderName);

                // The status callback is set on the shared job object right before SetJob, on
                // every request.
                SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);

                return StatusCode(200, "");
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                paraData.error.message = "Calculate Space: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }

        }

        [HttpPost]
        [Route("content")]
        [Consumes("multipart/form-data")]
        [RequestFormLimits(MultipartBodyLengthLimit = Int32.MaxValue)]
        [DisableRequestSizeLimit]
        public async Task<ObjectResult> PostScriptContentAsync(IFormFile scriptFile)
        {
            try
            {
                var folderName = Path.Combine(Setting._TaskFolder, "Package");

                Directory.CreateDirectory(folderName);

                //Download file from user.
                await new Selmeria.Utility.FileController().DownloadFile(scriptFile, folderName);

                Selmeria.Device.Script.ScriptUCO scriptUCO = new Selmeria.Device.Script.ScriptUCO();
                // GetContent is called only after the upload has been written to the folder it is
                // given.
                Selmeria.Device.Script.ScriptContent scriptContent = scriptUCO.GetContent(folderName!, scriptFile);


                return StatusCode(200, scriptContent);
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                paraData.error.message = "Script Content: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }

        }


    }
}
