using System.Collections.Generic;

namespace Selmeria.Device.AllowList
{
    /// <summary>
    /// Rule context for allow list rule lest.
    /// </summary>
    public class ResponseRules
    {
        public ResponseRulesData data {get; set;}
    }
    public class ResponseRulesData
    {
        public List<AllowListRule> rule { get; set; }
    }
}
