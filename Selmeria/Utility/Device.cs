/*
 * Reads a gateway's general configuration (firmware and software versions) through DeviceApi,
 * retrying while the device is not ready yet (401, 404 or 502).
 */
using Newtonsoft.Json;

namespace Selmeria.Utility
{
    /// <summary>
    /// Same retry loop as the TPEInformation version, but it returns the HTTP status and the parsed
    /// configuration instead of a version number.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// generalConfigurationData is assigned only on a 200 response, so on every other path it
        /// keeps the value the caller passed in. isToken is passed through unchanged to Execute.
        /// </summary>
        public static int GetCurrentFirmwareVersion(string ipAddress, ref int statusCode, ref GeneralConfigurationData generalConfigurationData, Login deviceLogin, bool isToken)
        {
            string responseString = string.Empty;
            DeviceTask task = new DeviceTask { method = "GET", path = "/api/v1/device/general" };
            int tryCount = 0;
            statusCode = 0;
            try
            {
                do
                {
                    new DeviceApi(deviceLogin, ipAddress).Execute(task, ref statusCode, ref responseString, isToken);
                    if (statusCode == (int)System.Net.HttpStatusCode.OK)
                    {
                        generalConfigurationData = JsonConvert.DeserializeObject<GeneralConfigurationData>(responseString);
                        break;
                    }
                    // No response (0) or a server error (500) ends the loop at once, without
                    // waiting.
                    if (statusCode == 0 || statusCode == 500)
                    {
                        break;
                    }
                    // Other statuses wait 10 s. Only 401, 404 and 502 loop again, up to six
                    // attempts in all, so any other status ends after this single wait.
                    Thread.Sleep(10000);
                    tryCount++;
                } while (tryCount <= 5 && (statusCode == 401 || statusCode == 404 || statusCode == 502));
            }
            catch (Exception ex)
            {
                // An exception, for example invalid JSON in a 200 response, reports 400 instead of
                // the status that was received.
                statusCode = 400;
                Console.WriteLine("Get Current Firmware Version Exception : {0}", ex);
            }
            return statusCode;
        }
    }
}
