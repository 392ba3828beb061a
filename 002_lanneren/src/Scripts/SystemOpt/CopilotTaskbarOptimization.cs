using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// The Copilot button on the Windows 11 taskbar (ShowCopilotButton). The optimization hides it
    /// (0); restoring removes the value so Windows shows its default.
    /// </summary>
    public static class CopilotTaskbarOptimization
    {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string Value = "ShowCopilotButton";

        /// <summary>Windows 11 22H2 (build 22621) and later have the button.</summary>
        public static bool IsPresent() => SysOptReg.NtBuild() >= 22621;

        public static bool IsApplied() => SysOptReg.ReadDword(Registry.CurrentUser, Key, Value) == 0;

        /// <summary>True when the button is hidden.</summary>
        public static bool Check() => IsApplied();

        /// <summary>enable true hides the button, false restores the Windows default.</summary>
        public static void Apply(bool enable = true)
        {
            if (!enable) { RestoreWindows(); return; }
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.CurrentUser, Key, Value, 0);
            TweakSnapshot.Record("CopilotTaskbar", before, Snapshot());
        }

        public static void RestoreWindows()
        {
            string before = Snapshot();
            SysOptReg.DeleteValue(Registry.CurrentUser, Key, Value);
            TweakSnapshot.Record("CopilotTaskbar.restore", before, Snapshot());
        }

        private static string Snapshot() => "copilot=" + SysOptReg.ReadDword(Registry.CurrentUser, Key, Value);
    }
}
