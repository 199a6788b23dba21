namespace Selmeria.Tests;

public class DeviceSearchUtilityTests
{
    private readonly HttpClient client = Programs.Dsu.CreateClient();

    [Fact]
    public async Task PagePreferencesAreStoredAndCountIsChecked()
    {
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "preferences/page/count", new { count = 25 })).status);
        Assert.Equal(400, (await client.Call(HttpMethod.Post, "preferences/page/count", new { count = 101 })).status);
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "preferences/page/columns", new { columns = new[] { "modelName", "serverName" } })).status);
        var (status, body) = await client.Call(HttpMethod.Get, "preferences");
        Assert.Equal(200, status);
        Assert.Equal(25, (int)body["data"]["count"]);
        Assert.Equal("serverName", (string)body["data"]["columns"][1]);
    }
}
