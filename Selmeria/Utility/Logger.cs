/*
 * Appends timestamped lines to text files, either at a path given on each call or at LogPath, with
 * a dated file under the application base directory when LogPath is empty. Every overload funnels
 * into one of two writers that share a static lock, so writes from all Logger instances are
 * serialized. Those writers swallow every I/O error.
 */
using System;
using System.IO;
using System.Linq;

namespace Selmeria.Utility
{
    public class Logger
    {
        private static readonly object LockFile = new object();

        public string FilePath { get; set; }

        public string FileName { get; set; }

        public string LogPath { get; set; }

        public int logSize { get; set; }

        public Logger()
        {

        }
        public Logger(string newlogPath)
        {
            LogPath = newlogPath;
        }
        /// <summary>
        ///  write the operation log in the txt file
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg"></param>
        public void LogEvent(string format, params object[] arg)
        {
            LogEvent(string.Format(format, arg));
        }
        /// <summary>
        /// write the operation log in the txt file
        /// </summary>
        /// <param name="message"></param>
        public void LogEvent(string message)
        {
            // Any failure while creating the directory or writing the file is discarded, so this
            // overload does not throw.
            try
            {
                var path = LogPath;
                if (string.IsNullOrEmpty(path))
                {
                    // With no LogPath, entries go to BaseDirectory\yyyy\MM\yyyy-MM-dd.txt. That
                    // makes one file per day, kept in year and month folders and built with
                    // backslash separators.
                    path = string.Format("{0}\\{1:yyyy}\\{1:MM}\\{1:yyyy-MM-dd}.txt", AppDomain.CurrentDomain.BaseDirectory, DateTime.Now);
                }
                var fileInfo = new FileInfo(path);

                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }

                lock (LockFile)
                {
                    using (var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (var writer = new StreamWriter(fileStream))
                        {
                            // The "o" format gives an ISO 8601 round-trip timestamp. The line
                            // already ends in NewLine and WriteLine adds another, so each entry is
                            // followed by an empty line.
                            string line = string.Format("{0} {1}", DateTime.Now.ToString("o"), message) + Environment.NewLine;
                            writer.WriteLine(line);
                        }
                        fileStream.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// write the operation log in the txt file, marked with its level
        /// </summary>
        public void LogEvent(string message, LogLevel level)
        {
            // Writes through LogEvent(string), so the entry lands at LogPath or the dated default
            // with the level name in front, for example "[ERROR] message".
            LogEvent(string.Format("[{0}] {1}", level, message));
        }

        /// <summary>
        /// write the operation log in the txt file
        /// </summary>
        /// <param name="message"></param>
        public void LogEvent(string message, string newLogPath)
        {
            // Does the same write as LogEvent(string), but to newLogPath, ignoring LogPath; the
            // directory is created when it is missing.
            try
            {
                var fileInfo = new FileInfo(newLogPath);

                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }

                lock (LockFile)
                {
                    using (var fileStream = new FileStream(newLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (var writer = new StreamWriter(fileStream))
                        {
                            string line = string.Format("{0} {1}", DateTime.Now.ToString("o"), message) + Environment.NewLine;
                            writer.WriteLine(line);
                        }
                        fileStream.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// set the log file path
        /// </summary>
        /// <param name="newlogPath"></param>
        public void SetLogPath(string newlogPath)
        {
            Console.Write("Logger : SetLogPath");
            LogPath = newlogPath;

        }

        public void SetLogSize(int newlogSize)
        {
            Console.Write("Logger : SetLogSize");
            logSize = newlogSize;
        }

    }
}
