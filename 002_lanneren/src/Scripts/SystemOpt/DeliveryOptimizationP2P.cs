/*
 * Switches the DODownloadMode DWORD under a policy key and a config key in HKLM. Apply sets both
 * to 0, and RestoreWindows sets config to 1 and usually removes the policy value. Each records a
 * before/after Snapshot string through TweakSnapshot.Record, while IsApplied and Check read the
 * same two values.
 */
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    public static class DeliveryOptimizationP2P
    {
        private static string PolicyPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization";
        private static string ConfigPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\DeliveryOptimization\\Config";
        private static string ValueName = "DODownloadMode";

        public static string Check()
        {
            // Reports "enabled" when IsApplied is true, otherwise "disabled".
            if (!IsApplied()) return "disabled";
            return "enabled";
        }

        public static bool IsApplied()
        {
            // A policy value of 0 counts as applied whatever config holds; any other policy value,
            // such as 1, needs config to read 0.
            if (SysOptReg.ReadDword(Registry.LocalMachine, PolicyPath, ValueName) != 0) return SysOptReg.ReadDword(Registry.LocalMachine, ConfigPath, ValueName) == 0;
            return true;
        }

        public static void Apply()
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.LocalMachine, PolicyPath, ValueName, 0);
            SysOptReg.WriteDword(Registry.LocalMachine, ConfigPath, ValueName, 0);
            TweakSnapshot.Record("DeliveryOptP2P", before, Snapshot());
        }

        public static void RestoreWindows()
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.LocalMachine, ConfigPath, ValueName, 1);
            // The policy value is kept when NoAutoUpdate under the WindowsUpdate AU policy key
            // reads 1.
            if (!WindowsUpdateOptiOwnsDoPolicy()) SysOptReg.DeleteValue(Registry.LocalMachine, PolicyPath, ValueName);
            TweakSnapshot.Record("DeliveryOptP2P.restore", before, Snapshot());
        }

        private static bool WindowsUpdateOptiOwnsDoPolicy() => SysOptReg.ReadDword(Registry.LocalMachine, "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "NoAutoUpdate") == 1;

        /// <summary>
        /// Gives "policy=0;config=0" right after Apply, for example.
        /// </summary>
        private static string Snapshot() => "policy=" + SysOptReg.ReadDword(Registry.LocalMachine, PolicyPath, ValueName).ToString() + ";config=" + SysOptReg.ReadDword(Registry.LocalMachine, ConfigPath, ValueName).ToString();
    }
}
