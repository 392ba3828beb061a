/*
 * Fills seven static arrays with the raw addresses of small static wrapper methods, grouped by
 * operation: reading a marker value under HKCU, writing settings through Registry.SetValue with
 * snapshots before and after, building a snapshot string, checking whether the tweak is applied,
 * and reverting values. The static constructor runs every Init method once before any member of
 * the class is used. Each Init writes only its own array, so their order among themselves does not
 * change the result. A slot holds a plain nint, so a caller must cast it back to the exact
 * function-pointer signature used when storing it; calling through a mismatched signature is
 * undefined behaviour.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Keyboard optimization.
    /// </summary>
    public static partial class KeyboardOptimization
    {
        /// <summary>
        /// Sized to the eight slots InitMarkerReadProxies sets, indexes 0 to 7. Static field
        /// initializers run before the static constructor body, so every array already exists when
        /// its Init method fills it.
        /// </summary>
        private static readonly nint[] MarkerReadProxyTable = new nint[8];

        private static readonly nint[] AppliedProxyTable = new nint[1];

        /// <summary>
        /// Tables A and B hold the same five-step sequence (snapshot, SetValue, marker, snapshot,
        /// record) through separate wrapper methods, so either table reaches the same targets.
        /// </summary>
        private static readonly nint[] WriteProxyTableA = new nint[5];

        private static readonly nint[] WriteProxyTableB = new nint[5];

        private static readonly nint[] SnapshotProxyTable = new nint[8];

        private static readonly nint[] IsAppliedProxyTable = new nint[8];

        private static readonly nint[] RevertProxyTable = new nint[5];

        /// <summary>
        /// This resolves to "Software\LanneRen\KeybOpt" and is relative to HKCU, so it needs no
        /// elevation.
        /// </summary>
        private static string MarkerKeyPath => "Software\\" + "LanneRen" + "\\" + "KeybOpt";
        private static string MarkerValueName => "State" + "Marker";

        static KeyboardOptimization()
        {
            InitRevertProxies();
            InitIsAppliedProxies();
            InitSnapshotProxies();
            InitWriteProxiesB();
            InitWriteProxiesA();
            InitMarkerReadProxies();
            InitAppliedProxy();
        }

        private static bool CallIsApplied() => IsApplied();

        private static unsafe void InitAppliedProxy()
        {
            AppliedProxyTable[0] = (nint)(delegate*<bool>)&CallIsApplied;
        }

        private static bool MarkerCallHasMarker() => HasMarker();

        private static RegistryKey MarkerGetCurrentUser() => Registry.CurrentUser;

        /// <summary>
        /// OpenSubKey returns null when the subkey does not exist; the bool asks for write access,
        /// and false opens the key read-only.
        /// </summary>
        private static RegistryKey MarkerOpenSubKey(RegistryKey a, string b, bool c) => a.OpenSubKey(b, c);

        /// <summary>
        /// GetValue returns null when the named value is missing.
        /// </summary>
        private static object MarkerGetValue(RegistryKey a, string b) => a.GetValue(b);

        private static CultureInfo MarkerInvariantCulture() => CultureInfo.InvariantCulture;

        /// <summary>
        /// Convert.ToString turns a null object into an empty string, so a missing value from
        /// MarkerGetValue becomes "" rather than null. With InvariantCulture a DWORD 1 becomes "1"
        /// whatever the user's locale.
        /// </summary>
        private static string MarkerToString(object a, IFormatProvider b) => Convert.ToString(a, b)!;

        /// <summary>
        /// Ordinal comparison through the == operator: two nulls compare equal, and null against
        /// any string does not.
        /// </summary>
        private static bool MarkerEquals(string a, string b) => a == b;

        /// <summary>
        /// A key that OpenSubKey reported absent arrives here as null, and calling Dispose on it
        /// throws NullReferenceException, so a null check has to come first.
        /// </summary>
        private static void MarkerDispose(IDisposable a) => a.Dispose();

        private static unsafe void InitMarkerReadProxies()
        {
            MarkerReadProxyTable[0] = (nint)(delegate*<bool>)&MarkerCallHasMarker;
            MarkerReadProxyTable[1] = (nint)(delegate*<RegistryKey>)&MarkerGetCurrentUser;
            MarkerReadProxyTable[2] = (nint)(delegate*<RegistryKey, string, bool, RegistryKey>)&MarkerOpenSubKey;
            MarkerReadProxyTable[3] = (nint)(delegate*<RegistryKey, string, object>)&MarkerGetValue;
            MarkerReadProxyTable[4] = (nint)(delegate*<CultureInfo>)&MarkerInvariantCulture;
            MarkerReadProxyTable[5] = (nint)(delegate*<object, IFormatProvider, string>)&MarkerToString;
            MarkerReadProxyTable[6] = (nint)(delegate*<string, string, bool>)&MarkerEquals;
            MarkerReadProxyTable[7] = (nint)(delegate*<IDisposable, void>)&MarkerDispose;
        }

        private static string WriteASnapshotBefore() => SnapshotNow();

        /// <summary>
        /// Registry.SetValue takes a full key name that starts with a root such as
        /// HKEY_CURRENT_USER. It creates the key if absent and infers the kind from the object: an
        /// int is stored as a DWORD, a string as REG_SZ.
        /// </summary>
        private static void WriteASetValue(string a, string b, object c) => Registry.SetValue(a, b, c);

        private static void WriteASetMarker(bool a) => SetMarker(a);

        private static string WriteASnapshotAfter() => SnapshotNow();

        private static void WriteARecord(string a, string b, string c) => TweakSnapshot.Record(a, b, c);

        private static unsafe void InitWriteProxiesA()
        {
            WriteProxyTableA[0] = (nint)(delegate*<string>)&WriteASnapshotBefore;
            WriteProxyTableA[1] = (nint)(delegate*<string, string, object, void>)&WriteASetValue;
            WriteProxyTableA[2] = (nint)(delegate*<bool, void>)&WriteASetMarker;
            WriteProxyTableA[3] = (nint)(delegate*<string>)&WriteASnapshotAfter;
            WriteProxyTableA[4] = (nint)(delegate*<string, string, string, void>)&WriteARecord;
        }

        private static string WriteBSnapshotBefore() => SnapshotNow();

        private static void WriteBSetValue(string a, string b, object c) => Registry.SetValue(a, b, c);

        private static void WriteBSetMarker(bool a) => SetMarker(a);

        private static string WriteBSnapshotAfter() => SnapshotNow();

        private static void WriteBRecord(string a, string b, string c) => TweakSnapshot.Record(a, b, c);

        private static unsafe void InitWriteProxiesB()
        {
            WriteProxyTableB[0] = (nint)(delegate*<string>)&WriteBSnapshotBefore;
            WriteProxyTableB[1] = (nint)(delegate*<string, string, object, void>)&WriteBSetValue;
            WriteProxyTableB[2] = (nint)(delegate*<bool, void>)&WriteBSetMarker;
            WriteProxyTableB[3] = (nint)(delegate*<string>)&WriteBSnapshotAfter;
            WriteProxyTableB[4] = (nint)(delegate*<string, string, string, void>)&WriteBRecord;
        }

        private static RegistryKey SnapshotGetCurrentUser() => Registry.CurrentUser;

        private static RegistryKey SnapshotOpenSubKey(RegistryKey a, string b, bool c) => a.OpenSubKey(b, c);

        private static object SnapshotGetValue(RegistryKey a, string b) => a.GetValue(b);

        private static CultureInfo SnapshotInvariantCulture() => CultureInfo.InvariantCulture;

        private static string SnapshotToString(object a, IFormatProvider b) => Convert.ToString(a, b)!;

        /// <summary>
        /// string.Concat treats null elements as empty, so {"a", null, "b"} joins to "ab".
        /// </summary>
        private static string SnapshotConcat(string[] a) => string.Concat(a);

        private static void SnapshotDispose(IDisposable a) => a.Dispose();

        private static string SnapshotEmpty() => string.Empty;

        private static unsafe void InitSnapshotProxies()
        {
            SnapshotProxyTable[0] = (nint)(delegate*<RegistryKey>)&SnapshotGetCurrentUser;
            SnapshotProxyTable[1] = (nint)(delegate*<RegistryKey, string, bool, RegistryKey>)&SnapshotOpenSubKey;
            SnapshotProxyTable[2] = (nint)(delegate*<RegistryKey, string, object>)&SnapshotGetValue;
            SnapshotProxyTable[3] = (nint)(delegate*<CultureInfo>)&SnapshotInvariantCulture;
            SnapshotProxyTable[4] = (nint)(delegate*<object, IFormatProvider, string>)&SnapshotToString;
            SnapshotProxyTable[5] = (nint)(delegate*<string[], string>)&SnapshotConcat;
            SnapshotProxyTable[6] = (nint)(delegate*<IDisposable, void>)&SnapshotDispose;
            SnapshotProxyTable[7] = (nint)(delegate*<string>)&SnapshotEmpty;
        }

        private static RegistryKey AppliedGetCurrentUser() => Registry.CurrentUser;

        private static RegistryKey AppliedOpenSubKey(RegistryKey a, string b, bool c) => a.OpenSubKey(b, c);

        private static object AppliedGetValue(RegistryKey a, string b) => a.GetValue(b);

        private static CultureInfo AppliedInvariantCulture() => CultureInfo.InvariantCulture;

        private static string AppliedToString(object a, IFormatProvider b) => Convert.ToString(a, b)!;

        private static bool AppliedEquals(string a, string b) => a == b;

        /// <summary>
        /// Unlike AppliedEquals this takes a StringComparison, so with OrdinalIgnoreCase "TRUE" and
        /// "true" compare equal.
        /// </summary>
        private static bool AppliedEqualsWithComparison(string a, string b, StringComparison c) => string.Equals(a, b, c);

        private static void AppliedDispose(IDisposable a) => a.Dispose();

        private static unsafe void InitIsAppliedProxies()
        {
            IsAppliedProxyTable[0] = (nint)(delegate*<RegistryKey>)&AppliedGetCurrentUser;
            IsAppliedProxyTable[1] = (nint)(delegate*<RegistryKey, string, bool, RegistryKey>)&AppliedOpenSubKey;
            IsAppliedProxyTable[2] = (nint)(delegate*<RegistryKey, string, object>)&AppliedGetValue;
            IsAppliedProxyTable[3] = (nint)(delegate*<CultureInfo>)&AppliedInvariantCulture;
            IsAppliedProxyTable[4] = (nint)(delegate*<object, IFormatProvider, string>)&AppliedToString;
            IsAppliedProxyTable[5] = (nint)(delegate*<string, string, bool>)&AppliedEquals;
            IsAppliedProxyTable[6] = (nint)(delegate*<string, string, StringComparison, bool>)&AppliedEqualsWithComparison;
            IsAppliedProxyTable[7] = (nint)(delegate*<IDisposable, void>)&AppliedDispose;
        }

        /// <summary>
        /// Unlike the write tables, this passes an explicit RegistryValueKind, so the restored
        /// value gets the requested type instead of one inferred from the object.
        /// </summary>
        private static void RevertSetValue(string a, string b, object c, RegistryValueKind d) => Registry.SetValue(a, b, c, d);

        private static RegistryKey RevertGetCurrentUser() => Registry.CurrentUser;

        private static RegistryKey RevertOpenSubKey(RegistryKey a, string b, bool c) => a.OpenSubKey(b, c);

        /// <summary>
        /// With the bool false, DeleteValue does nothing when the value is missing; with true it
        /// throws ArgumentException.
        /// </summary>
        private static void RevertDeleteValue(RegistryKey a, string b, bool c) => a.DeleteValue(b, c);

        private static void RevertDispose(IDisposable a) => a.Dispose();

        private static unsafe void InitRevertProxies()
        {
            RevertProxyTable[0] = (nint)(delegate*<string, string, object, RegistryValueKind, void>)&RevertSetValue;
            RevertProxyTable[1] = (nint)(delegate*<RegistryKey>)&RevertGetCurrentUser;
            RevertProxyTable[2] = (nint)(delegate*<RegistryKey, string, bool, RegistryKey>)&RevertOpenSubKey;
            RevertProxyTable[3] = (nint)(delegate*<RegistryKey, string, bool, void>)&RevertDeleteValue;
            RevertProxyTable[4] = (nint)(delegate*<IDisposable, void>)&RevertDispose;
        }
    }
}
