/*
 * Handles a POST request by passing its body to DeviceRegistrationUCO.ServerValidateAsync and
 * replying with that call's result and status code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.Registration;
using System.Net.Http;
using System.Threading.Tasks;

namespace ConfigurationAPITest.Controllers
{
    [Route("api/v1/utility/registration")]
    [ApiController]
    public class RegistrationController : ControllerBase
    {
        [HttpPost]
        public async Task<ObjectResult> PostAsync(ParameterForCloudServerValidation parameterForCloudServerValidation)
        {
            // The response status is read from this object's statusCode after the await, so it is
            // whatever value the object holds once validation returns.
            var statusCodeObject = new DeviceRegistrationUCO.StatusCodeObject();
            var result = await DeviceRegistrationUCO.ServerValidateAsync(parameterForCloudServerValidation, statusCodeObject);

            return StatusCode(statusCodeObject.statusCode, result);


        }
    }
}
