using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.AllowList
{
    /// <summary>
    /// return message of allow list.
    /// </summary>
    public class ResponseAllowListResultData
    {
        public IDDResultSchema result { get; set; }
    }
    public class ResponseAllowListResult
    {
        public ResponseAllowListResultData data { get; set; }
    }
}
