/*
 * Wraps the device's allow list reply under a single data property.
 */
namespace Selmeria.Device.AllowList
{
    public class ResponseAllowList
    {
        public ResponseAllowListData data { get; set; }
    }
}
