/*
 * Reports how many WebSocket connections the shared WebSocketHandler currently holds, through a
 * GET on the ConnectController route. The count is wrapped in a data object, so the JSON takes the
 * shape data.webSocketConnectNumber.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.SwaggerGen;
using Selmeria.Device.Control;
using Selmeria.Device.Scanning;

namespace DeviceSearchUtility.Controllers
{
    [ApiController]
    [Route("api/v1/utility/[controller]")]
    public class DSUG2Controller : ControllerBase
    {
        public class ResponseConnectCount
        {
            public ResponseConnectCountData data { get; set; }
        }

        public class ResponseConnectCountData
        {
            public int webSocketConnectNumber { get; set; }
        }
        
        /// <summary>
        /// get utility info
        /// </summary>
        [HttpGet("ConnectController")]
        [ProducesResponseType(typeof(ResponseConnectCount), 200)]
        public ObjectResult GetUtilityInfo()
        {
            ResponseConnectCount response = new ResponseConnectCount();
            response.data = new ResponseConnectCountData();
            response.data.webSocketConnectNumber = 0;
            // The count stays 0 when the WebSockets collection is null, so the action still
            // returns 200 and does not throw.
            if (WebSocketHandler.WebSockets != null)
                response.data.webSocketConnectNumber = WebSocketHandler.WebSockets.Count;
            return StatusCode(200, response);
        }
    }
}
