/*
 * Prepares the menu show delay tweak. Constants name the HKCU Control Panel\Desktop value, the
 * fast and default delays, and the SystemParametersInfo action and flag, while the static
 * constructor fills eight arrays with pointers to wrapper methods. The read wrappers open the key
 * read-only, fetch the value, turn it into a string under InvariantCulture and parse it as an int.
 * The write wrappers create or open the key writable and store the formatted number with an
 * explicit value kind. The notify wrappers call SystemParametersInfo with a null pointer argument,
 * so the delay travels in the uint parameter.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Menu show delay optimization.
    ///
    /// HKCU\Control Panel\Desktop :: MenuShowDelay
    ///   Type: REG_SZ, value is ms as decimal string
    ///   Windows default: 400
    ///
    /// Without this, every context menu / submenu opens with a 400 ms pause.
    /// Setting to 0 makes menus open instantly.
    /// </summary>
    public static partial class MenuShowDelayOptimization
    {
        private static string DesktopPath => "Control " + "Panel" + "\\" + "Desktop";
        private static string ValueName => "MenuShow" + "Delay";
        private const int FastMs = 0;
        private const int WindowsDefaultMs = 400;
        /// <summary>
        /// SPI_SETMENUSHOWDELAY takes the new delay in milliseconds from the param argument and
        /// ignores paramPtr, which is why NotifyNullParam supplies IntPtr.Zero.
        /// </summary>
        private const uint SpiSetMenuShowDelay = 0x006B;
        /// <summary>
        /// SPIF_UPDATEINIFILE writes the new setting to the user profile as well as applying it.
        /// </summary>
        private const uint SpifUpdateIni = 0x01;

        // Live application: SystemParametersInfo(SPI_SETMENUSHOWDELAY) makes the change
        // effective immediately for new menus — no explorer restart, no sign-out.
        // (Registry value is retained for next sign-in too, because next-logon defaults
        // load from HKCU\Control Panel\Desktop.)
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint param, IntPtr paramPtr, uint winIni);
        private static readonly nint[] IsAppliedProxyTable = new nint[1];

        private static readonly nint[] ReadMsProxyTable = new nint[1];

        private static readonly nint[] TrySetProxyTableA = new nint[1];

        private static readonly nint[] TrySetProxyTableB = new nint[1];

        /// <summary>
        /// Slot 0 writes the value, slot 1 notifies the system and slot 2 reads the value back.
        /// </summary>
        private static readonly nint[] SetMsProxyTable = new nint[3];

        /// <summary>
        /// Eight slots, matching the eight read wrappers from ReadGetCurrentUser through
        /// ReadDispose.
        /// </summary>
        private static readonly nint[] ReadRegistryProxyTable = new nint[8];

        /// <summary>
        /// Six slots, matching the six write wrappers from WriteGetCurrentUser through
        /// WriteDispose.
        /// </summary>
        private static readonly nint[] WriteRegistryProxyTable = new nint[6];

        private static readonly nint[] NotifyProxyTable = new nint[2];
        static MenuShowDelayOptimization()
        {
            InitNotifyProxies();
            InitReadRegistryProxies();
            InitWriteRegistryProxies();
            InitSetMsProxies();
            InitTrySetProxiesB();
            InitTrySetProxiesA();
            InitReadMsProxy();
            InitIsAppliedProxy();
        }

        private static bool CallIsApplied() => IsApplied();

        private static unsafe void InitIsAppliedProxy()
        {
            IsAppliedProxyTable[0] = (nint)(delegate*<bool>)&CallIsApplied;
        }

        private static int CallReadMs() => ReadMs();

        private static unsafe void InitReadMsProxy()
        {
            ReadMsProxyTable[0] = (nint)(delegate*<int>)&CallReadMs;
        }

        /// <summary>
        /// CallTrySetA and CallTrySetB both pass their flag unchanged to TrySet, so the two tables
        /// reach the same target through separate wrappers.
        /// </summary>
        private static bool CallTrySetA(bool a) => TrySet(a);

        private static unsafe void InitTrySetProxiesA()
        {
            TrySetProxyTableA[0] = (nint)(delegate*<bool, bool>)&CallTrySetA;
        }

        private static bool CallTrySetB(bool a) => TrySet(a);

        private static unsafe void InitTrySetProxiesB()
        {
            TrySetProxyTableB[0] = (nint)(delegate*<bool, bool>)&CallTrySetB;
        }

        private static bool SetMsWriteMs(int a) => WriteMs(a);

        private static bool SetMsTryNotify(int a, uint b) => TryNotify(a, b);

        private static int SetMsReadMs() => ReadMs();

        private static unsafe void InitSetMsProxies()
        {
            SetMsProxyTable[0] = (nint)(delegate*<int, bool>)&SetMsWriteMs;
            SetMsProxyTable[1] = (nint)(delegate*<int, uint, bool>)&SetMsTryNotify;
            SetMsProxyTable[2] = (nint)(delegate*<int>)&SetMsReadMs;
        }

        private static RegistryKey ReadGetCurrentUser() => Registry.CurrentUser;

        private static RegistryKey ReadOpenSubKey(RegistryKey a, string b, bool c) => a.OpenSubKey(b, c);

        private static object ReadGetValue(RegistryKey a, string b) => a.GetValue(b);

        private static CultureInfo ReadInvariantCulture() => CultureInfo.InvariantCulture;

        private static string ReadToString(object a, IFormatProvider b) => Convert.ToString(a, b)!;

        private static CultureInfo ReadParseCulture() => CultureInfo.InvariantCulture;

        /// <summary>
        /// On failure int.TryParse returns false and sets the out value to 0, so an unparsable
        /// string such as "" reads as 0 unless the result is checked.
        /// </summary>
        private static bool ReadTryParse(string a, NumberStyles b, IFormatProvider c, out int d) => int.TryParse(a, b, c, out d);

        private static void ReadDispose(IDisposable a) => a.Dispose();

        private static RegistryKey WriteGetCurrentUser() => Registry.CurrentUser;

        /// <summary>
        /// CreateSubKey opens the key if it exists or creates it, and the bool asks for write
        /// access.
        /// </summary>
        private static RegistryKey WriteCreateSubKey(RegistryKey a, string b, bool c) => a.CreateSubKey(b, c);

        private static CultureInfo WriteInvariantCulture() => CultureInfo.InvariantCulture;

        /// <summary>
        /// The int is passed by ref and formatted with the given provider; under InvariantCulture,
        /// 400 becomes "400" with no group separator.
        /// </summary>
        private static string WriteToString(ref int a, IFormatProvider b) => a.ToString(b);

        /// <summary>
        /// The explicit kind sets the stored type, for example String for the REG_SZ value
        /// described in the class summary.
        /// </summary>
        private static void WriteSetValue(RegistryKey a, string b, object c, RegistryValueKind d) => a.SetValue(b, c, d);

        private static void WriteDispose(IDisposable a) => a.Dispose();

        private static IntPtr NotifyNullParam() => IntPtr.Zero;

        /// <summary>
        /// Returns false on failure. Because the import sets SetLastError,
        /// Marshal.GetLastWin32Error gives the cause right after a false result.
        /// </summary>
        private static bool NotifySystemParametersInfo(uint a, uint b, IntPtr c, uint d) => SystemParametersInfo(a, b, c, d);

        private static unsafe void InitNotifyProxies()
        {
            NotifyProxyTable[0] = (nint)(delegate*<IntPtr>)&NotifyNullParam;
            NotifyProxyTable[1] = (nint)(delegate*<uint, uint, IntPtr, uint, bool>)&NotifySystemParametersInfo;
        }
    }
}
