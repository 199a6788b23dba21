/*
 * Resolves the program's base directory: on Windows from an installer's InstallLocation registry
 * value, falling back to the application domain's base directory, otherwise a fixed Unix path; it
 * also holds a shared base path and logger.
 */
using System;
using Selmeria.Utility;
using Microsoft.Win32;

namespace Selmeria.Device.TPEInformation
{
    /// <summary>
    /// 設定檔案
    /// </summary>
    public class Setting
    {
        public static string SetBasePath()
        {
            Object getValueData = null;
            if (CheckPlatform.CheckOSWindows())
            {
                // Registry.GetValue returns null when the key or value is absent, which triggers
                // the fallback below.
                getValueData = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B39DDFEB-204E-4285-9B45-9250DC4B4496}_is1", "InstallLocation", null);
                if (getValueData == null)
                    getValueData = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                Console.WriteLine("BaseDirectoryPath= " + BaseDirectoryPath);
                getValueData = "/usr/local/share/ThingsProProxy/publish";
            }

            // Every branch assigns a non-null value, so ToString here cannot hit null.
            return getValueData.ToString();
        }

        // 取得專案所在路徑是基底目錄
        public static string BaseDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;

        // log相關
        public static Logger logger = new Logger();

    }
}
