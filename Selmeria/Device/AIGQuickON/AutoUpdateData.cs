using Selmeria.Utility;

namespace Selmeria.Device.AIGQuickON
{
    /// <summary>
    /// Request bodies and replies of the program's own update: the auto-check and close-status
    /// switches, the message about a new version, and the settings that the updater carries over
    /// (SettingFile.json, read by AutoUpdateExe with the same names).
    /// </summary>
    public class autoCheckSetting
    {
        public bool enable { get; set; }
    }

    public class CloseStatusSetting
    {
        public bool closeStatus { get; set; }
    }

    public class tppUpgradeMessageData
    {
        public string currentVersion { get; set; }
        public string type { get; set; }
        public string newVersion { get; set; }
        public Repo.ReleaseNote releaseNote { get; set; }
        public bool closeStatus { get; set; }
    }

    public class tppUpgradeMessage
    {
        public tppUpgradeMessageData data { get; set; }
    }

    public class RecordConfig
    {
        public string releaseNoteUrl { get; set; }
        public string lastCheckeTime { get; set; }
        public bool autoCheckSetting { get; set; }
        public bool showTutorial { get; set; }
    }
}
