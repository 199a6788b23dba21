/*
 * Turns each POST under api/v1/utility/snapshot (create, delete and restore) into a job for the
 * shared runner SwiftGlobalValues.setJobUCO. All three actions follow the same steps in the same
 * order. They pass the posted device IP list to DeviceApi.ResetDeviceIpList, run
 * Setting.SetLogPath, create the task folder, point the runner's status callback at
 * WebSocketHandler.wsJobStatus and then call SetJob. A 200 with an empty body means only that none
 * of these steps threw; any exception becomes a 400 carrying ErrorData.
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
    /// <summary>
    /// With [ApiController], a body that fails binding or validation gets the framework's automatic
    /// 400 before any action runs, so the catch blocks below only see exceptions thrown by the job
    /// setup.
    /// </summary>
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class snapshotController : ControllerBase
    {
        /// <summary>
        /// [controller] is the class name minus its Controller suffix, so this action answers POST
        /// api/v1/utility/snapshot/create.
        /// </summary>
        [HttpPost("create")]
        public ObjectResult PostCreateSnapshotAsync(CreateSnapshotOfJobsMEM createSnapshotOfJobsMEM)
        {
            try
            {
                // The job keeps this same list object, so any change ResetDeviceIpList makes to it
                // in place is what the job carries.
                List<string> checkedDeviceIpList = createSnapshotOfJobsMEM.deviceIpList!;
                DeviceApi.ResetDeviceIpList(checkedDeviceIpList);
                createSnapshotOfJobsMEM.deviceIpList = checkedDeviceIpList;
                
                // Upcast to the AbstractJobs base that SetJob is given; the runtime object is
                // still the create-snapshot model.
                AbstractJobs parametersOfJobs = createSnapshotOfJobsMEM;

                // Program.Main already runs SetLogPath once at start; here it runs again on each
                // request, before _TaskFolder is read.
                Setting.SetLogPath();

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                // The callback is a field of the runner shared with the other controllers, so it
                // is set again before every SetJob call.
                SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);

                return StatusCode(200, "");
            }
            catch (Exception ex)
            {
                // error.exception gets ex.ToString(), which holds the type, message and stack
                // trace; code repeats the 400 status.
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                paraData.error.message = "CreateSnapshot: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }

        /// <summary>
        /// Same steps as create, with a DeleteSnapshotOfJobsMEM job; only the error message
        /// differs.
        /// </summary>
        [HttpPost("delete")]
        public ObjectResult PostDeleteSnapshotAsync(DeleteSnapshotOfJobsMEM deleteSnapshotOfJobsMEM)
        {
            try
            {
                List<string> checkedDeviceIpList = deleteSnapshotOfJobsMEM.deviceIpList!;
                DeviceApi.ResetDeviceIpList(checkedDeviceIpList);
                deleteSnapshotOfJobsMEM.deviceIpList = checkedDeviceIpList;

                AbstractJobs parametersOfJobs = deleteSnapshotOfJobsMEM;

                Setting.SetLogPath();

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);

                return StatusCode(200, "");
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                paraData.error.message = "Delete Snapshot: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }

        }

        /// <summary>
        /// Same steps as create, with a RestoreSnapshotOfJobsMEM job; only the error message
        /// differs.
        /// </summary>
        [HttpPost("restore")]
        public ObjectResult PostRestoreSnapshotAsync(RestoreSnapshotOfJobsMEM restoreSnapshotOfJobsMEM)
        {
            try
            {
                List<string> checkedDeviceIpList = restoreSnapshotOfJobsMEM.deviceIpList!;
                DeviceApi.ResetDeviceIpList(checkedDeviceIpList);
                restoreSnapshotOfJobsMEM.deviceIpList = checkedDeviceIpList;
                
                AbstractJobs parametersOfJobs = restoreSnapshotOfJobsMEM;

                Setting.SetLogPath();

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);

                return StatusCode(200, "");
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                paraData.error.message = "RestoreSnapshot: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }
    }
}
