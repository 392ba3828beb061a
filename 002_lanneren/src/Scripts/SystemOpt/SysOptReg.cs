using System;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Registry access of the system tweaks: DWORD reads (-1 or null when the value is missing or
    /// not a number), DWORD writes that create the key, value deletes, and the Windows build.
    /// </summary>
    public static class SysOptReg
    {
        /// <summary>The DWORD value, or -1 when the key or value is missing or unreadable.</summary>
        public static int ReadDword(RegistryKey hive, string path, string name) => Dword(hive, path, name) ?? -1;

        /// <summary>The DWORD value, or null when the key or value is missing or unreadable.</summary>
        public static int? Dword(RegistryKey hive, string path, string name)
        {
            try
            {
                using var key = hive.OpenSubKey(path, writable: false);
                return key?.GetValue(name) switch
                {
                    int i => i,
                    long l => unchecked((int)l),
                    string s when int.TryParse(s, out var p) => p,
                    _ => null,
                };
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
            {
                return null;
            }
        }

        public static void WriteDword(RegistryKey hive, string path, string name, int value)
        {
            using var key = hive.CreateSubKey(path, writable: true);
            key.SetValue(name, value, RegistryValueKind.DWord);
        }

        /// <summary>Removes the value; a missing key or value is not an error.</summary>
        public static void DeleteValue(RegistryKey hive, string path, string name)
        {
            using var key = hive.OpenSubKey(path, writable: true);
            key?.DeleteValue(name, throwOnMissingValue: false);
        }

        /// <summary>CurrentBuildNumber of Windows, or 0 when it cannot be read.</summary>
        public static int NtBuild()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                return key?.GetValue("CurrentBuildNumber") is string s && int.TryParse(s, out var b) ? b : 0;
            }
            catch
            {
                return 0;
            }
        }
    }
}
