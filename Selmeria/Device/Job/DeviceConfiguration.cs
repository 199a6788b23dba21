/*
 * Request types for device jobs, nearly all deriving from AbstractJobs and so carrying the
 * deviceIpList of targets alongside their own options. Intermediate classes group related jobs:
 * ConfigurationOfJobs covers import and export, LinuxCommandOfJobs covers command and script runs,
 * ResetOfJobs covers system reset, and BackupOfJobs covers space calculation and backup create,
 * download, restore and delete. IFormFile members carry files uploaded in an ASP.NET Core form
 * post. Classes without a base, such as DownloadBackupData or HostnameData, are standalone
 * payloads, and SoftwareUpgradeByUrl records download progress for one plan.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Selmeria.Utility;

namespace Selmeria.Device.Job
{
    public class ImportConfigOfJobs : ConfigurationOfJobs
    {
        public string configuration { get; set; }
        public IFormFile configurationFile { get; set; }
    }

    public class ExportConfigOfJobs : ConfigurationOfJobs
    {
        public string password { get; set; }
        public string serialNumber { get; set; }
    }

    public class ExportConfigData
    {
        public string password { get; set; }
    }

    /// <summary>
    /// Adds nothing to AbstractJobs; it only groups ImportConfigOfJobs and ExportConfigOfJobs under
    /// one type.
    /// </summary>
    public class ConfigurationOfJobs : AbstractJobs
    {
    }

    public class SoftwareUpgradeOfJobs : AbstractJobs
    {
        public string softwareUpgrade { get; set; }
        public IFormFile softwareUpgradeFile { get; set; }
    }

    /// <summary>
    /// Setting keeps two lists of these, _SoftwareUpgradeByUrlList and _debDownloadList. Only
    /// firstDownload is a property; planId, debFileSucceed, debFileName and downloadCompleted are
    /// public fields, which matters to any serializer or binder that reads properties alone.
    /// </summary>
    public class SoftwareUpgradeByUrl
    {
        public string planId;

        public bool firstDownload { get; set; }
        
        public bool debFileSucceed;

        public string debFileName;

        public bool downloadCompleted;
    }

    public class TPEInstallationOfJobs : AbstractJobs
    {
        public string tpeInstallation { get; set; }
        public IFormFile tpeLocalFile { get; set; }
    }

    public class LinuxCommandOfJobs : AbstractJobs
    {
    }

    public class TPELinuxCommandOfJobs : LinuxCommandOfJobs
    {
        public string linuxCommand { get; set; }
        public IFormFile linuxCommandFile { get; set; }
    }
    
    public class ScriptOfJobs : LinuxCommandOfJobs
    {
        public IFormFile packageFile { get; set; }
        public IFormFile scriptFile { get; set; }
    }

    public class ResetOfJobs : AbstractJobs
    {
    }

    public class SystemResetOfJobs : ResetOfJobs
    {
        public string resetType { get; set; }
    }

    public class RebootOfJobs : AbstractJobs
    {
    }

    public class BackupOfJobs : AbstractJobs
    {
    }
    
    public class CalculateSpaceOfJobs : BackupOfJobs
    {
        public string spaceType { get; set; }
    }

    /// <summary>
    /// failbackIpList is a list separate from the inherited deviceIpList, and id is a string here
    /// rather than an int.
    /// </summary>
    public class SystemUpgradeOfJobs : AbstractJobs
    {
        public List<string> failbackIpList { get; set; }
        public string id { get; set; }
    }

    public class SystemPatchWindowsOfJobs : AbstractJobs
    {
        public string name { get; set; }
    }

    public class BackupFromFileOfJobs : AbstractJobs
    {
        public IFormFile backupFile { get; set; }
    }

    /// <summary>
    /// The MEM-suffixed job classes derive straight from AbstractJobs, not from BackupOfJobs as the
    /// non-MEM backup classes do. Every one except this class carries only deviceIpList.
    /// </summary>
    public class SystemImageFromFileOfJobsMEM : AbstractJobs
    {
        public string imageName { get; set; }
        public string approach { get; set; }
    }

    public class CreateBackupFileOfJobsMEM : AbstractJobs
    {
    }

    public class RestoreBackupFileOfJobsMEM : AbstractJobs
    {
    }

    public class DeleteBackupFileOfJobsMEM : AbstractJobs
    {
    }

    public class CreateSnapshotOfJobsMEM : AbstractJobs
    {
    }

    public class DeleteSnapshotOfJobsMEM : AbstractJobs
    {
    }

    public class RestoreSnapshotOfJobsMEM : AbstractJobs
    {
    }
    
    public class CreateBackupFileOfJobs : BackupOfJobs
    {
        public string serialNumber { get; set; }
    }
    
    public class DownloadBackupData
    {
        public string name { get; set; }
        public string filePath { get; set; }
    }
    
    /// <summary>
    /// Has the same name and filePath as DownloadBackupData, plus the inherited deviceIpList and an
    /// ipv6Address.
    /// </summary>
    public class DownloadBackupFileOfJobs : BackupOfJobs
    {
        public string ipv6Address { get; set; }
        public string name { get; set; }
        public string filePath { get; set; }
    }
    
    public class RestoreBackupData
    {
        public string name { get; set; }
        public string filePath { get; set; }
    }
    
    public class RestoreBackupFileOfJobs : BackupOfJobs
    {
        public string serialNumber { get; set; }
        public string name { get; set; }
        public string filePath { get; set; }
    }
    
    public class DeleteBackupFileOfJobs : BackupOfJobs
    {
        public string serialNumber { get; set; }
        public string name { get; set; }
        public string filePath { get; set; }
    }

    public class DeviceRegistrationOfJobs : AbstractJobs
    {
        public string cloudService { get; set; }
        public IFormFile cloudCaCertFile { get; set; }
        public IFormFile cloudCaPkFile { get; set; }
        public IFormFile cloudrootCaCertFile { get; set; }
    }

    public class SecurityOfJobs : AbstractJobs
    {
        public string security { get; set; }
    }
    
    public class HostnameData
    {
        public string hostname { get; set; }
        public string deviceIp { get; set; }
    }
    
    public class MdnsEnableData
    {
        public bool enable { get; set; }
        public string deviceIp { get; set; }
    }
}
