using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Selmeria.Utility;

namespace Selmeria.Tests;

/// <summary>
/// The plan jobs of ConfigurationAPITest (QO-1 .. QO-12), reviewed and applied to the device
/// stand-in, which the request names by its address and account.
/// </summary>
public class QuickOnPlanTests
{
    private const string Gateway = "[::1]:8444", Model = "AIG-101", Serial = "AIG101A0001";
    private readonly HttpClient client = Programs.QuickOn.CreateClient();

    /// <summary>
    /// The body of a review or apply: the device account to log in with and the addresses of the
    /// devices to provision.
    /// </summary>
    private static object Devices(params string[] addresses) => new { tpeDeviceAccount = new { userName = SwiftDevice.User, password = SwiftDevice.Password }, provisioningDevices = addresses };

    /// <summary>POST plan (every task off unless given); waits until the zip is made.</summary>
    private async Task<string> CreatePlan(string name, string password = "pw",
        string softwareUpgrade = "{\"enable\":false,\"isLocal\":true,\"auto\":false,\"url\":\"\",\"softwareUpgradeFileName\":\"\"}",
        string cloudService = "{\"enable\":false,\"serviceType\":\"\",\"post\":{}}", string model = Model,
        string configuration = "{\"enable\":false,\"password\":\"\",\"configurationFileName\":\"\"}",
        string security = "{\"disableProvisionService\":false,\"newPassword\":\"\"}", string linuxCommand = null, params (string field, string name, byte[] data)[] files)
    {
        // Each task is sent as a JSON string part. The plan name, password and model are put into
        // the JSON without escaping, so they must not contain a quote.
        var form = new MultipartFormDataContent
        {
            { new StringContent($"{{\"model\":\"{model}\"}}"), "supportModel" },
            { new StringContent(softwareUpgrade), "softwareUpgrade" },
            { new StringContent(configuration), "configuration" },
            { new StringContent(cloudService), "cloudService" },
            { new StringContent(security), "security" },
            { new StringContent($"{{\"planName\":\"{name}\",\"password\":\"{password}\"}}"), "planProtection" },
        };
        // The linuxCommand part is only sent when given, while every other part is always present.
        if (linuxCommand != null)
        {
            form.Add(new StringContent(linuxCommand), "linuxCommand");
        }
        foreach (var file in files)
        {
            // Each file goes under the form field that its task names, such as
            // softwareUpgradeFile, configurationFile or linuxCommandFile, together with its file
            // name.
            form.Add(new ByteArrayContent(file.data), file.field, file.name);
        }
        var response = await client.PostAsync("api/v1/utility/plan", form);
        var body = JToken.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(200, (int)response.StatusCode);
        string planId = (string)body["data"]["planId"];
        // Polls for at most 100 × 100 ms = 10 s while the zip is still being made, then returns
        // the id whatever the status is.
        for (int i = 0; i < 100 && GlobalSettings._createPlanStatus.allJobsCompleted == "running"; i++)
        {
            await Task.Delay(100);
        }
        return planId;
    }

    [Fact]
    public async Task CreatedPlanIsZippedWithItsNameAndReportsSucceed()
    {
        // The zip is expected in _SavePath as name_planId.zip, for example create_<planId>.zip.
        string name = "create", planId = await CreatePlan(name);
        var (status, body) = await client.Call(HttpMethod.Get, $"plan/{planId}/status");
        Assert.Equal(200, status);
        Assert.Equal("succeed", (string)body["data"]["allJobsCompleted"]);
        Assert.Equal(name, (string)body["data"]["planName"]);
        Assert.True(File.Exists(Path.Combine(GlobalSettings._SavePath, $"{name}_{planId}.zip")));

        // a name with a folder separator is zipped in the plan folder, under its last part
        planId = await CreatePlan("2024/05");
        (_, body) = await client.Call(HttpMethod.Get, $"plan/{planId}/status");
        Assert.Equal("succeed", (string)body["data"]["allJobsCompleted"]);
        Assert.True(File.Exists(Path.Combine(GlobalSettings._SavePath, $"05_{planId}.zip")));
    }

    /// <summary>Downloads a created plan (GET plan/{id}?download=true) and uploads it (PUT plan), as the front end does.</summary>
    private async Task<(int status, JToken body)> Upload(string name, string planId, string password)
    {
        // The zip is uploaded under the same name_planId.zip name that the program saved it with.
        var zip = await client.GetByteArrayAsync($"api/v1/utility/plan/{planId}?download=true");
        var form = new MultipartFormDataContent { { new ByteArrayContent(zip), "file", $"{name}_{planId}.zip" }, { new StringContent(password), "password" } };
        var response = await client.PutAsync("api/v1/utility/plan", form);
        // The reply is parsed as JSON for failures too, so a 400 body can also be read.
        return ((int)response.StatusCode, JToken.Parse(await response.Content.ReadAsStringAsync()));
    }

    /// <summary>A plan created, uploaded and applied (without tasks) to the device: what the loaded plan list keeps.</summary>
    private async Task<string> LoadPlan(string name)
    {
        // An apply with every task off still records the plan in the loaded plan list.
        string planId = await CreatePlan(name);
        await Upload(name, planId, "pw");
        await client.Call(HttpMethod.Put, $"plan/{planId}?apply=true", Devices(Gateway));
        // Waits at most 10 s until the list file names this plan and the job has succeeded. The
        // returned name_planId is the planFileName used by the loaded-plan routes.
        for (int i = 0; i < 100 && (!File.ReadAllText(GlobalSettings.LoadPlanListFilePath).Contains(planId) || GlobalSettings._jobStatus.allJobsCompleted != "succeed"); i++)
        {
            await Task.Delay(100);
        }
        return $"{name}_{planId}";
    }

    [Fact]
    public async Task DownloadedPlanIsTheZipThatWasCreated()
    {
        string planId = await CreatePlan("download");
        var response = await client.GetAsync($"api/v1/utility/plan/{planId}?download=true");
        Assert.Equal("application/zip", response.Content.Headers.ContentType.MediaType);
        // The downloaded bytes must equal the saved zip, and an unknown id must give 404.
        Assert.Equal(File.ReadAllBytes(Path.Combine(GlobalSettings._SavePath, $"download_{planId}.zip")), await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(404, (int)(await client.GetAsync($"api/v1/utility/plan/{Guid.NewGuid()}?download=true")).StatusCode);
    }

    [Fact]
    public async Task UploadedPlanIsVerifiedWithItsPasswordAndShownInTheOverview()
    {
        string planId = await CreatePlan("verify", "secret");
        var (status, body) = await Upload("verify", planId, "wrong");
        // A wrong password makes the upload fail with 400. The right one returns the plan's id and
        // its supported model.
        Assert.Equal(400, status);
        (status, body) = await Upload("verify", planId, "secret");
        Assert.Equal(200, status);
        Assert.Equal(planId, (string)body["data"]["planId"]);
        Assert.Equal(Model, (string)body["data"]["supportModel"]["model"]);
        (status, body) = await client.Call(HttpMethod.Get, $"plan/{planId}/overview");
        Assert.Equal("verify", (string)body["data"]["planName"]);
    }

    [Fact]
    public async Task ReviewListsTheAnsweringDeviceOfThePlansModelAsEligible()
    {
        string planId = await CreatePlan("review");
        await Upload("review", planId, "pw");
        var (status, body) = await client.Call(HttpMethod.Put, $"plan/{planId}?apply=false", Devices(Gateway, "127.0.0.1:8449"));
        Assert.Equal(200, status);
        var eligible = Assert.Single(body["data"]["eligibleDevices"]);
        Assert.Equal(Gateway, (string)eligible["ipAddress"]);
        Assert.Equal(Serial, (string)eligible["serialNumber"]);
        Assert.Empty(body["data"]["ineligibleDevices"]);

        planId = await CreatePlan("other-model", model: "AIG-301");
        await Upload("other-model", planId, "pw");
        (_, body) = await client.Call(HttpMethod.Put, $"plan/{planId}?apply=false", Devices(Gateway));
        Assert.Empty(body["data"]["eligibleDevices"]);
        // A plan for AIG-301 makes the AIG-101 device ineligible, with the key NO_SUPPORT_MODEL.
        Assert.Equal("NO_SUPPORT_MODEL", (string)Assert.Single(body["data"]["ineligibleDevices"])["message"]["key"]);
        (status, _) = await client.Call(HttpMethod.Put, $"plan/{Guid.NewGuid()}?apply=false", Devices(Gateway));
        // An unknown plan id is expected to give 400 on review, unlike the 404 of a download.
        Assert.Equal(400, status);
    }

    private static readonly HttpClient gateway = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
    {
        BaseAddress = new Uri("https://" + Gateway + "/")
    };

    /// <summary>A call to the gateway stand-in's own REST API, logged in with the given password.</summary>
    private static async Task<HttpResponseMessage> OnGateway(HttpMethod method, string path, object body = null, string password = SwiftDevice.Password)
    {
        // Logs in again on every call and sends the token from data.token as a Bearer header.
        // Passing a password here is needed once the plan has changed the device's password.
        var login = await gateway.PostAsJsonAsync("api/v1/auth", new { name = SwiftDevice.User, password });
        var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", (string)JToken.Parse(await login.Content.ReadAsStringAsync())["data"]?["token"]);
        return await gateway.SendAsync(request);
    }

    /// <summary>Waits (up to 5 minutes) while the started jobs run.</summary>
    private static async Task JobsEnded()
    {
        // Polls at most 600 × 500 ms, and returns at once if no job is running.
        for (int i = 0; i < 600 && GlobalSettings._jobStatus.allJobsCompleted == "running"; i++)
        {
            await Task.Delay(500);
        }
    }

    private static async Task<JToken> GatewayData(string path) => JToken.Parse(await (await OnGateway(HttpMethod.Get, path)).Content.ReadAsStringAsync())["data"];

    [Fact]
    public async Task AppliedPlanDoesEveryTaskOnTheDevice()
    {
        string hostName = "plan-" + Random.Shared.Next(1000, 9999), marker = Path.Combine(Path.GetTempPath(), "plan-command-" + Guid.NewGuid());
        // The host name is set to a random value, and the configuration is downloaded while it
        // holds that value. The name is then changed to before-plan. After the plan applies that
        // configuration file, the random name must be back, which is checked further down.
        await OnGateway(HttpMethod.Patch, "api/v1/device/general", new { hostName });
        byte[] configuration = await (await OnGateway(HttpMethod.Get, "api/v1/system/configuration?action=download")).Content.ReadAsByteArrayAsync();
        await OnGateway(HttpMethod.Patch, "api/v1/device/general", new { hostName = "before-plan" });
        // The security task sets newPassword on the device. The hub connection string is passed
        // through unchanged.
        const string newPassword = "Plan#Pass2", hub = "HostName=quickon-hub.azure-devices.net;SharedAccessKeyName=iothubowner;SharedAccessKey=aHSgVM58qrOlCQpxlG2iGu17tMPkd5MrufAabY0pUKZ=";
        string planId = await CreatePlan("every-task", "pw",
            "{\"enable\":true,\"isLocal\":true,\"auto\":false,\"url\":\"\",\"softwareUpgradeFileName\":\"edge-agent_2.4.0-2000_armhf.deb\"}",
            "{\"enable\":true,\"cloudServiceList\":[" +
            "{\"serviceType\":\"thingsProCloud\",\"post\":{\"email\":\"user@example.com\",\"password\":\"Passw0rd!\",\"projectName\":\"Factory\",\"enableAutoConnect\":true,\"reconnectInterval\":60}}," +
            $"{{\"serviceType\":\"azureIotHub\",\"post\":{{\"connectionString\":\"{hub}\",\"authenticationType\":\"symmetricKey\"}}}}," +
            "{\"serviceType\":\"awsIotCore\",\"post\":{\"accessKeyId\":\"AKIASTANDIN000000001\",\"secretAccessKey\":\"stand-in/secret/access/key/0000000000001\",\"region\":\"US East (N. Virginia)\"}}]}",
            configuration: "{\"enable\":true,\"password\":\"\",\"configurationFileName\":\"plan-configuration.tar.gz\"}",
            security: $"{{\"disableProvisionService\":true,\"newPassword\":\"{newPassword}\"}}",
            linuxCommand: $"{{\"enable\":true,\"timeout\":30,\"linuxCommandFileName\":\"command.sh\",\"linuxAccount\":\"{SwiftDevice.User}\",\"linuxPassword\":\"{SwiftDevice.Password}\"}}",
            files: new[]
            {
                ("softwareUpgradeFile", "edge-agent_2.4.0-2000_armhf.deb", new byte[] { 1, 2, 3 }),
                ("configurationFile", "plan-configuration.tar.gz", configuration),
                ("linuxCommandFile", "command.sh", System.Text.Encoding.ASCII.GetBytes("touch " + marker)),
            });
        await Upload("every-task", planId, "pw");
        // The finally block logs in with newPassword and sets the account back to
        // SwiftDevice.Password. This runs even when an assertion fails, so the other tests can
        // still log in to the device.
        HttpResponseMessage restored = null;
        try
        {
            var (status, _) = await client.Call(HttpMethod.Put, $"plan/{planId}?apply=true", Devices(Gateway));
            Assert.Equal(200, status);
            await JobsEnded();
            // One device gives one status row. The row is serialized as the failure message, so a
            // failed job shows its details.
            var row = Assert.Single(GlobalSettings._jobStatus.deviceOperationStatusList);
            Assert.True(GlobalSettings._jobStatus.allJobsCompleted == "succeed", Newtonsoft.Json.JsonConvert.SerializeObject(row));
        }
        finally
        {
            restored = await OnGateway(HttpMethod.Put, "api/v1/users/me/password", new { oldPassword = newPassword, newPassword = SwiftDevice.Password }, newPassword);
        }
        Assert.True(restored.IsSuccessStatusCode);
        // The command script touches marker in the temporary folder, so the file only exists if
        // the linux command task ran.
        Assert.True(File.Exists(marker));
        var general = await GatewayData("api/v1/device/general");
        // The version is taken from the package name: edge-agent_2.4.0-2000_armhf.deb gives
        // 2.4.0-2000.
        Assert.Equal("2.4.0-2000", (string)general["softwareVersion"]);
        Assert.Equal(hostName, (string)general["hostName"]);
        // Each cloud task is checked on the device. thingsProCloud should leave dlm enabled with
        // device.crt. The Azure connection string should hold DeviceId=AIG101A0001, and the AWS
        // thingID should be the serial.
        var dlm = await GatewayData("api/v1/dlm");
        Assert.True((bool)dlm["enable"]);
        Assert.Equal("device.crt", (string)dlm["certFilename"]);
        Assert.Contains("DeviceId=" + Serial, (string)(await GatewayData("api/v1/azure-device"))["provisioning"]["connectionString"]);
        Assert.Equal(Serial, (string)(await GatewayData("api/v1/aws"))["provisioning"]["thingID"]);
        // disableProvisionService true is expected to turn off the device's provision schedule.
        Assert.False((bool)(await GatewayData("api/v1/system/provision"))["schedule"]["enable"]);
    }

    [Fact]
    public async Task SoftwareUpgradeByUrlInstallsThePackageOnAReviewedDevice()
    {
        string planId = await CreatePlan("upgrade");
        await Upload("upgrade", planId, "pw");
        // The device is reviewed with apply=false before the software-upgrade calls below.
        await client.Call(HttpMethod.Put, $"plan/{planId}?apply=false", Devices(Gateway));
        // Two cases are run in turn. An uploaded package gives version 3.0.0-7, taken from its
        // file name. A URL to edge-agent_2.3.1-1234.yaml gives 2.3.1-1234.
        const string uploaded = "{\"enable\":true,\"isLocal\":true,\"auto\":false,\"url\":\"\",\"softwareUpgradeFileName\":\"other-agent_3.0.0-7_armhf.deb\"}",
            byUrl = "{\"enable\":true,\"isLocal\":false,\"auto\":false,\"url\":\"https://repo.prod.example/files/edge-agent_2.3.1-1234.yaml\"}";
        foreach (var (softwareUpgrade, version) in new[] { (uploaded, "3.0.0-7"), (byUrl, "2.3.1-1234") })
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent($"[\"{Gateway}\"]"), "deviceIpList" },
                { new StringContent(softwareUpgrade), "softwareUpgrade" },
            };
            // Only the uploaded case sends a package file, named to match softwareUpgradeFileName.
            if (softwareUpgrade == uploaded)
            {
                form.Add(new ByteArrayContent(new byte[] { 1, 2, 3 }), "softwareUpgradeFile", "other-agent_3.0.0-7_armhf.deb");
            }
            var response = await client.PostAsync("api/v1/utility/software-upgrade", form);
            Assert.Equal(200, (int)response.StatusCode);
            await JobsEnded();
            Assert.Equal("succeed", GlobalSettings._jobStatus.allJobsCompleted);
            Assert.Equal(version, (string)(await GatewayData("api/v1/device/general"))["softwareVersion"]);
        }
    }

    [Fact]
    public async Task LoadedPlanIsSelectedAgainWithItsPasswordAndThenDeleted()
    {
        // Two plans are loaded in turn, so the job status is left with the second plan's id.
        string first = await LoadPlan("loaded"), second = await LoadPlan("other");
        Assert.Equal("succeed", GlobalSettings._jobStatus.allJobsCompleted);
        Assert.Equal(second, "other_" + GlobalSettings._jobStatus.planId);
        var (_, list) = await client.Call(HttpMethod.Get, "plan/loadedPlanList");
        Assert.Contains(first, list["data"].Select(p => (string)p["planFileName"]));
        // Selecting a loaded plan by its file name and password returns that plan's content,
        // including its name.
        var (status, body) = await client.Call(HttpMethod.Post, "plan/selectLoadedPlan", new { planFileName = first, password = "pw" });
        Assert.Equal(200, status);
        Assert.Equal("loaded", (string)body["data"]["planName"]);
        (status, body) = await client.Call(HttpMethod.Delete, "plan", new[] { first, second });
        // The delete takes an array of planFileName values. Its reply is the bare number 200,
        // which Call parses as an integer token.
        Assert.Equal(200, (int)body);
        // A deleted loaded plan loses its zip in _LoadTaskFolder and its entry in the list.
        Assert.False(File.Exists(Path.Combine(GlobalSettings._LoadTaskFolder, first + ".zip")));
        (_, body) = await client.Call(HttpMethod.Get, "plan/loadedPlanList");
        Assert.DoesNotContain(second, body["data"].Select(p => (string)p["planFileName"]));
    }

    [Fact]
    public async Task CapabilityListsTheModelGroupsOfTheConfigAndTheAwsRegions()
    {
        var (status, body) = await client.Call(HttpMethod.Get, "plan/capability");
        Assert.Equal(200, status);
        // The model groups come from the program's config, and the AWS regions include the display
        // name used in the cloud tasks.
        Assert.Contains("AIG-300 Series", body["data"]["modelGroupList"].ToString());
        Assert.Contains("US East (N. Virginia)", body["data"]["awsRegion"].Select(r => (string)r));
    }

    [Fact]
    public async Task PlanCarriesThePackageOfItsUrlAndItsCloudAccount()
    {
        // The upgrade is given only by URL, and cloudService is given as a single serviceType/post
        // object rather than a list.
        string planId = await CreatePlan("steps", "pw",
            "{\"enable\":true,\"isLocal\":false,\"auto\":false,\"url\":\"https://repo.prod.example/files/edge-agent_2.3.1-1234.yaml\"}",
            "{\"enable\":true,\"serviceType\":\"thingsProCloud\",\"post\":{\"email\":\"user@example.com\",\"password\":\"Pass,w0rd 2!\",\"projectName\":\"Factory\",\"enableAutoConnect\":true,\"reconnectInterval\":60}}");
        var (status, body) = await Upload("steps", planId, "pw");
        Assert.Equal(200, status);
        // After upload, the upgrade is expected as local with a .deb name derived from the URL:
        // edge-agent_2.3.1-1234.yaml gives edge-agent_2.3.1-1234_armhf.deb.
        Assert.Equal("edge-agent_2.3.1-1234_armhf.deb", (string)body["data"]["softwareUpgrade"]["softwareUpgradeFileName"]);
        Assert.True((bool)body["data"]["softwareUpgrade"]["isLocal"]);
        // The single cloud object comes back as the first element of cloudServiceList.
        var cloud = body["data"]["cloudService"]["cloudServiceList"][0];
        Assert.Equal("thingsProCloud", (string)cloud["serviceType"]);
        Assert.Equal("Factory", (string)cloud["post"]["projectName"]);
        // The password keeps its comma and space, enableAutoConnect stays a JSON boolean, and
        // reconnectInterval stays a number.
        Assert.Equal("Pass,w0rd 2!", (string)cloud["post"]["password"]);
        Assert.Equal(JTokenType.Boolean, cloud["post"]["enableAutoConnect"].Type);
        Assert.Equal(60, (int)cloud["post"]["reconnectInterval"]);
    }
}
