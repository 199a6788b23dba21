/*
 * Answers configuration queries: which device models and versions are supported, which licence
 * text belongs to a product type, whether every device should be scanned, and which package
 * versions a repository lists for a model. Most methods read the per-type JSON config through
 * GetEligibleDeviceUCO.ReadConfig, while on Windows the scan-all flag and the repository
 * environment come from registry values instead. GetGeneral merges a freshly supplied model list
 * into the stored config and saves it. GetModelTPESupportVersion chains GetdlmEnvironment,
 * GetdlmUrl, GetRepoData and SetTPESupportVersion, and CopyPackageToDevice runs SCP uploads one at
 * a time under a static lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Amazon;
using Renci.SshNet;
using RestSharp;
using RestSharp.Authenticators;
using Amazon.Runtime;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace Selmeria.Utility
{
    /// <summary>
    /// All members are static; apart from the upload lock, shared state lives in GlobalSettings,
    /// whose base directory and licence paths some of these methods overwrite.
    /// </summary>
    public class GeneralUCO
    {
        /// <summary>
        /// get general configuration information
        /// </summary>
        public static GeneralData GetGeneral(EligibleDeviceRoot newGeneralEligibleDeviceList, string type)
        {
            // The base path is reset on every call, and the new value is seen by every other
            // reader of GlobalSettings.
            GlobalSettings._BaseDirectoryPath = GlobalSettings.SetBasePath();
            var generalData = new GeneralData();
            var general = new General();
            // GetGeneral and SetModelsAndVersion both read this object, and SetModelsAndVersion
            // may replace its models and version before the package fields below are copied.
            var eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(type);

            SetModelsAndVersion(newGeneralEligibleDeviceList, type, general, eligibleDeviceData);

            general.packageVersion = eligibleDeviceData.data.tppVersion;
            general.newPackageVersion = eligibleDeviceData.data.newPackageVersion;
            general.autoCheckSetting = eligibleDeviceData.data.autoCheckSetting;
            general.lastCheckedTime = eligibleDeviceData.data.lastCheckedTime;

            generalData.data = general;
            return generalData;
        }

        private static void SetModelsAndVersion(EligibleDeviceRoot newGeneralEligibleDeviceList, string type, General general, EligibleDeviceRoot eligibleDeviceData)
        {
            // A null data section means nothing new was supplied, so the stored models and version
            // are reported as they are and no file is written.
            if (newGeneralEligibleDeviceList.data == null)
            {
                general.supportedModels = eligibleDeviceData.data.models;
                general.supportedVersion = eligibleDeviceData.data.thingsproVersion;
            }
            else
            {
                // The config object and the returned General both get the new values, so the
                // caller sees what is written to disk.
                eligibleDeviceData.data.models = newGeneralEligibleDeviceList.data.models;
                eligibleDeviceData.data.thingsproVersion = newGeneralEligibleDeviceList.data.thingsproVersion;

                general.supportedModels = newGeneralEligibleDeviceList.data.models;
                general.supportedVersion = newGeneralEligibleDeviceList.data.thingsproVersion;

                // Only TPP and AIGQuickON resolve to a file; any other type gives an empty path,
                // which File.WriteAllText rejects by throwing.
                string path = SetConfigFilePath(type);
                // The whole config is serialized, so settings such as the auto-check flag are
                // written back with the values just read.
                File.WriteAllText(path, JsonConvert.SerializeObject(eligibleDeviceData));
            }
        }

        private static string SetConfigFilePath(string type)
        {
            string path = string.Empty;

            // Comparison is exact and case-sensitive: "tpp" gets the empty path.
            if (type == "TPP")
            {
                path = GlobalSettings._TPPJsonpath;
            }

            else if (type == "AIGQuickON")
            {
                path = GlobalSettings._AIGQuickONJsonpath;
            }
            return path;
        }

        public static bool CheckScanAllModel()
        {
            bool scanAll = false;
            // On Windows the registry alone decides; elsewhere the config named by
            // GlobalSettings.utility_type supplies the flag.
            if (CheckPlatform.CheckOSWindows())
            {
                object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SELMERIA\\AIG QuickON", "ScanAllDevices", null);

                if (value != null)
                {
                    // Convert.ToBoolean treats a non-zero DWORD as true, and a string value must
                    // read True or False, otherwise it throws FormatException.
                    scanAll = Convert.ToBoolean(value);
                }
                else
                {
                    scanAll = false;
                }
            }
            else
            {
                var data = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                scanAll = data.data.ScanAllDevices;
            }

            return scanAll;
        }
        public static object GetSupportMode(string type)
        {
            SupportModelData data = new SupportModelData();
            data.data = new SupportModels();
            data.data.modelGroupList = new List<string>();
            data.data.awsRegion = new List<string>();

            // Every region the AWS SDK knows is listed by display name, whatever the type.
            IEnumerable<RegionEndpoint> list = RegionEndpoint.EnumerableAllRegions;
            foreach (RegionEndpoint rp in list)
            {
                data.data.awsRegion.Add(rp.DisplayName);
            }

            EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(type);

            bool scanAll = CheckScanAllModel();
            // One group name per configured model, in config order, so two models in the same
            // group add that name twice.
            for (int j = 0; j < eligibleDeviceData.data.models.Count; j++)
            {
                data.data.modelGroupList.Add(eligibleDeviceData.data.models[j].modelGroup);
            }

            return data;
        }

        public static EULAData GetEULA(string type)
        {
            EULAData eula = new EULAData();
            string value = string.Empty;
            // All three licence paths are rebuilt from the refreshed base path on each call and
            // stored in GlobalSettings.
            GlobalSettings._BaseDirectoryPath = GlobalSettings.SetBasePath();
            GlobalSettings._TPEEULApath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "Final_SELMERIA_TPE_EULA.txt"));
            GlobalSettings._TPPEULApath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "Final_SELMERIA_TPP_EULA.txt"));
            GlobalSettings._AIGQNEULApath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "Final_SELMERIA_AIG_QuickON_EULA.txt"));

            // An unmatched type leaves value empty, so the caller gets an empty licence; a matched
            // type whose file is missing throws from File.ReadAllText.
            if (type == "TPP")
            {
                value = File.ReadAllText(GlobalSettings._TPPEULApath);
            }
            else if (type == "TPE")
            {
                value = File.ReadAllText(GlobalSettings._TPEEULApath);
            }
            else if (type == "AIGQuickON")
            {
                value = File.ReadAllText(GlobalSettings._AIGQNEULApath);
            }

            EULA e = new EULA();
            e.eula = value;
            eula.data = e;
            return eula;
        }

        public static TPESupportVersion GetModelTPESupportVersion(string modelName, ref int statusCode)
        {
            TPESupportVersion tpeSupportVersion = new TPESupportVersion();
            // The environment picks the repository host; statusCode receives the HTTP status, and
            // the versions are filled in only on a 200.
            string environment = GetdlmEnvironment();
            string dlmUrl = GetdlmUrl(environment);
            statusCode = GetRepoData(modelName, tpeSupportVersion, dlmUrl);

            return tpeSupportVersion;
        }

        /// <summary>
        /// Static, so every caller in the process shares this one lock.
        /// </summary>
        private static object _copy = new object();
        public static bool CopyPackageToDevice(SCPParameter scpParameter)
        {
            // Held across connect, upload and disconnect, so a second upload waits until the first
            // has finished.
            lock (_copy)
            {
                System.Diagnostics.Debug.WriteLine("Upload file ---> Ongoing");
                try
                {
                    using (var scp = new ScpClient(scpParameter.ipv6Address, scpParameter.username, scpParameter.password))
                    {
                        scp.Connect();

                        using (Stream localFile = System.IO.File.OpenRead(scpParameter.localFilePath))
                        {
                            scp.Upload(localFile, scpParameter.remoteFilePath);
                        }
                        scp.Disconnect();
                    }
                    System.Diagnostics.Debug.WriteLine("Upload file ---> Done");
                    return true;
                }
                catch (System.Exception)
                {
                    // Any failure, such as an unreachable host, a rejected login or a missing
                    // local file, gives false with no detail; the using blocks still dispose the
                    // client and the stream.
                    return false;
                }
            }
        }

        private static int GetRepoData(string modelName, TPESupportVersion tpeSupportVersion, string dlmUrl)
        {
            int iStatusCode;
            var url = dlmUrl;
            Certificates.GetCertificatesAutomatically();
            // ServicePointManager settings are process-wide, so these affect later requests made
            // through it, not just this one.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.DefaultConnectionLimit = 9999;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The client certificate is looked up in a curl folder under the application's base
            // directory.
            var pfxPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "curl", "thingspro-proxy.pfx"));
            var cert = new X509Certificate2(pfxPath, "<pfx-password>");
            var clientHandler = new HttpClientHandler();
            // A server certificate is accepted only when the TLS policy check reports no errors.
            clientHandler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
            {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
            {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };

            // ConfigureMessageHandler discards the handler RestSharp supplies and returns
            // clientHandler, so the validation callback above applies to this client.
            var options = new RestClientOptions(url)
            {
                ConfigureMessageHandler = handler => clientHandler,
                ClientCertificates = new X509CertificateCollection() { cert },
            };
            // The client is disposed after its single request.
            using (var client = new RestClient(options))
            {
                // The path is appended to the base URL and asks for packages of category tpe for
                // the given model.
                var request = new RestRequest("/api/v1/packages?category=tpe&model=" + modelName, Method.Get);
                request.RequestFormat = DataFormat.Json;
                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", ParameterType.RequestBody);

                RestResponse response = client.Execute(request);
                // The status is captured before parsing, so the caller gets it even when no
                // versions are set.
                iStatusCode = (int)response.StatusCode;
                SetTPESupportVersion(tpeSupportVersion, response);
            }

            return iStatusCode;
        }

        private static void SetTPESupportVersion(TPESupportVersion tpeSupportVersion, RestResponse response)
        {
            // Any other status leaves tpeSupportVersion untouched.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                Repo.RepoInfo result = JsonConvert.DeserializeObject<Repo.RepoInfo>(response.Content);
                // Entries with an empty version are dropped before de-duplication.
                List<string> list = result.data.Where(x => x.version != "").Select(x => x.version).ToList();
                tpeSupportVersion.data = list.Distinct().ToList();
                // The default string sort followed by a reverse gives descending text order, not
                // numeric order: 1.10 and 1.9 sort to 1.10, 1.9 and come back as 1.9, 1.10.
                tpeSupportVersion.data.Sort();
                tpeSupportVersion.data.Reverse();
            }
        }

        private static string GetdlmUrl(string environment)
        {
            string dlmUrl = string.Empty;
            // Names must match exactly and case-sensitively; dev and develop share a host, and
            // anything else, including an empty string, falls back to prod.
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

        private static string GetdlmEnvironment()
        {
            string environment = string.Empty;
            int j = 0;
            object value = null;
            // Runs at most three passes. On Windows a DLM registry value ends the loop at once,
            // and each miss logs, sets prod and tries again, so a machine without the value ends
            // with prod after three reads.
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
                    // Off Windows the DLM field of the TPP config is used whatever the utility
                    // type; a null field gives prod and another read, up to three reads in all.
                    var eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig("TPP");
                    value = eligibleDeviceData.data.DLM;
                    environment = eligibleDeviceData.data.DLM ?? "prod";
                }
                j++;
            } while (value == null && j < 3);

            return environment;
        }

        public static List<string> GetSupportDeviceList()
        {
            List<string> modelList = new List<string>();
            var eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            int key = 0;

            // Flattens each model's modelName list in config order: models named [X] and [Y, Z]
            // give X, Y, Z.
            for (int i = 0; i < eligibleDeviceData.data.models.Count; i++)
            {
                for (int j = 0; j < eligibleDeviceData.data.models[i].modelName.Count; j++)
                {
                    modelList.Add(eligibleDeviceData.data.models[i].modelName[j]);
                    key++;
                }
            }


            return modelList;
        }

        public static bool CheckIfModelSupported(string modelname)
        {
            bool scanAll = CheckScanAllModel();
            bool isSupported = false;

            // The list is loaded even when scan-all makes it unneeded, so a failing config read
            // still throws here.
            List<string> modelList = GetSupportDeviceList();
            if (scanAll)
                isSupported = true;
            else
            {
                // An empty device name is never supported when scan-all is off.
                if (modelname != String.Empty)
                {
                    // This is a substring match: with P-10 configured, both P-10 and P-100 pass,
                    // and the first configured name in list order that matches decides.
                    string model = modelList.FirstOrDefault(supported => modelname.Contains(supported));

                    if (model != null)
                        isSupported = true;
                }
            }

            return isSupported;
        }
    }
}
