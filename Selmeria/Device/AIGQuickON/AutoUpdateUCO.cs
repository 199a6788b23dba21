/*
 * Checks a remote update service for the newest release, keeps the result in the shared JSON
 * config, and downloads, extracts and installs the package. GetNewVersionInfo picks an
 * environment, queries one release and writes its version, download URL and release note into the
 * config, then stamps the check time. GetMessage compares that stored version with the installed
 * one for the UI, and AutoCheckUpdate reruns the check on a weekly rule. UpdateNewVersion runs
 * download and install on a BackgroundWorker and reports through GlobalSettings._stateData. Each
 * writer reads the whole config through ReadConfig, changes some fields and rewrites the file, so
 * it builds on the last write on disk.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Selmeria.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Arg = System.String;
using UpdateInfo = Selmeria.Utility.Repo.RepoInfo;

namespace Selmeria.Device.AIGQuickON
{
    /// <summary>
    /// The working members are all static and the constructor does nothing, so callers use the
    /// class without holding an instance.
    /// </summary>
    public class AutoUpdateUCO
    {
        #region 物件建構子

        #endregion




        #region SettingView UI的方法
        public AutoUpdateUCO()
        {

        }
        /// <summary>
        /// Returns true when the package was downloaded and extracted now, or its extraction folder
        /// already exists. Returns false when the config has no download URL, or when any step
        /// throws, which is logged. The folder is the update folder plus the archive name without
        /// its extension: a URL ending in /files/Tool_1.2.zip gives Tool_1.2.zip and the folder
        /// Tool_1.2.
        /// </summary>
        static bool DownloadPackage()
        {
            bool DownloadStatus = false;
            var destinationPath = string.Empty;
            var eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            if (!string.IsNullOrEmpty(eligibleDeviceData.data.downloadUrl))
            {
                try
                {
                    var updateFolder = GlobalSettings._autoUpdateFolderPath;
                    var exMsiPath = string.Empty;
                    using (var client = new WebClient())
                    {
                        if (!Directory.Exists(updateFolder))
                        {
                            Directory.CreateDirectory(updateFolder);
                        }
                        Uri uri = new Uri(eligibleDeviceData.data.downloadUrl);
                        var fileName = Path.GetFileName(uri.LocalPath);

                        exMsiPath = Path.GetFullPath(Path.Combine(updateFolder, fileName));
                        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(exMsiPath);
                        destinationPath = Path.GetFullPath(Path.Combine(updateFolder, fileNameWithoutExtension));
                        // An existing extraction folder counts as a finished earlier download, so
                        // the archive is not fetched again.
                        if (!Directory.Exists(destinationPath))
                        {
                            client.DownloadFile(eligibleDeviceData.data.downloadUrl, exMsiPath);
                        }
                    }
                    // The same test as above, so extraction and the settings file happen only when
                    // the archive was just downloaded.
                    if (!Directory.Exists(destinationPath))
                    {
                        int exitCode = 0;
                        FileController fileController = new();
                        // The settings file below is written inside destinationPath, so extraction
                        // must create that folder. Otherwise WriteAllText throws and the catch
                        // reports a failed download.
                        fileController.ExtractZipFile(exMsiPath, string.Empty, ref exitCode);
                        File.Delete(exMsiPath);
                        // Carries the release-note URL, auto-check flag, last check time and
                        // tutorial flag from the current config into the extracted package.
                        RecordConfig model = new()
                        {
                            releaseNoteUrl = eligibleDeviceData.data.releasenoteUrl,
                            autoCheckSetting = eligibleDeviceData.data.autoCheckSetting,
                            lastCheckeTime = eligibleDeviceData.data.lastCheckedTime,
                            showTutorial = eligibleDeviceData.data.showTutorial
                        };
                        var _settingJsonFilePath = Path.GetFullPath(Path.Combine(destinationPath, "SettingFile.json"));
                        File.WriteAllText(_settingJsonFilePath, JsonConvert.SerializeObject(model));
                    }
                    DownloadStatus = true;
                }
                catch (Exception ex)
                {
                    GlobalSettings._logger.LogEvent("Download new package fail : {0}", ex);
                    DownloadStatus = false;
                }
            }
            else
            {
                DownloadStatus = false;
            }
            return DownloadStatus;
        }
        /// <summary>
        /// Marks the state as an upgrade and returns at once. The work runs on a pool thread, and
        /// with no completion handler attached, _stateData is the only place the outcome shows.
        /// </summary>
        public static void UpdateNewVersion()
        {
            GlobalSettings._stateData.action = "upgrade";
            BackgroundWorker updater = new BackgroundWorker();
            updater.DoWork += new DoWorkEventHandler(Update_DoWork);
            updater.RunWorkerAsync();

        }

        /// <summary>
        /// On a good download, installs the MSI quietly, pauses, then starts the updater
        /// executable. Each failure sets action back to normal, with a state text that tells a
        /// failed download from a failed install.
        /// </summary>
        private static void Update_DoWork(object? sender, DoWorkEventArgs e)
        {
            if (DownloadPackage())
            {
                GlobalSettings._logger.LogEvent("AIGQuickOn Updating...");
                GlobalSettings._logger.LogEvent("GlobalVariable._updaterInstall: " + GlobalSettings._updaterInstall);
                GlobalSettings._logger.LogEvent("GlobalVariable._updaterExe: " + GlobalSettings._updaterExe);
                try
                {
                    var line = "/i" + " " + "\"" + GlobalSettings._updaterInstall + "\"" + " " + "/quiet";
                    RunArgument("msiexec", line);
                    // RunArgument has already waited for msiexec to exit, so this ten-second pause
                    // comes on top of the install before the updater starts.
                    System.Threading.Thread.Sleep(10000);
                    RunArgument(GlobalSettings._updaterExe, "");
                }
                catch (Exception ex)
                {
                    GlobalSettings._logger.LogEvent("AIGQuickOn Update exception: {0}", ex);
                    GlobalSettings._stateData.action = "normal";
                    GlobalSettings._stateData.state = "update fail";
                }
            }
            else
            {
                GlobalSettings._stateData.action = "normal";
                GlobalSettings._stateData.state = "download package fail";
            }
        }
        /// <summary>
        /// Returns the HTTP status code. A 200 stores the newest release in the config, any other
        /// status clears the stored version, URL and note, and both paths then stamp the check
        /// time.
        /// </summary>
        public static int GetNewVersionInfo()
        {
            string logMessage = string.Empty;
            string environment = string.Empty;
            int count = 0;
            object? reg_DLM = null;
            // On Windows, reads the DLM registry value up to three times and stops at the first
            // hit. A miss sets prod, so prod remains after the third miss. Elsewhere, DLM comes
            // from the config, and a null value also repeats the read up to three times.
            do
            {
                if (GlobalSettings._isWindows)
                {
                    reg_DLM = RegistryHelpers.GetRegistryValue(@"SOFTWARE\SELMERIA\AIG QuickON", "DLM");
                    if (reg_DLM != null)
                    {
                        environment = reg_DLM.ToString();
                        break;
                    }
                    else
                    {
                        GlobalSettings._logger.LogEvent("environment = ");
                        environment = "prod";
                    }
                }
                else
                {
                    EligibleDeviceRoot eligibleDeviceDat = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                    reg_DLM = eligibleDeviceDat.data.DLM;
                    environment = eligibleDeviceDat.data.DLM;
                }
                ++count;
            } while (reg_DLM is null && count < 3);

            // A null environment, possible off Windows, reaches the default branch of GetdlmUrl.
            var dlmUrlModel = GetdlmUrl(environment);

            var clientOptions = new RestClientOptions(dlmUrlModel!.domain)
            {
                ConfigureMessageHandler = handler => GlobalSettings._clientHandler
            };
            var client = new RestClient(clientOptions);

            // limit=1 asks for a single entry, and only the first element of data is used below.
            var requestUri = "software?softwareType=UTILITY&channel=QuickOn&applicableVersion=1.0.0&limit=1";
            var request = new RestRequest(requestUri, Method.Get);
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(300);

            //x-api-key
            request.AddHeader("x-api-key", dlmUrlModel.key);
            //x-api-secret
            request.AddHeader("x-api-secret", dlmUrlModel.secret);

            request.AddParameter("application/json", ParameterType.RequestBody);
            // Execute reports HTTP errors through the response instead of throwing. A transport
            // failure leaves status 0, which takes the else branch.
            var response = client.Execute(request);
            int status_code = (int)response.StatusCode;
            if (status_code == 200)
            {
                string temp = response.Content!;
                UpdateInfo infomation = JsonConvert.DeserializeObject<UpdateInfo>(temp)!;

                EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                var _eligibleJsonFilePath = GlobalSettings._AIGQuickONJsonpath;

                var latest = infomation.data?.FirstOrDefault();
                // Version 1.4.0 with build 27 is stored as "1.4.0 (27)". GetMessage splits on the
                // space to get back 1.4.0.
                eligibleDeviceData.data.newPackageVersion = latest != null ? $"{latest.version} ({latest.buildNumber})" : string.Empty;
                eligibleDeviceData.data.downloadUrl = latest != null ? latest.downloadUrl : string.Empty;
                eligibleDeviceData.data.releaseNote = latest?.releaseNote;
                File.WriteAllText(_eligibleJsonFilePath, JsonConvert.SerializeObject(eligibleDeviceData));
                // RecordUpgradeDate reads the file just written, so the release fields survive its
                // rewrite.
                RecordUpgradeDate();
            }
            else
            {
                string temp = response.Content!;
                UpdateInfo? infomation = null;
                try
                {
                    infomation = JsonConvert.DeserializeObject<UpdateInfo>(temp ?? string.Empty);
                }
                catch (JsonException)
                {
                }

                EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                var _eligibleJsonFilePath = GlobalSettings._AIGQuickONJsonpath;

                // An empty URL makes DownloadPackage return false, and an empty version makes
                // GetMessage report no-change, until a later check succeeds.
                eligibleDeviceData.data.newPackageVersion = string.Empty;
                eligibleDeviceData.data.downloadUrl = string.Empty;
                eligibleDeviceData.data.releaseNote = null;
                File.WriteAllText(_eligibleJsonFilePath, JsonConvert.SerializeObject(eligibleDeviceData));
                RecordUpgradeDate();
            }
            return status_code;
        }
        /// <summary>
        /// The base address for the REST client and the two header values sent with each request.
        /// </summary>
        class DlmUrlData
        {
            public string domain { get; set; }
            public string key { get; set; }
            public string secret { get; set; }
        }
        /// <summary>
        /// Matching is ordinal and case-sensitive, so "Stage" or "STAGE" falls to the default
        /// branch, which uses the same values as prod.
        /// </summary>
        private static DlmUrlData GetdlmUrl(string environment)
        {
            DlmUrlData dlmUrlData = new();
            if (string.Equals(environment, "prod"))
            {
                dlmUrlData.domain = "https://api.update-prod.example/";
                dlmUrlData.key = "<DLM_PROD_API_KEY>";
                dlmUrlData.secret = "<DLM_PROD_API_SECRET>";
            }
            else if (string.Equals(environment, "stage"))
            {
                dlmUrlData.domain = "https://api.update-stage.example/";
                dlmUrlData.key = "<DLM_STAGE_API_KEY>";
                dlmUrlData.secret = "<DLM_STAGE_API_SECRET>";
            }
            else
            {
                dlmUrlData.domain = "https://api.update-prod.example/";
                dlmUrlData.key = "<DLM_PROD_API_KEY>";
                dlmUrlData.secret = "<DLM_PROD_API_SECRET>";
            }

            return dlmUrlData;
        }
        /// <summary>
        /// Blocks until the started process exits. The log line is written after exit whatever the
        /// exit code, and with shell execute on, output is not captured.
        /// </summary>
        public static void RunArgument(string filename, string arguments)
        {
            using Process process = new Process();
            process.StartInfo.FileName = filename;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();
            process.WaitForExit();
            GlobalSettings._logger.LogEvent("Process success!");
        }
        /// <summary>
        /// Stores the three-letter English month followed by " dd, yyyy HH:mm:ss". AutoCheckUpdate
        /// parses this text back with the invariant culture, so both sides must keep this format.
        /// </summary>
        public static void RecordUpgradeDate()
        {
            EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            var _eligibleJsonFilePath = GlobalSettings._AIGQuickONJsonpath;
            string month = DateTime.Now.ToString("MMMM", new CultureInfo("en-us")).Substring(0, 3);
            string currentFormattedDate = DateTime.Now.ToString(" dd, yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            eligibleDeviceData.data.lastCheckedTime = month + (string)currentFormattedDate;
            File.WriteAllText(_eligibleJsonFilePath, JsonConvert.SerializeObject(eligibleDeviceData));
        }
        /// <summary>
        /// Builds the upgrade notice by comparing the installed tppVersion with the stored
        /// newPackageVersion, each cut at the first space and compared as System.Version. For
        /// example, "1.3.2 (15)" against "1.4.0 (27)" compares 1.3.2 &lt; 1.4.0, which gives
        /// new-version with newVersion 1.4.0.
        /// </summary>
        public static tppUpgradeMessage GetMessage()
        {
            tppUpgradeMessageData _tppUpgradeMessage = new tppUpgradeMessageData();

            EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            string currentVersion = eligibleDeviceData.data.tppVersion.Split(" ")[0];
            // new Version throws unless the text has two to four numeric parts, so tppVersion must
            // start with such a version.
            Version version = new Version(currentVersion);

            _tppUpgradeMessage.currentVersion = version.ToString();
            if (!string.IsNullOrEmpty(eligibleDeviceData.data.newPackageVersion))
            {
                Version newVersion = new Version(eligibleDeviceData.data.newPackageVersion.Split(" ")[0]);
                if (version < newVersion)
                {
                    //new version available
                    _tppUpgradeMessage.type = "new-version";
                    _tppUpgradeMessage.newVersion = newVersion.ToString(); ;
                }
                else
                {
                    _tppUpgradeMessage.type = "no-change";
                    _tppUpgradeMessage.newVersion = string.Empty;
                }
                // The stored release note is attached whether or not the version is newer.
                // newFeatures and bugFixed are filled from feature and fix on that same object.
                _tppUpgradeMessage.releaseNote = eligibleDeviceData.data.releaseNote;
                _tppUpgradeMessage.releaseNote.newFeatures = eligibleDeviceData.data.releaseNote.feature;
                _tppUpgradeMessage.releaseNote.bugFixed = eligibleDeviceData.data.releaseNote.fix;
            }
            else
            {
                _tppUpgradeMessage.type = "no-change";
                _tppUpgradeMessage.newVersion = string.Empty;
                // With no stored version, the notice carries an empty release note object rather
                // than null.
                var releaseNote = new Repo.ReleaseNote
                {
                };
                _tppUpgradeMessage.releaseNote = releaseNote;
            }
            _tppUpgradeMessage.closeStatus = eligibleDeviceData.data.closeStatus;

            tppUpgradeMessage _message = new tppUpgradeMessage();
            _message.data = _tppUpgradeMessage;
            return _message;
        }
        /// <summary>
        /// Reads the whole config, changes only closeStatus and rewrites the file.
        /// </summary>
        public static void SetCloseStatus(bool status)
        {
            EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            var _eligibleJsonFilePath = GlobalSettings._AIGQuickONJsonpath;
            eligibleDeviceData.data.closeStatus = status;
            File.WriteAllText(_eligibleJsonFilePath, JsonConvert.SerializeObject(eligibleDeviceData));
        }
        /// <summary>
        /// Reads the whole config, changes only autoCheckSetting and rewrites the file.
        /// </summary>
        public static void SetAutoChecking(bool status)
        {
            EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            var _eligibleJsonFilePath = GlobalSettings._AIGQuickONJsonpath;
            eligibleDeviceData.data.autoCheckSetting = status;
            File.WriteAllText(_eligibleJsonFilePath, JsonConvert.SerializeObject(eligibleDeviceData));
        }

        /// <summary>
        /// Checks only when auto-check is on, and then either when no check was ever recorded or
        /// when more than seven whole days have passed. TotalDays 7.9 truncates to 7 and waits,
        /// while 8.0 triggers a check.
        /// </summary>
        public static void AutoCheckUpdate()
        {
            EligibleDeviceRoot eligibleDeviceData = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            if (eligibleDeviceData.data.autoCheckSetting)
            {
                if (eligibleDeviceData.data.lastCheckedTime == string.Empty)
                {
                    GetNewVersionInfo();
                }
                else
                {
                    DateTime time1 = DateTime.Now;
                    DateTime time2 = Convert.ToDateTime(eligibleDeviceData.data.lastCheckedTime, CultureInfo.InvariantCulture);
                    TimeSpan ts = time1 - time2;
                    int difference = (int)ts.TotalDays;
                    if (difference > 7)
                    {
                        GetNewVersionInfo();
                        // closeStatus is reset only on this timed path, not after a first-ever
                        // check.
                        SetCloseStatus(false);
                    }
                }
            }
        }
        /// <summary>
        /// Acts only on Windows when the uninstall registry entry has a DisplayName. It then runs
        /// the uninstall shortcut with /q, waits, and deletes the update folder recursively;
        /// otherwise it only logs.
        /// </summary>
        public static void RemoveUpdater()
        {
            object? result = null;
            if (GlobalSettings._isWindows)result = RegistryHelpers.GetRegistryValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{C46F4B8F-1DB3-4A61-9379-DE67B5254BE1}", "DisplayName");
            if (result != null)
            {
                var unInstallFile = @"C:\Program Files\Selmeria\Auto Updater\Uninstall.lnk";
                GlobalSettings._logger.LogEvent("unInstallFile: " + unInstallFile);
                Process p = new Process();
                // A .lnk shortcut is not an executable, so starting it needs the shell, hence
                // UseShellExecute true.
                p.StartInfo = new ProcessStartInfo(unInstallFile)
                {
                    Arguments = "/q",
                    UseShellExecute = true // operating system shell
                };
                // Start returns false when no new process is started, so there is nothing to wait
                // for, yet the folder below is still removed.
                if (p.Start()) p.WaitForExit();
                GlobalSettings._logger.LogEvent("Updater Removed");
                if (Directory.Exists(GlobalSettings._autoUpdateFolderPath))
                    Directory.Delete(GlobalSettings._autoUpdateFolderPath, recursive: true);
                GlobalSettings._logger.LogEvent("AutoUpgradeFolder Removed");
            }
            else {
                GlobalSettings._logger.LogEvent("Updater doesn't exist");
            }
        }
        #endregion
    }

}
