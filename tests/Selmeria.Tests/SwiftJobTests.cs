/*
 * Runs Swift's device jobs end to end and checks their results both in the job's completion push
 * and on the device itself. SwiftJob.Run opens the push connection, sends the request, waits for
 * the complete JOB_STATUS push and returns the device's row from it. Form sends multipart uploads
 * for the routes that take files. DeviceRest logs in to the device's own REST API on each attempt
 * and retries for up to a minute, so tests can set a marker such as the SNMP read community before
 * a job and read it after a restart. The tests pair marker changes with backup, snapshot, reset
 * and upgrade jobs to show which value each job leaves.
 */
using System.Formats.Tar;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selmeria.Tests;

/// <summary>
/// Runs Swift's background jobs (SetJobUCO) on the unlocked stand-in device and collects what they
/// push on the WebSocket; reads and writes the device's own REST API around them.
/// </summary>
public static class SwiftJob
{
    /// <summary>
    /// The one-address list sent as deviceIpList in every job body, so each job targets only this
    /// device.
    /// </summary>
    public static readonly string[] Device = { SwiftDevice.Ip };

    /// <summary>
    /// Sends the request, waits for the job's "complete" push and returns the device's row of it.
    /// The first push of the job and the last one name the same provisioningAction.
    /// </summary>
    public static async Task<JToken> Run(Func<Task<(int status, JToken body)>> send, int seconds = 120)
    {
        // The connection opens before the request is sent, so the job's pushes cannot arrive
        // before anyone listens, and it is disposed when Run returns.
        await using var pushes = await Pushes.Connect(Programs.Swift);
        var (status, body) = await send();
        Assert.True(status == 200, body?.ToString());
        // Only the wait for completion gets the caller's timeout, 120 seconds by default; long
        // jobs such as resets and upgrades pass 300 or 400.
        var done = await pushes.WaitFor(m => (string)m["eventType"] == "JOB_STATUS" && (string)m["status"] == "complete", seconds);
        var first = await pushes.WaitFor(m => (string)m["eventType"] == "JOB_STATUS");
        // Matching provisioningAction guards against taking another job's completion as this
        // one's.
        Assert.Equal((string)first["data"]["provisioningAction"], (string)done["data"]["provisioningAction"]);
        // Single throws unless the completion lists this device exactly once.
        return done["data"]["deviceOperationStatusList"].Single(d => (string)d["ipAddress"] == SwiftDevice.Ip);
    }

    /// <summary>
    /// Wraps Call in a delegate so that Run can send it after the push connection is open.
    /// </summary>
    public static Task<JToken> Run(this HttpClient client, HttpMethod method, string route, object body, int seconds = 120) =>
        Run(() => client.Call(method, route, body), seconds);

    /// <summary>
    /// A multipart POST with the device list and the given files.
    /// </summary>
    public static async Task<(int status, JToken body)> Form(this HttpClient client, string route, params (string field, string name, byte[] data, string type)[] files)
    {
        // The device list goes in as a plain text field named deviceIpList, ahead of the files.
        var form = new MultipartFormDataContent { { new StringContent(SwiftDevice.Ip), "deviceIpList" } };
        foreach (var file in files)
        {
            var part = new ByteArrayContent(file.data);
            part.Headers.ContentType = new MediaTypeHeaderValue(file.type);
            // Each tuple becomes one part with the given form field, file name and content type;
            // an empty files array posts only the device list.
            form.Add(part, file.field, file.name);
        }
        // Form builds the api/v1/utility/ path itself instead of going through Call.
        var response = await client.PostAsync("api/v1/utility/" + route, form);
        string text = await response.Content.ReadAsStringAsync();
        // An empty response body yields a null body instead of a parse error.
        return ((int)response.StatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
    }
}

/// <summary>
/// The stand-in device's own REST API: sets a value before a job and reads what the job left,
/// waiting while the device restarts (503).
/// </summary>
public static class DeviceRest
{
    public static readonly HttpClient http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
    {
        BaseAddress = new Uri("https://127.0.0.1:8443/")
    };

    public static async Task<JToken> Send(HttpMethod method, string path, object body = null)
    {
        // Retries once a second until 60 seconds have passed; the loop ends only by returning the
        // data or by the assertion failing.
        for (var end = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(1000))
        {
            // Logs in again on every attempt, so a token ended by a restart is never reused.
            var login = await http.PostAsJsonAsync("api/v1/auth", new { name = SwiftDevice.User, password = SwiftDevice.Password });
            // A new request message is built each time because HttpClient will not send the same
            // HttpRequestMessage twice.
            var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
            if (login.IsSuccessStatusCode)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (string)JToken.Parse(await login.Content.ReadAsStringAsync())["data"]["token"]);
                var response = await http.SendAsync(request);
                // Any non-success answer, such as 503 while the device restarts, falls through to
                // another attempt.
                if (response.IsSuccessStatusCode)
                {
                    return JToken.Parse(await response.Content.ReadAsStringAsync())["data"];
                }
            }
            // Fails only once the deadline has passed; before that the loop waits a second and
            // tries again.
            Assert.True(DateTime.UtcNow < end, "the device does not answer " + path);
        }
    }
}

/// <summary>
/// Most tests unlock the device first; the factory reset test ends by revoking the program's
/// sessions so the next test unlocks again.
/// </summary>
public class SwiftJobTests
{
    private readonly HttpClient client = Programs.Swift.CreateClient();

    /// <summary>
    /// The SNMP read community serves as a marker: tests set it, run a job and read it back to see
    /// which value the job left.
    /// </summary>
    private static Task SetCommunity(string community) => DeviceRest.Send(HttpMethod.Patch, "api/v1/system/snmp", new { readCommunity = community });

    private static async Task<string> Community() => (string)(await DeviceRest.Send(HttpMethod.Get, "api/v1/system/snmp"))["readCommunity"];

    [Fact]
    public async Task BackupCreateDownloadListAndDelete()
    {
        await SwiftDevice.Unlocked(client);
        var row = await client.Run(HttpMethod.Post, "backup/create", new { deviceIpList = SwiftJob.Device });
        Assert.Equal("succeed", (string)row["backupStatus"]);
        Assert.True((bool)row["backupAvailable"]);

        // The address is escaped because it goes into the path, and an IPv6 address contains
        // colons.
        var (status, body) = await client.Call(HttpMethod.Post, "backup/download/" + Uri.EscapeDataString(SwiftDevice.Ip));
        Assert.True(status == 200, body?.ToString());
        // Only the path of the returned URL is used, so the download goes to the test client's own
        // host; the first tar entry holds the backup's JSON.
        var tar = new TarReader(new MemoryStream(await client.GetByteArrayAsync(new Uri((string)body["data"]["url"]).AbsolutePath))).GetNextEntry();
        var backup = JObject.Parse(new StreamReader(tar.DataStream).ReadToEnd());
        // The creation time in the job row and inside the file must agree, which ties the file to
        // this job.
        Assert.Equal((string)row["backupCreateTime"], (string)backup["createTime"]);
        Assert.Equal(SwiftDevice.Serial, (string)backup["serialNumber"]);

        // The program's list, the device's own record and the download's file name must all
        // describe the same single backup.
        var listed = (await client.Call(HttpMethod.Get, "backup/" + SwiftDevice.Serial)).body["data"].Single();
        var onDevice = await DeviceRest.Send(HttpMethod.Get, "api/v1/system/backup");
        Assert.Equal((string)onDevice["createTime"], (string)listed["createTime"]);
        Assert.Equal((string)onDevice["size"], (string)listed["size"]);
        Assert.Equal((string)body["data"]["name"], (string)listed["name"]);
        // An unknown serial answers 400 rather than an empty list.
        Assert.Equal(400, (await client.Call(HttpMethod.Get, "backup/NOSUCHSERIAL")).status);

        row = await client.Run(HttpMethod.Post, "backup/delete", new { deviceIpList = SwiftJob.Device });
        Assert.Equal("succeed", (string)row["backupStatus"]);
        Assert.False((bool)row["backupAvailable"]);
        Assert.Empty((await client.Call(HttpMethod.Get, "backup/" + SwiftDevice.Serial)).body["data"]);
        (status, body) = await client.Call(HttpMethod.Post, "backup/download/" + Uri.EscapeDataString(SwiftDevice.Ip));
        Assert.Equal(400, status);
        Assert.Equal("no backup file", (string)body["error"]["message"]);
    }

    [Fact]
    public async Task ScanWhileAJobRunsIsAccepted()
    {
        await SwiftDevice.Unlocked(client);
        // Pushes are collected from before the snapshot starts, so neither the scan result nor the
        // job's completion is missed.
        await using var pushes = await Pushes.Connect(Programs.Swift);
        // The snapshot job is started without Run so that the scan can be sent while the job is
        // still going.
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "snapshot/create", new { deviceIpList = SwiftJob.Device })).status);
        var (status, body) = await client.Call(HttpMethod.Post, "device/deviceScan");
        Assert.True(status == 200, body?.ToString());
        // The scan is accepted while the job runs, and its pushed device list includes this
        // device.
        await pushes.WaitFor(m => (string)m["eventType"] == "BROADCAST_SEARCH" && m["data"]["deviceList"].Any(d => (string)d["ipv6Address"] == SwiftDevice.Ip));
        // The next job starts only after this one: its end would otherwise be pushed as the next job's.
        await pushes.WaitFor(m => (string)m["eventType"] == "JOB_STATUS" && (string)m["status"] == "complete", 120);
    }

    [Fact]
    public async Task BackupRestoreAndRestoreFromFileBringTheSettingsBack()
    {
        await SwiftDevice.Unlocked(client);
        string saved = "backup-" + Guid.NewGuid().ToString("N")[..8];
        await SetCommunity(saved);
        await client.Run(HttpMethod.Post, "backup/create", new { deviceIpList = SwiftJob.Device });
        var (_, body) = await client.Call(HttpMethod.Post, "backup/download/" + Uri.EscapeDataString(SwiftDevice.Ip));
        // The bytes are kept so they can be uploaded again for the restore from file.
        byte[] file = await client.GetByteArrayAsync(new Uri((string)body["data"]["url"]).AbsolutePath);

        await SetCommunity("changed");
        // The restore must bring back the marker set before the backup, undoing the change to
        // "changed".
        var row = await client.Run(HttpMethod.Post, "backup/restore", new { deviceIpList = SwiftJob.Device });
        Assert.Equal("succeed", (string)row["backupStatus"]);
        Assert.Equal(saved, await Community());

        await SetCommunity("changed");
        // The same bytes sent as text/plain are refused with 400 straight from the upload, with no
        // job started.
        Assert.Equal(400, (await client.Form("backup/fromFile", ("backupFile", "backup.tar", file, "text/plain"))).status);
        // With the tar content type and the name from the download, the upload starts a job, and
        // Run waits for it.
        row = await SwiftJob.Run(() => client.Form("backup/fromFile", ("backupFile", (string)body["data"]["name"], file, "application/x-tar")));
        Assert.Equal("succeed", (string)row["backupStatus"]);
        Assert.Equal(saved, await Community());
    }

    [Fact]
    public async Task SnapshotCreateRestoreAndDelete()
    {
        await SwiftDevice.Unlocked(client);
        string saved = "snapshot-" + Guid.NewGuid().ToString("N")[..8];
        await SetCommunity(saved);
        var row = await client.Run(HttpMethod.Post, "snapshot/create", new { deviceIpList = SwiftJob.Device });
        Assert.Equal("succeed", (string)row["snapshotStatus"]);
        Assert.True((bool)row["snapshotAvailable"]);

        await SetCommunity("changed");
        // Snapshot restore gets 300 seconds.
        row = await client.Run(HttpMethod.Post, "snapshot/restore", new { deviceIpList = SwiftJob.Device }, 300);
        Assert.Equal("succeed", (string)row["snapshotStatus"]);
        Assert.Equal(saved, await Community());

        row = await client.Run(HttpMethod.Post, "snapshot/delete", new { deviceIpList = SwiftJob.Device });
        Assert.Equal("succeed", (string)row["snapshotStatus"]);
        Assert.False((bool)row["snapshotAvailable"]);
        // After the delete the device reports no snapshot size.
        Assert.Null((string)(await DeviceRest.Send(HttpMethod.Get, "api/v1/system/snapshot"))["size"]);
        // Unlock reads the device's snapshot again: none.
        var (_, body) = await client.Call(HttpMethod.Post, "device/unlock", new { platformAccount = SwiftDevice.Account(), deviceIpList = SwiftJob.Device });
        Assert.False((bool)body["data"]["platformDevices"].Single(d => (string)d["ipAddress"] == SwiftDevice.Ip)["snapshotAvailable"]);
    }

    [Fact]
    public async Task RebootRestartsTheDeviceAndReadsGoOnAfterIt()
    {
        await SwiftDevice.Unlocked(client);
        // The boot time from before the job lets the test show afterwards that the device really
        // restarted.
        string bootBefore = (string)(await DeviceRest.Send(HttpMethod.Get, "api/v1/device/general"))["lastBootTime"];
        // Run is started but not awaited, so reads can be polled while the device restarts; the
        // job itself still waits up to 300 seconds.
        var job = SwiftJob.Run(() => client.Call(HttpMethod.Post, "reboot", new { deviceIpList = SwiftJob.Device }), 300);
        int status = 200;
        // Status starts at 200 so the loop runs; it reads every 500 ms for up to 20 seconds and
        // stops at the first answer other than 200.
        for (var end = DateTime.UtcNow.AddSeconds(20); status == 200 && DateTime.UtcNow < end; await Task.Delay(500))
        {
            status = (await client.Call(HttpMethod.Get, "computerInterface/pushButton/" + SwiftDevice.Serial)).status;
        }
        // While the device restarts a read answers the device's own status, not "session expired".
        Assert.Equal(503, status);

        var row = await job;
        Assert.Equal("succeed", (string)row["resetStatus"]);
        Assert.Equal(1, (int)row["ethernetId"]);
        Assert.NotEqual(bootBefore, (string)(await DeviceRest.Send(HttpMethod.Get, "api/v1/device/general"))["lastBootTime"]);
        // Once the job has completed, reads through the program work again.
        Assert.Equal(200, (await client.Call(HttpMethod.Get, "computerInterface/pushButton/" + SwiftDevice.Serial)).status);
    }

    [Fact]
    public async Task FactoryResetRestoresTheDefaults()
    {
        await SwiftDevice.Unlocked(client);
        await SetCommunity("before-reset");
        // Factory reset gets 400 seconds.
        var row = await client.Run(HttpMethod.Post, "reset", new { deviceIpList = SwiftJob.Device, resetType = "factory" }, 400);
        Assert.Equal("succeed", (string)row["resetStatus"]);
        // After the reset the community is public, replacing before-reset.
        Assert.Equal("public", await Community());
        // The reset ended the device's sessions: a job sent with the old one fails and locks the device; the revoke
        // clears the program's sessions, so that the next test unlocks it again.
        row = await client.Run(HttpMethod.Post, "ethernets", new { deviceIpList = SwiftJob.Device, enableMCM = false });
        Assert.Equal("failed", (string)row["ethernetStatus"]);
        Assert.True((bool)row["lockStatus"]);
        Assert.Equal(200, (await client.Call(HttpMethod.Post, "device/revoke")).status);
    }

    [Fact]
    public async Task SystemImageInstallsTheImage()
    {
        await SwiftDevice.Unlocked(client);
        // A random version from 1.100.0 to 1.998.0 names the image, so the firmware read-back can
        // only match this install.
        string version = "1." + Random.Shared.Next(100, 999) + ".0";
        var row = await client.Run(HttpMethod.Post, "systemImage", new { deviceIpList = SwiftJob.Device, imageName = $"IPC-2000_{version}.img", approach = "keep" }, 400);
        Assert.Equal("succeed", (string)row["softwareUpgradeStatus"]);
        Assert.Equal(version, (string)(await DeviceRest.Send(HttpMethod.Get, "api/v1/device/general"))["firmwareVersion"]);
    }

    [Fact]
    public async Task SoftwareUpgradeListsTheRepositoryAndRunsTheUpgrade()
    {
        // The repository listing is checked before the unlock and must hold exactly one update and
        // one image for AIG-301.
        var (status, body) = await client.Call(HttpMethod.Get, "software-upgrade/AIG-301");
        Assert.Equal(200, status);
        Assert.Equal("system-update-1.1.0", (string)body["data"]["updateList"].Single()["id"]);
        Assert.Equal("system-image-1.1.0", (string)body["data"]["imageList"].Single()["id"]);

        await SwiftDevice.Unlocked(client);
        // The pack is picked by id from the IPC-2000 list, which also supplies its version and
        // build number.
        var pack = (await client.Call(HttpMethod.Get, "software-upgrade/IPC-2000")).body["data"]["updateList"].Single(u => (string)u["id"] == "system-update-2.4.0");
        var row = await client.Run(HttpMethod.Post, "software-upgrade", new { deviceIpList = SwiftJob.Device, failbackIpList = Array.Empty<string>(), id = (string)pack["id"] }, 300);
        Assert.Equal("succeed", (string)row["softwareUpgradeStatus"]);
        // The device reports version and build joined by a hyphen; e.g. version 2.4.0 with build n
        // reads 2.4.0-n.
        Assert.Equal($"{pack["version"]}-{pack["buildNumber"]}", (string)(await DeviceRest.Send(HttpMethod.Get, "api/v1/device/general"))["softwareVersion"]);
        // An unknown id still gets 200 and a job; the failure shows only in the job's row.
        row = await client.Run(HttpMethod.Post, "software-upgrade", new { deviceIpList = SwiftJob.Device, failbackIpList = Array.Empty<string>(), id = "no-such-update" });
        Assert.Equal("failed", (string)row["softwareUpgradeStatus"]);
    }

    [Fact]
    public async Task SoftwareUpgradeWithAPackOfAnotherModelFails()
    {
        await SwiftDevice.Unlocked(client);
        string before = (string)(await DeviceRest.Send(HttpMethod.Get, "api/v1/device/general"))["softwareVersion"];
        // The pack id names another model, so the job must fail and leave the version read above
        // unchanged.
        var row = await client.Run(HttpMethod.Post, "software-upgrade", new { deviceIpList = SwiftJob.Device, failbackIpList = Array.Empty<string>(), id = "system-update-2.4.0-ipc-2100" }, 300);
        Assert.Equal("failed", (string)row["softwareUpgradeStatus"]);
        Assert.Equal("Device Update failed", (string)row["message"]["value"]);
        Assert.Equal(before, (string)(await DeviceRest.Send(HttpMethod.Get, "api/v1/device/general"))["softwareVersion"]);
    }

    [Fact]
    public async Task ScriptRunsOnTheDeviceWithItsPackage()
    {
        // The script writes to a unique /tmp path, and the test reads that same path with
        // File.ReadAllText.
        string output = "/tmp/swift-script-" + Guid.NewGuid().ToString("N");
        // The script copies the uploaded package.txt and appends id -u; the package text has no
        // newline, so a root run gives the GUID followed by 0 and a newline.
        byte[] script = Encoding.UTF8.GetBytes($"#!/bin/sh\ncat package.txt > {output}\nid -u >> {output}\n");
        // package/content only echoes the uploaded script's name and text back, and it is called
        // before the device is unlocked.
        var (status, body) = await client.Form("package/content", ("scriptFile", "run.sh", script, "text/x-sh"));
        Assert.Equal(200, status);
        Assert.Equal("run.sh", (string)body["fileName"]);
        Assert.Equal(Encoding.UTF8.GetString(script), (string)body["content"]);

        await SwiftDevice.Unlocked(client);
        string package = Guid.NewGuid().ToString();
        // Package and script are uploaded together in one form, and the job runs the script with
        // the package beside it.
        var row = await SwiftJob.Run(() => client.Form("package", ("packageFile", "package.txt", Encoding.UTF8.GetBytes(package), "text/plain"), ("scriptFile", "run.sh", script, "text/x-sh")));
        Assert.Equal("succeed", (string)row["scriptStatus"]);
        Assert.Equal(package + "0\n", File.ReadAllText(output));
        File.Delete(output);
    }
}
