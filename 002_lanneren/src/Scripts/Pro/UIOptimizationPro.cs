/*
 * Keeps the registry plumbing for a per-user UI setting in static tables of raw function pointers,
 * grouped by operation: apply, revert, check, status, mask, snapshot, marker read and marker
 * write. Each Init method fills one table with the addresses of small wrappers around Registry,
 * RegistryKey, string, BitConverter, Convert and Console calls, so callers reach those calls by
 * table index instead of by name. The apply and revert tables each pair two MaskSnapshot entries
 * with a registry change, a SetMarker call and TweakSnapshot.Record, plus entries for the error
 * message, concatenation and logging. A table field stays null until its Init or Prepare method
 * runs, so it must be filled before any index into it is read.
 */
using System;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Scripts.Pro
{
    public static partial class UIOptimizationPro
    {
        /// <summary>
        /// Byte data returned by both the apply mask entry and the mask table; being static
        /// readonly, it can be assigned only during type initialization.
        /// </summary>
        private static readonly byte[] OptimizedMask;
        /// <summary>
        /// Not readonly, so it can change after type initialization, including through the
        /// reference returned by GetMarkerKeyPathRef.
        /// </summary>
        private static string MarkerKeyPath;
        private static string MarkerValueName;

        /// <summary>
        /// Each entry is a managed function pointer stored as IntPtr, which carries no type; a
        /// caller must cast it back to exactly the delegate* signature used in the matching Init,
        /// because a mismatched cast calls the target with the wrong arguments.
        /// </summary>
        private static IntPtr[] ApplyCallTable;
        private static IntPtr[] RevertCallTable;
        private static IntPtr[] CheckCallTable;
        private static IntPtr[] StatusCallTable;
        private static IntPtr[] MaskCallTable;
        private static IntPtr[] SnapshotCallTable;
        private static IntPtr[] MarkerCallTable;
        private static IntPtr[] SetMarkerCallTable;
        private static IntPtr[] ExtraCallTable;

        /// <summary>
        /// Indexes 0 and 4 of the apply table both end in MaskSnapshot; the two wrappers give each
        /// slot its own address.
        /// </summary>
        private static string ApplyTakeSnapshot() => MaskSnapshot();
        private static byte[] ApplyGetMask() => OptimizedMask;
        /// <summary>
        /// Registry.SetValue takes a full key path that starts with a root name such as
        /// HKEY_CURRENT_USER, creates missing subkeys, and throws ArgumentException when the root
        /// is not valid.
        /// </summary>
        private static void ApplySetRegistryValue(string keyPath, string valueName, object value, Microsoft.Win32.RegistryValueKind valueKind) => Microsoft.Win32.Registry.SetValue(keyPath, valueName, value, valueKind);
        /// <summary>
        /// keepDirty passes straight through; what true and false mean is decided by SetMarker.
        /// </summary>
        private static void ApplySetMarker(bool keepDirty) => SetMarker(keepDirty);
        private static string ApplyTakeSnapshotAfter() => MaskSnapshot();
        /// <summary>
        /// The three strings reach TweakSnapshot.Record in the order given, unchecked.
        /// </summary>
        private static void ApplyRecordSnapshot(string p0, string p1, string p2) => TweakSnapshot.Record(p0, p1, p2);
        /// <summary>
        /// Reading Message on a null exception throws NullReferenceException, so the caught
        /// exception itself must be passed.
        /// </summary>
        private static string ApplyGetErrorMessage(Exception exception) => exception.Message;
        /// <summary>
        /// String concatenation treats a null operand as empty: "a" + null gives "a".
        /// </summary>
        private static string ApplyConcat(string left, string right) => left + right;
        private static void ApplyLog(string message) => System.Console.WriteLine(message);

        /// <summary>
        /// Slot order is the contract with callers: index 2 is the SetValue wrapper and index 8 the
        /// logger, and inserting or reordering entries shifts later indices so existing casts call
        /// the wrong method. Each call allocates a new array and replaces the field.
        /// </summary>
        private static unsafe void InitApplyCallTable()
        {
            // Size 9 matches the nine assignments; reading index 9 throws
            // IndexOutOfRangeException.
            ApplyCallTable = new IntPtr[9];
            ApplyCallTable[0] = (IntPtr)(delegate*<string>)&ApplyTakeSnapshot;
            ApplyCallTable[1] = (IntPtr)(delegate*<byte[]>)&ApplyGetMask;
            ApplyCallTable[2] = (IntPtr)(delegate*<string, string, object, Microsoft.Win32.RegistryValueKind, void>)&ApplySetRegistryValue;
            ApplyCallTable[3] = (IntPtr)(delegate*<bool, void>)&ApplySetMarker;
            ApplyCallTable[4] = (IntPtr)(delegate*<string>)&ApplyTakeSnapshotAfter;
            ApplyCallTable[5] = (IntPtr)(delegate*<string, string, string, void>)&ApplyRecordSnapshot;
            ApplyCallTable[6] = (IntPtr)(delegate*<Exception, string>)&ApplyGetErrorMessage;
            ApplyCallTable[7] = (IntPtr)(delegate*<string, string, string>)&ApplyConcat;
            ApplyCallTable[8] = (IntPtr)(delegate*<string, void>)&ApplyLog;
        }

        /// <summary>
        /// Revert has its own wrappers in the same roles as apply, with open, delete and dispose
        /// steps in place of a single SetValue.
        /// </summary>
        private static string RevertTakeSnapshot() => MaskSnapshot();
        private static Microsoft.Win32.RegistryKey RevertGetCurrentUser() => Microsoft.Win32.Registry.CurrentUser;
        /// <summary>
        /// OpenSubKey returns null when the subkey does not exist, so the result must be tested
        /// before DeleteValue or Dispose; with writable false, a later DeleteValue throws
        /// UnauthorizedAccessException.
        /// </summary>
        private static Microsoft.Win32.RegistryKey RevertOpenSubKey(Microsoft.Win32.RegistryKey key, string subKey, bool writable) => key.OpenSubKey(subKey, writable);
        /// <summary>
        /// With throwOnMissingValue false, an absent value is ignored, so a second revert does not
        /// throw; with true it throws ArgumentException.
        /// </summary>
        private static void RevertDeleteValue(Microsoft.Win32.RegistryKey key, string name, bool throwOnMissingValue) => key.DeleteValue(name, throwOnMissingValue);
        private static void RevertDispose(IDisposable disposable) => disposable.Dispose();
        private static void RevertSetMarker(bool keepDirty) => SetMarker(keepDirty);
        private static string RevertTakeSnapshotAfter() => MaskSnapshot();
        private static void RevertRecordSnapshot(string p0, string p1, string p2) => TweakSnapshot.Record(p0, p1, p2);
        private static string RevertGetErrorMessage(Exception exception) => exception.Message;
        private static string RevertConcat(string left, string right) => left + right;
        private static void RevertLog(string message) => System.Console.WriteLine(message);

        private static unsafe void InitRevertCallTable()
        {
            // Eleven slots, indices 0 to 10, one per revert wrapper.
            RevertCallTable = new IntPtr[11];
            RevertCallTable[0] = (IntPtr)(delegate*<string>)&RevertTakeSnapshot;
            RevertCallTable[1] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey>)&RevertGetCurrentUser;
            RevertCallTable[2] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, bool, Microsoft.Win32.RegistryKey>)&RevertOpenSubKey;
            RevertCallTable[3] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, bool, void>)&RevertDeleteValue;
            RevertCallTable[4] = (IntPtr)(delegate*<IDisposable, void>)&RevertDispose;
            RevertCallTable[5] = (IntPtr)(delegate*<bool, void>)&RevertSetMarker;
            RevertCallTable[6] = (IntPtr)(delegate*<string>)&RevertTakeSnapshotAfter;
            RevertCallTable[7] = (IntPtr)(delegate*<string, string, string, void>)&RevertRecordSnapshot;
            RevertCallTable[8] = (IntPtr)(delegate*<Exception, string>)&RevertGetErrorMessage;
            RevertCallTable[9] = (IntPtr)(delegate*<string, string, string>)&RevertConcat;
            RevertCallTable[10] = (IntPtr)(delegate*<string, void>)&RevertLog;
        }

        /// <summary>
        /// The check table pairs the marker test with a direct read of the value and a MasksMatch
        /// comparison of the bytes read.
        /// </summary>
        private static bool CheckHasMarker() => HasMarker();
        private static Microsoft.Win32.RegistryKey CheckGetCurrentUser() => Microsoft.Win32.Registry.CurrentUser;
        private static Microsoft.Win32.RegistryKey CheckOpenSubKey(Microsoft.Win32.RegistryKey key, string subKey, bool writable) => key.OpenSubKey(subKey, writable);
        /// <summary>
        /// GetValue returns null when the value is absent; binary registry data comes back as a
        /// byte[] object, the type the MasksMatch entry takes.
        /// </summary>
        private static object CheckGetValue(Microsoft.Win32.RegistryKey key, string name) => key.GetValue(name);
        private static bool CheckMasksMatch(byte[] data) => MasksMatch(data);

        private static void CheckDispose(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// Six slots: marker test, root key, open, read, compare, dispose.
        /// </summary>
        private static unsafe void InitCheckCallTable()
        {
            CheckCallTable = new IntPtr[6];
            CheckCallTable[0] = (IntPtr)(delegate*<bool>)&CheckHasMarker;
            CheckCallTable[1] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey>)&CheckGetCurrentUser;
            CheckCallTable[2] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, bool, Microsoft.Win32.RegistryKey>)&CheckOpenSubKey;
            CheckCallTable[3] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, object>)&CheckGetValue;
            CheckCallTable[4] = (IntPtr)(delegate*<byte[], bool>)&CheckMasksMatch;
            CheckCallTable[5] = (IntPtr)(delegate*<IDisposable, void>)&CheckDispose;
        }

        /// <summary>
        /// The status table holds a single entry that forwards to IsApplied.
        /// </summary>
        private static bool StatusIsApplied() => IsApplied();
        private static unsafe void InitStatusCallTable()
        {
            StatusCallTable = new IntPtr[1];
            StatusCallTable[0] = (IntPtr)(delegate*<bool>)&StatusIsApplied;
        }

        /// <summary>
        /// Returns the array itself rather than a copy, so writing into the result changes
        /// OptimizedMask for every later read.
        /// </summary>
        private static byte[] MaskGetOptimized() => OptimizedMask;
        private static unsafe void InitMaskCallTable()
        {
            MaskCallTable = new IntPtr[1];
            MaskCallTable[0] = (IntPtr)(delegate*<byte[]>)&MaskGetOptimized;
        }

        private static Microsoft.Win32.RegistryKey SnapshotGetCurrentUser() => Microsoft.Win32.Registry.CurrentUser;
        private static Microsoft.Win32.RegistryKey SnapshotOpenSubKey(Microsoft.Win32.RegistryKey key, string subKey, bool writable) => key.OpenSubKey(subKey, writable);
        private static object SnapshotGetValue(Microsoft.Win32.RegistryKey key, string name) => key.GetValue(name);
        /// <summary>
        /// BitConverter.ToString writes each byte as two uppercase hex digits joined by hyphens:
        /// bytes 0x1E, 0x7A give "1E-7A"; a null array throws ArgumentNullException.
        /// </summary>
        private static string SnapshotToHex(byte[] data) => System.BitConverter.ToString(data);

        private static void SnapshotDispose(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// Slot 5 yields string.Empty, the same text slot 3 produces for a zero-length array, so a
        /// snapshot string alone cannot tell those two cases apart.
        /// </summary>
        private static string SnapshotEmpty() => string.Empty;
        private static unsafe void InitSnapshotCallTable()
        {
            SnapshotCallTable = new IntPtr[6];
            SnapshotCallTable[0] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey>)&SnapshotGetCurrentUser;
            SnapshotCallTable[1] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, bool, Microsoft.Win32.RegistryKey>)&SnapshotOpenSubKey;
            SnapshotCallTable[2] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, object>)&SnapshotGetValue;
            SnapshotCallTable[3] = (IntPtr)(delegate*<byte[], string>)&SnapshotToHex;
            SnapshotCallTable[4] = (IntPtr)(delegate*<IDisposable, void>)&SnapshotDispose;
            SnapshotCallTable[5] = (IntPtr)(delegate*<string>)&SnapshotEmpty;
        }

        private static Microsoft.Win32.RegistryKey MarkerGetCurrentUser() => Microsoft.Win32.Registry.CurrentUser;
        private static Microsoft.Win32.RegistryKey MarkerOpenSubKey(Microsoft.Win32.RegistryKey key, string subKey, bool writable) => key.OpenSubKey(subKey, writable);
        private static object MarkerGetValue(Microsoft.Win32.RegistryKey key, string name) => key.GetValue(name);
        /// <summary>
        /// With the invariant culture, Convert.ToString renders numbers the same way on any
        /// machine, e.g. 1.5 as "1.5", never "1,5".
        /// </summary>
        private static System.Globalization.CultureInfo MarkerGetInvariantCulture() => System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Convert.ToString returns string.Empty for null, so a missing marker value becomes ""
        /// rather than null.
        /// </summary>
        private static string MarkerToString(object value, IFormatProvider formatProvider) => System.Convert.ToString(value, formatProvider);
        /// <summary>
        /// string.Equals(string, string) is ordinal and case-sensitive, and returns true when both
        /// are null.
        /// </summary>
        private static bool MarkerEquals(string left, string right) => string.Equals(left, right);
        /// <summary>
        /// Slot 6 lets the caller pick the comparison; with OrdinalIgnoreCase, "True" equals
        /// "true".
        /// </summary>
        private static bool MarkerEqualsWithComparison(string left, string right, StringComparison comparison) => string.Equals(left, right, comparison);

        private static void MarkerDispose(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// Eight slots: root key, open, read, culture, text conversion, two equality forms,
        /// dispose.
        /// </summary>
        private static unsafe void InitMarkerCallTable()
        {
            MarkerCallTable = new IntPtr[8];
            MarkerCallTable[0] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey>)&MarkerGetCurrentUser;
            MarkerCallTable[1] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, bool, Microsoft.Win32.RegistryKey>)&MarkerOpenSubKey;
            MarkerCallTable[2] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, object>)&MarkerGetValue;
            MarkerCallTable[3] = (IntPtr)(delegate*<System.Globalization.CultureInfo>)&MarkerGetInvariantCulture;
            MarkerCallTable[4] = (IntPtr)(delegate*<object, IFormatProvider, string>)&MarkerToString;
            MarkerCallTable[5] = (IntPtr)(delegate*<string, string, bool>)&MarkerEquals;
            MarkerCallTable[6] = (IntPtr)(delegate*<string, string, StringComparison, bool>)&MarkerEqualsWithComparison;
            MarkerCallTable[7] = (IntPtr)(delegate*<IDisposable, void>)&MarkerDispose;
        }

        /// <summary>
        /// Writing the marker goes through a full key path, while clearing it goes through open,
        /// DeleteValue and dispose in slots 1 to 4.
        /// </summary>
        private static void SetMarkerSetValue(string keyPath, string valueName, object value, Microsoft.Win32.RegistryValueKind valueKind) => Microsoft.Win32.Registry.SetValue(keyPath, valueName, value, valueKind);
        private static Microsoft.Win32.RegistryKey SetMarkerGetCurrentUser() => Microsoft.Win32.Registry.CurrentUser;
        private static Microsoft.Win32.RegistryKey SetMarkerOpenSubKey(Microsoft.Win32.RegistryKey key, string subKey, bool writable) => key.OpenSubKey(subKey, writable);
        private static void SetMarkerDeleteValue(Microsoft.Win32.RegistryKey key, string name, bool throwOnMissingValue) => key.DeleteValue(name, throwOnMissingValue);
        private static void SetMarkerDispose(IDisposable disposable) => disposable.Dispose();

        /// <summary>
        /// Index 0 is the writer; indices 1 to 4 form the delete path.
        /// </summary>
        private static unsafe void InitSetMarkerCallTable()
        {
            SetMarkerCallTable = new IntPtr[5];
            SetMarkerCallTable[0] = (IntPtr)(delegate*<string, string, object, Microsoft.Win32.RegistryValueKind, void>)&SetMarkerSetValue;
            SetMarkerCallTable[1] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey>)&SetMarkerGetCurrentUser;
            SetMarkerCallTable[2] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, bool, Microsoft.Win32.RegistryKey>)&SetMarkerOpenSubKey;
            SetMarkerCallTable[3] = (IntPtr)(delegate*<Microsoft.Win32.RegistryKey, string, bool, void>)&SetMarkerDeleteValue;
            SetMarkerCallTable[4] = (IntPtr)(delegate*<IDisposable, void>)&SetMarkerDispose;
        }

        /// <summary>
        /// Each Prepare method only forwards to its Init, so calling one again allocates a fresh
        /// table and replaces the field.
        /// </summary>
        private static void PrepareSetMarkerCallTable() => InitSetMarkerCallTable();
        private static void PrepareMarkerCallTable() => InitMarkerCallTable();
        private static void PrepareSnapshotCallTable() => InitSnapshotCallTable();
        private static void PrepareMaskCallTable() => InitMaskCallTable();
        private static void PrepareStatusCallTable() => InitStatusCallTable();
        private static void PrepareCheckCallTable() => InitCheckCallTable();
        private static void PrepareRevertCallTable() => InitRevertCallTable();
        private static void PrepareApplyCallTable() => InitApplyCallTable();

        /// <summary>
        /// Ignores target, methodDesc and args and returns a reference to the static field, so
        /// assigning through the result changes MarkerKeyPath for every later read of it.
        /// </summary>
        private static ref string GetMarkerKeyPathRef(object target, nint methodDesc, object[] args)
        {
            return ref MarkerKeyPath;
        }

        /// <summary>
        /// new string(char[]) copies the characters into a new string; a null or empty array gives
        /// string.Empty.
        /// </summary>
        private static string CharsToString(char[] value) => new string(value);

        /// <summary>
        /// Same pattern as GetMarkerKeyPathRef, returning a reference to MarkerValueName regardless
        /// of its arguments.
        /// </summary>
        private static ref string GetMarkerValueNameRef(object target, nint methodDesc, object[] args)
        {
            return ref MarkerValueName;
        }

        /// <summary>
        /// RuntimeHelpers.InitializeArray copies the static data block behind fieldHandle into
        /// destination; it throws ArgumentException when the array's element type or length does
        /// not fit that data.
        /// </summary>
        private static void InitializeArrayFromField(Array destination, RuntimeFieldHandle fieldHandle) => System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(destination, fieldHandle);
    }
}
