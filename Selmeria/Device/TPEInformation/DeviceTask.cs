/*
 * Sends REST calls to gateways. A DeviceTask describes one call (verb, path, JSON text payload),
 * and DeviceApi holds a host plus a token and sends the task over HTTPS through RestSharp. All
 * clients use the shared handler Setting._clientHandler. Device.GetCurrentFirmwareVersion builds a
 * fresh DeviceApi for each attempt and retries while the gateway answers 401, 404 or 502.
 * GetDeviceTaskList turns the "steps" array of a JSON file into DeviceTask objects, and
 * ResetDeviceIpList turns a one-entry list holding JSON array text into one host per entry.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RestSharp;
using System.Net;
using System.Text.RegularExpressions;
using System;
using Selmeria.Utility;

namespace Selmeria.Device.TPEInformation
{
    public class DeviceTask
    {
        public string target { get; set; }
        public string description { get; set; }
        public string path { get; set; }
        public string method { get; set; }
        /// <summary>
        /// Execute converts this to string through a dynamic cast, so it must hold a string or
        /// null. A null payload sends no body.
        /// </summary>
        public object payload { get; set; }
        public string folderpath { get; set; }
    }

    public class Device
    {
        //Input: IP Address   Ouput: Current Firmware Version
        public static int GetCurrentFirmwareVersion(string ipAddress, ref int statusCode, ref string thingsproVersion, ref string firmwareVersion, Login deviceLogin)
        {
            // This stays 0 unless a 200 response is parsed, so 0 means "no version read".
            int currentFVersion = 0;
            thingsproVersion = string.Empty;
            firmwareVersion = string.Empty;

            try
            {
                string responseString = string.Empty;
                DeviceTask task = new DeviceTask();
                task.method = "GET";
                task.path = string.Format("/api/v1/device/general");
                statusCode = 0;
                int tryCount = 0;
                // Each attempt creates a new DeviceApi from deviceLogin, so the token is whatever
                // deviceLogin holds at that moment.
                do
                {
                    DeviceApi tpeDevice = new DeviceApi(deviceLogin, ipAddress);
                    tpeDevice.Execute(task, ref statusCode, ref responseString);
                    if (statusCode == (int)System.Net.HttpStatusCode.OK)
                    {
                        GeneralConfigurationData generalConfigData = JsonConvert.DeserializeObject<GeneralConfigurationData>(responseString);
                        firmwareVersion = generalConfigData.data.firmwareVersion;    
                        // The character class also matches commas, so letters and commas are
                        // removed. For example "V1.3b" becomes "1.3".
                        firmwareVersion = Regex.Replace(firmwareVersion, "[A-Z,a-z]", string.Empty);
                        thingsproVersion = generalConfigData.data.thingsproVersion;    
                        string[] strArray = thingsproVersion.Split('-');  
                        // The version number is the last dash-separated part. For example
                        // "2.4.0-1520" gives 1520. A part that is not numeric throws
                        // FormatException, which the catch below turns into status 400 and a
                        // result of 0.
                        currentFVersion = int.Parse(strArray[strArray.Length-1]);
                        break;
                    }
                    else if ((statusCode == 0) || (statusCode == 500))
                    {
                        break;
                    }
                    else  //401, 404, 502
                    {
                        // Any other status waits 10 s. The loop only goes on for 401, 404 or 502,
                        // so a 403, for example, waits once and then ends. A run of 401s stops
                        // after the sixth attempt, when tryCount reaches 6.
                        System.Threading.Thread.Sleep(10000);
                        tryCount++;
                    }
                } while ((tryCount <= 5) && ((statusCode == (int)System.Net.HttpStatusCode.Unauthorized) || (statusCode == (int)System.Net.HttpStatusCode.NotFound) || (statusCode == (int)System.Net.HttpStatusCode.BadGateway)));
            }
            catch(Exception ex)
            {
                // An exception overrides whatever status was set before, so callers see 400 and a
                // version of 0.
                statusCode = 400;
                currentFVersion = 0;
                Console.WriteLine("Get Current Firmware Version Exception : {0}", ex);
            }

            return currentFVersion;
        }

        public static DeviceInfo SearchIpBySerialNumber(string serialNumber, List<DeviceInfo> tpeDevices)
        {
            // Returns the first device whose serialNumber is non-null and equal by ordinal
            // comparison, or null if none matches. A null serialNumber argument never matches.
            return tpeDevices.FirstOrDefault(existingDevice => (existingDevice.serialNumber != null && existingDevice.serialNumber.Equals(serialNumber)));
        }
    }

    /// <summary>
    /// The Authorization header is the Authorization prefix followed directly by token. Login-based
    /// constructors use "Bearer " as the prefix. The SAS and hostname/token constructors leave it
    /// empty, so the header carries the raw token.
    /// </summary>
    public class DeviceApi
    {
        public string id { get; set; }
        public string ip { get; set; }

        public string token { get; set; }
        public string ek { get; set; }
        public string symmetricKey { get; set; }
        public string regid { get; set; }
        public string env { get; set; }

        public int loginStatus {get; set;}

        public string Authorization {get; set;}

        public DeviceInfo deviceInfo {get; set;}

        public DeviceApi()
        {
            token = string.Empty;
            Authorization = string.Empty;
        }

        /// <summary>
        /// The token is used exactly as given, with no scheme prefix.
        /// </summary>
        public DeviceApi(string hostname, string token)
        {
            ip = hostname;
            this.token = token;
            Authorization = string.Empty;
        }

        /// <summary>
        /// Only login.token is used. The device is reached at the ip argument.
        /// </summary>
        public DeviceApi(Login login, string ip)
        {
            string deviceToken = string.Empty;
            string devicePort = string.Empty;
            this.ip = ip;
            token = login.token;
            Authorization = "Bearer ";
        }

        /// <summary>
        /// Maps env to a cloud host. "dev" and "develop" share one host, and any unknown value,
        /// including "prod", gets the production host.
        /// </summary>
        public DeviceApi(string env, Login login)
        {
            string hostname = string.Empty;
            string deviceToken = string.Empty;
            if (env.Equals("prod"))
            {
                hostname = "cloud.example";
            }
            else if (env.Equals("dev"))
            {
                hostname = "cloud-dev.example";
            }
            else if (env.Equals("stage"))
            {
                hostname = "cloud-stage.example";
            }
            else if (env.Equals("develop"))
            {
                hostname = "cloud-dev.example";
            }
            else 
            {
                hostname = "cloud.example";
            }

            // deviceToken starts empty and is passed by ref, so if GetLogin leaves it unset,
            // requests go out with "Bearer " and no token.
            LoginDevice.GetLogin(login, hostname, "/api/v1/login", ref deviceToken);

            ip = hostname;
            token = deviceToken;
            Authorization = "Bearer ";
        }

        public DeviceApi(DeviceInfo deviceInfo, Login login)
        {
            string deviceToken = string.Empty;
            string devicePort = string.Empty;
            this.deviceInfo = deviceInfo;
            // The host comes from deviceInfo.ipAddress, so deviceInfo must not be null.
            this.ip = deviceInfo.ipAddress;

            this.token = login.token;
            Authorization = "Bearer ";
        }

        public DeviceApi(string hostname, string keyName, string key)
        {
            SetHost(hostname, keyName, key);
        }

        /// <summary>
        /// This creates a SAS token valid for 60 s from now, so a DeviceApi set up this way must
        /// send its requests within that window or call SetHost again.
        /// </summary>
        public void SetHost(string hostname, string keyName, string key)
        {
            ip = hostname;
            string token = createToken(hostname, keyName, key, 60);
            this.token = token;
            Authorization = string.Empty;
        }

        public void Execute(DeviceTask deviceTask, ref int statusCode, ref string content)
        {
            statusCode = 0;
            string responseString = string.Empty;
            var options = new RestClientOptions(string.Format("https://{0}", ip))
            {
                ConfigureMessageHandler = handler => Selmeria.Utility.Setting._clientHandler
            };

            var client = new RestClient(options);

            var request = new RestRequest(deviceTask.path, GetMethod(deviceTask.method));
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(30);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", (Authorization + token));

            string s = (dynamic)deviceTask.payload;
            if (s != null)
            {
                request.AddBody(s, "application/json");
            }

            // Every request is delayed 300 ms before it is sent.
            System.Threading.Thread.Sleep(300);
            RestResponse response = client.Execute(request);
            content = response.Content;
            // When no response is received, this is 0, which GetCurrentFirmwareVersion treats as a
            // final failure.
            statusCode = (int)response.StatusCode;
        }

        /// <summary>
        /// Sends a multipart PUT to /api/v1/aws with the provisioning payload and three files read
        /// from the given paths. It always uses a "Bearer " prefix, whatever Authorization holds.
        /// It returns the HTTP status, or 400 on any exception.
        /// </summary>
        public int ExecuteAWS(string payload, string caCertFile, string caPkFile, string rootCaCertFile, ref string responseString)
        {
            int statusCode = 0;
            try
            {

                responseString = string.Empty;
                // This runs before any client is built, because the shared handlers can only
                // switch to automatic client certificates before their first request.
                Selmeria.Utility.Certificates.GetCertificatesAutomatically();
                // This changes the protocol for the whole process, not only for this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var options = new RestClientOptions(string.Format("https://{0}", ip))
                {
                    ConfigureMessageHandler = handler => Selmeria.Utility.Setting._clientHandler
                };

                var client = new RestClient(options);
                var request = new RestRequest("/api/v1/aws", Method.Put);
                request.RequestFormat = DataFormat.Json;
                request.Timeout = TimeSpan.FromSeconds(30);

                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddHeader("Authorization", "Bearer " + token);
                request.AddParameter("provisioning", payload, ParameterType.RequestBody, true);

                request.AddFile("caCertFile", caCertFile);
                request.AddFile("caPkFile", caPkFile);
                request.AddFile("rootCaCertFile", rootCaCertFile);


                RestResponse response = client.Execute(request);
                responseString = response.Content;
                statusCode = (int)response.StatusCode;

                return statusCode;
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Console.WriteLine("Execute AWS Exception : {0}", ex);
                return statusCode;
            }
        }

        /// <summary>
        /// Takes a full URL and sends a GET request with no Authorization header, using the same
        /// shared handler and a 30 s timeout.
        /// </summary>
        public static void HttpExecute(string path, ref int statusCode, ref string content)
        {
            statusCode = 0;
            string responseString = string.Empty;

            Selmeria.Utility.Certificates.GetCertificatesAutomatically();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var options = new RestClientOptions(string.Format("{0}", path))
            {
                ConfigureMessageHandler = handler => Selmeria.Utility.Setting._clientHandler
            };

            var client = new RestClient(options);

            var request = new RestRequest(string.Empty, Method.Get);
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(30);
            request.AddHeader("Content-Type", "application/json");

            RestResponse response = client.Execute(request);
            content = response.Content;
            statusCode = (int)response.StatusCode;
        }

        /// <summary>
        /// Matching is case-sensitive. "get", null or an unknown verb all fall through to GET.
        /// </summary>
        public Method GetMethod(string methodString)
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
        /// Builds a shared access signature. The string to sign is the URL-encoded resource URI, a
        /// newline, and the expiry in Unix seconds. It is signed with HMAC-SHA256 using the
        /// base64-decoded key. For example, 1,000,000 s since the epoch plus 60 gives se=1000060. A
        /// key that is not valid base64 throws FormatException.
        /// </summary>
        public static string createToken(string resourceUri, string keyName, string key, int expiryInSeconds)
        {
            TimeSpan sinceEpoch = DateTime.UtcNow - new DateTime(1970, 1, 1);
            var exp = Convert.ToString((int)sinceEpoch.TotalSeconds + expiryInSeconds);
            var str = WebUtility.UrlEncode(resourceUri) + "\n" + exp;

            var hmac = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(key));
            var sig = Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(str)));
            var token = string.Format(System.Globalization.CultureInfo.InvariantCulture, "SharedAccessSignature sr={0}&sig={1}&se={2}", WebUtility.UrlEncode(resourceUri), WebUtility.UrlEncode(sig), exp);

            // The skn field is added only when keyName is non-empty.
            if (!string.IsNullOrEmpty(keyName))
                token += "&skn=" + keyName;

            return token;
        }

        /// <summary>
        /// Only the top-level "steps" key is read. Each step must have the keys target,
        /// description, path, method and post, or the indexer throws KeyNotFoundException.
        /// folderpath is never set here.
        /// </summary>
        public static List<DeviceTask> GetDeviceTaskList(string jsonFile)
        {
            var DeviceTaskList = new List<DeviceTask>();
            var obj = JsonConvert.DeserializeObject<Dictionary<string, object>>(System.IO.File.ReadAllText(jsonFile));
            foreach (var item in obj)
            {

                if (item.Key.Equals("steps"))
                {
                    // The step array is turned back into JSON text and deserialized again, so each
                    // step becomes a plain dictionary.
                    var partList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(item.Value.ToString());

                    foreach (Dictionary<string, object> devTask in partList)
                    {
                        var task = new DeviceTask();
                        task.target = devTask["target"].ToString();
                        task.description = devTask["description"].ToString();
                        task.path = devTask["path"].ToString();
                        task.method = devTask["method"].ToString();
                        // The null-conditional keeps a JSON null "post" as a null payload, which
                        // Execute then sends without a body.
                        task.payload = devTask["post"]?.ToString();
                        DeviceTaskList.Add(task);
                    }
                }
            }
            return DeviceTaskList;
        }

        /// <summary>
        /// Only the first entry is checked. A null list or a list without JSON-array text is left
        /// as it is.
        /// </summary>
        public static void ResetDeviceIpList(List<string> deviceListTemp)
        {
            if (deviceListTemp != null)
            {
                if (deviceListTemp.Count > 0 && deviceListTemp[0].Equals("[]"))
                {
                    deviceListTemp.Clear();
                }
                else
                {
                    if (deviceListTemp.Count > 0 && deviceListTemp[0].Contains("\"]"))
                    {
                        string strArrayPairHost = deviceListTemp[0];
                        strArrayPairHost = strArrayPairHost.Substring(2, strArrayPairHost.Length - 4).Replace("\"", "");
                        string[] strArrayHost = strArrayPairHost.Split(',');
                        deviceListTemp.Clear();
                        for (int i = 0; i < strArrayHost.Length; i++)
                            deviceListTemp.Add(strArrayHost[i]);
                    }
                }
            }
        }
    }
}
