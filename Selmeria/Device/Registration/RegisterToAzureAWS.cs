/*
 * Provisions the device as an AWS IoT Core thing, then pushes the resulting MQTT connection
 * settings and certificate files to the device. RegisterDevice first runs
 * RegisterDeviceToCloudServerAsync. That step reads credentials and region from the task payload,
 * creates or reuses a thing named after the device serial number, issues a fresh active
 * certificate, ensures the default policy exists and attaches it, and writes the certificate, key
 * and root CA under the task folder. Only on status 200 or 201 does it call
 * ApplyCloudSettingsToDevice, which serializes the Provisioning object and hands it with the three
 * file paths to the device API. The two steps share state through AWSData and the path properties,
 * so InitInfo must run first and registration must come before the apply step.
 */
using Amazon;
using Amazon.IoT;
using Amazon.IoT.Model;
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Message = Selmeria.Utility.Message;

namespace Selmeria.Device.Registration {
    internal class RegisterToAzureAWS : IRegistrationBehavior {

        /// <summary>
        /// Context set by InitInfo; deviceTask supplies the payload and output folder, deviceApi
        /// supplies the serial number and performs the final device call.
        /// </summary>
        public DeviceTask deviceTask { get; set; }
        public DeviceApi deviceApi { get; set; }
        public DeviceApi awsApiWorker { get; set; }

        public string accessKeyId { get; set; }

        public string secretAccessKey { get; set; }

        public string region { get; set; }

        /// <summary>
        /// Returned as-is by RegisterDevice; it is only filled with a key and text on failure, so
        /// on success the caller gets whatever this instance already held.
        /// </summary>
        public Message message = new Message();
        public AWSRoot AWSData { get; set; }

        /// <summary>
        /// These three full paths are set during cloud registration and read later by
        /// ApplyCloudSettingsToDevice, so they stay null if registration failed before writing
        /// files.
        /// </summary>
        public string caCertFilePath { get; set; }

        public string caPkFilePath { get; set; }

        public string rootCaCertFilePath { get; set; }

        /// <summary>
        /// Register AWS IoT Core behavior to Cloud Server
        /// </summary>
        /// <returns>service status code</returns>
        [Obsolete]
        public async Task<Message> RegisterDevice() {
            // Anything other than 200 or 201 from either step counts as failure, and each step's
            // failure gets its own message key.
            int statusCode = 0;
            statusCode = await RegisterDeviceToCloudServerAsync();
            if (statusCode == 200 || statusCode == 201) {
                statusCode = ApplyCloudSettingsToDevice();
                if (statusCode != 200 && statusCode != 201) {
                    message.key = "IMPORT_CERTIFICATES_AND_UPDATE_AWS_CONFIGURATION_ERROR";
                    message.value = "[Cloud Enrollment] AWS Iot Core: Set AWS with certificate file on the target device failed.";
                }
            }
            else {
                message.key = "CREATE_DEVICE_TO_AWS_ERROR";
                message.value = "[Cloud Enrollment] AWS Iot Core: Create AWS Device failed.";
            }
            return message;
        }

        /// <summary>
        /// Register AWS Device to Cloud Server
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public async Task<int> RegisterDeviceToCloudServerAsync() {
            int statusCode = 0;
            string responseString = string.Empty;
            AmazonIoTClient iotClient = null;


            try {
                // AWSData is rebuilt here on every call; ApplyCloudSettingsToDevice dereferences
                // it, so calling that method before this one throws.
                AWSData = new AWSRoot();
                AWSData.provisioning = new Provisioning();
                AWSData.provisioning.certificate = new AWSCertificate();

                // The payload must hold accessKeyId, secretAccessKey and region; a missing key
                // throws from the dictionary indexer and the catch block turns it into status 400.
                dynamic payloadList = JsonConvert.DeserializeObject<Dictionary<string, object>>(deviceTask.payload.ToString());

                accessKeyId = payloadList["accessKeyId"].ToString();
                secretAccessKey = payloadList["secretAccessKey"].ToString();
                region = payloadList["region"].ToString();

                RegionEndpoint regionEndpoint = null;
                // Takes the first region in enumeration order whose display name equals or
                // contains the payload text, so a short or partial region string can match an
                // earlier, unintended region.
                foreach (RegionEndpoint endpoint in RegionEndpoint.EnumerableAllRegions) {
                    if (endpoint.DisplayName.Equals(region) || endpoint.DisplayName.Contains(region)) {
                        regionEndpoint = endpoint;
                        break;
                    }
                }

                iotClient = new AmazonIoTClient(accessKeyId, secretAccessKey, regionEndpoint);
                DescribeEndpointResponse describeEndpointResponse = await iotClient.DescribeEndpointAsync();

                string hostName = describeEndpointResponse.EndpointAddress;
                // Inserts "-ats" before the first dot of the endpoint host, for example
                // "abc.iot.x" becomes "abc-ats.iot.x"; a host with no dot makes IndexOf return -1,
                // Substring throws, and the result is 400.
                string hostBeforeChar = hostName.Substring(0, hostName.IndexOf("."));
                string stringAfterChar = hostName.Substring(hostName.IndexOf("."));
                AWSData.provisioning.host = hostBeforeChar + "-ats" + stringAfterChar;

                // For this region only, the suffix is joined with a dot instead, giving
                // "abc.ats.iot.x".
                if (regionEndpoint == RegionEndpoint.CNNorth1)
                    AWSData.provisioning.host = hostBeforeChar + ".ats" + stringAfterChar;


                ///Define Policy Name & Device ThingName
                string defaultPolicyName = "ThingsProEdge-default";
                // The device serial number is the thing name, so re-running for the same device
                // finds the thing created earlier.
                string THING_NAME = deviceApi.deviceInfo.serialNumber;
                AWSData.provisioning.thingID = THING_NAME;
                /// List things
                ListThingsResponse listThingsResponse = null;
                bool exist_thing = false;
                ThingAttribute thingAttribute = new ThingAttribute();
                string nextThingsToken = null;
                // Pages through all things with NextToken until the name is found or no token
                // remains.
                do {
                    listThingsResponse = await iotClient.ListThingsAsync(new ListThingsRequest { NextToken = nextThingsToken });
                    for (int i = 0; i < listThingsResponse.Things.Count; i++) {
                        if (listThingsResponse.Things[i].ThingName.Equals(THING_NAME)) {
                            exist_thing = true;
                            thingAttribute = listThingsResponse.Things[i];
                            break;
                        }
                    }
                    nextThingsToken = listThingsResponse.NextToken;
                } while (!exist_thing && !string.IsNullOrEmpty(nextThingsToken));
                ///If thing no exist , create new Thing & certificate
                CreateKeysAndCertificateResponse KeysAndCertificateResponse = new CreateKeysAndCertificateResponse();
                // New thing: create it, create an active key pair and certificate, and attach that
                // certificate to the thing.
                if (!exist_thing) {
                    CreateThingRequest createThingRequest = new CreateThingRequest();
                    createThingRequest.ThingName = THING_NAME;
                    CreateThingResponse createThingResponse = await iotClient.CreateThingAsync(createThingRequest);
                    CreateKeysAndCertificateRequest createKeysAndCertificateRequest = new CreateKeysAndCertificateRequest();
                    createKeysAndCertificateRequest.SetAsActive = true;
                    KeysAndCertificateResponse = await iotClient.CreateKeysAndCertificateAsync(createKeysAndCertificateRequest);
                    AttachThingPrincipalRequest attachThingPrincipalRequest = new AttachThingPrincipalRequest();
                    attachThingPrincipalRequest.ThingName = THING_NAME;
                    attachThingPrincipalRequest.Principal = KeysAndCertificateResponse.CertificateArn;
                    AttachThingPrincipalResponse attachThingPrincipalResponse = await iotClient.AttachThingPrincipalAsync(attachThingPrincipalRequest);
                }
                ///If thing is exist , update certifcate 
                else {
                    // Existing thing: old certificates are detached and deleted before a new one
                    // is issued. Only principals attached both to the thing and to the default
                    // policy are handled; principals attached only to the thing stay attached. The
                    // policy principals come from one unpaged call.
                    ListPolicyPrincipalsRequest listPolicyPrincipalsRequest = new ListPolicyPrincipalsRequest();
                    listPolicyPrincipalsRequest.PolicyName = defaultPolicyName;
                    ListPolicyPrincipalsResponse listPolicyPrincipalsResponse = await iotClient.ListPolicyPrincipalsAsync(listPolicyPrincipalsRequest);
                    ListThingPrincipalsResponse listThingPrincipalsResponse = await iotClient.ListThingPrincipalsAsync(THING_NAME);
                    for (int i = 0; i < listThingPrincipalsResponse.Principals.Count; i++) {
                        for (int j = 0; j < listPolicyPrincipalsResponse.Principals.Count; j++) {
                            if (listThingPrincipalsResponse.Principals[i].Equals(listPolicyPrincipalsResponse.Principals[j]))
                            {
                                string principals = listThingPrincipalsResponse.Principals[i];

                                // The certificate is looked up only in the single page this call
                                // returns; if it is not there, certificate keeps a null
                                // CertificateId and is not deleted.
                                ListCertificatesResponse listCertificatesResponse = await iotClient.ListCertificatesAsync();
                                Amazon.IoT.Model.Certificate certificate = new Amazon.IoT.Model.Certificate();

                                for (int k = 0; k < listCertificatesResponse.Certificates.Count; k++) {
                                    if (listCertificatesResponse.Certificates[k].CertificateArn.Equals(principals)) {
                                        certificate = listCertificatesResponse.Certificates[k];
                                        break;
                                    }

                                }

                                // Detaches the principal from the thing and from the policy before
                                // deactivation, since the certificate is deleted right afterwards.
                                DetachThingPrincipalResponse detachThingPrincipalResponse = await iotClient.DetachThingPrincipalAsync(THING_NAME, principals);
                                DetachPrincipalPolicyRequest detachPrincipalPolicyRequest = new DetachPrincipalPolicyRequest();
                                detachPrincipalPolicyRequest.PolicyName = defaultPolicyName;
                                detachPrincipalPolicyRequest.Principal = principals;
                                DetachPrincipalPolicyResponse detachPrincipalPolicyResponse = await iotClient.DetachPrincipalPolicyAsync(detachPrincipalPolicyRequest);

                                // Blocks the calling thread, not just this task, for five seconds
                                // between detaching and deactivating.
                                Thread.Sleep(5000);

                                if (certificate.CertificateId != null) {
                                    UpdateCertificateRequest updateCertificateRequest = new UpdateCertificateRequest();
                                    updateCertificateRequest.CertificateId = certificate.CertificateId;
                                    // The certificate is set INACTIVE before
                                    // DeleteCertificateAsync is called on it.
                                    updateCertificateRequest.NewStatus = new CertificateStatus("INACTIVE");
                                    UpdateCertificateResponse updateCertificateResponse = await iotClient.UpdateCertificateAsync(updateCertificateRequest);
                                    DeleteCertificateResponse deleteCertificateResponse = await iotClient.DeleteCertificateAsync(certificate.CertificateId);
                                }
                            }
                        }
                    }
                    // After cleanup, both branches end the same way: a fresh active certificate
                    // attached to the thing, so KeysAndCertificateResponse is always populated
                    // below.
                    CreateKeysAndCertificateRequest createKeysAndCertificateRequest = new CreateKeysAndCertificateRequest();
                    createKeysAndCertificateRequest.SetAsActive = true;
                    KeysAndCertificateResponse = await iotClient.CreateKeysAndCertificateAsync(createKeysAndCertificateRequest);
                    AttachThingPrincipalRequest attachThingPrincipalRequest = new AttachThingPrincipalRequest();
                    attachThingPrincipalRequest.ThingName = THING_NAME;
                    attachThingPrincipalRequest.Principal = KeysAndCertificateResponse.CertificateArn;
                    AttachThingPrincipalResponse attachThingPrincipalResponse = await iotClient.AttachThingPrincipalAsync(attachThingPrincipalRequest);
                }
                ///Check if DefaultPolicyName is exist, if not exist create Policy
                ListPoliciesResponse listPoliciesResponse = null;
                bool exist_policy = false;
                string nextPolicyMarker = null;
                // Pages through policies with Marker and NextMarker until the default name is
                // found or the listing ends.
                do {
                    listPoliciesResponse = await iotClient.ListPoliciesAsync(new ListPoliciesRequest { Marker = nextPolicyMarker });
                    for (int i = 0; i < listPoliciesResponse.Policies.Count; i++) {
                        if (listPoliciesResponse.Policies[i].PolicyName.Equals(defaultPolicyName)) {
                            exist_policy = true;
                            break;
                        }
                    }
                    nextPolicyMarker = listPoliciesResponse.NextMarker;
                } while (!exist_policy && !string.IsNullOrEmpty(nextPolicyMarker));
                if (!exist_policy) {
                    CreatePolicyRequest createPolicyRequest = new CreatePolicyRequest();
                    createPolicyRequest.PolicyName = defaultPolicyName;
                    // The policy document is read from a relative path, so it resolves against the
                    // process working directory, not the task folder.
                    createPolicyRequest.PolicyDocument = File.ReadAllText("ThingsProEdge-default-policy.json");
                    CreatePolicyResponse createPolicyResponse = await iotClient.CreatePolicyAsync(createPolicyRequest);
                }
                ///Before regiest to aws connet device need a policy . attch certificate & policy to device
                AttachPrincipalPolicyRequest attachPrincipalPolicyRequest = new AttachPrincipalPolicyRequest();
                attachPrincipalPolicyRequest.PolicyName = defaultPolicyName;
                // The default policy is attached to the certificate just created, in both the
                // new-thing and existing-thing branches.
                attachPrincipalPolicyRequest.Principal = KeysAndCertificateResponse.CertificateArn;
                AttachPrincipalPolicyResponse attachPolicyResponse = await iotClient.AttachPrincipalPolicyAsync(attachPrincipalPolicyRequest);
                // The first ten characters of the certificate id become the file-name prefix, for
                // example "0123456789-certificate.pem.crt"; an id shorter than ten characters
                // throws and yields 400.
                string certificateArnID = KeysAndCertificateResponse.CertificateId.Substring(0, 10);
                string crtContext = KeysAndCertificateResponse.CertificatePem;
                string privateContext = KeysAndCertificateResponse.KeyPair.PrivateKey;

                string rootCaUrl = "https://www.amazontrust.com/repository/AmazonRootCA1.pem";

                AWSData.provisioning.certificate.caCertFile = certificateArnID + "-certificate.pem.crt";
                AWSData.provisioning.certificate.caPkFile = certificateArnID + "-private.pem.key";
                AWSData.provisioning.certificate.rootCaCertFile = "root-CA.crt";

                // Files go under deviceTask.folderpath; the certificate and key are overwritten on
                // each run, while the root CA file name is fixed.
                caCertFilePath = Path.GetFullPath(Path.Combine(deviceTask.folderpath, AWSData.provisioning.certificate.caCertFile));
                caPkFilePath = Path.GetFullPath(Path.Combine(deviceTask.folderpath, AWSData.provisioning.certificate.caPkFile));
                rootCaCertFilePath = Path.GetFullPath(Path.Combine(deviceTask.folderpath, AWSData.provisioning.certificate.rootCaCertFile));

                await File.WriteAllTextAsync(caCertFilePath, crtContext);
                await File.WriteAllTextAsync(caPkFilePath, privateContext);

                /// Try to download RootCA file ,Download only the first time.
                if (!File.Exists(rootCaCertFilePath)) {
                    // HttpExecute fills statusCode and responseString by reference. A non-2xx
                    // status or an empty body throws, so a failed download ends the registration
                    // with 400.
                    DeviceApi.HttpExecute(rootCaUrl, ref statusCode, ref responseString);
                    if (statusCode < 200 || statusCode >= 300 || string.IsNullOrEmpty(responseString))
                        throw new Exception("Root CA download failed with status " + statusCode);
                    await File.WriteAllTextAsync(rootCaCertFilePath, responseString);
                }

                iotClient.Dispose();
                // Set explicitly because the download above may have left statusCode at another
                // 2xx value, or it may never have been assigned.
                statusCode = 200;
            }
            catch (Exception ex) {
                // Every failure in the sequence, whether from AWS, the file system or parsing,
                // collapses to 400. Cloud changes already made before the failure are not rolled
                // back.
                statusCode = 400;
                Debug.WriteLine("Create AWS Device Exception : {0}", ex);
                GlobalSettings._logger.LogEvent("Create AWS Device Exception : {0}", ex);
            }
            finally {
                // Covers the exception path; the null check handles failures that happen before
                // the client is constructed.
                iotClient?.Dispose();
            }
            return statusCode;
        }

        /// <summary>
        /// Apply AWS config to device
        /// </summary>
        /// <returns></returns>
        public int ApplyCloudSettingsToDevice() {
            var statusCode = 0;
            string responseString = String.Empty;
            // These connection settings are fixed rather than taken from the payload; 8883 is the
            // standard MQTT-over-TLS port.
            AWSData.provisioning.supportDM = true;
            AWSData.provisioning.enable = true;
            AWSData.provisioning.messageQOS = 0;
            AWSData.provisioning.retryInterval = 10;
            AWSData.provisioning.keepAliveSec = 60;
            AWSData.provisioning.port = 8883;
            // Only the provisioning object is serialized, not the AWSRoot wrapper, so the JSON top
            // level holds the property names exactly as declared, such as enable and host.
            string Payload = JsonConvert.SerializeObject(AWSData.provisioning, Formatting.Indented);
            // The device API's status is passed straight back to RegisterDevice, which accepts 200
            // or 201 as success.
            statusCode = DeviceRegisterToAWS(deviceApi.ip, Payload, caCertFilePath, caPkFilePath, rootCaCertFilePath);

            return statusCode;
        }

        private int DeviceRegisterToAWS(string ipAddress, string payload, string caCertFile, string caPkFile, string rootCaCertFile) {
            string responseString = String.Empty;
            // ExecuteAWS sends the JSON and the three local file paths to the device; its response
            // text is discarded and only the status code is kept.
            int statusCode = deviceApi.ExecuteAWS(payload, caCertFile, caPkFile, rootCaCertFile, ref responseString);
            return statusCode;
        }

        /// <summary>
        /// Must be called before RegisterDevice, because the registration reads deviceTask and
        /// deviceApi without checking them for null.
        /// </summary>
        public void InitInfo(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker) {
            this.deviceTask = deviceTask;
            this.deviceApi = deviceApi;
            this.awsApiWorker = worker;
        }
        /// <summary>
        /// Returns the worker stored by InitInfo; this class never uses it itself.
        /// </summary>
        public DeviceApi GetApiWorker() {
            return awsApiWorker;
        }
        #region class
        /// <summary>
        /// Shape of the configuration JSON sent to the device. Host and thingID come from cloud
        /// registration and the remaining fields from ApplyCloudSettingsToDevice.
        /// </summary>
        public class Provisioning {
            public bool enable { get; set; }
            public string host { get; set; }
            public int port { get; set; }
            public string thingID { get; set; }
            public bool supportDM { get; set; }
            public int messageQOS { get; set; }
            public int retryInterval { get; set; }
            public int keepAliveSec { get; set; }
            public AWSCertificate certificate { get; set; }
        }
        /// <summary>
        /// Holds bare file names, not paths; the full paths live in the class's path properties.
        /// </summary>
        public class AWSCertificate {
            public string rootCaCertFile { get; set; }
            public string caPkFile { get; set; }
            public string caCertFile { get; set; }
        }

        /// <summary>
        /// Wrapper that holds the provisioning block between the two registration steps.
        /// </summary>
        public class AWSRoot {
            public Provisioning provisioning { get; set; }
        }

        #endregion

    }
}
