using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Hardware-accelerated GPU scheduling: GraphicsDrivers\HwSchMode 2 turns it on; restoring
    /// removes the value so the driver's default applies. Takes effect after a restart.
    /// </summary>
    public static class HagsOptimization
    {
        private const string Key = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
        private const string Value = "HwSchMode";

        /// <summary>Windows 10 2004 (build 19041) and later know the switch.</summary>
        public static bool IsSupported() => SysOptReg.NtBuild() >= 19041;

        public static string Check() => SysOptReg.ReadDword(Registry.LocalMachine, Key, Value) == 2 ? "enabled" : "disabled";

        public static void Apply()
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.LocalMachine, Key, Value, 2);
            TweakSnapshot.Record("HAGS", before, Snapshot());
        }

        public static void RestoreWindows()
        {
            string before = Snapshot();
            SysOptReg.DeleteValue(Registry.LocalMachine, Key, Value);
            TweakSnapshot.Record("HAGS.restore", before, Snapshot());
        }

        private static string Snapshot() => "hwschmode=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value);
    }
}
