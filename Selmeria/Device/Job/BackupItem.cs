/*
 * Describes backing up one partition, with a mode string and compression off unless set.
 */
using System.Text.Json.Serialization;

namespace Selmeria.Device.Job
{
    public class BackupItem
    {
        public bool compress { get; set; } = false;
        public string mode { get; set; }

        public Utility.PartitionItem partition { get; set; }

    }
}
