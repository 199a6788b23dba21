/*
 * Supplies the list of eligible device models. For TPP it fetches the profile from the package
 * repository chosen by the configured environment; for AIGQuickON it reads the local config.
 * ReadConfig loads and parses the per-type JSON config, which the rest of the library reads and
 * GeneralUCO writes back. On the repository path, network and parse failures are logged and yield
 * an empty result.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Selmeria.Utility
{
    public class GetEligibleDeviceUCO
    {
        /// <summary>
        /// The returned root has null data unless a profile was parsed. GeneralUCO.GetGeneral
        /// treats null data as meaning no new models and keeps the stored list. Any type other than
        /// the two handled also gets this empty root.
        /// </summary>
        public static EligibleDeviceRoot GetEligibleDevice(string type)
        {
            GlobalSettings._BaseDirectoryPath = GlobalSettings.SetBasePath();
            EligibleDeviceRoot newGeneralEligibleDeviceList = new();
            if (type == "TPP")
            {
                string responseRepo = GetRepoResponse(type);
                try
                {
                    // An unsuccessful or empty response is taken as no
                    // update.
                    if (responseRepo != null && !responseRepo.Equals(string.Empty))
                    {
                        newGeneralEligibleDeviceList = JsonConvert.DeserializeObject<EligibleDeviceRoot>(responseRepo)!;
                    }
                }
                catch (Exception ex)
                {
                    GlobalSettings._logger.LogEvent($"Get Eligible Device Repo: {ex}", Path.Combine(GlobalSettings._BaseDirectoryPath, "Log", "Log.txt"));
                }
            }
            else if (type == "AIGQuickON")
            {
                // Reads the config named by GlobalSettings.utility_type, which need not be the one
                // for type.
                newGeneralEligibleDeviceList = ReadConfig(GlobalSettings.utility_type);
            }
            return newGeneralEligibleDeviceList;
        }
        /// <summary>
        /// Returns the raw body. If building the request or loading the certificate throws, the
        /// error is logged and an empty string is returned. An unsuccessful HTTP status also
        /// yields an empty string.
        /// </summary>
        private static string GetRepoResponse(string type)
        {
            string responseContent = string.Empty;
            try
            {
                var environment = Getenvironment(type);
                string dlmUrl = GetdlmUrl(environment);
                Certificates.GetCertificatesAutomatically();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.DefaultConnectionLimit = 9999;
                // Resolved under GlobalSettings._BaseDirectoryPath, which GetEligibleDevice sets
                // just before calling this method.
                var certificateFile = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "curl", "thingspro-proxy.pfx"));
                X509Certificate2 certificate = new X509Certificate2(certificateFile, "<certificate-password>");
                var options = new RestClientOptions(dlmUrl)
                {
                    ConfigureMessageHandler = handler => GlobalSettings._clientHandler,
                    ClientCertificates = new X509CertificateCollection { certificate }
                };
                var client = new RestClient(options);
                var request = new RestRequest("/api/v1/profile", Method.Get);
                request.RequestFormat = DataFormat.Json;
                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", ParameterType.RequestBody, true);
                var response = client.Execute(request);
                var statuscode = (int)response.StatusCode;
                if (response.IsSuccessful)
                    responseContent = response.Content!;
            }
            catch (Exception ex)
            {
                GlobalSettings._logger.LogEvent($"Get Eligible Device Repo: {ex}", Path.Combine(GlobalSettings._BaseDirectoryPath, "Log", "Log.txt"));
            }
            return responseContent;

        }
        /// <summary>
        /// Same mapping as GeneralUCO.GetdlmUrl: unknown names fall back to the prod host.
        /// </summary>
        private static string GetdlmUrl(string environment)
        {
            string dlmurl = string.Empty;
            if (environment.Equals("prod"))
                dlmurl = "https://repo.example";
            else if (environment.Equals("stage"))
                dlmurl = "https://repo-staging.example";
            else if (environment.Equals("dev"))
                dlmurl = "https://repo-dev.example";
            else if (environment.Equals("develop"))
                dlmurl = "https://repo-dev.example";
            else
                dlmurl = "https://repo.example";
            return dlmurl;
        }
        /// <summary>
        /// Same rules as the environment lookup in GeneralUCO, except that on non-Windows systems
        /// DLM is read from the config for the given type.
        /// </summary>
        private static string Getenvironment(string type)
        {
            string currentEnvironment = string.Empty;
            int count = 0;

            object? tempEnvironment = null;
            do
            {
                if (CheckPlatform.CheckOSWindows())
                {
                    tempEnvironment = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SELMERIA\\AIG QuickON", "DLM", null);
                    if (tempEnvironment != null)
                    {
                        currentEnvironment = tempEnvironment.ToString();
                        break;
                    }
                    GlobalSettings._logger.LogEvent("environment = ");
                    currentEnvironment = "prod";
                }
                else
                {
                    EligibleDeviceRoot getEligibleDeviceRoot = ReadConfig(type);
                    tempEnvironment = getEligibleDeviceRoot.data.DLM;
                    currentEnvironment = getEligibleDeviceRoot.data.DLM;
                }
                count++;
            }
            while (tempEnvironment == null && count < 3);
            return currentEnvironment;
        }
        /// <summary>
        /// Reads the JSON path kept in GlobalSettings for TPP or AIGQuickON. Any read or parse
        /// error is written to the console and rethrown, so a missing or malformed config file
        /// reaches the caller.
        /// </summary>
        public static EligibleDeviceRoot ReadConfig(string type)
        {
            string path = GlobalSettings.SetBasePath();
            EligibleDeviceRoot configSetting = new EligibleDeviceRoot();
            string passFile = string.Empty;

            try
            {
                if (type == "TPP")
                {
                    passFile = File.ReadAllText(GlobalSettings._TPPJsonpath);
                }
                else if (type == "AIGQuickON")
                {
                    passFile = File.ReadAllText(GlobalSettings._AIGQuickONJsonpath);
                }
                else if (type == "Swift")
                {
                    passFile = File.ReadAllText(Selmeria.Device.GeneralInformation.Setting.SwiftJsonpath);
                }

                configSetting = Newtonsoft.Json.JsonConvert.DeserializeObject<EligibleDeviceRoot>(passFile)!;

                return configSetting;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
        }
    }
}
