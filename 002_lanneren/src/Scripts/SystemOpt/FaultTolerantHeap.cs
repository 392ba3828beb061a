/*
 * Reads and toggles the machine-wide Fault Tolerant Heap switch under HKLM and lists the entries
 * stored under its State subkey. Set logs the before and after states to TweakSnapshot.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    public static class FaultTolerantHeap
    {
        private const string Key = @"SOFTWARE\Microsoft\FTH";

        public static bool IsOn()
        {
            return SysOptReg.ReadDword(Registry.LocalMachine, Key, "Enabled") != 0;
        }

        public static string[] Listed()
        {
            try
            {
                using var root = Registry.LocalMachine.OpenSubKey(Key + @"\State", false);
                // Empty names, the key's default value, are dropped and each remaining name is cut
                // to its file-name part; a missing key or any exception gives an empty array.
                return root?.GetValueNames()
                    .Where(n => n.Length > 0)
                    .Select(n => Path.GetFileName(n))
                    .ToArray() ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        public static void Set(bool on)
        {
            string state = "enabled=" + IsOn() + " listed=" + Listed().Length;
            SysOptReg.WriteDword(Registry.LocalMachine, Key, "Enabled", on ? 1 : 0);
            if (!on)
            {
                // Only when switching off does it also run FthSysprepSpecialize from fthsvc.dll
                // through rundll32, passing 15000 as the limit to SysCmd.Run.
                SysCmd.Run("rundll32.exe", "fthsvc.dll,FthSysprepSpecialize", out _, 15000);
            }
            // Switching on is labelled as the restore, while switching off is labelled as the
            // tweak itself.
            TweakSnapshot.Record(on ? "FTH.restore" : "FTH", state, "enabled=" + IsOn() + " listed=" + Listed().Length);
        }
    }
}
