using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Memory integrity (hypervisor-enforced code integrity) costs game performance; the tweak
    /// turns it off (Enabled 0) and restoring turns it back on (Enabled 1). Needs a restart.
    /// </summary>
    public static class VbsMemoryIntegrityOptimization
    {
        private const string Key = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
        private const string Value = "Enabled";

        public static string Check() => SysOptReg.ReadDword(Registry.LocalMachine, Key, Value) == 0 ? "enabled" : "disabled";

        public static void Apply()
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.LocalMachine, Key, Value, 0);
            TweakSnapshot.Record("VbsMemoryIntegrity", before, Snapshot());
        }

        public static void RestoreWindows()
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.LocalMachine, Key, Value, 1);
            TweakSnapshot.Record("VbsMemoryIntegrity.restore", before, Snapshot());
        }

        private static string Snapshot() => "hvci=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value);
    }
}
