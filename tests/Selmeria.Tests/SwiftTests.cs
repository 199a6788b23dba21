namespace Selmeria.Tests;

public class SwiftTests
{
    private readonly HttpClient client = Programs.Swift.CreateClient();

    [Fact]
    public async Task GeneralListsTheSupportedModelsOfTheConfig()
    {
        var (status, body) = await client.Call(HttpMethod.Get, "general");
        Assert.Equal(200, status);
        Assert.Contains("IPC-2000", body["data"]["supportedModels"].ToString());
    }
}
