using System;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace lanneren.Engine.Management
{
    public static partial class RestorePointManager
    {
        /// <summary>The system drive as "C:\".</summary>
        private static string GetSystemDrive()
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            return string.IsNullOrEmpty(root) ? @"C:\" : root;
        }

        /// <summary>
        /// False only when the policy or the SystemRestore key says restore is off (DisableSR = 1
        /// or RPSessionInterval = 0); an unreadable key counts as enabled.
        /// </summary>
        private static bool IsSystemProtectionLikelyEnabled()
        {
            try
            {
                using var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore");
                if (policy?.GetValue("DisableSR") is int disabled && disabled == 1) return false;
                using var key = Registry.LocalMachine.OpenSubKey(SystemRestoreRegKey);
                if (key?.GetValue("RPSessionInterval") is int interval && interval == 0) return false;
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>Highest restore point sequence number; -1 when none can be read.</summary>
        private static long GetMaxSequenceNumber()
        {
            try
            {
                long max = -1;
                using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT SequenceNumber FROM SystemRestore");
                foreach (ManagementObject mo in searcher.Get())
                {
                    using (mo)
                        max = Math.Max(max, Convert.ToInt64(mo["SequenceNumber"]));
                }
                return max < 0 ? 0 : max;
            }
            catch (Exception ex)
            {
                Log($"Cannot read restore point sequence: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// True when a restore point created within <paramref name="window"/> exists whose
        /// description starts with <paramref name="descriptionPrefix"/> (any description when null).
        /// </summary>
        private static bool TryVerifyRecentRestorePoint(string? descriptionPrefix, TimeSpan window)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT Description, CreationTime FROM SystemRestore");
                foreach (ManagementObject mo in searcher.Get())
                {
                    using (mo)
                    {
                        var desc = mo["Description"] as string ?? "";
                        if (descriptionPrefix != null && !desc.StartsWith(descriptionPrefix, StringComparison.OrdinalIgnoreCase))
                            continue;
                        var created = ManagementDateTimeConverter.ToDateTime(mo["CreationTime"] as string ?? "");
                        if (DateTime.Now - created <= window)
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Cannot list restore points: {ex.Message}");
            }
            return false;
        }

        private static string FormatFrequency(object? value) => value == null ? "not set" : value.ToString() ?? "";

        /// <summary>Puts the creation frequency back; a value that did not exist before is deleted.</summary>
        private static void TryRestoreCreationFrequency(object? previousValue)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SystemRestoreRegKey, writable: true);
                if (key == null) return;
                if (previousValue == null)
                    key.DeleteValue(FrequencyValueName, throwOnMissingValue: false);
                else
                    key.SetValue(FrequencyValueName, previousValue, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                Log($"Cannot restore restore point frequency: {ex.Message}");
            }
        }
    }
}
