/*
 * Exports one device's configuration. It finds the device by serial number in the global device
 * list, builds a login from that device's scan credentials and names a timestamped backup archive.
 * It then downloads the encrypted configuration over HTTPS, saves it to the working directory and
 * copies it into the web root. The returned code is the HTTP status, 0 when no response arrived,
 * or -1 when the request could not be built.
 */
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Globalization;


namespace Selmeria.Device.Configuration
{
    public class ExportConfigurationUCO : IConfigurationBehavior
    {
        public ExportConfigOfJobs exportConfigOfJobs { get; set; }
        public string export_fileName { get; set; }
        public Selmeria.Utility.Configuration PrepareConfigurationTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            // The payload needs only the job password, which RequestConfigurationFile later sends
            // as a request header.
            Selmeria.Utility.Configuration configuration = GetPayloadItem(exportConfigOfJobs);
            return configuration;
        }
        public Selmeria.Utility.Configuration GetPayloadItem(object payload)
        {
            Selmeria.Utility.Configuration configuration = new Selmeria.Utility.Configuration();
            configuration.password = exportConfigOfJobs.password;
            return configuration;
        }
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, Login newLogin)
        {
            string errorCode = string.Empty;

            // Takes the first device whose serial number contains the job's serial, so a shorter
            // serial can match a longer one. If nothing matches, the next step throws, and
            // UpdateDeviceConfig turns that into status 400.
            DeviceInfo deviceInfo = this.SearchIpBySerialNumber(this.exportConfigOfJobs.serialNumber);
            ParameterForDeviceScanning param = new ParameterForDeviceScanning();
            param = deviceInfo.parameterForDeviceScanning;
            // The login passed in is replaced by the credentials and token stored when this device
            // was scanned.
            newLogin = new DeviceLogin
            {
                acceptEULA = true,
                name = param.userName,
                password = param.password,
                token = param.token
            };
            // The job's IP list is reset to the single IPv6 address of the device that was found.
            exportConfigOfJobs.deviceIpList = new List<string>();
            exportConfigOfJobs.deviceIpList.Add(deviceInfo.ipv6Address);
            SetExportFileName(deviceInfo);
            // The relative archive name resolves against the process's current directory.
            int returnStatus = ExportConfiguration(newLogin, deviceInfo.ipv6Address, Path.GetFullPath(Path.Combine(export_fileName)));
            return returnStatus;
        }

        public DeviceInfo SearchIpBySerialNumber(string serialNumber)
        {
            var existing = (from existingDevice in GlobalSettings._tpeAndPlatformList.data.tpeDevices
                            where existingDevice.serialNumber.Contains(serialNumber)
                            select existingDevice).FirstOrDefault();
            return existing;

        }

        #region new version
        private void SetExportFileName(DeviceInfo newDeviceInfo)
        {
            CultureInfo cultureInfo = CultureInfo.CreateSpecificCulture("en-US");
            // A fixed en-US culture keeps the digits and separators the same on every host. Local
            // time has minute resolution, so two exports of one model in the same minute produce
            // the same name.
            string dateString = DateTime.Now.ToString(format: "yyyy-MM-dd-HH-mm", provider: cultureInfo);
            export_fileName = dateString + "-" + newDeviceInfo.modelName + "-backup.tar.gz";
        }

        public int ExportConfiguration(Login login, string ipAddress, string fileName)
        {
            string errorCode = string.Empty;
            int returnStatus = RequestConfigurationFile(login.token, ipAddress, fileName);
            if (returnStatus == (int)HttpStatusCode.OK)
                CopyExportConfigToRoot(fileName);
            return returnStatus;
        }

        /// <summary>
        /// GET - "https://{ip}/api/v1/system/configuration?action=download&amp;encryption=true"
        /// An HTTP 200 response carries the encrypted configuration file, which is saved to the given file name.
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="ipAddress"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        
        public int RequestConfigurationFile(string accessToken, string ipAddress, string fileName)
        {
            int returnStatus = 0;
            HttpWebResponse response = null;
            HttpWebResponse response2 = null;
            // Sets TLS 1.2 for the whole process, not only for this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string processUrl = "https://" + ipAddress + "/api/v1/system/configuration?action=download&encryption=true";
            Stream outStream;
            HttpWebRequest downloadRequest = null;
            Debug.WriteLine(string.Format("[Info]:Exporting configuration of {0}", ipAddress));
            try
            {
                downloadRequest = (HttpWebRequest)WebRequest.Create(processUrl);
                downloadRequest.Headers.Add("Authorization", "Bearer " + accessToken);
                downloadRequest.Headers.Add("password", this.exportConfigOfJobs.password);
                downloadRequest.Method = "GET";
                // Redirects are not followed, so a 3xx answer comes back as its own status code
                // and is treated as a failure.
                downloadRequest.AllowAutoRedirect = false;
                string responseContent = string.Empty;
            }
            catch (Exception)
            {
                return -1;
            }
            #region Try to get response
            try
            {
                response = (HttpWebResponse)downloadRequest.GetResponse();
                // Only a 200 response is saved to disk; any other success-class code is returned
                // unchanged.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Debug.WriteLine(string.Format("[Info]:Get first response of {0}...OK", ipAddress));
                    SaveConfigurationFile(fileName, out returnStatus, response, out outStream);
                }
                else
                {
                    Debug.WriteLine(string.Format("[Failed]:Get first response of {0}...Fail(Status code = {1})", ipAddress, (int)response.StatusCode));
                    GlobalSettings._logger.LogEvent(string.Format("[Failed]:Get first response of {0}...Fail(Status code = {1})", ipAddress, (int)response.StatusCode));
                    returnStatus = (int)response.StatusCode;
                }

            }
            catch (WebException ex)
            {
                Debug.WriteLine(string.Format("[Failed]:ExportConfiguration of {0}...Fail", ipAddress));
                GlobalSettings._logger.LogEvent(string.Format("[Failed]:ExportConfiguration of {0}...Fail", ipAddress));

                // HttpWebRequest throws WebException for error statuses and for connection
                // failures. Taking the status from ex.Response separates them, and 0 means there
                // was no response, which the caller reports as a disconnect.
                response = (HttpWebResponse)ex.Response;
                returnStatus = response != null ? (int)response.StatusCode : 0;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
            #endregion
            return returnStatus;
        }

        /// <summary>
        /// Streams the response body straight into the file and reports the response's status code,
        /// which is 200 on this path.
        /// </summary>
        private void SaveConfigurationFile(string fileName, out int returnStatus, HttpWebResponse firstResponse, out Stream outStream)
        {
            outStream = firstResponse.GetResponseStream();
            using (Stream file = File.Create(fileName))
            {
                outStream.CopyTo(file);
            }
            returnStatus = (int)firstResponse.StatusCode;
            Debug.WriteLine(string.Format("[Info]:Download configuration file from redirect link"));
        }

        private void CopyExportConfigToRoot(string fileName)
        {
            FileController fileController = new FileController();
            // Uses the bare archive name, so the copy sits at the top of the web root and
            // overwrites any file there with the same name.
            string targetPath = Path.GetFullPath(Path.Combine(Selmeria.Utility.GlobalSettings._wwwrootPath, export_fileName));
            fileController.CopyFile(fileName, targetPath, true);
        }
        #endregion
    }

}
