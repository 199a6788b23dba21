/*
 * Sends REST calls to a device or hub over HTTPS and sets up the credentials for them. Each
 * constructor fixes ip as the host and fills token and Authorization from one of four sources:
 * given values, a login through LoginDevice.GetLogin, a DeviceInfo's saved token, or a signed
 * token from createToken. Execute then sends one DeviceTask with the header Authorization + token,
 * and GetDeviceTaskList reads such tasks from the steps of a JSON file. ExecuteAWS uploads a
 * provisioning payload with three files, and the static HttpExecute does a plain GET on a full
 * URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Serializers;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.IO;

namespace Selmeria.Utility
{
    public class DeviceApi
    {
        public string ip { get; set; }
        public string token { get; set; }

        public string ek { get; set; }
        public string symmetricKey { get; set; }
        public string regid { get; set; }
        public string env { get; set; }
        public int loginStatus { get; set; }
        /// <summary>
        /// Prefix joined to token in the Authorization header: "Bearer " gives "Bearer abc" for
        /// token abc, while an empty prefix sends the token alone.
        /// </summary>
        public string Authorization { get; set; }
        public DeviceInfo deviceInfo { get; set; }

        /// <summary>
        /// ip stays null here, so Execute needs ip set before it is called.
        /// </summary>
        public DeviceApi(){
            token = string.Empty;
            Authorization = string.Empty;
        }

        /// <summary>
        /// Authorization is empty, so Execute sends the token as the whole header value.
        /// </summary>
        public DeviceApi(string hostname, string token)
        {
            this.ip = hostname;
            this.token = token;
            Authorization = string.Empty;
        }

        /// <summary>
        /// token stays null, and concatenating a null string yields the prefix alone, so Execute
        /// sends "Bearer ".
        /// </summary>
        public DeviceApi(string ip) {
            this.ip = ip;
            this.Authorization = "Bearer ";
        }

        public DeviceApi(Login login, string ip) {
            this.ip = ip;
            this.token = login.token;
            Authorization = "Bearer ";
        }

        /// <summary>
        /// Comparison is case-sensitive, so "Prod" falls to the last branch and gets the same host
        /// as "prod". "dev" and "develop" share a host, and a null env throws
        /// NullReferenceException.
        /// </summary>
        public DeviceApi(string env, Login login) {
            string hostname = string.Empty;
            string _token = string.Empty;
            if (env.Equals("prod") ) hostname="prod.devicehub.example";
            else if (env.Equals("dev") ) hostname="dev.devicehub.example";
            else if (env.Equals("stage")) hostname="stage.devicehub.example";
            else if (env.Equals("develop")) hostname="dev.devicehub.example";
            else if (env.Equals("dlm2")) hostname="10.123.120.35:3001";
            else hostname="prod.devicehub.example";
            bool _needLogin = false;
            // Logs in at /api/v1/login on the chosen host; the token and the needLogin flag come
            // back through the ref arguments, and the flag is not kept.
            LoginDevice.GetLogin(login, hostname, "/api/v1/login", ref _token, ref _needLogin);
            this.ip =  hostname;
            this.token = _token;
            Authorization = "Bearer ";
        }

        public DeviceApi(DeviceInfo deviceInfo, bool newLogin = false) {
            this.deviceInfo = deviceInfo;
            ip = deviceInfo.ipv6Address;
            // With newLogin, the scanning user name and password are sent to /api/v1/auth on the
            // device to get a fresh token. Otherwise the token stored in
            // parameterForDeviceScanning is reused as is.
            if (newLogin) {
                var deviceLogin = new DeviceLogin() {
                    name = deviceInfo.parameterForDeviceScanning.userName,
                    password = deviceInfo.parameterForDeviceScanning.password
                };
                string token = string.Empty;
                bool _needLogin = false;
                LoginDevice.GetLogin(deviceLogin, deviceInfo.ipv6Address, "/api/v1/auth", ref token, ref _needLogin);
                this.token = token;
            } else {
                this.token = deviceInfo.parameterForDeviceScanning.token;
            }
            Authorization =  "Bearer ";
        }

        public DeviceApi(DeviceInfo deviceInfo, Login login) {
            this.deviceInfo = deviceInfo;
            ip = deviceInfo.ipv6Address;
            string _token = string.Empty;
            // This writes the device's saved token into the caller's Login object, so the caller
            // sees the change after construction.
            if(login.token == null)
                login.token = deviceInfo.parameterForDeviceScanning.token;
            this.token = login.token;
            Authorization = "Bearer ";  
        }

        public DeviceApi(string hostname, string keyName, string key)
        {
            SetHost(hostname, keyName, key);
        }

        /// <summary>
        /// Replaces the host and signs a new token valid for 60 seconds. Authorization is emptied
        /// because the signed token is the whole header value.
        /// </summary>
        public void SetHost(string hostname, string keyName, string key)
        {
            ip = hostname;
            string _token = createToken(hostname, keyName, key, 60);
            token = _token;
            Authorization = string.Empty;
        }

        /// <summary>
        /// isToken false sends only the Authorization prefix, with no token. statusCode is reset to
        /// 0 first, and it and content are overwritten with the response values.
        /// </summary>
        public void Execute(DeviceTask deviceTask, ref int statusCode, ref string content, bool isToken = true)
        {
            statusCode = 0;            
            string hostname = string.Empty;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            hostname = string.Format("https://{0}", ip);
            HttpClientHandler clientHandler = new HttpClientHandler();
            clientHandler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) => { return true; };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = (i, x, y, z) => { return true; };

            var option = new RestClientOptions(hostname)
            {
                ConfigureMessageHandler = handler => clientHandler
            };
            

            var client = new RestClient(option);
            // GetMethod compares the method text with exact case, so an unknown method or a
            // lowercase name is sent as GET.
            var request = new RestRequest(deviceTask.path, GetMethod( deviceTask.method));
            request.RequestFormat =DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(300);
            request.AddHeader("Content-Type", "application/json");
            if( isToken ) request.AddHeader("Authorization", Authorization + token);
            else request.AddHeader("Authorization", Authorization);
            // A null payload sends no body, which suits GET and DELETE steps.
            var body = (string)deviceTask.payload;
            if (body != null) request.AddBody(body, "application/json");	
		    // Waits 300 ms before every request, so a list of tasks run in a loop is spaced out.
		    Thread.Sleep(300);
            RestResponse response = client.Execute(request);
            client.Dispose();
            content = response.Content; // Raw content as string  
            statusCode = (int)response.StatusCode;
        }

        /// <summary>
        /// Returns the HTTP status, or 400 when anything in the try block throws; the exception is
        /// written to the debug output and the global logger. The header always uses "Bearer " +
        /// token and ignores the Authorization property.
        /// </summary>
        public int ExecuteAWS(string payload, string caCertFile, string caPkFile, string rootCaCertFile, ref string responseString)
        {
            int statusCode = 0;
            try
            {
                string hostname = string.Empty;
                Certificates.GetCertificatesAutomatically();

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                hostname = string.Format("https://{0}", ip);
                HttpClientHandler clientHandler = new HttpClientHandler();
                clientHandler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) => { return true; };

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = (i, x, y, z) => { return true; };

                var option = new RestClientOptions(hostname)
                {
                    ConfigureMessageHandler = handler => clientHandler
                };

                var client = new RestClient(option);

                var request = new RestRequest("/api/v1/aws", Method.Put);
                request.RequestFormat = DataFormat.Json;
                request.Timeout = TimeSpan.FromSeconds(30);
                // The provisioning text is added as a request-body parameter beside the three
                // files, which are read from the given local paths.
                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddHeader("Authorization", "Bearer " + token);
                request.AddParameter("provisioning", payload, ParameterType.RequestBody, true);                
                request.AddFile("caCertFile", caCertFile, null);
                request.AddFile("caPkFile", caPkFile, null);
                request.AddFile("rootCaCertFile", rootCaCertFile, null);
                RestResponse response = client.Execute(request);
                string content = response.Content; // Raw content as string                
                Debug.WriteLine("Response: {0}",content);
                statusCode = (int)response.StatusCode;
                Debug.WriteLine(string.Format("[Info]:Status code = {0}", statusCode));
            }
            catch (Exception ex) 
            {
                statusCode = 400;
                Debug.WriteLine("Set AWS with certificate file on the target device  Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Set AWS with certificate file on the target device Exception : {0}", ex);
            }
            return statusCode;
        }

        /// <summary>
        /// path is the complete URL, used as the client base with an empty resource, and no
        /// Authorization header is sent.
        /// </summary>
        public static void HttpExecute(string path, ref int statusCode, ref string content)
        {
            statusCode = 0;
            
            string hostname = string.Empty;

            Certificates.GetCertificatesAutomatically();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            hostname = string.Format("{0}", path);
            HttpClientHandler clientHandler = new HttpClientHandler();
            clientHandler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) => { return true; };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = (i, x, y, z) => { return true; };

            var option = new RestClientOptions(hostname)
            {
                ConfigureMessageHandler = handler => clientHandler
            };


            var client = new RestClient(option);
            var request = new RestRequest(string.Empty, Method.Get);

            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(300);
            request.AddHeader("Content-Type", "application/json");
            RestResponse response = client.Execute(request);
            content = response.Content;
            statusCode = (int)response.StatusCode;
        }

        /// <summary>
        /// Maps exact uppercase names only; for example "PATCH" gives Method.Patch, and "patch" or
        /// null falls to Method.Get.
        /// </summary>
        public Method GetMethod(string methodString )
        {
            Method method = Method.Get;

            switch (methodString)
            {
                case "GET":
                    method = Method.Get;
                    break;
                case "POST":
                    method = Method.Post;
                    break;
                case "PUT":
                    method = Method.Put;
                    break;
                case "PATCH":
                    method = Method.Patch;
                    break;
                case "DELETE":
                    method = Method.Delete;
                    break;
                default:
                    method = Method.Get;
                    break;
            }
            return method;
        }


        /// <summary>
        /// Expiry is Unix seconds plus expiryInSeconds: at 1000 seconds past 1970 with 60 it is
        /// 1060. The URL-encoded uri, a newline and 1060 are signed with HMAC-SHA256 under the
        /// base64-decoded key. The result is "SharedAccessSignature
        /// sr=...&amp;sig=...&amp;se=1060", plus &amp;skn=keyName when a key name is given. A key
        /// that is not valid base64 throws FormatException.
        /// </summary>
        public static string createToken(string resourceUri, string keyName, string key, int expiryInSeconds)
        {
            TimeSpan fromEpochStart = DateTime.UtcNow - new DateTime(1970, 1, 1);
            string expiry = Convert.ToString((int)fromEpochStart.TotalSeconds + expiryInSeconds);

            string stringToSign = WebUtility.UrlEncode(resourceUri) + "\n" + expiry;

            HMACSHA256 hmac = new HMACSHA256(Convert.FromBase64String(key));
            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

            var sasToken = String.Format(CultureInfo.InvariantCulture, "SharedAccessSignature sr={0}&sig={1}&se={2}", WebUtility.UrlEncode(resourceUri), WebUtility.UrlEncode(signature), expiry);

            if (!String.IsNullOrEmpty(keyName))
            {
                sasToken += "&skn=" + keyName;
            }

            return sasToken;
        }

        /// <summary>
        /// Only the top-level "steps" key is read. Each step must have target, description, path,
        /// method and post, and post becomes the payload. A missing key throws
        /// KeyNotFoundException, and a JSON null value throws on ToString.
        /// </summary>
        public static List<DeviceTask> GetDeviceTaskList(string jsonFile)
        {
            List<DeviceTask> deviceTaskList = new List<DeviceTask>();
            string jsonString = File.ReadAllText(jsonFile);
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
            foreach (KeyValuePair<string, object> item in data)
            {
                if (item.Key.Equals("steps"))
                {
                    // The step array arrives as a parsed JSON value; its ToString gives JSON text
                    // that is parsed again into dictionaries.
                    var steps = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(item.Value.ToString());
                    foreach (Dictionary<string, object> step in steps)
                    {
                        DeviceTask deviceTask = new DeviceTask();
                        deviceTask.target = step["target"].ToString();
                        deviceTask.description = step["description"].ToString();
                        deviceTask.path = step["path"].ToString();
                        deviceTask.method = step["method"].ToString();
                        deviceTask.payload = step["post"].ToString();
                        deviceTaskList.Add(deviceTask);
                    }
                }
            }
            return deviceTaskList;
        }

        /// <summary>
        /// Only the first element is examined. "[]" empties the list. Text containing "\"]" is
        /// treated as one array string: ["a","b"] loses two characters at each end, giving a","b,
        /// then the quotes are dropped and it is split into a and b. Other contents, an empty list
        /// and null are left unchanged.
        /// </summary>
        public static void ResetDeviceIpList(List<string> deviceListTemp) {
            if (deviceListTemp != null)
            {
                if (deviceListTemp.Count > 0 && deviceListTemp[0].Equals("[]"))
                    deviceListTemp.Clear();
                else if (deviceListTemp.Count > 0 && deviceListTemp[0].Contains("\"]"))
                {
                    string strTemp = deviceListTemp[0];
                    strTemp = strTemp.Substring(2, strTemp.Length - 4).Replace("\"", "");
                    var strArray = strTemp.Split(',');
                    deviceListTemp.Clear();
                    for (int i = 0; i < strArray.Length; i++)
                    {
                        deviceListTemp.Add(strArray[i]);
                    }
                }
            }
        }
    }
}
