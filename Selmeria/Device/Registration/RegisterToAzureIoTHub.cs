/*
 * Registers this device with an Azure IoT Hub, then pushes the resulting device connection string
 * to the device's local API. RegisterDevice drives the flow: RegisterDeviceToCloudServer reads the
 * hub connection string from the task payload, and GetConnectString gets or creates the device
 * identity in the hub and builds its connection string. If the hub step returns 200 or 201,
 * ApplyCloudSettingsToDevice sends a provisioning configuration to the device. Failures are
 * reported only through the shared message field. InitInfo must run first because every step reads
 * deviceTask and deviceApi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Selmeria.Utility;
using Microsoft.Azure.Devices;
using Newtonsoft.Json;
using Message = Selmeria.Utility.Message;

namespace Selmeria.Device.Registration
{
    class RegisterToAzureIoTHub : IRegistrationBehavior
    {
        public string hostname { get; set; }
        public string keyName { get; set; }
        public string key { get; set; }
        /// <summary>
        /// The hub-level connection string copied from the task payload; besides being split into
        /// hostname, keyName and key, it is reused by deleteDevice.
        /// </summary>
        public string connectString { get; set; }
        public DeviceTask deviceTask { get; set; }
        public DeviceApi deviceApi { get; set; }
        /// <summary>
        /// Starts as the worker passed to InitInfo, but GetConnectString replaces it with a
        /// DeviceApi built from the parsed hub credentials.
        /// </summary>
        public DeviceApi iotHubApi { get; set; }
        /// <summary>
        /// Shared result of a registration run; only failure paths write to it, and this class
        /// never clears it between runs.
        /// </summary>
        public Message message = new Message();
        /// <summary>
        /// Task payload parsed as JSON; it must contain "connectionString", and for azureIotHub
        /// also "authenticationType".
        /// </summary>
        public Dictionary<string, object> payloadList { get; set; }
        /// <summary>
        /// The per-device connection string built from the hub's primary key; it stays null unless
        /// the hub lookup ends with 200.
        /// </summary>
        public string connectionString { get; set; }
        public RegisterToAzureIoTHub()
        {

        }

        /// <summary>
        /// Shape of the hub's device JSON response; of its fields, only
        /// authentication.symmetricKey.primaryKey is read.
        /// </summary>
        public class IotHubDevice
        {
            public string deviceId { get; set; }
            public string generationId { get; set; }
            public string etag { get; set; }
            public string connectionState { get; set; }
            public string status { get; set; }
            public string statusReason { get; set; }
            public string connectionStateUpdatedTime { get; set; }
            public string statusUpdatedTime { get; set; }
            public string lastActivityTime { get; set; }
            public int cloudToDeviceMessageCount { get; set; }
            public Authentication authentication { get; set; }
            public Capabilities capabilities { get; set; }
        }

        public class Authentication
        {
            public SymmetricKey symmetricKey { get; set; }
            public X509Thumbprint x509Thumbprint { get; set; }
            public string type { get; set; }
        }

        public class SymmetricKey
        {
            public string primaryKey { get; set; }
            public string secondaryKey { get; set; }
        }

        public class X509Thumbprint
        {
            public string primaryThumbprint { get; set; }
            public string secondaryThumbprint { get; set; }
        }

        public class Capabilities
        {
            public bool iotEdge { get; set; }
        }

        /// <summary>
        /// Request body for creating a device identity, with iotEdge set to true for edge devices
        /// and false for plain hub devices.
        /// </summary>
        public class IotEdgeDevice
        {
            public string deviceId { get; set; }

            public Capabilities capabilities { get; set; }
        }

        /// <summary>
        /// Body for the device's azure-device endpoint, built by SetProvisionConfiguraion.
        /// </summary>
        public class ProvisioningConfiguration
        {
            public Provisioning provisioning { get; set; }
        }
        public class Provisioning
        {
            public bool enable { get; set; }
            public string authenticationType { get; set; }
            public bool supportTwin { get; set; }
            public string connectionString { get; set; }
            public long keepAlive { get; set; }
            public Protocol protocol { get; set; }
        }

        /// <summary>
        /// Body for the device's azure-iotedge endpoint, built by SetProvisionEdgeConfiguraion.
        /// </summary>
        public class ProvisioningEdgeConfiguration
        {
            public ProvisioningEdge provisioning { get; set; }
            public DownstreamCerts downstreamCerts { get; set; }
        }

        public class ProvisioningEdge
        {
            public bool enable { get; set; }
            public string source { get; set; }

            public string connectionString { get; set; }

        }

        public class DownstreamCerts
        {
            public string mode { get; set; }
        }

        public class Protocol
        {
            public string protocol { get; set; }
        }

        /// <summary>
        /// Runs both steps on a thread-pool thread and returns the shared message; the final status
        /// code is not returned, so callers find out about failure through message.key.
        /// </summary>
        public async Task<Message> RegisterDevice()
        {
            int statusCode = 0;

            await Task.Run(() =>
            {
                statusCode = RegisterDeviceToCloudServer();
                // The device is configured only after the hub identity step succeeds, because that
                // step fills connectionString.
                if (statusCode == 200 || statusCode == 201)
                {
                    statusCode = ApplyCloudSettingsToDevice();
                }
            });
            return message;
        }

        /// <summary>
        /// Must be called before RegisterDevice; deviceTask supplies the payload and description,
        /// and deviceApi is the local device endpoint.
        /// </summary>
        public void InitInfo(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker)
        {
            this.deviceTask = deviceTask;
            this.deviceApi = deviceApi;
            iotHubApi = worker;
        }

        public int RegisterDeviceToCloudServer()
        {
            int statusCode = 0;
            string newDeviceId = string.Empty;
            string method = string.Empty;
            string payload = string.Empty;

            // A payload without a "connectionString" key throws KeyNotFoundException here, and
            // this method does not catch it.
            payloadList = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                deviceTask.payload.ToString());
            var connString = payloadList["connectionString"].ToString();
            connectString = connString;
            string hostnameStr = string.Empty;
            string keyNameStr = string.Empty;
            string keyStr = string.Empty;
            // Fills the three ref strings that GetConnectString later uses to build its
            // authenticated hub client.
            DeviceRegistrationUCO.SplitConnectString(connString, ref hostnameStr,
                ref keyNameStr, ref keyStr);
            hostname = hostnameStr;
            keyName = keyNameStr;
            key = keyStr;
            // For edge, the device id is the bare serial number, sent as a PUT that creates an
            // edge identity. For hub, a GET looks up an existing identity first. Any other
            // description leaves the id and method empty.
            switch (deviceTask.description)
            {
                case "azureIotEdge":
                    newDeviceId = deviceApi.deviceInfo.serialNumber;
                    method = "PUT";

                    IotEdgeDevice iotedgeDevice = new IotEdgeDevice()
                    {
                        deviceId = newDeviceId,
                        capabilities = new Capabilities()
                        {
                            iotEdge = true
                        }
                    };
                    payload = JsonConvert.SerializeObject(iotedgeDevice, Formatting.Indented);
                    break;
                case "azureIotHub":
                    // Example: serial "ABC123" gives the device id "ABC123_Dev".
                    newDeviceId = "{SN}_Dev".Replace("{SN}", deviceApi.deviceInfo.serialNumber);
                    method = "GET";
                    break;
            }

            GetConnectString(ref statusCode, newDeviceId, method, payload);

            return statusCode;
        }

        /// <summary>
        /// Returns its result only through statusCode and the connectionString and message fields.
        /// Each status-driven step below can change statusCode for the checks that follow it.
        /// </summary>
        private void GetConnectString(ref int statusCode, string newDeviceId, string method, string payload)
        {
            try
            {
                string strResponse = string.Empty;
                DeviceTask deviceTask = new DeviceTask();
                // Targets the hub's device registry entry for newDeviceId.
                deviceTask.path = string.Format("/devices/{0}?api-version=2018-06-30", newDeviceId);
                deviceTask.method = method;
                deviceTask.payload = payload;

                iotHubApi = new DeviceApi(hostname, keyName, key);
                iotHubApi.Execute(deviceTask, ref statusCode, ref strResponse, true);

                Debug.WriteLine("iotHubApi statusCode = " + statusCode);
                // A 404 from the GET means the hub device does not exist yet, so it is created
                // with a PUT and iotEdge false. The event is logged even when this retry succeeds.
                if (statusCode == (int)System.Net.HttpStatusCode.NotFound)
                {
                    deviceTask.method = "PUT";
                    var iotedgeDevice = new IotEdgeDevice()
                    {
                        deviceId = newDeviceId,
                        capabilities = new Capabilities()
                        {
                            iotEdge = false
                        }
                    };
                    deviceTask.payload = JsonConvert.SerializeObject(iotedgeDevice, Formatting.Indented);
                    iotHubApi.Execute(deviceTask, ref statusCode, ref strResponse, true);
                    Debug.WriteLine("iotHubApi retry statusCode = " + statusCode);
                    GlobalSettings._logger.LogEvent("Retrieve the device connection string failed : "
                        + statusCode);
                }

                // A 409 means the identity already exists, typically after the edge PUT, so the
                // existing entry is fetched instead.
                if (statusCode == (int)System.Net.HttpStatusCode.Conflict)
                {
                    deviceTask.method = "GET";
                    deviceTask.payload = string.Empty;
                    iotHubApi.Execute(deviceTask, ref statusCode, ref strResponse, true);
                }

                // The connection string is assembled only from a 200 response. Example: host h, id
                // ABC123_Dev, key k gives "HostName=h;DeviceId=ABC123_Dev;SharedAccessKey=k".
                if (statusCode == (int)System.Net.HttpStatusCode.OK)
                {
                    IotHubDevice iotHubDevice = JsonConvert.DeserializeObject<IotHubDevice>(strResponse);
                    string primaryKey = iotHubDevice.authentication.symmetricKey.primaryKey;
                    connectionString = string.Format("HostName={0};DeviceId={1};SharedAccessKey={2}",
                        hostname, newDeviceId, primaryKey);
                }

                // Any final status other than 200 or 201 is reported as an invalid connection
                // string.
                if (statusCode != (int)System.Net.HttpStatusCode.OK &&
                    statusCode != (int)System.Net.HttpStatusCode.Created)
                {
                    message.key = "AZURE_CONNECTION_STRING_PARSING_ERROR";
                    message.value = "[Cloud Enrollment] The connection string is invalid. Please check it again.";
                }
                // Checked last, so a quota failure overwrites the generic error set just above.
                if(statusCode == (int)System.Net.HttpStatusCode.TooManyRequests || strResponse.Contains("allocated quota"))
                {
                    message.key = "IOT_HUB_EXCEEDED_ALLOCATED_QUOTA";
                    message.value = "[Cloud Enrollment] Azure Iot Hub: Total number of messages on the IoT Hub exceeded the allocated quota. Increase units for this hub to increase the quota";
                }
            }
            catch (Exception)
            {
                // Reached on any exception, for example a response without authentication data,
                // which makes the primaryKey lookup throw.
                message.key = "AZURE_GET_DEVICE_CONNECTION_STRING_ERROR";
                message.value = "[Cloud Enrollment] Failed to retrieve the connection string.";
                Debug.WriteLine("Retrieve the device connection string failed : {0}", statusCode);
                GlobalSettings._logger.LogEvent("Failed to retrieve the connection string. : {0}", statusCode);
            }
        }

        /// <summary>
        /// Sends the provisioning body to the device and maps a final failure to a message. For
        /// edge devices, a failure also removes the hub identity, and the delete's status code is
        /// returned instead.
        /// </summary>
        public int ApplyCloudSettingsToDevice()
        {
            int statusCode = 0;
            string strResponse = string.Empty;
            string payload = string.Empty;
            DeviceTask applyTask = new DeviceTask();
            switch (deviceTask.description)
            {
                case "azureIotEdge":
                    var result = SetProvisionEdgeConfiguraion();
                    payload = JsonConvert.SerializeObject(result, Formatting.Indented);
                    applyTask.path = "/api/v1/azure-iotedge";
                    applyTask.method = "PATCH";
                    break;
                case "azureIotHub":
                    applyTask.path = "/api/v1/azure-device";
                    var result2 = SetProvisionConfiguraion();
                    payload = JsonConvert.SerializeObject(result2, Formatting.Indented);
                    applyTask.method = "PUT";
                    break;
            }

            int count = 0;
            applyTask.payload = payload;
            // Retries while the device answers 500 or nothing (status 0), waiting 5 seconds
            // between attempts for provisioning to settle.
            do
            {
                deviceApi.Execute(applyTask, ref statusCode, ref strResponse, true);
                System.Diagnostics.Debug.WriteLine("provision iot device statusCode = " + statusCode);
                count++;
                // The 31st attempt breaks before sleeping, so the loop makes at most 31 calls and
                // waits at most 150 seconds.
                if (count > 30)
                {
                    break;
                }
                Thread.Sleep(5000);//wait for azure provisioning;
            } while (statusCode == 500 || statusCode == 0);

            if(statusCode != (int)System.Net.HttpStatusCode.OK 
                && (statusCode != (int)System.Net.HttpStatusCode.Created))
            {
                // Only "azureIotHub" takes this branch; every other description is handled as
                // edge.
                if (deviceTask.description.Equals("azureIotHub"))
                {
                    message.key = "AZURE_IOT_HUB_DEVICE_ERROR";
                    message.value = "[Cloud Enrollment] Failed to set the IoT Hub device symmetric key";
                }
                else
                {
                    message.key = "AZURE_IOT_EDGE_DEVICE_SYMMETRICKEY_ERROR";
                    message.value = "[Cloud Enrollment] Failed to set the IoT Edge device symmetric key";
                    // Removes the edge identity created earlier, using its serial-number id and
                    // the hub connection string; the returned code is 200 or 403, and neither is
                    // 201.
                    statusCode = deleteDevice(connectString, deviceApi.deviceInfo.serialNumber);
                }
            }
           
            return statusCode;
        }

        /// <summary>
        /// Edge configuration for a manual connection-string source, with downstream certificate
        /// mode fixed to "selmeria".
        /// </summary>
        private ProvisioningEdgeConfiguration SetProvisionEdgeConfiguraion()
        {
            ProvisioningEdge provisioning = new ProvisioningEdge();
            provisioning.enable = true;
            provisioning.source = "manual";
            provisioning.connectionString = connectionString;
            DownstreamCerts downstreamCerts = new DownstreamCerts();
            downstreamCerts.mode = "selmeria";
            ProvisioningEdgeConfiguration configuration = new ProvisioningEdgeConfiguration();
            configuration.provisioning = provisioning;
            configuration.downstreamCerts = downstreamCerts;
            return configuration;
        }

        /// <summary>
        /// The authenticationType comes straight from the task payload and throws if that key is
        /// missing. Twin support, a 60 keep-alive and MQTT are fixed values.
        /// </summary>
        private ProvisioningConfiguration SetProvisionConfiguraion()
        {
            Provisioning provisioning = new Provisioning();
            provisioning.enable = true;
            provisioning.authenticationType = payloadList["authenticationType"].ToString();
            provisioning.supportTwin = true;
            provisioning.connectionString = connectionString;
            provisioning.keepAlive = 60;
            Protocol protocol = new Protocol();
            protocol.protocol = "mqtt";
            provisioning.protocol = protocol;
            ProvisioningConfiguration configuration = new ProvisioningConfiguration();
            configuration.provisioning = provisioning;
            return configuration;
        }

        /// <summary>
        /// Deletes through the Azure SDK RegistryManager, blocking on each async call. Any
        /// exception, whether from a bad connection string or a missing device, is reported as 403.
        /// </summary>
        private int deleteDevice(string connectionString, string id)
        {
            int statusCode = 0;
            try
            {
                using (var registryManager = RegistryManager.CreateFromConnectionString(connectionString))
                {
                    string deviceId = id;
                    registryManager.RemoveDeviceAsync(deviceId).Wait();
                    registryManager.CloseAsync().Wait();
                }
                statusCode = (int)System.Net.HttpStatusCode.OK;
            }
            catch (Exception)
            {
                statusCode = (int)System.Net.HttpStatusCode.Forbidden;
            }
            Debug.WriteLine("iotEdge DELETE statusCode = " + statusCode);
            return statusCode;
        }

        /// <summary>
        /// Returns the hub client created by GetConnectString after a registration run, otherwise
        /// the worker given to InitInfo.
        /// </summary>
        public DeviceApi GetApiWorker()
        {
            return iotHubApi;
        }
    }
}
