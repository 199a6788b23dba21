/*
 * Holds only a mode string for a snapshot request.
 */
namespace Selmeria.Device.Job
{
    public class SnapshotItem
    {
        public string mode { get; set; }
    }
}
