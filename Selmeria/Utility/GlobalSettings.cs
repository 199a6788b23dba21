/*
 * Holds static state shared across the whole process: install-relative file and folder paths, the
 * shared HTTP handler, the logger, job and plan status objects, scan results and lock objects.
 * Field initializers build the paths from the application's base directory. SetLogPath later
 * resolves the install location through SetBasePath and rebuilds some of those paths, so it must
 * run before code reads the paths it changes. SetClientHandler sets up the shared handler and the
 * process-wide ServicePointManager options. The rest of the file declares request models that each
 * carry a device IP list plus an operation-specific string or uploaded file.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using Renci.SshNet.Common;

namespace Selmeria.Utility
{
    public class GlobalSettings
    {
        /// <summary>
        /// Every HttpClient built from this handler shares it. HttpClientHandler throws
        /// InvalidOperationException if its properties change after it has sent a request, so
        /// SetClientHandler must run before first use.
        /// </summary>
        public static HttpClientHandler _clientHandler = new HttpClientHandler();

        public static string _planId;
        public static string _wwwrootPath = string.Empty;
        public static string utility_type = String.Empty;
        public static string SpecifiedDebFile = string.Empty;
        /// <summary>
        /// Both fields start with the same value. The methods below reassign only
        /// _BaseDirectoryPath, so they leave BaseDirectoryPath at the AppDomain directory.
        /// </summary>
        public static string BaseDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;
        public static string _BaseDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static initializers run in textual order, so each path depends on the fields declared
        /// above it. Moving _BaseDirectoryPath below this line would pass null to Path.Combine,
        /// which throws during type initialization.
        /// </summary>
        public static string _LoadTaskFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "LoadTaskFolder"));
        public static string _TaskFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(_LoadTaskFolder, "TaskFolder"));
        /// <summary>
        /// SetLogPath does not rebuild the auto-update, plan, EULA, JSON or installer paths below.
        /// They stay under the AppDomain base directory even when the install location differs.
        /// </summary>
        public static string _autoUpdateFolderPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "AutoUpdateFolder"));
        public static string _DebPoolPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "DebPool"));
        public static string _DebCalculationFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "DebPool", "DebCalculation.ini"));
        public static string _SavePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "PlanFolder"));
        public static string LoadPlanListFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(BaseDirectoryPath, "loadPlanList.json"));
        public static string _TPEEULApath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "Final_SELMERIA_TPE_EULA.txt"));
        public static string _TPPEULApath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "Final_SELMERIA_TPP_EULA.txt"));
        public static string _AIGQNEULApath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "Final_SELMERIA_AIG_QuickON_EULA.txt"));
        
        public static string _TPPJsonpath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "ThingsProProxy.json"));
        public static string _AIGQuickONJsonpath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "AIGQuickON.json"));

        public static string _updaterInstall = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "AutoUpdateWebSetup.msi"));
        /// <summary>
        /// This absolute Windows path does not depend on either base directory field.
        /// </summary>
        public static string _updaterExe = @"C:\Program Files\Selmeria\Auto Updater\AutoUpdateExe.exe";

        public static bool _isWindows = true;

        public static int _allStepCount = 0;
        public static bool _isReboot = false;

        /// <summary>
        /// SetLogPath points this logger at Log/Log.txt under the resolved base path.
        /// </summary>
        public static Logger _logger = new Logger();

        /// <summary>
        /// JobUCO reads and rewrites this object's per-device list and its allJobsCompleted string.
        /// Only JobUCO.GetJobStatus does so under a lock.
        /// </summary>
        public static OperationStatus.JobStatus _jobStatus = new OperationStatus.JobStatus();
        public static OperationStatus.CreatePlanStatus _createPlanStatus = new OperationStatus.CreatePlanStatus();
        public static PlanContent _PlanContent = new PlanContent();

        /// <summary>
        /// Two independent containers start with empty device lists, so callers can add to them or
        /// count them without a null check. JobUCO.SetDeviceApiAccount searches only
        /// _tpeAndPlatformList.
        /// </summary>
        public static TpeAndPlatformList _scanLock_tpeAndPlatformList = new TpeAndPlatformList()
        {
            data = new TpeAndPlatformListData()
            {
                tpeDevices = new List<DeviceInfo>(),
                platformDevices = new List<DeviceInfo>()
            }
        };

        public static TpeAndPlatformList _tpeAndPlatformList = new TpeAndPlatformList()
        {
            data = new TpeAndPlatformListData()
            {
                tpeDevices = new List<DeviceInfo>(),
                platformDevices = new List<DeviceInfo>()
            }
        };


        public static List<SoftwareUpgradeCheck.SoftwareUpgradeByUrl> _SoftwareUpgradeByUrlList = new List<SoftwareUpgradeCheck.SoftwareUpgradeByUrl>();
        public static List<SoftwareUpgradeCheck.SoftwareUpgradeByUrl> _debDownloadList = new List<SoftwareUpgradeCheck.SoftwareUpgradeByUrl>();

        public static EligibleDeviceRoot _GeneralEligibleDeviceList = new EligibleDeviceRoot();
        /// <summary>
        /// Created as a DeviceLogin with acceptEULA set. It is a separate object from _deviceLogin,
        /// which starts null.
        /// </summary>
        public static Login _defaultLogin = new DeviceLogin() { name = "admin", password = "admin@123", acceptEULA = true }; 
        public static bool _isScanning = false;
        public static bool _isScanTPEdevice = false;
        public static bool _planScanStop = false;
        public static AbstractDeviceScanning _parameterForPlatformAndDeviceScanning;
        /// <summary>
        /// Starts null. JobUCO calls WriteToCSV on it for every device when a run ends, so it must
        /// be assigned before NoneJob or DeleteDownLoadFolder runs.
        /// </summary>
        public static ExportCSV _exportCSV = null;

        public static Login _deviceLogin;


        /// <summary>
        /// Readonly, so every lock statement on it uses the same instance. A reassigned lock object
        /// would let two threads hold different locks over the same data.
        /// </summary>
        public static readonly object _debDownloadLock = new object();
        public static StateData _stateData = new StateData() { action = "normal", state = "" };
        public static StateItem _stateItem = new StateItem() { data = _stateData };
        /// <summary>
        /// Separate from _debDownloadLock, so holding one does not block code that locks the other.
        /// </summary>
        public static readonly object LockScan = new object();
        public static int _upgradetimeOut = 86400;

        /// <summary>
        /// Replaces the initializer values of _BaseDirectoryPath, the task folders and the DebPool
        /// paths with values built from the install location. Order matters inside: _TaskFolder is
        /// built from the freshly updated _LoadTaskFolder.
        /// </summary>
        public static void SetLogPath()
        {
            // SetBasePath also creates the plan list file, so every SetLogPath call has that side
            // effect.
            _BaseDirectoryPath = SetBasePath();
            _logger.SetLogPath(System.IO.Path.Combine(_BaseDirectoryPath, "Log", "Log.txt"));
            
            _LoadTaskFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "LoadTaskFolder"));

            _TaskFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(_LoadTaskFolder, "TaskFolder"));

            _DebPoolPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "DebPool"));

            _DebCalculationFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(_BaseDirectoryPath, "DebPool", "DebCalculation.ini"));
        }

        /// <summary>
        /// On Windows, reads InstallLocation from an uninstall registry key and falls back to the
        /// AppDomain base directory when the value is absent. On other systems, uses a fixed path.
        /// For example, with no registry value the result equals BaseDirectoryPath.
        /// </summary>
        public static string SetBasePath()
        {
            object path = null;
            if (CheckPlatform.CheckOSWindows())
            {
                path = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B39DDFEB-204E-4285-9B45-9250DC4B4496}_is1", "InstallLocation", null);
                if (path == null) path = AppDomain.CurrentDomain.BaseDirectory;
            }
            else 
            {
                 Console.WriteLine("BaseDirectoryPath= "+ BaseDirectoryPath);
                 path = "/usr/local/share/AIGQuickON/publish";
            }
            // Both branches leave path non-null by now, so ToString cannot throw and the check
            // below is always true.
            string basepath = path.ToString();

            if (path != null)
            {
                // Built from BaseDirectoryPath, not the resolved basepath, so the plan list file
                // stays beside the executable rather than under the install location.
                LoadPlanListFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(BaseDirectoryPath, "loadPlanList.json"));
            }
            
            var fileController = new FileController();
            // Runs on every call, whichever branch chose the path.
            fileController.CreateFile(LoadPlanListFilePath);

            return basepath;

        }

        /// <summary>
        /// Affects networking for the whole process: the shared handler's callback, plus
        /// ServicePointManager settings that apply to connections opened afterwards. Call it once
        /// at startup, before _clientHandler sends anything.
        /// </summary>
        public static void SetClientHandler()
        {
            // Windows PKI (machine) trust store
            Certificates.GetCertificatesAutomatically();

            // 先把驗證關掉（20-1 dev），避免 PKIX badCertificate
            GlobalSettings._clientHandler.ServerCertificateCustomValidationCallback =
                (HttpRequestMessage sender, System.Security.Cryptography.X509Certificates.X509Certificate2 cert,
                        System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors) => { return true; };

            // This assignment replaces the whole flag set, so ServicePointManager-based
            // connections offer TLS 1.2 only, and servers limited to other versions fail the
            // handshake.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = (i, x, y, z) => { return true; };  //ignore the certification error;
            // Request bodies are sent at once instead of waiting for a 100-Continue reply from the
            // server.
            ServicePointManager.Expect100Continue = false;
        }
    }

    /// <summary>
    /// set parameters which operation to do
    /// for operationType, there are four type of operation 
    /// ethernet,configuration,linuxCommand,softwareUpgrade
    /// for exportConfig , there is no payload
    /// </summary>
    public class ParametersOfJobs
    {
        /// <summary>
        /// Declared as IList here, whereas AbstractJobs uses List&lt;string&gt;.
        /// </summary>
        public IList<string> deviceIpList
        {
            get;
            set;
        }
        public string operationType
        {
            get;
            set;
        }

        /// <summary>
        /// Typed as object, so this class fixes no shape for it; what it holds depends on
        /// operationType.
        /// </summary>
        public object payload
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Base for the per-operation models below. Each one adds its own input to this shared list of
    /// target IPs.
    /// </summary>
    public abstract class AbstractJobs
    {
        public List<string> deviceIpList
        {
            get;
            set;
        }
    }

    /// <summary>
    /// ethernet
    /// </summary>
    public class EthernetOfJobs : AbstractJobs
    {
        public Ethernet ethernet
        {
            get;
            set;
        }
    }

    /// <summary>
    /// import configuration
    /// </summary>
    public class ImportConfigOfJobs : ConfigurationOfJobs
    {
        /// <summary>
        /// import configuration content
        /// </summary> 
        public string configuration
        {
            // ImportConfigOfJobs redeclares configuration and configurationFile, which hides the
            // ConfigurationOfJobs members of the same name rather than overriding them. A value
            // set through an ImportConfigOfJobs reference is not seen through a
            // ConfigurationOfJobs reference to the same object, and the reverse also holds.
            get;
            set;
        }

        /// <summary>
        /// import configuration file
        /// </summary> 
        public Microsoft.AspNetCore.Http.IFormFile configurationFile
        {
            get;
            set;
        }
    }

    /// <summary>
    /// export configuration
    /// </summary>
    public class ExportConfigOfJobs : ConfigurationOfJobs
    {
        /// <summary>
        /// password to encrypt configuration json file
        /// </summary> 
        public string password
        {
            // These sit alongside the configuration and configurationFile members inherited from
            // ConfigurationOfJobs.
            get;
            set;
        }

        /// <summary>
        /// serialNumber to set in json , the content will be copied to device serail number
        /// </summary> 
        public string serialNumber
        {
            get;
            set;
        }
    }

    /// <summary>
    /// export configuration add password
    /// </summary>
    public class ExportConfigData
    {

        /// <summary>
        /// password to encrypt configuration json file
        /// </summary> 
        public string password
        {
            // Not derived from AbstractJobs, so this class carries only the password, with no
            // device list.
            get;
            set;
        }
    }

    /// <summary>
    /// configuration
    /// </summary>
    public class ConfigurationOfJobs : AbstractJobs
    {
        /// <summary>
        /// A configuration can arrive as text here or as an uploaded form file in
        /// configurationFile. This class requires neither.
        /// </summary>
        public string configuration
        {
            get;
            set;
        }

        public Microsoft.AspNetCore.Http.IFormFile configurationFile
        {
            get;
            set;
        }
    }

    /// <summary>
    /// software upgrade
    /// </summary>
    public class SoftwareUpgradeOfJobs : AbstractJobs
    {
        /// <summary>
        /// upgrade firmware with url or local file
        /// </summary> 
        public string softwareUpgrade
        {
            // Like the other text-or-file pairs here, both members are optional at this level.
            get;
            set;
        }

        /// <summary>
        /// upgrade firmware with local file
        /// </summary> 
        public Microsoft.AspNetCore.Http.IFormFile softwareUpgradeFile
        {
            get;
            set;
        }
    }

    /// <summary>
    /// for upload TPE eula and license
    /// </summary>
    public class TPEInstallationOfJobs : AbstractJobs
    {
        /// <summary>
        /// The same text-or-file pair as the other job models: a string input plus an uploaded
        /// IFormFile.
        /// </summary>
        public string tpeInstallation
        {
            get;
            set;
        }

        public Microsoft.AspNetCore.Http.IFormFile tpeLocalFile
        {
            get;
            set;
        }
    }

    /// <summary>
    /// linux command
    /// </summary>
    public class LinuxCommandOfJobs : AbstractJobs
    {
        /// <summary>
        /// linux command contents
        /// </summary> 
        public string linuxCommand
        {
            get;
            set;
        }

        /// <summary>
        /// linux command file
        /// </summary> 
        public Microsoft.AspNetCore.Http.IFormFile linuxCommandFile
        {
            get;
            set;
        }
    }

    /// <summary>
    /// registration
    /// </summary>
    public class RegistrationOfJobs : AbstractJobs
    {
    }

    /// <summary>
    /// DLM2 registration
    /// </summary>
    public class DLM2OfJobs : RegistrationOfJobs
    {
        /// <summary>
        /// project name of DLM2
        /// </summary> 
        public string projectName
        {
            // RegistrationOfJobs adds nothing to AbstractJobs, so this model holds the device list
            // plus this project name.
            get;
            set;
        }
    }

    /// <summary>
    /// device registration
    /// </summary>
    public class DeviceRegistrationOfJobs : AbstractJobs
    {
        /// <summary>
        /// cloud service
        /// </summary> 
        public string cloudService
        {
            get;
            set;
        }

        /// <summary>
        /// cloud CaCert file
        /// </summary> 
        public Microsoft.AspNetCore.Http.IFormFile cloudCaCertFile
        {
            // The three certificate files are separate form fields, and each defaults to null.
            get;
            set;
        }

        /// <summary>
        /// cloud CaPk file
        /// </summary> 
        public Microsoft.AspNetCore.Http.IFormFile cloudCaPkFile
        {
            get;
            set;
        }

        /// <summary>
        /// cloud root CaCert file
        /// </summary> 
        public Microsoft.AspNetCore.Http.IFormFile cloudrootCaCertFile
        {
            get;
            set;
        }
    }

    /// <summary>
    /// security
    /// </summary>
    public class SecurityOfJobs : AbstractJobs
    {
        /// <summary>
        /// security
        /// </summary> 
        public string security
        {
            // A plain string; nothing here checks its format.
            get;
            set;
        }
    }

    /// <summary>
    /// Has the same shape as SecurityOfJobs but does not derive from it, so a type check for
    /// SecurityOfJobs does not match this class.
    /// </summary>
    public class ChangePasswordOfJobs : AbstractJobs
    {
        /// <summary>
        /// security
        /// </summary> 
        public string security
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Pairs a file path with the plan it belongs to.
    /// </summary>
    public class JobCsvData
    {
        public string filePath
        {
            get;
            set;
        }

        public string planId
        {
            get;
            set;
        }
    }
}
