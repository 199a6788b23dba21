/*
 * Response shapes that GeneralUCO fills. GeneralData carries supported models, versions and
 * package-check settings, and SupportModelData carries model group names and AWS region display
 * names, each under a data property.
 */
namespace Selmeria.Utility
{
    public class GeneralData
    {
        public GeneralData() { }
        public General data { get; set; }
    }
    public class General
    {
        public General() { }
        public List<ModelsItem> supportedModels { get; set; }
        public List<string> supportedVersion { get; set; }
        public string packageVersion { get; set; }
        public string? newPackageVersion { get; set; }
        public bool autoCheckSetting { get; set; }
        public string lastCheckedTime { get; set; }
    }

    public class SupportModelData
    {
        public SupportModelData() { }
        public SupportModels data { get; set; }
    }
    public class SupportModels
    {
        public SupportModels() { }
        public List<string> modelGroupList { get; set; }
        public List<string> awsRegion { get; set; }
    }
}
