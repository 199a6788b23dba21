// Stand-in for the device (an industrial computer or gateway) that the project finds and configures:
// HTTPS REST API with a self-signed certificate (Api.cs), mDNS advertisement of _selmeria._tcp, and the
// UDP answers for the native search libraries' stand-ins (DsResponder.cs). Settings: README.md.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Makaretu.Dns;
using Microsoft.AspNetCore.Http.Features;

string[] urls = Conf.Urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = SelfSigned();
builder.WebHost.UseUrls(urls);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = null;
    kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
});
builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = long.MaxValue);
var app = builder.Build();
app.Use(Api.Guard);
Api.Map(app);

Dev.SetPassword(Conf.Password);
if (Conf.DsciPort > 0)
{
    try
    {
        DsResponder.Start(Conf.DsFile, Conf.DsciPort);
    }
    catch (System.Net.Sockets.SocketException ex)
    {
        Console.Error.WriteLine($"UDP 127.0.0.1:{Conf.DsciPort}: {ex.Message}; the search libraries get no answers");
    }
}
if (Conf.Mdns)
{
    Discovery.Start((ushort)new Uri(urls[0]).Port);
}
// systemctl restart of the agent (the stand-in systemctl sends SIGHUP): the service restarts, settings stay
using var restart = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGHUP, signal =>
{
    signal.Cancel = true;
    Dev.Restart();
});
app.Run();

static X509Certificate2 SelfSigned()
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + Conf.HostName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddDnsName(Conf.HostName);
    foreach (string address in new[] { "127.0.0.1", "::1", Conf.Ipv4, Conf.Ipv6 }.Distinct())
    {
        if (IPAddress.TryParse(address, out var ip))
        {
            names.AddIpAddress(ip);
        }
    }
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
}

/// <summary>mDNS: instance "model_serial" of _selmeria._tcp, SRV to the HTTPS port, A/AAAA of the device, TXT "mac=...".
/// Follows the provision (discovery) setting of the device.</summary>
static class Discovery
{
    static ServiceDiscovery discovery;
    static ServiceProfile profile;
    static bool advertised;

    public static void Start(ushort port)
    {
        var addresses = new[] { Conf.Ipv4, Conf.Ipv6 }.Where(a => a.Length > 0).Select(IPAddress.Parse);
        profile = new ServiceProfile(Conf.Model + "_" + Conf.Serial, "_selmeria._tcp", port, addresses);
        var txt = profile.Resources.OfType<TXTRecord>().First();
        txt.Strings.Clear();
        txt.Strings.Add("mac=" + Conf.Mac);
        var mdns = new MulticastService();
        discovery = new ServiceDiscovery(mdns);
        Dev.DiscoveryChanged = Set;
        Set(true);
        mdns.Start();
    }

    static void Set(bool on)
    {
        if (on && !advertised)
        {
            discovery.Advertise(profile);
        }
        else if (!on && advertised)
        {
            discovery.Unadvertise(profile);
        }
        advertised = on;
    }
}
