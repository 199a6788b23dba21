/*
 * Accepts a software-upgrade job as a multipart form with no request size limit, stores the
 * uploaded package in the shared task folder and then registers the job through SetJobUCO. The
 * file download is awaited before the job is set, so the job is only created once the package is
 * written. Any exception becomes a 400 Message carrying the exception text and is not logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.AIGQuickON;
using Selmeria.Utility;

namespace ConfigurationAPITest.Controllers
{
    [ApiController]
    [Route("api/v1/utility/software-upgrade")]
    public class SoftwareUpgradeController : ControllerBase
    {
        [HttpPost]
        [Consumes("multipart/form-data")]
        [DisableRequestSizeLimit]
        [RequestFormLimits(MultipartBodyLengthLimit = long.MaxValue)]
        [ProducesResponseType(typeof(string), 200)]
        #pragma warning disable S2326
        public async Task<ObjectResult> Post([FromForm]SoftwareUpgradeOfJobs softwareUpgradeOfJobs){
            #pragma warning restore S2326
            try
            {
                // The list is passed by reference, so whatever ResetDeviceIpList does to it is
                // what the job carries; assigning it back keeps the same list on the job.
                List<String> deviceListTemp = softwareUpgradeOfJobs.deviceIpList;
                DeviceApi.ResetDeviceIpList(deviceListTemp);
                softwareUpgradeOfJobs.deviceIpList = deviceListTemp;
                AbstractJobs parametersOfJobs = softwareUpgradeOfJobs;
                String folderName = GlobalSettings._TaskFolder;
                // CreateDirectory does nothing if the folder already exists, so repeated uploads
                // reuse the same task folder.
                System.IO.Directory.CreateDirectory(folderName);
                FileController fileController = new FileController();
                await fileController.DownloadFile(softwareUpgradeOfJobs.softwareUpgradeFile,folderName);
                SetJobUCO setJobUCO = new SetJobUCO();
                await setJobUCO.SetJob(parametersOfJobs);
                return StatusCode(200,"");
            }
            catch (Exception e)
            {
                Message message = new Message();
                message.data = new ErrorData();
                message.data.key = "SOFTWARE_UPGRADE_EXCEPTION";
                message.data.value = "Software Upgrade Exception";
                message.data.exception = e.ToString();
                return StatusCode(400,message);
            }
        }
    }

}
