using System;
using RestSharp;
using Newtonsoft.Json;
using System.Net;
using System.Diagnostics;
using System.Net.Http;

namespace Selmeria.Utility
{
    public class LoginDevice
    {

        public static int GetLogin(Login loginInfo, string ipAddress, string restRequest, ref string deviceToken, ref bool flagPwdChange)
        {
            int httpStatus = 0;
            string url_login = "";

            try
            {

                var jsonBody = JsonConvert.SerializeObject(loginInfo, Newtonsoft.Json.Formatting.Indented);
                Certificates.GetCertificatesAutomatically();


                url_login = string.Format("https://{0}", ipAddress);
                var optionsLogin = new RestClientOptions(url_login)
                {
                    ConfigureMessageHandler = handler => GlobalSettings._clientHandler
                };

                var clientLogin = new RestClient(optionsLogin);
                var requestLogin = new RestRequest(restRequest, Method.Post);

                requestLogin.RequestFormat = RestSharp.DataFormat.Json;
                // Caps each attempt at three seconds.
                requestLogin.Timeout = TimeSpan.FromSeconds(3);
                requestLogin.AddHeader("Content-Type", "application/json");
                requestLogin.AddHeader("Authorization", "Bearer ");
                requestLogin.AddParameter("application/json", jsonBody, ParameterType.RequestBody);
                
                RestResponse restResponseLogin = clientLogin.Execute(requestLogin);


                // get access token successfully
                string content = restResponseLogin.Content;

                

                // The token is read only when the body contains "token"; otherwise the ref
                // arguments keep their incoming values.
                if (content != null)
                    if (content?.IndexOf("token") != -1)
                    {
                        Root item = JsonConvert.DeserializeObject<Root>(content);
                        if (item?.data != null)
                        {
                            deviceToken = item.data.token;
                            // flagPwdChange is true only for the exact flag
                            // "[passwordMustChange]"; a missing user or any other flag sets it
                            // false.
                            if (item.data.user?.flag == "[passwordMustChange]") flagPwdChange = true;
                            else flagPwdChange = false;
                        }
                    }
                // Returned even when no token was read, so a 401 reply yields 401 with deviceToken
                // unchanged.
                httpStatus = (int)restResponseLogin.StatusCode;

            }
            catch (WebException e) // handle HTTP status code
            {
                // "as" leaves null for a non-HTTP response, and then the status stays 0. Other
                // exception types are not caught here and reach the caller.
                HttpWebResponse errResponse = e.Response as HttpWebResponse;
                if (errResponse != null)
                {
                    httpStatus = (int)errResponse.StatusCode;
                }
                Debug.WriteLine(string.Format("Get access token for {0}...Fail (exception code = {1})", ipAddress, httpStatus));
            }
            return httpStatus;

        }

    }



}
