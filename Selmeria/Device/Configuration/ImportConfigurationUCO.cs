/*
 * Imports the plan's configuration file into one device, the twin of ExportConfigurationUCO: the
 * same resource, /api/v1/system/configuration, with action=upload instead of action=download, the
 * same Bearer token and the same "password" header that decrypts the file. The device answers with
 * ImportConfigRoot (file name, size, imported and current model/version). The returned code is
 * the HTTP status, 0 when no response arrived.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using RestSharp;
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;

namespace Selmeria.Device.Configuration
{
    /// <summary>
    /// Calls must come in order: PrepareConfigurationTask fills the private configuration field,
    /// and ExecuteConfigTask and UploadConfigurationFile both read it, so running an import before
    /// preparing dereferences a null field.
    /// </summary>
    public class ImportConfigurationUCO : IConfigurationBehavior
    {
        /// <summary>
        /// Source of the job's settings; its configuration member is the JSON text that
        /// PrepareConfigurationTask parses.
        /// </summary>
        public ImportConfigOfJobs importConfigOfJobs { get; set; }
        /// <summary>
        /// Folder that holds the plan's files; the configuration file is looked up here by name
        /// only.
        /// </summary>
        public string folderName { get; set; }
        private Selmeria.Utility.Configuration configuration;

        public Selmeria.Utility.Configuration PrepareConfigurationTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            // The job carries the plan's configuration {enable, password, configurationFileName} as JSON.
            configuration = JsonConvert.DeserializeObject<Selmeria.Utility.Configuration>(importConfigOfJobs.configuration);
            // The same instance stays in the field, so the caller sees exactly the file name and
            // password the upload will use.
            return configuration;
        }

        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, Login newLogin)
        {
            DeviceOperationStatusList device = jobStatus.deviceOperationStatusList[deviceIndex];
            // Path.GetFileName drops any directory part of the plan's name, so a name of
            // "sub/a.cfg" resolves to folderName/a.cfg and never to another folder.
            string filePath = Path.GetFullPath(Path.Combine(folderName, Path.GetFileName(configuration.configurationFileName)));
            if (!File.Exists(filePath))
            {
                device.message.key = "CONFIGURATION_FILE_MISSING";
                device.message.value = "[Configuration Import] : The configuration file " + configuration.configurationFileName + " is missing in the plan";
                // A missing file fails with 400 before any request reaches the device.
                return 400;
            }

            int statusCode = UploadConfigurationFile(device.ipAddress, filePath, newLogin.token);
            // Status 0 (no response) gets no message here; any other non-200 code is written into
            // the message, e.g. 500 gives "... - code: 500".
            if (statusCode != 200 && statusCode != 0)
            {
                device.message.key = "IMPORT_CONFIGURATION_ERROR";
                device.message.value = "[Configuration Import] : Failed to import the configuration file to the target device - code: " + statusCode;
            }
            return statusCode;
        }

        /// <summary>
        /// PUT - "https://{ip}/api/v1/system/configuration?action=upload&amp;encryption=true",
        /// multipart part "file", headers Authorization (Bearer) and password.
        /// </summary>
        private int UploadConfigurationFile(string ipAddress, string filePath, string accessToken)
        {
            Debug.WriteLine("[Info]:Importing configuration of " + ipAddress);
            GlobalSettings._logger.LogEvent("[Info]:Importing configuration " + Path.GetFileName(filePath) + " to " + ipAddress);
            // The delegate ignores the handler RestSharp offers and returns the shared
            // GlobalSettings._clientHandler, so every upload uses that one handler.
            var options = new RestClientOptions("https://" + ipAddress)
            {
                ConfigureMessageHandler = handler => GlobalSettings._clientHandler
            };
            var restClient = new RestClient(options);
            var request = new RestRequest("/api/v1/system/configuration", Method.Put);
            request.AddQueryParameter("action", "upload");
            request.AddQueryParameter("encryption", "true");
            // A request still running after 300 seconds ends without a response, and RestSharp
            // then reports status code 0.
            request.Timeout = TimeSpan.FromSeconds(300);
            request.AlwaysMultipartFormData = true;
            request.AddHeader("Authorization", "Bearer " + accessToken);
            // A null password is sent as an empty header value rather than leaving the header out.
            request.AddHeader("password", configuration.password ?? string.Empty);
            request.AddFile("file", filePath);

            RestResponse response = restClient.Execute(request);
            // RestSharp sets StatusCode to 0 when no HTTP response arrived, which is the 0 that
            // ExecuteConfigTask leaves without a message.
            int statusCode = (int)response.StatusCode;
            if (statusCode == 200)
            {
                ImportConfigRoot importConfig = null;
                // A body that is not valid JSON leaves importConfig null, and the null-conditional
                // chain below then logs empty fields instead of throwing; an upload answered with
                // 200 still counts as a success.
                try { importConfig = JsonConvert.DeserializeObject<ImportConfigRoot>(response.Content ?? string.Empty); } catch (JsonException) { }
                GlobalSettings._logger.LogEvent("[Info]:Imported configuration " + importConfig?.data?.fileName + " (" + importConfig?.data?.fileSize + " bytes) to " + ipAddress
                    + ": model " + importConfig?.data?.diff?.imported?.model + " " + importConfig?.data?.diff?.imported?.tpeversion
                    + " onto " + importConfig?.data?.diff?.current?.model + " " + importConfig?.data?.diff?.current?.tpeversion);
            }
            else
            {
                // The response body is appended so the device's reason for refusing appears in the
                // log.
                GlobalSettings._logger.LogEvent("[Failed]:Import configuration to " + ipAddress + " status code = " + statusCode + " " + response.Content);
            }
            return statusCode;
        }
    }
}
