// Stand-in for the AmazonIoTClient of the AWSSDK.IoT package (not served here): only the calls that the project makes,
// each one a SigV4-signed (service "iot") REST call to https://iot.{region}.amazonaws.com. Errors throw AmazonIoTException.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Amazon.IoT.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.IoT
{
    public class AmazonIoTClient : IDisposable
    {
        private readonly string accessKeyId, secretAccessKey, region;
        private readonly HttpClient http = new HttpClient();

        public AmazonIoTClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
            accessKeyId = awsAccessKeyId;
            secretAccessKey = awsSecretAccessKey;
            this.region = region.SystemName;
        }

        public Task<DescribeEndpointResponse> DescribeEndpointAsync() => Send<DescribeEndpointResponse>("GET", "/endpoint");

        public Task<ListThingsResponse> ListThingsAsync() => Send<ListThingsResponse>("GET", "/things");

        /// <summary>
        /// Only nextToken is sent, because this stub's request has no other fields; the SDK's
        /// ListThingsRequest also offers MaxResults, AttributeName and ThingTypeName.
        /// </summary>
        public Task<ListThingsResponse> ListThingsAsync(ListThingsRequest request) =>
            Send<ListThingsResponse>("GET", "/things", request.NextToken == null ? "" : "nextToken=" + E(request.NextToken));

        public Task<CreateThingResponse> CreateThingAsync(CreateThingRequest request) =>
            Send<CreateThingResponse>("POST", "/things/" + E(request.ThingName), body: "{}");

        public Task<CreateKeysAndCertificateResponse> CreateKeysAndCertificateAsync(CreateKeysAndCertificateRequest request) =>
            Send<CreateKeysAndCertificateResponse>("POST", "/keys-and-certificate", "setAsActive=" + (request.SetAsActive ? "true" : "false"));

        public Task<AttachThingPrincipalResponse> AttachThingPrincipalAsync(AttachThingPrincipalRequest request) =>
            Send<AttachThingPrincipalResponse>("PUT", "/things/" + E(request.ThingName) + "/principals", header: ("x-amzn-principal", request.Principal));

        public Task<ListThingPrincipalsResponse> ListThingPrincipalsAsync(string thingName) =>
            Send<ListThingPrincipalsResponse>("GET", "/things/" + E(thingName) + "/principals");

        public Task<DetachThingPrincipalResponse> DetachThingPrincipalAsync(string thingName, string principal) =>
            Send<DetachThingPrincipalResponse>("DELETE", "/things/" + E(thingName) + "/principals", header: ("x-amzn-principal", principal));

        public Task<ListPolicyPrincipalsResponse> ListPolicyPrincipalsAsync(ListPolicyPrincipalsRequest request) =>
            Send<ListPolicyPrincipalsResponse>("GET", "/policy-principals", header: ("x-amzn-iot-policy", request.PolicyName));

        public Task<ListCertificatesResponse> ListCertificatesAsync() => Send<ListCertificatesResponse>("GET", "/certificates");

        public Task<UpdateCertificateResponse> UpdateCertificateAsync(UpdateCertificateRequest request) =>
            Send<UpdateCertificateResponse>("PUT", "/certificates/" + E(request.CertificateId), "newStatus=" + E(request.NewStatus.Value));

        public Task<DeleteCertificateResponse> DeleteCertificateAsync(string certificateId) =>
            Send<DeleteCertificateResponse>("DELETE", "/certificates/" + E(certificateId));

        public Task<ListPoliciesResponse> ListPoliciesAsync(ListPoliciesRequest request) =>
            Send<ListPoliciesResponse>("GET", "/policies", request.Marker == null ? "" : "marker=" + E(request.Marker));

        public Task<CreatePolicyResponse> CreatePolicyAsync(CreatePolicyRequest request) =>
            Send<CreatePolicyResponse>("POST", "/policies/" + E(request.PolicyName), body: JsonConvert.SerializeObject(new { policyDocument = request.PolicyDocument }));

        public Task<AttachPrincipalPolicyResponse> AttachPrincipalPolicyAsync(AttachPrincipalPolicyRequest request) =>
            Send<AttachPrincipalPolicyResponse>("PUT", "/principal-policies/" + E(request.PolicyName), header: ("x-amzn-iot-principal", request.Principal));

        public Task<DetachPrincipalPolicyResponse> DetachPrincipalPolicyAsync(DetachPrincipalPolicyRequest request) =>
            Send<DetachPrincipalPolicyResponse>("DELETE", "/principal-policies/" + E(request.PolicyName), header: ("x-amzn-iot-principal", request.Principal));

        public void Dispose() => http.Dispose();

        private static string E(string value) => Uri.EscapeDataString(value ?? "");

        private static string Hex(byte[] data) => Convert.ToHexStringLower(data);

        // query must already be canonical (sorted, encoded); path segments are encoded once more for the signature, as
        // SigV4 asks of every service but S3.
        private async Task<T> Send<T>(string method, string path, string query = "", string body = "", (string name, string value)? header = null)
        {
            string host = "iot." + region + ".amazonaws.com", amzDate = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'"), date = amzDate.Substring(0, 8);
            var request = new HttpRequestMessage(new HttpMethod(method), "https://" + host + path + (query == "" ? "" : "?" + query));
            var signed = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["host"] = host, ["x-amz-date"] = amzDate };
            request.Headers.Add("x-amz-date", amzDate);
            if (header != null)
            {
                signed[header.Value.name] = header.Value.value;
                request.Headers.Add(header.Value.name, header.Value.value);
            }
            if (body != "")
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            string names = string.Join(";", signed.Keys), scope = date + "/" + region + "/iot/aws4_request";
            string canonical = method + "\n" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)) + "\n" + query + "\n"
                + string.Concat(signed.Select(h => h.Key + ":" + h.Value.Trim() + "\n")) + "\n" + names + "\n" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
            byte[] key = Encoding.UTF8.GetBytes("AWS4" + secretAccessKey);
            foreach (string part in new[] { date, region, "iot", "aws4_request" })
                key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
            string toSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
            request.Headers.TryAddWithoutValidation("Authorization", "AWS4-HMAC-SHA256 Credential=" + accessKeyId + "/" + scope
                + ", SignedHeaders=" + names + ", Signature=" + Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign))));

            using HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string code = response.Headers.TryGetValues("x-amzn-ErrorType", out var types) ? types.First().Split(':')[0] : response.StatusCode.ToString();
                string message = text;
                try { message = (string)JObject.Parse(text)["message"] ?? text; } catch (JsonException) { }
                // Every failure here is a plain AmazonIoTException with a null request id, and
                // nothing is retried. The AWS SDK retries throttled and server errors and throws
                // the matching subclass, such as ResourceNotFoundException.
                throw new AmazonIoTException(message, (int)response.StatusCode >= 500 ? ErrorType.Receiver : ErrorType.Sender, code, null, response.StatusCode);
            }
            return JsonConvert.DeserializeObject<T>(text == "" ? "{}" : text);
        }
    }

    public class AmazonIoTException : AmazonServiceException
    {
        public AmazonIoTException(string message, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class CertificateStatus : ConstantClass
    {
        /// <summary>
        /// The SDK's CertificateStatus offers static values such as ACTIVE, INACTIVE and REVOKED;
        /// in this stub a value can only come from this constructor.
        /// </summary>
        public CertificateStatus(string value) : base(value) { }
    }
}
