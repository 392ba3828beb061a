using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// The names the callers use: Apply with the chosen tweaks, Check, RestoreWindows, and
    /// RefreshIfOptimized for a changed choice while the step is on.
    /// </summary>
    public static partial class ExplorerOptimization
    {
        private static int Dword(RegistryKey key, string name, int fallback)
            => key.GetValue(name) is int v ? v : fallback;

        /// <summary>"enabled" once the Explorer step was applied (marker set), else "disabled".</summary>
        public static string Check() => HasMarker() ? "enabled" : "disabled";

        /// <summary>
        /// Writes each chosen tweak and puts every unchosen one back to the Windows default, then
        /// sets the marker.
        /// </summary>
        public static void Apply(ExplorerOptimizeOptions options)
        {
            options ??= new ExplorerOptimizeOptions();
            var old = ReadOptions();
            string state = "marker=" + (HasMarker() ? "1" : "0") + " compact=" + old.CompactView + " alt=" + old.AltTabWindowsOnly + " full=" + old.FullPath + " hide=" + old.HideQuickAccessRecent;
            using (var advanced = Registry.CurrentUser.CreateSubKey(AdvancedPath))
            {
                advanced.SetValue("UseCompactMode", options.CompactView ? 1 : 0, RegistryValueKind.DWord);
                advanced.SetValue("MultiTaskingAltTabFilter", options.AltTabWindowsOnly ? 3 : 0, RegistryValueKind.DWord);
                advanced.SetValue("FullPath", options.FullPath ? 1 : 0, RegistryValueKind.DWord);
            }
            SysOptReg.WriteDword(Registry.CurrentUser, ExplorerPath, "ShowRecent", options.HideQuickAccessRecent ? 0 : 1);
            SetMarker(true);
            var now = ReadOptions();
            TweakSnapshot.Record("ExplorerOptimize", state, "marker=" + (HasMarker() ? "1" : "0") + " compact=" + now.CompactView + " alt=" + now.AltTabWindowsOnly + " full=" + now.FullPath + " hide=" + now.HideQuickAccessRecent);
        }

        public static void RestoreWindows() => RestoreDefaults();

        /// <summary>Applies a changed choice only while the step is on; returns whether it did.</summary>
        public static bool RefreshIfOptimized(ExplorerOptimizeOptions options)
        {
            if (!HasMarker()) return false;
            Apply(options);
            return true;
        }
    }
}
