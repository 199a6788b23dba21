/*
 * Reads and sets network protocol options on devices. The SNMP and mDNS GETs follow one pattern:
 * set serialNumber on a get object, call PrepareTask then ExecuteProtocolTask through
 * ISettingProtocolBehavior, and return either the object's recorded error or its result. The POST
 * passes a ProtocolOfJobs IP list through DeviceApi.ResetDeviceIpList and queues the job on the
 * shared SwiftGlobalValues.setJobUCO. Exceptions become a 400 with ErrorData, and only the GETs
 * log them.
 */
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.Job;
using Selmeria.Device.Protocol;
using Selmeria.Device.Swift;
using Selmeria.Utility;
using Selmeria.Device.TPEInformation;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using DeviceApi = Selmeria.Utility.DeviceApi;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Swift.Controllers
{
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class protocolController : ControllerBase
    {
        [HttpGet("snmp/{serialNumber}")]
        public ObjectResult GetSnmp(string serialNumber)
        {
            try
            {

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                GetSNMPUCO getSNMPUCO = new GetSNMPUCO();
                getSNMPUCO.serialNumber = serialNumber;
                ISettingProtocolBehavior settingBehavior = getSNMPUCO;
                settingBehavior.PrepareTask(null, null);
                // The code returned by ExecuteProtocolTask becomes the status of a successful
                // reply, instead of a fixed 200.
                var statusCode = settingBehavior.ExecuteProtocolTask(null, 0, 0, null);

                ErrorData errorData = getSNMPUCO.GetErrorData();

                // A recorded error takes precedence, and its own code is sent as the status.
                if (errorData.error != null)
                    return StatusCode(errorData.error.code, errorData);

                return StatusCode(statusCode, getSNMPUCO.getSNMPRoot);
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                Setting._logger.LogEvent("Get SNMP: Unknown Error : {0}",ex);
                paraData.error.message = "Get SNMP: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }

        [HttpGet("mdns/{serialNumber}")]
        public ObjectResult GetMdns(string serialNumber)
        {
            try
            {

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                GetMdnsUCO getMdnsUCO = new GetMdnsUCO();
                getMdnsUCO.serialNumber = serialNumber;
                ISettingProtocolBehavior settingBehavior = getMdnsUCO;
                settingBehavior.PrepareTask(null, null);
                // Same sequence as the SNMP read: serialNumber first, then PrepareTask and
                // ExecuteProtocolTask with null and zero arguments, and the returned code becomes
                // the success status.
                var statusCode = settingBehavior.ExecuteProtocolTask(null, 0, 0, null);

                ErrorData errorData = getMdnsUCO.GetErrorData();

                if (errorData.error != null)
                    return StatusCode(errorData.error.code, errorData);

                return StatusCode(statusCode, getMdnsUCO.getMdnsRoot);
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                Setting._logger.LogEvent("Get Mdns: Unknown Error : {0}",ex);
                paraData.error.message = "Get Mdns: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }

        [HttpPost]
        public ObjectResult PostProtocol(ProtocolOfJobs protocolOfJobs)
        {
            try
            {
                // The ! only silences the nullable warning, so a null list still reaches
                // ResetDeviceIpList; the same instance is put back on the job, which therefore
                // sees the list as that call leaves it.
                List<string> checkedDeviceIpList = protocolOfJobs.deviceIpList!;
                DeviceApi.ResetDeviceIpList(checkedDeviceIpList);
                protocolOfJobs.deviceIpList = checkedDeviceIpList;
                
                AbstractJobs parametersOfJobs = protocolOfJobs;

                Setting.SetLogPath();

                string folderName = Setting._TaskFolder;
                Directory.CreateDirectory(folderName);

                // The status callback is set on the shared job object right before SetJob, on
                // every request.
                SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);

                // The 200 with an empty body is sent once SetJob returns; job status goes out
                // through the WebSocket callback.
                return StatusCode(200,"");
            }
            catch (Exception ex)
            {
                ErrorData paraData = new ErrorData();
                paraData.error = new Error();
                paraData.error.message = "Protocol  Setting: Unknown Error";
                paraData.error.exception = ex.ToString();
                paraData.error.code = 400;
                return StatusCode(400, paraData);
            }
        }
    }

}
