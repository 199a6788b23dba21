namespace Selmeria.Tests;

public class QuickOnTests
{
    private readonly HttpClient client = Programs.QuickOn.CreateClient();

    [Fact]
    public async Task TutorialFlagIsStoredAndReadBack()
    {
        var (status, body) = await client.Call(HttpMethod.Put, "tutorial", new { showTutorial = false });
        Assert.Equal(200, status);
        (status, body) = await client.Call(HttpMethod.Get, "tutorial");
        Assert.Equal(200, status);
        Assert.False((bool)body["data"]["showTutorial"]);
        await client.Call(HttpMethod.Put, "tutorial", new { showTutorial = true });
        (_, body) = await client.Call(HttpMethod.Get, "tutorial");
        Assert.True((bool)body["data"]["showTutorial"]);
    }
}
