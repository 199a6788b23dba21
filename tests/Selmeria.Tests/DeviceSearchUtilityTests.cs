/*
 * Tests the device search program through Programs.Dsu. Each search is sent as a REST call, and
 * its progress is read from the WebSocket pushes that a Pushes connection collects. The answers
 * come from the device entries that DsResponder serves over UDP. A test opens its Pushes
 * connection before starting the search, because a connection only keeps messages that arrive
 * after it opens. Some checks then read the stored device list (GET devicelist) to see what the
 * last search left behind.
 */
using Newtonsoft.Json.Linq;

namespace Selmeria.Tests;

/// <summary>
/// DeviceSearchUtility: the device servers of stubs/device/ds-devices.json answer the
/// native-library stand-ins (stubs/dsci) over UDP.
/// </summary>
public class DeviceSearchUtilityTests
{
    /// <summary>
    /// The MACs of two entries in ds-devices.json. The tests expect the first to be reported as
    /// firmware 1.5.2 and locked. They expect the second to be model GW-5105 and to unlock with
    /// admin / Sdsci#Pass1.
    /// </summary>
    private const string DsciMac = "02:00:00:51:50:01", SdsciMac = "02:00:00:51:05:01";
    /// <summary>
    /// Call prefixes every route with api/v1/utility/ and parses the reply as JSON where it can.
    /// </summary>
    private readonly HttpClient client = Programs.Dsu.CreateClient();

    /// <summary>
    /// The request body shared by all search routes: the timeout sits inside iddAccount and the
    /// addresses go in searchIpList. A broadcast search passes no addresses, so the list is empty.
    /// </summary>
    private static object Search(int timeout, params string[] ips) => new { iddAccount = new { timeout }, searchIpList = ips };

    private static object Address(string mac) => new { ipAddress = "127.0.0.1", macAddress = mac };

    /// <summary>
    /// Runs a broadcast search and returns the message that completes it.
    /// </summary>
    private async Task<JObject> BroadcastSearch(Pushes pushes)
    {
        // Timeout 2 keeps the broadcast short; the test then waits up to the default 60 seconds
        // for its complete push.
        var (status, _) = await client.Call(HttpMethod.Post, "device", Search(2));
        Assert.Equal(200, status);
        return await pushes.WaitFor(m => (string)m["eventType"] == "BROADCAST_SEARCH" && (string)m["status"] == "complete");
    }

    [Fact]
    public async Task BroadcastSearchPushesTheDeviceServersAndListsThem()
    {
        await using var pushes = await Pushes.Connect(Programs.Dsu);
        await BroadcastSearch(pushes);
        // Pushes keeps every message, so a scanning push that arrived before the complete one is
        // still found here. Each entry becomes locked when it has a password or a locked flag of
        // 1, so the lockStatus of true comes from that rule.
        var found = await pushes.WaitFor(m => (string)m["status"] == "scanning" && m["data"]["deviceList"].Any(d => (string)d["macAddress1"] == DsciMac));
        var device = found["data"]["deviceList"].First(d => (string)d["macAddress1"] == DsciMac);
        Assert.Equal("1.5.2", (string)device["firmwareVersion"]);
        Assert.Equal("serial-server-1", (string)device["serverName"]);
        Assert.True((bool)device["lockStatus"]);

        var (_, list) = await client.Call(HttpMethod.Get, "devicelist");
        Assert.Contains(list["data"]["deviceList"], d => (string)d["macAddress1"] == SdsciMac && (string)d["modelName"] == "GW-5105");
        // Expects the WebSocket count to be 1, the connection this test opened above.
        Assert.Equal(1, (int)(await client.Call(HttpMethod.Get, "dsug2/ConnectController")).body["data"]["webSocketConnectNumber"]);
    }

    [Fact]
    public async Task SearchByIpChecksItsInputAndFindsOnlyThatAddress()
    {
        // The test expects timeout 9 to be rejected, and also two addresses with timeout 10. Only
        // one address with timeout 10 is accepted below.
        Assert.Equal(400, (await client.Call(HttpMethod.Post, "device/searchIp", Search(9, "127.0.0.2"))).status);
        Assert.Equal(400, (await client.Call(HttpMethod.Post, "device/searchIp", Search(10, "127.0.0.1", "127.0.0.2"))).status);
        await using var pushes = await Pushes.Connect(Programs.Dsu);
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/searchIp", Search(10, "127.0.0.2"))).status);
        await pushes.WaitFor(m => (string)m["eventType"] == "IP_SEARCH" && (string)m["status"] == "complete");
        var (_, list) = await client.Call(HttpMethod.Get, "devicelist");
        Assert.Equal("gateway-new", (string)list["data"]["deviceList"].Single()["serverName"]);
    }

    [Fact]
    public async Task SearchByRangeFindsTheAddressesInTheRange()
    {
        await using var pushes = await Pushes.Connect(Programs.Dsu);
        var request = new { iddAccount = new { timeout = 10 }, searchIpList = new string[0], searchIpRange = new { startIpAddress = "127.0.0.2", endIpAddress = "127.0.0.3" } };
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/searchIpRange", request)).status);
        await pushes.WaitFor(m => (string)m["eventType"] == "RANGE_SEARCH" && (string)m["status"] == "complete");
        var (_, list) = await client.Call(HttpMethod.Get, "devicelist");
        Assert.Equal("127.0.0.2", (string)list["data"]["deviceList"].Single()["ipv4Address1"]);
    }

    [Fact]
    public async Task StopEndsARunningSearch()
    {
        await using var pushes = await Pushes.Connect(Programs.Dsu);
        // Timeout 20 keeps the search running when stop arrives, so the push it waits for reports
        // stop rather than complete.
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device", Search(20))).status);
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/stop")).status);
        await pushes.WaitFor(m => (string)m["eventType"] == "BROADCAST_SEARCH" && (string)m["status"] == "stop", 15);
    }

    [Fact]
    public async Task UnlockLocateAndLockout()
    {
        await using var pushes = await Pushes.Connect(Programs.Dsu);
        await BroadcastSearch(pushes);
        var wrong = new { iddAccount = new { userName = "admin", password = "wrong" }, deviceAddressList = new[] { Address(DsciMac) } };
        var (status, body) = await client.Call(HttpMethod.Post, "device/unlock", wrong);
        Assert.Equal(401, status);
        // The 401 body is expected to carry iddAccount without the password that was sent.
        Assert.Null((string)body["iddAccount"]["password"]);

        // DsResponder's login succeeds only when user and password equal the entry's fields. So
        // this account works for SdsciMac, while the wrong one above fails for DsciMac.
        var right = new { iddAccount = new { userName = "admin", password = "Sdsci#Pass1" }, deviceAddressList = new[] { Address(SdsciMac) } };
        (status, body) = await client.Call(HttpMethod.Post, "device/unlock", right);
        Assert.Equal(200, status);
        Assert.False((bool)body["data"]["result"][0]["deviceInformation"]["lockStatus"]);
        // The unlock result is pushed as well: an action of unlock with a succeed row.
        await pushes.WaitFor(m => (string)m["data"]["action"] == "unlock" && m["data"]["deviceOperationStatusList"].Any(s => (string)s["status"] == "succeed"));

        (status, body) = await client.Call(HttpMethod.Post, "locate", new { locateOption = true, deviceAddress = Address(SdsciMac) });
        Assert.Equal("Succeed", (string)body["data"]["result"]["message"]);

        // After lockout the device is listed as locked again, and the same locate is expected to
        // fail. The responder's locate needs the matching user and password.
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/lockout")).status);
        var (_, list) = await client.Call(HttpMethod.Get, "devicelist");
        Assert.True((bool)list["data"]["deviceList"].First(d => (string)d["macAddress1"] == SdsciMac)["lockStatus"]);
        (_, body) = await client.Call(HttpMethod.Post, "locate", new { locateOption = false, deviceAddress = Address(SdsciMac) });
        Assert.Equal("Failed", (string)body["data"]["result"]["message"]);
    }

    [Fact]
    public async Task PagePreferencesAreStoredAndCountIsChecked()
    {
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "preferences/page/count", new { count = 25 })).status);
        // 25 is kept and 101 is refused with 400, leaving the earlier count of 25 in place.
        Assert.Equal(400, (await client.Call(HttpMethod.Post, "preferences/page/count", new { count = 101 })).status);
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "preferences/page/columns", new { columns = new[] { "modelName", "serverName" } })).status);
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "preferences", new { preference = new { language = "en" } })).status);
        var (status, body) = await client.Call(HttpMethod.Get, "preferences");
        Assert.Equal(200, status);
        Assert.Equal(25, (int)body["data"]["count"]);
        // The columns come back in the order they were posted.
        Assert.Equal("serverName", (string)body["data"]["columns"][1]);
        Assert.Equal("en", (string)body["data"]["preference"]["language"]);
    }
}
