/*
 * Wraps one BackupFileData record in a data property, as a response envelope.
 */
using Selmeria.Utility;

namespace Selmeria.Device.Backup
{
    public class CreateBackupFileRoot
    {
        public BackupFileData data { get; set; }
    }
}
