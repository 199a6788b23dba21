/*
 * Process-wide static state for job runs, plus a writer for their report files. Setting holds
 * folder paths derived from a base directory, the shared logger, the current plan and job status,
 * scanned device lists, scanning flags and defaults. JobLock is the lock JobStatus.Clone takes.
 * ExportCSV appends lines to one file per instance; its constructor picks the path and deletes any
 * file already there. SetLogPath resets the base directory and rebuilds every derived path from
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Selmeria.Utility;
using Selmeria.Device.TPEInformation;
using Selmeria.Device.MemPlatformInfo;

namespace Selmeria.Device.Job
{
    public class ExportCSV
    {
        /// <summary>
        /// Static, so writes from every ExportCSV instance are serialized, even when they go to
        /// different files.
        /// </summary>
        private static readonly object LockFile = new object();

        /// <summary>
        /// Leaves CsvPath unset; it must be assigned before WriteToCSV or WriteToTxt is called.
        /// </summary>
        public ExportCSV()
        {
        }

        /// <summary>
        /// Example: planId p1 gives &lt;base&gt;/p1.csv, where &lt;base&gt; is
        /// Setting._BaseDirectoryPath as it stands at construction.
        /// </summary>
        public ExportCSV(string planId)
        {
            CsvPath = Path.GetFullPath(Path.Combine(Setting._BaseDirectoryPath, $"{planId}.csv"));

            if (File.Exists(CsvPath))
                File.Delete(CsvPath);
        }

        /// <summary>
        /// Creates folderPath through FileController first, then names the file after time: folder
        /// logs and time 1200 give logs/1200.csv, with GetFullPath resolving a relative folder
        /// against the current directory.
        /// </summary>
        public ExportCSV(string folderPath, string time)
        {
            new FileController().CreateDirectory(folderPath);
            CsvPath = Path.GetFullPath(Path.Combine(folderPath, $"{time}.csv"));

            if (File.Exists(CsvPath))
                File.Delete(CsvPath);
        }

        /// <summary>
        /// Writes a .txt file named planId_serialNumber: p1 and S9 give p1_S9.txt inside path,
        /// though the property is still CsvPath.
        /// </summary>
        public ExportCSV(string path, string planId, string serialNumber)
        {
            CsvPath = Path.GetFullPath(Path.Combine(path, $"{planId}_{serialNumber}.txt"));
            if (File.Exists(CsvPath))
                File.Delete(CsvPath);
        }
        
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string CsvPath { get; set; }

        /// <summary>
        /// A null item writes the 14-column header; otherwise one row fills the same columns in
        /// order, with scriptStatus under Linux Command, protocolStatus under SNMP, overallStatus
        /// under Status and ipAddress under IPv6. Values are written unquoted, and each call opens
        /// the file in append mode and closes it.
        /// </summary>
        public void WriteToCSV(DeviceOperationStatusList item)
        {
            lock (LockFile)
            {
                using (StreamWriter SW = new StreamWriter(CsvPath, append: true))
                {
                    if (item == null)
                    {
                        SW.WriteLine(
                            "Model Name,Serial No.,Software Version,TPEInstallStatus Status,SoftwareUpgrade Status,Configuration Status,Registration Status,Linux Command Status,Security Status,SNMP Status,Status,IPv6,MAC Address,Last Updated Time");
                    }
                    else
                    {
                        SW.WriteLine(
                            $"{item.modelName},{item.serialNumber},{item.softwareVersion},{item.tpeInstallationStatus},{item.softwareUpgradeStatus},{item.configurationStatus},{item.registrationStatus},{item.scriptStatus},{item.securityStatus},{item.protocolStatus},{item.overallStatus},{item.ipAddress},{item.macAddress},{item.lastUpdatedTime}");
                    }
                    
                    SW.Close();
                }
            }
            // The 100 ms pause comes after the lock is released, so it delays only this caller and
            // does not hold back other writers.
            Thread.Sleep(100);
        }

        public void WriteToTxt(string text)
        {
            lock (LockFile)
            {
                using (StreamWriter SW = new StreamWriter(CsvPath, append: true))
                {
                    SW.WriteLine($"{text}");
                    SW.Close();
                }
            }
            Thread.Sleep(100);
        }
    }
    public class Setting
    {
        public static readonly object JobLock = new object();
        public static ErrorData _errorData = new ErrorData
        {
            error = new Error()
        };

        /// <summary>
        /// Static initializers compute these paths once from the application base directory;
        /// changing _BaseDirectoryPath later does not update them until SetLogPath rebuilds them.
        /// </summary>
        public static string _BaseDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;
        public static string _LoadTaskFolder = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "LoadTaskFolder"));
        public static string _TaskFolder = Path.GetFullPath(Path.Combine(_LoadTaskFolder, "TaskFolder"));
        public static string _debPoolPath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "DebPool"));
        public static string _DebCalculationFilePath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "DebPool", "DebCalculation.ini"));
        public static string _wwwrootPath = string.Empty;
        public static Logger _logger = new Logger();
        public static PlanContent _PlanContent = new PlanContent();
        public static int _allStepCount = 0;
        public static EligibleDeviceRoot _GeneralEligibleDeviceList = new EligibleDeviceRoot();
        public static List<SoftwareUpgradeByUrl> _SoftwareUpgradeByUrlList = new List<SoftwareUpgradeByUrl>();
        public static List<SoftwareUpgradeByUrl> _debDownloadList = new List<SoftwareUpgradeByUrl>();
        /// <summary>
        /// Starts with an empty device list and an empty allJobsCompleted, so a Clone of it yields
        /// an empty list rather than null.
        /// </summary>
        public static JobStatus _jobStatus = new JobStatus
        {
            deviceOperationStatusList = new List<DeviceOperationStatusList>(),
            allJobsCompleted = string.Empty
        };

        public static TpeAndPlatformList _tpeAndPlatformList = new TpeAndPlatformList
        {
            data = new TpeAndPlatformListData
            {
                platformDevices = new List<DeviceInfo>()
            }
        };

        public static TpeAndPlatformList _scanLock_tpeAndPlatformList = new TpeAndPlatformList
        {
            data = new TpeAndPlatformListData
            {
                platformDevices = new List<DeviceInfo>()
            }
        };
        
        public static TpeAndPlatformList _scanLock_MDNSPlatformList = new TpeAndPlatformList
        {
            data = new TpeAndPlatformListData
            {
                platformDevices = new List<DeviceInfo>()
            }
        };

        public static List<DeviceInfo> _ScanCallBackDeviceList = new List<DeviceInfo>();

        public static List<string> _scanLock_LoadIPList = new List<string>();

        public static bool _scaning = false;
        public static bool websocketExist = false;
        
        public static List<NetworkNameIndex> _networkNameIndex = new List<NetworkNameIndex>();
        
        public static Login _defaultLogin = new DeviceLogin
        {
            name = "admin",
            password = "admin@123",
            acceptEULA = true
        };
        public static int ScanRetry = 1;
        public static int ScanMilliSeconds = 3000;
        public static List<string> macPrefixes = new List<string>();

        public static string _planId;
        public static bool _planScanStop;
        public static ExportCSV _exportCSV;
        public static AbstractDeviceScanning _parameterForPlatformAndDeviceScanning;

        /// <summary>
        /// Utility.Setting.SetBasePath supplies the new base, and the log path becomes
        /// &lt;base&gt;/Log/Log.txt. The derived paths are recomputed in the same order as their
        /// initializers, so _TaskFolder builds on the fresh _LoadTaskFolder.
        /// </summary>
        public static void SetLogPath()
        {
            _BaseDirectoryPath = Utility.Setting.SetBasePath();
            _logger.SetLogPath(System.IO.Path.Combine(_BaseDirectoryPath, "Log", "Log.txt"));
            _LoadTaskFolder = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "LoadTaskFolder"));
            _TaskFolder = Path.GetFullPath(Path.Combine(_LoadTaskFolder, "TaskFolder"));
            _debPoolPath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "DebPool"));
            _DebCalculationFilePath = Path.GetFullPath(Path.Combine(_BaseDirectoryPath, "DebPool", "DebCalculation.ini"));
        }
    }
}
