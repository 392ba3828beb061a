/*
 * Turns off web-backed Windows search features by writing registry DWORD values under the current
 * user and the local machine, and undoes them by deleting those same values. IsApplied decides
 * whether the tweak is in effect by reading five of those values back. Apply and RestoreWindows
 * each take a snapshot before and after their writes and pass the pair to TweakSnapshot.Record
 * under separate names, so applying and restoring appear as distinct history entries.
 */
using Microsoft.Win32;
using lanneren;

namespace lanneren.Scripts.SystemOpt
{
    public static class SearchHighlightsOptimization
    {
        private static string SearchPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Search";
        private static string SearchSettingsPath = "Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings";
        private static string ExplorerPolicy = "SOFTWARE\\Policies\\Microsoft\\Windows\\Explorer";
        private static string SearchPolicy = "SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search";
        public static string Check() => IsApplied() ? "enabled" : "disabled";
        public static bool IsApplied()
        {
            // One matching value is enough, so a partly applied state still counts as applied; for
            // example, if only BingSearchEnabled reads 0, the result is true and Check reports
            // "enabled".
            return SysOptReg.ReadDword(Registry.CurrentUser, SearchPath, "BingSearchEnabled") == 0
                || SysOptReg.ReadDword(Registry.CurrentUser, SearchPath, "IsSearchHighlightsEnabled") == 0
                || SysOptReg.ReadDword(Registry.CurrentUser, SearchSettingsPath, "IsDynamicSearchBoxEnabled") == 0
                || SysOptReg.ReadDword(Registry.CurrentUser, ExplorerPolicy, "DisableSearchBoxSuggestions") == 1
                || SysOptReg.ReadDword(Registry.LocalMachine, SearchPolicy, "EnableDynamicContentInWSB") == 0;
        }
        public static void Apply()
        {
            var before = Snapshot();
            SysOptReg.WriteDword(Registry.CurrentUser, SearchPath, "BingSearchEnabled", 0);
            SysOptReg.WriteDword(Registry.CurrentUser, SearchPath, "IsSearchHighlightsEnabled", 0);
            SysOptReg.WriteDword(Registry.CurrentUser, SearchSettingsPath, "IsDynamicSearchBoxEnabled", 0);
            SysOptReg.WriteDword(Registry.CurrentUser, ExplorerPolicy, "DisableSearchBoxSuggestions", 1);
            // These last two writes go to the machine-wide policy key, so they affect every user
            // on the machine, unlike the current-user values above.
            SysOptReg.WriteDword(Registry.LocalMachine, SearchPolicy, "EnableDynamicContentInWSB", 0);
            SysOptReg.WriteDword(Registry.LocalMachine, SearchPolicy, "ConnectedSearchUseWeb", 0);
            TweakSnapshot.Record("SearchHighlights", before, Snapshot());
        }
        public static void RestoreWindows()
        {
            var before = Snapshot();
            // Deleting the values rather than writing the opposite numbers lets Windows fall back
            // to its own defaults.
            SysOptReg.DeleteValue(Registry.CurrentUser, SearchPath, "BingSearchEnabled");
            SysOptReg.DeleteValue(Registry.CurrentUser, SearchPath, "IsSearchHighlightsEnabled");
            SysOptReg.DeleteValue(Registry.CurrentUser, SearchSettingsPath, "IsDynamicSearchBoxEnabled");
            SysOptReg.DeleteValue(Registry.CurrentUser, ExplorerPolicy, "DisableSearchBoxSuggestions");
            SysOptReg.DeleteValue(Registry.LocalMachine, SearchPolicy, "EnableDynamicContentInWSB");
            SysOptReg.DeleteValue(Registry.LocalMachine, SearchPolicy, "ConnectedSearchUseWeb");
            TweakSnapshot.Record("SearchHighlights.restore", before, Snapshot());
        }
        /// <summary>
        /// Only the three current-user values are captured, in the form "bing=0;hi=0;dyn=0", so
        /// changes to the policy values are not visible in the recorded history.
        /// </summary>
        private static string Snapshot() =>
            "bing=" + SysOptReg.ReadDword(Registry.CurrentUser, SearchPath, "BingSearchEnabled")
            + ";hi=" + SysOptReg.ReadDword(Registry.CurrentUser, SearchPath, "IsSearchHighlightsEnabled")
            + ";dyn=" + SysOptReg.ReadDword(Registry.CurrentUser, SearchSettingsPath, "IsDynamicSearchBoxEnabled");
    }
}
