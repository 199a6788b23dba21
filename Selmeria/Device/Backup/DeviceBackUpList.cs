/*
 * Envelope types that put a backup's url and name, or a list of BackupFileData records, under a
 * data property.
 */
using System.Collections.Generic;
using System.Web;
using Selmeria.Utility;

namespace  Selmeria.Device.Backup
{
    public class BackupUrlData
    {
        public string url { get; set; }
        public string name { get; set; }
    }
    public class BackupUrlRoot
    {
        public BackupUrlData data { get; set; }
    }
    public class BackupFileListRoot
    {
        public List<BackupFileData> data { get; set; }
    }
}
