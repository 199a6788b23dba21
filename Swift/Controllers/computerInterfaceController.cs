/*
 * Exposes an HTTP API for reading and setting a device's computer interface (serial port, DIO and
 * push buttons). Each GET request builds a new task object, assigns the serial number and the
 * status callback, then calls PrepareTask before ExecuteConfigTask. It returns either the object's
 * result data or its error data. The POST endpoints hand a job to the shared
 * SwiftGlobalValues.setJobUCO and reply 200 as soon as SetJob returns, and job status is reported
 * through WebSocketHandler.wsJobStatus. All endpoints turn any exception into a 400 response that
 * carries the exception text.
 */
using System;
using System.Collections.Generic;
using Selmeria.Device.ComputerInterface;
using Selmeria.Device.Ethernet;
using Selmeria.Device.Job;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.Scanning;
using Selmeria.Device.Swift;
using Selmeria.Utility;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Selmeria.Device.TPEInformation;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using DeviceApi = Selmeria.Utility.DeviceApi;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;


    namespace Swift.Controllers   {
    /// <summary>
    /// ASP.NET Core replaces the [controller] token with the class name minus its "Controller"
    /// suffix, so every route here is under api/v1/utility/computerInterface.
    /// </summary>
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class computerInterfaceController : ControllerBase
    {
        /// <summary>
        /// Get serial port settings of selmeria port.
        /// </summary>
        /// <param name="serialNumber">Device Serial Number</param>
        /// <returns></returns>
        [HttpGet("serialPort/{serialNumber}")]
        public ObjectResult GetSerialPort(string serialNumber)
        {
            try
            {
                #region 建立資料夾

                // Directory.CreateDirectory does nothing if the folder already exists, so running
                // this on every request is harmless. It makes sure the task folder is there before
                // the task runs.
                string taskFolder = Setting._TaskFolder; //建立存放Task資料夾
                System.IO.Directory.CreateDirectory(taskFolder);

                #endregion

                GetSerialPortUCO getSerialPortUCO = new GetSerialPortUCO();
                getSerialPortUCO.serialNumber = serialNumber;

                // The status callback has to be set before PrepareTask and ExecuteConfigTask so
                // that progress during the run reaches WebSocketHandler.wsJobStatus.
                getSerialPortUCO._StatusCallBack = new GetSerialPortUCO.StatusCallBack(WebSocketHandler.wsJobStatus);
                ISettingComputerInterfaceBehavior settingBehavior = getSerialPortUCO;

                // The calls are made through the ISettingComputerInterfaceBehavior interface, and
                // PrepareTask must come before ExecuteConfigTask. This read-only query passes no
                // job data, hence the null and zero arguments.
                settingBehavior.PrepareTask(null, null);

                int statusCode = settingBehavior.ExecuteConfigTask(null, 0, 0, null); //執行step

                // Error
                var errorData = getSerialPortUCO.GetErrorData();
                // Error data wins over the returned status code. If an error was recorded, its own
                // code becomes the HTTP status and the error object becomes the body.
                if (errorData.error != null)
                    return StatusCode(errorData.error.code, errorData);

                // With no error, the code from ExecuteConfigTask is used as the HTTP status and
                // the body is the parsed serial port settings.
                return StatusCode(statusCode, getSerialPortUCO.serialPortRoot);
            }
            catch (Exception e)
            {
                // An exception anywhere above, including during folder creation, is logged. The
                // caller gets a 400 with a fixed message plus the full exception text.
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();

                Setting._logger.LogEvent("Get Serial: Unknown Error : {0}", e);
                errorData.error.message = "Get Serial: Unknown Error";

                errorData.error.exception = e.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
        }

        /// <summary>
        /// Get dio settings of selmeria port.
        /// </summary>
        /// <param name="serialNumber">Device Serial Number</param>
        /// <returns></returns>
        [HttpGet("dio/{serialNumber}")]
        public ObjectResult GetDIO(string serialNumber)
        {
            try
            {
                #region 建立資料夾

                string taskFolder = Setting._TaskFolder; //建立存放Task資料夾
                System.IO.Directory.CreateDirectory(taskFolder);

                #endregion

                // A new GetDIOUCO is created for each request, so no task state is carried over
                // between calls.
                GetDIOUCO getDIOUCO = new GetDIOUCO();
                getDIOUCO.serialNumber = serialNumber;

                getDIOUCO._StatusCallBack = new GetDIOUCO.StatusCallBack(WebSocketHandler.wsJobStatus);
                ISettingComputerInterfaceBehavior settingBehavior = getDIOUCO;

                settingBehavior.PrepareTask(null, null);

                int statusCode = settingBehavior.ExecuteConfigTask(null, 0, 0, null); //執行step

                // Error
                var errorData = getDIOUCO.GetErrorData();
                if (errorData.error != null)
                    return StatusCode(errorData.error.code, errorData);

                // The body is the DIO settings gathered by the task, and the HTTP status is the
                // task's own code.
                return StatusCode(statusCode, getDIOUCO.dioRoot);
            }
            catch (Exception e)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                Setting._logger.LogEvent("Get Serial: Unknown Error : {0}", e);
                errorData.error.message = "Get Serial: Unknown Error";

                errorData.error.exception = e.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
        }

        /// <summary>
        /// Get push buttons settings of selmeria port.
        /// </summary>
        /// <param name="serialNumber">Device Serial Number</param>
        /// <returns></returns>
        [HttpGet("pushButton/{serialNumber}")]
        public ObjectResult GetButtons(string serialNumber)
        {
            try
            {
                #region 建立資料夾

                string taskFolder = Setting._TaskFolder; //建立存放Task資料夾
                System.IO.Directory.CreateDirectory(taskFolder);

                #endregion

                GetButtonsUCO getButtonsUCO = new GetButtonsUCO();
                getButtonsUCO.serialNumber = serialNumber;

                getButtonsUCO._StatusCallBack = new GetButtonsUCO.StatusCallBack(WebSocketHandler.wsJobStatus);
                ISettingComputerInterfaceBehavior settingBehavior = getButtonsUCO;

                settingBehavior.PrepareTask(null, null);

                int statusCode = settingBehavior.ExecuteConfigTask(null, 0, 0, null); //執行step
                // A 404 from the task is reported as 200. For example, if ExecuteConfigTask
                // returns 404 and no error is recorded, the client gets 200 with buttonsReturn as
                // the body. Error data found below still overrides this.
                if (statusCode == StatusCodes.Status404NotFound)
                    statusCode = StatusCodes.Status200OK;

                // Error
                var errorData = getButtonsUCO.GetErrorData();
                if (errorData.error != null)
                    return StatusCode(errorData.error.code, errorData);

                return StatusCode(statusCode, getButtonsUCO.buttonsReturn);
            }
            catch (Exception e)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                Setting._logger.LogEvent("Get Serial: Unknown Error : {0}", e);
                errorData.error.message = "Get Serial: Unknown Error";

                errorData.error.exception = e.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
        }

        /// <summary>
        /// Plain POST on the base route, which queues a computer interface settings job.
        /// </summary>
        [HttpPost]
        public ObjectResult PostComputerInterfaceAsync(ComputerInterfaceOfJobs computerInterfaceOfJobs)
        {
            try
            {
                // The IP list is passed to DeviceApi.ResetDeviceIpList and then stored back on the
                // job, so the job carries the list as it stands after that call.
                List<string> deviceIpList = computerInterfaceOfJobs.deviceIpList;
                DeviceApi.ResetDeviceIpList(deviceIpList);
                computerInterfaceOfJobs.deviceIpList = deviceIpList;

                AbstractJobs abstractJobs = computerInterfaceOfJobs;

                // The log path is set before the job starts, so that logging during the job goes
                // to it.
                Setting.SetLogPath();

                #region 建立資料夾

                string taskFolder = Setting._TaskFolder; //建立存放Task資料夾
                System.IO.Directory.CreateDirectory(taskFolder);

                #endregion

                // setJobUCO is a single shared instance, so each request replaces its callback
                // before calling SetJob.
                SwiftGlobalValues.setJobUCO._jobStatusCallBack = new SetJobUCO.JobStatusCallBack(WebSocketHandler.wsJobStatus);
                SwiftGlobalValues.setJobUCO.SetJob(abstractJobs);

                // The 200 only confirms that SetJob returned without throwing. Job outcome is
                // reported through the status callback, not in this response.
                return StatusCode(200, "");
            }
            catch (Exception e)
            {
                // The error text comes from the exception. Unlike the GET handlers, nothing is
                // written to Setting._logger here.
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.message = "ComputerInterface Setting: Unknown Error";

                errorData.error.exception = e.ToString();

                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
        }

        /// <summary>
        /// Reset the device to default values.
        /// </summary>
        /// <param name="resetDefaultOfJobs"></param>
        /// <returns></returns>
        [HttpPost("reset-default")]
        public ObjectResult PostResetDefaultAsync(ResetDefaultOfJobs resetDefaultOfJobs)
        {
            try
            {
                // The reset job goes through the same shared SetJob path as the settings POST.
                // This handler touches neither the device IP list nor the task folder.
                AbstractJobs abstractJobs = resetDefaultOfJobs;

                Setting.SetLogPath();
                SwiftGlobalValues.setJobUCO._jobStatusCallBack = new SetJobUCO.JobStatusCallBack(WebSocketHandler.wsJobStatus);
                SwiftGlobalValues.setJobUCO.SetJob(abstractJobs);

                // As with the settings POST, the empty 200 only means the job was handed to
                // SetJob.
                return StatusCode(200, "");
            }
            catch (Exception e)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.message = "Reset Default: Unknown Error";

                errorData.error.exception = e.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
        }
    }
}
