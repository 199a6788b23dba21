/*
 * Upgrades the software of AIG model devices. It asks the repository for a deb package URL and a
 * checksum URL matching the device's model and versions, gets the deb into a local folder, and
 * uploads it to the device with retries. It then starts and checks the upgrade, and on success
 * updates a JSON record of how often each pooled deb was used. A deb is taken from the shared pool
 * folder when the pool's checksum file matches a freshly downloaded one; otherwise it is
 * downloaded, checked with SHA-256 and copied into the pool. Devices needing the same URL at once
 * share one download through GlobalSettings._debDownloadList, guarded by the static Lock. The
 * #define DEBUG keeps the Debug.WriteLine calls compiled in.
 */
#define DEBUG
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Selmeria.Device.SoftwareUpgrade
{
    public class AutoUpdate : ISoftwareUpgradeBehavior
    {
        /// <summary>
        /// Shared by every instance. It guards the search and the append on
        /// GlobalSettings._debDownloadList, so two callers cannot both become the downloader for
        /// one URL.
        /// </summary>
        private static readonly object Lock = new object();

        public string downloadpath { get; set; }
        public string _folderpath { get; set; }
        public Selmeria.Utility.SoftwareUpgrade softwareUpgrade { get; set; }
        public SoftwareUpgradeCheck.SoftwareUpgradeByUrl softwareUpgradeByUrl { get; set; }
        public SoftwareUpgradeOfJobs softwareUpgradeOfJobs { get; set; }

        public void SetDownloadpath()
        {
            this.downloadpath = string.Empty;
        }

        public async Task<Message> UpgradeSoftware(OperationStatus.JobStatus jobStatus, int deviceIndex, Login login)
        {
            Message fwUpgradeSuccess = new Message();
            Message softwareUpgradeSuccess = new Message();
            // Only models whose name contains "AIG" are upgraded; any other device gets back an
            // empty Message.
            if (jobStatus.deviceOperationStatusList[deviceIndex].modelName.Contains("AIG"))
            {
                //跑自動升級
                softwareUpgradeSuccess = await SoftwareUpgradeWithMIL(jobStatus.deviceOperationStatusList[deviceIndex], login);
            }
            return softwareUpgradeSuccess;
        }

        /// <summary>
        /// Runs the upgrade with repository type "mil" and also stores the result on the device's
        /// status entry.
        /// </summary>
        public async Task<Message> SoftwareUpgradeWithMIL(OperationStatus.DeviceOperationStatusList deviceOperationStatusList, Login login) {

            Message fwUpgradeSuccess = new Message();
            fwUpgradeSuccess = await SoftwareUpgradeWork("mil", deviceOperationStatusList, _folderpath, downloadpath, login);
            deviceOperationStatusList.message = fwUpgradeSuccess;
            return fwUpgradeSuccess;
        }
        /// <summary>
        /// There is nothing to prepare for this behavior, so it always reports true.
        /// </summary>
        public async Task<bool> PrepareISoftwareUpgradeTaskAsync(List<int> deviceIndexList, OperationStatus.JobStatus jobStatus)
        {
            return true;
        }

        public async Task<Message> SoftwareUpgradeWork(string type, OperationStatus.DeviceOperationStatusList deviceOperationStatusList, string _folderpath, string downloadpath, Login newlogin)
        {
            Message message = new Message();
            string debUrl = string.Empty;
            string checksumString = string.Empty;
            // On return, debUrl is empty when all three lookups failed, and message then holds the
            // lookup's reason.
            RetryGetSoftwareRepo(type, deviceOperationStatusList, ref message, ref debUrl, ref checksumString);

            if (!string.IsNullOrEmpty(debUrl))
            {
                SoftwareUpgradeUCO softwareUpgradeUCO = new SoftwareUpgradeUCO();
                // File names are the last '/' segment of each URL; for example, a URL ending in
                // /pkg_1.0.deb gives pkg_1.0.deb, and the local copy goes into _folderpath under
                // that name.
                var sArray = debUrl.Split('/');
                var debfileName = sArray[sArray.Length - 1];
                var checksumArray = checksumString.Split('/');
                var checksumFileName = checksumArray[checksumArray.Length - 1];

                string debUrlfileLocalpath = Path.GetFullPath(Path.Combine(_folderpath, debfileName));

                // True when the deb is now at the local path, whether it was copied from the pool,
                // downloaded and verified, or produced by another caller's shared download that
                // succeeded.
                bool checkDebCachePool = await CheckDebCachePool(checksumString, debUrl, debfileName, checksumFileName, debUrlfileLocalpath, _folderpath);

                UseCacheDebUpload(deviceOperationStatusList, downloadpath, newlogin, message, softwareUpgradeUCO, debUrlfileLocalpath, checkDebCachePool);

            }
            else
            {
                // Without a URL nothing is downloaded or uploaded, and the repository's message is
                // returned as it is.
                GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: " + message.key.ToString());
            }
            return message;
        }

        /// <summary>
        /// Sets message.key, plus message.value on failure, from the outcome, and the upload result
        /// bIsProxy picks the path. Any value other than 0 or -1 goes through SetOperateUpgrade and
        /// GetUpgradeStatus. A 0 on a model containing AIG-302 relies on the upload status and the
        /// welcome check. Everything else counts as an upload failure.
        /// </summary>
        private void UseCacheDebUpload(OperationStatus.DeviceOperationStatusList deviceOperationStatusList, string downloadpath, Login newlogin, Message message, SoftwareUpgradeUCO softwareUpgradeUCO, string debUrlfileLocalpath, bool checkDebCachePool)
        {
            // false here means the deb is not available locally, so nothing is uploaded.
            if (checkDebCachePool)
            {
                int statusCode = 400;
                string ipAddress = deviceOperationStatusList.ipAddress;
                int bIsProxy = RetryUploadFile(newlogin, ref statusCode, softwareUpgradeUCO, debUrlfileLocalpath, ipAddress, deviceOperationStatusList.modelName);

                if (bIsProxy != 0 && bIsProxy != -1)
                {
                    softwareUpgradeUCO.SetOperateUpgrade(ipAddress, deviceOperationStatusList.modelName, bIsProxy, ref statusCode, newlogin);
                    // 200 or 201 from SetOperateUpgrade leads on to the status query; any other
                    // code is reported as a set-operate error.
                    if (statusCode == 200 || statusCode == 201)
                    {
                        string success = softwareUpgradeUCO.GetUpgradeStatus(ipAddress, bIsProxy, ref statusCode, newlogin);
                        if (success.Equals("succeed"))
                        {
                            // Records the new version, sets the device LED to running, waits 60
                            // seconds, then counts the deb as used in the pool.
                            statusCode = SoftwareUpgradeUCO.SetFirmwareVersion(deviceOperationStatusList, newlogin, softwareUpgradeUCO, statusCode, ipAddress);

                            Device.Control.LedUCO.SetLed(ipAddress, "running", newlogin, deviceOperationStatusList.modelName);

                            Thread.Sleep(60000);
                            // The use count is updated only in the success branches, so failed
                            // attempts do not raise a deb's count.
                            CalculateDeb(debUrlfileLocalpath);
                            message.key = "SUCCESS";
                        }
                        else
                        {
                            message.key = "SOFTWARE_UPGRADE_(TPE)_FAIL";
                            message.value = "[Software Upgrade] AIG: Upgrade(AIG) fail";
                            GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Upgrade(AIG) fail");
                        }
                    }
                    else
                    {
                        message.key = "SOFTWARE_SET_OPERATE_UPGRADE_ERROR";
                        message.value = "[Software Upgrade] AIG: Set operate upgrade failed.";
                        GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Set operate upgrade failed.");
                    }
                }
                else if (bIsProxy == 0 && deviceOperationStatusList.modelName.Contains("AIG-302"))
                {//AIG-302
                    // This path makes no SetOperateUpgrade call. A 200 or 202 from the last upload
                    // attempt is followed by WelcomeUCO.GetWelcome with 60000 passed, and only 200
                    // from that counts as success.
                    if (statusCode == 200 || statusCode == 202)
                    {
                        int bBootUpOK = WelcomeUCO.GetWelcome(ipAddress, 60000);
                        if (bBootUpOK == 200)
                        {
                            statusCode = SoftwareUpgradeUCO.SetFirmwareVersion(deviceOperationStatusList, newlogin, softwareUpgradeUCO, statusCode, ipAddress);

                            CalculateDeb(debUrlfileLocalpath);
                            message.key = "SUCCESS";
                        }
                        else
                        {
                            message.key = "SOFTWARE_UPGRADE_(TPE)_FAIL";
                            message.value = "[Software Upgrade] AIG: Upgrade(AIG) fail";
                            GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Upgrade(AIG) fail");
                        }
                    }
                    else
                    {
                        message.key = "SOFTWARE_SET_OPERATE_UPGRADE_ERROR";
                        message.value = "[Software Upgrade] AIG: Set operate upgrade failed.";
                        GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Set operate upgrade failed.");
                    }
                }
                else
                {
                    message.key = "SOFTWARE_UPGRADE_TPE_UPLOAD_FILE_FAIL";
                    message.value = "[Software Upgrade] AIG: Upload AIG file fail";
                    GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Upload AIG file fail");
                }
            }
            else
            {
                message.key = "SOFTWARE_UPGRADE_DOWNLOAD_FILE_ERROR";
                message.value = "[Software Upgrade] AIG: Download deb file failed";
                GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Download deb file failed");
            }
        }

        /// <summary>
        /// Tries the upload up to five times, stopping at the first 200 or 202 and pausing one
        /// second after each other result. The returned bIsProxy and statusCode are those of the
        /// last attempt; for example, statuses 500, 500, 202 return after the third try.
        /// </summary>
        private static int RetryUploadFile(Login newlogin, ref int statusCode, SoftwareUpgradeUCO softwareUpgradeUCO, string debUrlfileLocalpath, string ipAddress, string modelName)
        {
            int bIsProxy = 0;
            int maxTries = 5;
            for (int i = 0; i < maxTries; i++)
            {
                bIsProxy = softwareUpgradeUCO.UploadFile(ipAddress, debUrlfileLocalpath, modelName, ref statusCode, newlogin);
                if (statusCode == 200 || statusCode == 202)
                {
                    break;
                }
                Thread.Sleep(1000);
            }

            return bIsProxy;
        }

        /// <summary>
        /// Asks the repository up to three times with no delay, stopping at the first non-empty
        /// URL; message and checksumString keep whatever the last attempt wrote.
        /// </summary>
        private static void RetryGetSoftwareRepo(string type, OperationStatus.DeviceOperationStatusList deviceOperationStatusList, ref Message message, ref string debUrl, ref string checksumString)
        {
            CheckEligibleDeviceUCO checkEligibleDeviceUCO = new CheckEligibleDeviceUCO();
            int maxTries = 3;
            for (int i = 0; i < maxTries; i++)
            {
                string sha256checksum = string.Empty;
                debUrl = CheckEligibleDeviceUCO.GetSoftwareRepo(deviceOperationStatusList.modelName, deviceOperationStatusList.firmwareVersion, deviceOperationStatusList.softwareVersion, type, ref message, ref sha256checksum, ref checksumString);
                if (!string.IsNullOrEmpty(debUrl))
                {
                    break;
                }
            }
            GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: deburl - " + debUrl);
        }


        /// <summary>
        /// Keeps per-deb use counts in the JSON file at _DebCalculationFilePath. An empty file
        /// starts a new list with this deb at 1. Otherwise the deb's count rises by one, or a new
        /// entry with 1 is added, and the least-used other entry is noted for eviction. The whole
        /// list is written back. Any exception, such as a missing file, is logged and leaves the
        /// file unchanged.
        /// </summary>
        public void UpdateDebUseCountFile(string debfilename, bool folder_overload)
        {
            try
            {
                int counter = -1;
                DebPoolList debPoolList = new DebPoolList();
                string DebPoolListStr = string.Empty;
                DebPoolListStr = File.ReadAllText(GlobalSettings._DebCalculationFilePath);
                if (DebPoolListStr.Equals(string.Empty))
                {
                    CreateDebPoolList(debfilename, debPoolList);
                }
                else
                {
                    debPoolList = JsonConvert.DeserializeObject<DebPoolList>(DebPoolListStr);

                    int minCount = Int32.MaxValue;
                    int minIndex = 0;
                    string minDebFileName = string.Empty;
                    // Iterates up to the stored count, which every writer here sets to data.Count
                    // after changing data.
                    for (int i = 0; i < debPoolList.count; i++)
                    {
                        if (debPoolList.data[i].debFileName.Equals(debfilename))
                        {
                            debPoolList.data[i].fileUseCount++;
                            counter = i;
                        }
                        else
                        {
                            // Entries with a count of 0 are never chosen, and the strict < keeps
                            // the first of equal minimums. For example, [a:3, b:1, c:2] updated
                            // for c gives c:3 with b at index 1 as the minimum.
                            if (debPoolList.data[i].fileUseCount != 0)
                            {
                                if (debPoolList.data[i].fileUseCount < minCount)
                                {
                                    minDebFileName = debPoolList.data[i].debFileName;
                                    minCount = debPoolList.data[i].fileUseCount;
                                    minIndex = i;
                                }
                            }
                        }
                    }

                    if (counter == -1)
                    {
                        //there is no additive deb file in this array, create the DebPoolFileData and put in debPoolList.
                        DebPoolFileData debPoolFileData = new DebPoolFileData();
                        debPoolFileData.fileUseCount = 1;
                        debPoolFileData.debFileName = debfilename;
                        debPoolList.data.Add(debPoolFileData);
                        debPoolList.count = debPoolList.data.Count;
                    }

                    // Eviction uses the index noted during the scan; a new entry is appended at
                    // the end, so that index still points at the same entry.
                    FolderOverLoad(folder_overload, debPoolList, minIndex, minDebFileName);
                }

                File.WriteAllText(GlobalSettings._DebCalculationFilePath, JsonConvert.SerializeObject(debPoolList));
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("Update Deb Use Count File Exception : {0}", e);
                GlobalSettings._logger.LogEvent("Update Deb Use Count File Exception : {0}", e);
            }
        }
        private static void CreateDebPoolList(string debfilename, DebPoolList debPoolList)
        {
            debPoolList.data = new List<DebPoolFileData>();
            debPoolList.count = 1;
            DebPoolFileData debPoolFileData = new DebPoolFileData();
            debPoolFileData.fileUseCount = 1;
            debPoolFileData.debFileName = debfilename;
            debPoolList.data.Add(debPoolFileData);
        }

        /// <summary>
        /// When the pool is over size, deletes the noted deb and its checksum from _DebPoolPath,
        /// with the checksum expected under the deb's name plus .sha256, then drops the entry and
        /// resyncs count.
        /// </summary>
        private static void FolderOverLoad(bool folder_overload, DebPoolList debPoolList, int minIndex, string minDebFileName)
        {
            if (folder_overload == true)
            {
                string minChecksum = minDebFileName + ".sha256";
                GlobalSettings._logger.LogEvent("the deb pool cache size is full, delete the less frequent deb file.");
                FileController.DeleteFile(Path.GetFullPath(Path.Combine(GlobalSettings._DebPoolPath, minDebFileName)));
                FileController.DeleteFile(Path.GetFullPath(Path.Combine(GlobalSettings._DebPoolPath, minChecksum)));
                debPoolList.data.RemoveAt(minIndex);
                debPoolList.count = debPoolList.data.Count;
            }
        }

        /// <summary>
        /// The size check looks at the pool folder before this deb is counted, and 10 or more from
        /// GetFolderSize sets folder_overload. Only the file name is recorded, not the full path.
        /// </summary>
        public void CalculateDeb(string debdownloadpath)
        {
            bool folder_overload = false;
            if (SoftwareUpgradeCheck.GetFolderSize(GlobalSettings._DebPoolPath) >= 10)
            {
                folder_overload = true;
            }

            UpdateDebUseCountFile(Path.GetFileName(debdownloadpath), folder_overload);
        }

        /// <summary>
        /// Makes sure the deb is at debLocalpath and returns whether that succeeded. Callers for
        /// the same debUrl coordinate through _debDownloadList, whose entries store the URL in
        /// debFileName. The first caller adds an entry and does the work; later callers poll that
        /// entry every 10 seconds until downloadCompleted and take its debFileSucceed.
        /// </summary>
        public async Task<bool> CheckDebCachePool(string checksumString, string debUrl, string debfileName, string checksumFileName, string debLocalpath, string folderpath)
        {
            SoftwareUpgradeUCO softwareUpgradeUCO = new SoftwareUpgradeUCO();
            //Check deb file exist or no.
            bool downloadSucceed = false;
            // A missing local file sends the caller down the download path. A file that is present
            // may still be in the middle of another caller's download, which the else branch
            // handles.
            if (!File.Exists(debLocalpath))
            {
                int downloadDebIndex = -1;
                SoftwareUpgradeCheck.SoftwareUpgradeByUrl softwareUpgradeByUrl = null;
                lock (Lock)
                {
                    //find the task that is running for the same deb file
                    downloadDebIndex = FindDebIndex(debUrl, downloadDebIndex);
                    // -1 after the search means there is no entry for this URL, so this caller
                    // adds one and becomes the downloader. The search and the add share one lock,
                    // so only one caller per URL can do this.
                    if (downloadDebIndex == -1)
                    {
                        softwareUpgradeByUrl = new SoftwareUpgradeCheck.SoftwareUpgradeByUrl();
                        softwareUpgradeByUrl.firstDownload = true;
                        softwareUpgradeByUrl.debFileName = debUrl;
                        softwareUpgradeByUrl.debFileSucceed = false;
                        softwareUpgradeByUrl.downloadCompleted = false;
                        //add the downloadDeb to list
                        GlobalSettings._debDownloadList.Add(softwareUpgradeByUrl);
                    }
                }

                //deb file is not exist in deb download folder, start the deb file download proces to the download folder.
                //There are no tasks that download the same deb file at the same time
                if (downloadDebIndex == -1)
                {
                    Debug.WriteLine("download Start " + debUrl);

                    try
                    {

                    //check the same deb file is exist in the deb pool cache
                    string debFromPoolPath;
                    // Looks for a deb of the same name in the pool, and debFromPoolPath receives
                    // the location where it was found.
                    bool _is_exist_deb = SoftwareUpgradeCheck.CheckFileExist(debfileName, out debFromPoolPath, "*.deb");
                    GlobalSettings._logger.LogEvent("[CheckDebCachePool] _is_exist_deb: " + _is_exist_deb.ToString());
                    string checksumLocalPath = Path.GetFullPath(Path.Combine(folderpath, checksumFileName));
                    // The checksum file is always fetched fresh into folderpath; it is what both
                    // the pool's checksum and a downloaded deb are compared against.
                    await SoftwareUpgradeCheck.DownloadFile(checksumString, checksumLocalPath);
                    GlobalSettings._logger.LogEvent("[CheckDebCachePool] DownloadFile done");
                    //record the slot
                    lock (Lock) downloadDebIndex = GlobalSettings._debDownloadList.FindIndex(x => x == softwareUpgradeByUrl);

                    // The pool copy is used only when the pool also holds a checksum file of that
                    // name whose first field equals the fresh one's; otherwise the deb is
                    // downloaded.
                    if (_is_exist_deb)
                    {
                        //check the same checksum file is exist in the deb pool cache
                        string checksumPoolPath;
                        bool _is_exist_local_checksum = SoftwareUpgradeCheck.CheckFileExist(checksumFileName, out checksumPoolPath, "*.sha256");

                        bool local_target_checksum_is_same = false;
                        //check the checksum file is the same
                        if (_is_exist_local_checksum)
                        {
                            local_target_checksum_is_same = (SHA256Compare(checksumLocalPath, checksumPoolPath));
                        }

                        //if the checksum is the same, use the deb file from the deb pool cache.
                        if (local_target_checksum_is_same)
                        {
                            FileController.CopyFile(debFromPoolPath, debLocalpath, true);
                            downloadSucceed = true;
                        }
                        //else, download deb file
                        else
                        {
                            // firstDownload is cleared before downloading, so the entry's download
                            // runs at most once.
                            if (GlobalSettings._debDownloadList[downloadDebIndex].firstDownload == true)
                            {
                                GlobalSettings._debDownloadList[downloadDebIndex].firstDownload = false;
                                downloadSucceed = await CheckFileIntegrity(debUrl, debfileName, checksumFileName, checksumLocalPath, debLocalpath);
                            }
                        }
                    }
                    //Not Exist, go to download.
                    else
                    {
                        if (GlobalSettings._debDownloadList[downloadDebIndex].firstDownload == true)
                        {
                            GlobalSettings._debDownloadList[downloadDebIndex].firstDownload = false;
                            downloadSucceed = await CheckFileIntegrity(debUrl, debfileName, checksumFileName, checksumLocalPath, debLocalpath);
                            GlobalSettings._logger.LogEvent("[CheckDebCachePool] CheckFileIntegrity : " + downloadSucceed.ToString());
                        }
                    }

                    }
                    finally
                    {
                        // Runs even when an exception escapes, so waiting callers always see
                        // downloadCompleted and stop polling, taking whatever downloadSucceed
                        // held.
                        softwareUpgradeByUrl.debFileSucceed = downloadSucceed;
                        softwareUpgradeByUrl.downloadCompleted = true;
                    }
                    Debug.WriteLine("downloadEnd " + debUrl);
                }
                //if deb file is downloading, wait until download completed.
                else
                {
                    // Polls every 10 seconds, holding no lock, until the downloader's finally
                    // block sets downloadCompleted.
                    while (!GlobalSettings._debDownloadList[downloadDebIndex].downloadCompleted)
                    {
                        System.Diagnostics.Debug.WriteLine("Waiting for Downloading Deb File");
                        GlobalSettings._logger.LogEvent("Waiting for Downloading Deb File");
                        Thread.Sleep(10000);
                    }
                    downloadSucceed = GlobalSettings._debDownloadList[downloadDebIndex].debFileSucceed;
                    // Returns the shared result directly, skipping the final log line.
                    return downloadSucceed;
                }
            }
            else
            {
                // The local file exists. If an entry for this URL is in the list, the caller waits
                // for it to complete and takes its result; with no entry, downloadSucceed stays
                // false. The lock covers only the search, so the wait does not block the
                // downloader's own use of the lock.
                int downloadDebIndex = -1;
                lock (Lock)
                for (int i = 0; i < GlobalSettings._debDownloadList.Count; ++i)
                {
                    if (GlobalSettings._debDownloadList[i].debFileName.Equals(debUrl))
                    {
                        downloadDebIndex = i;
                        break;
                    }
                }
                if (downloadDebIndex != -1)
                {
                    while (!GlobalSettings._debDownloadList[downloadDebIndex].downloadCompleted)
                    {
                        System.Diagnostics.Debug.WriteLine(debfileName + "File exist, waiting for Downloading Deb File ");
                        Thread.Sleep(10000);
                    }
                    downloadSucceed = GlobalSettings._debDownloadList[downloadDebIndex].debFileSucceed;
                }
            }
            GlobalSettings._logger.LogEvent("[CheckDebCachePool] final downloadSucceed : " + downloadSucceed.ToString());
            return downloadSucceed;
        }

        /// <summary>
        /// Returns the index of the first entry whose debFileName equals debUrl, or the passed-in
        /// value when none matches; the caller holds Lock.
        /// </summary>
        private static int FindDebIndex(string debUrl, int downloadDebIndex)
        {
            for (int i = 0; i < GlobalSettings._debDownloadList.Count; ++i)
            {
                if (GlobalSettings._debDownloadList[i].debFileName.Equals(debUrl))
                {
                    downloadDebIndex = i;
                    break;
                }
            }

            return downloadDebIndex;
        }

        /// <summary>
        /// Downloads the deb to debLocalpath and checks it against the checksum file. Only when
        /// both steps succeed are the checksum and the deb copied into the pool under their own
        /// names, overwriting older copies. It returns true only in that case.
        /// </summary>
        public async Task<bool> CheckFileIntegrity(string debUrl, string debfileName, string checksumFileName, string checksumLocalPath, string debLocalpath)
        {

            bool downloadSucceed = await SoftwareUpgradeCheck.DownloadFile(debUrl, debLocalpath);
            // The && skips hashing when the download failed.
            bool is_same_sha256 = downloadSucceed && SHA256Cryptography(debLocalpath, checksumLocalPath);

            if (is_same_sha256)
            {
                string newchecksumPoolPath = Path.GetFullPath(Path.Combine(GlobalSettings._DebPoolPath, checksumFileName));
                string newdebPoolPath = Path.GetFullPath(Path.Combine(GlobalSettings._DebPoolPath, debfileName));

                await Task.Run(() =>
                {
                    FileController.CopyFile(checksumLocalPath, newchecksumPoolPath, true);
                    FileController.CopyFile(debLocalpath, newdebPoolPath, true);
                });

            }
            return downloadSucceed && is_same_sha256;
        }

        /// <summary>
        /// Reads the whole file into memory and hashes it, writing the 32-byte hash as 64
        /// lower-case hex characters. It then compares that exactly with the text before the first
        /// space in the checksum file, as in the usual "hash  filename" line. For example, a hash
        /// starting with bytes 0x0a 0xff is written as "0aff...".
        /// </summary>
        public static bool SHA256Cryptography(string debpath, string sha256Path)
        {
            bool matchResult = false;
            byte[] data = System.IO.File.ReadAllBytes(debpath);
            System.Security.Cryptography.SHA256 shA256 = new System.Security.Cryptography.SHA256CryptoServiceProvider();
            byte[] shaBytes = shA256.ComputeHash(data);
            StringBuilder temp = new StringBuilder();
            foreach (byte sharebyte in shaBytes)
            {
                temp.Append(sharebyte.ToString("x2"));
            }
            string shaPath = temp.ToString();
            Console.WriteLine("SHA256:  " + shaPath);
            string checksumText = System.IO.File.ReadAllText(sha256Path);
            string[] checksumData = checksumText.Split(' ');

            if (checksumData[0].Equals(shaPath))
                matchResult = true;

            return matchResult;

        }

        /// <summary>
        /// Compares the first space-separated field of two checksum files, and CheckDebCachePool
        /// uses it to decide whether the pool's checksum still matches the fresh one.
        /// </summary>
        public static bool SHA256Compare(string target, string local)
        {
            bool matchResult = false;
            string text = System.IO.File.ReadAllText(target);
            string[] data = text.Split(' ');

            string localtext = System.IO.File.ReadAllText(local);
            string[] localdata = localtext.Split(' ');

            if (localdata[0].Equals(data[0]))
                matchResult = true;

            return matchResult;

        }
    }
}
