/*
 * Loads the eligible-device configuration, sets its showTutorial flag and saves the whole
 * configuration as JSON to AIGQuickON.json in the base directory.
 */
using Selmeria.Utility;
using Selmeria.Device.Scanning;
using System.IO;
using RestSharp;
using Selmeria.Device.LinuxCommand;
using Newtonsoft.Json;
using Setting = Selmeria.Utility.Setting;

namespace Selmeria.Device.AIGQuickON
{
    public class TutorialUCO
    {
        public static void SetTutorial(Tutorial tutorial)
        {
            EligibleDeviceRoot eligibleDevice = GetEligibleDeviceUCO.ReadConfig(GlobalSettings.utility_type);

            string configFile = Path.GetFullPath(Path.Combine(Setting.BaseDirectoryPath, "AIGQuickON.json")); //標準寫法，屬於全域路徑



            // Only this flag changes; every other loaded field is written back as read. A null
            // tutorial throws here, before any write.
            eligibleDevice.data.showTutorial = tutorial.showTutorial;

            // WriteAllText replaces the file's entire contents.
            File.WriteAllText(configFile, Newtonsoft.Json.JsonConvert.SerializeObject(eligibleDevice));
        }
    }


    public class Tutorial
    {
        public bool showTutorial { get; set; }
    }

    public class TutorialData
    {
        public Tutorial data { get; set; }
    }
}
