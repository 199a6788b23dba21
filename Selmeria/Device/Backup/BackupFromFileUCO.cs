/*
 * Restores a device from an uploaded backup file, recording progress in the job status and in the
 * shared platform device list. PrepareTask must run first: it creates the work folder and sets
 * backupFilePath, unpacking a gzip upload, and ExecuteConfigTask uploads that path.
 * ExecuteConfigTask checks the device's backup space, then BackupFromFile uploads the file,
 * rebuilding the SSH tunnel and logging in again whenever status 0 comes back. After a 200 upload,
 * a ping check decides whether the restore counts as succeeded. CopyBackupFileToDevice and
 * CopyFindAndCheck form a separate SCP and shell path that shares remoteFolder.
 */
using Selmeria.Utility;
using System;
using System.Net.Sockets;
using System.Threading;
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Scanning;
using Newtonsoft.Json;
using Renci.SshNet;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.Backup
{
    /// <summary>
    /// BackupFromFileUCO™
    /// </summary>
    public class BackupFromFileUCO : IBackupBehavior
    {
        private static readonly SemaphoreSlim _executeLock = new SemaphoreSlim(1, 1);

        #region parameter setting
        public string infoFileName { get; set; }
        public string infoFilePath { get; set; }
        public string backupFileName { get; set; }
        /// <summary>
        /// Set by PrepareTask to a full path under Setting._TaskFolder, or to the extracted file
        /// when the upload was gzip; ExecuteConfigTask passes it to BackupFromFile as the file to
        /// upload.
        /// </summary>
        public string backupFilePath { get; set; }
        public string folderName { get; set; }

        /// <summary>
        /// Set by CopyBackupFileToDevice and read by CopyFindAndCheck as the target folder, so the
        /// copy must run before the check.
        /// </summary>
        public string remoteFolder { get; set; }
        /// <summary>
        /// Assigned by BackupUCO.DecideBackupJob; PrepareTask reads the upload's file name and
        /// content type from its backupFile.
        /// </summary>
        public BackupFromFileOfJobs backupFromFileOfJobs { get; set; }
        public string _spaceType { get; set; }
        public BackupSizeRoot getBackupInfoRoot { get; set; }

        #endregion

        /// <summary>
        /// Returns 200 when the upload returns 200 and the device answers a ping afterwards.
        /// Returns 400 when space is short, the device stays unreachable or anything throws.
        /// Otherwise it returns whatever status BackupFromFile left.
        /// </summary>
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                ErrorData exceptionData = new ErrorData();

                DeviceLogin deviceLogin = new DeviceLogin();
                deviceLogin.name = deviceInfo.platformAccount.name;
                deviceLogin.token = deviceInfo.platformAccount.token;
                deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                deviceLogin.password = deviceInfo.platformAccount.password;
                deviceLogin.id = deviceInfo.id;

                int statusCode = 0;
                // Matches the address exactly. If nothing matches, -1 makes the indexing below
                // throw and the method return 400.
                var foundIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                // statusCode is passed by ref to each device call and overwritten by the next one,
                // so only the last call's code survives. Both estimate values are stored on the
                // shared device entry before the comparison.
                EstimateRoot estimateSizeRes = MemPlatformInfo.Device.GetBackupInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin); //this is for checking Size availability
                Setting._tpeAndPlatformList.data.platformDevices[foundIndex].backupAvailableSpace = estimateSizeRes.data.availableSizeMB;
                Setting._tpeAndPlatformList.data.platformDevices[foundIndex].backupEstimatedSpaceRequired = estimateSizeRes.data.estimationSizeMB;

                // Get storage avaibale
                int backupAvailableSpace = 0;
                backupAvailableSpace = FileController.GetSizeAsINT(Setting._tpeAndPlatformList.data.platformDevices[foundIndex].backupAvailableSpace);
                int backupEstimateSpaceRequired = FileController.GetSizeAsINT(Setting._tpeAndPlatformList.data.platformDevices[foundIndex].backupEstimatedSpaceRequired);

                BackupSizeRoot backupInfoRes = new BackupSizeRoot();
                backupInfoRes = MemPlatformInfo.Device.GetBackupSpaceSize(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                // The size already held by backups on the device is added to the free space.
                // Example: available 300, backup size 200, estimate 450 gives 500, so the restore
                // goes ahead; a blank size adds nothing.
                if (backupInfoRes.data != null && backupInfoRes.data.size != null && !string.IsNullOrWhiteSpace(backupInfoRes.data.size))
                {
                    var temp = FileController.GetSizeAsINT(backupInfoRes.data.size);
                    backupAvailableSpace += temp;
                }


                if (backupEstimateSpaceRequired <= backupAvailableSpace)
                {
                    // Waits 2 to 9 milliseconds; the upper bound of Random.Next is exclusive.
                    Thread.Sleep(new Random().Next(2,10));
                    exceptionData = BackupFromFile(deviceInfo, ref statusCode, deviceLogin, backupFilePath, jobStatus, deviceIndex);
                    // Only a 200 upload leads to the reboot check; any other code is returned as
                    // is, along with any error parsed from the device's response.
                    if (statusCode.Equals(200))
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[foundIndex].message = "Processing Device Reboot";
                        deviceInfo.message = "Processing Device Reboot";
                        // The shared entry and deviceInfo carry the reboot message while the ping
                        // check runs; the check's outcome alone decides success.
                        if (FindPlatform.CheckPingStatus(deviceInfo))
                        {

                            Setting._tpeAndPlatformList.data.platformDevices[foundIndex].message = "Device Update succeed";
                            jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Device Update succeed";
                            jobStatus.deviceOperationStatusList[deviceIndex].scanType = ScanType.FULL_SCAN;
                            Setting._tpeAndPlatformList.data.platformDevices[foundIndex].scanType = ScanType.FULL_SCAN;
                            statusCode = 200;
                        }
                        else
                        {

                            exceptionData.error = new Error();
                            exceptionData.error.message = "Swift cannot determine the backup restore result because the device became unreachable after the reboot attempt. Please ensure the device is still accessible.";
                            exceptionData.error.code = 400;
                            statusCode = 400;
                        }
                    }

                }
                else
                {
                    exceptionData.error = new Error();
                    exceptionData.error.message = "Insufficient storage available. Please free up some space and attempt the operation again";
                    exceptionData.error.code = 400;
                    statusCode = 400;
                }


                // Errors come either from the checks here or from an ErrorData parsed out of the
                // upload response; both are copied to messageDetails and logged with the status
                // code.
                if (exceptionData.error != null)
                {
                    deviceInfo.messageDetails = exceptionData.error.message;
                    jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = exceptionData.error.message;
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " +    statusCode.ToString() +" " + exceptionData.error.message);
                }
                return statusCode;
            }
            catch (Exception)
            {
                return 400;
            }

        }

        /// <summary>
        /// Makes at most five upload attempts. Status 0 is treated as a lost connection: the tunnel
        /// is rebuilt, a fresh token is stored and the loop tries again. Any other status ends the
        /// loop at once. If all five attempts get 0 or throw, the result carries no error and
        /// statusCode stays 0 or 400.
        /// </summary>
        ErrorData BackupFromFile(DeviceInfo deviceInfo, ref int statusCode,
            Login deviceLogin, string fileName, JobStatus jobStatus, int deviceIndex)
        {
            ErrorData exceptionData = new ErrorData();
            BackupSizeRoot backupSizRoot = new BackupSizeRoot();
            int iCount = 0;

            do
            {
                try
                {
                    Thread.Sleep(new Random().Next(1000, 10000));
                    string responseData = string.Empty;
                    MEMDeviceTask memDeviceTask = new MEMDeviceTask();
                    memDeviceTask.method = "POST";
                    memDeviceTask.path = string.Format("/api/v1/system/backup/restore?upload");
                    MEMDeviceApi memDeviceApi = new MEMDeviceApi(deviceLogin, deviceInfo.tunnelIP);
                    memDeviceApi.UploadFile(memDeviceTask, ref statusCode, ref responseData, fileName);
                    var foundIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                    if (statusCode.Equals(0))
                    {
                        // Restart SSH tunnel here
                        if (deviceInfo.tunnelport != null && deviceInfo.tunnelport.IsStarted)
                        {
                            // Stopped only if it was running; once the client reconnects, the port
                            // is added to the new session and started again.
                            deviceInfo.tunnelport.Stop();
                        }
                        deviceInfo.tunnelSshClient.Disconnect();
                        deviceInfo.tunnelSshClient.Connect();
                        deviceInfo.tunnelSshClient.AddForwardedPort(deviceInfo.tunnelport);
                        deviceInfo.tunnelport.Start();
                        // Get a new token
                        string newToken = string.Empty;
                        MemLoginDevice.GetLogin(deviceInfo.platformAccount, deviceInfo.tunnelIP, "/api/v1/auth", ref newToken);
                        deviceInfo.platformAccount.token = newToken;

                        iCount++;
                        Setting._logger.LogEvent("Get BackupFromFile  retry : {0}", iCount);

                        Setting._tpeAndPlatformList.data.platformDevices[foundIndex].message = "Processing Device Update";
                        deviceInfo.message = "Processing Device Update";
                        jobStatus.deviceOperationStatusList[deviceIndex].message.value = deviceInfo.message;
                        JobUCO._subJobCallBackIdx?.Invoke("running", jobStatus);
                    }
                    else
                    {
                        if (statusCode.Equals(200))
                        {
                            backupSizRoot = JsonConvert.DeserializeObject<BackupSizeRoot>(responseData);
                        }
                        if (responseData != null)
                        {
                            // Any response text containing "error", even with status 200, is
                            // parsed as ErrorData, and ExecuteConfigTask then reports it.
                            if (responseData.Contains("error"))
                            {
                                exceptionData = JsonConvert.DeserializeObject<ErrorData>(responseData);
                            }
                        }
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as an attempt and leaves statusCode at 400 unless a
                    // later attempt changes it.
                    statusCode = 400;
                    iCount++;
                    Setting._logger.LogEvent("Get BackupFromFile  Exception : {0}", ex);
                }
            } while (iCount < 5);

            return exceptionData;
        }

        /// <summary>
        /// Copies the backup file into the home folder over SCP with retries, then the info file.
        /// The second copy is tried only if the first succeeds, and the result is that of the last
        /// copy tried.
        /// </summary>
        private bool CopyBackupFileToDevice(JobStatus jobStatus, int deviceIndex, PlatformAccount platformAccount)
        {
            remoteFolder = "/boot_device/p3/backup";
            // Attempt to copy backup zip file to device
            // First, copy the file to user's home folder
            SCPParameter scpParameter = new SCPParameter();
            scpParameter.ipAddress = jobStatus.deviceOperationStatusList[deviceIndex].ipAddress;
            scpParameter.interfaceIndex = jobStatus.deviceOperationStatusList[deviceIndex].interfaceIndex;
            scpParameter.username = platformAccount.name;
            scpParameter.password = platformAccount.password;
            scpParameter.localFilePath = backupFilePath;
            scpParameter.remoteFilePath = "/home/selmeria/" + backupFileName;
            bool Copystatus = SSHController.CopyFileRetry(scpParameter);
            if (Copystatus)
            {
                scpParameter.localFilePath = infoFilePath;
                scpParameter.remoteFilePath = "/home/selmeria/" + infoFileName;
                Copystatus = SSHController.CopyFileRetry(scpParameter);
            }
            return Copystatus;
        }
        /// <summary>
        /// Copies a file from the home folder into remoteFolder through an open shell, then polls
        /// with find up to 20 times. Each miss costs 6 seconds of sleep plus up to 2 seconds
        /// waiting on output, so a file that never appears takes about two to nearly three minutes.
        /// The home copy is removed only when the file was found.
        /// </summary>
        private bool CopyFindAndCheck(ShellStream shellStreamSSH, string fileName)
        {
            String filePath = remoteFolder + "/" + fileName;
            String homeFilePath = ShellQuote("/home/selmeria/" + fileName);
            shellStreamSSH.WriteLine("chmod 755 " + homeFilePath);
            Thread.Sleep(100);
            shellStreamSSH.WriteLine("cp " + homeFilePath + " " + ShellQuote(filePath));
            Thread.Sleep(1000);
            int iTryCnt = 0;
            bool backupFileFound = false;
            do
            {
                shellStreamSSH.WriteLine("find " + ShellQuote(filePath));
                Thread.Sleep(1000); // Just in case
                // A hit needs the echoed command with the quoted path, then the bare path as find
                // prints it, then whitespace and the text root.
                Regex regex = new Regex("find " + Regex.Escape(ShellQuote(filePath)) + "[\\s]*" + Regex.Escape(filePath) + "[\\s]*root");
                string shellReadOut = shellStreamSSH.Expect(new Regex(@"([$#>:])"), new TimeSpan(0, 0, 2));
                Match match = regex.Match(shellReadOut);
                if (match.Success)
                {
                    backupFileFound = true;
                    break;
                }
                Thread.Sleep(5000);
                iTryCnt++;
            } while (iTryCnt < 20);
            if (backupFileFound)
            {
                // Do clean-up
                shellStreamSSH.WriteLine("rm " + homeFilePath);
            }
            return backupFileFound;
        }

        /// <summary>
        /// Wraps value in single quotes and rewrites each embedded quote as '\'' so the shell reads
        /// it literally; for example a'b becomes 'a'\''b'.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Ignores payload and returns an empty BackupInfo.
        /// </summary>
        public BackupInfo GetPayloadItem(dynamic payload)
        {
            return new BackupInfo();
        }

        // for BackupFromFileUCO
        public BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            // Returns an empty BackupInfo; deviceIndexList and jobStatus are not read. Its effect
            // is the work folder and backupFilePath, which ExecuteConfigTask later uploads.
            BackupInfo backupInfo = new BackupInfo();
            #region create restore temp folder

            //create folder
            new FileController().CreateDirectory(folderName);
            //Create backup file path
           
            backupFilePath = Path.GetFullPath(Path.Combine(Setting._TaskFolder, Path.GetFileName(backupFromFileOfJobs.backupFile.FileName)));
            // Path.GetFileName above keeps only the last name part, so an upload named ../x.tar.gz
            // resolves to x.tar.gz inside Setting._TaskFolder. A content type containing x-gzip is
            // unpacked, the compressed file is deleted, and backupFilePath then points at the
            // extracted file.
            if (backupFromFileOfJobs.backupFile.ContentType.Contains("x-gzip"))
            {
                var extractedBackupfilePath = FileController.ExtractGzipFile(backupFilePath);
                File.Delete(backupFilePath);
                backupFilePath = extractedBackupfilePath;
            }

            #endregion

            return backupInfo;
        }
    }
}
