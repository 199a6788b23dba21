/*
 * Appends device status rows or free text to one report file, whose path comes from the
 * constructor used and is cleared at construction. A static lock serializes all writes across
 * instances, and each write opens, appends and closes the file.
 */
using System;
using System.Threading;
using System.IO;

namespace Selmeria.Utility
{
    public class ExportCSV
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string CsvPath { get; set; }

        /// <summary>
        /// Static, so two reports on different files still wait for each other.
        /// </summary>
        private static readonly object LockFile = new object();

        #region Public Methods

        public ExportCSV()
        {
        }

        /// <summary>
        /// The file is deleted rather than truncated, so the first write creates it again.
        /// </summary>
        public ExportCSV(string planId)
        {
            CsvPath = Path.GetFullPath(Path.Combine(GlobalSettings._BaseDirectoryPath, planId + ".csv"));

            if (File.Exists(CsvPath))
            {
                File.Delete(CsvPath);
            }
        }

        public ExportCSV(string folderPath, string time)
        {
            CsvPath = Path.GetFullPath(Path.Combine(folderPath, time + ".csv"));

            if (File.Exists(CsvPath))
            {
                File.Delete(CsvPath);
            }
        }

        public ExportCSV(string path, string planId, string serialNumber)
        {
            CsvPath = Path.GetFullPath(Path.Combine(path, planId + "_" + serialNumber + ".txt"));

            if (File.Exists(CsvPath))
            {
                File.Delete(CsvPath);
            }
        }
        #endregion

        #region write file
        /// <summary>
        /// A null item writes the header row. Values are joined with commas without quoting, so a
        /// comma inside a value shifts the following columns.
        /// </summary>
        public void WriteToCSV(OperationStatus.DeviceOperationStatusList item)
        {
            lock (LockFile)
            {
                using (var sw = new StreamWriter(CsvPath, true))
                {
                    if (item == null)
                        sw.WriteLine($"Model Name,Serial No.,Software Version,SoftwareUpgrade Status,Configuration Status,Registration Status,ChangePassword Status,Security Status,Status,IPv6,MAC Address,Last Updated Time");
                    else
                        sw.WriteLine($"{item.modelName},{item.serialNumber},{item.softwareVersion},{item.softwareUpgradeStatus},{item.configurationStatus},{item.registrationStatus},{item.passwordStatus},{item.securityStatus},{item.overallStatus},{item.ipAddress},{item.macAddress},{item.latestUpdatedTime}");

                    sw.Close();
                }
            }
            // Sleeping after the lock is released delays only this caller, not other writers.
            Thread.Sleep(100);
        }
        public void WriteToTxt(string text)
        {
            lock (LockFile)
            {
                using (var sw = new StreamWriter(CsvPath, true))
                {
                    sw.WriteLine(text);
                    sw.Close();
                }
            }
            Thread.Sleep(100);
        }

        #endregion
    }
}
