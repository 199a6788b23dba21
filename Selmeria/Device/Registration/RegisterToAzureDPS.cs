/*
 * Enrolls the device in an Azure IoT Hub Device Provisioning Service (DPS) as an IoT Edge device.
 * RegisterDevice runs three steps in order: it reads the connection data from the task payload and
 * fetches the device's IoT Edge info through the local device API, it creates an individual
 * enrollment in DPS through a second API worker, and it patches the device's IoT Edge provisioning
 * settings to point at DPS. The steps share state through properties. RegisterDeviceToCloudServer
 * fills payloadList, scope and dpsApiWorker, and the later methods read them, so InitInfo must
 * supply deviceTask and deviceApi first. Each step returns an HTTP-style status code, and the
 * first failure becomes a keyed error in message. The nested classes are the JSON shapes of these
 * requests and responses.
 */
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selmeria.Device.Registration
{
    internal class RegisterToAzureDPS : IRegistrationBehavior
    {
        /// <summary>
        /// Incoming task. Its payload must be a JSON object holding the keys the steps index:
        /// connectionString, assignPolicy, assignIotHub, reProvisioningPolicy, authenticationType,
        /// initialTwin, idScope and globalEndpoint.
        /// </summary>
        public Selmeria.Utility.DeviceTask deviceTask { get; set; }

        /// <summary>
        /// Client for the device's own REST endpoint /api/v1/azure-iotedge. It also supplies
        /// deviceInfo.serialNumber, which becomes the enrollment's registration and device id.
        /// </summary>
        public Selmeria.Utility.DeviceApi deviceApi { get; set; }

        /// <summary>
        /// Replaced in RegisterDeviceToCloudServer by a new DeviceApi built from the connection
        /// string. Its ek, regid and symmetricKey carry values from one step to the next.
        /// </summary>
        public Selmeria.Utility.DeviceApi dpsApiWorker { get; set; }

        /// <summary>
        /// Null until RegisterDeviceToCloudServer parses the payload. Later methods index it
        /// directly, so a missing key throws instead of returning a status code.
        /// </summary>
        public Dictionary<string, object> payloadList { get; set; }

        /// <summary>
        /// Scope part split from the connection string. It is used as the host name in the absolute
        /// DPS enrollment URLs.
        /// </summary>
        public string scope { get; set; }

        public string iotHubHostName { get; set; }

        /// <summary>
        /// Written only when a step fails, so after a full success RegisterDevice returns it
        /// unchanged.
        /// </summary>
        public Selmeria.Utility.Message message = new Selmeria.Utility.Message();

        /// <summary>
        /// Static, so it is shared by every instance. Only one thread at a time, across all
        /// instances, runs the first step.
        /// </summary>
        private static readonly Object _enrollment = new Object();

        /// <summary>
        /// Runs the steps on a thread-pool thread. Each step runs only if the one before returned
        /// 200 or 201, and the first failing step decides the error key.
        /// </summary>
        public async Task<Message> RegisterDevice()
        {
            int statusCode = 0;
            await Task.Run(() =>
            {
                // The lock covers only the fetch step. The enrollment and settings steps run
                // outside it.
                lock (_enrollment)
                {
                    statusCode = this.RegisterDeviceToCloudServer();
                }

                // 2. adding Edge Individual Enrollment
                if (statusCode == 200 || statusCode == 201)
                {
                    statusCode = this.AddEdgeIndividualEnrollment();
                    // 3. assign iot edge device configuration ,apply cloud settings to device
                    if (statusCode == 200 || statusCode == 201)
                    {
                        statusCode = ApplyCloudSettingsToDevice();
                        if (statusCode != 200 && statusCode != 201)
                        {
                            this.message.key = "AZURE_IOT_EDGE_DPS_CONFIGURATION_ERROR";
                            this.message.value = "[Cloud Enrollment] Azure Iot DPS - Failed to update the IoT Edge DPS configuration";
                        }
                    }
                    else
                    {
                        this.message.key = "AZURE_IOT_EDGE_DPS_INDIVIDUAL_ENROLLMENT_ERROR";
                        this.message.value = "[Cloud Enrollment] Azure Iot DPS - Failed to create an individual device enrollment in the DPS";
                    }
                }
                else
                {
                    this.message.key = "AZURE_GET_DPS_INFO_ERROR";
                    this.message.value = "[Cloud Enrollment] Failed to retrieve the DPS information";
                }
            });
            return this.message;
        }


        /// <summary>
        /// Splits the connection string into scope, key and registration id and builds a fresh DPS
        /// worker from them. It then GETs the device's IoT Edge info. On 200 or 201 it stores the
        /// endorsement key and replaces the parsed registration id with the lower-cased serial
        /// number, so serial "AB12" gives regid "ab12".
        /// </summary>
        public int RegisterDeviceToCloudServer()
        {

            int statusCode = 0;
            string result = string.Empty;

            // Throws if the payload is not a JSON object or lacks connectionString.
            payloadList = JsonConvert.DeserializeObject<Dictionary<string, object>>(deviceTask.payload.ToString());
            string connectString = payloadList["connectionString"].ToString();
            string dpsScope = string.Empty;
            string key = string.Empty;
            string regid = string.Empty;
            DeviceRegistrationUCO.SplitConnectString(connectString, ref dpsScope, ref key, ref regid);
            scope = dpsScope;
            dpsApiWorker = new DeviceApi(scope, key, regid);
            DeviceTask _deviceTask = new DeviceTask();
            _deviceTask.path = @"/api/v1/azure-iotedge";
            _deviceTask.payload = string.Empty;
            _deviceTask.method = "GET";
            this.deviceApi.Execute(_deviceTask, ref statusCode, ref result, isToken: true);
            // On any other code, the worker keeps the ek and regid it was constructed with.
            if (statusCode == 200 || statusCode ==201)
            {
                IotEdgeData _IotEdgeData = JsonConvert.DeserializeObject<IotEdgeData>(result);
                this.dpsApiWorker.ek = _IotEdgeData.data.provisioning.endorsementKey;
                this.dpsApiWorker.regid = this.deviceApi.deviceInfo.serialNumber.ToLower();
            }
            Debug.WriteLine("dps RegisterDeviceToCloudServer = " + statusCode.ToString());
            return statusCode;
        }

        /// <summary>
        /// Sends DELETE for the current regid. A response containing "Enrollment not found" is
        /// turned into 200, so removing an absent enrollment counts as success. Waits one second
        /// before returning.
        /// </summary>
        public int DeleteEdgeIndividualEnrollment()
        {
            int statusCode = 0;
            string result = string.Empty;
            DeviceTask _deviceTask = new DeviceTask();
            _deviceTask.path = $"https://{scope}/enrollments/{this.dpsApiWorker.regid}?api-version=2019-03-31";
            _deviceTask.method = $"DELETE";
            this.dpsApiWorker.Execute(_deviceTask, ref statusCode, ref result, isToken: true);
            if (result.Contains("Enrollment not found"))
                statusCode = 200;

            Thread.Sleep(1000);
            return statusCode;
        }

        /// <summary>
        /// Normalises 201 to 200, so callers need to test only 200. Any other code passes through
        /// unchanged.
        /// </summary>
        public int GetEdgeIndividualEnrollment()
        {
            int statusCode = 0;
            string result = string.Empty;

            DeviceTask _deviceTask = new DeviceTask();
            _deviceTask.path = $"https://{scope}/enrollments/{this.dpsApiWorker.regid}?api-version=2019-03-31";
            _deviceTask.method = $"GET";
            this.dpsApiWorker.Execute(_deviceTask, ref statusCode, ref result, isToken: true);

            if (statusCode == 201)
            {
                statusCode = 200;
            }

            return statusCode;
        }

        /// <summary>
        /// POSTs to attestationmechanism without checking the status code. A response whose text
        /// contains "symmetricKey" is parsed as a symmetric-key attestation, and any other text is
        /// parsed as TPM.
        /// </summary>
        public Attestation GetAttestation()
        {
            int statusCode = 0;
            string result = string.Empty;
            DeviceTask _deviceTask = new DeviceTask();
            _deviceTask.path = $"https://{scope}/enrollments/{this.dpsApiWorker.regid}/attestationmechanism?api-version=2019-03-31";
            _deviceTask.method = $"POST";
            this.dpsApiWorker.Execute(_deviceTask, ref statusCode, ref result, isToken: true);

            if (result.Contains("symmetricKey"))
            {
                Attestation _attestation = JsonConvert.DeserializeObject<AttestationSymmetricKey>(result);
                return _attestation;
            }
            else
            {
                Attestation _attestation = JsonConvert.DeserializeObject<AttestationTpm>(result);
                return _attestation;
            }
        }


        /// <summary>
        /// Builds an EnrollmentData from the payload and PUTs it through the DPS worker. A response
        /// saying the enrollment already exists is treated as success.
        /// </summary>
        public int AddEdgeIndividualEnrollment()
        {
            int statusCode = 0;
            string result = string.Empty;
            DeviceTask _deviceTask = new DeviceTask();
            _deviceTask.path = $"/enrollments/{this.dpsApiWorker.regid}?api-version=2019-03-31";
            _deviceTask.method = $"PUT";

            EnrollmentData _enrollmentData = new EnrollmentData();
            _enrollmentData.registrationId = this.dpsApiWorker.regid;

            // assignPolicy must be numeric, or int.Parse throws. It is matched against the enum by
            // value: 0 Hashed, 1 Geolatency, 2 Static, 3 Custom, so "2" gives Static. A number
            // with no match leaves the default, Hashed.
            int policy = int.Parse(payloadList["assignPolicy"].ToString());
            foreach (AllocationPolicy item in Enum.GetValues(typeof(AllocationPolicy)))
            {
                if (policy == (int)item)
                {
                    Debug.WriteLine(policy.ToString() + "轉換變成:" + item.ToString());
                    _enrollmentData.allocationPolicy = item;
                    break;
                }
            }
            // assignIotHub holds a JSON array of hub names, and Distinct drops repeats:
            // ["a","a","b"] becomes ["a","b"].
            var _listIothub = JsonConvert.DeserializeObject<List<string>>(payloadList["assignIotHub"].ToString());
            _enrollmentData.iotHubs = _listIothub.Distinct().ToList();

            // selectBox: reProvisioningPolicy
            var _policyStr = payloadList["reProvisioningPolicy"].ToString();

            // Preset to migrate and update. The switch below maps the three known strings, and any
            // other string keeps both flags true.
            _enrollmentData.reprovisionPolicy = new ReprovisionPolicy()
            {
                migrateDeviceData = true,
                updateHubAssignment = true
            };
            switch (_policyStr)
            {
                case "Re-provisionMigrate":
                    _enrollmentData.reprovisionPolicy.migrateDeviceData = true;
                    _enrollmentData.reprovisionPolicy.updateHubAssignment = true;
                    break;
                case "Re-provisionResetToInitial":
                    _enrollmentData.reprovisionPolicy.migrateDeviceData = false;
                    _enrollmentData.reprovisionPolicy.updateHubAssignment = true;
                    break;
                case "NeverRe-provision":
                    _enrollmentData.reprovisionPolicy.migrateDeviceData = false;
                    _enrollmentData.reprovisionPolicy.updateHubAssignment = false;
                    break;
                default:
                    _enrollmentData.reprovisionPolicy.migrateDeviceData = true;
                    _enrollmentData.reprovisionPolicy.updateHubAssignment = true;
                    break;
            }

            // selectBox: SymmetricKey or TPM
            if (payloadList["authenticationType"].Equals("symmetricKey"))
            {
                // Two separate Aes instances supply two independent random keys, encoded as
                // base64. The generated key of the second instance is sent as primaryKey and kept
                // in the worker, so the device later authenticates with the primary key.
                System.Security.Cryptography.Aes _aes = System.Security.Cryptography.Aes.Create();
                _aes.GenerateKey();
                _aes.GenerateIV();
                string _key = Convert.ToBase64String(_aes.Key);
                System.Security.Cryptography.Aes _secondaryKeyAes = System.Security.Cryptography.Aes.Create();
                _secondaryKeyAes.GenerateKey();
                _secondaryKeyAes.GenerateIV();
                string _secondaryKey = Convert.ToBase64String(_secondaryKeyAes.Key);
                this.dpsApiWorker.symmetricKey = _secondaryKey;
                Attestation _attestation = new AttestationSymmetricKey()
                {
                    type = "symmetricKey",
                    symmetricKey = new SymmetricKeyAttestation()
                    {
                        primaryKey = _secondaryKey,
                        secondaryKey = _key
                    }
                };
                _enrollmentData.attestation = _attestation;
                // Controls to be GET Check before PUT
                statusCode = GetEdgeIndividualEnrollment();
                if (statusCode == 200)
                {
                    result = string.Empty;
                    DeviceTask _deviceTask1 = new DeviceTask();
                    _deviceTask1.path = $"https://{scope}/enrollments/{this.dpsApiWorker.regid}/attestationmechanism?api-version=2019-03-31";
                    _deviceTask1.method = $"POST";
                    int _statusCode = 0;
                    this.dpsApiWorker.Execute(_deviceTask1, ref _statusCode, ref result, isToken: true);

                    if (result.Contains("symmetricKey"))
                    {
                        var _tempAttestation = JsonConvert.DeserializeObject<AttestationSymmetricKey>(result);
                        _enrollmentData.attestation = _tempAttestation;
                        this.dpsApiWorker.symmetricKey = _tempAttestation.symmetricKey.primaryKey;
                    }
                    else
                    {
                        var _tempAttestation = JsonConvert.DeserializeObject<AttestationTpm>(result);
                    }
                }

            }
            else
            {
                // TPM attestation uses the endorsement key read from the device in the first step.
                Attestation _attestation = new AttestationTpm()
                {
                    type = "tpm",
                    tpm = new Tpm()
                    {
                        endorsementKey = this.dpsApiWorker.ek
                    }
                };
                _enrollmentData.attestation = _attestation;
            }

            // deviceId keeps the serial number's original case, while registrationId is the
            // lower-cased form.
            _enrollmentData.deviceId = this.deviceApi.deviceInfo.serialNumber;
            // Left null so that serialization writes "initialTwin":null, which the Replace below
            // swaps for the raw initialTwin JSON from the payload. This lets any twin shape
            // through without matching the InitialTwin class. The swap relies on the compact
            // output having no space in that text.
            _enrollmentData.initialTwin = null;
          
            _enrollmentData.capabilities = new Capabilities()
            {
                iotEdge = true
            };

            // StringEnumConverter writes allocationPolicy by name, for example "Static", not as a
            // number.
            string data = JsonConvert.SerializeObject(_enrollmentData, new StringEnumConverter());
            data = data.Replace("\"initialTwin\":null", "\"initialTwin\" :" + payloadList["initialTwin"].ToString());
            _deviceTask.payload = data;

            // Overwrites the status code left by the earlier GET check. Only this PUT decides the
            // returned code.
            this.dpsApiWorker.Execute(_deviceTask, ref statusCode, ref result, isToken: true);
            Thread.Sleep(1000);
            // Mapped to 201 so RegisterDevice moves on to applying the device settings.
            if (result.Contains("Enrollment already exists"))
                statusCode = 201;
            return statusCode;
        }

        /// <summary>
        /// PATCHes the device's IoT Edge endpoint with the DPS provisioning settings and returns
        /// the device API's status code.
        /// </summary>
        public int ApplyCloudSettingsToDevice()
        {

            int statusCode = 0;
            string result = string.Empty;

            DeviceTask _deviceTask = new DeviceTask();
            _deviceTask.method = "PATCH";
            _deviceTask.path = "/api/v1/azure-iotedge";
            ProvisioningEdgeConfiguration _settings = SetProvisionEdgeConfiguraion();
            _deviceTask.payload = JsonConvert.SerializeObject(_settings, Formatting.Indented);
            this.deviceApi.Execute(_deviceTask, ref statusCode, ref result, isToken: true);
            return statusCode;
        }

        private ProvisioningEdgeConfiguration SetProvisionEdgeConfiguraion()
        {
            ProvisioningEdge _provisioning = new ProvisioningEdge();
            _provisioning.enable = true;
            _provisioning.source = "dps";
            _provisioning.scopeId = payloadList["idScope"].ToString();
            _provisioning.method = payloadList["authenticationType"].ToString();
            _provisioning.symmetricKey = this.dpsApiWorker.symmetricKey;
            string endPoint = payloadList["globalEndpoint"].ToString();
            if (!endPoint.Contains("http"))
                endPoint = "https://" + endPoint;
            _provisioning.globalEndpoint = endPoint;
            _provisioning.registrationId = this.dpsApiWorker.regid;
            DownstreamCertsEdge _downstreamCerts = new DownstreamCertsEdge();
            _downstreamCerts.mode = "selmeria";
            ProvisioningEdgeConfiguration _settings = new ProvisioningEdgeConfiguration();
            _settings.provisioning = _provisioning;
            _settings.downstreamCerts = _downstreamCerts;
            return _settings;
        }

        /// <summary>
        /// After RegisterDeviceToCloudServer this is the worker built there, not the one passed to
        /// InitInfo.
        /// </summary>
        public DeviceApi GetApiWorker()
        {
            return this.dpsApiWorker;
        }

        /// <summary>
        /// Must be called before RegisterDevice. The worker given here is replaced during the first
        /// step.
        /// </summary>
        public void InitInfo(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker)
        {
            this.deviceTask = deviceTask;
            this.deviceApi = deviceApi;
            this.dpsApiWorker = worker;
        }

        #region for dps get iotdge info
        /// <summary>
        /// Shape of the device's GET /api/v1/azure-iotedge response. Only
        /// data.provisioning.endorsementKey is read in this class. enable is a string here but a
        /// bool in ProvisioningEdge.
        /// </summary>
        public class Provisioning
        {
            public string enable { get; set; }
            public string supportTwin { get; set; }
            public string source { get; set; }
            public string method { get; set; }
            public string globalEndpoint { get; set; }
            public string connectionString { get; set; }
            public string scopeId { get; set; }
            public string endorsementKey { get; set; }
            public string symmetricKey { get; set; }
            public string registrationId { get; set; }
        }

        public class Subject
        {
            public string cn { get; set; }
        }

        public class CertificateInfo
        {
            public string issuer { get; set; }
            public string notAfter { get; set; }
            public Subject subject { get; set; }
        }

        public class DownstreamCerts
        {
            public string mode { get; set; }
            public string caCertFile { get; set; }
            public string caPkFile { get; set; }
            public string trustedCaFile { get; set; }
            public CertificateInfo certificateInfo { get; set; }
        }

        public class ModulesItem
        {
            public string name { get; set; }
            public string status { get; set; }
            public string description { get; set; }
            public string config { get; set; }
        }

        public class Iotedge
        {
            public string version { get; set; }
            public string status { get; set; }
            public string since { get; set; }
            public List<ModulesItem> modules { get; set; }
        }

        public class Data
        {
            public Provisioning provisioning { get; set; }
            public DownstreamCerts downstreamCerts { get; set; }
            public Iotedge iotedge { get; set; }
        }

        public class IotEdgeData
        {
            public Data data { get; set; }
        }

        #endregion
        // https://docs.microsoft.com/en-us/rest/api/iot-dps/device-enrollments/createorupdate
        #region for dps individual enrollment
        public class EnrollmentData
        {
            public string registrationId { get; set; }
            public string deviceId { get; set; }
            /// <summary>
            /// The same converter is also on the enum and passed to SerializeObject, so the policy
            /// is written by name whichever one applies.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public AllocationPolicy allocationPolicy { get; set; }
            public Attestation attestation { get; set; }
            public Capabilities capabilities { get; set; }
            public ReprovisionPolicy reprovisionPolicy { get; set; }
            public InitialTwin initialTwin { get; set; }
            public List<string> iotHubs { get; set; }
        }
        /// <summary>
        /// Empty base, so EnrollmentData.attestation can hold either shape. Newtonsoft serializes
        /// the runtime subtype's properties, which writes type plus symmetricKey or tpm.
        /// </summary>
        public abstract class Attestation
        {
            protected Attestation() { }
        }
        /// <summary>
        /// Matches the symmetric-key attestation JSON. type is set to "symmetricKey" when built
        /// here.
        /// </summary>
        public class AttestationSymmetricKey : Attestation
        {
            public string type { get; set; }
            public SymmetricKeyAttestation symmetricKey { get; set; }
        }
        /// <summary>
        /// Matches the TPM attestation JSON. type is set to "tpm" when built here.
        /// </summary>
        public class AttestationTpm : Attestation
        {
            public string type { get; set; }
            public Tpm tpm { get; set; }
        }
        public class Tpm
        {
            public string endorsementKey { get; set; }
        }
        public class SymmetricKeyAttestation
        {
            public string primaryKey { get; set; }
            public string secondaryKey { get; set; }
        }
        public class Capabilities
        {
            public bool iotEdge { get; set; }
        }
        /// <summary>
        /// Three combinations are produced: migrate both true, reset-to-initial false/true, never
        /// re-provision both false.
        /// </summary>
        public class ReprovisionPolicy
        {
            public bool migrateDeviceData { get; set; }
            public bool updateHubAssignment { get; set; }
        }
        /// <summary>
        /// Typed twin shape. The serialized twin actually comes verbatim from the payload through
        /// the string replacement.
        /// </summary>
        public class InitialTwin
        {
            public List<string> properties { get; set; }
            public Tags tags { get; set; }
        }
        public class Tags
        {
            public string project { get; set; }
        }
        /// <summary>
        /// Member order gives the numeric values 0 to 3 that assignPolicy is matched against, so
        /// reordering changes which policy a number selects.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum AllocationPolicy
        {
            Hashed,
            Geolatency,
            Static,
            Custom
        }
        #endregion

        #region for iot edge provision
        /// <summary>
        /// Body of the PATCH in ApplyCloudSettingsToDevice, serialized indented with default
        /// property names.
        /// </summary>
        public class ProvisioningEdgeConfiguration
        {
            public ProvisioningEdge provisioning { get; set; }

            public DownstreamCertsEdge downstreamCerts { get; set; }
        }
        /// <summary>
        /// DPS settings sent to the device. source is always "dps" and enable is always true when
        /// built by SetProvisionEdgeConfiguraion.
        /// </summary>
        public class ProvisioningEdge
        {
            public bool enable { get; set; }
            public string source { get; set; }
            public string method { get; set; }
            public string scopeId { get; set; }
            public string globalEndpoint { get; set; }
            public string registrationId { get; set; }
            public string symmetricKey { get; set; }
        }

        public class DownstreamCertsEdge
        {
            public string mode { get; set; }
        }

        #endregion

        #region for azure iot edge MQTT protocol
        /// <summary>
        /// Single-field shape carrying a protocol name.
        /// </summary>
        public class Protocol
        {
            public string protocol { get; set; }
        }

        #endregion
    }
}
