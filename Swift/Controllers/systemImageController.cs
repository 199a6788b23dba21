/*
 * Queues an install-from-system-image job from one POST on api/v1/utility/systemImage, using the
 * same steps as the snapshot endpoints. It normalizes the device IP list, ensures the task folder
 * exists, sets the WebSocket status callback on the shared setJobUCO and calls SetJob.
 */
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.ComputerInterface;
using Selmeria.Device.Job;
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
    public class systemImageController : ControllerBase
    {
        /// <summary>
        /// Without a template, the action answers POST on the controller route itself.
        /// </summary>
        [HttpPost]
        public ObjectResult PostImageFromUSBorSDAsync(SystemImageFromFileOfJobsMEM systemImageFromFileOfJobsMEM)
        {
            try
            {
                List<string> checkedDeviceIpList = systemImageFromFileOfJobsMEM.deviceIpList!;
                DeviceApi.ResetDeviceIpList(checkedDeviceIpList);
                systemImageFromFileOfJobsMEM.deviceIpList = checkedDeviceIpList;

                AbstractJobs parametersOfJobs = systemImageFromFileOfJobsMEM;

                Setting.SetLogPath();

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);

                return StatusCode(200, "");
            }
            catch (Exception ex)
            {
                // The reply is a 400 whose message names the install operation and whose exception
                // field holds the full exception text.
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                paraData.error.message = "Install From System Image: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }
    }

}
