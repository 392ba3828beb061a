using System;
using System.Globalization;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// The working half: reads and writes MenuShowDelay (REG_SZ milliseconds) and tells Windows
    /// through SystemParametersInfo so new menus use it at once.
    /// </summary>
    public static partial class MenuShowDelayOptimization
    {
        public static string Check() => IsApplied() ? "enabled" : "disabled";

        public static void Apply(bool enable = true) => TrySet(enable);

        public static void RestoreWindows() => TrySet(false);

        /// <summary>0 ms when enabled, the Windows default 400 ms when not; true when the value now reads back.</summary>
        public static bool TrySet(bool enable)
        {
            int ms = enable ? FastMs : WindowsDefaultMs;
            int before = ReadMs();
            if (!WriteMs(ms)) return false;
            TryNotify(ms, SpifUpdateIni);
            int after = ReadMs();
            TweakSnapshot.Record(enable ? "MenuShowDelay" : "MenuShowDelay.restore", "ms=" + before, "ms=" + after);
            return after == ms;
        }

        private static bool IsApplied() => ReadMs() == FastMs;

        /// <summary>The delay in ms; the Windows default when the value is missing or not a number.</summary>
        private static int ReadMs()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(DesktopPath, false);
                string text = Convert.ToString(key?.GetValue(ValueName), CultureInfo.InvariantCulture) ?? string.Empty;
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ms) && ms >= 0 ? ms : WindowsDefaultMs;
            }
            catch
            {
                return WindowsDefaultMs;
            }
        }

        private static bool WriteMs(int ms)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(DesktopPath, true);
                key.SetValue(ValueName, ms.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryNotify(int ms, uint flags)
        {
            if (!OperatingSystem.IsWindows()) return false;
            try { return SystemParametersInfo(SpiSetMenuShowDelay, (uint)ms, IntPtr.Zero, flags); }
            catch { return false; }
        }

        private static unsafe void InitReadRegistryProxies()
        {
            ReadRegistryProxyTable[0] = (nint)(delegate*<RegistryKey>)&ReadGetCurrentUser;
            ReadRegistryProxyTable[1] = (nint)(delegate*<RegistryKey, string, bool, RegistryKey>)&ReadOpenSubKey;
            ReadRegistryProxyTable[2] = (nint)(delegate*<RegistryKey, string, object>)&ReadGetValue;
            ReadRegistryProxyTable[3] = (nint)(delegate*<CultureInfo>)&ReadInvariantCulture;
            ReadRegistryProxyTable[4] = (nint)(delegate*<object, IFormatProvider, string>)&ReadToString;
            ReadRegistryProxyTable[5] = (nint)(delegate*<CultureInfo>)&ReadParseCulture;
            ReadRegistryProxyTable[6] = (nint)(delegate*<string, NumberStyles, IFormatProvider, out int, bool>)&ReadTryParse;
            ReadRegistryProxyTable[7] = (nint)(delegate*<IDisposable, void>)&ReadDispose;
        }

        private static unsafe void InitWriteRegistryProxies()
        {
            WriteRegistryProxyTable[0] = (nint)(delegate*<RegistryKey>)&WriteGetCurrentUser;
            WriteRegistryProxyTable[1] = (nint)(delegate*<RegistryKey, string, bool, RegistryKey>)&WriteCreateSubKey;
            WriteRegistryProxyTable[2] = (nint)(delegate*<CultureInfo>)&WriteInvariantCulture;
            WriteRegistryProxyTable[3] = (nint)(delegate*<ref int, IFormatProvider, string>)&WriteToString;
            WriteRegistryProxyTable[4] = (nint)(delegate*<RegistryKey, string, object, RegistryValueKind, void>)&WriteSetValue;
            WriteRegistryProxyTable[5] = (nint)(delegate*<IDisposable, void>)&WriteDispose;
        }
    }
}
