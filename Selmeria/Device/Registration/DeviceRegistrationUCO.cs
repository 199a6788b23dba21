/*
 * Registers the devices of a plan in the plan's cloud services (DeviceRegistrationOfJobs), one
 * BackgroundWorker per device, once the device's software upgrade, configuration import and
 * password change are done. Each cloud service item picks a cloud server and its registration
 * behaviour by serviceType; a message with a null key means the registration succeeded. The
 * statics validate a cloud server account for the front end and split an Azure connection string.
 */
using System.ComponentModel;
using System.Diagnostics;
using Amazon;
using Amazon.IoT;
using Amazon.Runtime;
using Newtonsoft.Json;
using Selmeria.Device.Control;
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;

namespace Selmeria.Device.Registration
{
    public class DeviceRegistrationUCO
    {
        /// <summary>
        /// Carries the HTTP status a validation picked back to the caller, since the validators
        /// return a bare object that is either data or a Message.
        /// </summary>
        public class StatusCodeObject
        {
            public int statusCode { get; set; }
        }

        public JobStatus jobStatus { get; set; }
        public DeviceRegistrationOfJobs deviceRegistrationOfJobs { get; set; }
        /// <summary>
        /// Positions in jobStatus.deviceOperationStatusList, fixed in the constructor;
        /// RegisterDevice and each worker address a device by this position.
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        /// <summary>
        /// Set by RegisterDevice before any worker starts, then only read by the workers.
        /// </summary>
        private List<CloudServiceListItem> cloudServiceList;
        /// <summary>
        /// Passed to every DeviceTask as folderpath.
        /// </summary>
        private string folderName;

        public DeviceRegistrationUCO(JobStatus jobStatus, AbstractJobs deviceRegistrationOfJobs)
        {
            this.jobStatus = jobStatus;
            this.deviceRegistrationOfJobs = (DeviceRegistrationOfJobs)deviceRegistrationOfJobs;
            // Keeps the position of each device that has not failed overall and whose IP is in
            // this plan; for devices A, B (failed), C all in the plan the list is [0, 2].
            deviceIndexList = jobStatus.deviceOperationStatusList
                .Select((deviceOperationStatus, index) => new { deviceOperationStatus, index })
                .Where(p => p.deviceOperationStatus.overallStatus != "failed"
                    && deviceRegistrationOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                .Select(x => x.index).ToList();

            // Marking them pending is what lets RegisterDevice's loop pick them up; devices
            // outside the list keep their registrationStatus.
            deviceIndexList.ForEach(index =>
            {
                jobStatus.deviceOperationStatusList[index].registrationStatus = "pending";
                jobStatus.deviceOperationStatusList[index].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }

        /// <summary>
        /// Polls every 5 s and starts a worker for each pending device whose earlier steps are done;
        /// returns when no device is pending any more.
        /// </summary>
        public void RegisterDevice(string folderName)
        {
            this.folderName = folderName;
            CloudService cloudService = JsonConvert.DeserializeObject<CloudService>(deviceRegistrationOfJobs.cloudService);
            // A plan that was not verified keeps its single service in serviceType/post.
            cloudServiceList = cloudService.cloudServiceList ?? new List<CloudServiceListItem>
            {
                new CloudServiceListItem { serviceType = cloudService.serviceType, post = cloudService.post }
            };

            // PrepareJobStatus sets the status to "running" before the worker starts, so the next
            // pass skips that device and never starts it twice. The loop ends once no device is
            // waiting, without waiting for the started workers to finish.
            while (true)
            {
                bool allFinish = true;
                foreach (int deviceIndex in deviceIndexList)
                {
                    DeviceOperationStatusList device = jobStatus.deviceOperationStatusList[deviceIndex];
                    if (!device.registrationStatus.Equals("pending"))
                        continue;
                    // A device whose earlier steps have not all passed JobUCO.GetStatus stays
                    // pending and keeps the loop going for another 5 s pass.
                    if (JobUCO.GetStatus(device.softwareUpgradeStatus) && JobUCO.GetStatus(device.configurationStatus) && JobUCO.GetStatus(device.passwordStatus))
                    {
                        PrepareJobStatus(deviceIndex);
                        BackgroundWorker backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += new DoWorkEventHandler(RegistrationWork);
                        backgroundWorker.RunWorkerAsync(deviceIndex);
                    }
                    else
                        allFinish = false;
                }
                // An empty deviceIndexList ends the loop on the first pass.
                if (allFinish)
                    break;
                Thread.Sleep(5000);
            }
        }

        private void RegistrationWork(object sender, DoWorkEventArgs e)
        {
            // The position handed to RunWorkerAsync; every status write below goes to this one
            // entry of the list.
            int deviceIndex = (int)e.Argument;
            DeviceOperationStatusList device = jobStatus.deviceOperationStatusList[deviceIndex];
            Login newlogin = null;
            try
            {
                DeviceApi deviceApi;
                // The last argument is true for any software upgrade status other than "none".
                JobUCO.SetDeviceApiAccount(deviceIndex, out newlogin, out deviceApi, jobStatus, !device.softwareUpgradeStatus.Equals("none"));
                // A false result has already recorded the failure, so only FinishTask remains.
                if (CheckHasFirmware(deviceIndex))
                {
                    // First throws when no known device has this address as ipv6Address; the catch
                    // then records DEVICE_REGISTRATION_EXCEPTION.
                    deviceApi.deviceInfo = GlobalSettings._tpeAndPlatformList.data.tpeDevices.First(d => device.ipAddress.Equals(d.ipv6Address));
                    Message result = null;
                    // Services are tried in order and the first failure stops the rest: with three
                    // services and a failing second one, the third is not tried and the second's
                    // message is recorded. After all succeed, result is the last success.
                    foreach (CloudServiceListItem cloudServiceItem in cloudServiceList)
                    {
                        result = RegisterToCloudServer(cloudServiceItem, deviceApi);
                        if (result.key != null)
                            break;
                    }
                    CheckErrorStatus(deviceIndex, result);
                }
            }
            catch (Exception exception)
            {
                // Any exception, from login, lookup or a cloud server, becomes a failed
                // registration with the exception text in the message.
                device.message.key = "DEVICE_REGISTRATION_EXCEPTION";
                device.message.value = "[Cloud Enrollment] : Unknown Error - Code: {" + exception.Message + "}";
                CheckErrorStatus(deviceIndex, device.message);
                GlobalSettings._logger.LogEvent("Device Registration Exception : " + exception);
            }
            // The LED is set only when SetDeviceApiAccount gave back a login.
            if (newlogin != null)
                LedUCO.SetLedStatus(ref device, newlogin);
            // Runs on success, failure and exception alike, so every device gets a final timestamp
            // and CSV row.
            FinishTask(deviceIndex);
        }

        private Message RegisterToCloudServer(CloudServiceListItem cloudServiceItem, DeviceApi deviceApi)
        {
            // The service's post section is serialized as the payload; the service type travels as
            // the description.
            DeviceTask deviceTask = new DeviceTask
            {
                payload = JsonConvert.SerializeObject(cloudServiceItem.post),
                description = cloudServiceItem.serviceType,
                folderpath = folderName
            };
            DeviceApi worker = new DeviceApi();
            AbstractCloudServer server;
            switch (cloudServiceItem.serviceType)
            {
                case "thingsProCloud":
                    // RegisterToDLM reads the environment from the registry on Windows only.
                    server = new DLM(deviceTask, deviceApi, worker) { registerDevice = new RegisterToDLM { environment = GetDlmEnvironment() } };
                    break;
                case "awsIotCore":
                    server = new AWS(deviceTask, deviceApi, worker) { registerDevice = new RegisterToAzureAWS() };
                    break;
                case "azureDPS":
                    server = new AzureDPS(deviceTask, deviceApi, worker) { registerDevice = new RegisterToAzureDPS() };
                    break;
                case "azureIotEdge":
                case "azureIotHub":
                    server = new AzureIoTHub(deviceTask, deviceApi, worker) { registerDevice = new RegisterToAzureIoTHub() };
                    break;
                default:
                    // An unknown type returns a failure without contacting any server, which stops
                    // the remaining services for this device.
                    return new Message { key = "CLOUD_SERVICE_TYPE_ERROR", value = "[Cloud Enrollment] : Unknown cloud service " + cloudServiceItem.serviceType };
            }
            Debug.WriteLine("[Info]:Register " + deviceApi.ip + " to " + cloudServiceItem.serviceType);
            GlobalSettings._logger.LogEvent("[Info]:Register " + deviceApi.ip + " to " + cloudServiceItem.serviceType);
            // Blocks this worker thread on the async call; a null answer becomes an empty Message,
            // whose null key counts as success.
            return server.RegisterDevice().GetAwaiter().GetResult() ?? new Message();
        }

        private bool CheckHasFirmware(int deviceIndex)
        {
            // A null softwareVersion fails the device with NO_OPTION_TO_INSTALL_TPE and skips
            // registration.
            if (jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion != null)
                return true;
            jobStatus.deviceOperationStatusList[deviceIndex].message.key = "NO_OPTION_TO_INSTALL_TPE";
            jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Cloud Enrollment] : Can't proceed the provision plan due to the option of TPE installation is disabled.";
            CheckErrorStatus(deviceIndex, jobStatus.deviceOperationStatusList[deviceIndex].message);
            return false;
        }

        private void PrepareJobStatus(int deviceIndex)
        {
            Debug.WriteLine("[Info]:Prepare to device registration of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            GlobalSettings._logger.LogEvent("[Info]:Prepare to device registration of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            // The key is cleared here because a success in CheckErrorStatus sets only the value,
            // so a succeeded device ends with a null key.
            jobStatus.deviceOperationStatusList[deviceIndex].message.key = null;
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].registrationStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
        }

        /// <summary>
        /// A null key means success: with completedStep 3 and _allStepCount 4 the message becomes
        /// "[Cloud Enrollment] Step 4 of 4 is completed.". Otherwise the key and value are copied,
        /// the registration fails and JobUCO.SetJobsSkipped is applied to the entry.
        /// </summary>
        private void CheckErrorStatus(int deviceIndex, Message result)
        {
            DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
            if (result.key == null)
            {
                deviceOperationStatus.completedStep++;
                deviceOperationStatus.message.value = "[Cloud Enrollment] Step " + deviceOperationStatus.completedStep + " of " + GlobalSettings._allStepCount + " is completed.";
                deviceOperationStatus.registrationStatus = "succeed";
            }
            else
            {
                deviceOperationStatus.message.key = result.key;
                deviceOperationStatus.message.value = result.value;
                deviceOperationStatus.registrationStatus = "failed";
                JobUCO.SetJobsSkipped(ref deviceOperationStatus);
            }
        }

        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Debug.WriteLine("[Info]:Registration of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].registrationStatus + "\n");
            GlobalSettings._logger.LogEvent("[Info]:Registration of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].registrationStatus + "\n");
        }

        /// <summary>
        /// Checks a cloud server account. serverType takes the plan's serviceType values: the DLM
        /// one (email/password, answers the project names), azureDPS, azureIotHub or azureIotEdge
        /// (owner connection string), awsIotCore (access key pair).
        /// </summary>
        public static async Task<object> ServerValidateAsync(ParameterForCloudServerValidation parameter, StatusCodeObject statusCodeObject)
        {
            // An exception from any validator ends in the catch and answers 400 with the exception
            // text in the error data.
            try
            {
                switch (parameter.serverType)
                {
                    case "thingsProCloud":
                        // The DLM and Azure checks are synchronous, so they run on the thread pool
                        // to keep the caller's thread free.
                        return await Task.Run(() => ValidateDLM(parameter, statusCodeObject));
                    case "azureDPS":
                    case "azureIotHub":
                    case "azureIotEdge":
                        return await Task.Run(() => ValidateAzure(parameter, statusCodeObject));
                    case "awsIotCore":
                        return await ValidateAWSAsync(parameter, statusCodeObject);
                    default:
                        return ErrorMessage(statusCodeObject, 400, "CLOUD_SERVER_TYPE_ERROR", "Cloud server validation: Unknown server type " + parameter.serverType);
                }
            }
            catch (Exception exception)
            {
                GlobalSettings._logger.LogEvent("Cloud server validation Exception : " + exception);
                return ErrorMessage(statusCodeObject, 400, "CLOUD_SERVER_VALIDATION_UNKNOWN_ERROR", "Cloud server validation: Unknown Error", exception.ToString());
            }
        }

        private static object ValidateDLM(ParameterForCloudServerValidation parameter, StatusCodeObject statusCodeObject)
        {
            Login login = new DlmLogin { email = parameter.email, password = parameter.password };
            DeviceApi dlmApiWorker = new DeviceApi(GetDlmEnvironment(), login);
            // An empty token after login means the credentials were refused, answered as 401
            // before the project list is requested.
            if (string.IsNullOrEmpty(dlmApiWorker.token))
                return ErrorMessage(statusCodeObject, 401, "DLM_LOGIN_ERROR", "[Cloud Enrollment] Selmeria DLM Service: Invalid email or password");

            int statusCode = 0;
            string responseString = string.Empty;
            List<RegisterToDLM.DataItem> projectList = RegisterToDLM.GetProjectList(ref statusCode, ref responseString, dlmApiWorker);
            // Only 200 and 201 pass; a status of 0 becomes 400. The error body is parsed only as
            // far as it is valid JSON, otherwise the generic text is used.
            if (statusCode != 200 && statusCode != 201)
            {
                RegisterToDLM.ErrorRoot error = null;
                try { error = JsonConvert.DeserializeObject<RegisterToDLM.ErrorRoot>(responseString); } catch (JsonException) { }
                return ErrorMessage(statusCodeObject, statusCode == 0 ? 400 : statusCode, "DLM_SERVER_ERROR",
                    "[Cloud Enrollment] Selmeria DLM Service: " + (error?.error?.message ?? "Failed to get the project list"));
            }
            statusCodeObject.statusCode = 200;
            // On success the front end gets the project count and the list of project names.
            return new ProjectListData
            {
                count = projectList.Count,
                data = new ProjectList { projectNameList = projectList.Select(project => project.name).ToList() }
            };
        }

        private static object ValidateAzure(ParameterForCloudServerValidation parameter, StatusCodeObject statusCodeObject)
        {
            string host = string.Empty, keyName = string.Empty, key = string.Empty;
            SplitConnectString(parameter.connectionString ?? string.Empty, ref host, ref keyName, ref key);
            // If any of the three parts is missing the check fails with 400 without contacting
            // Azure.
            if (host == string.Empty || keyName == string.Empty || key == string.Empty)
                return ErrorMessage(statusCodeObject, 400, "AZURE_CONNECTION_STRING_PARSING_ERROR", "[Cloud Enrollment] The connection string is invalid. Please check it again.");

            DeviceApi azureApiWorker = new DeviceApi(host, keyName, key);
            DeviceTask task = new DeviceTask();
            // A DPS account is checked by querying all enrollments, a hub or edge account by
            // reading device statistics; only a 200 answer passes, a 0 is reported as 400.
            if (parameter.serverType.Equals("azureDPS"))
            {
                task.method = "POST";
                task.path = "/enrollments/query?api-version=2019-03-31";
                task.payload = "{\"query\":\"*\"}";
            }
            else
            {
                task.method = "GET";
                task.path = "/statistics/devices?api-version=2018-06-30";
            }
            int statusCode = 0;
            string responseString = string.Empty;
            azureApiWorker.Execute(task, ref statusCode, ref responseString, true);
            if (statusCode != 200)
                return ErrorMessage(statusCodeObject, statusCode == 0 ? 400 : statusCode, "AZURE_CONNECTION_STRING_PARSING_ERROR", "[Cloud Enrollment] The connection string is invalid. Please check it again.", responseString);
            statusCodeObject.statusCode = 200;
            return string.Empty;
        }

        private static async Task<object> ValidateAWSAsync(ParameterForCloudServerValidation parameter, StatusCodeObject statusCodeObject)
        {
            // The request names no region; the key pair is checked against us-east-1.
            AmazonIoTClient iotClient = new AmazonIoTClient(parameter.accessKeyId, parameter.secretAccessKey, RegionEndpoint.USEast1);
            try
            {
                await iotClient.ListThingsAsync();
                statusCodeObject.statusCode = 200;
                return string.Empty;
            }
            catch (AmazonServiceException exception)
            {
                // 401 and 403 from AWS are reported as 401 and any other service error as 400;
                // errors of other types reach ServerValidateAsync's catch.
                int statusCode = (int)exception.StatusCode == 401 || (int)exception.StatusCode == 403 ? 401 : 400;
                return ErrorMessage(statusCodeObject, statusCode, "AWS_ACCOUNT_ERROR", "[Cloud Enrollment] AWS Iot Core: " + exception.Message, exception.ErrorCode);
            }
            finally
            {
                // The client is disposed on both the success and the error path.
                iotClient.Dispose();
            }
        }

        /// <summary>
        /// Sets the status for the caller and returns the key and value twice, at the top of the
        /// Message and inside its error data.
        /// </summary>
        private static Message ErrorMessage(StatusCodeObject statusCodeObject, int statusCode, string key, string value, string exception = null)
        {
            statusCodeObject.statusCode = statusCode;
            return new Message { key = key, value = value, data = new ErrorData { key = key, value = value, exception = exception } };
        }

        /// <summary>
        /// The DLM environment: the registry value on Windows, AIGQuickON.json data.DLM elsewhere,
        /// "prod" when neither is set.
        /// </summary>
        private static string GetDlmEnvironment()
        {
            object environment = null;
            try
            {
                environment = GlobalSettings._isWindows
                    ? RegistryHelpers.GetRegistryValue("SOFTWARE\\SELMERIA\\AIG QuickON", "DLM")
                    : GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type).data.DLM;
            }
            catch (Exception exception)
            {
                // A read failure is only logged, so the environment falls back to "prod".
                GlobalSettings._logger.LogEvent("Read DLM environment Exception : " + exception.Message);
            }
            return string.IsNullOrEmpty(environment?.ToString()) ? "prod" : environment.ToString();
        }

        /// <summary>
        /// Reads "HostName=..;SharedAccessKeyName=..;SharedAccessKey=.." in any order; a value keeps
        /// every '=' after the first (base64 keys end in '='). Missing parts leave the ref unchanged.
        /// </summary>
        public static void SplitConnectString(string connectString, ref string host, ref string keyName, ref string key)
        {
            // Names match without regard to case and are trimmed, parts without '=' and unknown
            // names are skipped, and a repeated name keeps its last value. For
            // "HostName=h.net;SharedAccessKeyName=owner;SharedAccessKey=abc==" the result is
            // h.net, owner and abc==.
            foreach (string part in connectString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split('=', 2);
                if (pair.Length != 2)
                    continue;
                switch (pair[0].Trim().ToLowerInvariant())
                {
                    case "hostname":
                        host = pair[1].Trim();
                        break;
                    case "sharedaccesskeyname":
                        keyName = pair[1].Trim();
                        break;
                    case "sharedaccesskey":
                        key = pair[1].Trim();
                        break;
                }
            }
        }
    }
}
