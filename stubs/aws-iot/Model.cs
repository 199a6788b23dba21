// Stand-in for the request and response types of the AWSSDK.IoT package (not served here): only the members the project uses.
namespace Amazon.IoT.Model
{
    /// <summary>
    /// None of these responses derive from AmazonWebServiceResponse as the SDK's do, so
    /// HttpStatusCode and ResponseMetadata are absent.
    /// </summary>
    public class DescribeEndpointResponse { public string EndpointAddress { get; set; } }

    public class ListThingsRequest { public string NextToken { get; set; } }

    public class ListThingsResponse { public List<ThingAttribute> Things { get; set; } public string NextToken { get; set; } }

    public class ThingAttribute { public string ThingName { get; set; } }

    public class CreateThingRequest { public string ThingName { get; set; } }

    public class CreateThingResponse { }

    public class CreateKeysAndCertificateRequest { public bool SetAsActive { get; set; } }

    public class CreateKeysAndCertificateResponse
    {
        public string CertificateArn { get; set; }
        public string CertificateId { get; set; }
        public string CertificatePem { get; set; }
        public KeyPair KeyPair { get; set; }
    }

    /// <summary>
    /// The SDK's KeyPair also carries PublicKey; this stub keeps only PrivateKey.
    /// </summary>
    public class KeyPair { public string PrivateKey { get; set; } }

    public class AttachThingPrincipalRequest
    {
        public string ThingName { get; set; }
        public string Principal { get; set; }
    }

    public class AttachThingPrincipalResponse { }

    public class ListPolicyPrincipalsRequest { public string PolicyName { get; set; } }

    public class ListPolicyPrincipalsResponse { public List<string> Principals { get; set; } }

    public class ListThingPrincipalsResponse { public List<string> Principals { get; set; } }

    public class ListCertificatesResponse { public List<Certificate> Certificates { get; set; } }

    public class Certificate
    {
        public string CertificateArn { get; set; }
        public string CertificateId { get; set; }
    }

    public class DetachThingPrincipalResponse { }

    public class DetachPrincipalPolicyRequest
    {
        public string PolicyName { get; set; }
        public string Principal { get; set; }
    }

    public class DetachPrincipalPolicyResponse { }

    public class UpdateCertificateRequest
    {
        public string CertificateId { get; set; }
        public CertificateStatus NewStatus { get; set; }
    }

    public class UpdateCertificateResponse { }

    public class DeleteCertificateResponse { }

    public class ListPoliciesRequest { public string Marker { get; set; } }

    public class ListPoliciesResponse { public List<Policy> Policies { get; set; } public string NextMarker { get; set; } }

    public class Policy { public string PolicyName { get; set; } }

    public class CreatePolicyRequest
    {
        public string PolicyName { get; set; }
        public string PolicyDocument { get; set; }
    }

    public class CreatePolicyResponse { }

    public class AttachPrincipalPolicyRequest
    {
        public string PolicyName { get; set; }
        public string Principal { get; set; }
    }

    public class AttachPrincipalPolicyResponse { }
}
