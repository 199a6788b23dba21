/*
 * Reads and writes preference settings through a new DsPreferenceUCO for each request, always
 * under the "DSU" key. The controller itself keeps no state, so the settings persist only as far
 * as DsPreferenceUCO stores them. GET fills a ResponsePreference that is passed by reference. The
 * three POST actions write general preferences, page columns or the per-page item count, and each
 * returns 200 with an empty string body.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.SwaggerGen;
using Selmeria.Device.Preference;

namespace DeviceSearchUtility.Controllers
{
    [ApiController]
    [Route("api/v1/utility/[controller]")]
    public class PreferencesController : ControllerBase
    {
        /// <summary>
        /// get preferences
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(Selmeria.Device.Preference.ResponsePreference), 200)]
        public ObjectResult GetPreferences()
        {
            DsPreferenceUCO dsPreferenceUCO = new DsPreferenceUCO();
            ResponsePreference response = new ResponsePreference();
            // GetPreferenceSetting fills the response object in place through the ref parameter,
            // and that filled object is what gets returned.
            dsPreferenceUCO.GetPreferenceSetting(ref response, "DSU");
            return StatusCode(200, response);
        }

        /// <summary>
        /// Preferences
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [ProducesResponseType(200)]
        public ObjectResult PostPreferences([FromBody] RequestPreference request)
        {
            DsPreferenceUCO dsPreferenceUCO = new DsPreferenceUCO();
            dsPreferenceUCO.SetPreferenceSetting(request, "DSU");
            return StatusCode(200, "");
        }


        /// <summary>
        /// Add page items 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("page/columns")]
        [ProducesResponseType(200)]
        public ObjectResult PostPageColumns([FromBody] PageColumns request)
        {
            DsPreferenceUCO dsPreferenceUCO = new DsPreferenceUCO();
            // The columns are written under the same "DSU" key that GetPreferences reads.
            dsPreferenceUCO.WritePageColumnsSetting(request, "DSU");
            return StatusCode(200, "");
        }

        /// <summary>
        /// Set per page item count
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("page/count")]
        [ProducesResponseType(200)]
        public ObjectResult PostPageItems([FromBody] PerPageItems request)
        {
            // Both bounds are inclusive. A count of 1 or 100 passes, while 0 or 101 returns 400
            // with this message before anything is written.
            if (request.count < 1 || request.count > 100)
            {
                return BadRequest("count must be between 1 and 100.");
            }
            DsPreferenceUCO dsPreferenceUCO = new DsPreferenceUCO();
            dsPreferenceUCO.WritePagePerItemsSetting(request, "DSU");
            return StatusCode(200, "");
        }
    }
}
