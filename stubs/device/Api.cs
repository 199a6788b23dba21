// Stand-in for the device's HTTPS REST API: the paths, bodies and fields that the project's code calls.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class Api
{
    static readonly string[] Open = { "/api/_/welcome", "/api/v1/auth", "/api/v1/login" };

    public static IResult Data(JToken data) => Json(new JObject { ["data"] = data });

    public static IResult Json(JToken body, int status = 200) => Results.Text(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

    public static IResult Error(int code, string message) => Json(new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }, code);

    static IResult List(JArray items) => Json(new JObject { ["count"] = items.Count, ["data"] = items });

    static async Task<JToken> Body(HttpRequest request)
    {
        string text = await new StreamReader(request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
    }

    static async Task<JObject> Object(HttpRequest request) => await Body(request) as JObject ?? throw new Fail(400, "A JSON object is required");

    static async Task<(string name, byte[] data)> Upload(HttpRequest request, string field = "file")
    {
        if (!request.HasFormContentType)
        {
            throw new Fail(400, "A multipart form with a file is required");
        }
        var form = await request.ReadFormAsync();
        var file = form.Files[field] ?? throw new Fail(400, $"The form has no part '{field}'");
        using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        return (file.FileName, stream.ToArray());
    }

    static JObject Section(string name) => (JObject)Dev.Cfg[name];

    static JObject ById(JToken list, JToken id, string what) =>
        list.Children<JObject>().FirstOrDefault(item => JToken.DeepEquals(item["id"], id)) ?? throw new Fail(400, $"{what} {id} does not exist");

    static void Need(bool condition, string message)
    {
        if (!condition)
        {
            throw new Fail(400, message);
        }
    }

    /// <summary>Answers 503 while rebooting, 401 without a valid token, and turns refusals into error bodies. One call at a time.</summary>
    public static async Task Guard(HttpContext context, Func<Task> next)
    {
        string path = context.Request.Path.Value ?? "";
        await Dev.Gate.WaitAsync();
        try
        {
            if (Dev.Rebooting)
            {
                await Error(503, "The device is restarting").ExecuteAsync(context);
                return;
            }
            string header = context.Request.Headers.Authorization.ToString();
            string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
            if (!Open.Contains(path) && !Dev.Tokens.ContainsKey(token))
            {
                await Error(401, "Unauthorized").ExecuteAsync(context);
                return;
            }
            await next();
            if (context.Response.StatusCode == 404 && !context.Response.HasStarted)
            {
                await Error(404, "No such API: " + context.Request.Method + " " + path).ExecuteAsync(context);
            }
        }
        catch (Fail fail)
        {
            await Error(fail.Code, fail.Message).ExecuteAsync(context);
        }
        catch (JsonException ex)
        {
            await Error(400, "Invalid JSON: " + ex.Message).ExecuteAsync(context);
        }
        finally
        {
            Dev.Gate.Release();
        }
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/_/welcome", () => Data(JObject.FromObject(new
        {
            modelName = Conf.Model, state = "normal", stateInternal = "ready", message = "",
            eulaAccepted = Dev.EulaAccepted ? "true" : "false", systemUseNotification = "false", systemUseText = ""
        })));
        app.MapPost("/api/v1/auth", Login);
        app.MapPost("/api/v1/login", Login);
        app.MapPut("/api/v1/users/me/password", async (HttpRequest r) =>
        {
            var body = await Object(r);
            string me = Dev.Tokens[r.Headers.Authorization.ToString()[7..]];
            string oldPassword = (string)body["oldPassword"], newPassword = (string)body["newPassword"];
            Need(me == Conf.User ? Dev.CheckPassword(oldPassword) : Dev.CheckSystemPassword(me, oldPassword, out _), "The old password is incorrect");
            Need(!string.IsNullOrEmpty(newPassword) && !newPassword.Contains(':') && !newPassword.Contains('\n'), "The new password is not valid");
            Need(newPassword != oldPassword, "The same password is not allowed");
            if (me == Conf.User)
            {
                Dev.SetPassword(newPassword);
                Dev.MustChange = false;
            }
            else
            {
                Dev.SetSystemPassword(me, newPassword);
            }
            return Data(new JObject { ["name"] = me, ["changedPasswordAt"] = Dev.Now() });
        });

        app.MapGet("/api/v1/device/general", () => Data(Dev.General()));
        app.MapPatch("/api/v1/device/general", async (HttpRequest r) =>
        {
            var body = await Object(r);
            if (body["hostName"] is JToken host && host.Type != JTokenType.Null)
            {
                Need(Regex.IsMatch((string)host, "^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$"), $"'{host}' is not a valid host name");
                Dev.Cfg["general"]["hostName"] = (string)host;
            }
            if (body["description"] is JToken description && description.Type != JTokenType.Null)
            {
                Dev.Cfg["general"]["description"] = (string)description;
            }
            return Data(Dev.General());
        });

        app.MapGet("/api/v1/device/network/overall", () => Data(Section("network").DeepClone()));
        app.MapPut("/api/v1/device/network/overall", async (HttpRequest r) =>
        {
            var body = await Object(r);
            var network = (JObject)Section("network").DeepClone();
            string type = r.Query["type"];
            foreach (string kind in new[] { "ethernets", "cellulars", "wifis" })
            {
                if ((type == null || type == kind) && body[kind] is JArray items)
                {
                    foreach (JObject item in items.Children<JObject>())
                    {
                        SetInterface(ById(network[kind], item["id"], "Interface"), item);
                    }
                }
            }
            if (type == null && body["route"] is JObject route)
            {
                var names = network["ethernets"].Concat(network["cellulars"]).Concat(network["wifis"]).Select(i => (string)i["displayName"]).ToList();
                var priority = route["priorityList"] as JArray ?? (JArray)network["route"]["priorityList"];
                Need(priority.All(p => names.Contains((string)p)), "The route priority list names an unknown interface");
                string first = priority.Count > 0 ? (string)priority[0] : "";
                string preferred = (string)route["default"] ?? first;
                Need(preferred == "" || names.Contains(preferred), $"The default route '{preferred}' names an unknown interface");
                network["route"] = new JObject { ["default"] = preferred, ["priorityList"] = priority.DeepClone() };
            }
            Dev.Cfg["network"] = network;
            return Data(network.DeepClone());
        });
        app.MapGet("/api/v1/system/connection-manager", () => Data(Section("connectionManager").DeepClone()));
        app.MapPut("/api/v1/system/connection-manager", (HttpRequest r) =>
        {
            var manager = Section("connectionManager");
            if (r.Query["reset-default"] == "true")
            {
                var defaults = Dev.Defaults();
                Dev.Cfg["connectionManager"] = defaults["connectionManager"];
                Dev.Cfg["network"] = defaults["network"];
            }
            else if (r.Query.ContainsKey("log-level"))
            {
                string level = r.Query["log-level"];
                Need(Regex.IsMatch(level ?? "", "^[A-Za-z]+$"), $"'{level}' is not a log level");
                manager["logLevel"] = level;
            }
            else if (r.Query["enable"] == "true" || r.Query["disable"] == "true")
            {
                manager["enable"] = r.Query["enable"] == "true";
            }
            else
            {
                throw new Fail(400, "Nothing to change: give log-level, enable, disable or reset-default");
            }
            return Data(Section("connectionManager").DeepClone());
        });

        MapSection(app, "/api/v1/system/snmp", "snmp", "PATCH");
        MapSection(app, "/api/v1/system/sshserver", "sshserver", "PATCH");
        MapSection(app, "/api/v1/system/provision", "provision", "PUT");
        MapSection(app, "/api/v1/azure-iotedge", "azureIotedge", "PATCH");
        MapSection(app, "/api/v1/azure-device", "azureDevice", "PUT");
        MapSection(app, "/api/v1/dlm", "dlm", "PATCH");
        app.MapPut("/api/v1/system/services/provisionschedule/{action}", (string action) =>
        {
            Need(action == "enable" || action == "disable", "The action is enable or disable");
            Section("provision")["schedule"]["enable"] = action == "enable";
            return Data(Section("provision").DeepClone());
        });

        app.MapGet("/api/v1/device/serials", () => List((JArray)Dev.Cfg["serials"].DeepClone()));
        app.MapPatch("/api/v1/device/serials", async (HttpRequest r) =>
        {
            var items = await Body(r) as JArray ?? throw new Fail(400, "A JSON array of serial ports is required");
            var serials = (JArray)Dev.Cfg["serials"].DeepClone();
            foreach (JObject item in items.Children<JObject>())
            {
                SetSerialPort(ById(serials, item["id"], "Serial port"), item);
            }
            Dev.Cfg["serials"] = serials;
            return List((JArray)serials.DeepClone());
        });
        app.MapGet("/api/v1/device/io/di", () => List((JArray)Dev.Cfg["di"].DeepClone()));
        app.MapPut("/api/v1/device/io", async (HttpRequest r) =>
        {
            var body = await Object(r);
            var di = (JArray)Dev.Cfg["di"].DeepClone();
            foreach (JObject item in (body["di"] as JArray ?? new JArray()).Children<JObject>())
            {
                var port = ById(di, item["id"], "Digital input");
                string edge = (string)item["edge"] ?? (string)port["edge"];
                Need(new[] { "none", "rising", "falling", "both" }.Contains(edge), $"'{edge}' is not an edge (none, rising, falling, both)");
                item.Remove("id");
                Dev.Merge(port, item);
                if (edge == "none")
                {
                    port["hookFileName"] = "";
                    port["hookFileContent"] = "";
                }
            }
            Dev.Cfg["di"] = di;
            return Data(new JObject { ["di"] = di.DeepClone(), ["do"] = new JArray() });
        });
        app.MapGet("/api/v1/device/buttons", () => List((JArray)Dev.Cfg["buttons"].DeepClone()));
        app.MapPatch("/api/v1/device/buttons/{name}", async (string name, HttpRequest r) =>
        {
            var body = await Object(r);
            var button = Dev.Cfg["buttons"].Children<JObject>().FirstOrDefault(b => (string)b["name"] == name) ?? throw new Fail(404, $"Button {name} does not exist");
            body.Remove("name");
            Dev.Merge(button, body);
            return Data(button.DeepClone());
        });

        app.MapGet("/api/v1/device/firewall/user/inbounds", (HttpRequest r) =>
        {
            string type = r.Query["type"];
            Need(!string.IsNullOrEmpty(type), "The type of the rules is required");
            return List((JArray)(Section("firewall")[type] ?? new JArray()).DeepClone());
        });
        app.MapPost("/api/v1/device/firewall/user/inbounds", async (HttpRequest r) =>
        {
            string type = r.Query["type"];
            Need(!string.IsNullOrEmpty(type), "The type of the rules is required");
            var items = await Body(r) as JArray ?? throw new Fail(400, "A JSON array of rules is required");
            var rules = r.Query["override"] == "true" ? new JArray() : (JArray)(Section("firewall")[type] ?? new JArray()).DeepClone();
            foreach (JObject item in items.Children<JObject>())
            {
                var rule = (JObject)item.DeepClone();
                rule.Remove("type");
                rule["id"] = rules.Count + 1;
                rules.Add(rule);
            }
            Section("firewall")[type] = rules;
            return List((JArray)rules.DeepClone());
        });

        app.MapGet("/api/v1/device/leds", () => Data(Section("leds").DeepClone()));
        app.MapPut("/api/v1/device/leds", async (HttpRequest r) =>
        {
            var body = await Object(r);
            var leds = Section("leds");
            foreach (var led in body.Properties())
            {
                Need(leds[led.Name] != null, $"LED {led.Name} does not exist");
                string mode = (string)led.Value["mode"];
                Need(new[] { "on", "off", "blink" }.Contains(mode), $"'{mode}' is not an LED mode (on, off, blink)");
            }
            Dev.Merge(leds, body);
            return Data(leds.DeepClone());
        });

        app.MapPut("/api/v1/system/reboot", async (HttpRequest r) =>
        {
            var body = await Body(r) as JObject ?? new JObject();
            var reboot = Section("reboot");
            if (body["enableScheduler"] != null)
            {
                reboot["enableScheduler"] = body["enableScheduler"];
                reboot["cronSchedule"] = body["cronSchedule"] ?? reboot["cronSchedule"];
            }
            if ((bool?)body["now"] == true)
            {
                Dev.Reboot();
            }
            return Data(reboot.DeepClone());
        });
        app.MapPut("/api/v1/system/reset-default", (HttpRequest r) =>
        {
            Need(r.Query["mode"] == "factory", "The reset mode is factory");
            Dev.FactoryReset();
            return Data(new JObject { ["mode"] = "factory" });
        });
        app.MapPut("/api/v1/system/install-image", async (HttpRequest r) =>
        {
            var body = await Object(r);
            string image = (string)body["imageName"];
            Need(!string.IsNullOrWhiteSpace(image), "The image name is required");
            var version = Regex.Match(image, @"\d+(\.\d+)+");
            if (version.Success)
            {
                Dev.Cfg["general"]["firmwareVersion"] = version.Value;
            }
            Dev.Cfg["general"]["imageVersion"] = Path.GetFileNameWithoutExtension(image);
            Dev.Reboot();
            return Data(new JObject { ["imageName"] = image, ["approach"] = body["approach"] });
        });

        MapArchive(app, "backup");
        MapArchive(app, "snapshot");
        app.MapPost("/api/v1/system/backup/restore", async (HttpRequest r) =>
        {
            if (r.Query.ContainsKey("upload"))
            {
                var (_, data) = await Upload(r);
                Need(data.Length <= Dev.Free(), "Not enough storage for the backup file");
                var settings = Dev.ReadArchive(data, "backup");
                Dev.Backup = new Stored(data, Dev.Now());
                Dev.ApplySettings(settings);
            }
            else
            {
                Need(Dev.Backup != null, "no backup file");
                Dev.ApplySettings(Dev.ReadArchive(Dev.Backup.Data, "backup"));
            }
            Dev.Reboot();
            return Data(Status(Dev.Backup));
        });
        app.MapPost("/api/v1/system/snapshot/restore", () =>
        {
            Need(Dev.Snapshot != null, "no snapshot");
            Dev.Cfg = Dev.ReadArchive(Dev.Snapshot.Data, "snapshot");
            Dev.DiscoveryChanged((bool)Dev.Cfg["provision"]["enable"]);
            Dev.Reboot();
            return Data(Status(Dev.Snapshot));
        });

        app.MapGet("/api/v1/system/configuration", (HttpRequest r) =>
        {
            Need(r.Query["action"] == "download", "The action is download");
            bool encrypt = r.Query["encryption"] == "true";
            string password = r.Headers["password"];
            Need(!encrypt || !string.IsNullOrEmpty(password), "A password is required for an encrypted export");
            return Results.File(Dev.ExportConfiguration(encrypt, password), "application/octet-stream", $"{Conf.Model}-configuration.tar.gz");
        });
        app.MapPut("/api/v1/system/configuration", async (HttpRequest r) =>
        {
            Need(r.Query["action"] == "upload", "The action is upload");
            var (name, data) = await Upload(r);
            var content = Dev.ReadConfiguration(data, r.Headers["password"]);
            Need((string)content["model"] == Conf.Model, $"The configuration was exported from model {content["model"]}, not from {Conf.Model}");
            var current = new JObject { ["model"] = Conf.Model, ["tpeversion"] = Dev.Cfg["general"]["thingsproVersion"] };
            Dev.ApplySettings((JObject)content["settings"]);
            return Data(new JObject
            {
                ["fileName"] = name, ["fileSize"] = data.Length,
                ["diff"] = new JObject { ["imported"] = new JObject { ["model"] = content["model"], ["tpeversion"] = content["tpeversion"] }, ["current"] = current }
            });
        });

        app.MapPost("/api/v1/dlm", async (HttpRequest r) =>
        {
            var body = await Object(r);
            Need(((string)body["cert"] ?? "").Contains("BEGIN CERTIFICATE"), "The certificate is not a PEM certificate");
            Need(((string)body["key"] ?? "").Contains("PRIVATE KEY"), "The key is not a PEM private key");
            Dev.Files["dlm/" + ((string)body["certFilename"] ?? "device.crt")] = Encoding.UTF8.GetBytes((string)body["cert"]);
            Dev.Files["dlm/" + ((string)body["keyFilename"] ?? "device.key")] = Encoding.UTF8.GetBytes((string)body["key"]);
            body.Remove("cert");
            body.Remove("key");
            var dlm = Section("dlm");
            Dev.Merge(dlm, body);
            dlm["connection"]["enable"] = dlm["enable"];
            dlm["connection"]["retryDelaySec"] = dlm["retryDelaySec"];
            return Data(dlm.DeepClone());
        });
        app.MapGet("/api/v1/aws", () => Data(Section("aws").DeepClone()));
        app.MapPut("/api/v1/aws", async (HttpRequest r) =>
        {
            Need(r.HasFormContentType, "A multipart form is required");
            var form = await r.ReadFormAsync();
            string provisioning = form["provisioning"];
            if (string.IsNullOrEmpty(provisioning) && form.Files["provisioning"] is IFormFile part)
            {
                provisioning = await new StreamReader(part.OpenReadStream()).ReadToEndAsync();
            }
            var body = JToken.Parse(string.IsNullOrEmpty(provisioning) ? "null" : provisioning) as JObject ?? throw new Fail(400, "The provisioning part is missing");
            var settings = body["provisioning"] as JObject ?? body;
            string[] fields = { "caCertFile", "caPkFile", "rootCaCertFile" };
            foreach (string field in fields)
            {
                var file = form.Files[field] ?? throw new Fail(400, $"The file {field} is missing");
                using var stream = new MemoryStream();
                await file.CopyToAsync(stream);
                Dev.Files["aws/" + field] = stream.ToArray();
            }
            var aws = Section("aws");
            aws["provisioning"] = settings.DeepClone();
            aws["files"] = new JObject(fields.Select(f => new JProperty(f, new JObject { ["name"] = form.Files[f].FileName, ["size"] = Dev.Files["aws/" + f].Length })));
            return Data(aws.DeepClone());
        });

        app.MapGet("/api/v1/upgrades", () => List(new JArray(Dev.Upgrades.Select(u => u.DeepClone()))));
        app.MapPost("/api/v1/upgrades", async (HttpRequest r) =>
        {
            var (name, data) = await Upload(r);
            Need(data.Length > 0, "The upgrade file is empty");
            Need(data.Length <= Dev.Free(), "Not enough storage for the upgrade file");
            int id = Dev.Upgrades.Count + 1;
            var upgrade = JObject.FromObject(new { id, fileName = name, size = data.Length, state = "ready", progress = 0, createdAt = Dev.Now(), completedAt = "", message = "" });
            Dev.Upgrades.Add(upgrade);
            Dev.UpgradeFiles[id] = data;
            return Data(upgrade.DeepClone());
        });
        app.MapPut("/api/v1/upgrades/{id:int}/start", async (int id, HttpRequest r) =>
        {
            var body = await Body(r) as JObject ?? new JObject();
            var upgrade = Dev.Upgrades.FirstOrDefault(u => (int)u["id"] == id) ?? throw new Fail(404, $"Upgrade {id} does not exist");
            Need(((string)body["action"] ?? "start") == "start", "The action is start");
            Need((string)upgrade["state"] == "ready", $"Upgrade {id} is {upgrade["state"]}");
            upgrade["state"] = "running";
            bool delete = (bool?)body["deleteFileAfterInstallComplete"] ?? false;
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(Conf.UpgradeSeconds));
                await Dev.Gate.WaitAsync();
                try
                {
                    string version = PackageVersion((string)upgrade["fileName"]);
                    upgrade["state"] = version != null ? "succeed" : "failed";
                    upgrade["message"] = version != null ? "Installed " + version : "The file is not a software package";
                    upgrade["progress"] = 100;
                    upgrade["completedAt"] = Dev.Now();
                    if (version != null)
                    {
                        Dev.Cfg["general"]["thingsproVersion"] = version;
                        Dev.Cfg["general"]["softwareVersion"] = version;
                    }
                    if (delete)
                    {
                        Dev.UpgradeFiles.Remove(id);
                    }
                }
                finally
                {
                    Dev.Gate.Release();
                }
            });
            return Data(upgrade.DeepClone());
        });
        app.MapPut("/api/v1/system/update", async (HttpRequest r) =>
        {
            var (name, data) = await Upload(r);
            string version = PackageVersion(name);
            Need(data.Length > 0 && version != null, "The file is not a software package");
            Dev.Cfg["general"]["thingsproVersion"] = version;
            Dev.Cfg["general"]["softwareVersion"] = version;
            Dev.Reboot();
            return Data(new JObject { ["fileName"] = name, ["size"] = data.Length, ["version"] = version });
        });
    }

    /// <summary>The device account (in memory, kept equal to the OS account), or the new-device account, which the OS checks.</summary>
    static async Task<IResult> Login(HttpRequest r)
    {
        var body = await Object(r);
        string name = (string)body["name"] ?? (string)body["email"], password = (string)body["password"];
        bool mustChange = Dev.MustChange;
        bool ok = name == Conf.User ? Dev.CheckPassword(password) : name == Conf.NewUser && Dev.CheckSystemPassword(name, password, out mustChange);
        if (!ok)
        {
            return Error(401, "Incorrect username or password");
        }
        if ((bool?)body["acceptEULA"] == true)
        {
            Dev.EulaAccepted = true;
        }
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Dev.Tokens[token] = name;
        return Data(JObject.FromObject(new
        {
            token,
            user = new
            {
                id = name == Conf.User ? 1 : 2, name, email = "", description = "device account", isActive = "true", createdAt = "2026-01-01T00:00:00Z",
                loginAt = Dev.Now(), expiredAfter = "", changedPasswordAt = name == Conf.User ? Dev.ChangedPasswordAt : "", flag = mustChange ? "[passwordMustChange]" : "",
                lastReadLogID = 0, remindPasswordExpiredAfter = "", roles = new[] { new { id = 1, name = "admin" } }, permissions = new[] { "*" }
            }
        }));
    }

    /// <summary>GET answers the section; the write method merges the body into it.</summary>
    static void MapSection(WebApplication app, string path, string key, string method)
    {
        app.MapGet(path, () => Data(Section(key).DeepClone()));
        app.MapMethods(path, new[] { method }, async (HttpRequest r) =>
        {
            var section = Section(key);
            bool discovery = key == "provision" && (bool)section["enable"];
            Dev.Merge(section, await Object(r));
            if (key == "azureIotedge")
            {
                section["iotedge"]["status"] = (bool?)section["provisioning"]["enable"] == true ? "running" : "stopped";
            }
            if (key == "provision" && (bool)section["enable"] != discovery)
            {
                Dev.DiscoveryChanged((bool)section["enable"]);
            }
            return Data(section.DeepClone());
        });
    }

    /// <summary>Backup or snapshot: status, estimate, create, delete, download.</summary>
    static void MapArchive(WebApplication app, string kind)
    {
        Stored Get() => kind == "backup" ? Dev.Backup : Dev.Snapshot;
        void Set(Stored value)
        {
            if (kind == "backup") Dev.Backup = value; else Dev.Snapshot = value;
        }
        app.MapGet("/api/v1/system/" + kind, (HttpRequest r) =>
        {
            if (r.Query["download"] == "true")
            {
                var stored = Get() ?? throw new Fail(404, "no " + kind + " file");
                return Results.File(stored.Data, "application/x-tar", $"{stored.CreateTime.Replace(":", "")}-{Conf.Model}-{kind}.tar");
            }
            return Data(Status(Get()));
        });
        // free storage, with the room of the file that a new one replaces
        long Room() => Dev.Free() + (Get()?.Data.Length ?? 0);
        app.MapGet("/api/v1/system/" + kind + "/estimate", () => Data(new JObject
        {
            ["estimationSizeMB"] = Dev.EstimateMB(kind), ["availableSizeMB"] = (Room() >> 20).ToString()
        }));
        app.MapPost("/api/v1/system/" + kind, () =>
        {
            string createTime = Dev.Now();
            byte[] data = Dev.Archive(kind, createTime);
            Need(data.Length <= Room(), "Insufficient storage for the " + kind);
            Set(new Stored(data, createTime));
            return Data(Status(Get()));
        });
        app.MapDelete("/api/v1/system/" + kind, () =>
        {
            Need(Get() != null, "no " + kind + " file");
            Set(null);
            return Data(Status(null));
        });
    }

    static JObject Status(Stored stored) => new JObject
    {
        ["size"] = stored == null ? null : Dev.SizeText(stored.Data.Length), ["createTime"] = stored?.CreateTime ?? "", ["status"] = "idle"
    };

    /// <summary>Version of a package file named like name_1.2.3-45_arch.deb.</summary>
    static string PackageVersion(string fileName)
    {
        var match = Regex.Match(Path.GetFileName(fileName ?? ""), @"_(\d+(?:\.\d+)+(?:-\d+)?)(?:_[^_]+)?\.deb$");
        return match.Success ? match.Groups[1].Value : null;
    }

    static void SetInterface(JObject current, JObject item)
    {
        int id = (int)current["id"];
        var request = (JObject)item.DeepClone();
        foreach (string fixedField in new[] { "id", "name", "displayName", "mac", "status", "linkSpeed", "ip", "netmask", "gateway", "dns", "ipv6Address", "ipv4Method", "ipv6Method" })
        {
            request.Remove(fixedField);
        }
        string mode = (string)request["mode"];
        Need(mode == null || new[] { "wan", "lan", "bridge" }.Contains(mode), $"'{mode}' is not an interface mode (wan, lan, bridge)");
        if (request["profiles"] is JArray)
        {
            current["profiles"] = new JArray();
        }
        Dev.Merge(current, request);
        var profile = current["profiles"]?.Children<JObject>().FirstOrDefault(p => (bool?)p["activate"] == true) ?? current["profiles"]?.Children<JObject>().FirstOrDefault();
        if (profile == null)
        {
            return;
        }
        string ipv4Method = (string)profile["ipv4Method"] ?? (string)current["ipv4Method"];
        current["ipv4Method"] = ipv4Method;
        current["ipv6Method"] = (string)profile["ipv6Method"] ?? (string)current["ipv6Method"];
        if (ipv4Method == "static")
        {
            foreach (string field in new[] { "ip", "netmask" })
            {
                Need(IPAddress.TryParse((string)profile[field], out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork, $"'{profile[field]}' is not an IPv4 {field}");
            }
            current["ip"] = profile["ip"];
            current["netmask"] = profile["netmask"];
            current["gateway"] = profile["gateway"] ?? "";
            current["dns"] = profile["dns"]?.DeepClone() ?? new JArray();
        }
        else if (ipv4Method == "dhcp")
        {
            current["ip"] = Dev.DhcpAddress(id);
            current["netmask"] = Dev.DhcpAddress(id) == "" ? "" : Conf.Netmask;
        }
        current["status"] = (bool?)current["enable"] == false ? "disabled" : (int)current["linkSpeed"] > 0 ? "connected" : "disconnected";
    }

    static void SetSerialPort(JObject port, JObject item)
    {
        var caps = port["capabilities"];
        string mode = (string)item["mode"] ?? (string)port["mode"], parity = (string)item["parity"] ?? (string)port["parity"];
        int baud = (int?)item["baudRate"] ?? (int)port["baudRate"], dataBits = (int?)item["dataBits"] ?? (int)port["dataBits"], stopBits = (int?)item["stopBits"] ?? (int)port["stopBits"];
        Need(caps["mode"].Values<string>().Contains(mode), $"Serial port {port["id"]}: mode '{mode}' is not supported");
        Need(baud >= (int)caps["baudRate"]["range"][0] && baud <= (int)caps["baudRate"]["range"][1], $"Serial port {port["id"]}: baud rate {baud} is out of range");
        Need(caps["parities"].Values<string>().Contains(parity), $"Serial port {port["id"]}: parity '{parity}' is not supported");
        Need(caps["dataBits"].Values<int>().Contains(dataBits), $"Serial port {port["id"]}: {dataBits} data bits are not supported");
        Need(caps["stopBits"].Values<int>().Contains(stopBits), $"Serial port {port["id"]}: {stopBits} stop bits are not supported");
        port["mode"] = mode;
        port["parity"] = parity;
        port["baudRate"] = baud;
        port["dataBits"] = dataBits;
        port["stopBits"] = stopBits;
        if (item["device"] is JValue device && device.Type == JTokenType.String)
        {
            port["device"] = device;
        }
        if (item["flowControl"] is JValue flow && flow.Type == JTokenType.String)
        {
            Need(caps["flowControl"].Values<string>().Contains((string)flow), $"Serial port {port["id"]}: flow control '{flow}' is not supported");
            port["flowControl"] = flow;
        }
    }

}
