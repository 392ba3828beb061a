using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// The working half: the adapter inventory, the per-app "high performance" GPU preference and
    /// the windowed-games optimization switch, both kept as "name=value;" tokens in the DirectX
    /// user preference strings (key GpuPrefKey, global value GlobalValue).
    /// </summary>
    internal static partial class DisplayGpuTweaks
    {
        /// <summary>The adapters' names, once each; empty when they cannot be enumerated.</summary>
        private static List<string> ReadAdapters()
        {
            var names = new List<string>();
            if (!OperatingSystem.IsWindows()) return names;
            try
            {
                for (uint i = 0; i < 16; i++)
                {
                    var d = new DISPLAY_DEVICE { cb = DisplayDeviceSize() };
                    if (!EnumDevice(null, i, ref d, 0)) break;
                    var name = DeviceStringOf(d)?.Trim();
                    if (!IsBlank(name) && !names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
                }
            }
            catch (Exception)
            {
            }
            return names;
        }

        /// <summary>Sets name=value in a "a=1;b=2;" settings string, keeping every other token.</summary>
        private static string SetToken(string settings, string name, string value)
        {
            var tokens = (settings ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(t => !t.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)).ToList();
            tokens.Add(name + "=" + value);
            return string.Join(";", tokens) + ";";
        }

        /// <summary>Asks Windows to run the exe on the high-performance GPU; false for a blank path or a failed write.</summary>
        public static bool PreferHighPerformance(string exePath)
        {
            if (IsBlank(exePath) || !EndsWithText(exePath, ".exe", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                using var key = CreateKey(CurrentUserRoot(), GpuPrefKey, true);
                var current = GetKeyValue(key, exePath) as string ?? "";
                SetKeyValue(key, exePath, SetToken(current, "GpuPreference", "2"), Microsoft.Win32.RegistryValueKind.String);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Turns the windowed-games optimization (flip model for windowed DirectX games) on or off.</summary>
        public static void SetWindowedOpt(bool on)
        {
            using var key = CreateKeyForWrite(CurrentUserForWrite(), GpuPrefKey, true)
                ?? throw MakeError("GPU preference key unavailable");
            var before = ReadValueForWrite(key, GlobalValue) as string ?? "";
            var after = ApplyTokenForWrite(before, "SwapEffectUpgradeEnable", on ? "1" : "0");
            WriteKeyValue(key, GlobalValue, after, Microsoft.Win32.RegistryValueKind.String);
            TweakSnapshot.Record(on ? "WindowedOpt" : "WindowedOpt.restore", before, after);
        }

        /// <summary>Whether the windowed-games optimization is on (its token is 1); false when it cannot be read.</summary>
        public static bool WindowedOptOn()
        {
            try
            {
                using var key = OpenKey(CurrentUserForRead(), GpuPrefKey, false);
                var settings = key == null ? "" : ReadKeyValue(key, GlobalValue) as string ?? "";
                return FindText(settings, "SwapEffectUpgradeEnable=1", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static unsafe void InitAuxOps()
        {
            AuxOps = new nint[]
            {
                (nint)(delegate*<int>)(&DisplayDeviceSize),
                (nint)(delegate*<DISPLAY_DEVICE, int>)(&StateFlagsOf),
                (nint)(delegate*<DISPLAY_DEVICE, string>)(&DeviceStringOf),
                (nint)(delegate*<string, bool>)(&IsIntegratedName),
                (nint)(delegate*<string, uint, ref DISPLAY_DEVICE, uint, bool>)(&EnumDevice),
                (nint)(delegate*<bool>)(&HasDiscreteAdapter),
            };
        }
    }
}
