/*
 * Returns the device list held by the static DsList, wrapped in an IDDDeviceListResponse envelope
 * under data.deviceList, always with status 200.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.SwaggerGen;
using Selmeria.Device.TPEInformation;
using Selmeria.Device.Scanning;


namespace DeviceSearchUtility.Controllers
{
    [ApiController]
    [Route("api/v1/utility/[controller]")]
    public class DeviceListController : ControllerBase
    {
        /// <summary>
        /// Get Device List
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(List<IDDDeviceInfo>), 200)]
        public ObjectResult GetDeviceList()
        {
            IDDDeviceListResponse responseData = new IDDDeviceListResponse();
            responseData.data = new IDDDeviceListData();
            responseData.data.deviceList = new List<IDDDeviceInfo>();
            DsScanDeviceBehavior dsScanDeviceBehavior = new DsScanDeviceBehavior();
            // The empty list created above is replaced by the list DsList returns, so the response
            // carries whatever DsList holds at the moment of the call.
            responseData.data.deviceList = DsList.GetDeviceList();
            return StatusCode(200, responseData);
        }
    }
}
