/*
 * Sends HTTPS REST calls to a device or platform host through RestSharp and writes each Execute
 * call to a shared log file. The constructors and SetHost set what every request is built from:
 * the host in ip, the token, the Authorization prefix ("Bearer " for login-based instances, empty
 * otherwise) and the id sent as X-Auth-Uid. GetDeviceTaskList turns a JSON file into MEMDeviceTask
 * steps. GetMethod maps each step's method text to a RestSharp verb, and Execute sends the step's
 * path and payload. Most calls return results through ref parameters.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmeria.Utility;

using Newtonsoft.Json;

namespace Selmeria.Device.MemPlatformInfo
{
    public class MEMDeviceApi
    {
        /// <summary>
        /// One logger is shared by every instance, and it writes to Log/Log.txt under the
        /// application base directory.
        /// </summary>
        private static readonly Logger MEMDeviceApiLogger = new Logger(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "Log.txt"));

        /// <summary>
        /// Sent as the X-Auth-Uid header, so instances not built from a Login send 0.
        /// </summary>
        public int id { get; set; } = 0;
        public string ip { get; set; }
        public string token { get; set; }
        public string ek { get; set; }
        public string symmetricKey { get; set; }
        public string regid { get; set; }
        public string env { get; set; }
        public int loginStatus { get; set; }
        /// <summary>
        /// Prepended to token in every Authorization header: "Bearer " for login-based
        /// constructors, empty for raw or signed tokens.
        /// </summary>
        public string Authorization { get; set; }
        public DeviceInfo deviceInfo { get; set; }  //device information

        /// <summary>
        /// With token and prefix both empty, the Authorization header is an empty string until a
        /// token is set; ip stays null.
        /// </summary>
        public MEMDeviceApi()
        {
            this.token = string.Empty;
            this.Authorization = string.Empty;
        }


        public MEMDeviceApi(string hostname, string token)
        {
            // The token is sent exactly as given, with no scheme prefix, because Authorization is
            // empty.
            this.ip = hostname;
            this.token = token;
            this.Authorization = string.Empty;
        }


        /// <summary>
        /// Support https
        /// </summary>
        /// <param name="login"></param>
        /// <param name="ip"></param>
        public MEMDeviceApi(Login login, string ip)
        {
            string symmetricKey = string.Empty;
            string regId = string.Empty;
            // Copies the token and id from an existing login, so this constructor makes no
            // request.
            this.ip = ip;
            this.token = login.token;
            this.id = login.id;
            this.Authorization = "Bearer ";
        }


        public MEMDeviceApi(string env, Login login)
        {
            // Logs in during construction, so env must be non-null because Equals is called on it.
            // "dev" and "develop" select the same host, and any unrecognized value falls back to
            // the same host as "prod".
            string hostname = string.Empty;
            string token = string.Empty;

            if (env.Equals("prod"))
            {
                hostname = "dlm.platform.example";
            }
            else if (env.Equals("dev"))
            {
                hostname = "dlm-dev.platform.example";
            }
            else if (env.Equals("stage"))
            {
                hostname = "dlm-stage.platform.example";
            }
            else if (env.Equals("develop"))
            {
                hostname = "dlm-dev.platform.example";
            }
            else
            {
                hostname = "dlm.platform.example";
            }

            // token starts empty and ends up as whatever GetLogin writes back through the ref
            // parameter.
            MemLoginDevice.GetLogin(login, hostname, "/api/v1/login", ref token);
            this.ip = hostname;
            this.token = token;
            this.Authorization = "Bearer ";
        }

        public MEMDeviceApi(DeviceInfo deviceInfo, Login login)
        {
            string username = string.Empty;
            this.deviceInfo = deviceInfo;
            // The host comes from deviceInfo.ipAddress, and the whole deviceInfo object is kept on
            // the instance.
            this.ip = deviceInfo.ipAddress;
            this.id = login.id;
            this.token = login.token;
            this.Authorization = "Bearer ";
        }

        /// <summary>
        /// Support from MEM device
        /// Support https
        /// </summary>
        /// <param name="hostname"></param>
        /// <param name="keyName"></param>
        /// <param name="key"></param>
        public MEMDeviceApi(string hostname, string keyName, string key)
        {
            this.SetHost(hostname, keyName, key);
        }

        public void SetHost(string hostname, string keyName, string key)
        {
            // Signs a token for this hostname whose se value is 60 seconds after now; calling
            // SetHost again signs a fresh one. Authorization is empty because the token already
            // starts with its own "SharedAccessSignature" scheme.
            this.ip = hostname;
            var token = createToken(hostname, keyName, key, 60);
            this.token = token;
            this.Authorization = string.Empty;
        }

        /// <summary>
        /// Builds a new client per call with a fixed 30-second timeout. content is only overwritten
        /// when the reply body is non-empty, so after an empty reply the caller's earlier value
        /// stays. statusCode ends as the response's numeric status.
        /// </summary>
        public void Execute(MEMDeviceTask deviceTask, ref int statusCode, ref string content)
        {
            MEMDeviceApiLogger.LogEvent($"{deviceTask.method} {this.ip}{deviceTask.path} STARTED");
            statusCode = 0;
            
            string jsonBody = string.Empty;
            // The handler RestSharp would build is replaced by the shared Setting._clientHandler,
            // so every client here uses its configuration.
            var client = new RestClient(new RestClientOptions($"https://{this.ip}")
            {
                ConfigureMessageHandler = handler => Setting._clientHandler
            });
            var request = new RestRequest(deviceTask.path, this.GetMethod(deviceTask.method));
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(30);
            request.AddHeader("Content-Type", "application/json");
            // With prefix "Bearer " and token "abc" the header is "Bearer abc"; for SetHost
            // instances it is the bare signed token.
            request.AddHeader("Authorization", this.Authorization + this.token);
            request.AddHeader("X-Auth-Uid", this.id);
            string payload = deviceTask.payload;
            // A body is attached only when the step has a payload, and the payload text is sent
            // unchanged as JSON.
            if (payload != null)
            {
               
                request.AddBody(payload, "application/json");
            }
            var response = client.Execute(request);
            // The FINISH line is logged only for non-empty replies, so an empty reply leaves only
            // the STARTED entry.
            if (!string.IsNullOrEmpty(response.Content))
            {
                content = response.Content;

                MEMDeviceApiLogger.LogEvent($"{deviceTask.method} {this.ip}{deviceTask.path} FINISH {response.StatusCode} {content}");
            }

            statusCode = (int)response.StatusCode;
        }

        /// <summary>
        /// Same flow as the other Execute, except the timeout in seconds comes from the caller.
        /// </summary>
        public void Execute(MEMDeviceTask deviceTask, ref int statusCode, ref string content, int timeout)
        {
            MEMDeviceApiLogger.LogEvent($"{deviceTask.method} {this.ip}{deviceTask.path} STARTED");
            statusCode = 0;
            
            string jsonBody = string.Empty;
            var client = new RestClient(new RestClientOptions($"https://{this.ip}")
                       {
                    ConfigureMessageHandler = handler => Setting._clientHandler
                    });
            var request = new RestRequest(deviceTask.path, this.GetMethod(deviceTask.method));
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(timeout);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", this.Authorization + this.token);
            request.AddHeader("X-Auth-Uid", this.id);
            string payload = deviceTask.payload;
            if (payload != null)
            {
               
                request.AddBody(payload, "application/json");
            }
            var response = client.Execute(request);
            if (!string.IsNullOrEmpty(response.Content))
            {
                content = response.Content;
                MEMDeviceApiLogger.LogEvent($"{deviceTask.method} {this.ip}{deviceTask.path} FINISH {response.StatusCode} {content}");
            }
            statusCode = (int)response.StatusCode;
        }

        /// <summary>
        /// Posts the file at path fileName as the multipart form field "file" with a 6000-second
        /// timeout. No X-Auth-Uid header is sent. content is assigned even when the reply is empty
        /// or null, unlike Execute.
        /// </summary>
        public void UploadFile(MEMDeviceTask deviceTask, ref int statusCode, ref string content, string fileName)
        {
            statusCode = 0;
            var jsonBody = string.Empty;
            var client = new RestClient(new RestClientOptions($"https://{this.ip}")
            {
                ConfigureMessageHandler = handler => Setting._clientHandler
            });
            var request = new RestRequest(deviceTask.path, this.GetMethod(deviceTask.method));
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(6000);
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddHeader("Authorization", this.Authorization + this.token);
            request.AddFile("file", fileName);
            var response = client.Execute(request);

            content = response.Content;
            statusCode = (int)response.StatusCode;
        }

        // Same upload with the name the device shall keep the file under
        public void UploadFileAndName(MEMDeviceTask deviceTask, ref int statusCode, ref string content, string fileName, string name)
        {
            var client = new RestClient(new RestClientOptions($"https://{this.ip}")
            {
                ConfigureMessageHandler = handler => Setting._clientHandler
            });
            var request = new RestRequest(deviceTask.path, this.GetMethod(deviceTask.method));
            request.Timeout = TimeSpan.FromSeconds(6000);
            request.AddHeader("Authorization", this.Authorization + this.token);
            // Unlike UploadFile, this upload carries X-Auth-Uid and sets no Content-Type header.
            request.AddHeader("X-Auth-Uid", this.id);
            request.AddFile("file", fileName);
            // The stored name travels as an extra form field next to the file.
            request.AddParameter("name", name);
            var response = client.Execute(request);

            content = response.Content;
            statusCode = (int)response.StatusCode;
        }


        /// <summary>
        /// Returns false when RestSharp yields no stream. Otherwise it creates or truncates
        /// fileName, copies the body into it and returns true. Errors while opening the file or
        /// copying are not caught here and reach the caller. The timeout is 3600 seconds.
        /// </summary>
        public async Task<bool> DownloadFileAsync(MEMDeviceTask deviceTask, string fileName)
        {
            var jsonBody = string.Empty;
            var client = new RestClient(new RestClientOptions($"https://{this.ip}")
            {
                ConfigureMessageHandler = handler => Setting._clientHandler
            });
            var request = new RestRequest(deviceTask.path, this.GetMethod(deviceTask.method));
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(3600);
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddHeader("Authorization", this.Authorization + this.token);
            request.AddHeader("X-Auth-Uid", this.id);
            var downloadStream = await client.DownloadStreamAsync(request);
            if (downloadStream == null)
            {
                return false;
            }
            // Both using blocks dispose their streams, so the file is closed before true is
            // returned.
            using (var stream = downloadStream)
            using (System.IO.FileStream fileStream = new System.IO.FileStream(
                   fileName,
                   System.IO.FileMode.Create,
                   System.IO.FileAccess.Write,
                   System.IO.FileShare.None,
                   bufferSize: 8192,
                   useAsync: true))
            {
                await stream.CopyToAsync(fileStream);
            }
            return true;
        }

        /// <summary>
        /// Sends a PUT to the fixed path /api/v1/aws with the provisioning text as the body and
        /// three files attached. The header is always "Bearer " plus the token, whatever
        /// Authorization holds. Any exception, such as a missing file, turns into 400 and leaves
        /// responseString unchanged.
        /// </summary>
        public int ExecuteAWS(string payload, string caCertFile, string caPkFile, string rootCaCertFile, ref string responseString)
        {
            int statusCode = 0;
            try
            {
                var jsonBody = string.Empty;

                Certificates.GetCertificatesAutomatically();
                // ServicePointManager.SecurityProtocol is process-wide, so this setting also
                // applies to later connections elsewhere in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var client = new RestClient(new RestClientOptions($"https://{this.ip}")
               {
                ConfigureMessageHandler = handler => Setting._clientHandler
               });
                var request = new RestRequest("/api/v1/aws", Method.Put);
                request.RequestFormat = DataFormat.Json;
                request.Timeout = TimeSpan.FromSeconds(30);
                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddHeader("Authorization", "Bearer " + this.token);
                request.AddParameter("provisioning", payload, ParameterType.RequestBody);
                request.AddFile("caCertFile", caCertFile);
                request.AddFile("caPkFile", caPkFile);
                request.AddFile("rootCaCertFile", rootCaCertFile);
                var response = client.Execute(request);

                responseString = response.Content;
                statusCode = (int)response.StatusCode;
            }
            catch (Exception)
            {
                statusCode = 400;
            }

            return statusCode;
        }

        /// <summary>
        /// Static and tied to no host: path is the full base URL, the resource is empty, and the
        /// GET is sent without Authorization or X-Auth-Uid headers. content is assigned even when
        /// empty.
        /// </summary>
        public static void HttpExecute(string path, ref int statusCode, ref string content)
        {
            statusCode = 0;
            var jsonBody = string.Empty;

            Certificates.GetCertificatesAutomatically();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var client = new RestClient(new RestClientOptions($"{path}")
            {
                ConfigureMessageHandler = handler => Setting._clientHandler
            });
            var request = new RestRequest("", Method.Get);
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(30);
            request.AddHeader("Content-Type", "application/json");
            var response = client.Execute(request);

            content = response.Content;
            statusCode = (int)response.StatusCode;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "post", "Patch", null or any unknown text gives
        /// GET.
        /// </summary>
        public RestSharp.Method GetMethod(string methodString)
        {
            RestSharp.Method method = Method.Get;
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
        /// Builds a shared access signature string. The expiry is whole UTC seconds since the Unix
        /// epoch plus expiryInSeconds: at 1,000 seconds with 60 it is 1060. The text signed is the
        /// URL-encoded resourceUri, a newline and the expiry. It is signed with HMAC-SHA256 using
        /// the base64-decoded key, so a key that is not valid base64 throws FormatException. The
        /// base64 signature is URL-encoded again before it goes into the token.
        /// </summary>
        public static string createToken(string resourceUri, string keyName, string key, int expiryInSeconds)
        {
            TimeSpan ts = (DateTime.UtcNow - new DateTime(1970, 1, 1));
            var expiry = Convert.ToString((int)ts.TotalSeconds + expiryInSeconds);
            string stringToSign = WebUtility.UrlEncode(resourceUri) + "\n" + expiry;
            HMACSHA256 hmac = new HMACSHA256(Convert.FromBase64String(key));
            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            string token = string.Format(CultureInfo.InvariantCulture, "SharedAccessSignature sr={0}&sig={1}&se={2}", WebUtility.UrlEncode(resourceUri), WebUtility.UrlEncode(signature), expiry);
            // skn is appended only for a non-empty keyName, and the key name is added without
            // URL-encoding.
            if (!string.IsNullOrEmpty(keyName))
            {
                // Add the key name
                token += "&skn=" + keyName;
            }
            return token;
        }

        /// <summary>
        /// Reads the whole file as one JSON object and uses only its "steps" key, so other keys are
        /// ignored and a file without "steps" gives an empty list. Each step must contain target,
        /// description, path, method and post, or the dictionary indexer throws
        /// KeyNotFoundException. A null post gives a null payload, and Execute then sends no body.
        /// </summary>
        public static List<MEMDeviceTask> GetDeviceTaskList(string jsonFile)
        {
            List<MEMDeviceTask> MEMDeviceTasks = new List<MEMDeviceTask>();
            string fileContent = System.IO.File.ReadAllText(jsonFile);

            var result = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(fileContent);
            foreach (KeyValuePair<string, dynamic> item in result)
            {
                if (item.Key.Equals("steps"))
                {
                    // The steps value is turned back into text and parsed again as a list of
                    // dictionaries, so each step can be read by key. An object under "post"
                    // becomes its JSON text through ToString.
                    var stepStrings = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(item.Value.ToString());
                    foreach (Dictionary<string, dynamic> stepString in stepStrings)
                    {
                        MEMDeviceTask MEMDeviceTask = new MEMDeviceTask();
                        MEMDeviceTask.target = stepString["target"].ToString();
                        MEMDeviceTask.description = stepString["description"].ToString();
                        MEMDeviceTask.path = stepString["path"].ToString();
                        MEMDeviceTask.method = stepString["method"].ToString();
                        MEMDeviceTask.payload = stepString["post"]?.ToString();
                        MEMDeviceTasks.Add(MEMDeviceTask);
                    }
                }
            }

            return MEMDeviceTasks;
        }

        /// <summary>
        /// Rewrites the list in place and looks only at its first element; a null list is left
        /// alone. "[]" empties the list. A first element containing `"]` is read as JSON array text
        /// and replaces the whole list, dropping any other elements. Any other first element leaves
        /// the list unchanged.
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
                        string rowData = deviceListTemp[0];
                        // Trace for `["a","b"]` (length 9): Substring(2, 5) gives `a","b`,
                        // removing quotes gives `a,b`, and the split gives "a" and "b". Text like
                        // `["a", "b"]` keeps a leading space on " b".
                        rowData = rowData.Substring(2, rowData.Length - 4).Replace("\"", "");
                        string[] dataArray = rowData.Split(',');

                        deviceListTemp.Clear();
                        for (int i = 0; i < dataArray.Length; i++)
                        {
                            deviceListTemp.Add(dataArray[i]);
                        }
                    }
                }
            }
        }
    }
}
