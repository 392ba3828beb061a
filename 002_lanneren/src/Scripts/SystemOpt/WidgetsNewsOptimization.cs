/*
 * Turns off the taskbar Widgets and News & Interests feed by writing four registry DWORDs under
 * HKCU and HKLM, and undoes it by deleting those values. IsApplied and Check report the state.
 * Apply and RestoreWindows each take a Snapshot string before and after their changes and pass
 * both to TweakSnapshot.Record under a fixed key.
 */
using Microsoft.Win32;
using static lanneren.Scripts.SystemOpt.SysOptReg;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Widgets / News & Interests kapatma (Taskbar Widgets + Feeds policy).
    /// - HKCU Explorer\Advanced TaskbarDa = 0
    /// - HKCU Feeds ShellFeedsTaskbarViewMode = 2
    /// - HKLM SOFTWARE\Policies\Microsoft\Dsh AllowNewsAndInterests = 0
    /// - HKLM SOFTWARE\Policies\Microsoft\Windows\Windows Feeds EnableFeeds = 0
    /// Bu değerlerden herhangi biri ayarlıysa uygulanmış sayılır.
    /// Geri alma = silme (varsayılan hâli).
    /// </summary>
    public static class WidgetsNewsOptimization
    {
        private static readonly string AdvancedPath =
            "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced";
        private static readonly string FeedsPath =
            "Software\\Microsoft\\Windows\\CurrentVersion\\Feeds";
        private static readonly string DshPolicy =
            "SOFTWARE\\Policies\\Microsoft\\Dsh";
        private static readonly string FeedsPolicy =
            "SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Feeds";

        public static string Check()
        {
            return IsApplied() ? "enabled" : "disabled";
        }

        /// <summary>
        /// Any single match is enough. For example, if only the HKLM AllowNewsAndInterests value
        /// reads 0, this returns true and Check reports "enabled".
        /// </summary>
        public static bool IsApplied()
        {
            return ReadDword(Registry.CurrentUser, AdvancedPath, "TaskbarDa") == 0
                || ReadDword(Registry.CurrentUser, FeedsPath,
                             "ShellFeedsTaskbarViewMode") == 2
                || ReadDword(Registry.LocalMachine, DshPolicy,
                             "AllowNewsAndInterests") == 0
                || ReadDword(Registry.LocalMachine, FeedsPolicy,
                             "EnableFeeds") == 0;
        }

        public static void Apply()
        {
            // The snapshot is taken before any write so that the recorded pair shows the values as
            // they were.
            string before = Snapshot();
            WriteDword(Registry.CurrentUser, AdvancedPath, "TaskbarDa", 0);
            WriteDword(Registry.CurrentUser, FeedsPath,
                       "ShellFeedsTaskbarViewMode", 2);
            WriteDword(Registry.LocalMachine, DshPolicy,
                       "AllowNewsAndInterests", 0);
            WriteDword(Registry.LocalMachine, FeedsPolicy,
                       "EnableFeeds", 0);
            // The second Snapshot runs after every write so that it reflects the new values.
            TweakSnapshot.Record("WidgetsNews", before, Snapshot());
        }

        public static void RestoreWindows()
        {
            string before = Snapshot();
            // Restoring removes the values rather than writing the opposite numbers, so Windows
            // falls back to its defaults.
            DeleteValue(Registry.CurrentUser, AdvancedPath, "TaskbarDa");
            DeleteValue(Registry.CurrentUser, FeedsPath,
                        "ShellFeedsTaskbarViewMode");
            DeleteValue(Registry.LocalMachine, DshPolicy,
                        "AllowNewsAndInterests");
            DeleteValue(Registry.LocalMachine, FeedsPolicy, "EnableFeeds");
            TweakSnapshot.Record("WidgetsNews.restore", before, Snapshot());
        }

        /// <summary>
        /// Builds a text record of the TaskbarDa, feed view mode and Dsh policy values as key=value
        /// pairs separated by semicolons.
        /// </summary>
        private static string Snapshot() =>
            $"da={ReadDword(Registry.CurrentUser, AdvancedPath, "TaskbarDa")};" +
            $"feeds={ReadDword(Registry.CurrentUser, FeedsPath, "ShellFeedsTaskbarViewMode")};" +
            $"dsh={ReadDword(Registry.LocalMachine, DshPolicy, "AllowNewsAndInterests")}";
    }
}
