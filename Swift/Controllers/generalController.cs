/*
 * Serves a GET endpoint that returns general device information for the Swift utility type, taken
 * from the shared eligible device list. Any exception is logged and returned as an error body with
 * status 400.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.GeneralInformation;
using Selmeria.Device.Job;
using Setting = Selmeria.Device.Job.Setting;

namespace Swift.Controllers;


[Route("api/v1/utility/[controller]")]
[ApiController]
public class generalController  : ControllerBase
{
    [HttpGet()]
    [ProducesResponseType(typeof(GeneralData), StatusCodes.Status200OK)]
    public ObjectResult Get()
    {
    
        try
        {


        
            // The utility type goes in as its enum name string, and the result becomes the 200
            // body as is.
            var general = Selmeria.Utility.GeneralUCO.GetGeneral(Setting._GeneralEligibleDeviceList, UtilityType.Swift.ToString());
            return StatusCode(200, general);

        }
        catch (Exception e)
        {
            
            ErrorData dataError = new ErrorData();
            dataError.error = new Error();
            Setting._logger.LogEvent("General: Unknown Error : {0}", e);

            dataError.error.message = "General: Unknown Error";
            dataError.error.exception = e.ToString();
            // Matches the HTTP status passed below.
            dataError.error.code = 400;

            return StatusCode(400, dataError);
        }
    }
}
