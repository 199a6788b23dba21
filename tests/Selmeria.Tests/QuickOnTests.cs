/*
 * Exercises two QuickOn routes through the HTTP client of the program under test. The first is the
 * tutorial flag, written with PUT and read back with GET. The second is the cloud registration
 * check, which answers 200 for accepted credentials and 401 for rejected ones, with an error key
 * in the body for some server types. Each test class gets its client from Programs.QuickOn, and
 * Call returns the status code together with the parsed body.
 */
using Selmeria.Utility;

namespace Selmeria.Tests;

public class QuickOnTests
{
    private readonly HttpClient client = Programs.QuickOn.CreateClient();

    [Fact]
    public async Task TutorialFlagIsStoredAndReadBack()
    {
        // The test writes false and then true and reads the flag back after each, so a route that
        // always returned one fixed value would fail.
        var (status, body) = await client.Call(HttpMethod.Put, "tutorial", new { showTutorial = false });
        Assert.Equal(200, status);
        (status, body) = await client.Call(HttpMethod.Get, "tutorial");
        Assert.Equal(200, status);
        Assert.False((bool)body["data"]["showTutorial"]);
        // Setting the flag back to true leaves it on for whatever runs after this test.
        await client.Call(HttpMethod.Put, "tutorial", new { showTutorial = true });
        (_, body) = await client.Call(HttpMethod.Get, "tutorial");
        Assert.True((bool)body["data"]["showTutorial"]);
    }

    [Fact]
    public async Task CloudAccountsAreCheckedAgainstTheirServers()
    {
        // A valid login answers with the account's project names, and the first of them must be
        // Factory.
        var (status, body) = await client.Call(HttpMethod.Post, "registration", new { serverType = "thingsProCloud", email = "user@example.com", password = "Passw0rd!" });
        Assert.Equal(200, status);
        Assert.Equal("Factory", (string)body["data"]["projectNameList"][0]);
        (status, body) = await client.Call(HttpMethod.Post, "registration", new { serverType = "thingsProCloud", email = "user@example.com", password = "wrong" });
        // A wrong password gives 401 with the DLM_LOGIN_ERROR key in the body, not a 200 carrying
        // an error.
        Assert.Equal(401, status);
        Assert.Equal("DLM_LOGIN_ERROR", (string)body["key"]);
        (status, _) = await client.Call(HttpMethod.Post, "registration", new { serverType = "awsIotCore", accessKeyId = "AKIASTANDIN000000001", secretAccessKey = "stand-in/secret/access/key/0000000000001" });
        Assert.Equal(200, status);
        (status, body) = await client.Call(HttpMethod.Post, "registration", new { serverType = "awsIotCore", accessKeyId = "AKIASTANDIN000000001", secretAccessKey = "wrong" });
        Assert.Equal(401, status);
        Assert.Equal("AWS_ACCOUNT_ERROR", (string)body["key"]);
        // Both hub connection strings share this host and key name and differ only in the key
        // appended, so the 200/401 pair turns on the key alone.
        const string hub = "HostName=quickon-hub.azure-devices.net;SharedAccessKeyName=iothubowner;SharedAccessKey=";
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "registration", new { serverType = "azureIotHub", connectionString = hub + "aHViLW93bmVyLWtleS1vZi10aGUtc3RhbmQtaW4tMDE=" })).status);
        Assert.Equal(401, (await client.Call(HttpMethod.Post, "registration", new { serverType = "azureIotHub", connectionString = hub + "d3Jvbmcta2V5" })).status);
        const string dps = "HostName=quickon-dps.azure-devices-provisioning.net;SharedAccessKeyName=provisioningserviceowner;SharedAccessKey=ZHDaLX25crGmVHhcyL4uBa22vTCqm5IozkVbvG1eCKY=";
        // The provisioning service is checked only for acceptance, with no rejected case.
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "registration", new { serverType = "azureDPS", connectionString = dps })).status);
    }
}
