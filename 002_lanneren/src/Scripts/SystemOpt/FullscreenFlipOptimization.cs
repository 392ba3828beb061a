using System;
using System.Linq;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>How windowed games present: the flip model (independent flip) or plain copy (BitBlt).</summary>
    public enum FullscreenFlipMode
    {
        BitBlt,
        IndependentFlip
    }

    /// <summary>
    /// "Optimizations for windowed games": SwapEffectUpgradeEnable in DirectXUserGlobalSettings
    /// upgrades windowed games to the flip model (1) or keeps BitBlt (0). The other settings in the
    /// same string are kept; a marker remembers that the app set it.
    /// </summary>
    public static class FullscreenFlipOptimization
    {
        private const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";
        private const string Value = "DirectXUserGlobalSettings";
        private const string Setting = "SwapEffectUpgradeEnable";
        private const string MarkerKey = @"Software\LanneRen";
        private const string MarkerValue = "FullscreenFlipOptimized";

        public static bool IsApplied() => SysOptReg.ReadDword(Registry.CurrentUser, MarkerKey, MarkerValue) == 1;

        public static void Apply(FullscreenFlipMode mode)
        {
            string before = Read();
            Write(Without(before) + Setting + "=" + (mode == FullscreenFlipMode.IndependentFlip ? "1" : "0") + ";");
            SysOptReg.WriteDword(Registry.CurrentUser, MarkerKey, MarkerValue, 1);
            TweakSnapshot.Record("FullscreenFlip", before, Read());
        }

        public static void RestoreWindows()
        {
            string before = Read();
            Write(Without(before));
            SysOptReg.DeleteValue(Registry.CurrentUser, MarkerKey, MarkerValue);
            TweakSnapshot.Record("FullscreenFlip.restore", before, Read());
        }

        private static string Read()
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            return key?.GetValue(Value) as string ?? "";
        }

        private static void Write(string settings)
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key, writable: true);
            if (string.IsNullOrEmpty(settings)) key.DeleteValue(Value, throwOnMissingValue: false);
            else key.SetValue(Value, settings, RegistryValueKind.String);
        }

        /// <summary>The settings string without our entry, each remaining entry ending in ';'.</summary>
        private static string Without(string settings)
            => string.Concat((settings ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !s.Trim().StartsWith(Setting + "=", StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Trim() + ";"));
    }
}
