/*
 * Reads values from the local-machine registry. Keys open in the view matching the OS bitness, and
 * any failure becomes null.
 */
using Microsoft.Win32;
using System;

namespace AutoUpdateExe
{
    public class RegistryHelpers
    {
        public static RegistryKey GetRegistryKey()
        {
            return GetRegistryKey(null);
        }

        public static RegistryKey GetRegistryKey(string keyPath)
        {
            // On 64-bit Windows this picks the 64-bit view, so a 32-bit process is not redirected
            // to WOW6432Node.
            RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (string.IsNullOrEmpty(keyPath)) return baseRegistryKey;
            // The base key is disposed after the open, and the caller owns the subkey. A missing
            // subkey gives null.
            using (baseRegistryKey) return baseRegistryKey.OpenSubKey(keyPath);
        }

        public static object GetRegistryValue(string keyPath, string keyName)
        {
            object result = null;
            try
            {
                using (RegistryKey registryKey = RegistryHelpers.GetRegistryKey(keyPath))
                    if (registryKey != null) result = registryKey.GetValue(keyName);
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }
    }
}
