using System;
using System.IO;
using Microsoft.Win32;

namespace SeltaLor.App.Capabilities
{
    /// <summary>Registry and file reads for the environment probes; every failure reads as "absent" (null / false).</summary>
    public static class RegistryProbe
    {
        /// <summary>The value as a string, or null when the key, the value or the access is missing.</summary>
        public static string? Value(RegistryHive hive, string subKey, string name)
            => ValueObject(hive, subKey, name)?.ToString();

        /// <summary>The raw value (a DWORD boxes to int), or null.</summary>
        public static object? ValueObject(RegistryHive hive, string subKey, string name)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var key = root.OpenSubKey(subKey))
                    return key?.GetValue(name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Full path an executable is registered under in App Paths (machine, then user), or null.</summary>
        public static string? AppPath(string exe)
        {
            string subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe;
            string? path = Value(RegistryHive.LocalMachine, subKey, "") ?? Value(RegistryHive.CurrentUser, subKey, "");
            return string.IsNullOrEmpty(path) ? null : path!.Trim().Trim('"');
        }

        public static bool FileExists(string? path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try { return File.Exists(path); }
            catch { return false; }
        }
    }
}
