// Stand-in for the outside servers that the project calls: one HTTPS server on 127.0.0.1:443 (setup.sh makes its
// certificate and points the host names at 127.0.0.1). Requests are told apart by Host header and path:
//   *.devicecloud.example          DLM: POST /api/v1/login, GET /api/v1/projects, POST /api/v1/projects/{id}/enroll
//   repo.{prod,stage,dev}.example  software repository: GET /api/v1/packages?category=&model=
//   each host under "apiKeys"      update service and DLM software list: GET /software (x-api-key, x-api-secret)
//   any host                       GET /files/{name}: a file of filesDir; when absent, {name}.sha256 is computed from
//                                  {name} and {name}.zip is zipped from the folder {name}; {name}.tar.gz is tarred
//                                  and gzipped from the folder {name}
//   www.amazontrust.com            GET /repository/AmazonRootCA1.pem: the local CA certificate (certs/ca.crt)
//   *.azure-devices.net            IoT Hub registry: PUT/GET/DELETE /devices/{id}, SAS checked against "iotHubs"
//   *.azure-devices-provisioning.net  DPS: GET/PUT /enrollments/{id}, POST .../attestationmechanism, SAS against "dps"
//   iot.{region}.amazonaws.com     AWS IoT control plane, SigV4 (service "iot") checked against "aws"
// Configuration: cloud.json in the working directory, or the file that CLOUD_CONFIG names (JSON, // comments allowed):
//   filesDir (relative to that file; CLOUD_FILES overrides it); dlm.accounts [{email, password, projects [{projectId, name}]}];
//   apiKeys {host: {key, secret}}; software [] and packages [] (items as served, newest first; "file" becomes
//   downloadUrl and checksumUrl on the asking host); iotHubs [] and dps [] {hostName, keyName, key (base64)};
//   aws [] {accessKeyId, secretAccessKey, accountId, endpointPrefix}.
// State (tokens, enrolled MACs, hub devices, enrollments, things, certificates, policies) is kept in memory.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

// Loads the configuration and CA certificate once at start, so a changed cloud.json takes effect
// only after a restart. Every service shares one Kestrel listener and is told apart by
// RequireHost. Handlers share the dictionaries below under the single lock object gate, and AWS
// routes go through Aws, which checks the signature and parses the body before running the handler
// inside that lock.
var cfgPath = Path.GetFullPath(Environment.GetEnvironmentVariable("CLOUD_CONFIG") ?? "cloud.json");
var cfg = JsonNode.Parse(File.ReadAllText(cfgPath), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
var filesDir = Path.GetFullPath(Environment.GetEnvironmentVariable("CLOUD_FILES") ?? Path.Combine(Path.GetDirectoryName(cfgPath), (string)cfg["filesDir"] ?? "files"));
var caPem = File.ReadAllText("certs/ca.crt");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443,
    l => l.UseHttps(X509Certificate2.CreateFromPemFile("certs/server.crt", "certs/server.key"))));
var app = builder.Build();
var gate = new object();

// ---- DLM ----
var tokens = new Dictionary<string, JsonNode>();
var enrolled = new Dictionary<string, string[]>(); // mac -> [projectId, deviceId]
IResult DlmError(int code, string message) => J(new { error = new { message } }, code);
JsonNode DlmUser(HttpRequest r)
{
    var auth = r.Headers.Authorization.ToString();
    lock (gate) return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var a) ? a : null;
}
var dlm = app.MapGroup("/api/v1").RequireHost("*.devicecloud.example");
dlm.MapPost("/login", async (HttpRequest r) =>
{
    var b = await Body(r);
    var a = cfg["dlm"]["accounts"].AsArray().FirstOrDefault(a => b != null && (string)a["email"] == (string)b["email"] && (string)a["password"] == (string)b["password"]);
    if (a == null) return DlmError(401, "Invalid email or password");
    var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    lock (gate) tokens[t] = a;
    return J(new { data = new { token = t, user = new { email = (string)a["email"], flag = "" } } });
});
dlm.MapGet("/projects", (HttpRequest r) =>
{
    var projects = DlmUser(r)?["projects"].AsArray();
    return projects == null ? DlmError(401, "Unauthorized") : J(new { count = projects.Count, data = projects, limit = 100, offset = 0 });
});
dlm.MapPost("/projects/{projectId}/enroll", async (HttpRequest r, string projectId) =>
{
    var a = DlmUser(r);
    if (a == null) return DlmError(401, "Unauthorized");
    if (!a["projects"].AsArray().Any(p => (string)p["projectId"] == projectId)) return DlmError(404, "Project not found");
    var b = await Body(r);
    string mac = (string)b?["mac"], serial = (string)b?["serialNumber"];
    if (string.IsNullOrEmpty(mac) || string.IsNullOrEmpty(serial) || string.IsNullOrEmpty((string)b["modelName"]))
        return DlmError(400, "mac, modelName and serialNumber are required");
    string deviceId;
    lock (gate)
    {
        if (enrolled.TryGetValue(mac, out var e) && e[0] != projectId) return DlmError(409, "MAC address is conflict");
        deviceId = e?[1] ?? Guid.NewGuid().ToString();
        enrolled[mac] = [projectId, deviceId];
    }
    var (cert, key, _) = NewCert(serial);
    return J(new { data = new { deviceId, enrollCert = cert, enrollPK = key } });
});

// ---- software repository, update service, files ----
List<JsonObject> Items(string list, HttpRequest r) => cfg[list].AsArray().Select(n =>
{
    var o = n.DeepClone().AsObject();
    if ((string)o["file"] is string f)
    {
        o.Remove("file");
        o["downloadUrl"] = $"https://{r.Host}/files/{f}";
        o["checksumUrl"] = $"https://{r.Host}/files/{f}.sha256";
    }
    return o;
}).OrderByDescending(o => Version.TryParse((string)o["version"], out var v) ? v : new Version())
  .ThenByDescending(o => int.TryParse((string)o["buildNumber"], out var b) ? b : 0).ToList();
IResult Page(List<JsonObject> items, HttpRequest r)
{
    int offset = int.TryParse(r.Query["offset"], out var o) ? o : 0, limit = int.TryParse(r.Query["limit"], out var l) ? l : items.Count;
    return J(new { count = items.Count, offset, limit, data = items.Skip(offset).Take(limit) });
}
app.MapGet("/api/v1/packages", (HttpRequest r) => Page(Items("packages", r).Where(i =>
    Has(i["category"], r.Query["category"]) && Has(i["dependency"]?["applicableModel"], r.Query["model"])).ToList(), r))
    .RequireHost("repo.prod.example", "repo.stage.example", "repo.dev.example");
app.MapGet("/software", (HttpRequest r) =>
{
    var k = cfg["apiKeys"]?[r.Host.Host];
    if (k == null || r.Headers["x-api-key"] != (string)k["key"] || r.Headers["x-api-secret"] != (string)k["secret"])
        return J(new { message = "Invalid API key or secret" }, 401);
    var items = Items("software", r).Where(i => new[] { "softwareType", "channel", "seriesName", "applicableVersion" }
        .All(f => Has(i[f], r.Query[f]))).ToList();
    return items.Count == 0 ? J(new { message = "Software not found" }, 404) : Page(items, r);
});
app.MapGet("/files/{name}", (string name) =>
{
    var path = Path.Combine(filesDir, name);
    var source = path[..^Path.GetExtension(path).Length];
    if (name != Path.GetFileName(name) || name.StartsWith('.')) return Results.NotFound();
    if (File.Exists(path)) return Results.File(path, "application/octet-stream");
    if (name.EndsWith(".sha256") && File.Exists(source))
        return Results.Text($"{Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(source)))}  {Path.GetFileName(source)}\n");
    if (name.EndsWith(".zip") && Directory.Exists(source))
    {
        var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(source, zip);
        return Results.File(zip.ToArray(), "application/zip", name);
    }
    if (name.EndsWith(".tar.gz") && Directory.Exists(path[..^7]))
    {
        var tgz = new MemoryStream();
        using (var gzip = new GZipStream(tgz, CompressionLevel.Optimal, true)) System.Formats.Tar.TarFile.CreateFromDirectory(path[..^7], gzip, false);
        return Results.File(tgz.ToArray(), "application/gzip", name);
    }
    return Results.NotFound();
});
app.MapGet("/repository/AmazonRootCA1.pem", () => Results.Text(caPem, "application/x-pem-file")).RequireHost("www.amazontrust.com");

// ---- Azure IoT Hub registry and DPS enrollments ----
JsonNode Sas(HttpRequest r, string list)
{
    var svc = cfg[list]?.AsArray().FirstOrDefault(s => string.Equals((string)s["hostName"], r.Host.Host, StringComparison.OrdinalIgnoreCase));
    var auth = r.Headers.Authorization.ToString();
    if (svc == null || !auth.StartsWith("SharedAccessSignature ")) return null;
    var p = auth[22..].Split('&').Select(x => x.Split('=', 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
    if (!p.TryGetValue("sr", out var sr) || !p.TryGetValue("sig", out var sig) || !p.TryGetValue("se", out var se)
        || p.GetValueOrDefault("skn") != (string)svc["keyName"] || !WebUtility.UrlDecode(sr).StartsWith(r.Host.Host, StringComparison.OrdinalIgnoreCase)
        || !long.TryParse(se, out var expiry) || expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
    var want = HMACSHA256.HashData(Convert.FromBase64String((string)svc["key"]), Encoding.UTF8.GetBytes(sr + "\n" + se));
    return Convert.ToBase64String(want) == WebUtility.UrlDecode(sig) ? svc : null;
}
var hubDevices = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase); // "{hub}/{deviceId}"
IResult HubError(int code, string error, string message) => J(new { Message = $"ErrorCode:{error};{message}", ExceptionMessage = "" }, code);
var hub = app.MapGroup("/devices/{id}").RequireHost("*.azure-devices.net");
hub.MapGet("", (HttpRequest r, string id) =>
{
    if (Sas(r, "iotHubs") == null) return HubError(401, "IotHubUnauthorizedAccess", "Unauthorized");
    lock (gate) return hubDevices.TryGetValue($"{r.Host.Host}/{id}", out var d) ? J(d) : HubError(404, "DeviceNotFound", $"Device {id} not registered");
});
// This stub answers 409 whenever the id exists, whereas IoT Hub updates an existing device when
// the PUT carries a matching If-Match etag. It also drops any keys or thumbprints sent in the body
// and always issues fresh symmetric keys, where the hub keeps the authentication it is given.
hub.MapPut("", async (HttpRequest r, string id) =>
{
    if (Sas(r, "iotHubs") == null) return HubError(401, "IotHubUnauthorizedAccess", "Unauthorized");
    var b = await Body(r);
    if ((string)b?["deviceId"] != id) return HubError(400, "ArgumentInvalid", "The deviceId in the body does not match the URL");
    var d = new JsonObject
    {
        ["deviceId"] = id, ["generationId"] = DateTime.UtcNow.Ticks.ToString(), ["etag"] = Key()[..12],
        ["connectionState"] = "Disconnected", ["status"] = "enabled", ["cloudToDeviceMessageCount"] = 0,
        ["authentication"] = new JsonObject { ["symmetricKey"] = new JsonObject { ["primaryKey"] = Key(), ["secondaryKey"] = Key() }, ["type"] = "sas" },
        ["capabilities"] = new JsonObject { ["iotEdge"] = (bool?)b["capabilities"]?["iotEdge"] ?? false },
    };
    lock (gate)
        if (!hubDevices.TryAdd($"{r.Host.Host}/{id}", d)) return HubError(409, "DeviceAlreadyExists", $"A device with ID '{id}' is already registered.");
    return J(d);
});
hub.MapDelete("", (HttpRequest r, string id) =>
{
    if (Sas(r, "iotHubs") == null) return HubError(401, "IotHubUnauthorizedAccess", "Unauthorized");
    var match = r.Headers.IfMatch.ToString().Trim('"');
    lock (gate)
    {
        if (!hubDevices.TryGetValue($"{r.Host.Host}/{id}", out var d)) return HubError(404, "DeviceNotFound", $"Device {id} not registered");
        if (match != "*" && match != (string)d["etag"]) return HubError(412, "PreconditionFailed", "If-Match does not match the device etag");
        hubDevices.Remove($"{r.Host.Host}/{id}");
    }
    return Results.NoContent();
});

app.MapGet("/statistics/devices", (HttpRequest r) =>
{
    if (Sas(r, "iotHubs") == null) return HubError(401, "IotHubUnauthorizedAccess", "Unauthorized");
    lock (gate)
    {
        var n = hubDevices.Keys.Count(k => k.StartsWith(r.Host.Host + "/", StringComparison.OrdinalIgnoreCase));
        return J(new { totalDeviceCount = n, enabledDeviceCount = n, disabledDeviceCount = 0 });
    }
}).RequireHost("*.azure-devices.net");

var enrollments = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase); // "{dps}/{registrationId}"
IResult DpsError(int code, string message) => J(new { errorCode = code, message }, code);
// Unlike the DPS service, this stub reads no query from the body and returns every enrollment of
// the host in one reply, with no continuation token.
app.MapPost("/enrollments/query", (HttpRequest r) =>
{
    if (Sas(r, "dps") == null) return DpsError(401, "Unauthorized");
    lock (gate) return J(enrollments.Where(e => e.Key.StartsWith(r.Host.Host + "/", StringComparison.OrdinalIgnoreCase)).Select(e => e.Value).ToList());
}).RequireHost("*.azure-devices-provisioning.net");
var dps = app.MapGroup("/enrollments/{id}").RequireHost("*.azure-devices-provisioning.net");
dps.MapGet("", (HttpRequest r, string id) =>
{
    if (Sas(r, "dps") == null) return DpsError(401, "Unauthorized");
    lock (gate) return enrollments.TryGetValue($"{r.Host.Host}/{id}", out var e) ? J(e) : DpsError(404, "Enrollment not found");
});
dps.MapPost("/attestationmechanism", (HttpRequest r, string id) =>
{
    if (Sas(r, "dps") == null) return DpsError(401, "Unauthorized");
    lock (gate) return enrollments.TryGetValue($"{r.Host.Host}/{id}", out var e) ? J(e["attestation"]) : DpsError(404, "Enrollment not found");
});
dps.MapPut("", async (HttpRequest r, string id) =>
{
    if (Sas(r, "dps") == null) return DpsError(401, "Unauthorized");
    var b = (await Body(r))?.AsObject();
    if ((string)b?["registrationId"] != id) return DpsError(400, "The registrationId in the body does not match the URL");
    var attestation = b["attestation"];
    var policy = (string)b["allocationPolicy"];
    if (policy != null && !new[] { "hashed", "geolatency", "static", "custom" }.Contains(policy.ToLowerInvariant()))
        return DpsError(400, $"Unknown allocationPolicy {policy}");
    if ((string)attestation?["type"] == "symmetricKey")
    {
        attestation["symmetricKey"] ??= new JsonObject();
        attestation["symmetricKey"]["primaryKey"] ??= Key();
        attestation["symmetricKey"]["secondaryKey"] ??= Key();
    }
    else if ((string)attestation?["type"] != "tpm" || string.IsNullOrEmpty((string)attestation["tpm"]?["endorsementKey"]))
        return DpsError(400, "The attestation needs type symmetricKey, or type tpm with an endorsementKey");
    b["etag"] = Key()[..12];
    b["provisioningStatus"] ??= "enabled";
    b["createdDateTimeUtc"] = DateTime.UtcNow.ToString("o");
    b["lastUpdatedDateTimeUtc"] = DateTime.UtcNow.ToString("o");
    lock (gate)
        if (!enrollments.TryAdd($"{r.Host.Host}/{id}", b)) return DpsError(409, "Enrollment already exists");
    return J(b);
});

// ---- AWS IoT ----
var iot = new Dictionary<string, Iot>(); // "{accountId}/{region}"
Iot AwsAuth(HttpContext c, byte[] body)
{
    var r = c.Request;
    var m = Regex.Match(r.Headers.Authorization.ToString(),
        @"^AWS4-HMAC-SHA256 Credential=(\w+)/(\d{8})/([\w-]+)/iot/aws4_request, ?SignedHeaders=([\w;-]+), ?Signature=([0-9a-f]{64})$");
    if (!m.Success) throw new AwsError(403, "MissingAuthenticationTokenException", "Missing or malformed Authorization header.");
    var account = cfg["aws"].AsArray().FirstOrDefault(a => (string)a["accessKeyId"] == m.Groups[1].Value)
        ?? throw new AwsError(403, "UnrecognizedClientException", "The security token included in the request is invalid.");
    string date = m.Groups[2].Value, region = m.Groups[3].Value, signed = m.Groups[4].Value, amzDate = r.Headers["x-amz-date"];
    if (!string.Equals(r.Host.Host, $"iot.{region}.amazonaws.com", StringComparison.OrdinalIgnoreCase))
        throw new AwsError(403, "InvalidSignatureException", "Credential should be scoped to a valid region.");
    if (!DateTime.TryParseExact(amzDate, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
        || !amzDate.StartsWith(date) || Math.Abs((DateTime.UtcNow - t).TotalMinutes) > 15)
        throw new AwsError(403, "InvalidSignatureException", "Signature expired or x-amz-date missing.");
    var target = c.Features.Get<IHttpRequestFeature>().RawTarget.Split('?', 2);
    var query = target.Length < 2 ? "" : string.Join("&", target[1].Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2)).Select(p => (k: Uri.EscapeDataString(Uri.UnescapeDataString(p[0])), v: Uri.EscapeDataString(Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""))))
        .OrderBy(p => p.k, StringComparer.Ordinal).ThenBy(p => p.v, StringComparer.Ordinal).Select(p => p.k + "=" + p.v));
    var canonical = $"{r.Method}\n{string.Join("/", target[0].Split('/').Select(Uri.EscapeDataString))}\n{query}\n"
        + string.Concat(signed.Split(';').Select(h => h + ":" + r.Headers[h].ToString().Trim() + "\n")) + $"\n{signed}\n{Convert.ToHexStringLower(SHA256.HashData(body))}";
    var key = Encoding.UTF8.GetBytes("AWS4" + (string)account["secretAccessKey"]);
    foreach (var part in new[] { date, region, "iot", "aws4_request" }) key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
    var toSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{date}/{region}/iot/aws4_request\n{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))}";
    if (Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign))) != m.Groups[5].Value)
        throw new AwsError(403, "InvalidSignatureException", "The request signature we calculated does not match the signature you provided.");
    lock (gate)
    {
        var id = (string)account["accountId"];
        if (!iot.TryGetValue($"{id}/{region}", out var s))
            iot[$"{id}/{region}"] = s = new Iot { Arn = $"arn:aws:iot:{region}:{id}", Endpoint = $"{account["endpointPrefix"]}.iot.{region}.amazonaws.com" };
        return s;
    }
}
void Aws(string method, string pattern, Func<HttpRequest, Iot, JsonNode, object> handle) =>
    app.MapMethods(pattern, [method], async (HttpContext c) =>
    {
        var body = new MemoryStream();
        await c.Request.Body.CopyToAsync(body);
        try
        {
            byte[] bytes = body.ToArray();
            var s = AwsAuth(c, bytes);
            JsonNode b;
            try { b = bytes.Length > 0 ? JsonNode.Parse(bytes) : null; }
            catch (JsonException) { throw new AwsError(400, "SerializationException", "The request body is not valid JSON."); }
            lock (gate) return J(handle(c.Request, s, b));
        }
        catch (AwsError e)
        {
            c.Response.Headers["x-amzn-ErrorType"] = e.Type;
            return J(new { message = e.Message }, e.Code);
        }
    }).RequireHost("*.amazonaws.com");
string Thing(HttpRequest r, Iot s) => s.Things.ContainsKey((string)r.RouteValues["name"]) ? (string)r.RouteValues["name"]
    : throw new AwsError(404, "ResourceNotFoundException", $"Thing {r.RouteValues["name"]} cannot be found.");
string Policy(Iot s, string name) => s.Policies.ContainsKey(name ?? "") ? name
    : throw new AwsError(404, "ResourceNotFoundException", $"Policy {name} cannot be found.");
string Principal(HttpRequest r, Iot s, string header) => s.Certs.Values.Any(x => (string)x["certificateArn"] == r.Headers[header]) ? r.Headers[header]
    : throw new AwsError(404, "ResourceNotFoundException", $"Principal {r.Headers[header]} cannot be found.");
JsonObject Cert(HttpRequest r, Iot s) => s.Certs.TryGetValue((string)r.RouteValues["id"], out var x) ? x
    : throw new AwsError(404, "ResourceNotFoundException", $"Certificate {r.RouteValues["id"]} cannot be found.");

Aws("GET", "/endpoint", (r, s, b) => new { endpointAddress = r.Query["endpointType"] == "iot:Data-ATS" ? s.Endpoint.Replace(".iot.", "-ats.iot.") : s.Endpoint });
// Returns every thing in one reply and never a nextToken, whereas AWS IoT splits ListThings into
// pages.
Aws("GET", "/things", (r, s, b) => new { things = s.Things.Values });
// The body is ignored, so attributes and a thing type sent with it are not stored, and a repeated
// name returns the existing thing. AWS IoT instead answers ResourceAlreadyExistsException when the
// repeat asks for a different configuration.
Aws("POST", "/things/{name}", (r, s, b) =>
{
    var name = (string)r.RouteValues["name"];
    if (!Regex.IsMatch(name, "^[a-zA-Z0-9:_-]{1,128}$")) throw new AwsError(400, "InvalidRequestException", $"Invalid thing name {name}.");
    if (!s.Things.TryGetValue(name, out var t))
        s.Things[name] = t = new JsonObject { ["thingName"] = name, ["thingArn"] = $"{s.Arn}:thing/{name}", ["thingId"] = Guid.NewGuid().ToString(), ["attributes"] = new JsonObject(), ["version"] = 1 };
    return new { thingName = name, thingArn = (string)t["thingArn"], thingId = (string)t["thingId"] };
});
Aws("POST", "/keys-and-certificate", (r, s, b) =>
{
    // The certificate is self-signed here, whereas AWS IoT issues it from its own certificate
    // authority. The returned key pair also lacks the PublicKey that AWS IoT includes.
    var (pem, key, id) = NewCert("AWS IoT Certificate");
    var arn = $"{s.Arn}:cert/{id}";
    s.Certs[id] = new JsonObject { ["certificateArn"] = arn, ["certificateId"] = id, ["status"] = r.Query["setAsActive"] == "true" ? "ACTIVE" : "INACTIVE", ["creationDate"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
    return new { certificateArn = arn, certificateId = id, certificatePem = pem, keyPair = new { PrivateKey = key } };
});
Aws("PUT", "/things/{name}/principals", (r, s, b) => { s.ThingPrincipals.Add((Thing(r, s), Principal(r, s, "x-amzn-principal"))); return new { }; });
Aws("GET", "/things/{name}/principals", (r, s, b) => new { principals = s.ThingPrincipals.Where(p => p.Item1 == Thing(r, s)).Select(p => p.Item2) });
Aws("DELETE", "/things/{name}/principals", (r, s, b) => { s.ThingPrincipals.Remove((Thing(r, s), r.Headers["x-amzn-principal"].ToString())); return new { }; });
Aws("GET", "/policy-principals", (r, s, b) =>
{
    var name = Policy(s, r.Headers["x-amzn-iot-policy"]);
    return new { principals = s.PolicyPrincipals.Where(p => p.Item1 == name).Select(p => p.Item2) };
});
Aws("GET", "/certificates", (r, s, b) => new { certificates = s.Certs.Values });
Aws("PUT", "/certificates/{id}", (r, s, b) =>
{
    var status = (string)r.Query["newStatus"];
    if (status is not ("ACTIVE" or "INACTIVE" or "REVOKED")) throw new AwsError(400, "InvalidRequestException", $"Invalid newStatus {status}.");
    Cert(r, s)["status"] = status;
    return new { };
});
Aws("DELETE", "/certificates/{id}", (r, s, b) =>
{
    var c = Cert(r, s);
    var arn = (string)c["certificateArn"];
    if ((string)c["status"] == "ACTIVE") throw new AwsError(409, "CertificateStateException", "The certificate is active; deactivate it before deleting it.");
    if (s.ThingPrincipals.Any(p => p.Item2 == arn) || s.PolicyPrincipals.Any(p => p.Item2 == arn))
        throw new AwsError(409, "DeleteConflictException", "The certificate is still attached to a thing or a policy.");
    s.Certs.Remove((string)c["certificateId"]);
    return new { };
});
// The marker is ignored and no nextMarker is returned, whereas AWS IoT pages ListPolicies.
Aws("GET", "/policies", (r, s, b) => new { policies = s.Policies.Keys.Select(n => new { policyName = n, policyArn = $"{s.Arn}:policy/{n}" }) });
Aws("POST", "/policies/{policy}", (r, s, b) =>
{
    var name = (string)r.RouteValues["policy"];
    var document = (string)b?["policyDocument"];
    if (s.Policies.ContainsKey(name)) throw new AwsError(409, "ResourceAlreadyExistsException", $"Policy {name} already exists.");
    try { JsonNode.Parse(document ?? ""); }
    catch (JsonException) { throw new AwsError(400, "MalformedPolicyException", "The policy document is not valid JSON."); }
    s.Policies[name] = document;
    return new { policyName = name, policyArn = $"{s.Arn}:policy/{name}", policyDocument = document, policyVersionId = "1" };
});
Aws("PUT", "/principal-policies/{policy}", (r, s, b) =>
{
    s.PolicyPrincipals.Add((Policy(s, (string)r.RouteValues["policy"]), Principal(r, s, "x-amzn-iot-principal")));
    return new { };
});
Aws("DELETE", "/principal-policies/{policy}", (r, s, b) =>
{
    s.PolicyPrincipals.Remove((Policy(s, (string)r.RouteValues["policy"]), r.Headers["x-amzn-iot-principal"].ToString()));
    return new { };
});

app.Run();

static IResult J(object o, int code = 200) => Results.Text(JsonSerializer.Serialize(o, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), "application/json", null, code);
static async Task<JsonNode> Body(HttpRequest r)
{
    try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()); }
    catch (JsonException) { return null; }
}
// A query value matches an item field that is absent, equal, or (for a list) contained; an empty value matches all.
static bool Has(JsonNode field, string value) => string.IsNullOrEmpty(value) || field == null
    || (field is JsonArray a ? a.Any(x => (string)x == value) : (string)field == value);
static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
// A new RSA key and a self-signed certificate for it: (certificate PEM, private key PEM, SHA-256 of the DER in hex).
static (string, string, string) NewCert(string commonName)
{
    using var rsa = RSA.Create(2048);
    using var cert = new CertificateRequest("CN=" + commonName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
    return (cert.ExportCertificatePem(), rsa.ExportRSAPrivateKeyPem(), Convert.ToHexStringLower(SHA256.HashData(cert.RawData)));
}

class Iot
{
    public string Arn, Endpoint;
    public Dictionary<string, JsonObject> Things = new(), Certs = new();
    public Dictionary<string, string> Policies = new();
    public HashSet<(string, string)> ThingPrincipals = new(), PolicyPrincipals = new();
}
class AwsError(int code, string type, string message) : Exception(message)
{
    public int Code = code;
    public string Type = type;
}
