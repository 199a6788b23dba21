/*
 * Downloads software upgrade packages described by a YAML plan at a URL. VerifyYaml checks the
 * URL's form, then CheckUrl polls it until it answers. DownloadDeb calls GetDebName, which
 * downloads the YAML next to the target folder, reads the package name from its spec/location
 * entry and deletes it. DownloadDeb then fetches that package from the same URL directory through
 * DownloadFile. A shared lock runs downloads one at a time, and IsInsideFolder rejects target
 * paths that resolve outside the folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static Selmeria.Utility.GlobalSettings;
using YamlDotNet.Serialization;
using RestSharp;


namespace Selmeria.Utility
{
    public class SoftwareUpgradeCheck
    {
        //檢查pool內是否已有存在的file
        public static bool CheckFileExist(string debfilename, out string debPath, string type)
        {
            bool result = false;
            debPath = string.Empty;
            // Each entry is a full path from the pool folder, filtered by type.
            ArrayList debpath = new FileController().GetFilesPath(_DebPoolPath, type);
            for (int i = 0; i < debpath.Count; i++)
            {
                // Only the last backslash-separated segment, the bare file name, is compared, and
                // on a match debPath is replaced with the full path. If nothing matches, debPath
                // keeps the last name scanned.
                string[] words = debpath[i].ToString().Split('\\');
                debPath = words[words.Length - 1];
                if (debPath.Equals(debfilename))
                {
                    debPath = debpath[i].ToString();
                    result = true;
                    break;
                }
            }
            return result;
        }
        public static async Task<string> DownloadDeb(string url, string folderName)
        {
            string folderUrl = string.Empty;
            string debfilename = string.Empty;
            DebInfo debInfo=new DebInfo();
            debInfo = await GetDebName(url, folderName);
            debfilename = debInfo.debfilename;
            folderUrl = debInfo.folderUrl;
            // For example, folderName "pool" and debfilename "app.deb" resolve to the absolute
            // path of pool/app.deb under the current directory.
            string filePath = Path.GetFullPath(Path.Combine(folderName, debfilename));
            // The conditions short-circuit, so the package is downloaded only when the plan was
            // read and the path stays in the folder. Any failure returns an empty name.
            if(!debInfo.find || !IsInsideFolder(folderName, filePath) || !await DownloadFile(folderUrl + debfilename, filePath))
                debfilename=string.Empty;
            return debfilename;
        }

        private static bool IsInsideFolder(string folderName, string filePath)
        {
            // An empty or null folder name means the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folderName) ? "." : folderName);
            // The trailing separator stops a sibling folder from passing the prefix test. For
            // example, "C:\pool\" does not prefix "C:\pool2\x.deb", but "C:\pool" would.
            if (!Path.EndsInDirectorySeparator(basePath))
                basePath += Path.DirectorySeparatorChar;
            return filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        //取的debfilename要下載的檔名
        public static async Task<DebInfo> GetDebName(string url, string folderName)
        {
            DebInfo debInfo = new DebInfo();
            string[] words = url.Split("/");
            string filename = words[words.Length - 1];
            debInfo.folderUrl = url.Substring(0, url.Length - filename.Length);
            string filePath = Path.GetFullPath(Path.Combine(folderName, filename));
            debInfo.find = IsInsideFolder(folderName, filePath) && await DownloadFile(url, filePath);
            if (debInfo.find)
            {
                string json = File.ReadAllText(filePath);
                var deserializer = new YamlDotNet.Serialization.Deserializer();
                // The YAML is read as nested dictionaries, and the value under spec then location
                // is taken.
                var yamlObject = deserializer.Deserialize<dynamic>(json)["spec"]["location"];
                var serializer = new Newtonsoft.Json.JsonSerializer();
                // This value is appended directly to folderUrl, so it is treated as a name
                // relative to the plan's directory.
                debInfo.debfilename = yamlObject;
                // The downloaded plan is removed once it has been read. Only the package is kept.
                new FileController().DeleteFile(filePath);
            }
            else
            {
                debInfo.debfilename = string.Empty;
            }
            return debInfo;
        }

        /// <summary>
        /// This is shared by all callers, so only one download runs at a time across the process.
        /// </summary>
        private static readonly object downloadLock = new object();
        public static async Task<bool> DownloadFile(string url, string filename)
        {
            // Nothing is awaited inside the lock, so the method finishes synchronously and blocks
            // its caller for the whole transfer.
            lock (downloadLock)
            {
                try
                {
                    WebClient myWebClient = new WebClient();
                    string myStringWebResource = url;
                    Debug.WriteLine("Downloading File \"{0}\" from \"{1}\" .......\n\n", filename, myStringWebResource);
                    _logger.LogEvent("Downloading File " + filename + " from " + myStringWebResource);
                    Console.WriteLine("Downloading File \"{0}\" from \"{1}\" .......\n\n", filename, myStringWebResource);
                    myWebClient.DownloadFile(myStringWebResource, filename);
                    Console.WriteLine("Successfully Downloaded File \"{0}\" from \"{1}\"", filename, myStringWebResource);
                    Debug.WriteLine("Successfully Downloaded File \"{0}\" from \"{1}\"", filename, myStringWebResource);
                    _logger.LogEvent("Successfully Downloading File " + filename + " from " + myStringWebResource);
                    myWebClient.Dispose();
                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure, whether network, file access or URL, is logged and returned as
                    // false rather than thrown.
                    Debug.WriteLine("Set Operate Upgrade Exception : {0}", ex);
                    _logger.LogEvent("Set Operate Upgrade Exception : {0}", ex);
                    return false;
                }
            }

        }

        public static bool VerifyYaml(string url)
        {
            Message message = new Message();
            // The match is not anchored, so it succeeds when any part of the URL has an http or
            // https scheme followed by the allowed characters and ends in yaml.
            string RegexValue = @"https{0,1}://[/a-zA-Z_0-9-.+=@:]*.yaml";
            var rgx = new Regex(RegexValue);
            var match = rgx.Match(url);
            if (!match.Success)
            {
                _logger.LogEvent("SoftwareUpgrade Url error");
                message.key = "PLAN_INVALID_URL";
                message.value = "[Software Upgrade] : Plan: Software Upgrade (URL) - Invalid URL (must be ending with .yaml)";
                return false;
            }
            return CheckUrl(url);
        }
        public static bool CheckUrl(string url)
        {
            Message message = new Message();
            try
            {
                int statusCode = 0;
                string result = string.Empty;
                int count = 0;
                // This makes at most five attempts. Each failed attempt sleeps 3 seconds,
                // including the last, so a URL that never returns 200 takes about 15 seconds of
                // waiting before false is returned.
                do
                {
                    DeviceApi.HttpExecute(url, ref statusCode, ref result);
                    if (statusCode == 200)
                    {
                        break;
                    }
                    Thread.Sleep(3000);
                    count++;
                } while (statusCode != 200 && count < 5);
                if (statusCode != 200)
                {
                    _logger.LogEvent(url + " SoftwareUpgrade Url not found");
                    message.key = "PLAN_INVALID_FILE";
                    message.value = "[Software Upgrade] : Plan: Software Upgrade (URL) - File not found";
                    return false;
                }
            }
            catch (Exception e)
            {
                _logger.LogEvent(url + " Plan: Software Upgrade (URL) - Invalid URL (must be ending with .yaml)");
                message.key = "PLAN_INVALID_URL";
                message.value = "[Software Upgrade] : Plan: Software Upgrade (URL) - Invalid URL (must be ending with .yaml)";
                return false;
            }
            return true;
        }

        public static double GetFolderSize(string folder)
        {
            // This resolves the COM FileSystemObject by ProgID and reads the folder's Size through
            // late-bound reflection calls.
            Type t = Type.GetTypeFromProgID("Scripting.FileSystemObject");
            object fsobj = Activator.CreateInstance(t);

            object folderobj = t.InvokeMember("GetFolder", System.Reflection.BindingFlags.InvokeMethod, null, fsobj, new object[] { folder });
            double Size = Convert.ToInt64(t.InvokeMember("Size", System.Reflection.BindingFlags.GetProperty, null, folderobj, null));
            System.Runtime.InteropServices.Marshal.ReleaseComObject(fsobj);
            // Converts bytes to GiB. For example, 5368709120 bytes gives 5.0.
            double GBs = (Size / 1024d / 1024d / 1024d);
            return GBs;
        }
        /// <summary>
        /// Holds per-plan progress for a URL upgrade: whether the package was fetched, imported and
        /// finished.
        /// </summary>
        public class SoftwareUpgradeByUrl
        {
            public bool firstDownload { get; set; }
            public string planId;
            //是否匯入成功
            public bool debFileSucceed;
            //deb的檔名 debFileName為空會變得找不到
            public string debFileName;
            //是否下載完成
            public bool downloadCompleted;

        }
        /// <summary>
        /// Result of GetDebName. find is true only when the plan was downloaded inside the folder.
        /// debfilename is then the plan's location value, otherwise empty.
        /// </summary>
        public class DebInfo
        {
            public bool find { get; set; }
            public string folderUrl { get; set; }
            public string debfilename { get; set; }
        }
    }
}
