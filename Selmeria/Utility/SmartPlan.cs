/*
 * Plan models. SmartPlan groups the typed job sections with a plan id and name, and PlanContent
 * wraps it under data. The remaining classes describe plan-file lists and the requests that select
 * or load a plan file. All of them are property-only.
 */
namespace Selmeria.Utility
{
    /// <summary>
    /// UAP-RMM job - Support model
    /// </summary>
    public class SupportModel
    {
        public string model { get; set; }
    }

    /// <summary>
    /// The plan file
    /// </summary>
    public class SmartPlan
    {
        /// <summary>
        /// Sections are typed objects here, whereas SmartPlanReceived carries them as strings and
        /// also has a planProtection field that this class lacks.
        /// </summary>
        public SupportModel supportModel { get; set; }
        public TPEInstallation tpeInstallation { get; set; }
        public SoftwareUpgrade softwareUpgrade { get; set; }
        public Configuration configuration { get; set; }
        public CloudService cloudService { get; set; }
        public LinuxCommand linuxCommand { get; set; }
        public Security security { get; set; }
        public string planId { get; set; }
        public string planName { get; set; }
    }
    public class PlanContent
    {
        public SmartPlan data { get; set; }
    }

    public class PlanList
    {
        public int count { get; set; }
        public List<string> data { get; set; }
    }

    public class LoadPlanList
    {
        public int count { get; set; }
        public List<loadPlanFileData> data { get; set; }
    }
    public class loadPlanFileData
    {
        public string planFileName { get; set; }
        /// <summary>
        /// A string, not a DateTime.
        /// </summary>
        public string latestUsedTime { get; set; }
    }

    public class SelectLoadPlan
    {
        public string planFileName { get; set; }
        public string password { get; set; }
        public string planId { get; set; }
        public string planName { get; set; }
    }
    /// <summary>
    /// Has the same password and file name as SelectLoadPlan, without planId or planName.
    /// </summary>
    public class SelectLoadPlanWeb
    {
        public string password { get; set; }
        public string planFileName { get; set; }
    }

    public class LoadPlanInfo
    {
        public string planFileName { get; set; }
    }
}
