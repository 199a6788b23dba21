/*
 * Reads ThingsProProxy.json into an untyped object, which ReadDLMSettingsFromConfigFile then
 * indexes at DLM then Environment to fill the settings struct.
 */
using Newtonsoft.Json;

namespace Selmeria.Device.Swift
{
    public class ConfigFile
    {
        public struct DLMSettings
        {
            public string environment;

        }
        public void ReadDLMSettingsFromConfigFile(ref System.Object _jsonReader, ref DLMSettings dlmSettings)
        {
            dlmSettings.environment = ((dynamic)_jsonReader)["DLM"]["Environment"];
        }

        public System.Object ReadJSONConfigFile(string folderPath)
        {
            // folderPath needs a trailing separator, since the file name is appended without one.
            return JsonConvert.DeserializeObject(System.IO.File.ReadAllText(folderPath + "ThingsProProxy.json"));
        }
    }
}
