/*
 * Holds the app's static paths and logger, defaulting to the executable's folder. SetBasePath
 * rebuilds all three from the registered install location when one exists.
 */
using System;

using Microsoft.Win32;

namespace AutoUpdateExe

{
    public class Setting
    {
        public static string BaseDirectoryPath= AppDomain.CurrentDomain.BaseDirectory;
        public static string autoUpdateFolderPath = BaseDirectoryPath + @"AutoUpdateFolder\";
        public static Logger logger = new Logger(BaseDirectoryPath + @"Log\Log.txt");

        public static void SetBasePath()
        
        {
            object installLocation = RegistryHelpers.GetRegistryValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B39DDFEB-204E-4285-9B45-9250DC4B4496}_is1", "InstallLocation");

            if (installLocation != null)
            {
                string temp = installLocation.ToString();
                // Paths are built by plain concatenation, so this value must end with a backslash,
                // e.g. "C:\App\" gives "C:\App\AutoUpdateFolder\".
                BaseDirectoryPath = temp;
                autoUpdateFolderPath = BaseDirectoryPath + @"AutoUpdateFolder\";
                logger = new Logger(BaseDirectoryPath + @"Log\Log.txt");
            }
        }
    }
}
