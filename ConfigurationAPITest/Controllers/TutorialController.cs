/*
 * Reads and stores the flag that tells the client whether to show its tutorial. GET loads the
 * eligible-device configuration for the current utility type, copies its upgrade timeout into
 * GlobalSettings as a side effect, and returns only showTutorial. PUT hands the posted Tutorial to
 * TutorialUCO and echoes it back. On failure both log the exception and return 400, with the error
 * key and text set on the message itself while data stays an empty ErrorData.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.AIGQuickON;
using Selmeria.Device.Scanning;
using Selmeria.Utility;

namespace ConfigurationAPITest.Controllers
{
    [ApiController]
    [Route("api/v1/utility/tutorial")]
    public class TutorialController : ControllerBase
    {
        [HttpGet]
        [ProducesResponseType(typeof(TutorialData), 200)]
        public IActionResult Get()
        {
            try
            {
                EligibleDeviceRoot eligibleDeviceRoot = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                // A zero timeout in the configuration leaves the global value untouched: a
                // configured 600 replaces it, while 0 keeps whatever timeout was already set.
                if(eligibleDeviceRoot.data.upgradetimeOut != 0) GlobalSettings._upgradetimeOut = eligibleDeviceRoot.data.upgradetimeOut;
                TutorialData tutorialData = new TutorialData();
                tutorialData.data = new Tutorial();
                // Only showTutorial is copied from the configuration; none of the other
                // configuration data reaches the response.
                tutorialData.data.showTutorial = eligibleDeviceRoot.data.showTutorial;
                return StatusCode(200, tutorialData);
            }
            catch (Exception getTutorialException)
            {
                Message message = new Message();
                message.data = new ErrorData();
                GlobalSettings._logger.LogEvent("Get Tutorial: Unknown Error : {0}",getTutorialException);
                message.key = "GET_TUTORIAL_UNKNOWN_ERROR";
                message.value = "Get Tutorial: Unknown Error";
                return StatusCode(400, message);
            }
        }
        [HttpPut]
        public ObjectResult Put(Tutorial tutorial)
        {
            try
            {
                // The response is the same Tutorial object the caller sent, returned only after
                // SetTutorial finished without throwing.
                TutorialUCO.SetTutorial(tutorial);
                TutorialData tutorialData = new TutorialData();
                tutorialData.data = tutorial;
                return StatusCode(200,tutorialData);
            }
            catch(Exception putTutorialException)
            {
                Message message = new Message();
                message.data = new ErrorData();
                GlobalSettings._logger.LogEvent("Put Tutorial: Unknown Error : {0}",putTutorialException);
                message.key = "PUT_TUTORIAL_UNKNOWN_ERROR";
                message.value = "Put Tutorial: Unknown Error";
                return StatusCode(400,message);
            }
        }
    }
}
