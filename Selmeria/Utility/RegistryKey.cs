/*
 * Two Windows helpers. RegistryHelpers opens HKEY_LOCAL_MACHINE in the view that matches the
 * operating system's bitness and reads a value from it. SetupIni reads and writes INI files
 * through the kernel32 private-profile functions. Reads swallow failures: a registry lookup
 * returns null on a missing key or on any exception, and an INI read returns an empty string when
 * the key is absent.
 */
using System.Runtime.InteropServices;

namespace Selmeria.Utility
{
    public class RegistryHelpers
    {
        #region Methods

        /// <summary>
        /// Returns the open base key itself, which the caller then owns and must dispose.
        /// </summary>
        public static Microsoft.Win32.RegistryKey GetRegistryKey()
        {
            return GetRegistryKey(null);
        }

        public static Microsoft.Win32.RegistryKey GetRegistryKey(string keyPath)
        {
            // Choosing Registry64 on a 64-bit OS lets even a 32-bit process see the native hive
            // instead of the redirected 32-bit view.
            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32);

            if (string.IsNullOrEmpty(keyPath))
                return localMachine;

            // Disposing the base key does not close the returned subkey, which stays valid for the
            // caller; OpenSubKey yields null when the path is missing.
            using (localMachine)
                return localMachine.OpenSubKey(keyPath);
        }

        public static object GetRegistryValue(string keyPath, string keyName)
        {
            object value = null;

            try
            {
                using (Microsoft.Win32.RegistryKey regKey = GetRegistryKey(keyPath))
                {
                    if (regKey != null)
                        value = regKey.GetValue(keyName);
                }
            }
            catch (Exception)
            {
                value = null;
            }

            return value;
        }

        #endregion
    }

    public class SetupIni
    {
        public string path;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        //檔案路徑
        public string filePath;

        public SetupIni()
        {
        }

        //建構子
        public SetupIni(string filePath)
        {
            this.filePath = filePath;
        }

        public void IniWriteValue(string Section, string Key, string Value, string inipath)
        {
            // This overwrites the shared path field on every call, so path reflects only the
            // latest explicit inipath. A relative value such as ..\x.ini resolves against the base
            // directory, and GetFullPath collapses the .. segment.
            path = AppDomain.CurrentDomain.BaseDirectory;
            path = Path.GetFullPath(Path.Combine(path, inipath)); //第二個路徑覆蓋第一個路徑
            WritePrivateProfileString(Section, Key, Value, path);
        }
        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.filePath);
        }

        public string IniReadValue(string Section, string Key, string inipath)
        {
            path = AppDomain.CurrentDomain.BaseDirectory;
            path = Path.GetFullPath(Path.Combine(path, inipath)); //第二個路徑覆蓋第一個路徑
            // A capacity of 255 matches the size passed below, so longer values come back
            // truncated.
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            //透過GetPrivateProfileString方法將讀取的值放到temp
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return Convert.ToString(temp);
        }

        public string IniReadValue(string Section, string Key)
        {
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            //透過GetPrivateProfileString方法將讀取的值放到temp
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, this.filePath);
            return Convert.ToString(temp);
        }
    }
}
