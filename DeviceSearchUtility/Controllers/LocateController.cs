/*
 * Accepts a POST with a locate flag and a device address and passes both to a LocateUCO that has a
 * new DsLocateBehavior attached. The response echoes the request's IP and MAC addresses with code
 * 0. The only output of the Locate call is the message it writes back by reference, which is
 * copied into the result.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.SwaggerGen;
using Selmeria.Device.TPEInformation;
using Selmeria.Device.Control;
using ResultSchema = Selmeria.Device.TPEInformation.IDDResultSchema;

namespace DeviceSearchUtility.Controllers
{
    [ApiController]
    [Route("api/v1/utility/[controller]")]

    public class LocateController : ControllerBase
    {
        public class RequestLocate
        {
            public bool locateOption { get; set; }
            public IDDDeviceAddress deviceAddress { get; set; }
        }

        public class ResponseLocate
        {
            public ResponseLocateData data { get; set; }
        }

        public class ResponseLocateData
        {
            public ResultSchema result { get; set; }
        }

        /// <summary>
        /// locate device
        /// </summary>

        [HttpPost]
        [ProducesResponseType(typeof(ResponseLocate), 200)]

        public async Task<ObjectResult> LocateDevice([FromBody] RequestLocate request)
        {
            LocateUCO locateUCO = new LocateUCO();
            DsLocateBehavior dsLocateBehavior = new DsLocateBehavior();
            // The behavior is attached to the use case before Locate is called, and each request
            // gets its own pair of objects.
            locateUCO.dsLocateBehavior = dsLocateBehavior;
            // A request with a null deviceAddress throws a NullReferenceException here, before
            // Locate runs.
            ResponseLocate response = new ResponseLocate()
            {
                data = new ResponseLocateData()
                {
                    result = new ResultSchema()
                    {
                        ipAddress = request.deviceAddress.ipAddress,
                        macAddress = request.deviceAddress.macAddress,
                        message = "",
                        code = 0
                    }
                }
            };
            // The message starts empty and Locate overwrites it by reference. The code field stays
            // 0 and the status stays 200 whatever Locate reports, so callers must read the message
            // to learn the outcome.
            string message = "";
            locateUCO.Locate(request.locateOption, request.deviceAddress, ref message);
            response.data.result.message = message;
            return StatusCode(200, response);
        }
    }
}
