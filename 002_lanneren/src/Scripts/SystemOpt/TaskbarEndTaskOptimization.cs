using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// "End task" in the taskbar's right-click menu (Windows 11 23H2 and later):
    /// TaskbarDeveloperSettings\TaskbarEndTask 1. Restoring removes the value.
    /// </summary>
    public static class TaskbarEndTaskOptimization
    {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings";
        private const string Value = "TaskbarEndTask";

        public static bool IsPresent() => SysOptReg.NtBuild() >= 22631;

        /// <summary>"enabled", "disabled", or "unsupported" before Windows 11 23H2.</summary>
        public static string Check()
        {
            if (!IsPresent()) return "unsupported";
            return SysOptReg.ReadDword(Registry.CurrentUser, Key, Value) == 1 ? "enabled" : "disabled";
        }

        public static void Apply()
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.CurrentUser, Key, Value, 1);
            TweakSnapshot.Record("TaskbarEndTask", before, Snapshot());
        }

        public static void RestoreWindows()
        {
            string before = Snapshot();
            SysOptReg.DeleteValue(Registry.CurrentUser, Key, Value);
            TweakSnapshot.Record("TaskbarEndTask.restore", before, Snapshot());
        }

        private static string Snapshot() => "endtask=" + SysOptReg.ReadDword(Registry.CurrentUser, Key, Value);
    }
}
