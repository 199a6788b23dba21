/*
 * Logs in to a device over HTTPS by posting serialized credentials with RestSharp, then stores the
 * returned token and user id for later calls.
 */
using Selmeria.Utility;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Net;
using System.Threading;

namespace Selmeria.Device.MemPlatformInfo
{
    public class MemLoginDevice
    {
        /// <summary>
        /// Returns the HTTP status as an int. deviceToken and loginInfo.id change only when the
        /// reply text contains "token"; if that text lacks data or user, the dereference throws and
        /// the general catch returns 400. A WebException yields its response status, or 0 when it
        /// has none.
        /// </summary>
        public static int GetLogin(Login loginInfo, string ipAddress, string restRequest, ref string deviceToken)
        {
            int response = 0;
            try
            {
                string result = string.Empty;
                string jsonbody = JsonConvert.SerializeObject(loginInfo, Newtonsoft.Json.Formatting.Indented);
                // Called before the client is built; the client then sends through the shared
                // Setting._clientHandler.
                Certificates.GetCertificatesAutomatically();
                var options = new RestClientOptions(string.Format("https://{0}", ipAddress))
                {
                    ConfigureMessageHandler = (handler) =>
                    {
                        return Setting._clientHandler;
                    }
                };
                var client = new RestClient(options);
                var request = new RestRequest(restRequest, Method.Post);
                request.RequestFormat = DataFormat.Json;
                request.Timeout = TimeSpan.FromSeconds(10);

                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", "Bearer ");
                request.AddParameter("application/json", jsonbody, ParameterType.RequestBody);
                var content = client.Execute(request);
                result = content.Content;
                if (result != null && (result.IndexOf("token") != -1))
                {
                    // The body is deserialized twice, once for each value copied out.
                    deviceToken = JsonConvert.DeserializeObject<Root>(result).data.token;
                    loginInfo.id = JsonConvert.DeserializeObject<Root>(result).data.user.id;
                }
                // Set even when no token was found, so callers must check the code as well as the
                // token.
                response = (int)content.StatusCode;
            }
            catch (WebException ex)
            {
                var contentResult = (HttpWebResponse)ex.Response;

                if (contentResult != null)
                {
                    response = (int)contentResult.StatusCode;
                }
            }
            catch (Exception ex)
            {
                response = 400;
            }
            return response;
        }
    }
}
