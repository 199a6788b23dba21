/*
 * Sorts the devices chosen for a provisioning plan into eligible and ineligible lists, and gives
 * each rejected device a keyed reason message. CheckDeviceFirmware builds review records from the
 * device inventory and can narrow them to the plan's supported model through CheckSupportModel. It
 * then checks each record's firmware, serial number and TPE state. For a device without TPE it
 * calls GetSoftwareRepo, which fetches the package list through GetRepoResponse and picks the
 * newest package that fits the device's model, firmware and installed ThingsPro version. The
 * repository host depends on an environment name, read from the registry on Windows and from a
 * config file on other platforms.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;
using RestSharp;
using Selmeria.Utility;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using static Selmeria.Utility.Repo;

namespace Selmeria.Device.GeneralInformation
{
    /// <summary>
    /// Holds no state of its own; shared inputs come from the static GlobalSettings._PlanContent,
    /// and output is logged through Setting.logger.
    /// </summary>
    public class CheckEligibleDeviceUCO
    {
        public CheckEligibleDeviceUCO()
        {
        }

        /// <summary>
        /// Returns one ReviewDeviceData whose eligible and ineligible lists together hold the
        /// requested IPs that were found in deviceList; an IP that matches no device's ipv6Address
        /// produces no entry at all. GlobalSettings._PlanContent must be loaded first, since its
        /// supportModel and tpeInstallation settings are read here.
        /// </summary>
        public ReviewDeviceData CheckDeviceFirmware(string planId, List<string> deviceIpList, List<DeviceInfo> deviceList)
        {
            var response = new ReviewDeviceData();
            response.data = new ReviewDeviceListData();
            response.data.eligibleDevices = new List<ReviewDeviceInfo>();
            response.data.ineligibleDevices = new List<ReviewDeviceInfo>();
            // Working list in the order of deviceIpList; a duplicated IP yields a duplicated
            // record, which the serial-number check below rejects when the first copy was
            // accepted.
            List<ReviewDeviceInfo> reviewDeviceInfoList = new List<ReviewDeviceInfo>();

            for (int i = 0; i < deviceIpList.Count; i++)
            {
                for (int j = 0; j < deviceList.Count; j++)
                {
                    // Matching uses the IPv6 address only, and the break keeps just the first
                    // device with that address, so ipAddress below is also the IPv6 address.
                    if (deviceList[j].ipv6Address.Equals(deviceIpList[i]))
                    {
                        ReviewDeviceInfo reviewDeviceInfo = new ReviewDeviceInfo();
                        reviewDeviceInfo.ipAddress = deviceList[j].ipv6Address;
                        reviewDeviceInfo.ipv4Address = deviceList[j].ipv4Address;
                        reviewDeviceInfo.ipv6Address = deviceList[j].ipv6Address;

                        // Only a null softwareVersion counts as TPE not installed; an empty string
                        // still counts as installed.
                        if (deviceList[j].softwareVersion != null)
                        {
                            reviewDeviceInfo.tpeInstalled = true;
                        }
                        else
                        {
                            reviewDeviceInfo.tpeInstalled = false;
                        }

                        reviewDeviceInfo.modelName = deviceList[j].modelName;
                        reviewDeviceInfo.serialNumber = deviceList[j].serialNumber;
                        reviewDeviceInfo.softwareVersion = deviceList[j].softwareVersion;
                        reviewDeviceInfo.firmwareVersion = deviceList[j].firmwareVersion;

                        // Each record gets its own Message so that reason keys set later belong to
                        // that device alone.
                        reviewDeviceInfo.message = new Message();

                        reviewDeviceInfoList.Add(reviewDeviceInfo);
                        break;
                    }
                }
            }

            // Model filtering runs only when the plan names a model; CheckSupportModel adds
            // mismatched devices straight to response's ineligible list, so those devices skip
            // every check below and are not logged.
            if (GlobalSettings._PlanContent.data.supportModel != null)
            {
                if (!GlobalSettings._PlanContent.data.supportModel.model.Equals(string.Empty)
                  && GlobalSettings._PlanContent.data.supportModel.model != null)
                {
                    reviewDeviceInfoList = CheckSupportModel(planId, reviewDeviceInfoList, response );
                }
              
            }

            // Checks run in a fixed order and the first failure decides the reason: null firmware,
            // empty firmware, duplicate serial number, then TPE availability. Every branch ends in
            // continue, so each record lands in exactly one list.
            for (int k = 0; k < reviewDeviceInfoList.Count; k++)
            {
                // Passed by ref to GetSoftwareRepo; a non-null value afterwards is treated as the
                // failure reason.
                Message message = new Message();

                // A null firmware version is reported as a password failure, while an empty string
                // is reported as no response from the device.
                if (reviewDeviceInfoList[k].firmwareVersion == null)
                {
                    reviewDeviceInfoList[k].message.key = "DEVICE_PASSWORD_ERROR";
                    reviewDeviceInfoList[k].message.value = "Wrong password for the target device.";
                    response.data.ineligibleDevices.Add(reviewDeviceInfoList[k]);
                    Setting.logger.LogEvent( reviewDeviceInfoList[k].ipv6Address + reviewDeviceInfoList[k].modelName + " Ineligible message =" + reviewDeviceInfoList[k].message.value);
                    continue;
                }
                else if (reviewDeviceInfoList[k].firmwareVersion.Equals(string.Empty))
                {
                    reviewDeviceInfoList[k].message.key = "DEVICE_APP_ERROR";
                    reviewDeviceInfoList[k].message.value = "No response from device.";
                    response.data.ineligibleDevices.Add(reviewDeviceInfoList[k]);
                    Setting.logger.LogEvent( reviewDeviceInfoList[k].ipv6Address + reviewDeviceInfoList[k].modelName + " Ineligible message =" + reviewDeviceInfoList[k].message.value);
                    continue;
                }

                // Serials are compared only with devices already accepted, so the first accepted
                // record with a serial wins; a record rejected earlier does not block a later one
                // with the same serial.
                bool isDeviceIn = false;
                for (int j = 0; j < response.data.eligibleDevices.Count; j++)
                {
                    if (reviewDeviceInfoList[k].serialNumber.Equals(response.data.eligibleDevices[j].serialNumber))
                    {
                        reviewDeviceInfoList[k].message.key = "DEVICE_IS_EXISTED";
                        reviewDeviceInfoList[k].message.value = "There is already the device with the same Serial Number.";
                        response.data.ineligibleDevices.Add(reviewDeviceInfoList[k]);
                        Setting.logger.LogEvent( reviewDeviceInfoList[k].ipv6Address + reviewDeviceInfoList[k].modelName + " Ineligible message =" + reviewDeviceInfoList[k].message.value);
                        isDeviceIn = true;
                        break;
                    }
                }

                if (isDeviceIn)
                {
                    continue;
                }

                // Devices that already have TPE are accepted without a repository lookup; only
                // devices without it need an installable package.
                if (!reviewDeviceInfoList[k].tpeInstalled)
                {
                    if (!GlobalSettings._PlanContent.data.tpeInstallation.enable)
                    {
                        reviewDeviceInfoList[k].message.key = "NO_OPTION_TO_INSTALL_TPE";
                        reviewDeviceInfoList[k].message.value = "Can't proceed the provision plan due to the option of TPE installation is disabled.";
                        response.data.ineligibleDevices.Add(reviewDeviceInfoList[k]);
                        Setting.logger.LogEvent( reviewDeviceInfoList[k].ipv6Address + reviewDeviceInfoList[k].modelName + " Ineligible message =" + reviewDeviceInfoList[k].message.value);
                        continue;
                    }

                    // _dummy receives the checksum URL, which this caller does not use.
                    string tpedownloadUrl = string.Empty;
                    string _dummy = string.Empty;
                    // Category "tpe" selects the ThingsPro path. The returned URL is discarded;
                    // tpedownloadUrl is bound to the debVersionString parameter, so it receives
                    // the chosen package's version and build joined by a hyphen, such as
                    // "1.2.0-7", and that string becomes ExpectedSoftwareVersion.
                    GetSoftwareRepo(reviewDeviceInfoList[k].modelName, reviewDeviceInfoList[k].firmwareVersion, reviewDeviceInfoList[k].softwareVersion, "tpe", ref message, ref tpedownloadUrl, ref _dummy);
                    if (message.value != null)
                    {
                        reviewDeviceInfoList[k].message = message;
                        response.data.ineligibleDevices.Add(reviewDeviceInfoList[k]);
                        Setting.logger.LogEvent( reviewDeviceInfoList[k].ipv6Address + reviewDeviceInfoList[k].modelName + " Ineligible message =" + reviewDeviceInfoList[k].message.value);
                        continue;
                    }
                    reviewDeviceInfoList[k].ExpectedSoftwareVersion = tpedownloadUrl;
                    response.data.eligibleDevices.Add(reviewDeviceInfoList[k]);
                    continue;
                }
                else
                {
                    response.data.eligibleDevices.Add(reviewDeviceInfoList[k]);
                    continue;
                }
            }

            return response;
        }

        /// <summary>
        /// Splits the records by the plan's single supported model name using exact, case-sensitive
        /// equality. Matches are returned in their original order. Non-matches get NO_SUPPORT_MODEL
        /// and are appended to newReviewDeviceData.data.ineligibleDevices, so the caller's response
        /// changes as a side effect.
        /// </summary>
        public List<ReviewDeviceInfo> CheckSupportModel(string planId, List<ReviewDeviceInfo> reviewDeviceInfoList, ReviewDeviceData newReviewDeviceData)
        {
            List<ReviewDeviceInfo> supportModelList = new List<ReviewDeviceInfo>();
            for (int i = 0; i < reviewDeviceInfoList.Count; i++)
            {
                if (GlobalSettings._PlanContent.data.supportModel.model.Equals(reviewDeviceInfoList[i].modelName))
                {
                    supportModelList.Add(reviewDeviceInfoList[i]);
                }
                else
                {
                    reviewDeviceInfoList[i].message.key = "NO_SUPPORT_MODEL";
                    reviewDeviceInfoList[i].message.value = "There is no applicable Model for the device.";
                    newReviewDeviceData.data.ineligibleDevices.Add(reviewDeviceInfoList[i]);
                }
            }
            return supportModelList;
        }

        /// <summary>
        /// Returns the download URL of the chosen package, or an empty string when none fits. On
        /// success, message becomes a new Message with an empty key, and debVersionString and
        /// checksumString hold the package's version-build string and checksum URL. On failure,
        /// message carries a reason key. With category "mil" the firmware path is used and
        /// debVersionString is left untouched.
        /// </summary>
        public string GetSoftwareRepo(string modelName, string firmwareVersion, string softwareVersionString, string category, ref Message message, ref string debVersionString, ref string checksumString)
        {
            // A null or empty softwareVersionString gives Version 0.0 here, which the TPE path
            // below treats as ThingsPro not installed.
            Version tpVersion = GetThingsProVer(softwareVersionString);
            string response = GetRepoResponse(modelName, firmwareVersion, softwareVersionString, category);
            // oldVersion and oldBuildNumber track the best package picked so far; they start at
            // 0.0 and build 0, so the first qualifying package normally replaces them.
            Version oldVersion = new Version();
            int oldBuildNumber = 0;
            string url = string.Empty;
            // These flags are filled during the scan and are used after it only to choose the
            // failure message when no URL was found.
            bool firmwareVersionIsTooOld = false;
            bool modelIsMatchFinded = false;
            bool urlFined = false;
            bool milUrlFined = false;
            bool thingsproVersionIsMatch = false;
            bool thingsproVersionIsMatchWithDotAppendix = false;
            int buildNumberWithDotAppendix = 0;
            string prerelease = string.Empty;
            try
            {
                if (response != null && !response.Equals(string.Empty))
                {
                    var tpedata = ((RepoInfo)JsonConvert.DeserializeObject<RepoInfo>(response));
                    // Each entry passes a chain of filters, and a failing filter moves on to the
                    // next entry: minimum firmware first, then the applicable model, then either
                    // the MIL firmware comparison or the ThingsPro version rules and the
                    // newest-package comparison.
                    for (int j = 0; j < tpedata.data.Count; j++)
                    {
                        thingsproVersionIsMatch = false;
                        string minFirmwareVersion = tpedata.data[j].dependency.minFirmwareVersion;
                        // Keeps the leading run of digits and dots so that a trailing suffix does
                        // not reach the Version parser.
                        Regex rgx = new Regex(@"([0-9.]*\b)");
                        Match match = rgx.Match(minFirmwareVersion);
                        if (match.Success)
                        {
                            minFirmwareVersion = match.Value;
                        }
                        Version minVersion = new Version(minFirmwareVersion);
                        Version nowVersion = new Version(firmwareVersion);
                        Console.WriteLine("minFirmwareVersion:{0}", minVersion);

                        // firmwareVersionIsTooOld is set for every entry, so after the loop it
                        // reflects only the last entry in the response.
                        if (nowVersion < minVersion)
                        {
                            Console.WriteLine("firmware Version is too old");
                            firmwareVersionIsTooOld = true;
                            continue;
                        }
                        else
                        {
                            firmwareVersionIsTooOld = false;
                        }

                        // Exact, case-sensitive comparison against each applicable model name of
                        // the entry.
                        for (int i = 0; i < tpedata.data[j].dependency.applicableModel.Count; i++)
                        {
                            string applicableModel = tpedata.data[j].dependency.applicableModel[i];
                            if (modelName.Equals(applicableModel))
                            {
                                modelIsMatchFinded = true;
                                break;
                            }
                        }

                        if (modelIsMatchFinded)
                        {
                            // An entry is a MIL candidate when its firmwareVersion is newer than
                            // the device's; each later candidate overwrites url and
                            // checksumString, so the last qualifying entry in the response is the
                            // one returned.
                            if (category == "mil")
                            {
                                Version mill = new Version(tpedata.data[j].firmwareVersion);
                                if (nowVersion < mill)
                                {
                                    url = tpedata.data[j].downloadUrl;
                                    checksumString = tpedata.data[j].checksumUrl;
                                    milUrlFined = true;
                                }
                            }
                            else
                            {
                                Version n = new Version();
                                // Version 0.0 means no ThingsPro version was given: only packages
                                // with an empty applicableVersion list qualify, and both match
                                // flags are set so that the version-based failure message is not
                                // chosen.
                                if (tpVersion == n)
                                {
                                    if (tpedata.data[j].dependency.thingspro.applicableVersion.Count == 0)
                                    {
                                        thingsproVersionIsMatchWithDotAppendix = true;
                                        thingsproVersionIsMatch = true;
                                    }
                                    else
                                    {
                                        thingsproVersionIsMatch = false;
                                        continue;
                                    }
                                }

                                // An installed version such as "1.2.0-5" is split into prerelease
                                // "1.2.0" and buildNumberWithDotAppendix 5, which feed the
                                // applicability test and the newest-package comparison.
                                if (softwareVersionString != null)
                                {
                                    Regex rgx_prerelease = new Regex(@"([0-9].[0-9].[0-9])-([0-9]+)");
                                    match = rgx_prerelease.Match(softwareVersionString);
                                    GroupCollection group = match.Groups;
                                    if (match.Success)
                                    {
                                        prerelease = group[1].Value;
                                        buildNumberWithDotAppendix = int.Parse(group[2].Value);
                                    }

                                    // An entry must list the "edge" edition to be considered;
                                    // otherwise the entry is skipped.
                                    for (int z = 0; z < tpedata.data[j].dependency.thingspro.edition.Count; z++)
                                    {
                                        if (tpedata.data[j].dependency.thingspro.edition[z].Equals("edge"))
                                        {
                                            thingsproVersionIsMatchWithDotAppendix = true;
                                            break;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }

                                    if (!thingsproVersionIsMatchWithDotAppendix)
                                    {
                                        continue;
                                    }

                                    // The entry fits when one of its applicable versions equals
                                    // the installed x.y.z and the package is either a newer
                                    // version or the same version with a build at least the
                                    // installed one. With "1.2.0-5" installed, package 1.2.0 build
                                    // 7 fits and build 3 does not.
                                    for (int k = 0; k < tpedata.data[j].dependency.thingspro.applicableVersion.Count; k++)
                                    {
                                        string applicableVersion = tpedata.data[j].dependency.thingspro.applicableVersion[k];
                                        // Each part of this pattern is a single digit, so only
                                        // versions shaped like "1.2.0" are picked out.
                                        Regex rgx2 = new Regex(@"[0-9].[0-9].[0-9]");
                                        match = rgx2.Match(applicableVersion);
                                        if (match.Success)
                                        {
                                            applicableVersion = match.Value;
                                        }
                                        Version aV = new Version(applicableVersion);
                                        Version tpV = new Version(prerelease);
                                        Version tpedebV = new Version(tpedata.data[j].version);
                                        int buildNumber = int.Parse(tpedata.data[j].buildNumber);
                                        if (aV == tpV)
                                        {
                                            if (tpV < tpedebV)
                                            {
                                                thingsproVersionIsMatch = true;
                                                break;
                                            }
                                            else if (tpV == tpedebV && buildNumberWithDotAppendix <= buildNumber)
                                            {
                                                thingsproVersionIsMatch = true;
                                                break;
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            continue;
                                        }

                                    }

                                    if (!thingsproVersionIsMatch)
                                    {
                                        continue;
                                    }

                                }
                                Console.WriteLine("deb version:{0}", tpedata.data[j].version);
                                Console.WriteLine("deb downloadUrl:{0}", tpedata.data[j].downloadUrl);
                                // Newest-package selection skips a package older than the
                                // installed version, or one with the same version and a lower
                                // build. Any other package replaces the best so far when it is
                                // newer, or when it is equal with a build at least as high.
                                Version debV = new Version(tpedata.data[j].version);
                                int debBuildNumber = int.Parse(tpedata.data[j].buildNumber);
                                if (!(tpVersion > debV))
                                {
                                    if (tpVersion == debV && buildNumberWithDotAppendix > debBuildNumber)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        if (debV > oldVersion || (debV == oldVersion && debBuildNumber >= oldBuildNumber))
                                        {
                                            oldVersion = debV;
                                            oldBuildNumber = debBuildNumber;
                                            url = tpedata.data[j].downloadUrl;
                                            debVersionString = tpedata.data[j].version + "-" + tpedata.data[j].buildNumber;
                                            checksumString = tpedata.data[j].checksumUrl;
                                            // If the best package is exactly the installed
                                            // version-build string, the outputs are cleared.
                                            // oldVersion and oldBuildNumber keep its values, so
                                            // older packages still can't win and the LASTEST
                                            // message can be chosen after the loop.
                                            if (debVersionString.Equals(softwareVersionString))
                                            {
                                                url = string.Empty;
                                                debVersionString = string.Empty;
                                                checksumString = string.Empty;
                                                urlFined = false;
                                            }
                                            else
                                            {
                                                urlFined = true;
                                            }
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Reasons are tried in priority order and only the first that applies is set;
                    // if none applies, message is left as the caller passed it.
                    if (!urlFined)
                    {
                        if (tpedata.data.Count == 0)
                        {
                            message.key = "NO_MATCHING_MODEL";
                            message.value = "There is no applicable ThingsPro Edge versions for the device.";
                            Console.WriteLine("There is no applicable ThingsPro Edge versions for the device.");
                        }
                        else if (firmwareVersionIsTooOld)
                        {
                            message.key = "FIRMWARE_VERSION_IS_TOO_OLD";
                            message.value = "The target unit's firmware version doesn't meet the minimum requirement.";
                            Console.WriteLine("The target unit's firmware version doesn't meet the minimum requirement.");
                        }
                        else if (!modelIsMatchFinded)
                        {
                            message.key = "NO_MATCHING_VERSION_WAS_FOUND_FOR_THIS_MODEL";
                            message.value = "There is no applicable ThingsPro Edge version for the device.";
                            Console.WriteLine("There is no applicable ThingsPro Edge version for the device.");
                        }
                        else if (category.Equals("mil") && !milUrlFined)
                        {
                            message.key = "NO_MATCHING_MIL_UPGRADE_VERSION_WAS_FOUND_FOR_THIS_MODEL";
                            message.value = "There is no applicable MIL upgrade version for the device.";
                            Console.WriteLine("There is no applicable MIL upgrade version for the device.");
                        }
                        else if (oldVersion == tpVersion && oldBuildNumber == buildNumberWithDotAppendix)
                        {
                            message.key = "LASTEST";
                            message.value = "FW version is the lastest";
                            Console.WriteLine("FW version is the lastest");
                        }
                        else if (category.Equals("tpe") && (!thingsproVersionIsMatch || !thingsproVersionIsMatchWithDotAppendix))
                        {
                            message.key = "NOAPPLICABLEVERSION";
                            message.value = "There is no applicable ThingsPro Edge version for the device. ";
                            Console.WriteLine("There is no applicable ThingsPro Edge version for the device. ");
                        }
                    }
                }
                else
                {
                    message.key = "REPO_PAGE_NOT_FOUND";
                    message.value = "The software repo page was not found.";
                    Console.WriteLine("The software repo page was not found.");
                }
            }
            catch (Exception e)
            {
                message.key = "GET_REPO_FAILED";
                message.value = "The software repo exception.";
                Setting.logger.LogEvent("The software repo exception"+ e);
            }
            // A non-empty URL overrides any reason set above, for example one chosen on the MIL
            // path, where urlFined stays false; message is swapped for a new Message with an empty
            // key.
            if (!url.Equals(string.Empty))
            {
                Message messagetwo = new Message();
                message = messagetwo;
                message.key = string.Empty;
            }
            return url;
        }

        /// <summary>
        /// Fetches the package list as a raw string. It returns an empty string on an unsuccessful
        /// status or any exception, and GetSoftwareRepo reports that as REPO_PAGE_NOT_FOUND. The
        /// client sends a certificate loaded from the curl folder under the application base
        /// directory and uses the handler held in Selmeria.Utility.Setting._clientHandler.
        /// </summary>
        private static string GetRepoResponse(string modelName, string firmwareVersion, string softwareVersionString, string category)
        {

            string responseContext = string.Empty;
            try
            {
                string environment = GetdlmEnvironment();
                Setting.logger.LogEvent("environment = " + environment + " modelName= " + modelName + " firmwareVersion= " + firmwareVersion + " softwareVersion= " + softwareVersionString);
                string dlmUrl = GetdlmUrl(environment);
                Selmeria.Utility.Certificates.GetCertificatesAutomatically();
                // ServicePointManager settings are process-wide, so these lines also change the
                // defaults for other connections in the process; TLS 1.2 is forced here.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.DefaultConnectionLimit = 9999;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = new
                System.Security.Cryptography.X509Certificates.X509Certificate2(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "curl", "thingspro-proxy.pfx")), "<CERTIFICATE_PASSWORD>");
                RestSharp.RestClientOptions restClientOptions = new RestSharp.RestClientOptions(dlmUrl)
                {
                    ConfigureMessageHandler = (handler) => Selmeria.Utility.Setting._clientHandler,
                    ClientCertificates = new X509CertificateCollection() { certificate }
                };

                RestClient client = new RestClient(restClientOptions);
                // The query asks for offset 0 and limit 100, and no further pages are requested.
                var request = new RestRequest("/api/v1/packages?category=" + category + "&model=" + modelName + "&offset=0&limit=100", Method.Get);
                request.RequestFormat = RestSharp.DataFormat.Json;
                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", ParameterType.RequestBody);
                var response = client.Execute(request);
                var statusCode = response.StatusCode;
                if (response.IsSuccessful)
                    responseContext = response.Content;  //raw content as string

            }
            catch (Exception e)
            {
                Setting.logger.LogEvent("GetSoftwareRepo: {0}" + e);
            }
            return responseContext;
        }

        /// <summary>
        /// Maps the environment name to a repository base URL; "dev" and "develop" share a host,
        /// and any unrecognised name falls back to the same host as "prod".
        /// </summary>
        private static string GetdlmUrl(string environment)
        {
            string downloadUrl = string.Empty;
            if (environment.Equals("prod"))
            {
                downloadUrl = "https://repo.prod.example";
            }
            else if (environment.Equals("stage"))
            {
                downloadUrl = "https://repo.stage.example";
            }
            else if (environment.Equals("dev"))
            {
                downloadUrl = "https://repo.dev.example";
            }
            else if (environment.Equals("develop"))
            {
                downloadUrl = "https://repo.dev.example";
            }
            else
            {
                downloadUrl = "https://repo.prod.example";
            }
            return downloadUrl;
        }

        /// <summary>
        /// Makes up to three attempts. On Windows it takes the DLM registry value and stops at the
        /// first hit; when the value is absent each attempt logs and falls back to "prod", so
        /// "prod" is returned after three misses. On other platforms it reads DLM from the config
        /// that GetEligibleDeviceUCO.ReadConfig loads for GlobalSettings.utility_type, and stops
        /// once that value is non-null.
        /// </summary>
        private static string GetdlmEnvironment()
        {
            int count = 0;
            object dlm = null;
            string dlmContent = string.Empty;
            do
            {
                if (CheckPlatform.CheckOSWindows())
                {
                    dlm = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\SELMERIA\ThingsProProxy", "DLM", null);
                    if (dlm != null)
                    {
                        dlmContent = dlm.ToString();
                        break;
                    }
                    else
                    {
                        Setting.logger.LogEvent("environment = ");
                        dlmContent = "prod";
                    }
                }
                else
                {
                    EligibleDeviceRoot config = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                    dlm = config.data.DLM;
                    dlmContent = config.data.DLM;
                }
                count = count + 1;
            } while (dlm == null && count < 3);
            return dlmContent;
        }

        /// <summary>
        /// Reduces a version string to its first single-digit x.y.z run, so "1.2.0-5" becomes
        /// Version 1.2.0; null or empty input returns Version 0.0, which callers use for not
        /// installed.
        /// </summary>
        public static Version GetThingsProVer(string thingsproVersion)
        {
            Version tpVersion = new Version();
            if (thingsproVersion != null && !thingsproVersion.Equals(String.Empty))
            {
                string modifiedtpVersion = string.Empty;
                Regex rgx = new Regex(@"[0-9].[0-9].[0-9]");
                Match match = rgx.Match(thingsproVersion);

                if (match.Success)
                {
                    modifiedtpVersion = match.Value;
                }

                tpVersion = new Version(modifiedtpVersion);
            }
            return tpVersion;
        }
    }
}
