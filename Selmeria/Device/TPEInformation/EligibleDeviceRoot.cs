/*
 * JSON shapes for a reply whose top-level data object says which devices are eligible. It holds
 * categories, model groups with their model names, version strings, MAC prefixes, scan retry and
 * timing values, and update-check fields such as download and release-note links. Newtonsoft.Json
 * binds keys to these properties by name, so renaming a property changes which key it reads.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selmeria.Device.TPEInformation
{
    public class ModelsItem
    {
        public string modelGroup { get; set; }
        public List<string> modelName { get; set; }
    }

    public class EligibleDeviceData
    {
        public List<string> categories { get; set; }
        public List<ModelsItem> models { get; set; }
        public List<string> thingsproVersion { get; set; }
        public string tppVersion { get; set; }
        public bool ScanAllDevices { get; set; }
        public string newPackageVersion { get; set; }
        public bool autoCheckSetting { get; set; }
        public string lastCheckedTime { get; set; }
        public bool closeStatus { get; set; }
        public string downloadUrl { get; set; }
        public string releasenoteUrl { get; set; }
        public string DLM { get; set; }
        public bool showTutorial { get; set; }
        public int ScanRetry { get; set; }
        public int ScanMilliSeconds { get; set; }
        public List<string> macPrefixes { get; set; }
    }
    public class EligibleDeviceRoot
    {
        public EligibleDeviceData data { get; set; }
    }
}
