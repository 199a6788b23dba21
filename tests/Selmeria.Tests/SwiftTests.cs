/*
 * Gives tests shared access to one device that the Swift program scans for and unlocks, and runs
 * first checks of that program. SwiftDevice.Unlocked reuses an unlocked entry from the program's
 * device list when there is one. Otherwise it scans with a push connection open and unlocks with
 * the default account, and a semaphore lets only one caller do this at a time. SwiftTests checks
 * the general info, that a scan without a push connection is refused, and a scan followed by an
 * unlock.
 */
using Newtonsoft.Json.Linq;

namespace Selmeria.Tests;

/// <summary>
/// The stand-in device (stubs/device) as Swift finds it over mDNS and unlocks it over SSH. The
/// first test that needs it scans and unlocks; the others reuse the unlocked device.
/// </summary>
public static class SwiftDevice
{
    public const string Ip = "::1", User = "selmeria", Password = "Device#Pass1", Serial = "IPC2000A0001";
    /// <summary>
    /// Tests from different classes can run in parallel, and without this gate two callers could
    /// both find the device locked and scan and unlock together.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// newPassword stays null unless a change is asked for.
    /// </summary>
    public static object Account(string password = Password, string newPassword = null) => new { userName = User, password, newPassword };

    /// <summary>
    /// Scans and unlocks the device unless it is unlocked already; returns the unlocked device.
    /// </summary>
    public static async Task<JToken> Unlocked(HttpClient client)
    {
        await gate.WaitAsync();
        try
        {
            var (_, list) = await client.Call(HttpMethod.Get, "device");
            // An entry for this address that is still locked does not count; only an unlocked one
            // is reused.
            var device = list["data"]["platformDevices"].FirstOrDefault(d => (string)d["ipAddress"] == Ip && !(bool)d["lockStatus"]);
            if (device != null)
            {
                return device;
            }
            // The connection is open only for the scan, because the program refuses a scan when no
            // push connection is open.
            await using (var pushes = await Pushes.Connect(Programs.Swift))
            {
                Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/deviceScan")).status);
            }
            var (status, body) = await client.Call(HttpMethod.Post, "device/unlock", new { platformAccount = Account(), deviceIpList = new[] { Ip } });
            Assert.Equal(200, status);
            // Returns the entry from the unlock response without checking its lockStatus.
            return body["data"]["platformDevices"].Single(d => (string)d["ipAddress"] == Ip);
        }
        finally
        {
            gate.Release();
        }
    }
}

public class SwiftTests
{
    private readonly HttpClient client = Programs.Swift.CreateClient();

    [Fact]
    public async Task GeneralListsTheSupportedModelsOfTheConfig()
    {
        var (status, body) = await client.Call(HttpMethod.Get, "general");
        Assert.Equal(200, status);
        // Searches the text of the whole supportedModels value for the model name.
        Assert.Contains("IPC-2000", body["data"]["supportedModels"].ToString());
    }

    [Fact]
    public async Task ScanWithoutWebSocketIsRefused()
    {
        // No push connection is open here, so the scan must be refused.
        var (status, body) = await client.Call(HttpMethod.Post, "device/deviceScan");
        Assert.Equal(400, status);
        Assert.Contains("WebSocket", (string)body["error"]["message"]);
    }

    [Fact]
    public async Task ScanFindsTheDeviceAndUnlockReadsIt()
    {
        await using var pushes = await Pushes.Connect(Programs.Swift);
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/deviceScan")).status);
        // Waits for a BROADCAST_SEARCH push whose device list holds this address.
        var found = await pushes.WaitFor(m => (string)m["eventType"] == "BROADCAST_SEARCH" && m["data"]["deviceList"].Any(d => (string)d["ipv6Address"] == SwiftDevice.Ip));
        Assert.True((bool)found["data"]["deviceList"].First(d => (string)d["ipv6Address"] == SwiftDevice.Ip)["lockStatus"]);

        var (status, body) = await client.Call(HttpMethod.Post, "device/unlock", new { platformAccount = SwiftDevice.Account(), deviceIpList = new[] { SwiftDevice.Ip } });
        // Passes the response body as the failure message, so a refused unlock shows why it
        // failed.
        Assert.True(status == 200, body?.ToString());
        var device = body["data"]["platformDevices"].Single(d => (string)d["ipAddress"] == SwiftDevice.Ip);
        Assert.False((bool)device["lockStatus"]);
        Assert.Equal(SwiftDevice.Serial, (string)device["serialNumber"]);
        Assert.Equal("selmeria-device", (string)device["hostName"]);
    }
}
