/*
 * Plain property classes for general settings, supported models, EULA text and supported TPE
 * versions. Each class named with a Data suffix wraps its payload in a single data property, and
 * ModelsItem comes from another namespace.
 */
using System.Collections.Generic;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;

namespace Selmeria.Device.GeneralInformation
{
    public class GeneralData
    {
        public General data { get; set; }
        public GeneralData()
        {
        }
    }


    /// <summary>
    /// Payload of GeneralData; lastCheckedTime is kept as a string, so its format depends on
    /// whatever code fills it.
    /// </summary>
    public class General
    {
        public List<ModelsItem> supportedModels { get; set; }
        public List<string> supportedVersion { get; set; }
        public string packageVersion { get; set; }
        public string newPackageVersion { get; set; }
        public bool autoCheckSetting { get; set; }
        public string lastCheckedTime { get; set; }
    }

    public class SupportModelData
    {
        public SupportModels data { get; set; }
        public SupportModelData()
        {
        }
    }


    public class SupportModels
    {
        public List<ModelsItem> models { get; set; }
        public List<string> supportModes { get; set; }
        public List<string> modelList { get; set; }
        public List<string> awsRegion { get; set; }
    }

    public class EULA
    {
        public string eula { get; set; }
    }

    public class EULAData
    {
        public EULA data { get; set; }
        public EULAData()
        {
        }
    }

    /// <summary>
    /// Unlike the other wrappers, data here is a bare list of version strings rather than a payload
    /// object.
    /// </summary>
    public class TPESupportVersion
    {
        public List<string> data { get; set; }
    }
}
