/*
 * Loads a fixed-name JSON file from a folder as an untyped dynamic object, and copies its
 * DLM.Environment value into a DLMSettings struct passed by reference.
 */
using Newtonsoft.Json;
using Selmeria.Utility;

namespace Selmeria.Device.AIGQuickON
{
    public class ConfigFile
    {
        public void ReadDLMSettingsFromConfigFile(ref dynamic _jsonReader, ref DLMSettings dlmSettings)
        {
            dlmSettings.environment = _jsonReader["DLM"]["Environment"];
            return;
        }
        public dynamic ReadJSONConfigFile(string folderPath)
        {
            // folderPath is joined by plain concatenation, so it must end with a directory
            // separator.
            string jsonData = System.IO.File.ReadAllText(folderPath + "AIGQuickON.json");
            dynamic ConfigFile = JsonConvert.DeserializeObject(jsonData);
            return ConfigFile;
        }
        public struct DLMSettings
        {
            public string environment;
        }
    }
}
