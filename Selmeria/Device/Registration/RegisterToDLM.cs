using System.Collections.Generic;
using Selmeria.Utility;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Selmeria.Device.Registration
{
    public class RegisterToDLM : IRegistrationBehavior
    {
        public DLM2OfJobs dLM2OfJobs { get; set; }

        public string environment { get; set; }

        public DeviceTask deviceTask { get; set; }

        public DeviceApi deviceApi { get; set; }

        public DeviceApi dlmApiWorker { get; set; }

        public Dictionary<string, object> payloadList { get; set; }

        public DataItem project { get; set; }

        public DLMConfiguration dLMConfiguration { get; set; }   

        public string cert { get; set; }
        public string key { get; set; }
        public string deviceId { get; set; }

        public class UserListItem
        {
            public string avatar { get; set; }
            public string email { get; set; }
            public string userId { get; set; }
            public string username { get; set; }
            public UserListItem()
            {

            }
        }
        public class DataItem
        {
            public string createdAt { get; set; }
            public string description { get; set; }
            public string name { get; set; }
            public string projectId { get; set; }
            public string updatedAt { get; set; }
            public List<UserListItem> userList { get; set; }
            public DataItem()
            {

            }
        }
        public class ProjectInfo
        {
            public int count { get; set; }
            public List<DataItem> data { get; set; }
            public int limit { get; set; }
            public int offset { get; set; }
            public ProjectInfo()
            {

            }
        }
        public class EnrollmentData
        {
            public string mac { get; set; }
            public string modelName { get; set; }
            public string serialNumber { get; set; }
            public EnrollmentData()
            {

            }
        }
        public class EnrollCertPK
        {
            public string deviceId { get; set; }
            public string enrollCert { get; set; }
            public string enrollPK { get; set; }
            public EnrollCertPK()
            {

            }
        }
        public class EnrollResult
        {
            public EnrollCertPK data { get; set; }
            public EnrollResult()
            {

            }
        }

        public class DLMConfiguration
        {
            public bool enable { get; set; }
            public int retryDelaySec { get; set; }
            public string cert { get; set; }
            public string certFilename { get; set; }
            public string key { get; set; }
            public string keyFilename { get; set; }
            public DLMConfiguration()
            {

            }
        }
        public class Connection
        {
            public string picTarget { get; set; }
            public bool enable { get; set; }
            public int retryDelaySec { get; set; }
            public Connection()
            {

            }

        }
        public class ConnectionStatus
        {
            public string projectName { get; set; }
            public string projectID { get; set; }
            public ConnectionStatus()
            {

            }

        }
        public class DlmData
        {
            public Connection connection { get; set; }
            public DlmData()
            {

            }
        }

        public class Certificates
        {
            public string caPkFile { get; set; }
            public string caCertFile { get; set; }
            public Certificates()
            {

            }
        }
        public class ProjectListItem
        {
            public string id { get; set; }
            public string name { get; set; }
            public ProjectListItem()
            {

            }
        }
        public class PermissionListItem
        {
            public int id { get; set; }
            public int value { get; set; }
            public PermissionListItem()
            {

            }
        }
        public class ProjectRoot
        {
            public int count { get; set; }
            public List<DataItem> data { get; set; }
            public int limit { get; set; }
            public int maxProject { get; set; }
            public int offset { get; set; }
            public ProjectRoot()
            {

            }
        }
        public class Error
        {
            public string message { get; set; }
            public Error()
            {

            }
        }

        public class ErrorRoot
        {
            public Error error { get; set; }
            public ErrorRoot()
            {

            }
        }

        private static readonly object Lock = new object();
        public Message message = new Message();

        public RegisterToDLM()
        {

        }

        public DeviceApi GetApiWorker()
        {
            return dlmApiWorker;
        }

        public void InitInfo(DeviceApi deviceApi)
        {
            this.deviceApi = deviceApi;
        }

        public void InitInfo(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker)
        {
            this.deviceTask = deviceTask;
            this.deviceApi = deviceApi;
        }

        public async Task<Message> RegisterDevice()
        {
            int statusCode = 0;
            await Task.Run(() =>
            {
                statusCode = RegisterDeviceToCloudServer();
                if (statusCode == 200 || statusCode == 201 || statusCode == 204)
                {
                    statusCode = ApplyCloudSettingsToDevice();
                    if (statusCode != 200 && statusCode != 201)
                    {
                        message.key = "IMPORT_CERTIFICATES_AND_UPDATE_DLM_CONFIGURATION_ERROR";
                        message.value = "[Cloud Enrollment] Selmeria DLM Service: Failed to set the DLM certificate on the target device";
                    }
                }
            });
            return message;
        }

        private int RegisterDeviceToCloudServer()
        {
            int statusCode = 0;
            string responseString = string.Empty;
            payloadList = JsonConvert.DeserializeObject<Dictionary<string, object>>(deviceTask.payload.ToString());
            Login login = new DlmLogin
            {
                email = payloadList["email"].ToString(),
                password = payloadList["password"].ToString(),
            };
            int count = 0;
            object environmentObject = null;
            do
            {
                if(GlobalSettings._isWindows)
                {
                    environmentObject = RegistryHelpers.GetRegistryValue("SOFTWARE\\SELMERIA\\AIG QuickON", "DLM");
                    if (environmentObject != null)
                    {
                        environment = environmentObject.ToString();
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
                    EligibleDeviceRoot eligibleDeviceRoot = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                    environmentObject = eligibleDeviceRoot.data.DLM;
                }
                count++;
            }while(environmentObject == null && count < 3);

#if DEBUG
            System.Diagnostics.Debug.WriteLine("dlmSettings " + environment);
#endif
            GlobalSettings._logger.LogEvent("dlmSettings environment = " + environment);

            dlmApiWorker = new DeviceApi(environment, login);

            try
            {
                List<DataItem> projectList = GetProjectList(ref statusCode, ref responseString, dlmApiWorker);
                if (statusCode == 200)
                {
                    GetProject(projectList);
                    GetCertandKey(ref statusCode, ref responseString);
                }
                else
                {
                    ErrorRoot error = JsonConvert.DeserializeObject<ErrorRoot>(responseString);
                    message.key = "DLM_SERVER_ERROR";
                    if (error == null)
                        message.value = "[Cloud Enrollment] Selmeria DLM Service: The device is already registered in another project";
                    else
                        message.value = "[Cloud Enrollment] Selmeria DLM Service: " + error.error.message;
                    GlobalSettings._logger.LogEvent("GetProjectList statusCode = " + statusCode.ToString());
                }
            }
            catch (System.Exception)
            {
                statusCode = 400;
                message.key = "DLM_PROJECTID_NULL";
                message.value = "[Cloud Enrollment] Selmeria DLM Service: Get DLM project Exception.";
#if DEBUG
                System.Diagnostics.Debug.WriteLine("Get DLM project Exception : {0}", responseString);
#endif
                GlobalSettings._logger.LogEvent("Get DLM project Exception : {0}", responseString);
            }
            return statusCode;
        }

        public int ApplyCloudSettingsToDevice()
        {
            int statusCode = ImportCertificatesAndUpdateDLMconfiguration();
            if (statusCode == 200)
            {
                statusCode = 0;
                int count = 0;

                do
                {
                    UpdateDLMconfiguration(ref statusCode);
                    if (statusCode != 200 && statusCode != 201)
                    {
                        System.Threading.Thread.Sleep(3000);
                        count++;
                    }
                    else break;
                } while (count < 3);
            }
            return statusCode;
        }

        private int ImportCertificatesAndUpdateDLMconfiguration()
        {
            System.Diagnostics.Debug.WriteLine("ImportCertificatesAndUpdateDLMconfiguration");
            int statusCode = 0;
            string responseString = string.Empty;
            DeviceTask task = new DeviceTask();
            task.path = "/api/v1/dlm";
            task.method = "POST";

            dLMConfiguration = SetDLMConfiguration();
            task.payload = JsonConvert.SerializeObject(dLMConfiguration, Formatting.Indented);

            deviceApi.Execute(task, ref statusCode, ref responseString, true);
            System.Diagnostics.Debug.WriteLine("ImportCertificatesAndUpdateDLMconfiguration statusCode = " + statusCode.ToString());
            if (statusCode != 200)
            {
                GlobalSettings._logger.LogEvent(deviceApi.ip + " ImportCertificatesAndUpdateDLMconfiguration statusCode = " + statusCode.ToString());
                GlobalSettings._logger.LogEvent(deviceApi.ip + "ImportCertificatesAndUpdateDLMconfiguration responseString = " + responseString);
            }
            return statusCode;
        }

        private void UpdateDLMconfiguration(ref int statusCode)
        {
            string responseString = string.Empty;
            int count = 0;
            object environmentObject = null;
            do
            {
                if (GlobalSettings._isWindows)
                {
                    environmentObject = RegistryHelpers.GetRegistryValue("SOFTWARE\\SELMERIA\\AIG QuickON", "DLM");
                    if (environmentObject != null)
                    {
                        environment = environmentObject.ToString();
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
                    EligibleDeviceRoot eligibleDeviceRoot = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);
                    environmentObject = eligibleDeviceRoot.data.DLM;
                }
                count++;
            } while (environmentObject == null && count < 3);

            if (environment != string.Empty && environment != null)
            {
                if (environment.Equals("dev"))
                    environment = "develop";
                DlmData dlmConfiguration = new DlmData();
                Connection connection = new Connection
                {
                    picTarget = environment,
                    enable = bool.Parse(payloadList["enableAutoConnect"].ToString()),
                    retryDelaySec = int.Parse(payloadList["reconnectInterval"].ToString())
                };
  
                dlmConfiguration.connection = connection;

                DeviceTask task = new DeviceTask();
                task.path = "/api/v1/dlm";
                task.method = "PATCH";
                task.payload = Newtonsoft.Json.JsonConvert.SerializeObject(dlmConfiguration, Newtonsoft.Json.Formatting.Indented);
                deviceApi.Execute(task, ref statusCode, ref responseString, true);
                System.Diagnostics.Debug.WriteLine(deviceApi.ip + "UpdateDLMconfiguration statusCode = " + statusCode.ToString());
                GlobalSettings._logger.LogEvent(deviceApi.ip + "UpdateDLMconfiguration = " + statusCode.ToString());
            }
        }

        private DLMConfiguration SetDLMConfiguration()
        {
            DLMConfiguration dLMConfiguration = new DLMConfiguration
            {
                enable = bool.Parse(payloadList["enableAutoConnect"].ToString()),
                retryDelaySec = int.Parse(payloadList["reconnectInterval"].ToString()),
                cert = cert,
                certFilename = "device.crt",
                key = key,
                keyFilename = "device.key"
            };
            return dLMConfiguration;
        }

        private void GetCertandKey(ref int statusCode, ref string responseString) //function will block in lock to ensure that this thread is the only one that can access the section of code being locked
        {
            lock (Lock)
            {
                try
                {
                    if (project.projectId != null)
                    {
                        int count = 0;
                        do
                        {
                            DeviceTask task = new DeviceTask();
                            task.method = "POST";
                            task.path = string.Format("/api/v1/projects/{0}/enroll?mode=text", project.projectId);
                            EnrollmentData enrollmentData = new EnrollmentData
                            {
                                mac = deviceApi.deviceInfo.macAddress,
                                modelName = deviceApi.deviceInfo.modelName,
                                serialNumber = deviceApi.deviceInfo.serialNumber
                            };
                            task.payload = JsonConvert.SerializeObject(enrollmentData, Formatting.Indented);
                            dlmApiWorker.Execute(task, ref statusCode, ref responseString, true);
#if DEBUG
                            System.Diagnostics.Debug.WriteLine("GetCertandKey statusCode = " + statusCode.ToString());
#endif
                            GlobalSettings._logger.LogEvent(project.projectId + "GetCertandKey statusCode = " + statusCode.ToString());
                            count++;
                            System.Threading.Thread.Sleep(3000);
                            if (count > 3)
                            {
                                break;
                            }
                        } while (statusCode != 200 && statusCode != 201);

                        if (statusCode == 200 || statusCode == 201)
                        {
                            EnrollResult enrollResult = JsonConvert.DeserializeObject<EnrollResult>(responseString);
                            cert = enrollResult.data.enrollCert;
                            key = enrollResult.data.enrollPK;
                            deviceId = enrollResult.data.deviceId;
                        }
                        else
                        {
                            ErrorRoot error = JsonConvert.DeserializeObject<ErrorRoot>(responseString);
                            message.key = "DLM_SERVER_ERROR";
                            message.value = "[Cloud Enrollment] Selmeria DLM Service: " + error.error.message;
                            if (error.error.message.Equals("MAC address is conflict") || error.error.message.Equals("ProjectId is not match"))
                            {
                                message.value = "[Cloud Enrollment] Selmeria DLM Service: The device is already registered with another project.";
                            }
                            GlobalSettings._logger.LogEvent("GetCertandKey statusCode = " + statusCode.ToString() + " " + message.value);
                        }
                    }
                    else
                    {
                        statusCode = 400;
                        message.key = "DLM_PROJECTID_NULL";
                        message.value = "DLM project ID is null.";
                        GlobalSettings._logger.LogEvent("DLM project ID is null.");
                    }
                }
                catch (System.Exception exception)
                {
                    statusCode = 400;
                    message.key = "DLM_PROJECTID_NULL";
                    message.value = "DLM Get Cert and Key Exception.";
#if DEBUG
                    System.Diagnostics.Debug.WriteLine("DLM Get Cert and Key Exception : {0}", exception);
#endif
                }
            }
        }

        public static List<DataItem> GetProjectList(ref int statusCode, ref string responseString, DeviceApi dlmApiWorker)
        {
            List<DataItem> projectNameAndID = new List<DataItem>();
            DeviceTask task = new DeviceTask();
            task.method = "GET";
            task.path = "/api/v1/projects?type=TPE";
            int count = 0;

            do
            {
                dlmApiWorker.Execute(task, ref statusCode, ref responseString, true);
                if (statusCode == 200 || statusCode == 201)
                {
                    ProjectRoot projectRoot = JsonConvert.DeserializeObject<ProjectRoot>(responseString);
                    List<DataItem> data = projectRoot.data;

                    for (int i = 0; i < data.Count; i++)
                    {
                        var projectData = new DataItem
                        {
                            projectId = data[i].projectId,
                            name = data[i].name
                        };
                        projectNameAndID.Add(projectData);
                    }
                    break;
                }
                else
                {
                    count++;
                    System.Threading.Thread.Sleep(3000);
                    if (count > 3)
                    {
                        break;
                    }
                }
            } while (statusCode != 200 && statusCode != 201);
            return projectNameAndID;
        }

        private void GetProject(List<DataItem> projectList)
        {
            DataItem matchProject = new DataItem();
            for (int i = 0; i < projectList.Count; i++)
            {
                if (payloadList["projectName"].Equals(projectList[i].name))
                {
                    matchProject = projectList[i];
                }
            }
            project = matchProject;
        }
    }
}
