using Com.Selmeria.UAPro.Helpers;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Diagnostics;
using System.Net;


namespace Selmeria.Utility
{

    public class LoginDevice
    {
        /// <summary>
        /// deviceToken and flagPwdChange keep their incoming values unless the body contains
        /// "token" and parses to a Root with non-null data.
        /// </summary>
        public static int GetLogin(Login loginInfo, string ipAddress, string restRequest, ref string deviceToken, ref Boolean flagPwdChange)
        {
            var statusCode = 0;

            try
            {
                string requestString = string.Empty;
                var requestParamString = JsonConvert.SerializeObject(loginInfo, Formatting.Indented);

                Certificates.GetCertificatesAutomatically();

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                System.Net.ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
                {
                    return true;
                };

                // Web Server URL
                requestString = string.Format("https://{0}", ipAddress);

                System.Net.Http.HttpClientHandler clientHandler = new System.Net.Http.HttpClientHandler();
                clientHandler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => { return true; };

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                System.Net.ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
                {
                    return true;
                };

                // Restful web service information
                RestSharp.RestClientOptions options = new RestSharp.RestClientOptions(requestString)
                {
                    ConfigureMessageHandler = handler => clientHandler,
                };
                RestSharp.RestClient client = new RestClient(options);
                // Login UAP-RMM server
                RestSharp.RestRequest request = new RestSharp.RestRequest(restRequest, RestSharp.Method.Post);
                request.RequestFormat = RestSharp.DataFormat.Json;
                // Caps each login attempt at three seconds.
                request.Timeout = TimeSpan.FromSeconds(3);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", "Bearer ");
                request.AddParameter("application/json", requestParamString, RestSharp.ParameterType.RequestBody);
                RestSharp.RestResponse restResponse = client.Execute(request);

                // Get access token from web response
                var restContent = restResponse.Content;

                // The substring test is case-sensitive and matches "token" anywhere in the body,
                // error text included, so parsing decides whether data is present.
                if (restContent != null &&
                    restContent.IndexOf("token") != -1)
                {
                    Root deviceInfo = JsonConvert.DeserializeObject<Root>(restContent);
                    if (deviceInfo?.data != null)
                    {
                        deviceToken = deviceInfo.data.token;

                        // Only the exact string "[passwordMustChange]" sets the flag; any other
                        // value or a missing user clears it.
                        if (deviceInfo.data.user?.flag == "[passwordMustChange]") flagPwdChange = true;
                        else flagPwdChange = false;
                    }


                }

                // Returned whether or not a token was found, so a 401 reply still yields 401 with
                // the ref arguments untouched.
                statusCode = (int)restResponse.StatusCode;
            }
            catch (System.Net.WebException error)
            {
                HttpWebResponse response = (HttpWebResponse)error.Response;
                if (response != null)
                {
                    // statusCode stays 0 when the exception carries no response, such as after a
                    // connection failure.
                    statusCode = ((int)response.StatusCode);
                }
                Debug.WriteLine(string.Format("Get access token for {0}...Fail (exception code = {1})", ipAddress, statusCode));

            }

            return statusCode;

        }
    }


}
