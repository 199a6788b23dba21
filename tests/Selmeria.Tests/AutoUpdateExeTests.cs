using System.Diagnostics;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace Selmeria.Tests;

/// <summary>
/// UP-1: the updater run in an install folder, on the stand-ins of stubs/bin (sc.exe, the
/// installer template) found on PATH, with the update package that the cloud stand-in serves.
/// </summary>
public class AutoUpdateExeTests
{
    /// <summary>The updater's build output (referenced by the test project), as it is installed.</summary>
    public static readonly string[] UpdaterFiles = { "AutoUpdateExe.dll", "AutoUpdateExe.runtimeconfig.json", "AutoUpdateExe.deps.json", "Newtonsoft.Json.dll" };

    /// <summary>The stubs/bin folder on PATH (the folder that holds sc.exe).</summary>
    private static string StubBin => Environment.GetEnvironmentVariable("PATH").Split(':').First(d => File.Exists(Path.Combine(d, "sc.exe")));

    /// <summary>An installer of the stand-in template with the given files beside it as its payload.</summary>
    private static string Installer(string folder, string name, Dictionary<string, string> files)
    {
        Directory.CreateDirectory(Path.Combine(folder, "payload"));
        foreach (var file in files)
        {
            File.WriteAllText(Path.Combine(folder, "payload", file.Key), file.Value);
        }
        string setup = Path.Combine(folder, name);
        File.Copy(Path.Combine(StubBin, "installer", "AIG-QuickON-setup.exe"), setup);
        File.SetUnixFileMode(setup, (UnixFileMode)0b111_101_101);
        return setup;
    }

    private static Process Run(string file, string arguments, string state)
    {
        var start = new ProcessStartInfo(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["STUB_STATE_DIR"] = state;
        var process = Process.Start(start);
        process.StandardInput.Close();
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return process;
    }

    /// <summary>Version 1.0.0 installed in state/install with the given settings file, the updater's files beside it
    /// and its service registered; returns the install folder.</summary>
    private static string InstallVersion1(string state, string settings)
    {
        string home = Path.Combine(state, "install") + "/";
        Run(Installer(Path.Combine(state, "v1"), "AIG-QuickON-1.0.0-setup.exe", new() { ["AIGQuickON.json"] = settings, ["old.txt"] = "1" }), $"/DIR={home}", state);
        foreach (var file in UpdaterFiles)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), home + file);
        }
        Directory.CreateDirectory(Path.Combine(state, "services", "AIG QuickOn"));
        return home;
    }

    [Fact]
    public async Task UpdateReplacesTheInstallAndCarriesTheSettingsOver()
    {
        string state = Directory.CreateTempSubdirectory("up1").FullName, home = InstallVersion1(state, "{\"data\":{\"tppVersion\":\"1.0.0 (1)\",\"showTutorial\":true}}");
        File.WriteAllText(Path.Combine(state, "services", "AIG QuickOn", "state"), "RUNNING");
        string package = home + "AutoUpdateFolder\\/update-1.1.0";
        ZipFile.ExtractToDirectory(await new HttpClient().GetStreamAsync("https://api.update-prod.example/files/update-1.1.0.zip"), package);
        File.WriteAllText(Path.Combine(package, "SettingFile.json"), "{\"releaseNoteUrl\":\"https://notes\",\"lastCheckeTime\":\"Jan 02, 2024 10:00:00\",\"autoCheckSetting\":true,\"showTutorial\":false}");

        Assert.Equal(0, Run("dotnet", home + "AutoUpdateExe.dll", state).ExitCode);

        Assert.False(File.Exists(home + "old.txt"));
        Assert.False(Directory.Exists(Path.Combine(state, "services", "AIG QuickOn")));
        var settings = JObject.Parse(File.ReadAllText(home + "AIGQuickON.json"))["data"];
        Assert.Equal("1.1.0 (100)", (string)settings["tppVersion"]);
        Assert.False((bool)settings["showTutorial"]);
        Assert.True((bool)settings["autoCheckSetting"]);
        Assert.Equal("Jan 02, 2024 10:00:00", (string)settings["lastCheckedTime"]);
        Assert.Equal("https://notes", (string)settings["releasenoteUrl"]);
        Directory.Delete(state, true);
    }

    [Fact]
    public void UpdateWithoutAPackageKeepsTheInstall()
    {
        string state = Directory.CreateTempSubdirectory("up1").FullName, home = InstallVersion1(state, "{\"data\":{}}");

        Assert.Equal(0, Run("dotnet", home + "AutoUpdateExe.dll", state).ExitCode);

        Assert.True(File.Exists(home + "old.txt"));
        Assert.True(Directory.Exists(Path.Combine(state, "services", "AIG QuickOn")));
        Directory.Delete(state, true);
    }
}
