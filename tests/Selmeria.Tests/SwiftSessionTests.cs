/*
 * Checks the Swift program's device and session endpoints against what the device reports through
 * its own REST API. Each test calls the program through an HttpClient from Programs.Swift and
 * reads the device through DeviceRest. WrittenOrder sorts the test cases of SwiftSessionTests by
 * declaration order, so tests that need the device unlocked run before the ones that revoke its
 * session or unlock it with another account. The private helpers build request bodies and pick
 * this device's entry from the program's platformDevices list. Tests that change the device's
 * password or hostname put the old value back in a finally block.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Selmeria.Tests;

/// <summary>
/// Runs a class's tests in the order they are written.
/// </summary>
public class WrittenOrder : ITestCaseOrderer
{
    /// <summary>
    /// Sorts by the metadata token of each test's method, and within one class these tokens rise in
    /// declaration order, so the tests run top to bottom.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(test => test.TestMethod.Method.ToRuntimeMethod().MetadataToken);
}

/// <summary>
/// Swift's device and session jobs on the stand-in device; what the program answers is checked
/// against what the device itself reports. The tests that use the unlocked device come first; the
/// ones that lock it or log in another account come last, so that the device is unlocked once.
/// </summary>
[TestCaseOrderer("Selmeria.Tests.WrittenOrder", "Selmeria.Tests")]
public class SwiftSessionTests
{
    private readonly HttpClient client = Programs.Swift.CreateClient();

    /// <summary>
    /// Logs in to the device directly, without the program, so the returned status of 200 or 401
    /// shows which password the device accepts right now.
    /// </summary>
    private static Task<HttpResponseMessage> Login(string password) => DeviceRest.http.PostAsJsonAsync("api/v1/auth", new { name = SwiftDevice.User, password });

    private static Task<JToken> FromDevice(string path) => DeviceRest.Send(HttpMethod.Get, path);

    /// <summary>
    /// Picks this device's entry by exact address match; Single throws on none or several, so a
    /// missing or duplicated device fails the test here.
    /// </summary>
    private static JToken Listed(JToken body) => body["data"]["platformDevices"].Single(d => (string)d["ipAddress"] == SwiftDevice.Ip);

    /// <summary>
    /// The per-device outcome of a password change is read from the listed entry, because the HTTP
    /// status alone does not show whether the device took the change.
    /// </summary>
    private Task<(int status, JToken body)> Password(string password, string newPassword) =>
        client.Call(HttpMethod.Post, "device/password", new { platformAccount = SwiftDevice.Account(password, newPassword), deviceIpList = new[] { SwiftDevice.Ip } });

    private Task<(int status, JToken body)> Hostname(string hostname) =>
        client.Call(HttpMethod.Post, "device/hostname", new[] { new { hostname, deviceIp = SwiftDevice.Ip } });

    [Fact]
    public async Task PasswordChangeWorksForANewLoginAndAWrongOldPasswordFails()
    {
        await SwiftDevice.Unlocked(client);
        const string changed = "Changed#Pass2";
        try
        {
            // Changes the password through the program, and the two direct logins confirm that the
            // device took the new password and now rejects the old one.
            var (status, body) = await Password(SwiftDevice.Password, changed);
            Assert.Equal(200, status);
            Assert.Null((string)Listed(body)["messageDetails"]);
            Assert.Equal(200, (int)(await Login(changed)).StatusCode);
            Assert.Equal(401, (int)(await Login(SwiftDevice.Password)).StatusCode);

            (status, body) = await Password("Wrong#Pass0", "Other#Pass3");
            // A wrong old password is reported per device as Failed, and the 401 for the would-be
            // new password shows that nothing changed on the device.
            Assert.Equal("Failed", (string)Listed(body)["status"]);
            Assert.Equal(401, (int)(await Login("Other#Pass3")).StatusCode);
        }
        finally
        {
            // Runs even when an assertion fails, so later tests can still log in with
            // SwiftDevice.Password; the login after the block confirms the restore worked.
            await Password(changed, SwiftDevice.Password);
        }
        Assert.Equal(200, (int)(await Login(SwiftDevice.Password)).StatusCode);
    }

    [Fact]
    public async Task DeviceListGivesWhatUnlockReadFromTheDevice()
    {
        await SwiftDevice.Unlocked(client);
        var (status, body) = await client.Call(HttpMethod.Get, "device");
        Assert.Equal(200, status);
        var listed = Listed(body);
        // Compares the listed entry field by field with the first ethernet the device reports.
        var lan1 = (await FromDevice("api/v1/device/network/overall"))["ethernets"][0];
        Assert.Equal((int)lan1["id"], (int)listed["ethernetId"]);
        Assert.Equal((string)lan1["displayName"], (string)listed["ethernetConnect"]);
        Assert.Equal((string)lan1["ip"], (string)listed["ipv4Address"]);
        Assert.Equal((string)lan1["mac"], (string)listed["macAddress"]);
        // The account password must not appear anywhere in the listing.
        Assert.DoesNotContain(SwiftDevice.Password, body.ToString());
    }

    [Fact]
    public async Task SpaceGivesTheBackupAndSnapshotSizesOfTheDevice()
    {
        await SwiftDevice.Unlocked(client);
        foreach (string kind in new[] { "backup", "snapshot" })
        {
            // Asked once per kind; the field names are the kind plus a suffix, e.g. backup gives
            // backupEstimatedSpaceRequired, backupAvailableSpace and backupSize.
            var (status, body) = await client.Call(HttpMethod.Post, "device/space", new { deviceIpList = new[] { SwiftDevice.Ip }, spaceType = kind });
            Assert.Equal(200, status);
            var estimate = await FromDevice($"api/v1/system/{kind}/estimate");
            var listed = Listed(body);
            Assert.Equal((string)estimate["estimationSizeMB"], (string)listed[kind + "EstimatedSpaceRequired"]);
            Assert.Equal((string)estimate["availableSizeMB"], (string)listed[kind + "AvailableSpace"]);
            Assert.Equal((string)(await FromDevice("api/v1/system/" + kind))["size"], (string)listed[kind + "Size"]);
        }
    }

    [Fact]
    public async Task HostnameIsSetOnTheDeviceAndARefusedNameKeepsTheOldOne()
    {
        await SwiftDevice.Unlocked(client);
        string old = (string)(await FromDevice("api/v1/device/general"))["hostName"];
        // listed first: a device whose address begins with this one's
        var devices = Selmeria.Device.Job.Setting._tpeAndPlatformList.data.platformDevices;
        var prefixed = new Selmeria.Utility.DeviceInfo { ipAddress = SwiftDevice.Ip + "0", lockStatus = true };
        // The rename must still reach the real device, which it would not if the program took the
        // first listed address that begins with the given one.
        devices.Insert(0, prefixed);
        try
        {
            var (status, body) = await Hostname("swift-renamed");
            Assert.Equal(200, status);
            Assert.Equal("swift-renamed", (string)Listed(body)["hostName"]);
            Assert.Equal("swift-renamed", (string)(await FromDevice("api/v1/device/general"))["hostName"]);

            (status, body) = await Hostname("not_valid");
            // A refused name gives 400 with the reason in the error message, and the program's
            // listing must keep the last accepted name.
            Assert.Equal(400, status);
            Assert.Contains("not a valid host name", (string)body["error"]["message"]);
            Assert.Equal("swift-renamed", (string)Listed((await client.Call(HttpMethod.Get, "device")).body)["hostName"]);
        }
        finally
        {
            devices.Remove(prefixed);
            // Restores the hostname read from the device before the test.
            await Hostname(old);
        }
    }

    [Fact]
    public async Task GeneralBySerialGivesTheUnlockedDevice()
    {
        await SwiftDevice.Unlocked(client);
        var general = await FromDevice("api/v1/device/general");
        var (status, body) = await client.Call(HttpMethod.Get, "device/general/" + SwiftDevice.Serial);
        Assert.Equal(200, status);
        Assert.Equal((string)general["modelName"], (string)body["data"]["modelName"]);
        Assert.Equal((string)general["biosVersion"], (string)body["data"]["biosVersion"]);
        // An unknown serial still gets an answer, with data set to null.
        Assert.Equal(JTokenType.Null, (await client.Call(HttpMethod.Get, "device/general/NO-SUCH-SERIAL")).body["data"].Type);
    }

    [Fact]
    public async Task RevokeClosesTheTunnelAndAWrongPasswordLeavesTheDeviceLocked()
    {
        await SwiftDevice.Unlocked(client);
        // Read before the revoke, so that the closed tunnel can be tried afterwards.
        string tunnel = Selmeria.Device.Job.Setting._tpeAndPlatformList.data.platformDevices.Single(d => d.ipAddress == SwiftDevice.Ip).tunnelIP;
        // Kept open for the whole test: the stop push is awaited below, and the later scan is
        // accepted only while a push connection is open.
        await using var pushes = await Pushes.Connect(Programs.Swift);

        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/revoke")).status);
        // The stop push carries one row per device, and Single requires exactly one row, for this
        // device.
        var row = (await pushes.WaitFor(m => (string)m["status"] == "stop"))["data"]["deviceOperationStatusList"].Single();
        Assert.Equal(SwiftDevice.Serial, (string)row["serialNumber"]);
        Assert.True((bool)row["lockStatus"]);
        Assert.True((bool)Listed((await client.Call(HttpMethod.Get, "device")).body)["lockStatus"]);
        // Any HttpRequestException from the old tunnel address counts as the tunnel being closed.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => DeviceRest.http.GetAsync($"https://{tunnel}/api/_/welcome"));

        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/deviceScan")).status);
        var (status, body) = await client.Call(HttpMethod.Post, "device/unlock", new { platformAccount = SwiftDevice.Account("Wrong#Pass0"), deviceIpList = new[] { SwiftDevice.Ip } });
        // A wrong password still gives HTTP 200; the failure shows only in the entry, which stays
        // locked and carries the message.
        Assert.Equal(200, status);
        Assert.True((bool)Listed(body)["lockStatus"]);
        Assert.Equal("Incorrect username or password. Please try again.", (string)Listed(body)["messageDetails"]);
    }

    [Fact]
    public async Task NewDeviceIsUnlockedWithTheFirstPasswordItIsGiven()
    {
        // The stand-in's account of a new device, as its setup leaves it: the password must change at the first login.
        Process.Start("sh", new[] { "-c", "echo 'newdevice:New#Pass1' | chpasswd && chage -d 0 newdevice" }).WaitForExit();
        // One body serves both unlock and password: userName and password log in, and newPassword
        // is the password to set.
        var request = new { platformAccount = new { userName = "newdevice", password = "New#Pass1", newPassword = "New#Pass2" }, deviceIpList = new[] { SwiftDevice.Ip } };
        // The push connection is opened just for the scan, because a scan without one is refused.
        await using (await Pushes.Connect(Programs.Swift))
        {
            Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/deviceScan")).status);
        }
        // The shell step above expires the account's password, so the first unlock reports
        // changePassword.
        Assert.True((bool)Listed((await client.Call(HttpMethod.Post, "device/unlock", request)).body)["changePassword"]);
        // its session has SSH and no tunnel yet
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/revoke")).status);

        await client.Call(HttpMethod.Post, "device/unlock", request);
        // After a second unlock, the password call with the same body sets the new password, so
        // the entry must be unlocked and the device must accept it on a direct login.
        var (status, body) = await client.Call(HttpMethod.Post, "device/password", request);
        Assert.Equal(200, status);
        Assert.False((bool)Listed(body)["lockStatus"]);
        Assert.Equal(SwiftDevice.Serial, (string)Listed(body)["serialNumber"]);
        Assert.Equal(200, (int)(await DeviceRest.http.PostAsJsonAsync("api/v1/auth", new { name = "newdevice", password = "New#Pass2" })).StatusCode);
        // Ends the newdevice session, leaving the device locked.
        await client.Call(HttpMethod.Post, "device/revoke");
    }

    [Fact]
    public async Task LoadedIpListListsEachPingingAddressAsALockedDevice()
    {
        // Scans first, with a connection open only for the scan, then holds a second connection to
        // catch the push that loadIpList sends.
        await using (await Pushes.Connect(Programs.Swift))
        {
            Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/deviceScan")).status);
        }
        await using var pushes = await Pushes.Connect(Programs.Swift);
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/loadIpList", new { deviceIpList = new[] { SwiftDevice.Ip, "198.51.100.1" } })).status);
        // Single requires that exactly one address from the loaded list is reported, locked, so
        // the second address must not appear.
        var found = (await pushes.WaitFor(m => (string)m["status"] == "scanning"))["data"]["deviceList"].Single();
        Assert.Equal(SwiftDevice.Ip, (string)found["ipv6Address"]);
        Assert.True((bool)found["lockStatus"]);
    }
}
