using System;
using System.Globalization;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// The working half: HKCU\Control Panel\Keyboard KeyboardDelay 0 (shortest repeat delay) with
    /// KeyboardSpeed 31 (fastest repeat); restoring writes the Windows defaults 1 and 31. A marker
    /// under Software\LanneRen\KeybOpt records that the optimization was applied.
    /// </summary>
    public static partial class KeyboardOptimization
    {
        private const string KeyboardKey = @"HKEY_CURRENT_USER\Control Panel\Keyboard";
        private const string KeyboardPath = @"Control Panel\Keyboard";
        private const string FastDelay = "0", DefaultDelay = "1", FastSpeed = "31";

        public static string Check() => IsApplied() ? "enabled" : "disabled";

        public static void Apply()
        {
            string before = SnapshotNow();
            Registry.SetValue(KeyboardKey, "KeyboardDelay", FastDelay);
            Registry.SetValue(KeyboardKey, "KeyboardSpeed", FastSpeed);
            SetMarker(true);
            TweakSnapshot.Record("KeyboardOptimize", before, SnapshotNow());
        }

        public static void RestoreWindows()
        {
            string before = SnapshotNow();
            Registry.SetValue(KeyboardKey, "KeyboardDelay", DefaultDelay, RegistryValueKind.String);
            Registry.SetValue(KeyboardKey, "KeyboardSpeed", FastSpeed, RegistryValueKind.String);
            SetMarker(false);
            TweakSnapshot.Record("KeyboardOptimize.restore", before, SnapshotNow());
        }

        /// <summary>Both values at their fast setting and the marker set.</summary>
        private static bool IsApplied() =>
            string.Equals(Text(KeyboardPath, "KeyboardDelay"), FastDelay, StringComparison.Ordinal)
            && string.Equals(Text(KeyboardPath, "KeyboardSpeed"), FastSpeed, StringComparison.Ordinal)
            && HasMarker();

        private static bool HasMarker() => Text(MarkerKeyPath, MarkerValueName) == "1";

        /// <summary>Sets the marker, or removes it when off.</summary>
        private static void SetMarker(bool on)
        {
            if (on)
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\" + MarkerKeyPath, MarkerValueName, "1");
                return;
            }
            using var key = Registry.CurrentUser.OpenSubKey(MarkerKeyPath, true);
            key?.DeleteValue(MarkerValueName, false);
        }

        private static string SnapshotNow() =>
            "delay=" + Text(KeyboardPath, "KeyboardDelay") + " speed=" + Text(KeyboardPath, "KeyboardSpeed") + " marker=" + (HasMarker() ? "1" : "0");

        /// <summary>A value under HKCU as invariant text; "" when it or its key is missing.</summary>
        private static string Text(string path, string name)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(path, false);
                return key == null ? string.Empty : Convert.ToString(key.GetValue(name), CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
