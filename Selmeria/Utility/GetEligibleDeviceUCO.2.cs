/*
 * Returns the eligible device profile for a utility type. For TPP, GetRepoResponse picks an
 * environment through Getenvironment, maps it to a repository host with GetdlmUrl and fetches
 * /api/v1/profile with a client certificate, and GetEligibleDevice then parses the body. For
 * AIGQuickON, and for the environment on non-Windows systems, ReadConfig parses a local JSON file
 * whose path comes from GlobalSettings. TPP fetch and parse failures are logged and leave an empty
 * root, while ReadConfig errors reach the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;

namespace Selmeria.Utility
{
    public class GetEligibleDeviceUCO
    {
        /// <summary>
        /// Any type other than TPP or AIGQuickON gets a freshly constructed root, as does a TPP
        /// fetch with an empty body. The AIGQuickON branch reads the config named by
        /// GlobalSettings.utility_type, not by type, and does not catch ReadConfig exceptions.
        /// </summary>
        public static EligibleDeviceRoot GetEligibleDevice(string type)
        {
            GlobalSettings._BaseDirectoryPath = GlobalSettings.SetBasePath();
            var eligibleDevice = new EligibleDeviceRoot();

            if (type == "TPP")
            {
                string response = GetRepoResponse(type);

                try
                {
                    // GetRepoResponse returns an empty string for every failure or unsuccessful
                    // status, so that case skips parsing.
                    if (response != null && !response.Equals(String.Empty))
                    {
                        eligibleDevice = JsonConvert.DeserializeObject<EligibleDeviceRoot>(response);
                    }
                }
                catch (Exception e)
                {
                    GlobalSettings._logger.LogEvent("Get Eligible Device Repo: {0}" + e, Path.Combine(GlobalSettings._BaseDirectoryPath, "Log", "Log.txt"));
                }
            }
            else if (type == "AIGQuickON")
            {
                eligibleDevice = ReadConfig(GlobalSettings.utility_type);
            }
            return eligibleDevice;
        }

        /// <summary>
        /// The body is kept only when RestSharp reports success. An error status, or an exception
        /// during the environment lookup, certificate loading or the request, yields an empty
        /// string, and exceptions are logged.
        /// </summary>
        private static string GetRepoResponse(string type)
        {
            string responseContent = string.Empty;
            try
            {
                var environment = Getenvironment(type);
                string url = GetdlmUrl(environment);
                var clientHandler = new HttpClientHandler();
                clientHandler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                // ServicePointManager members are static, so these settings apply to the whole
                // process and not only to this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                Certificates.GetCertificatesAutomatically();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.DefaultConnectionLimit = 9999;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The client certificate is loaded from curl/thingspro-proxy.pfx under the base
                // directory. A missing or unreadable file throws, and that ends in the catch
                // below.
                var pfxPath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "curl", "thingspro-proxy.pfx"));
                var cert = new X509Certificate2(pfxPath, "<pfx-password>");

                var options = new RestClientOptions(url)
                {
                    ConfigureMessageHandler = handler => clientHandler,
                    ClientCertificates = new X509CertificateCollection() { cert },
                };
                var client = new RestClient(options);

                var request = new RestRequest("/api/v1/profile", Method.Get);
                request.RequestFormat = DataFormat.Json;
                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", ParameterType.RequestBody);

                RestResponse response = client.Execute(request);

                int iStatusCode = (int)response.StatusCode;
                if (response.IsSuccessful)
                    responseContent = response.Content;
            }
            catch (Exception e)
            {
                GlobalSettings._logger.LogEvent("Get Eligible Device Repo: {0}" + e, Path.Combine(GlobalSettings._BaseDirectoryPath, "Log", "Log.txt"));
            }


            return responseContent;
        }

        /// <summary>
        /// The comparison is exact and case-sensitive. "dev" and "develop" share one host, and any
        /// other name, such as "Prod" or an empty string, falls back to the prod host.
        /// </summary>
        private static string GetdlmUrl(string environment)
        {
            string dlmUrl = string.Empty;
            if (environment.Equals("prod"))
                dlmUrl = "https://repo.cloud-prod.example";
            else if (environment.Equals("stage"))
                dlmUrl = "https://repo.cloud-staging.example";
            else if (environment.Equals("dev"))
                dlmUrl = "https://repo.cloud-dev.example";
            else if (environment.Equals("develop"))
                dlmUrl = "https://repo.cloud-dev.example";
            else
                dlmUrl = "https://repo.cloud-prod.example";
            return dlmUrl;
        }

        /// <summary>
        /// On Windows the DLM value under the QuickON registry key is used. When it is absent, the
        /// result is set to "prod" and the lookup is retried, up to three passes in all, so a
        /// missing value gives three log lines and "prod". On other systems DLM comes from the
        /// config for type and is reread while it is null, again up to three passes.
        /// </summary>
        private static string Getenvironment(string type)
        {
            string environment = string.Empty;
            int j = 0;
            object value = null;
            do
            {
                if (CheckPlatform.CheckOSWindows())
                {
                    value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SELMERIA\\AIG QuickON", "DLM", null);

                    if (value != null)
                    {
                        environment = value.ToString();
                        break;
                    }
                    else
                    {
                        GlobalSettings._logger.LogEvent("environment = " + "");
                        environment = "prod";
                    }
                }
                else
                {
                    var eligibleDeviceData = ReadConfig(type);
                    value = eligibleDeviceData.data.DLM;
                    environment = eligibleDeviceData.data.DLM;
                }
                j++;
            } while (value == null && j < 3);

            return environment;
        }

        /// <summary>
        /// Only TPP and AIGQuickON select a file; for any other type the empty string is parsed.
        /// Read and parse errors are written to the console and rethrown, so Getenvironment and
        /// GetEligibleDevice see them.
        /// </summary>
        public static EligibleDeviceRoot ReadConfig(string type)
        {
            string _BaseDirectoryPath = GlobalSettings.SetBasePath();
            var eligibleDeviceData = new EligibleDeviceRoot();
            try
            {
                string value = string.Empty;

                if (type == "TPP")
                {
                    value = File.ReadAllText(GlobalSettings._TPPJsonpath);
                }
                else if (type == "AIGQuickON")
                {
                    value = File.ReadAllText(GlobalSettings._AIGQuickONJsonpath);
                }

                eligibleDeviceData = JsonConvert.DeserializeObject<EligibleDeviceRoot>(value);
                return eligibleDeviceData;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                throw;
            }
        }
    }
}
