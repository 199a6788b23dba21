/*
 * Holds process-wide static state that other classes read and write directly: folder and file
 * paths, job and plan status objects, scanned device lists, scan flags and the logger. Every path
 * is first computed from the AppDomain base directory when the type initializes. SetLogPath later
 * swaps in the install location found by SetBasePath and rebuilds the log, task-folder and DebPool
 * paths. Code that reads those paths before SetLogPath runs gets the startup-directory values.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selmeria.Utility;

public class GlobalSettings
{
        public static string _wwwrootPath = string.Empty;
        public static string utility_type = string.Empty;
        public static string SpecifiedDebFile = string.Empty;
        public static string _planId;
        public static bool _isScanning;
        public static bool _isScanTPEdevice;
        public static bool _planScanStop;
        /// <summary>
        /// This class reassigns only _BaseDirectoryPath, never BaseDirectoryPath.
        /// LoadPlanListFilePath is built from this field both here and in SetBasePath, so
        /// SetBasePath does not move it.
        /// </summary>
        public static string BaseDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;
        public static string _BaseDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static initializers run in textual order, so each path must be declared below the field
        /// it combines. If _BaseDirectoryPath were declared lower, it would still be null here and
        /// Path.Combine would throw during type initialization.
        /// </summary>
        public static string _LoadTaskFolder = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "LoadTaskFolder"));
        public static string _TaskFolder = Path.GetFullPath(Path.Combine(_LoadTaskFolder, "TaskFolder"));
        public static string _autoUpdateFolderPath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "AutoUpdateFolder"));
        public static string _DebPoolPath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "DebPool"));
        public static string _DebCalculationFilePath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "DebPool", "DebCalculation.ini"));
        public static string _SavePath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "PlanFolder"));
        public static string LoadPlanListFilePath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "loadPlanList.json"));

        /// <summary>
        /// These file paths, like _SavePath, _autoUpdateFolderPath and the JSON and installer paths
        /// below, are set once from the startup directory and are not rebuilt by SetLogPath.
        /// </summary>
        public static string _TPEEULApath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "Final_SELMERIA_TPE_EULA.txt"));
        public static string _TPPEULApath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "Final_SELMERIA_TPP_EULA.txt"));
        public static string _AIGQNEULApath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "Final_SELMERIA_AIG_QuickON_EULA.txt"));
        
        public static string _TPPJsonpath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "ThingsProProxy.json"));
        public static string _AIGQuickONJsonpath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "AIGQuickON.json"));
        public static string _updaterInstall = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "AutoUpdateWebSetup.msi"));
        public static string _updaterExe = @"C:\Program Files\Selmeria\Auto Updater\AutoUpdateExe.exe";

        public static bool _isWindows = true;
        public static int _allStepCount = 0;
        public static bool _isReboot = false;
        public static Logger _logger = new Logger();
        /// <summary>
        /// The single status object that JobUCO reads and rewrites as a run progresses. JobUCO
        /// checks its deviceOperationStatusList for null before use.
        /// </summary>
        public static OperationStatus.JobStatus _jobStatus = new OperationStatus.JobStatus();
        public static OperationStatus.CreatePlanStatus _createPlanStatus = new OperationStatus.CreatePlanStatus();

        public static PlanContent _PlanContent = new PlanContent();
        public static ExportCSV? _exportCSV;

        /// <summary>
        /// Both device lists start empty rather than null, so code such as
        /// JobUCO.SetDeviceApiAccount can loop over data.tpeDevices before any scan has filled it.
        /// </summary>
        public static TpeAndPlatformList _scanLock_tpeAndPlatformList = new TpeAndPlatformList()
        {
            data = new TpeAndPlatformListData()
            {
                tpeDevices = new List<DeviceInfo>(),
                platformDevices = new List<PlatformDevicesItem>()
            }
        };

        public static TpeAndPlatformList _tpeAndPlatformList = new TpeAndPlatformList()
        {
            data = new TpeAndPlatformListData()
            {
                tpeDevices = new List<DeviceInfo>(),
                platformDevices = new List<PlatformDevicesItem>()
            }
        };

        public static AbstractDeviceScanning? _parameterForPlatformAndDeviceScanning;

        public static List<SoftwareUpgradeCheck.SoftwareUpgradeByUrl> _SoftwareUpgradeByUrlList = new(){};
        public static List<SoftwareUpgradeCheck.SoftwareUpgradeByUrl> _debDownloadList = new(){};
        public static EligibleDeviceRoot _GeneralEligibleDeviceList = new EligibleDeviceRoot();
        public static Login _defaultLogin = new DeviceLogin()
        {
            name = "admin",
            password = "admin@123",
            acceptEULA = true
        };
        public static Login? _deviceLogin;

        public static StateData _stateData = new StateData(){action = "normal", state = ""};
        public static StateItem _stateItem = new StateItem(){data = _stateData};
        public static readonly object LockScan = new object();

        /// <summary>
        /// Resolves the install directory through SetBasePath, which also creates the load-plan
        /// list file. It then points the logger at Log/Log.txt under that directory and rebuilds
        /// the task and DebPool paths from the new base.
        /// </summary>
        public static void SetLogPath()
        {
            _BaseDirectoryPath = SetBasePath();
            _logger.SetLogPath(Path.Combine(_BaseDirectoryPath, "Log", "Log.txt"));
            _LoadTaskFolder = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "LoadTaskFolder"));
            // Has to follow the previous line, because TaskFolder is combined from the freshly
            // assigned _LoadTaskFolder.
            _TaskFolder = Path.GetFullPath(Path.Combine(_LoadTaskFolder, "TaskFolder"));
            _DebPoolPath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath,"DebPool"));
            _DebCalculationFilePath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "DebPool", "DebCalculation.ini"));
        }

        
        /// <summary>
        /// On Windows, returns the InstallLocation value of a fixed uninstall registry key;
        /// elsewhere, returns a fixed /usr/local path. On both branches it passes
        /// LoadPlanListFilePath to FileController.CreateFile before returning.
        /// </summary>
        public static string SetBasePath()
        {
            var pathConfigValue = new object() ;
            if (CheckPlatform.CheckOSWindows())
            {
                pathConfigValue = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B39DDFEB-204E-4285-9B45-9250DC4B4496}_is1", "InstallLocation", null);
                // Registry.GetValue gives null when the key is missing and the null default when
                // the value is missing, so both cases fall back to the directory the process
                // started from.
                if (pathConfigValue == null) pathConfigValue = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                Console.WriteLine("BaseDirectoryPath= " + BaseDirectoryPath);
                pathConfigValue = "/usr/local/share/AIGQuickON/publish";
            }

            var pathConfig = pathConfigValue.ToString();

            if (pathConfigValue != null)
            {
                LoadPlanListFilePath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "loadPlanList.json"));
            }

            FileController.CreateFile(LoadPlanListFilePath);
            return pathConfig;
        }
}
