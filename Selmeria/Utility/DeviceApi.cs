using Newtonsoft.Json;
using RestSharp;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;


namespace Selmeria.Utility
{

    /// <summary>
    /// DeviceApi holds no open connection. Every call builds a fresh RestClient from ip, so fields
    /// changed between calls take effect on the next request.
    /// </summary>
    public class DeviceApi
    {
        public string? ip { set; get; }
        public string? token { get; set; }
        public string? ek { get; set; }
        public string? symmetricKey { get; set; }
        public string? regid { get; set; }
        public string? env { get; set; }
        public int loginStatus { get; set; }
        /// <summary>
        /// Prefix placed before token in the Authorization header. It is "Bearer " for login
        /// tokens, and empty when token is already a complete shared-access signature from SetHost.
        /// </summary>
        public string? Authorization { set; get; }        
        public DeviceInfo? deviceInfo { get; set; }
        /// <summary>
        /// Leaves ip null, so ip must be set before Execute; with an empty prefix and an empty
        /// token the header is sent empty.
        /// </summary>
        public DeviceApi()
        {
            token = string.Empty;
            Authorization = string.Empty;
        }

        public DeviceApi(string hostname, string token)
        {
            ip = hostname;
            this.token = token;
            Authorization = string.Empty;
        }

        /// <summary>
        /// token stays null here, so Execute sends just "Bearer " until a token is assigned.
        /// </summary>
        public DeviceApi(string ip)
        {
            this.ip = ip;
            Authorization = "Bearer ";
        }

        public DeviceApi(Login login, string ip)
        {
            this.ip = ip;
            token = login.token;
            Authorization = "Bearer ";
        }   
        /// <summary>
        /// Maps env to a cloud host and logs in at once on the login endpoint. "dev" and "develop"
        /// resolve to the same host. Equals is case-sensitive, so any other value, including
        /// "Prod", falls back to the production host.
        /// </summary>
        public DeviceApi(string env, Login login)
        {

            string hostname = string.Empty;
            string token = string.Empty;
            if (env.Equals("prod"))
            {
                hostname = "dlm.devicecloud.example";
            }
            else if (env.Equals("dev"))
            {
                hostname = "dlm-dev.devicecloud.example";
            }
            else if (env.Equals("stage"))
            {
                hostname = "dlm-stage.devicecloud.example";
            }
            else if (env.Equals("develop"))
            {
                hostname = "dlm-dev.devicecloud.example";
            }
            else if (env.Equals("dlm2"))
            {
                hostname = "203.0.113.35:3001";
            }else
            {
                hostname = "dlm.devicecloud.example";
            }

            // The success flag from GetLogin is not read; a failed login shows only through the
            // token it leaves, which starts as an empty string.
            bool result = false;

            LoginDevice.GetLogin(login, hostname, "/api/v1/login", ref token, ref result);
            ip = hostname;
            this.token = token;
            Authorization = "Bearer ";
        }
        /// <summary>
        /// Uses the scanned device's IPv6 address as host. With newLogin, the stored scanning
        /// credentials are sent to the device's /api/v1/auth endpoint for a fresh token; otherwise
        /// the token saved during scanning is reused.
        /// </summary>
        public DeviceApi(DeviceInfo deviceInfo, bool newLogin = false)
        {
            this.deviceInfo = deviceInfo;
            ip = deviceInfo.ipv6Address;
            if (newLogin)
            {
                DeviceLogin login = new DeviceLogin()
                {
                    name = deviceInfo.parameterForDeviceScanning.userName,
                    password = deviceInfo.parameterForDeviceScanning.password
                };
                string token = string.Empty;
                bool result = false;
                LoginDevice.GetLogin(login, deviceInfo.ipv6Address, "/api/v1/auth", ref token, ref result);
                this.token = token;
            }
            else
            {
                this.token = deviceInfo.parameterForDeviceScanning.token;
            }
            Authorization = "Bearer ";
        }

        /// <summary>
        /// If login carries no token, the scanned token is also written into the caller's Login
        /// object, so this constructor changes that object.
        /// </summary>
        public DeviceApi(DeviceInfo deviceInfo, Login login)
        {
            this.deviceInfo = deviceInfo;
            ip = deviceInfo.ipv6Address;
            if (login.token == null)
                login.token = deviceInfo.parameterForDeviceScanning.token;
            this.token = login.token;
            Authorization = "Bearer ";
        }

        public DeviceApi(string hostname, string keyName, string key)
        {
            SetHost(hostname, keyName, key);
        }

        /// <summary>
        /// The signature is built over the host string with a 60-second lifetime, so calls must be
        /// sent within a minute or SetHost run again. The empty prefix keeps the header equal to
        /// the signature.
        /// </summary>
        public void SetHost(string hostname, string keyName, string key)
        {
            ip = hostname;
            string createdToken = createToken(hostname, keyName, key, 60);
            token = createdToken;
            Authorization = string.Empty;
        }

        public void Execute(DeviceTask deviceTask, ref int statusCode, ref string content, bool isToken = true)
        {
            statusCode = 0;
            string apiUrl = string.Empty;
            apiUrl = string.Format("https://{0}", ip);
            var options = new RestClientOptions(apiUrl)
            {
                ConfigureMessageHandler = handler => GlobalSettings._clientHandler
            };
            var restClient = new RestClient(options);
            var myReq = new RestRequest(deviceTask.path, GetMethod(deviceTask.method));
            myReq.RequestFormat = RestSharp.DataFormat.Json;
            myReq.Timeout = TimeSpan.FromSeconds(300);
            myReq.AddHeader("Content-Type", "application/json");
            if (isToken)
                myReq.AddHeader("Authorization", this.Authorization + this.token);
            else
                myReq.AddHeader("Authorization", this.Authorization);
            // A body is attached only when payload is non-null.
            string payload = deviceTask.payload;
            if (payload != null)
            {
                myReq.AddBody(payload, "application/json");
            }
            // Every call waits 300 ms before sending, so N steps add N × 0.3 s; for example, 10
            // steps add 3 s.
            Thread.Sleep(300);
            var response = restClient.Execute(myReq);
            content = response.Content;
            // The status enum is cast to its numeric code, e.g. OK becomes 200.
            statusCode = (int)response.StatusCode;
        }


        /// <summary>
        /// Uploads the provisioning JSON and three certificate files as one multipart PUT to the
        /// fixed AWS endpoint on ip, always with "Bearer " regardless of Authorization. Returns the
        /// HTTP status, or 400 when anything throws, such as an unreadable file path, so a local
        /// exception and a device-side 400 look the same to callers.
        /// </summary>
        public int ExecuteAWS(string payload, string caCertFile, string caPkFile, string rootCaCertFile, ref string responseString)
        {
            int statusCode = 0;
            try
            {
                var hostname = string.Empty;

                //Read settings 
                Certificates.GetCertificatesAutomatically();
                hostname = string.Format("https://{0}", ip);
                var options = new RestClientOptions(hostname)
                {
                    ConfigureMessageHandler = handler => GlobalSettings._clientHandler
                };

                var restClient = new RestClient(options);
                var myReq = new RestRequest("/api/v1/aws", Method.Put);
                myReq.RequestFormat = RestSharp.DataFormat.Json;
                myReq.Timeout = TimeSpan.FromSeconds(30);
                myReq.AddHeader("Content-Type", "multipart/form-data");
                myReq.AddHeader("Authorization", "Bearer " + this.token);
                myReq.AddParameter("provisioning", payload, ParameterType.RequestBody);
                myReq.AddFile("caCertFile", caCertFile);
                myReq.AddFile("caPkFile", caPkFile);
                myReq.AddFile("rootCaCertFile", rootCaCertFile);

                var response = restClient.Execute(myReq);

                var content = response.Content;
                Debug.WriteLine("Response: {0}", content);

                statusCode = (int)response.StatusCode;
                Debug.WriteLine(string.Format("[Info]:Status code = {0}", statusCode));
            }
            catch (Exception ex)
            {
                statusCode = (int)HttpStatusCode.BadRequest;
                Debug.WriteLine("Set AWS with certificate file on the target device  Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Set AWS with certificate file on the target device Exception : {0}", ex);
            }

            return statusCode;
        }

        /// <summary>
        /// Static GET to a full URL given in path, not to a device host. Unlike Execute, it builds
        /// its own handler that accepts a server certificate only when there are no policy errors.
        /// It also sets process-wide ServicePointManager values that stay in effect for later code
        /// in the process.
        /// </summary>
        public static void HttpExecute(string path, ref int statusCode, ref string content)
        {
            statusCode = 0;
            string apiUrl = string.Empty;

            // Read settings 
            Certificates.GetCertificatesAutomatically();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            apiUrl = string.Format("{0}", path);

            var clientHandler = new HttpClientHandler();
            clientHandler.ServerCertificateCustomValidationCallback =
            (sender, cert, chain, sslPolicyErrors) =>
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            // Use the handler in RestClient
            var options = new RestClientOptions(apiUrl)
            {
                ConfigureMessageHandler = handler => clientHandler
            };

            // Create RestClient with the configured options
            var restClient = new RestClient(options);

            var myReq = new RestRequest(string.Empty, Method.Get);
            myReq.RequestFormat = RestSharp.DataFormat.Json;
            myReq.Timeout = TimeSpan.FromSeconds(300);
            myReq.AddHeader("Content-Type", "application/json");

            var response = restClient.Execute(myReq);

            content = response.Content;
            statusCode = (int)response.StatusCode;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "post", " PUT", empty, unknown and null verbs
        /// all reach the default branch and become GET.
        /// </summary>
        public RestSharp.Method GetMethod(string methodString)
        {
            Method method = RestSharp.Method.Get;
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

        //https://docs.microsoft.com/en-us/azure/iot-hub/iot-hub-devguide-security          
        public static string createToken(string resourceUri, string keyName, string key, int expiryInSeconds)
        {
            // expiry is seconds since the Unix epoch plus the lifetime, as a decimal string; e.g.
            // 1000 s elapsed with a 60 s lifetime gives "1060". The int cast limits the value to
            // the Int32 range.
            var timeSpan = (DateTime.UtcNow - new DateTime(1970, 1, 1));
            var expiry = Convert.ToString((int)timeSpan.TotalSeconds + expiryInSeconds);

            // The signed text is the URL-encoded resource, a newline and the expiry. The token
            // repeats the same encoded resource and expiry, so the receiver can rebuild the text
            // and compare signatures.
            string stringToSign = WebUtility.UrlEncode(resourceUri) + "\n" + expiry;
            // key must be valid Base64, or Convert.FromBase64String throws FormatException before
            // any token is made.
            using HMACSHA256 hmac = new HMACSHA256(Convert.FromBase64String(key));

            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            string token = string.Format(System.Globalization.CultureInfo.InvariantCulture, "SharedAccessSignature sr={0}&sig={1}&se={2}", WebUtility.UrlEncode(resourceUri), WebUtility.UrlEncode(signature), expiry);

            // skn is appended only for a non-empty key name, so an empty keyName yields a token
            // with just sr, sig and se.
            if (!string.IsNullOrEmpty(keyName))
            {
                token += "&skn=" + keyName;
            }

            return token;
        }

        /// <summary>
        /// Reads the whole file as one JSON object and keeps only the "steps" array, in file order.
        /// Other top-level keys are ignored, and a file without "steps" gives an empty list.
        /// </summary>
        public static List<DeviceTask> GetDeviceTaskList(string jsonFile)
        {
            List<DeviceTask> deviceTaskList = new List<DeviceTask>();
            // Parse deviceInfo scripts file
            string json = File.ReadAllText(jsonFile);
            Dictionary<string, object> values = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

            foreach (var item in values)
            {
                if (item.Key.Equals("steps"))
                {
                    // Each step is parsed again from the text of the "steps" value. A step missing
                    // any of target, description, path, method or post throws KeyNotFoundException
                    // from the indexer.
                    List<Dictionary<string, object>>? tasks = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(item.Value.ToString());
                    foreach (Dictionary<string, object> m in tasks)
                    {
                        DeviceTask task = new DeviceTask();
                        task.target = m["target"].ToString();
                        task.description = m["description"].ToString();
                        task.path = m["path"].ToString();
                        task.method = m["method"].ToString();
                        // "post" becomes the payload string; when it holds a JSON object, ToString
                        // gives that object's JSON text, which Execute sends as the body.
                        task.payload = m["post"]?.ToString();
                        deviceTaskList.Add(task);
                    }
                }
            }

            return deviceTaskList;
        }

        /// <summary>
        /// Edits the list in place and looks only at its first element, which may hold a whole
        /// JSON-style array as one string. "[]" empties the list. A null list, an empty list, or a
        /// first element without a quote followed by a closing bracket is left unchanged.
        /// </summary>
        public static void ResetDeviceIpList(List<string> deviceListTemp)
        {
            if (deviceListTemp != null)
            {

                if (deviceListTemp.Count > 0 && deviceListTemp[0].Equals("[]"))
                    deviceListTemp.Clear();
                else if (deviceListTemp.Count > 0)
                {
                    if (deviceListTemp[0].Contains("\"]"))
                    {
                        String result = deviceListTemp[0];
                        // Worked trace: ["a","b"] has length 9. Substring(2, 5) drops the leading
                        // [" and the trailing "] to give a","b. Removing the quotes gives a,b, and
                        // Split yields a and b. Spaces after commas stay in each entry.
                        result = result.Substring(2, result.Length - 4).Replace("\"", "");
                        var ipArray = result.Split(',');
                        deviceListTemp.Clear();
                        for (int j = 0; j < ipArray.Length; j++)
                        {
                            deviceListTemp.Add(ipArray[j]);
                        }
                    }
                }
            }
        }
    }
}
