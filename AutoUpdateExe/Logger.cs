/*
 * Appends timestamped lines to a log file and creates the file's folder on first use. When no path
 * is set, it builds one under the application base directory: a year folder, a month folder and a
 * file named by the full date. A static lock puts writes from every instance one after another.
 * Errors while writing are swallowed; the format overload runs string.Format outside that guard.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Timers;

namespace AutoUpdateExe

{
    public class Logger
    {
        /// <summary>
        /// Static, so all Logger instances in the process share this one lock and their appends
        /// never interleave.
        /// </summary>
        private readonly static object LockFile = new object();

        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string LogPath { get; set; }
        private string logPath;
        private int logSize;

        public Logger() { }

        public Logger(string logPath)
        {
            this.LogPath = logPath;
        }

        public void LogEvent(string format, params object[] arg)
        {
            this.LogEvent(string.Format(format, arg));
        }

        public void LogEvent(String message)
        {

            try
            {
                if (string.IsNullOrEmpty(this.LogPath))
                {
                    // Computed only while LogPath is empty and then kept, so later calls in a long
                    // run keep writing to the file chosen on the first call.
                    this.LogPath = string.Format(@"{0}\{1:yyyy}\{1:MM}\{1:yyyy-MM-dd}.txt",
                        AppDomain.CurrentDomain.BaseDirectory, DateTime.Now);
                }

               

                FileInfo fileInfo = new FileInfo(this.LogPath);

                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }

                lock (LockFile)
                {
                    // FileShare.ReadWrite lets other handles read or write the file while it is
                    // held open for appending.
                    using (FileStream fileStream = new FileStream(this.LogPath,
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(fileStream))
                        {
                            // "o" gives the round-trip ISO 8601 timestamp; the message already
                            // ends in NewLine and WriteLine adds another, so each entry is
                            // followed by a blank line.
                            string msg = string.Format("{0} {1}", DateTime.Now.ToString("o"), message) + Environment.NewLine;
                            streamWriter.WriteLine(msg);
                        }
                        fileStream.Close();
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        public void SetLogPath(string logPath)
        {
            Console.Write("Logger : SetLogPath");
            this.LogPath = logPath;
        }
        public void SetLogSize(int logSize)
        {
            Console.Write("Logger : SetLogSize");
            this.logSize = logSize;
        }


    }
}
