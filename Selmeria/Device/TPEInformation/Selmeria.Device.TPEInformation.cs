using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using RestSharp;
using Newtonsoft.Json;
using Selmeria.Utility;
namespace Selmeria.Device.TPEInformation
{
    public class LoginDevice
    {
        /// <summary>
        /// Returns 0 when no status is known, because statusCode starts at 0 and a WebException
        /// without a response leaves it there. Other exception types are not caught and reach the
        /// caller. deviceToken is written only when a token is found, so otherwise it keeps the
        /// caller's value.
        /// </summary>
        public static int GetLogin(Login loginInfo, string ipAddress, string restRequest, ref string deviceToken)
        {
            int statusCode = 0;
            try
            {
                string responseString = string.Empty;

                string content = JsonConvert.SerializeObject(loginInfo, Formatting.Indented);
                Selmeria.Utility.Certificates.GetCertificatesAutomatically();

                // Assigns the process-wide ServicePointManager setting, replacing whatever
                // protocol set was enabled before for every later request in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var options = new RestClientOptions(string.Format("https://{0}", ipAddress))
                {
                    ConfigureMessageHandler = handler => Selmeria.Utility.Setting._clientHandler
                };

                var client = new RestClient(options);
                var request = new RestRequest(restRequest, Method.Post);
                request.RequestFormat = DataFormat.Json;
                request.Timeout = TimeSpan.FromSeconds(10);

                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", "Bearer ");
                request.AddParameter("application/json", content, ParameterType.RequestBody, true);

                RestResponse response = client.Execute(request);


                responseString = response.Content;

                // A plain substring test on the raw body: any body containing the word goes on to
                // deserialisation, even if the word sits outside a data.token field.
                if ((responseString != null) && (responseString.IndexOf("token") != -1))
                {
                    var tokenInfo = JsonConvert.DeserializeObject<Root>(responseString);
                    deviceToken = tokenInfo.data.token;
                }
                // Read from the response even when no token was found, so callers can tell a
                // rejected login by its code.
                statusCode = (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                HttpWebResponse httpResponse = (HttpWebResponse)ex.Response;
                if (httpResponse != null) statusCode = (int)httpResponse.StatusCode;
            }
            return statusCode;
        }

    }

    public class Token
    {
        public string token { get; set; }
    }
    public class RolesItem
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string users { get; set; }
    }

    public class User
    {
        public int id { get; set; }
        public string createdAt { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public List<RolesItem> roles { get; set; }
        public string isActive { get; set; }
        public string loginAt { get; set; }
        public string expiredAfter { get; set; }
        public string changedPasswordAt { get; set; }
        public int lastReadLogID { get; set; }
        public List<string> permissions { get; set; }
    }

    public class Data
    {
        public string token { get; set; }
        public User user { get; set; }
    }

    public class Root
    {
        public Data data { get; set; }
    }
}
