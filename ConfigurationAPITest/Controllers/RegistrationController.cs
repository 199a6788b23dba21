/*
 * Handles POST requests by passing the body to the device registration server validation, then
 * answering with that result and the status code held on a status object shared with the call.
 */
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.Registration;
namespace ConfigurationAPITest.Controllers
{

    [Route("api/v1/utility/registration")]
    [ApiController]
    public class RegistrationController : ControllerBase
    {
        [HttpPost]
        public async Task<ObjectResult> PostAsync(ParameterForCloudServerValidation parameterForCloudServerValidation)
        {
            DeviceRegistrationUCO.StatusCodeObject statusCodeObject = new DeviceRegistrationUCO.StatusCodeObject();
            dynamic result = await DeviceRegistrationUCO.ServerValidateAsync(parameterForCloudServerValidation, statusCodeObject);

            // The status code is read only after the await, so any value the validation call
            // stored on the shared object is the one sent.
            return StatusCode(statusCodeObject.statusCode, result);
        }
    }
}
