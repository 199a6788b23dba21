/*
 * Upgrades a device by asking the repository for the package and checksum URLs for its model and
 * versions, getting the package into a working folder through a shared cache pool, uploading it to
 * the device, and then starting and checking the upgrade. Jobs that need the same package URL
 * coordinate through GlobalSettings._debDownloadList. The first caller downloads the package or
 * copies it from the pool, and later callers poll the entry's completion flag and reuse its
 * result. A downloaded package enters the pool only when its SHA-256 matches the first token of
 * the checksum file. After a successful upgrade, the package's use count is recorded in a JSON
 * file, and once the pool reaches its size threshold the least-used other package is deleted.
 * Every outcome is reported through a Message whose key is "SUCCESS" or an error code.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using CheckEligibleDeviceUCO = Selmeria.Device.GeneralInformation.CheckEligibleDeviceUCO;

namespace Selmeria.Device.SoftwareUpgrade
{
    /// <summary>
    /// Set downloadpath and _folderpath before calling UpgradeSoftware, because
    /// SoftwareUpgradeWithMIL passes them to SoftwareUpgradeWork on every attempt.
    /// </summary>
    public class AutoUpdate : ISoftwareUpgradeBehavior
    {
        /// <summary>
        /// After a successful upgrade, CalculateDeb takes only the file-name part of this path and
        /// uses it as the key whose use count is raised in the count file.
        /// </summary>
        public string downloadpath { get; set; }
        /// <summary>
        /// Working folder that receives the package and checksum files for the current job; the
        /// upload reads the package from here, while the shared pool lives at
        /// GlobalSettings._DebPoolPath.
        /// </summary>
        public string _folderpath { get; set; }

        public Selmeria.Utility.SoftwareUpgrade softwareUpgrade { get; set; }
        public Selmeria.Utility.SoftwareUpgradeCheck.SoftwareUpgradeByUrl softwareUpgradeByUrl { get; set; }
        public Selmeria.Utility.SoftwareUpgradeOfJobs softwareUpgradeOfJobs { get; set; }

        public void SetDownloadpath()
        {
            downloadpath = string.Empty;
        }

        /// <summary>
        /// Only models whose name contains "AIG" are upgraded; for any other model the caller gets
        /// the freshly constructed Message. deviceIndex must be a valid index into
        /// deviceOperationStatusList.
        /// </summary>
        public async Task<Message> UpgradeSoftware(OperationStatus.JobStatus jobStatus, int deviceIndex, Login login)
        {
            Message fwUpgradeSuccess = new Message();
            Message softwareUpgradeSuccess = new Message();

            if (jobStatus.deviceOperationStatusList[deviceIndex].modelName.Contains("AIG"))
                softwareUpgradeSuccess = await SoftwareUpgradeWithMIL(jobStatus.deviceOperationStatusList[deviceIndex], login);

            return softwareUpgradeSuccess;
        }

        /// <summary>
        /// Both branches of the loop break, so exactly one upgrade attempt runs. Its Message is
        /// also stored on the device status, so the job's status list shows the outcome.
        /// </summary>
        public async Task<Message> SoftwareUpgradeWithMIL(OperationStatus.DeviceOperationStatusList deviceOperationStatusList, Login login)
        {
            Message fwUpgradeSuccess = new Message();
            Message softwareUpgradeSuccess = new Message();

            while (true)
            {
                fwUpgradeSuccess = await SoftwareUpgradeWork(string.Empty, deviceOperationStatusList, _folderpath, downloadpath, login);
                deviceOperationStatusList.message = fwUpgradeSuccess;

                // Any key other than "SUCCESS" goes to debug output and to the event log before
                // returning.
                if (fwUpgradeSuccess.key != "SUCCESS")
                {
                    Debug.WriteLine(fwUpgradeSuccess.key);
                    GlobalSettings._logger.LogEvent(fwUpgradeSuccess.key);
                    break;
                }
                else
                    break;
            }
            return fwUpgradeSuccess;
        }

        /// <summary>
        /// Performs no preparation and always returns true.
        /// </summary>
        public async Task<bool> PrepareISoftwareUpgradeTaskAsync(List<int> deviceIndexList, OperationStatus.JobStatus jobStatus)
        {
            bool success = true;
            return success;
        }
        #region AutoUpdate

        /// <summary>
        /// Resolves the URLs with retries, derives local file names from the last URL segments,
        /// makes sure a verified package is in the working folder, and then uploads and upgrades.
        /// The repository lookup and UseCacheDebUpload fill the same Message instance, so its final
        /// key reflects the last stage reached. The _folderpath and downloadpath parameters hide
        /// the properties of the same names.
        /// </summary>
        public async Task<Message> SoftwareUpgradeWork(string type, OperationStatus.DeviceOperationStatusList deviceOperationStatusList, string _folderpath, string downloadpath, Login newlogin)
        {
            Message message = new Message();
            string debUrl = string.Empty;
            string checksumString = string.Empty;

            RetryGetSoftwareRepo(type, deviceOperationStatusList, ref message, ref debUrl, ref checksumString);

            if (!string.IsNullOrEmpty(debUrl))
            {
                SoftwareUpgradeUCO softwareUpgradeUCO = new SoftwareUpgradeUCO();
                // The local name is the last '/' segment of the package URL; for example,
                // "repo/aig/pkg_1.2.deb" gives "pkg_1.2.deb".
                string[] sArray = debUrl.Split('/');
                string debfileName = sArray[sArray.Length - 1];
                // FolderOverLoad later deletes the pool checksum as the package name plus
                // ".sha256". A checksum file stored under any other name here is therefore left
                // behind when its package is evicted.
                string[] checksumArray = checksumString.Split('/');
                string checksumFileName = checksumArray[checksumArray.Length - 1];

                string debUrlfileLocalpath = Path.GetFullPath(Path.Combine(_folderpath, debfileName));

                bool checkDebCachePool = await CheckDebCachePool(checksumString, debUrl, debfileName, checksumFileName, debUrlfileLocalpath, _folderpath);

                UseCacheDebUpload(deviceOperationStatusList, downloadpath, newlogin, message, softwareUpgradeUCO, debUrlfileLocalpath, checkDebCachePool);
            }
            else
            {
                // No package URL was found after all lookup attempts, so the message keeps the key
                // set by the last GetSoftwareRepo call.
                GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: " + message.key.ToString());
            }
            return message;
        }

        /// <summary>
        /// Maps the cache result and the device responses to a message key. With a false cache
        /// result it reports a download error. An upload that returns a task index other than 0 or
        /// -1 is followed by SetOperateUpgrade and a status query, which must return "succeed". A
        /// task index of 0 on AIG-302 or AIG-502 is confirmed through the welcome call instead.
        /// Every other upload result is reported as an upload failure.
        /// </summary>
        private void UseCacheDebUpload(OperationStatus.DeviceOperationStatusList deviceOperationStatusList, string downloadpath, Login newlogin, Message message, SoftwareUpgradeUCO softwareUpgradeUCO, string debUrlfileLocalpath, bool checkDebCachePool)
        {
            if (checkDebCachePool)
            {
                // Starts at a non-2xx value, so the status counts as a failure unless a call
                // writes a 2xx value back through the ref parameter.
                int statusCode = 400;
                string ipAddress = deviceOperationStatusList.ipAddress;
                int taskIndex = RetryUploadFile(newlogin, ref statusCode, softwareUpgradeUCO, debUrlfileLocalpath, ipAddress, deviceOperationStatusList.modelName);

                // Every value except 0 and -1 is treated as a device task index, including
                // negative values other than -1.
                if (taskIndex != 0 && taskIndex != -1)
                {
                    softwareUpgradeUCO.SetOperateUpgrade(ipAddress, deviceOperationStatusList.modelName, taskIndex, ref statusCode, newlogin);

                    if (statusCode == 200 || statusCode == 201)
                    {
                        // The same statusCode variable is passed by ref again, so later checks see
                        // the status of this call, not the upload's.
                        string state = softwareUpgradeUCO.GetUpgradeStatus(ipAddress, taskIndex, ref statusCode, newlogin);

                        if (state.Equals("succeed"))
                        {
                            // On success, the firmware version is written back before the pool use
                            // count is updated; that update may also evict another package from
                            // the pool.
                            statusCode = SoftwareUpgradeUCO.SetFirmwareVersion(deviceOperationStatusList, newlogin, softwareUpgradeUCO, statusCode, ipAddress);
                            CalculateDeb(debUrlfileLocalpath);
                            message.key = "SUCCESS";
                            GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: Upgrade(AIG) success");
                        }
                        else
                        {
                            message.key = "SOFTWARE_UPGRADE_(TPE)_FAIL";
                            message.value = $"[Software Upgrade] AIG: Failed to upgrade TPE";
                            GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: Failed to upgrade TPE");
                        }
                    }
                    else
                    {
                        message.key = "SOFTWARE_SET_OPERATE_UPGRADE_ERROR";
                        message.value = "[Software Upgrade] AIG: Failed to operate upgrade";
                        GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: Failed to operate upgrade");
                    }
                }
                else if (taskIndex == 0 && (deviceOperationStatusList.modelName.Contains("AIG-302") || deviceOperationStatusList.modelName.Contains("AIG-502")))
                {
                    if (statusCode == 200 || statusCode == 202)
                    {
                        int welcome = WelcomeUCO.GetWelcome(ipAddress, newlogin, 60000);

                        if (welcome == 200)
                        {
                            statusCode = SoftwareUpgradeUCO.SetFirmwareVersion(deviceOperationStatusList, newlogin, softwareUpgradeUCO, statusCode, ipAddress);
                            CalculateDeb(debUrlfileLocalpath);
                            message.key = "SUCCESS";
                            message.value = null;
                            GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: Upgrade(AIG) success");
                        }
                        else
                        {
                            message.key = "SOFTWARE_UPGRADE_(TPE)_FAIL";
                            message.value = $"[Software Upgrade] AIG: Failed to upgrade TPE";
                            GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: Failed to upgrade TPE");
                        }
                    }
                    else
                    {
                        message.key = "SOFTWARE_SET_OPERATE_UPGRADE_ERROR";
                        message.value = "[Software Upgrade] AIG: Failed to operate upgrade";
                        GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: Failed to operate upgrade");
                    }
                }
                else
                {
                    // Reached when the upload returned -1, or 0 for a model outside the two listed
                    // above.
                    message.key = "SOFTWARE_UPGRADE_TPE_UPLOAD_FILE_FAIL";
                    message.value = "[Software Upgrade] AIG: Failed to upload upgrade package";
                    GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: Failed to upload upgrade package");
                }
            }
            else
            {
                // The cache step returned false. This covers a failed download, a hash mismatch, a
                // failed result published by another job for the same URL, or an exception caught
                // in CheckDebCachePool.
                message.key = "SOFTWARE_UPGRADE_DOWNLOAD_FILE_ERROR";
                message.value = "[Software Upgrade] AIG: Failed to download files. Please check your network connection";
                GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: Failed to download files. Please check your network connection");
            }
        }

        /// <summary>
        /// Tries the upload up to 5 times, sleeping 1 second after each failed try, and returns the
        /// task index of the last attempt. For example, statuses 500, 500 and 200 give three calls
        /// and two sleeps. A 401 ends the loop at once, like a 2xx status.
        /// </summary>
        private static int RetryUploadFile(Login newlogin, ref int statusCode, SoftwareUpgradeUCO softwareUpgradeUCO, string debUrlfileLocalpath, string ipAddress, string modelName)
        {
            int taskIndex = 0;
            int maxRetries = 5;

            for (int i = 0; i < maxRetries; i++)
            {
                taskIndex = softwareUpgradeUCO.UploadFile(ipAddress, debUrlfileLocalpath, modelName, ref statusCode, newlogin);
                // The condition holds for 200 through 299 and for 401.
                if (!(statusCode < 200 || statusCode >= 300) || statusCode == 401)
                {
                    break;
                }
                System.Threading.Thread.Sleep(1000);
            }

            return taskIndex;
        }

        /// <summary>
        /// Queries the repository up to 3 times with no delay, stopping at the first non-empty
        /// package URL. message and checksumString are overwritten on each attempt, so after three
        /// failures they hold the values from the last one. The SHA-256 URL returned through
        /// sha256Url is dropped.
        /// </summary>
        private static void RetryGetSoftwareRepo(string type, OperationStatus.DeviceOperationStatusList deviceOperationStatusList, ref Message message, ref string debUrl, ref string checksumString)
        {
            CheckEligibleDeviceUCO checkEligibleDeviceUCO = new CheckEligibleDeviceUCO();

            int maxRetries = 3;

            for (int i = 0; i < maxRetries; i++)
            {
                string sha256Url = string.Empty;
                debUrl = checkEligibleDeviceUCO.GetSoftwareRepo(deviceOperationStatusList.modelName, deviceOperationStatusList.firmwareVersion, deviceOperationStatusList.softwareVersion, type, ref message, ref sha256Url, ref checksumString);

                if (!string.IsNullOrEmpty(debUrl))
                {
                    break;
                }
            }

            GlobalSettings._logger.LogEvent($"[Software Upgrade] AIG: deburl - {debUrl}");
        }

        /// <summary>
        /// Reads the JSON count file and raises the count of the named package. While scanning, it
        /// tracks the least-used other entry with a non-zero count as the eviction candidate. It
        /// then appends the package with count 1 if it was not listed, evicts the candidate when
        /// folder_overload is set, and writes the file back. Any exception is logged and swallowed,
        /// leaving the file as it was. For example, with a:3, b:1, c:0, upgrading a under overload
        /// gives a:4; b is evicted because c is skipped for having zero uses.
        /// </summary>
        public void UpdateDebUseCountFile(string debfilename, bool folder_overload)
        {
            try
            {
                int index = -1;
                DebPoolList debPoolList = new DebPoolList();
                string data = string.Empty;
                data = File.ReadAllText(GlobalSettings._DebCalculationFilePath);

                // An empty file starts a fresh list holding only this package, and this path never
                // evicts, even when folder_overload is true.
                if (data.Equals(string.Empty))
                {
                    CreateDebPoolList(debfilename, debPoolList);
                }
                else
                {
                    debPoolList = Newtonsoft.Json.JsonConvert.DeserializeObject<DebPoolList>(data);

                    int minFileUseCount = int.MaxValue;
                    int minIndex = 0;
                    string minDebFileName = string.Empty;


                    // Loops up to the stored count rather than data.Count; every write in this
                    // class keeps the two equal.
                    for (int i = 0; i < debPoolList.count; i++)
                    {
                        if (debPoolList.data[i].debFileName.Equals(debfilename))
                        {
                            debPoolList.data[i].fileUseCount++;
                            index = i;
                        }
                        else
                        {
                            // Entries with zero uses are never chosen. If no entry qualifies,
                            // minIndex stays 0 and minDebFileName stays empty.
                            if (debPoolList.data[i].fileUseCount != 0)
                                if (debPoolList.data[i].fileUseCount < minFileUseCount)
                                {
                                    minDebFileName = debPoolList.data[i].debFileName;
                                    minFileUseCount = debPoolList.data[i].fileUseCount;
                                    minIndex = i;
                                }
                        }
                    }
                    // The new entry is appended after the scan, so minIndex still points at the
                    // chosen candidate when FolderOverLoad removes it.
                    if (index == -1)
                    {
                        DebPoolFileData debFile = new DebPoolFileData();
                        debFile.fileUseCount = 1;
                        debFile.debFileName = debfilename;
                        debPoolList.data.Add(debFile);
                        debPoolList.count = debPoolList.data.Count;
                    }

                    FolderOverLoad(folder_overload, debPoolList, minIndex, minDebFileName);
                }
                File.WriteAllText(GlobalSettings._DebCalculationFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(debPoolList));
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Update Deb Use Count File Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Update Deb Use Count File Exception : {0}", ex);
            }

        }
        /// <summary>
        /// Fills the given list in place with a single entry at count 1, since the caller
        /// serializes that same instance.
        /// </summary>
        private static void CreateDebPoolList(string debfilename, DebPoolList debPoolList)
        {
            debPoolList.data = new List<DebPoolFileData>();
            debPoolList.count = 1;
            DebPoolFileData debFile = new DebPoolFileData();
            debFile.fileUseCount = 1;
            debFile.debFileName = debfilename;
            debPoolList.data.Add(debFile);
        }

        /// <summary>
        /// Deletes the candidate package and its ".sha256" file from the pool folder, then removes
        /// the list entry and resets count to the new list size.
        /// </summary>
        private static void FolderOverLoad(bool folder_overload, DebPoolList debPoolList, int minIndex, string minDebFileName)
        {
            if (folder_overload)
            {
                FileController fileController = new FileController();
                string minChecksumFileName = minDebFileName + ".sha256";
                GlobalSettings._logger.LogEvent($"the deb pool cache size is full, delete the less frequent deb file.");
                fileController.DeleteFile(Path.GetFullPath(Path.Combine(GlobalSettings._DebPoolPath, minDebFileName)));
                fileController.DeleteFile(Path.GetFullPath(Path.Combine(GlobalSettings._DebPoolPath, minChecksumFileName)));
                debPoolList.data.RemoveAt(minIndex);
                debPoolList.count = debPoolList.data.Count;
            }
        }

        /// <summary>
        /// Marks the pool as overloaded when GetFolderSize reports 10 or more for the pool folder.
        /// Only the file-name part of debdownloadpath is used as the count key.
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
        /// Guards the FindIndex and Add calls on the shared download list made below.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Returns true only when a verified package is in the working folder. If the file is
        /// absent and no job owns its URL, this call registers an entry, fetches the checksum,
        /// copies from the pool when the pool's checksum matches, or else downloads and verifies,
        /// then publishes the result. If another job owns the URL, it polls that entry and returns
        /// its result. If the file is already present, it waits on an existing entry when there is
        /// one; with no entry the result stays false.
        /// </summary>
        public async Task<bool> CheckDebCachePool(string checksumString, string debUrl, string debfileName, string checksumFileName, string debLocalpath, string folderpath)
        {
            SoftwareUpgradeUCO softwareUpgradeUCO = new SoftwareUpgradeUCO();
            bool downloadSucceed = false;
            try
            {
                if (!File.Exists(debLocalpath))
                {
                    int downloadDebIndex = -1;
                    SoftwareUpgradeCheck.SoftwareUpgradeByUrl softwareUpgradeByUrl = null;
                    lock (Lock)
                    {
                        // Entries are matched on the full package URL stored in debFileName, not
                        // on the local file name.
                        downloadDebIndex = GlobalSettings._debDownloadList.FindIndex(x => x.debFileName == debUrl);
                        if (downloadDebIndex == -1)
                        {
                            softwareUpgradeByUrl = new SoftwareUpgradeCheck.SoftwareUpgradeByUrl();
                            softwareUpgradeByUrl.firstDownload = true;
                            softwareUpgradeByUrl.debFileName = debUrl;
                            softwareUpgradeByUrl.debFileSucceed = false;
                            softwareUpgradeByUrl.downloadCompleted = false;
                            GlobalSettings._debDownloadList.Add(softwareUpgradeByUrl);
                        }
                    }

                    if (downloadDebIndex == -1)
                    {
                        Debug.WriteLine("download Start " + debUrl);
                        lock (Lock) downloadDebIndex = GlobalSettings._debDownloadList.FindIndex(x => x == softwareUpgradeByUrl);
                        try
                        {

                        string debFromPoolPath;
                        // debFromPoolPath is the copy source used later if the pool checksum
                        // matches the freshly downloaded one.
                        bool _is_exist_deb = SoftwareUpgradeCheck.CheckFileExist(debfileName, out debFromPoolPath, "*.deb");

                        GlobalSettings._logger.LogEvent("[CheckDebCachePool] _is_exist_deb: " + _is_exist_deb.ToString());

                        //下載checksum
                        string checksumLocalPath = Path.GetFullPath(Path.Combine(folderpath, checksumFileName));
                        // The checksum is always fetched fresh into the working folder. This copy
                        // is the reference both when comparing with the pool's checksum and when
                        // verifying a new download.
                        var checksumDownloadSucceed = await SoftwareUpgradeCheck.DownloadFile(checksumString, checksumLocalPath);
                        GlobalSettings._logger.LogEvent($"[CheckDebCachePool] DownloadFile done");

                        //檢查是否有deb file
                        if (_is_exist_deb)
                        {
                            //比對checksum
                            string checksumPoolPath;
                            bool _is_exist_local_checksum = SoftwareUpgradeCheck.CheckFileExist(checksumFileName, out checksumPoolPath, "*.sha256");

                            bool local_target_checksum_is_same = false;
                            if (_is_exist_local_checksum)
                            {
                                // Compares only the first space-separated token of each checksum
                                // file.
                                local_target_checksum_is_same = SHA256Compare(checksumLocalPath, checksumPoolPath);
                            }

                            // 檢查雜湊值
                            if (local_target_checksum_is_same)
                            {
                                FileController fileController = new FileController();
                                // Overwrites any existing file at the working path with the pool
                                // copy.
                                fileController.CopyFile(debFromPoolPath, debLocalpath, true);
                                downloadSucceed = true;
                            }
                            else
                            {
                                // The entry was created with firstDownload true just above, so
                                // this caller clears it and performs the one download for this
                                // URL.
                                if (GlobalSettings._debDownloadList[downloadDebIndex].firstDownload)
                                {
                                    lock (GlobalSettings._debDownloadLock)
                                    {
                                        GlobalSettings._debDownloadList[downloadDebIndex].firstDownload = false;
                                    }

                                    downloadSucceed = await CheckFileIntegrity(debUrl, debfileName, checksumFileName, checksumLocalPath, debLocalpath);
                                }
                            }
                        }
                        else
                        {
                            if (GlobalSettings._debDownloadList[downloadDebIndex].firstDownload)
                            {
                                lock (GlobalSettings._debDownloadLock)
                                {
                                    GlobalSettings._debDownloadList[downloadDebIndex].firstDownload = false;
                                }

                                // 檢查deb檔
                                downloadSucceed = await CheckFileIntegrity(debUrl, debfileName, checksumFileName, checksumLocalPath, debLocalpath);
                                GlobalSettings._logger.LogEvent("[CheckDebCachePool] CheckFileIntegrity : " + downloadSucceed.ToString());
                            }
                        }

                        }
                        finally
                        {
                            // The result is stored before the completion flag is set. Waiting callers
                            // read debFileSucceed only after seeing downloadCompleted.
                            softwareUpgradeByUrl.debFileSucceed = downloadSucceed;
                            softwareUpgradeByUrl.downloadCompleted = true;
                        }
                        Debug.WriteLine("downloadEnd " + debUrl);
                    }
                    else
                    {
                        // Blocks the thread with 10-second sleeps and no limit, until the owning
                        // call sets downloadCompleted.
                        while (!GlobalSettings._debDownloadList[downloadDebIndex].downloadCompleted)
                        {
                            Debug.WriteLine("Waiting for Downloading Deb File");
                            GlobalSettings._logger.LogEvent("Waiting for Downloading Deb File");
                            System.Threading.Thread.Sleep(10000);
                        }

                        downloadSucceed = GlobalSettings._debDownloadList[downloadDebIndex].debFileSucceed;
                        return downloadSucceed;
                    }
                }
                else
                {
                    // This search runs without taking Lock, unlike the lookups on the other
                    // branch.
                    int downloadDebIndex = -1;
                    for (int i = 0; i < GlobalSettings._debDownloadList.Count; i++)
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
                            Debug.WriteLine($"{debfileName}File exist, waiting for Downloading Deb File ");
                            System.Threading.Thread.Sleep(10000);
                        }

                        downloadSucceed = GlobalSettings._debDownloadList[downloadDebIndex].debFileSucceed;
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalSettings._logger.LogEvent("[CheckDebCachePool] Exception : " + ex.Message.ToString());
            }
            GlobalSettings._logger.LogEvent("[CheckDebCachePool] final downloadSucceed : " + downloadSucceed.ToString());
            return downloadSucceed;
        }

        /// <summary>
        /// Downloads the package into the working folder and hashes it against the checksum file.
        /// Only on a match does it copy the checksum and then the package into the pool,
        /// overwriting existing copies. It returns true only when the download call reported
        /// success and the hashes matched. If reading the package throws, the exception reaches the
        /// handler in CheckDebCachePool.
        /// </summary>
        public async Task<bool> CheckFileIntegrity(string debUrl, string debfileName, string checksumFileName, string checksumLocalPath, string debLocalpath)
        {
            var downloadSucceed = await SoftwareUpgradeCheck.DownloadFile(debUrl, debLocalpath);
            var is_same_sha256 = downloadSucceed && SHA256Cryptography(debLocalpath, checksumLocalPath);
            if (is_same_sha256)
            {
                FileController fileController = new FileController();
                string newchecksumPoolPath = Path.GetFullPath(Path.Combine(GlobalSettings._DebPoolPath, checksumFileName));
                string newdebPoolPath = Path.GetFullPath(Path.Combine(GlobalSettings._DebPoolPath, debfileName));

                await Task.Run(() =>
                {
                    fileController.CopyFile(checksumLocalPath, newchecksumPoolPath, true);
                    fileController.CopyFile(debLocalpath, newdebPoolPath, true);
                });
            }
            return downloadSucceed && is_same_sha256;
        }

        /// <summary>
        /// Reads the whole file into memory, hashes it, and formats the digest as lowercase hex,
        /// two characters per byte, giving 64 characters. That string is compared ordinally with
        /// the first space-separated token of the checksum file, as in a "hash name" line, so a
        /// hash written in uppercase does not match.
        /// </summary>
        public static bool SHA256Cryptography(string debpath, string sha256Path)
        {
            bool is_same_sha256 = false;
            //存取deb file的SHA256
            byte[] bytes = File.ReadAllBytes(debpath);
            SHA256 shaM = new SHA256CryptoServiceProvider();
            byte[] result = shaM.ComputeHash(bytes);
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                stringBuilder.Append(result[i].ToString("x2"));
            }
            string src_debSha256 = stringBuilder.ToString();
            Console.WriteLine("SHA256:  " + src_debSha256);

            //存取sha256 file's SHA256
            var target_debSha256 = File.ReadAllText(sha256Path);
            string[] SArraytarget_debSha256 = target_debSha256.Split(' ');

            if (SArraytarget_debSha256[0].Equals(src_debSha256)) is_same_sha256 = true;

            return is_same_sha256;
        }

        /// <summary>
        /// target is the freshly downloaded checksum file and local is the pool copy. Only their
        /// first space-separated tokens are compared; for example, "ab12 pkg.deb" and "ab12
        /// other.deb" count as the same.
        /// </summary>
        public static bool SHA256Compare(string target, string local)
        {
            bool is_same_sha256 = false;

            //存取sha256 file's SHA256
            var target_debSha256 = File.ReadAllText(target);
            string[] SArraytarget_debSha256 = target_debSha256.Split(' ');

            var local_debSha256 = File.ReadAllText(local);
            string[] SArraylocal_debSha256 = local_debSha256.Split(' ');

            if (SArraylocal_debSha256[0].Equals(SArraytarget_debSha256[0])) is_same_sha256 = true;

            return is_same_sha256;
        }
        #endregion
    }

}
