/*
 * Reports whether the machine has both an integrated and a discrete display adapter, resolves a
 * running process's executable path, and checks whether the OS build supports windowed
 * optimizations. The adapter list is read once, lazily, and each name is classified with the
 * engine's integrated-adapter test. The static constructor fills three tables with raw function
 * pointers to small wrappers around registry and string calls. It also builds two string fields by
 * XOR-ing pairs of numbers. Because the class has an explicit static constructor, those tables and
 * strings are ready before any static member is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Support for the Display tab's GPU picker: adapter inventory, hybrid (integrated + discrete)
    /// detection, process image paths, the per-app GPU preference registry locations and the
    /// windowed optimizations support check.
    /// </summary>
    internal static partial class DisplayGpuTweaks
    {
        // GPU inventory via EnumDisplayDevices: the adapter identification strings are the
        // driver device names (e.g. "NVIDIA GeForce RTX 3070 Laptop GPU").
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            /// <summary>
            /// cb must hold the struct size from DisplayDeviceSize before the Win32 call; the
            /// SizeConst values fix each inline character buffer, so the marshalled size depends on
            /// them.
            /// </summary>
            public int cb; [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }
        /// <summary>
        /// Bit in StateFlags that marks the primary display device.
        /// </summary>
        const int DISPLAY_DEVICE_PRIMARY_DEVICE = 0x00000004;
        // The adapter inventory is read once, on first use.
        private static readonly System.Lazy<System.Collections.Generic.List<string>> Adapters =
            new(ReadAdapters);
        /// <summary>
        /// True when at least one adapter name fails the integrated test; an empty inventory gives
        /// false here and in HasIntegrated, so IsHybridGpu is then false too.
        /// </summary>
        private static bool HasDiscrete() => Adapters.Value.Any(n => !lanneren.Engine.GpuDisplayPicker.IsIntegrated(n));
        private static bool HasIntegrated() => Adapters.Value.Any(lanneren.Engine.GpuDisplayPicker.IsIntegrated);
        /// <summary>Hybrid laptop = the friendly inventory holds a discrete AND an integrated adapter
        /// (Advanced Optimus panel). Desktops/VMs/AMD single-adapter machines return false.</summary>
        public static bool IsHybridGpu() => HasDiscrete() && HasIntegrated();

        /// <summary>
        /// Assigned only in the static constructor, from the first masked pair array.
        /// </summary>
        private static string GpuPrefKey;
        private static string GlobalValue;
        private static DISPLAY_DEVICE ScratchDevice;
        private static nint[] AuxOps;

        /// <summary>Absolute exe path of a process, or null on any failure (permissions, exited,
        /// protected process). Reads via QueryFullProcessImageName with limited query rights.</summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, int flags, System.Text.StringBuilder exeName, ref int size);
        /// <summary>
        /// Limited-query access right, enough for QueryFullProcessImageName and granted for more
        /// processes than full query rights.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Returns null either when the handle cannot be opened or when the path query fails; the
        /// finally block closes a successfully opened handle on both paths.
        /// </summary>
        public static string ExePathOf(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new System.Text.StringBuilder(1024);
                // cap goes in as the buffer size in characters, and the API overwrites it with the
                // written length; a path longer than 1024 characters makes the query fail, so the
                // method returns null.
                int cap = sb.Capacity;
                // Flag 0 asks for the Win32 path form rather than the native device path.
                return QueryFullProcessImageName(h, 0, sb, ref cap) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>Windows 11 (build 22000) or later.</summary>
        public static bool WindowedOptSupported() => Environment.OSVersion.Version.Build >= 22000;

        /// <summary>
        /// Six slots, filled at indices 0 to 5 by InitRegistryReadOps.
        /// </summary>
        private static readonly unsafe nint[] RegistryReadOps = new nint[6];

        private static readonly unsafe nint[] RegistryWriteOps = new nint[7];

        private static readonly unsafe nint[] StringRegistryOps = new nint[10];

        /// <summary>
        /// Field initializers allocate the three arrays before this body runs, so the Init methods
        /// can write into them; the Init calls do not depend on each other's order.
        /// </summary>
        static unsafe DisplayGpuTweaks()
        {
            InitRegistryWriteOps();
            InitRegistryReadOps();
            InitStringRegistryOps();
            InitAuxOps();

            // Each output character is the XOR of two consecutive values, so the string has half
            // as many characters as there are values; for example the pair 12 and 10 gives
            // character code 6. A trailing odd value is dropped by the integer division, and
            // unchecked keeps only the low 16 bits.
            static string Unmask(uint[] pairs)
            {
                var chars = new char[pairs.Length / 2];
                for (int i = 0; i < chars.Length; i++)
                    chars[i] = unchecked((char)(pairs[2 * i] ^ pairs[2 * i + 1]));
                return new string(chars);
            }

            // Built from ninety values, giving forty-five characters.
            GpuPrefKey = Unmask(new uint[]
            {
                94256397u, 94256478u, 696842948u, 696842923u, 1718422164u, 1718422258u,
                1376238695u, 1376238611u, 1680997862u, 1680997777u, 245009397u, 245009300u,
                1006676251u, 1006676329u, 890038049u, 890038084u, 2006621019u, 2006620935u,
                1187142441u, 1187142500u, 94565528u, 94565617u, 843453613u, 843453646u,
                581261336u, 581261418u, 1445285145u, 1445285238u, 805851419u, 805851496u,
                1837424343u, 1837424312u, 954920058u, 954919964u, 421182234u, 421182318u,
                815074339u, 815074431u, 1591356017u, 1591355957u, 1662955589u, 1662955564u,
                1179986422u, 1179986308u, 1211184264u, 1211184365u, 1808320759u, 1808320660u,
                44018865u, 44018885u, 647162362u, 647162274u, 191237977u, 191237893u,
                1429688693u, 1429688608u, 592604966u, 592605013u, 2022599187u, 2022599286u,
                601684703u, 601684653u, 1403918528u, 1403918471u, 1339266622u, 1339266638u,
                672128278u, 672128355u, 745579477u, 745579397u, 1703690640u, 1703690722u,
                1749179995u, 1749179966u, 917486114u, 917486148u, 1697319723u, 1697319758u,
                1749299355u, 1749299433u, 1883806756u, 1883806785u, 77411295u, 77411249u,
                1264040496u, 1264040531u, 843388533u, 843388432u, 829732489u, 829732602u,
            });
            // Built from fifty values, giving twenty-five characters.
            GlobalValue = Unmask(new uint[]
            {
                100215545u, 100215485u, 108346837u, 108346812u, 683253385u, 683253499u,
                1699199443u, 1699199414u, 258428635u, 258428600u, 685542480u, 685542436u,
                1162260265u, 1162260337u, 608554916u, 608554993u, 712862190u, 712862109u,
                300954075u, 300954046u, 2056380745u, 2056380731u, 1190533351u, 1190533280u,
                1783851869u, 1783851825u, 1877787611u, 1877787572u, 1157350607u, 1157350573u,
                1664189687u, 1664189590u, 1519069453u, 1519069537u, 1144170711u, 1144170628u,
                59239036u, 59238937u, 293998195u, 293998087u, 1671793939u, 1671794023u,
                1718061049u, 1718060944u, 933982644u, 933982682u, 1348095604u, 1348095507u,
                202526092u, 202526207u,
            });
        }

        /// <summary>
        /// Same result as HasDiscrete, and it likewise triggers the one-time adapter read.
        /// </summary>
        private static bool HasDiscreteAdapter() => HasDiscrete();

        /// <summary>
        /// Returns the shared HKEY_CURRENT_USER root key object.
        /// </summary>
        private static Microsoft.Win32.RegistryKey CurrentUserRoot()
            => Microsoft.Win32.Registry.CurrentUser;

        /// <summary>
        /// With lpDevice null, iDevNum walks the adapters from 0; the call returns false once the
        /// index passes the last device.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        /// <summary>
        /// Each slot stores a static wrapper's address, cast through a function-pointer type that
        /// matches its signature; a caller must cast back to the same signature, because invoking
        /// through a mismatched one is undefined. Slots 3 and 4 both perform the same IndexOf
        /// search.
        /// </summary>
        private static unsafe void InitRegistryReadOps()
        {
            RegistryReadOps[0] = (nint)(delegate*<Microsoft.Win32.RegistryKey>)(&CurrentUserForRead);
            RegistryReadOps[1] = (nint)(delegate*<Microsoft.Win32.RegistryKey, string, bool, Microsoft.Win32.RegistryKey>)(&OpenKey);
            RegistryReadOps[2] = (nint)(delegate*<Microsoft.Win32.RegistryKey, string, object>)(&ReadKeyValue);
            RegistryReadOps[3] = (nint)(delegate*<string, string, StringComparison, int>)(&FindText);
            RegistryReadOps[4] = (nint)(delegate*<string, string, StringComparison, int>)(&FindTextAlt);
            RegistryReadOps[5] = (nint)(delegate*<IDisposable, void>)(&DisposeReader);
        }

        /// <summary>
        /// Slots 0 and 5 differ: slot 0 also treats whitespace-only text as blank, while slot 5
        /// accepts only null or empty text.
        /// </summary>
        private static unsafe void InitStringRegistryOps()
        {
            StringRegistryOps[0] = (nint)(delegate*<string, bool>)(&IsBlank);
            StringRegistryOps[1] = (nint)(delegate*<string, string, StringComparison, bool>)(&EndsWithText);
            StringRegistryOps[2] = (nint)(delegate*<Microsoft.Win32.RegistryKey>)(&CurrentUserRoot);
            // CreateSubKey opens the key if it already exists, otherwise creates it; the bool
            // requests write access.
            StringRegistryOps[3] = (nint)(delegate*<Microsoft.Win32.RegistryKey, string, bool, Microsoft.Win32.RegistryKey>)(&CreateKey);
            StringRegistryOps[4] = (nint)(delegate*<Microsoft.Win32.RegistryKey, string, object>)(&GetKeyValue);
            StringRegistryOps[5] = (nint)(delegate*<string, bool>)(&IsEmpty);
            StringRegistryOps[6] = (nint)(delegate*<string, string, StringComparison, int>)(&IndexOfText);
            StringRegistryOps[7] = (nint)(delegate*<string, string, string, string>)(&ApplyToken);
            StringRegistryOps[8] = (nint)(delegate*<Microsoft.Win32.RegistryKey, string, object, Microsoft.Win32.RegistryValueKind, void>)(&SetKeyValue);
            StringRegistryOps[9] = (nint)(delegate*<IDisposable, void>)(&DisposeHandle);
        }

/// <summary>
/// Write table with seven slots; slot 2 only builds an exception, leaving the caller to throw it.
/// </summary>
private static unsafe void InitRegistryWriteOps()
        {
            RegistryWriteOps[0] = (nint)(delegate*<Microsoft.Win32.RegistryKey>)(&CurrentUserForWrite);
            RegistryWriteOps[1] = (nint)(delegate*<Microsoft.Win32.RegistryKey, string, bool, Microsoft.Win32.RegistryKey>)(&CreateKeyForWrite);
            RegistryWriteOps[2] = (nint)(delegate*<string, InvalidOperationException>)(&MakeError);
            RegistryWriteOps[3] = (nint)(delegate*<Microsoft.Win32.RegistryKey, string, object>)(&ReadValueForWrite);
            RegistryWriteOps[4] = (nint)(delegate*<string, string, string, string>)(&ApplyTokenForWrite);
            RegistryWriteOps[5] = (nint)(delegate*<Microsoft.Win32.RegistryKey, string, object, Microsoft.Win32.RegistryValueKind, void>)(&WriteKeyValue);
            RegistryWriteOps[6] = (nint)(delegate*<IDisposable, void>)(&DisposeWriter);
        }

        /// <summary>
        /// Value the caller places in cb before calling EnumDevice.
        /// </summary>
        private static int DisplayDeviceSize() => Marshal.SizeOf<DISPLAY_DEVICE>();

private static int StateFlagsOf(DISPLAY_DEVICE a) => a.StateFlags;

private static string DeviceStringOf(DISPLAY_DEVICE a) => a.DeviceString;

private static bool IsIntegratedName(string a) => lanneren.Engine.GpuDisplayPicker.IsIntegrated(a);

/// <summary>
/// Passes the struct by ref, so the callee fills the caller's copy in place.
/// </summary>
private static bool EnumDevice(string a, uint b, ref DISPLAY_DEVICE c, uint d) => EnumDisplayDevices(a, b, ref c, d);

/// <summary>
/// Null, empty or whitespace-only text counts as blank.
/// </summary>
private static bool IsBlank(string a) => string.IsNullOrWhiteSpace(a);

private static bool EndsWithText(string a, string b, StringComparison c) => a.EndsWith(b, c);

private static Microsoft.Win32.RegistryKey CreateKey(Microsoft.Win32.RegistryKey a, string b, bool c) => a.CreateSubKey(b, c);

private static object GetKeyValue(Microsoft.Win32.RegistryKey a, string b) => a.GetValue(b);

private static bool IsEmpty(string a) => string.IsNullOrEmpty(a);

/// <summary>
/// Returns -1 when b is not found; a null b throws ArgumentNullException.
/// </summary>
private static int IndexOfText(string a, string b, StringComparison c) => a.IndexOf(b, c);

/// <summary>
/// Same body as ApplyTokenForWrite, so the read-side and write-side tables reach the same SetToken
/// logic.
/// </summary>
private static string ApplyToken(string a, string b, string c) => SetToken(a, b, c);

private static void SetKeyValue(Microsoft.Win32.RegistryKey a, string b, object c, Microsoft.Win32.RegistryValueKind d) => a.SetValue(b, c, d);

private static void DisposeHandle(IDisposable a) => a.Dispose();

private static Microsoft.Win32.RegistryKey CurrentUserForRead() => Microsoft.Win32.Registry.CurrentUser;

/// <summary>
/// OpenSubKey returns null when the key does not exist, so callers must check before reading; c
/// requests write access.
/// </summary>
private static Microsoft.Win32.RegistryKey OpenKey(Microsoft.Win32.RegistryKey a, string b, bool c) => a.OpenSubKey(b, c);

/// <summary>
/// GetValue returns null when the named value is absent.
/// </summary>
private static object ReadKeyValue(Microsoft.Win32.RegistryKey a, string b) => a.GetValue(b);

private static int FindText(string a, string b, StringComparison c) => a.IndexOf(b, c);

private static int FindTextAlt(string a, string b, StringComparison c) => a.IndexOf(b, c);

private static void DisposeReader(IDisposable a) => a.Dispose();

private static Microsoft.Win32.RegistryKey CurrentUserForWrite() => Microsoft.Win32.Registry.CurrentUser;

private static Microsoft.Win32.RegistryKey CreateKeyForWrite(Microsoft.Win32.RegistryKey a, string b, bool c) => a.CreateSubKey(b, c);

/// <summary>
/// Only builds the exception; nothing is thrown here.
/// </summary>
private static InvalidOperationException MakeError(string a) => new InvalidOperationException(a);

private static object ReadValueForWrite(Microsoft.Win32.RegistryKey a, string b) => a.GetValue(b);

private static string ApplyTokenForWrite(string a, string b, string c) => SetToken(a, b, c);

private static void WriteKeyValue(Microsoft.Win32.RegistryKey a, string b, object c, Microsoft.Win32.RegistryValueKind d) => a.SetValue(b, c, d);

/// <summary>
/// Closes the handle of a key opened through the write table; each of the three tables has its own
/// dispose slot.
/// </summary>
private static void DisposeWriter(IDisposable a) => a.Dispose();
    }
}
