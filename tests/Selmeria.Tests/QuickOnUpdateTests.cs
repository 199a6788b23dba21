/*
 * Drives the QuickOn self-update routes and checks their effects in the settings JSON at
 * GlobalSettings._AIGQuickONJsonpath and in the update folder. Config reads that file fresh on
 * every call and can rewrite its data section first. This lets a test set up the state a route
 * starts from and then see what the route wrote. The update test runs the full path: a
 * cloudPackage check, the update call, then polling of the updater's log under a temporary
 * directory named by STUB_STATE_DIR.
 */
using Newtonsoft.Json.Linq;
using Selmeria.Utility;

namespace Selmeria.Tests;

/// <summary>
/// The self-update jobs of ConfigurationAPITest (QO-16 .. QO-18) on the cloud stand-in's update
/// service and the stand-ins of stubs/bin.
/// </summary>
public class QuickOnUpdateTests
{
    private readonly HttpClient client = Programs.QuickOn.CreateClient();

    /// <summary>The data of AIGQuickON.json, the file the program reads its settings from; edit changes it first.</summary>
    private static JToken Config(Action<JToken> edit = null)
    {
        // The file is read again on each call, so two calls in a row see different values if a
        // route wrote to it in between.
        var root = JObject.Parse(File.ReadAllText(GlobalSettings._AIGQuickONJsonpath));
        if (edit != null)
        {
            // The edit changes the parsed tree in place, and the whole document, not only data, is
            // written back.
            edit(root["data"]);
            File.WriteAllText(GlobalSettings._AIGQuickONJsonpath, root.ToString());
        }
        return root["data"];
    }

    [Fact]
    public async Task AutoCheckAndCloseStatusAreStoredInTheConfig()
    {
        // Each value is the negation of what is stored, so every run flips both settings and a
        // route that ignores its input fails; e.g. a stored false sends enable true.
        bool autoCheck = !(bool)Config()["autoCheckSetting"], close = !(bool)Config()["closeStatus"];
        var (status, body) = await client.Call(HttpMethod.Post, "aigQuickOn-upgrade/autoCheckSetting", new { enable = autoCheck });
        Assert.Equal(200, status);
        Assert.Equal(autoCheck, (bool)Config()["autoCheckSetting"]);
        await client.Call(HttpMethod.Post, "aigQuickOn-upgrade/closeStatusSetting", new { closeStatus = close });
        (_, body) = await client.Call(HttpMethod.Get, "aigQuickOn-upgrade/message");
        // closeStatus is checked through the message route rather than in the file.
        Assert.Equal(close, (bool)body["data"]["closeStatus"]);
    }

    [Fact]
    public async Task CloudPackageCheckOffersTheNewerVersionWithItsReleaseNote()
    {
        var (status, _) = await client.Call(HttpMethod.Post, "aigQuickOn-upgrade/cloudPackage");
        Assert.Equal(200, status);
        var (_, body) = await client.Call(HttpMethod.Get, "aigQuickOn-upgrade/message");
        Assert.Equal("new-version", (string)body["data"]["type"]);
        Assert.Equal("1.1.0", (string)body["data"]["newVersion"]);
        Assert.Equal("Cloud registration retries after a timeout.", (string)body["data"]["releaseNote"]["bugFixed"]);
    }

    [Fact]
    public async Task LastCheckLooksAgainAfterAWeekAndReopensTheNotice()
    {
        // A check time years in the past, an empty version and closeStatus true set up a stale
        // state that lastCheck must replace.
        Config(c => { c["autoCheckSetting"] = true; c["lastCheckedTime"] = "Jan 01, 2020 00:00:00"; c["newPackageVersion"] = ""; c["closeStatus"] = true; });
        var (status, _) = await client.Call(HttpMethod.Post, "aigQuickOn-upgrade/lastCheck");
        Assert.Equal(200, status);
        var config = Config();
        // The stored version carries a build number in parentheses, unlike the plain 1.1.0 that
        // the message route reports.
        Assert.Equal("1.1.0 (100)", (string)config["newPackageVersion"]);
        Assert.False((bool)config["closeStatus"]);
        // Only the date part is compared, in the same en-US format as the value written above;
        // e.g. "Jan 01, 2020 00:00:00" starts with "Jan 01, 2020".
        Assert.StartsWith(DateTime.Now.ToString("MMM dd, yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-US")), (string)config["lastCheckedTime"]);
    }

    [Fact]
    public async Task UpdateNowDownloadsThePackageInstallsTheUpdaterAndStartsIt()
    {
        // The old variable value is kept so the finally block can put it back.
        string state = Directory.CreateTempSubdirectory("qo18").FullName, before = Environment.GetEnvironmentVariable("STUB_STATE_DIR");
        Environment.SetEnvironmentVariable("STUB_STATE_DIR", state);
        // Removing a package folder left by an earlier run makes the file check below prove a new
        // download.
        string package = Path.Combine(GlobalSettings._autoUpdateFolderPath, "update-1.1.0");
        if (Directory.Exists(package))
        {
            Directory.Delete(package, true);
        }
        Config(c => c["downloadUrl"] = "");
        await client.Call(HttpMethod.Post, "aigQuickOn-upgrade/cloudPackage");
        GlobalSettings._planId = null; // no plan pending: the plan tests leave their last plan's id, which blocks the update
        try
        {
            var (status, _) = await client.Call(HttpMethod.Post, "aigQuickOn-upgrade");
            Assert.Equal(200, status);
            // The path under the temporary directory mirrors the updater's install folder.
            string log = Path.Combine(state, "C", "Program Files", "Selmeria", "Auto Updater", "Log\\Log.txt");
            // Polls every 100 ms for up to 300 rounds, about 30 seconds, until the log shows the
            // install line.
            for (int i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("None Install package")); i++)
            {
                await Task.Delay(100);
            }
            Assert.Contains("None Install package", File.ReadAllText(log));
            Assert.True(File.Exists(Path.Combine(package, "AIG-QuickON-1.1.0-setup.exe")));
            // The SettingFile.json in the package folder holds the check time under the key
            // lastCheckeTime, which must equal the config's lastCheckedTime.
            Assert.Equal((string)Config()["lastCheckedTime"], (string)JObject.Parse(File.ReadAllText(Path.Combine(package, "SettingFile.json")))["lastCheckeTime"]);
            var (_, body) = await client.Call(HttpMethod.Get, "aigQuickOn-upgrade/state");
            // After the update starts, the state route reports the action as upgrade.
            Assert.Equal("upgrade", (string)body["data"]["action"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_STATE_DIR", before);
            // The temporary directory is removed even when an assertion above fails.
            Directory.Delete(state, true);
        }
    }
}
