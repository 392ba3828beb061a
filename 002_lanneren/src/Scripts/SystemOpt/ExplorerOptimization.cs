/*
 * Reads, applies and undoes a group of per-user Explorer settings in the current user's registry
 * hive: compact view, the Alt+Tab filter value 3, the full path in the title bar and ShowRecent 0.
 * It also keeps a value under the program's own key that marks the group as applied. ReadOptions
 * turns the raw values into an ExplorerOptimizeOptions. IsOn reports true only when all four
 * options read true and the marker equals 1. TurnOn and RestoreDefaults each capture a
 * before-state string, then write, then pass that string and an after-state string to
 * TweakSnapshot.Record.
 */
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    public static partial class ExplorerOptimization
    {
        private const string MarkerKeyPath = @"Software\LanneRen";
        private const string MarkerValueName = "ExplorerOptimized";
        private const string AdvancedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string ExplorerPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
        private static readonly string[] ThisPcNamespaceGuids =
        {
            "{0DB7E03F-FC29-4DC6-9020-FF41B59E513A}",
            "{d3162b92-9365-467a-956b-92703aca08af}",
            "{3dfdf296-dbec-4fb4-81d1-6a3438bcf4de}",
            "{24ad3ad4-a569-4530-98e1-ab02f9417aa8}",
            "{1CF1260C-4DD0-4ebb-811F-33C572699FDE}",
            "{3ADD1653-EB32-4cb0-BBD7-DFA0ABB5ACCA}",
            "{A0953C92-50DC-43bf-BE83-3742FED03C9C}",
            "{A302545D-DEFF-464b-ABE8-61C8648D939B}"
        };

        /// <summary>
        /// Any exception while reading gives a fresh all-default options object, never a partly
        /// filled one.
        /// </summary>
        public static ExplorerOptimizeOptions ReadOptions()
        {
            var opts = new ExplorerOptimizeOptions();
            try
            {
                using (var advanced = Registry.CurrentUser.OpenSubKey(AdvancedPath, false))
                {
                    // When the Advanced key is absent the defaults are returned as they stand, so
                    // ShowRecent is not read either.
                    if (advanced == null) return opts;

                    opts.CompactView = Dword(advanced, "UseCompactMode", 0) != 0;
                    // Only the exact value 3 counts; for example, 0 or 1 both give false.
                    opts.AltTabWindowsOnly = Dword(advanced, "MultiTaskingAltTabFilter", 0) == 3;
                    opts.FullPath = Dword(advanced, "FullPath", 0) != 0;
                    // The Quick Access tweak is the inverse of Explorer's flag: ShowRecent 0 means
                    // recent items are hidden; a missing value is Windows' default (shown).
                    opts.HideQuickAccessRecent = SysOptReg.Dword(Registry.CurrentUser, ExplorerPath, "ShowRecent") == 0;
                }
            }
            catch
            {
                return new ExplorerOptimizeOptions();
            }

            return opts;
        }

        /// <summary>
        /// The marker must equal 1 as well as the four option checks, so options set by hand
        /// without the marker still read as off.
        /// </summary>
        private static bool IsApplied()
        {
            var o = ReadOptions();
            return o.CompactView && o.AltTabWindowsOnly && o.FullPath && o.HideQuickAccessRecent && SysOptReg.Dword(Registry.CurrentUser, MarkerKeyPath, MarkerValueName) == 1;
        }

        private static void WriteDword(RegistryKey key, string subKey, string value, int data)
        {
            using (var k = key.CreateSubKey(subKey))
                k.SetValue(value, data, RegistryValueKind.DWord);
        }

        private static void SetMarker(bool on)
        {
            WriteDword(Registry.CurrentUser, MarkerKeyPath, MarkerValueName, on ? 1 : 0);
        }

        private static bool HasMarker()
        {
            return SysOptReg.Dword(Registry.CurrentUser, MarkerKeyPath, MarkerValueName) == 1;
        }

        public static bool IsOn() => IsApplied();

        public static void TurnOn()
        {
            // The before-state is captured ahead of any write so the snapshot holds the values as
            // they were.
            var old = ReadOptions();
            string state = "marker=" + (HasMarker() ? "1" : "0") + " compact=" + old.CompactView + " alt=" + old.AltTabWindowsOnly + " full=" + old.FullPath + " hide=" + old.HideQuickAccessRecent;
            // CreateSubKey makes the Advanced key if it is missing, so TurnOn writes the three
            // values even on a profile without it.
            using (var advanced = Registry.CurrentUser.CreateSubKey(AdvancedPath))
            {
                advanced.SetValue("UseCompactMode", 1, RegistryValueKind.DWord);
                advanced.SetValue("MultiTaskingAltTabFilter", 3, RegistryValueKind.DWord);
                advanced.SetValue("FullPath", 1, RegistryValueKind.DWord);
            }
            SysOptReg.WriteDword(Registry.CurrentUser, ExplorerPath, "ShowRecent", 0);
            SetMarker(true);
            // The after-state is rebuilt by reading the registry again, so it shows what was
            // stored rather than the intended values.
            TweakSnapshot.Record("ExplorerOptimize", state, "marker=" + (HasMarker() ? "1" : "0") + " compact=" + ReadOptions().CompactView + " alt=" + ReadOptions().AltTabWindowsOnly + " full=" + ReadOptions().FullPath + " hide=" + ReadOptions().HideQuickAccessRecent);
        }

        public static bool RestoreDefaults()
        {
            var old = ReadOptions();
            string state = "marker=" + (HasMarker() ? "1" : "0") + " compact=" + old.CompactView + " alt=" + old.AltTabWindowsOnly + " full=" + old.FullPath + " hide=" + old.HideQuickAccessRecent;
            // The key is opened writable but not created: if it is absent the three Advanced
            // values are skipped, while the writes after this block still run.
            using (var advanced = Registry.CurrentUser.OpenSubKey(AdvancedPath, true))
            {
                if (advanced != null)
                {
                    advanced.SetValue("UseCompactMode", 0, RegistryValueKind.DWord);
                    advanced.SetValue("MultiTaskingAltTabFilter", 0, RegistryValueKind.DWord);
                    advanced.SetValue("FullPath", 0, RegistryValueKind.DWord);
                }
            }
            SysOptReg.WriteDword(Registry.CurrentUser, ExplorerPath, "ShowRecent", 1);
            SysOptReg.DeleteValue(Registry.CurrentUser, MarkerKeyPath, MarkerValueName);
            Registry.SetValue(@"HKEY_CURRENT_USER\" + ExplorerPath, "EnableAutoTray", 1, RegistryValueKind.DWord);
            // Unlike TurnOn, the after-state here is a fixed string and is not read back from the
            // registry.
            TweakSnapshot.Record("ExplorerOptimize.restore", state, "marker=0 compact=0 alt=0 full=0 hide=0");
            // No path in this method returns false.
            return true;
        }
    }
}
