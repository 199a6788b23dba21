/*
 * Appends device status rows or free text to one report file, whose path is fixed by the
 * constructor used. Any earlier file at that path is deleted, so each report starts empty. Every
 * write opens the file, appends one line and closes it again, under a lock shared by all
 * instances.
 */
namespace Selmeria.Utility
{
    public class ExportCSV
    {
        public string? FilePath { get; set; }
        public string? FileName { get; set; }
        public string? CsvPath { get; set; }
        /// <summary>
        /// This is static, so instances that write to different files still wait for one another.
        /// </summary>
        private static readonly object LockFile = new();

        /// <summary>
        /// Leaves CsvPath null, so a write made after only this constructor has no file to open.
        /// </summary>
        public ExportCSV() { }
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
        /// <summary>
        /// Passing null writes the header row. Keep the value order in step with the header:
        /// passwordStatus sits under ChangePassword Status, overallStatus under Status and
        /// ipAddress under IPv6.
        /// </summary>
        public void WriteToCSV(OperationStatus.DeviceOperationStatusList? item)
        {
            lock (LockFile)
            {
                using var sw = new StreamWriter(CsvPath!, true);
                if (item == null)
                    sw.WriteLine("Model Name,Serial No.,Software Version,SoftwareUpgrade Status,Configuration Status,Registration Status,ChangePassword Status,Security Status,Status,IPv6,MAC Address,Last Updated Time");
                else
                    sw.WriteLine($"{item.modelName},{item.serialNumber},{item.softwareVersion},{item.softwareUpgradeStatus},{item.configurationStatus},{item.registrationStatus},{item.passwordStatus},{item.securityStatus},{item.overallStatus},{item.ipAddress},{item.macAddress},{item.latestUpdatedTime}");
                sw.Close();
            }

            // The pause runs after the lock is released, so it spaces out this caller's writes
            // without blocking other threads.
            Thread.Sleep(100);
        }

        public void WriteToTxt(string text)
        {
            lock (LockFile)
            {
                using var sw = new StreamWriter(CsvPath!, true);
                sw.WriteLine(text);
                sw.Close();
            }

            Thread.Sleep(100);
        }
    }
}
