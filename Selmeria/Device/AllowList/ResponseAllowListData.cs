using System.Collections.Generic;

namespace Selmeria.Device.AllowList
{    
    /// <summary>
    /// Data sent back of the allow list from device .
    /// </summary>
    public class ResponseAllowListData
    {
        /// <summary>
        /// max rules this device can support 
        /// </summary>
        public int maxRulesNumber { get; set; }
        /// <summary>
        /// allowlist enabled / disabled
        /// </summary>
        public bool enable { get; set; }
        /// <summary>
        /// user defined rules
        /// </summary>
        public List<AllowListRule> rule { get; set; }
        /// <summary>
        /// host rules
        /// </summary>
        public List<AllowListRule> hostRule { get; set; }

        /// <summary>
        /// user fill message. 
        /// </summary>
        public  string message { get; set; }

    }
}
