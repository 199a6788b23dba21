using Newtonsoft.Json.Linq;
using Selmeria.Utility;

namespace Selmeria.Tests;

/// <summary>
/// The plan jobs of ConfigurationAPITest (QO-1 .. QO-12). The program knows no gateway (nothing
/// fills the scanned device list), so review and apply run over devices it does not know.
/// </summary>
public class QuickOnPlanTests
{
    private readonly HttpClient client = Programs.QuickOn.CreateClient();

    /// <summary>POST plan (software upgrade and cloud service off unless given); waits until the zip is made.</summary>
    private async Task<string> CreatePlan(string name, string password = "pw",
        string softwareUpgrade = "{\"enable\":false,\"isLocal\":true,\"auto\":false,\"url\":\"\",\"softwareUpgradeFileName\":\"\"}",
        string cloudService = "{\"enable\":false,\"serviceType\":\"\",\"post\":{}}")
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent("{\"model\":\"AIG-301\"}"), "supportModel" },
            { new StringContent(softwareUpgrade), "softwareUpgrade" },
            { new StringContent("{\"enable\":false,\"password\":\"\",\"configurationFileName\":\"\"}"), "configuration" },
            { new StringContent(cloudService), "cloudService" },
            { new StringContent("{\"disableProvisionService\":false,\"newPassword\":\"\"}"), "security" },
            { new StringContent($"{{\"planName\":\"{name}\",\"password\":\"{password}\"}}"), "planProtection" },
        };
        var response = await client.PostAsync("api/v1/utility/plan", form);
        var body = JToken.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(200, (int)response.StatusCode);
        string planId = (string)body["data"]["planId"];
        for (int i = 0; i < 100 && GlobalSettings._createPlanStatus.allJobsCompleted == "running"; i++)
        {
            await Task.Delay(100);
        }
        return planId;
    }

    [Fact]
    public async Task CreatedPlanIsZippedWithItsNameAndReportsSucceed()
    {
        string name = "create", planId = await CreatePlan(name);
        var (status, body) = await client.Call(HttpMethod.Get, $"plan/{planId}/status");
        Assert.Equal(200, status);
        Assert.Equal("succeed", (string)body["data"]["allJobsCompleted"]);
        Assert.Equal(name, (string)body["data"]["planName"]);
        Assert.True(File.Exists(Path.Combine(GlobalSettings._SavePath, $"{name}_{planId}.zip")));
    }

    /// <summary>Downloads a created plan (GET plan/{id}?download=true) and uploads it (PUT plan), as the front end does.</summary>
    private async Task<(int status, JToken body)> Upload(string name, string planId, string password)
    {
        var zip = await client.GetByteArrayAsync($"api/v1/utility/plan/{planId}?download=true");
        var form = new MultipartFormDataContent { { new ByteArrayContent(zip), "file", $"{name}_{planId}.zip" }, { new StringContent(password), "password" } };
        var response = await client.PutAsync("api/v1/utility/plan", form);
        return ((int)response.StatusCode, JToken.Parse(await response.Content.ReadAsStringAsync()));
    }

    /// <summary>A plan created, uploaded and applied (to no device): what the loaded plan list keeps.</summary>
    private async Task<string> LoadPlan(string name)
    {
        string planId = await CreatePlan(name);
        await Upload(name, planId, "pw");
        await client.Call(HttpMethod.Put, $"plan/{planId}?apply=true", new { provisioningDevices = new string[0] });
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
        Assert.Equal(File.ReadAllBytes(Path.Combine(GlobalSettings._SavePath, $"download_{planId}.zip")), await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(404, (int)(await client.GetAsync($"api/v1/utility/plan/{Guid.NewGuid()}?download=true")).StatusCode);
    }

    [Fact]
    public async Task UploadedPlanIsVerifiedWithItsPasswordAndShownInTheOverview()
    {
        string planId = await CreatePlan("verify", "secret");
        var (status, body) = await Upload("verify", planId, "wrong");
        Assert.Equal(400, status);
        (status, body) = await Upload("verify", planId, "secret");
        Assert.Equal(200, status);
        Assert.Equal(planId, (string)body["data"]["planId"]);
        Assert.Equal("AIG-301", (string)body["data"]["supportModel"]["model"]);
        (status, body) = await client.Call(HttpMethod.Get, $"plan/{planId}/overview");
        Assert.Equal("verify", (string)body["data"]["planName"]);
    }

    [Fact]
    public async Task ReviewFindsNoEligibleDeviceAmongUnknownOnes()
    {
        string planId = await CreatePlan("review");
        await Upload("review", planId, "pw");
        var (status, body) = await client.Call(HttpMethod.Put, $"plan/{planId}?apply=false", new { provisioningDevices = new[] { "fe80::99" } });
        Assert.Equal(200, status);
        Assert.Empty(body["data"]["eligibleDevices"]);
        (status, _) = await client.Call(HttpMethod.Put, $"plan/{Guid.NewGuid()}?apply=false", new { provisioningDevices = new[] { "fe80::99" } });
        Assert.Equal(400, status);
    }

    [Fact]
    public async Task AppliedPlanRunsToItsEndAndIsKeptInTheLoadedList()
    {
        string file = await LoadPlan("apply");
        Assert.Equal("succeed", GlobalSettings._jobStatus.allJobsCompleted);
        Assert.Equal(file, "apply_" + GlobalSettings._jobStatus.planId);
        var (_, body) = await client.Call(HttpMethod.Get, "plan/loadedPlanList");
        Assert.Contains(file, body["data"].Select(p => (string)p["planFileName"]));
        (_, body) = await client.Call(HttpMethod.Get, "plan");
        Assert.Equal(0, (int)body["count"]);
        Assert.Null(GlobalSettings._planId);
    }

    [Fact]
    public async Task LoadedPlanIsSelectedAgainWithItsPasswordAndThenDeleted()
    {
        string first = await LoadPlan("loaded"), second = await LoadPlan("other");
        var (status, body) = await client.Call(HttpMethod.Post, "plan/selectLoadedPlan", new { planFileName = first, password = "pw" });
        Assert.Equal(200, status);
        Assert.Equal("loaded", (string)body["data"]["planName"]);
        (status, body) = await client.Call(HttpMethod.Delete, "plan", new[] { first, second });
        Assert.Equal(200, (int)body);
        Assert.False(File.Exists(Path.Combine(GlobalSettings._LoadTaskFolder, first + ".zip")));
        (_, body) = await client.Call(HttpMethod.Get, "plan/loadedPlanList");
        Assert.DoesNotContain(second, body["data"].Select(p => (string)p["planFileName"]));
    }

    [Fact]
    public async Task CapabilityListsTheModelGroupsOfTheConfigAndTheAwsRegions()
    {
        var (status, body) = await client.Call(HttpMethod.Get, "plan/capability");
        Assert.Equal(200, status);
        Assert.Contains("AIG-300 Series", body["data"]["modelGroupList"].ToString());
        Assert.Contains("US East (N. Virginia)", body["data"]["awsRegion"].Select(r => (string)r));
    }

    [Fact]
    public async Task PlanCarriesThePackageOfItsUrlAndItsCloudAccount()
    {
        string planId = await CreatePlan("steps", "pw",
            "{\"enable\":true,\"isLocal\":false,\"auto\":false,\"url\":\"https://repo.prod.example/files/edge-agent_2.3.1-1234.yaml\"}",
            "{\"enable\":true,\"serviceType\":\"thingsProCloud\",\"post\":{\"email\":\"user@example.com\",\"password\":\"Passw0rd!\",\"projectName\":\"Factory\",\"enableAutoConnect\":true,\"reconnectInterval\":60}}");
        var (status, body) = await Upload("steps", planId, "pw");
        Assert.Equal(200, status);
        Assert.Equal("edge-agent_2.3.1-1234_armhf.deb", (string)body["data"]["softwareUpgrade"]["softwareUpgradeFileName"]);
        Assert.True((bool)body["data"]["softwareUpgrade"]["isLocal"]);
        var cloud = body["data"]["cloudService"]["cloudServiceList"][0];
        Assert.Equal("thingsProCloud", (string)cloud["serviceType"]);
        Assert.Equal("Factory", (string)cloud["post"]["projectName"]);
        Assert.Equal(JTokenType.Boolean, cloud["post"]["enableAutoConnect"].Type);
        Assert.Equal(60, (int)cloud["post"]["reconnectInterval"]);
    }
}
