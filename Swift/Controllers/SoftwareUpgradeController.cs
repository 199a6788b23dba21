        /*
         * Serves the software-upgrade endpoints of the Swift utility. The GET action builds a
         * SystemImageUCO for a model, runs it through its ISettingSystemUpgradeBehavior steps and
         * returns its systemImageRoot. The POST action normalizes the target IP list and hands the
         * upgrade job to the shared SwiftGlobalValues.setJobUCO, with job status pushed to
         * WebSocket clients. Failures in either action become a 400 response carrying ErrorData.
         */
        using Microsoft.AspNetCore.Authorization;
        using Microsoft.AspNetCore.Mvc;
        using Selmeria.Device.ComputerInterface;
        using Selmeria.Device.Job;
        using Selmeria.Device.Swift;
using Selmeria.Device.SystemUpgrade;
        using Selmeria.Device.TPEInformation;
        using Selmeria.Utility;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using DeviceApi = Selmeria.Utility.DeviceApi;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;
        namespace Swift.Controllers
        {
            [Route("api/v1/utility/software-upgrade")]
            [ApiController]
            public class SoftwareUpgradeController : ControllerBase
            {
                [HttpGet]
                [Route("{modelname}")]
                public ObjectResult GetSoftwareImage(string modelname)
                {
                    try
                    {
                        // The task folder is created up front; CreateDirectory does nothing when
                        // it already exists.
                        string folderName = Setting._TaskFolder;
                        Directory.CreateDirectory(folderName);

                        SystemImageUCO systemImageUCO = new SystemImageUCO();
                        systemImageUCO.modelname = modelname;
                        ISettingSystemUpgradeBehavior settingBehavior = systemImageUCO;
                        // The two steps run in this order before systemImageRoot is read, called
                        // with null and zero in place of job data.
                        settingBehavior.PrepareTask(null, null);
                        settingBehavior.ExecuteConfigTask(null, 0, null);

                        return StatusCode(200,systemImageUCO.systemImageRoot);
                    }
                    catch (Exception ex)
                    {
                        ErrorData paraData = new ErrorData();
                        paraData.error = new Error();
                        Setting._logger.LogEvent("Get Software Image: Unknown Error : {0}", ex);
                        paraData.error.message = "Get Software Image: Unknown Error";
                        paraData.error.exception = ex.ToString();
                        paraData.error.code = 400;
                        return StatusCode(400, paraData);
                    }
                }

                [HttpPost]
                public ObjectResult PostBackupFromFileAsync(SystemUpgradeOfJobs systemUpgradeOfJobs)
                {
                    try
                    {
                        // The list is passed to ResetDeviceIpList and then assigned back, so any
                        // change made to it reaches the job's deviceIpList.
                        List<string> checkedDeviceIpList = systemUpgradeOfJobs.deviceIpList!;
                        DeviceApi.ResetDeviceIpList(checkedDeviceIpList);
                        systemUpgradeOfJobs.deviceIpList = checkedDeviceIpList;
                        
                        AbstractJobs parametersOfJobs = systemUpgradeOfJobs;

                        Setting.SetLogPath();

                        var folderName = Setting._TaskFolder;
                        Directory.CreateDirectory(folderName);

                        // The callback is set on the shared instance before SetJob, so status
                        // updates are broadcast through WebSocketHandler.wsJobStatus.
                        SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                        SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);

                        // 200 with an empty body is returned as soon as SetJob returns.
                        return StatusCode(200, "");
                    }
                    catch (Exception ex)
                    {
                        ErrorData paraData = new ErrorData();
                        paraData.error = new Error();
                        paraData.error.message = "System Upgrade: Unknown Error";
                        paraData.error.exception = ex.ToString();
                        paraData.error.code = 400;
                        return StatusCode(400, paraData);
                    }
                }
            }
        }
