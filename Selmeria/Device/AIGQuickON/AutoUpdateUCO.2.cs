/*
 * Checks a remote update service for a newer release of the program, stores what it finds in the
 * AIGQuickON.json config, and installs it on request. GetNewVersionInfo picks the service from an
 * environment value, fetches the first release entry and writes its version, download URL and
 * release note into the config. GetMessage compares that stored version with the installed one to
 * build the message for the UI. UpdateNewVersion runs DownloadPackage on a background worker,
 * which downloads and unpacks the package, then installs the updater MSI and launches the updater.
 * Each setter reads the whole config, changes one field and writes all of it back.
 */
using Selmeria.Device.Control;
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using System.ComponentModel;
using System.Diagnostics;
using RestSharp;
using System.Net;
using System.Net.Http;
using static Selmeria.Utility.Repo;
using System.Globalization;
using Ionic.Zip;
using Newtonsoft.Json;

namespace Selmeria.Device.AIGQuickON
{
    public class AutoUpdateUCO
    {
        /// <summary>
        /// Host and credential pair for one update-service environment. It is filled only by
        /// GetdlmUrl and used as the REST base address and as the x-api-key and x-api-secret
        /// headers.
        /// </summary>
        private class DlmUrlData
        {
            public string domain { get; set; }
            public string key { get; set; }
            public string secret { get; set; }
        }
        public AutoUpdateUCO()
        {
        }
        /// <summary>
        /// Returns true when the package folder exists after the call, whether it was just
        /// extracted or was already there. Returns false on an empty download URL or on any
        /// exception, which is logged. The folder name is the URL's file name without its
        /// extension: a URL path ending in pkg.zip is saved as &lt;update folder&gt;/pkg.zip and
        /// extracted to &lt;update folder&gt;/pkg.
        /// </summary>
        private static bool DownloadPackage()
        {
            bool downloaded = false;
            string files = string.Empty;

            EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            if (!string.IsNullOrEmpty(eligible.data.downloadUrl))
            {
                try
                {
                    string Location = GlobalSettings._autoUpdateFolderPath;
                    string tempPath = string.Empty;
                    using (var wc = new WebClient())
                    {
                        if (!Directory.Exists(Location))
                        {
                            Directory.CreateDirectory(Location);
                        }
                        Uri uri = new Uri(eligible.data.downloadUrl);
                        string FilenameWithZip = Path.GetFileName(uri.LocalPath);
                        tempPath = Path.GetFullPath(Path.Combine(Location, FilenameWithZip));
                        string Filename = Path.GetFileNameWithoutExtension(tempPath);
                        files = Path.GetFullPath(Path.Combine(Location, Filename));

                        // An existing extracted folder skips the download, so a repeated call
                        // reuses that folder instead of fetching the zip again.
                        if (!Directory.Exists(files))
                        {
                            wc.DownloadFile(eligible.data.downloadUrl, tempPath);
                        }
                    }

                    // Extraction, zip deletion and the settings carry-over run only after a fresh
                    // download. If the folder already exists, none of these steps repeat.
                    if (!Directory.Exists(files))
                    {
                        var readOption = new ReadOptions { StatusMessageWriter = System.Console.Out };
                        using (var zip = Ionic.Zip.ZipFile.Read(tempPath, readOption))
                        {
                            zip.ExtractAll(files);
                        }
                        File.Delete(tempPath);

                        // Carries four user settings from the current config into SettingFile.json
                        // inside the unpacked package.
                        RecordConfig record = new RecordConfig();
                        record.releaseNoteUrl = eligible.data.releasenoteUrl;
                        record.autoCheckSetting = eligible.data.autoCheckSetting;
                        record.lastCheckeTime = eligible.data.lastCheckedTime;
                        record.showTutorial = eligible.data.showTutorial;

                        string path3 = Path.GetFullPath(Path.Combine(files, "SettingFile.json"));
                        File.WriteAllText(path3, JsonConvert.SerializeObject(record));
                    }

                    downloaded = true;
                }
                catch (Exception ex)
                {
                    GlobalSettings._logger.LogEvent("Download new package fail : {0}", ex);
                    downloaded = false;
                }
            }
            else
            {
                downloaded = false;
            }
            return downloaded;
        }
        /// <summary>
        /// Marks the state as "upgrade" at once and returns. The download and install run on a
        /// BackgroundWorker, and Update_DoWork puts action back to "normal" with a failure state if
        /// either step fails.
        /// </summary>
        public static void UpdateNewVersion()
        {
            GlobalSettings._stateData.action = "upgrade";

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(Update_DoWork);
            bw.RunWorkerAsync();
        }
        /// <summary>
        /// Runs the MSI installer quietly through msiexec and waits for it to exit. It then pauses
        /// ten seconds, starts the updater executable and waits for that as well. On success the
        /// state stays "upgrade"; only a download failure or an exception changes it.
        /// </summary>
        static void Update_DoWork(object sender, DoWorkEventArgs e)
        {
            if (DownloadPackage())
            {
                GlobalSettings._logger.LogEvent(@"AIGQuickOn Updating...");
                GlobalSettings._logger.LogEvent(@"GlobalVariable._updaterInstall: " + GlobalSettings._updaterInstall);
                GlobalSettings._logger.LogEvent(@"GlobalVariable._updaterExe: " + GlobalSettings._updaterExe);

                try
                {
                    string msargument = "/i \"" + GlobalSettings._updaterInstall + "\" /quiet";
                    RunArgument("msiexec", msargument);
                    Thread.Sleep(10000);

                    RunArgument(GlobalSettings._updaterExe, "");
                }
                catch (Exception ex)
                {
                    GlobalSettings._logger.LogEvent(@"AIGQuickOn Update exception: {0}", ex);
                    GlobalSettings._stateData.action = "normal";
                    GlobalSettings._stateData.state = @"update fail";
                }
            }
            else
            {
                GlobalSettings._stateData.action = "normal";
                GlobalSettings._stateData.state = @"download package fail";
            }
        }

        /// <summary>
        /// Returns the HTTP status code of the query. On Windows the environment comes from the
        /// registry value DLM; a missing value sets "prod" and retries, up to three reads in total.
        /// Elsewhere it comes from the config's DLM field. A 200 reply stores the first release
        /// entry in the config. Any other code clears newPackageVersion, downloadUrl and
        /// releaseNote, so GetMessage then reports "no-change". Both branches stamp the check time.
        /// </summary>
        public static int GetNewVersionInfo()
        {
            string Nexus_Asian_Installer_Url = string.Empty;
            string environment = string.Empty;

            int checkCount = 0;
            object checkValue = null;
            do
            {
                if (GlobalSettings._isWindows)
                {
                    checkValue = RegistryHelpers.GetRegistryValue(@"SOFTWARE\SELMERIA\AIG QuickON", "DLM");
                    if (checkValue != null)
                    {
                        environment = checkValue.ToString();
                        break;
                    }
                    else
                    {
                        GlobalSettings._logger.LogEvent(@"environment = ");
                        environment = "prod";
                    }
                }
                else
                {
                    EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                    checkValue = (object)eligible.data.DLM;
                    environment = eligible.data.DLM;
                }
                checkCount++;
            } while (checkValue == null && checkCount < 3);

            var url = GetdlmUrl(environment);
            using var clientHandler = new HttpClientHandler();
            // Sets TLS 1.2 process-wide on ServicePointManager before the request is sent.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var options = new RestClientOptions(url.domain) { ConfigureMessageHandler = handler => clientHandler };
            using var client = new RestClient(options);

            // limit=1 asks for a single entry, and only data[0] is read below.
            var request = new RestRequest("software?softwareType=UTILITY&channel=QuickOn&applicableVersion=1.0.0&limit=1");
            request.RequestFormat = DataFormat.Json;
            request.Timeout = TimeSpan.FromSeconds(300);
            request.AddHeader("x-api-key", url.key);
            request.AddHeader("x-api-secret", url.secret);
            request.AddParameter("application/json", ParameterType.RequestBody);

            var response = client.Execute(request);
            var statuscode = (int)response.StatusCode;

            if (statuscode == 200)
            {
                var rawResponse = response.Content;
                UpdateInfo updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(rawResponse);

                EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                string configFilePath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "AIGQuickON.json"));

                // Stored as "version (build)": version 1.3.0 and build 22 give "1.3.0 (22)".
                // GetMessage later splits on the space to get back "1.3.0".
                eligible.data.newPackageVersion = string.Format("{0} ({1})", updateInfo.data[0].version, updateInfo.data[0].buildNumber);
                eligible.data.downloadUrl = updateInfo.data[0].downloadUrl;
                eligible.data.releaseNote = updateInfo.data[0].releaseNote;

                File.WriteAllText(configFilePath, JsonConvert.SerializeObject(eligible));
                // RecordUpgradeDate reads the config again and writes it back, so it must come
                // after this write. If it ran first, this older copy would overwrite its
                // timestamp.
                RecordUpgradeDate();
            }
            else
            {
                var rawResponse = response.Content;
                UpdateInfo updateInfo = null;
                try
                {
                    updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(rawResponse);
                }
                catch (Exception ex)
                {
                    GlobalSettings._logger.LogEvent("Read version info response fail : {0}", ex);
                }

                EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                string configFilePath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "AIGQuickON.json"));

                eligible.data.newPackageVersion = string.Empty;
                eligible.data.downloadUrl = string.Empty;
                eligible.data.releaseNote = null;

                File.WriteAllText(configFilePath, JsonConvert.SerializeObject(eligible));
                RecordUpgradeDate();
            }
            return statuscode;
        }
        /// <summary>
        /// "prod" and "stage" each select their own host and credentials. Any other value,
        /// including null or empty, falls back to the prod set.
        /// </summary>
        private static DlmUrlData GetdlmUrl(string environment)
        {
            DlmUrlData url = new DlmUrlData();
            if (environment == "prod")
            {
                url.domain = string.Format("https://api.update-service.example/");
                url.key = string.Format("YOUR_PROD_API_KEY");
                url.secret = string.Format("YOUR_PROD_API_SECRET");
            }
            else if (environment == "stage")
            {
                url.domain = string.Format("https://api.stage.update-service.example/");
                url.key = string.Format("YOUR_STAGE_API_KEY");
                url.secret = string.Format("YOUR_STAGE_API_SECRET");
            }
            else
            {
                //Fail over to prod environment
                url.domain = string.Format("https://api.update-service.example/");
                url.key = string.Format("YOUR_PROD_API_KEY");
                url.secret = string.Format("YOUR_PROD_API_SECRET");
            }
            return url;
        }

        /// <summary>
        /// Runs the program through the shell with a hidden window and blocks until the process
        /// exits, then logs.
        /// </summary>
        public static void RunArgument(string filename, string arguments)
        {
            using Process proc = new Process();
            proc.StartInfo.FileName = filename;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            proc.Start();
            proc.WaitForExit(); // Waits here for the process to exit.
            GlobalSettings._logger.LogEvent(@"Process success!");
        }
        /// <summary>
        /// Writes the current local time as a three-letter English month followed by " dd, yyyy
        /// HH:mm:ss" on a 24-hour clock. AutoCheckUpdate parses this string back with the same
        /// en-us culture, so the two formats must stay in step.
        /// </summary>
        public static void RecordUpgradeDate()
        {
            EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            string configFilePath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "AIGQuickON.json"));

            var month = DateTime.Now.ToString("MMMM", new CultureInfo("en-us")).Substring(0, 3);
            var time = DateTime.Now.ToString(@" dd, yyyy HH:mm:ss", new CultureInfo("en-us"));
            eligible.data.lastCheckedTime = month + time;

            File.WriteAllText(configFilePath, JsonConvert.SerializeObject(eligible));
        }

        /// <summary>
        /// Builds the version message for the UI. Both versions keep only the text before the first
        /// space, so "1.2.0 (10)" becomes 1.2.0. With installed 1.2.0 and stored 1.3.0, the type is
        /// "new-version" and newVersion is "1.3.0"; an equal or older stored version gives
        /// "no-change". An empty newPackageVersion also gives "no-change", with an empty
        /// ReleaseNote object instead of null.
        /// </summary>
        public static tppUpgradeMessage GetMessage()
        {
            tppUpgradeMessageData data = new tppUpgradeMessageData();

            EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            // new Version throws if the text before the space is not a valid version string, so
            // tppVersion must start with one.
            Version tppVer = new Version(eligible.data.tppVersion.Split(" ")[0]);
            data.currentVersion = tppVer.ToString();

            if (!string.IsNullOrEmpty(eligible.data.newPackageVersion))
            {
                Version newPkg = new Version(eligible.data.newPackageVersion.Split(" ")[0]);
                if (tppVer < newPkg)
                {
                    data.type = "new-version";
                    data.newVersion = newPkg.ToString();
                }
                else
                {
                    data.type = "no-change";
                    data.newVersion = string.Empty;
                }
                data.releaseNote = eligible.data.releaseNote;
            }
            else
            {
                data.type = "no-change";
                data.newVersion = string.Empty;
                var releaseNote = new ReleaseNote();
                data.releaseNote = releaseNote;
            }
            data.closeStatus = eligible.data.closeStatus;

            tppUpgradeMessage message = new tppUpgradeMessage();
            message.data = data;
            return message;
        }
        /// <summary>
        /// GetMessage reads this flag back, and AutoCheckUpdate sets it to false after a due check.
        /// </summary>
        public static void SetCloseStatus(bool status)
        {
            EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            string configFilePath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "AIGQuickON.json"));

            eligible.data.closeStatus = status;
            File.WriteAllText(configFilePath, JsonConvert.SerializeObject(eligible));
        }

        /// <summary>
        /// Switches the periodic check that AutoCheckUpdate reads.
        /// </summary>
        public static void SetAutoChecking(bool status)
        {
            EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            string configFilePath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, "AIGQuickON.json"));

            eligible.data.autoCheckSetting = status;
            File.WriteAllText(configFilePath, JsonConvert.SerializeObject(eligible));
        }

        /// <summary>
        /// Does nothing when auto-check is off. An empty last-check time triggers a check at once.
        /// Otherwise the days since the last check are truncated to a whole number: 7.9 days counts
        /// as 7 and waits, while 8.2 days counts as 8, runs a check and then sets closeStatus to
        /// false. The reset happens only on this elapsed-days path, not on the first check.
        /// </summary>
        public static void AutoCheckUpdate()
        {
            EligibleDeviceRoot eligible = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
            if (eligible.data.autoCheckSetting)
            {
                if (eligible.data.lastCheckedTime == string.Empty)
                {
                    GetNewVersionInfo();
                }
                else
                {
                    DateTime today = DateTime.Now;
                    // Convert.ToDateTime throws if lastCheckedTime is not text the en-us culture
                    // can parse; RecordUpgradeDate writes text it can.
                    DateTime last = Convert.ToDateTime(eligible.data.lastCheckedTime, new CultureInfo("en-us"));
                    TimeSpan span = today - last;
                    var intDay = (int)span.TotalDays;
                    if (intDay > 7)
                    {
                        GetNewVersionInfo();
                        SetCloseStatus(false);
                    }
                }
            }
        }

        /// <summary>
        /// The updater counts as installed when its uninstall registry entry has a DisplayName. The
        /// check runs only on Windows, so elsewhere the method just logs. The uninstall shortcut is
        /// started with "/q" without waiting for it, and the auto-update folder is then deleted
        /// with all its contents. Directory.Delete throws if that folder does not exist.
        /// </summary>
        public static void RemoveUpdater()
        {

            object checkValue = null;
            if (GlobalSettings._isWindows)
                checkValue = RegistryHelpers.GetRegistryValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{C46F4B8F-1DB3-4A61-9379-DE67B5254BE1}", "DisplayName");
            if (checkValue != null)
            {
                string unInstallFile = string.Format(@"C:\Program Files\Selmeria\Auto Updater\Uninstall.lnk");
                GlobalSettings._logger.LogEvent("unInstallFile: " + unInstallFile);
                Process proc = new System.Diagnostics.Process();
                proc.StartInfo = new ProcessStartInfo(unInstallFile)
                {
                    Arguments = "/q",
                    UseShellExecute = true,
                };
                proc.Start();
                GlobalSettings._logger.LogEvent("Updater Removed");

                Directory.Delete(GlobalSettings._autoUpdateFolderPath, true);
                GlobalSettings._logger.LogEvent("AutoUpgradeFolder Removed");
            }
            else
            {
                GlobalSettings._logger.LogEvent("Updater doesn't exist");
            }
        }

    }
}
