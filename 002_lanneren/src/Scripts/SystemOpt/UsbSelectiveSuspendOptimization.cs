using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// USB selective suspend lets Windows power down idle USB devices (mice, pads, audio), which
    /// can add wake-up lag. The tweak sets USB\DisableSelectiveSuspend and the power plan's USB
    /// setting off; restoring removes the value and turns the plan setting back on.
    /// </summary>
    public static class UsbSelectiveSuspendOptimization
    {
        private const string Key = @"SYSTEM\CurrentControlSet\Services\USB";
        private const string Value = "DisableSelectiveSuspend";
        private const string UsbSubgroup = "2a737441-1930-4402-8d77-b2bebba308a3";
        private const string SuspendSetting = "48e6b7a6-50f5-4782-a5d4-53bb8f07e226";

        public static string Check() => SysOptReg.ReadDword(Registry.LocalMachine, Key, Value) == 1 ? "enabled" : "disabled";

        public static void Apply()
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.LocalMachine, Key, Value, 1);
            SetPlan(0);
            TweakSnapshot.Record("UsbSelectiveSuspend", before, Snapshot());
        }

        public static void RestoreWindows()
        {
            string before = Snapshot();
            SysOptReg.DeleteValue(Registry.LocalMachine, Key, Value);
            SetPlan(1);
            TweakSnapshot.Record("UsbSelectiveSuspend.restore", before, Snapshot());
        }

        private static void SetPlan(int enabled)
        {
            SysCmd.Run("powercfg.exe", "/SETACVALUEINDEX SCHEME_CURRENT " + UsbSubgroup + " " + SuspendSetting + " " + enabled, out _, 15000);
            SysCmd.Run("powercfg.exe", "/SETDCVALUEINDEX SCHEME_CURRENT " + UsbSubgroup + " " + SuspendSetting + " " + enabled, out _, 15000);
            SysCmd.Run("powercfg.exe", "/SETACTIVE SCHEME_CURRENT", out _, 15000);
        }

        private static string Snapshot() => "disable=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value);
    }
}
