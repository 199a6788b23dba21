/*
 * Loads AIGQuickON.json as a dynamic JSON object, then copies the DLM environment string from it
 * into a settings struct.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Selmeria.Device.AIGQuickON
{
    public class ConfigFile
    {
        //Environment
        public struct DLMSettings
        {
            public string environment;
        }

        public void ReadDLMSettingsFromConfigFile(ref dynamic _jsonReader, ref DLMSettings dlmSettings)
        {
            dlmSettings.environment = _jsonReader["DLM"]["Environment"];
        }
        public dynamic ReadJSONConfigFile(string folderPath) {
            // folderPath is joined without a separator, so it must end with one.
            string json = File.ReadAllText(folderPath + "AIGQuickON.json");
            dynamic jsonObj = JsonConvert.DeserializeObject(json);

            return jsonObj;
        }
    }
}
