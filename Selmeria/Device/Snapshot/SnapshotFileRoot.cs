/*
 * Response shapes for JSON parsing: one backup file entry, a URL, and a list of backup file
 * entries, each held under a data property.
 */
using Selmeria.Utility;

namespace Selmeria.Device.Snapshot
{
    public class CreateSnapshotFileRoot
    {
        public BackupFileData data { get; set; }
    }
    public class SnapshotUrlData
    {
        public string url { get; set; }
    }
    public class SnapshotUrlRoot
    {
        public SnapshotUrlData data { get; set; }
    }
    public class SnapshotFileListRoot
    {
        public List<BackupFileData> data { get; set; }
    }
}
