/*
 * Downloads a device's backup archive into the web root and publishes it as a file URL for a
 * backup job. ExecuteConfigTask finds the device in the shared Setting platform list by the job's
 * IPv6 address and asks the device for backup metadata through GetBackupInfo. It then derives the
 * local file name with SetExportFileName, starts DownloadFileAsync and polls until that finishes.
 * The outcome comes back through the returned HTTP-style status code, the errorMessage property
 * and the device's stored backupFilePath. DownloadFileAsync reports through the download_finish
 * and errorMessage fields rather than its return value, so those fields are state shared between
 * the two methods.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using Newtonsoft.Json;
using System.Net;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Backup
{
    /// <summary>
    /// One instance carries one download: the properties below are filled during ExecuteConfigTask
    /// and hold its results afterwards.
    /// </summary>
    public class DownloadBackupFileUCO : IBackupBehavior
    {
        /// <summary>
        /// Set from the awaited download result. The polling loop in ExecuteConfigTask stops once
        /// it is true, and treats it still being false after the task completes as a failure.
        /// </summary>
        private bool download_finish = false;
        /// <summary>
        /// Supplies the ipv6Address used to locate the device, so it must be set before
        /// ExecuteConfigTask runs.
        /// </summary>
        public DownloadBackupFileOfJobs downloadBackupFileOfJobs { get; set; }
        public BackupUrlRoot backupUrlRoot { get; set; }
        /// <summary>
        /// File name and full path produced by SetExportFileName; newBackupFilePath lies under
        /// Setting._wwwrootPath.
        /// </summary>
        public string export_fileName { get; set; }
        public string newBackupFilePath { get; set; }

        /// <summary>
        /// Device id copied from the login in ExecuteConfigTask; RequestConfigurationFile sends it
        /// in the X-Auth-Uid header, so it only holds a real id after that call.
        /// </summary>
        public int id { get; set; }

        /// <summary>
        /// Replaced with a fresh instance at the start of each ExecuteConfigTask, so errors from an
        /// earlier run do not carry over.
        /// </summary>
        public Job.ErrorData errorMessage { get; set; }

        /// <summary>
        /// Returns 401 or 0 unchanged when the metadata request ends that way, 400 on any recorded
        /// failure or exception, and otherwise the metadata call's status, normally 200. The
        /// deviceInfo argument is replaced by the shared list entry, so messageDetails is written
        /// onto the shared device record.
        /// </summary>
        public int ExecuteConfigTask(Job.JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
           try
            {
                errorMessage = new Job.ErrorData();
                // If no device has that address, FindIndex returns -1, the indexing on the next
                // line throws, and the catch block turns that into 400.
                Int32 platformIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == downloadBackupFileOfJobs.ipv6Address);
                deviceInfo = Setting._tpeAndPlatformList.data.platformDevices[platformIndex];
                deviceInfo.messageDetails = string.Empty;
                DeviceLogin deviceLogin = new DeviceLogin()
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };
                id = deviceLogin.id;
                int statusCode = 0;
                // statusCode starts at 0 and is set by the device call; 0 therefore means no
                // status was recorded.
                BackupSizeRoot getBackupInfoRoot = GetBackupInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                if (statusCode == 401 || statusCode == 0 )
                {                  
                    return statusCode;
                }
                // An empty size is taken to mean the device holds no backup, and it is reported as
                // 400.
                if (string.IsNullOrEmpty(getBackupInfoRoot.data.size))
                {
                    if (errorMessage.error == null)
                        errorMessage.error = new Job.Error();
                    errorMessage.error.message = "no backup file";
                    errorMessage.error.code = 400;
                    statusCode = 400;
                }
                else if (statusCode == 200 && !getBackupInfoRoot.data.size.Equals(string.Empty))
                {
                    SetExportFileName(getBackupInfoRoot, deviceInfo);
                    // An existing file with the same derived name is reused: the download is
                    // skipped and statusCode stays 200, so the path and URL are still published.
                    if (!System.IO.File.Exists(newBackupFilePath))
                    {
                        // Before a new download, the file recorded from this device's previous
                        // backup is deleted, so only the latest archive stays in the web root.
                        if (Setting._tpeAndPlatformList.data.platformDevices[platformIndex].backupFilePath != null &&
                            !Setting._tpeAndPlatformList.data.platformDevices[platformIndex].backupFilePath.Equals(string.Empty))
                        {
                            new FileController().DeleteFile(Setting._tpeAndPlatformList.data.platformDevices[platformIndex].backupFilePath);
                        }
                        // The task is started without await. The loop below blocks this thread,
                        // checking once per second until the flag is set or the task completes,
                        // with no upper time limit.
                        Task<BackupSizeRoot> downloadTask = DownloadFileAsync(deviceInfo.tunnelIP, deviceLogin, newBackupFilePath);
                        while (!download_finish && !downloadTask.IsCompleted)
                        {
                            System.Threading.Thread.Sleep(1000);

                        }
                        // Reached when the task completed without success. An earlier message from
                        // DownloadFileAsync is kept, otherwise a generic one is set, and the
                        // target file is deleted and the device's recorded path cleared.
                        if (!download_finish)
                        {
                            if (errorMessage.error == null)
                                errorMessage.error = new Job.Error();
                            if (string.IsNullOrEmpty(errorMessage.error.message))
                                errorMessage.error.message = "download backup file failed";
                            errorMessage.error.code = 400;
                            statusCode = 400;
                            System.IO.File.Delete(newBackupFilePath);
                            Setting._tpeAndPlatformList.data.platformDevices[platformIndex].backupFilePath = string.Empty;
                        }
                    }
                    // Only on success is the new path stored on the device record and the URL
                    // built.
                    if (statusCode == 200)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[platformIndex].backupFilePath = newBackupFilePath;
                        SetFileUrl(export_fileName);
                    }
                }
                // Error text is copied to the device record and, when a job is given, to that
                // device's entry in the job status, then logged together with the status code.
                if (errorMessage.error != null)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    if (jobStatus != null)
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + statusCode.ToString() + " " + errorMessage.error.message);
                }
                return statusCode;

            }
            catch (Exception ex)
            {
                // An error message that is already recorded is kept, with only its code forced to
                // 400; otherwise the exception text becomes the message.
                Setting._logger.LogEvent("Download Backup File Exception : {0}", ex);
                if (errorMessage == null)
                    errorMessage = new Job.ErrorData();
                if (errorMessage.error == null)
                {
                    errorMessage.error = new Job.Error();
                    errorMessage.error.message = ex.Message;
                    errorMessage.error.exception = ex.Message;
                }
                errorMessage.error.code = (int)HttpStatusCode.BadRequest;
                return (int)HttpStatusCode.BadRequest;
            }
        }

        public ErrorData GetErrorData()
        {
            return errorMessage;
        }

        private Boolean DownloadBackupFileFack(DeviceInfo platformDevicesItem)
        {
            bool status = true;
            string fileName = "backupFolder.zip";
            backupUrlRoot = new BackupUrlRoot();
            backupUrlRoot.data = new BackupUrlData()
            {
                url = "https://localhost:5007/" + fileName,
                name = fileName
            };
                        
            return status;
        }

        /// <summary>
        /// Builds the published URL by appending the file name to a fixed local base address, so
        /// the archive name becomes the last path segment.
        /// </summary>
        private void SetFileUrl(string fileName)
        {
            backupUrlRoot = new BackupUrlRoot();
            backupUrlRoot.data = new BackupUrlData()
            {
                url = "https://localhost:5007/" + fileName,
                name = fileName
            };
        }

        public Job.BackupInfo GetPayloadItem(object payload)
        {
            throw new NotImplementedException();
        }

        public Job.BackupInfo PrepareTask(List<int> deviceIndexList, Job.JobStatus jobStatus)
        {
            return null;
        }

        /// <summary>
        /// The returned BackupSizeRoot is always a new empty object; callers learn the result from
        /// download_finish and errorMessage. errorMessage must already be non-null, as
        /// ExecuteConfigTask ensures, because the catch block writes into it.
        /// </summary>
        private async Task<BackupSizeRoot> DownloadFileAsync(string ipAddress, Login deviceLogin, string fileName)
        {
            BackupSizeRoot  getBackupInfoRoot = new BackupSizeRoot();
            try
            {
                string responseString = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = string.Format("/api/v1/system/backup?download=true");
                MEMDeviceApi memData = new MEMDeviceApi(deviceLogin,ipAddress);
                // The device API writes the response body to fileName, and its boolean result
                // becomes download_finish.
                download_finish = await memData.DownloadFileAsync(deviceTask, fileName);


                if (responseString != null && responseString.Contains("error"))
                {
                    errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseString);
                }
            }
            catch (Exception ex)
            {
                errorMessage.error = new Job.Error();
                errorMessage.error.message = ex.Message;
                errorMessage.error.exception = ex.Message;
                errorMessage.error.code = (int)HttpStatusCode.BadRequest;
                Setting._logger.LogEvent("Download Backup  Exception : {0}", ex);

            }
            return getBackupInfoRoot;
        }

        /// <summary>
        /// Downloads directly over HttpWebRequest with a bearer token. Returns -1 if the request
        /// cannot be built, 200 after saving the body, the status of a non-OK response or of a
        /// WebException's response, and 400 when the exception carries no response; 204 is only the
        /// starting value.
        /// </summary>
        public int RequestConfigurationFile(string accessToken, string ipAddress, string fileName)
        {
            int returnStatus = (int)HttpStatusCode.NoContent;
            HttpWebResponse objResponse = null;
            // Setting TLS 1.2 on ServicePointManager affects every later request in the process,
            // not just this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            String strPOSTParams;
            String requestApi = "https://" + ipAddress + "/api/v1/system/backup?download=true";
            Stream outStream;
            HttpWebRequest objRequest = null;
            try
            {

                objRequest = (HttpWebRequest)WebRequest.Create(requestApi);
                objRequest.Headers.Add("Content-Type", "multipart/form-data");
                objRequest.Headers.Add("Authorization", "Bearer " + accessToken);
                objRequest.Headers.Add("X-Auth-Uid", id.ToString());
                objRequest.Method = "GET";
                // A redirect is not followed, so its own status is reported instead of the
                // target's.
                objRequest.AllowAutoRedirect = false;                
                strPOSTParams = String.Empty;
            }
            catch(Exception)
            {
                return -1;
            }

            try
            {
                objResponse = (HttpWebResponse)objRequest.GetResponse();
                if (objResponse.StatusCode == HttpStatusCode.OK)
                {
                 
                    SaveConfigurationFile(fileName, out  returnStatus, objResponse, out  outStream);

                }
                else returnStatus = (int)objResponse.StatusCode;
            }
            catch (WebException webEx)
            {
                // HttpWebRequest throws for error statuses; the status is taken from the attached
                // response when there is one.
                objResponse = (HttpWebResponse)webEx.Response;
                returnStatus = objResponse != null ? (int)objResponse.StatusCode : (int)HttpStatusCode.BadRequest;
             } 
            finally
            {
                // Closing the response releases the connection on every path, including after the
                // save.
                if (objResponse != null)
                    objResponse.Close();
            }

                return returnStatus;
        }

        /// <summary>
        /// File.Create creates or overwrites fileName, and the whole response body is copied into
        /// it before the status is read.
        /// </summary>
        private void SaveConfigurationFile(string fileName, out int returnStatus, HttpWebResponse firstResponse, out Stream outStream)
        {
            outStream = firstResponse.GetResponseStream();


            using (Stream fileStream = System.IO.File.Create(fileName))
                outStream.CopyTo(fileStream);


            returnStatus = (int)firstResponse.StatusCode;
        }

        private void SetExportFileName(Selmeria.Device.MemPlatformInfo.BackupSizeRoot getBackupInfoRoot, Selmeria.Utility.DeviceInfo newDeviceInfo)
        {

            // Colons are removed because Windows file names cannot contain them; for example,
            // createTime 12:30:45 with model M1 gives 123045-M1-backup.tar.
            string createTime = getBackupInfoRoot.data.createTime.Replace(":", "");           
            export_fileName = createTime + "-" + newDeviceInfo.modelName + "-backup.tar";
            String backupFilePath = Setting._wwwrootPath;
            // GetFullPath yields an absolute path even when _wwwrootPath is relative.
            newBackupFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(backupFilePath, export_fileName));

        }


        /// <summary>
        /// statusCode is passed by reference and set by the device call. The body is parsed only on
        /// 200, so any other status or an exception returns an empty BackupSizeRoot; exceptions set
        /// 400 and are written to the console rather than the logger.
        /// </summary>
        public BackupSizeRoot GetBackupInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {

            BackupSizeRoot getBackupInfoRoot = new BackupSizeRoot();
            try
            {
                string responseString = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "Get";
                deviceTask.path = string.Format("/api/v1/system/backup");
                MEMDeviceApi memData = new MEMDeviceApi(deviceLogin,ipAddress);
                memData.Execute(deviceTask, ref statusCode, ref responseString);

                if (statusCode == (int)HttpStatusCode.OK)
                {
                    getBackupInfoRoot = JsonConvert.DeserializeObject<BackupSizeRoot>(responseString);

                }
            }
            catch (Exception ex)
            {
                statusCode = (int)HttpStatusCode.BadRequest;
                Console.WriteLine("Get Backup Info  Exception : {0}", ex);

            }
            return getBackupInfoRoot;
        }
    }
}
