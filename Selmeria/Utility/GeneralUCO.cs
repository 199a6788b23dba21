/*
 * Answers queries about supported models, licence texts and software versions. It reads the
 * per-type JSON config through GetEligibleDeviceUCO.ReadConfig and, on Windows, two registry
 * values. GetGeneral merges any newly fetched model list into that config and writes it back.
 * GetModelTPESupportVersion picks a repository URL from the configured environment, queries it
 * with a client certificate and returns versions in descending text order. CopyPackageToDevice
 * uploads a file over SCP, one upload at a time across the process.
 */
using Amazon;
using Microsoft.Win32;
using static Selmeria.Utility.Repo;
using Renci.SshNet;
using RestSharp;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Selmeria.Utility
{
    public class GeneralUCO
    {
        /// <summary>
        /// A static lock, so concurrent calls to CopyPackageToDevice run their uploads one after
        /// another.
        /// </summary>
        private static readonly object _copy = new();
        /// <summary>
        /// Refreshes the base path and loads the stored config for type, then lets
        /// SetModelsAndVersion choose between it and the fresh list. It then copies the package
        /// version, new package version, auto-check flag and last check time from the stored
        /// config. A missing or unreadable config throws from ReadConfig.
        /// </summary>
        public static GeneralData GetGeneral(EligibleDeviceRoot newGeneralEligibleDeviceList, string type)
        {
            GlobalSettings._BaseDirectoryPath = GlobalSettings.SetBasePath();

            var data = new GeneralData();
            General generalData = new();
            EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(type);

            SetModelsAndVersion(newGeneralEligibleDeviceList, type, generalData, eligibleDeviceData);

            generalData.packageVersion = eligibleDeviceData.data.tppVersion;
            generalData.newPackageVersion = eligibleDeviceData.data.newPackageVersion;
            generalData.autoCheckSetting = eligibleDeviceData.data.autoCheckSetting;
            generalData.lastCheckedTime = eligibleDeviceData.data.lastCheckedTime;
            data.data = generalData;

            return data;
        }

        private static void SetModelsAndVersion(EligibleDeviceRoot newGeneralEligibleDeviceList, string type, General general, EligibleDeviceRoot eligibleDeviceData)
        {
            /// newGeneralEligibleDeviceList.data == null means there is no new eligible device
            if (newGeneralEligibleDeviceList.data == null)
            {
                general.supportedModels = eligibleDeviceData.data.models;
                general.supportedVersion = eligibleDeviceData.data.thingsproVersion;
            }

            /// newGeneralEligibleDeviceList.data != null means there is new eligible device, set the new model & version to eligibleDeviceData then replace the original Json file
            else
            {
                eligibleDeviceData.data.models = newGeneralEligibleDeviceList.data.models;
                eligibleDeviceData.data.thingsproVersion = newGeneralEligibleDeviceList.data.thingsproVersion;

                general.supportedModels = newGeneralEligibleDeviceList.data.models;
                general.supportedVersion = newGeneralEligibleDeviceList.data.thingsproVersion;

                // Only TPP and AIGQuickON map to a file. Any other type yields an empty path, and
                // File.WriteAllText then throws.
                string pathFile = SetConfigFilePath(type);

                // The whole stored config is rewritten, not just the two merged fields, so every
                // other setting keeps the value it was read with.
                File.WriteAllText(pathFile, Newtonsoft.Json.JsonConvert.SerializeObject(eligibleDeviceData));
            }
        }
        private static string SetConfigFilePath(string type)
        {
            string configPath = string.Empty;
            if (type == "TPP")
                configPath = GlobalSettings._TPPJsonpath;
            else if (type == "AIGQuickON")
                configPath = GlobalSettings._AIGQuickONJsonpath;

            return configPath;
        }
        /// <summary>
        /// On Windows the registry value decides, and a missing value means false. A DWORD counts
        /// as true when non-zero; a string must read True or False, or Convert.ToBoolean throws. On
        /// other systems the ScanAllDevices flag is used, from the config named by
        /// GlobalSettings.utility_type.
        /// </summary>
        public static bool CheckScanAllModel()
        {
            bool isScanAllSelected;

            if (CheckPlatform.CheckOSWindows())
            {
                object? scanState = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SELMERIA\\AIG QuickON", "ScanAllDevices", null);
                if (scanState != null)
                    isScanAllSelected = Convert.ToBoolean(scanState);
                else
                    isScanAllSelected = false;
            }
            else
            {
                EligibleDeviceRoot configSetting = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                isScanAllSelected = configSetting.data.ScanAllDevices;
            }

            return isScanAllSelected;
        }
        /// <summary>
        /// Region names come from every RegionEndpoint the AWS SDK knows. Group names come from the
        /// config's models in order, with duplicates kept.
        /// </summary>
        public static object GetSupportMode(string type)
        {
            SupportModelData data = new();
            data.data = new SupportModels();
            data.data.modelGroupList = new List<string>();
            data.data.awsRegion = new List<string>();

            IEnumerable<RegionEndpoint> regionEndpoint = RegionEndpoint.EnumerableAllRegions;
            foreach (RegionEndpoint r in regionEndpoint)
            {
                data.data.awsRegion.Add(r.DisplayName);
            }

            EligibleDeviceRoot globalModels = GetEligibleDeviceUCO.ReadConfig(type);

            bool isScanAllSelected = CheckScanAllModel();

            for (int i = 0; i < globalModels.data.models.Count; i++)
            {
                data.data.modelGroupList.Add(globalModels.data.models[i].modelGroup);
            }

            return data;
        }
        /// <summary>
        /// The three licence paths are rebuilt from the base path on every call. An unrecognised
        /// type returns an empty licence text, and a recognised type whose file is missing throws.
        /// </summary>
        public static EULAData GetEULA(string type)
        {
            EULAData data = new();
            string eulaFile = string.Empty;
            GlobalSettings._BaseDirectoryPath = GlobalSettings.SetBasePath();
            GlobalSettings._TPEEULApath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "Final_SELMERIA_TPE_EULA.txt"));
            GlobalSettings._TPPEULApath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "Final_SELMERIA_TPP_EULA.txt"));
            GlobalSettings._AIGQNEULApath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "Final_SELMERIA_AIG_QuickON_EULA.txt"));

            if (type == "TPP")
            {
                eulaFile = File.ReadAllText(GlobalSettings._TPPEULApath);
            }
            else if (type == "TPE")
            {
                eulaFile = File.ReadAllText(GlobalSettings._TPEEULApath);
            }
            else if (type == "AIGQuickON")
            {
                eulaFile = File.ReadAllText(GlobalSettings._AIGQNEULApath);
            }

            EULA eula = new();
            eula.eula = eulaFile;
            data.data = eula;
            return data;
        }
        /// <summary>
        /// statusCode receives the repository's HTTP status; data stays null unless that status is
        /// 200.
        /// </summary>
        public static TPESupportVersion GetModelTPESupportVersion(string modelName, ref int statusCode)
        {
            TPESupportVersion data = new();
            string dlmEnvironment = GetdlmEnvironment();
            string dlmUrl = GetdlmUrl(dlmEnvironment);
            statusCode = GetRepoData(modelName, data, dlmUrl);
            return data;
        }
        private static int GetRepoData(string modelName, TPESupportVersion tpeSupportVersion, string dlmUrl)
        {
            int statuscode;
            string baseUrl = dlmUrl;
            Certificates.GetCertificatesAutomatically();
            // ServicePointManager settings are static and process-wide.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.DefaultConnectionLimit = 9999;

            // This file is resolved from the application's base directory, whereas
            // GetEligibleDeviceUCO resolves the same file under GlobalSettings._BaseDirectoryPath.
            var certificateFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "curl", "thingspro-proxy.pfx"));
            X509Certificate2 certificate = new X509Certificate2(certificateFile, "<certificate-password>");
            // The message-handler lambda ignores the handler RestSharp builds and returns the
            // shared GlobalSettings._clientHandler, so that handler's connection settings apply to
            // this request.
            var options = new RestClientOptions(baseUrl)
            {
                ConfigureMessageHandler = handler => GlobalSettings._clientHandler,
                ClientCertificates = new X509CertificateCollection { certificate }
            };
            var client = new RestClient(options);
            var request = new RestRequest($"/api/v1/packages?category=tpe&model={modelName}", Method.Get);
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("application/json", ParameterType.RequestBody, true);
            var response = client.Execute(request);

            // The status is recorded before parsing, so the caller gets it even when nothing is
            // parsed.
            statuscode = (int)response.StatusCode;
            SetTPESupportVersion(tpeSupportVersion, response);
            return statuscode;
        }

        /// <summary>
        /// This only acts on a 200 response. The list is de-duplicated, sorted with the default
        /// string comparer, then reversed, so the order is by text and not by number: 1.10 and 1.2
        /// sort to 1.10, 1.2 and come back as 1.2, 1.10.
        /// </summary>
        private static void SetTPESupportVersion(TPESupportVersion tpeSupportVersion, RestResponse response)
        {

            if (response.StatusCode == HttpStatusCode.OK)
            {
                RepoInfo repoInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<RepoInfo>(response.Content!)!;
                var list = repoInfo.data.Where(x => x.version != "").Select(x => x.version).ToList();
                tpeSupportVersion.data = list.Distinct().ToList();
                tpeSupportVersion.data.Sort();
                tpeSupportVersion.data.Reverse();
            }

        }
        /// <summary>
        /// Matches are exact and case-sensitive. dev and develop share one host, and any other
        /// name, including an empty one, falls back to the prod host.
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
        /// Tries up to three times. On Windows a found registry value ends the loop at once; each
        /// miss logs, sets prod and retries, so a machine without the value ends up with prod. On
        /// other systems the DLM field of the TPP config is used as read. If that field is missing,
        /// it is read again, up to three reads in all, and then prod is returned.
        /// </summary>
        private static string GetdlmEnvironment()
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
                    EligibleDeviceRoot getEligibleDeviceRoot = GetEligibleDeviceUCO.ReadConfig("TPP");
                    tempEnvironment = getEligibleDeviceRoot.data.DLM;
                    currentEnvironment = getEligibleDeviceRoot.data.DLM ?? "prod";
                }
                count++;
            }
            while (tempEnvironment == null && count < 3);
            return currentEnvironment;
        }
        /// <summary>
        /// Flattens every model's modelName list into one list in config order: models named [A, B]
        /// and [C] give A, B, C.
        /// </summary>
        public static List<string> GetSupportDeviceList()
        {
            List<string> globalDeviceModelBlackList = new List<string>();
            EligibleDeviceRoot getEligibleDeviceRoot = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);

            int supdevicemodellength = 0;

            for (int i = 0; i < getEligibleDeviceRoot.data.models.Count; i++)
            {
                for (int j = 0; j < getEligibleDeviceRoot.data.models[i].modelName.Count; j++)
                {
                    globalDeviceModelBlackList.Add(getEligibleDeviceRoot.data.models[i].modelName[j]);
                    supdevicemodellength += 1;
                }
            }

            return globalDeviceModelBlackList;
        }
        /// <summary>
        /// Scan-all makes every model supported. Otherwise the device's model name only has to
        /// contain a configured name: with AB-12 configured, AB-12-X passes. An empty name is never
        /// supported.
        /// </summary>
        public static bool CheckIfModelSupported(string modelname)
        {
            bool isScanAllSelected = CheckScanAllModel();
            bool isSupport = false;

            List<String> eligibleDeviceModelList = GetSupportDeviceList();

            if (isScanAllSelected)
                isSupport = true;
            else
            {
                if (modelname != string.Empty)
                {
                    string? isInList = eligibleDeviceModelList.FirstOrDefault(supported => modelname.Contains(supported));
                    if (isInList != null)
                        isSupport = true;
                }
            }

            return isSupport;
        }
        /// <summary>
        /// Holds _copy for the whole connect, upload and disconnect. Any exception, such as an
        /// unreachable device, a rejected login or a missing local file, makes it return false with
        /// no detail.
        /// </summary>
        public static bool CopyPackageToDevice(SCPParameter scpParameter)
        {
            lock (_copy)
            {
                Debug.WriteLine("Upload file ---> Ongoing");
                try
                {
                    using (var scp = new ScpClient(scpParameter.ipv6Address, scpParameter.username, scpParameter.password))
                    {
                        scp.Connect();
                        using (var stream = File.OpenRead(scpParameter.localFilePath!))
                        {
                            scp.Upload(stream, scpParameter.remoteFilePath);
                        }
                        scp.Disconnect();
                    }
                    Debug.WriteLine("Upload file ---> Done");
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }

            }
        }
    }
}
