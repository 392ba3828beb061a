using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// Consolidates non-essential temp tracking files into one encrypted JSON blob.
    /// First touch migrates from the legacy temp file names.
    /// </summary>
    public static partial class TempDataVault
    {
        /// <summary>
        /// The vault file name, like every entry key below, passes through Encryption.Encrypt.
        /// Lookups must therefore use these fields and never the plain names, or they will miss
        /// existing entries.
        /// </summary>
        public static string VaultFileName = Encryption.Encrypt("pnotes.tmp");

        /// <summary>
        /// Every value here is an encrypted key under which an entry is stored in the blob.
        /// Renaming a plain-text name creates a new key, and data stored under the old key is no
        /// longer found.
        /// </summary>
        public static class EntryKeys
        {
            public static string ManualRun           = Encryption.Encrypt("ManualRunFlag");
            public static string LastRunGamesNew     = Encryption.Encrypt("LastRunDiffFileGameNew");
            public static string LastOptimizedGames  = Encryption.Encrypt("LastOptimizedGames");
            public static string LastTempCleanUtc    = Encryption.Encrypt("LastTempCleanTimestamp");
            public static string LastShaderCleanUtc  = Encryption.Encrypt("LastShaderCacheCleanTimestamp");
            public static string WindowStatus        = Encryption.Encrypt("WindowStatus.tmp");
            /// <summary>
            /// The numeric suffix is part of the key. Changing it starts a fresh, empty entry
            /// instead of reading the stored list.
            /// </summary>
            public static string InstalledPrograms   = Encryption.Encrypt("InstalledProgramsList_1_1_1");
            public static string FsOpt               = Encryption.Encrypt("SettingsDataFreeSpinner0");
            public static string FsOptExplorer       = Encryption.Encrypt("SettingsDataFreeSpinnerExplorer0");
            public static string FsOptExplorerMask   = Encryption.Encrypt("SettingsDataFreeSpinnerExplorerMask0");
            public static string FsOptDelay10Sec     = Encryption.Encrypt("SettingsDataFreeSpinnerDelayed10Sec0");
            public static string FsOptSuspendList    = Encryption.Encrypt("SettingsDataFreeSpinnerProcessSuspendList0");
            public static string FsOptKillList       = Encryption.Encrypt("SettingsDataFreeSpinnerProcessKillList0");
            public static string FsOptApiSuspend     = Encryption.Encrypt("SettingsDataFreeSpinnerProcessApiSuspend0");
            public static string FsOptApiKill        = Encryption.Encrypt("SettingsDataFreeSpinnerProcessApiKill0");
            public static string FsOptApiExclude     = Encryption.Encrypt("SettingsDataFreeSpinnerProcessApiExclude0");
            public static string FsOptCustomDetectList = Encryption.Encrypt("SettingsDataFreeSpinnerProcessCustomDetectList0");
            public static string FsOptExcludesList   = Encryption.Encrypt("SettingsDataFreeSpinnerProcessExcludesList0");
            public static string FsOptAffinity       = Encryption.Encrypt("SettingsFreeSpinnerProcessAffinityList0");
            public static string FsOptRamBackground  = Encryption.Encrypt("SettingsDataFreeSpinnerRamBackground0");
        }

        /// <summary>
        /// Written into the blob on each save. It is the only marker a future format change could
        /// use to tell old files from new ones.
        /// </summary>
        private const int SchemaVersion = 1;

        /// <summary>
        /// Folder under the system temp path where legacy files are moved after migration. It sits
        /// outside the vault file, so archiving never touches the blob itself.
        /// </summary>
        private static string LegacyArchiveFolder =
            Path.Combine(Path.GetTempPath(), Encryption.Decrypt("public8_f_0_83_59_82_5b_69_51"),
                Encryption.Decrypt("public8_f_0_83_59_82_5b_69_51_33_afc1_71_61_afc1_310_91_40_42_46"));

        /// <summary>
        /// One lock guards the blob, the initialization flag and the timer state. Every read and
        /// write of the entries takes it, so callers from the UI thread and from the timer thread
        /// see a consistent dictionary.
        /// </summary>
        private static readonly object Sync = new();
        private static TempDataBlob? _blob;
        private static string? _tempFolder;
        private static string? _vaultPath;
        private static bool _initialized;

        // Debounce: write to disk at most once per ~750 ms when many batches land in a row.
        private static System.Threading.Timer? _saveTimer;
        /// <summary>
        /// Set when an in-memory change has not yet reached disk. Flush checks it so that it writes
        /// only when something is outstanding.
        /// </summary>
        private static bool _savePending;
        /// <summary>
        /// Delay in milliseconds from the last change to the disk write. A burst of changes spaced
        /// less than 750 ms apart is saved once, about 750 ms after the final change.
        /// </summary>
        private const int SaveDebounceMs = 750;

        /// <summary>
        /// Files read once during migration and then archived. Each name is read from the temp
        /// folder, and its text becomes the value of one vault entry.
        /// </summary>
        private static readonly string[] LegacyFileNames =
        {
            Encryption.Decrypt([173, 1, 248, 82, 174, 211, 210, 173, 245, 246, 247, 210]),
            Encryption.Decrypt([133, 21, 89, 58, 86, 25, 92, 93, 20, 20, 23, 72, 19]),
            Encryption.Decrypt([186, 12, 79, 69, 82, 22, 12, 23, 3, 1, 8, 22, 0, 25, 2, 1, 95, 92, 20, 210]),
            Encryption.Decrypt([225, 10, 162, 225, 47, 63, 158, 102, 104, 101, 103, 101, 94, 110, 110, 160, 43, 41, 136, 210]),
            Encryption.Decrypt([161, 0, 172, 67, 105, 117, 117, 115, 85, 153, 113, 155, 101, 113, 123, 140, 41, 41, 210]),
            Encryption.Decrypt([250, 64, 234, 181, 7, 121, 172, 79, 133, 155, 131, 133, 159, 169, 147, 131, 173, 101, 102, 162, 29, 28, 86, 210]),
            Encryption.Decrypt([82, 65, 5, 8, 82, 65, 14, 8, 72, 21, 13, 25]),
            Encryption.Decrypt([168, 153, 155, 154, 74, 245, 220, 140, 106, 106, 127, 185, 169, 181, 147, 180, 160, 145, 28, 31, 27, 144, 210]),
            Encryption.Decrypt([75, 82, 78, 92, 1, 12, 16, 84, 83, 95, 2, 0, 210]),
            Encryption.Decrypt([102, 72, 67, 66, 64, 47, 47, 55, 211]),
            Encryption.Decrypt([182, 169, 219, 135, 152, 150, 114, 135, 149, 140, 136, 138, 134, 157, 157, 188, 174, 172, 178, 174, 176, 174, 168, 174, 174, 168, 157, 44, 41, 0]),
            Encryption.Decrypt([211, 190, 191, 159, 153, 158, 154, 154, 189, 189, 155, 179, 179, 201, 187, 185, 191, 187, 189, 187, 181, 187, 187, 181, 170, 44, 41, 0]),
            Encryption.Decrypt([200, 214, 184, 147, 148, 146, 169, 188, 170, 151, 151, 186, 185, 204, 201, 198, 197, 198, 175, 184, 180, 179, 181, 177, 178, 186, 186, 172, 174, 175, 44, 41, 0]),
            Encryption.Decrypt([235, 214, 215, 132, 123, 115, 145, 152, 159, 153, 152, 178, 161, 161, 157, 198, 184, 184, 196, 155, 166, 138, 161, 175, 162, 165, 153, 44, 41, 0]),
            Encryption.Decrypt([199, 178, 179, 214, 164, 165, 181, 170, 162, 129, 193, 182, 167, 131, 178, 170, 184, 170, 191, 177, 178, 178, 160, 44, 41, 0]),
            Encryption.Decrypt([236, 215, 212, 181, 165, 178, 212, 196, 194, 177, 171, 171, 157, 174, 195, 176, 177, 189, 188, 162, 173, 170, 181, 165, 166, 166, 44, 41, 0]),
            Encryption.Decrypt([197, 176, 157, 136, 130, 159, 169, 170, 163, 159, 175, 155, 176, 176, 159, 180, 172, 166, 176, 162, 170, 170, 175, 179, 174, 134, 149, 44, 41, 0]),
            Encryption.Decrypt([237, 216, 221, 124, 122, 113, 143, 150, 151, 153, 154, 158, 159, 175, 159, 159, 155, 196, 182, 182, 194, 153, 168, 136, 163, 177, 164, 163, 151, 44, 41, 0]),
            Encryption.Decrypt([182, 161, 178, 163, 215, 199, 199, 167, 144, 136, 135, 126, 161, 167, 180, 144, 162, 154, 177, 149, 179, 167, 182, 168, 169, 169, 44, 41, 0]),
            Encryption.Decrypt([202, 181, 184, 167, 167, 177, 161, 167, 206, 190, 190, 168, 174, 177, 177, 176, 182, 169, 193, 184, 202, 155, 169, 161, 170, 155, 160, 161, 157, 174, 44, 41, 0]),
            Encryption.Decrypt([242, 203, 204, 185, 189, 202, 193, 189, 179, 186, 202, 187, 176, 190, 199, 165, 181, 181, 200, 186, 203, 204, 164, 188, 199, 187, 177, 44, 41]),
            Encryption.Decrypt([133, 223, 170, 217, 132, 138, 139, 132, 235, 236, 237, 179, 132, 139, 133, 179])
        };

        /// <summary>
        /// Each array below holds raw function pointers to the small helpers of one operation. A
        /// table is null until its Build method runs, and an index must match the position assigned
        /// in that method.
        /// </summary>
        private static nint[]? InitStateCalls;
        private static nint[]? InitializeCalls;
        private static nint[]? HasEntryCalls;
        private static nint[]? GetEntryCalls;
        private static nint[]? SetEntryCalls;
        private static nint[]? AppendEntryCalls;
        private static nint[]? ReadLinesCalls;
        private static nint[]? WriteLinesCalls;
        private static nint[]? RecordLastRunCalls;
        private static nint[]? SameLastRunCalls;
        private static nint[]? FlagCalls;
        private static nint[]? SetFlagCalls;
        private static nint[]? EnsureInitializedCalls;
        private static nint[]? TouchCalls;
        private static nint[]? FlushCalls;
        private static nint[]? ScheduleSaveCalls;
        private static nint[]? ReadEntryCalls;
        private static nint[]? WriteEntryCalls;
        private static nint[]? LoadCalls;
        private static nint[]? SaveCalls;
        private static nint[]? MigrateCalls;
        private static nint[]? ArchiveCalls;
        private static nint[]? StaticInitCalls;

        /// <summary>
        /// Reports whether Initialize has finished setting up the paths and the blob.
        /// </summary>
        private static bool InitStateIsInitialized() => _initialized;

        private static unsafe void BuildInitStateCalls()
        {
            InitStateCalls = new nint[1];
            InitStateCalls[0] = (nint)(delegate*<bool>)&InitStateIsInitialized;
        }

        /// <summary>
        /// Initialize rejects a blank folder, including one made only of whitespace, by throwing an
        /// ArgumentException. Without a folder, neither the vault path nor the legacy file paths
        /// can be formed.
        /// </summary>
        private static bool InitializeIsBlank(string s) => string.IsNullOrWhiteSpace(s);

        private static ArgumentException InitializeArgumentError(string m, string p) => new(m, p);

        private static object InitializeSyncRoot() => Sync;

        private static void InitializeEnterLock(object o, ref bool t) => Monitor.Enter(o, ref t);

        private static string InitializeCombinePath(string folder, string name) => Path.Combine(folder, name);

        /// <summary>
        /// CreateDirectory succeeds when the folder already exists, so calling Initialize again on
        /// the same folder does not fail.
        /// </summary>
        private static DirectoryInfo InitializeCreateDirectory(string path) => Directory.CreateDirectory(path);

        private static void InitializeLoad() => LoadInternal();

        private static TempDataBlob InitializeBlob() => _blob!;

        /// <summary>
        /// Migration runs only while this flag is false. Once a save has stored it as true, later
        /// runs skip the legacy import even if old files reappear.
        /// </summary>
        private static bool InitializeIsMigrated(TempDataBlob b) => b.MigratedFromLegacy;

        private static void InitializeMigrate() => MigrateFromLegacyInternal();

        private static void InitializeExitLock(object o) => Monitor.Exit(o);

        private static void HasEntryEnsureInitialized() => EnsureInitialized();

        private static object HasEntrySyncRoot() => Sync;

        private static void HasEntryEnterLock(object o, ref bool t) => Monitor.Enter(o, ref t);

        private static string HasEntryGetEntry(string key) => GetEntryInternal(key);

        /// <summary>
        /// An empty stored value counts as having no entry, so HasEntry returns false both for a
        /// missing key and for a key stored as an empty string.
        /// </summary>
        private static bool HasEntryIsEmpty(string s) => string.IsNullOrEmpty(s);

        private static void HasEntryExitLock(object o) => Monitor.Exit(o);

        private static void GetEntryEnsureInitialized() => EnsureInitialized();

        private static object GetEntrySyncRoot() => Sync;

        private static void GetEntryEnterLock(object o, ref bool t) => Monitor.Enter(o, ref t);

        private static string GetEntryReadEntry(string key) => GetEntryInternal(key);

        private static void GetEntryExitLock(object o) => Monitor.Exit(o);

        private static void SetEntryTouch(Action<TempDataBlob> a) => Touch(a);

        private static unsafe void BuildSetEntryCalls()
        {
            SetEntryCalls = new nint[1];
            SetEntryCalls[0] = (nint)(delegate*<Action<TempDataBlob>, void>)&SetEntryTouch;
        }

        /// <summary>
        /// An empty value is skipped before any lock is taken. Appending nothing does not schedule
        /// a save.
        /// </summary>
        private static bool AppendEntryIsEmpty(string s) => string.IsNullOrEmpty(s);

        private static void AppendEntryEnsureInitialized() => EnsureInitialized();

        private static object AppendEntrySyncRoot() => Sync;

        private static void AppendEntryEnterLock(object o, ref bool t) => Monitor.Enter(o, ref t);

        private static string AppendEntryReadEntry(string key) => GetEntryInternal(key);

        /// <summary>
        /// Plain concatenation with no separator. A caller that needs line breaks must include them
        /// in the value.
        /// </summary>
        private static string AppendEntryConcat(string key, string value) => key + value;

        private static void AppendEntryWriteEntry(string key, string value) => SetEntryInternal(key, value);

        /// <summary>
        /// Runs while the lock is held. The save is deferred to the timer, not written inline.
        /// </summary>
        private static void AppendEntryScheduleSave() => ScheduleSaveUnlocked();

        private static void AppendEntryExitLock(object o) => Monitor.Exit(o);

        private static string ReadLinesGetEntry(string key) => GetEntry(key);

        private static bool ReadLinesIsEmpty(string s) => string.IsNullOrEmpty(s);

        private static string[] ReadLinesEmpty() => Array.Empty<string>();

        /// <summary>
        /// Splitting and then filtering means blank lines and an empty stored value both give an
        /// empty array, never an array that holds a single empty string.
        /// </summary>
        private static string[] ReadLinesSplit(string s, string[] sep, StringSplitOptions o) => s.Split(sep, o);

        private static IEnumerable<string> ReadLinesWhere(IEnumerable<string> src, Func<string, bool> p) => System.Linq.Enumerable.Where(src, p);

        private static string[] ReadLinesToArray(IEnumerable<string> src) => System.Linq.Enumerable.ToArray(src);

        private static unsafe void BuildReadLinesCalls()
        {
            ReadLinesCalls = new nint[6];
            ReadLinesCalls[0] = (nint)(delegate*<string, string>)&ReadLinesGetEntry;
            ReadLinesCalls[1] = (nint)(delegate*<string, bool>)&ReadLinesIsEmpty;
            ReadLinesCalls[2] = (nint)(delegate*<string[]>)&ReadLinesEmpty;
            ReadLinesCalls[3] = (nint)(delegate*<string, string[], StringSplitOptions, string[]>)&ReadLinesSplit;
            ReadLinesCalls[4] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)&ReadLinesWhere;
            ReadLinesCalls[5] = (nint)(delegate*<IEnumerable<string>, string[]>)&ReadLinesToArray;
        }

        /// <summary>
        /// Lines are joined with the platform newline. ReadLines must accept the same separator
        /// when it splits them back apart.
        /// </summary>
        private static string WriteLinesNewLine() => Environment.NewLine;

        private static string[] WriteLinesEmpty() => Array.Empty<string>();

        private static string WriteLinesJoin(string a, IEnumerable<string> b) => string.Join(a, b);

        private static void WriteLinesSetEntry(string key, string value) => SetEntry(key, value);

        private static string WriteLinesJoinAll(string sep, IEnumerable<string> src) => string.Join(sep, src);

        private static unsafe void BuildWriteLinesCalls()
        {
            WriteLinesCalls = new nint[5];
            WriteLinesCalls[0] = (nint)(delegate*<string>)&WriteLinesNewLine;
            WriteLinesCalls[1] = (nint)(delegate*<string[]>)&WriteLinesEmpty;
            WriteLinesCalls[2] = (nint)(delegate*<string, IEnumerable<string>, string>)&WriteLinesJoin;
            WriteLinesCalls[3] = (nint)(delegate*<string, string, void>)&WriteLinesSetEntry;
            WriteLinesCalls[4] = (nint)(delegate*<string, IEnumerable<string>, string>)&WriteLinesJoinAll;
        }

        /// <summary>
        /// Names are trimmed before they are compared or stored, so copies that differ only in
        /// surrounding whitespace count as duplicates.
        /// </summary>
        private static string RecordLastRunTrim(string s) => s.Trim();

        private static string RecordLastRunTrimName(string s) => s.Trim();

        private static int RecordLastRunLength(string s) => s.Length;

        private static string[] RecordLastRunReadLines(string raw) => ReadLines(raw);

        private static List<string> RecordLastRunToList(IEnumerable<string> src) => System.Linq.Enumerable.ToList(src);

        /// <summary>
        /// Removes an existing copy of the name before it is added again. The list then keeps each
        /// name once, with the newest at the end.
        /// </summary>
        private static int RecordLastRunRemoveAll(List<string> lst, Predicate<string> p) => lst.RemoveAll(p);

        private static string RecordLastRunConcat(string[] parts) => string.Concat(parts);

        private static void RecordLastRunAdd(List<string> lst, string item) => lst.Add(item);

        private static int RecordLastRunCount(List<string> lst) => lst.Count;

        private static int RecordLastRunTotal(List<string> lst) => lst.Count;

        /// <summary>
        /// Drops the oldest items from the front once the list grows past its limit, which keeps
        /// the stored list bounded.
        /// </summary>
        private static void RecordLastRunRemoveRange(List<string> lst, int i, int n) => lst.RemoveRange(i, n);

        private static void RecordLastRunWriteLines(string p, IEnumerable<string> lines) => WriteLines(p, lines);

        private static unsafe void BuildRecordLastRunCalls()
        {
            RecordLastRunCalls = new nint[12];
            RecordLastRunCalls[0] = (nint)(delegate*<string, string>)&RecordLastRunTrim;
            RecordLastRunCalls[1] = (nint)(delegate*<string, string>)&RecordLastRunTrimName;
            RecordLastRunCalls[2] = (nint)(delegate*<string, int>)&RecordLastRunLength;
            RecordLastRunCalls[3] = (nint)(delegate*<string, string[]>)&RecordLastRunReadLines;
            RecordLastRunCalls[4] = (nint)(delegate*<IEnumerable<string>, List<string>>)&RecordLastRunToList;
            RecordLastRunCalls[5] = (nint)(delegate*<List<string>, Predicate<string>, int>)&RecordLastRunRemoveAll;
            RecordLastRunCalls[6] = (nint)(delegate*<string[], string>)&RecordLastRunConcat;
            RecordLastRunCalls[7] = (nint)(delegate*<List<string>, string, void>)&RecordLastRunAdd;
            RecordLastRunCalls[8] = (nint)(delegate*<List<string>, int>)&RecordLastRunCount;
            RecordLastRunCalls[9] = (nint)(delegate*<List<string>, int>)&RecordLastRunTotal;
            RecordLastRunCalls[10] = (nint)(delegate*<List<string>, int, int, void>)&RecordLastRunRemoveRange;
            RecordLastRunCalls[11] = (nint)(delegate*<string, IEnumerable<string>, void>)&RecordLastRunWriteLines;
        }

        private static string[] SameLastRunSplit(string a, char b, StringSplitOptions c) => a.Split(b, c);

        private static int SameLastRunLength(string s) => s.Length;

        private static string SameLastRunTrim(string s) => s.Trim();

        /// <summary>
        /// Comparison uses the StringComparison the caller passes in, so whether case matters is
        /// decided at the call site.
        /// </summary>
        private static bool SameLastRunEquals(string x, string y, StringComparison c) => string.Equals(x, y, c);

        private static unsafe void BuildSameLastRunCalls()
        {
            SameLastRunCalls = new nint[4];
            SameLastRunCalls[0] = (nint)(delegate*<string, char, StringSplitOptions, string[]>)&SameLastRunSplit;
            SameLastRunCalls[1] = (nint)(delegate*<string, int>)&SameLastRunLength;
            SameLastRunCalls[2] = (nint)(delegate*<string, string>)&SameLastRunTrim;
            SameLastRunCalls[3] = (nint)(delegate*<string, string, StringComparison, bool>)&SameLastRunEquals;
        }

        private static string FlagGetEntry(string key) => GetEntry(key);

        private static string FlagTrim(string s) => s.Trim();

        /// <summary>
        /// A flag is read from a trimmed stored string compared against fixed text. Surrounding
        /// whitespace in the stored value does not change the result.
        /// </summary>
        private static bool FlagEquals(string x, string y, StringComparison c) => string.Equals(x, y, c);

        private static bool FlagEqualsOther(string x, string y, StringComparison c) => string.Equals(x, y, c);

        private static unsafe void BuildFlagCalls()
        {
            FlagCalls = new nint[4];
            FlagCalls[0] = (nint)(delegate*<string, string>)&FlagGetEntry;
            FlagCalls[1] = (nint)(delegate*<string, string>)&FlagTrim;
            FlagCalls[2] = (nint)(delegate*<string, string, StringComparison, bool>)&FlagEquals;
            FlagCalls[3] = (nint)(delegate*<string, string, StringComparison, bool>)&FlagEqualsOther;
        }

        private static void SetFlagSetEntry(string key, string value) => SetEntry(key, value);

        private static unsafe void BuildSetFlagCalls()
        {
            SetFlagCalls = new nint[1];
            SetFlagCalls[0] = (nint)(delegate*<string, string, void>)&SetFlagSetEntry;
        }

        private static bool EnsureInitializedIsInitialized() => _initialized;

        /// <summary>
        /// Operations that need the vault throw InvalidOperationException when Initialize has not
        /// run, instead of creating a default vault.
        /// </summary>
        private static InvalidOperationException EnsureInitializedError(string m) => new(m);

        private static unsafe void BuildEnsureInitializedCalls()
        {
            EnsureInitializedCalls = new nint[2];
            EnsureInitializedCalls[0] = (nint)(delegate*<bool>)&EnsureInitializedIsInitialized;
            EnsureInitializedCalls[1] = (nint)(delegate*<string, InvalidOperationException>)&EnsureInitializedError;
        }

        private static void TouchEnsureInitialized() => EnsureInitialized();

        private static object TouchSyncRoot() => Sync;

        private static void TouchEnterLock(object o, ref bool t) => Monitor.Enter(o, ref t);

        private static TempDataBlob TouchBlob() => _blob!;

        /// <summary>
        /// The caller's action runs on the live blob while the lock is held. It must not call back
        /// into code that waits on another thread holding this lock, and it should not keep a
        /// reference to the blob afterwards.
        /// </summary>
        private static void TouchInvoke(Action<TempDataBlob> a, TempDataBlob b) => a(b);

        private static void TouchScheduleSave() => ScheduleSaveUnlocked();

        private static void TouchExitLock(object o) => Monitor.Exit(o);

        private static object FlushSyncRoot() => Sync;

        private static void FlushEnterLock(object o, ref bool t) => Monitor.Enter(o, ref t);

        private static bool FlushIsInitialized() => _initialized;

        private static Timer? FlushTimer() => _saveTimer;

        /// <summary>
        /// Flush changes the timer's due time, which stops a pending delayed save, and then saves
        /// inline if a save is pending. This way the same change is not written twice.
        /// </summary>
        private static bool FlushChangeTimer(Timer t, int due, int period) => t.Change(due, period);

        private static bool FlushIsPending() => _savePending;

        private static void FlushSave() => SaveInternal();

        private static void FlushExitLock(object o) => Monitor.Exit(o);

        private static Timer ScheduleSaveTimer() => _saveTimer!;

        /// <summary>
        /// The timer is created with an infinite period, so it fires once per schedule and is
        /// re-armed by each later change.
        /// </summary>
        private static Timer ScheduleSaveCreateTimer(TimerCallback a, object b, int c, int d) => new Timer(a, b, c, d);

        private static bool ScheduleSaveChangeTimer(Timer t, int due, int period) => t.Change(due, period);

        private static unsafe void BuildScheduleSaveCalls()
        {
            ScheduleSaveCalls = new nint[3];
            ScheduleSaveCalls[0] = (nint)(delegate*<Timer>)&ScheduleSaveTimer;
            ScheduleSaveCalls[1] = (nint)(delegate*<TimerCallback, object, int, int, Timer>)&ScheduleSaveCreateTimer;
            ScheduleSaveCalls[2] = (nint)(delegate*<Timer, int, int, bool>)&ScheduleSaveChangeTimer;
        }

        private static TempDataBlob ReadEntryBlob() => _blob!;

        private static Dictionary<string, string> ReadEntryEntries(TempDataBlob b) => b.Entries;

        /// <summary>
        /// A missing key gives an empty string, never null. Callers cannot tell a missing key from
        /// one stored as empty.
        /// </summary>
        private static bool ReadEntryTryGetValue(Dictionary<string, string> d, string key, ref string o) => d.TryGetValue(key, out o);

        private static string ReadEntryEmpty() => string.Empty;

        private static TempDataBlob WriteEntryBlob() => _blob!;

        private static Dictionary<string, string> WriteEntryEntries(TempDataBlob b) => b.Entries;

        private static string WriteEntryEmpty() => string.Empty;

        /// <summary>
        /// Indexer assignment adds a new key or replaces the existing value, so writing the same
        /// key twice keeps only the last value.
        /// </summary>
        private static void WriteEntrySet(Dictionary<string, string> d, string key, string val) => d[key] = val;

        private static unsafe void BuildWriteEntryCalls()
        {
            WriteEntryCalls = new nint[4];
            WriteEntryCalls[0] = (nint)(delegate*<TempDataBlob>)&WriteEntryBlob;
            WriteEntryCalls[1] = (nint)(delegate*<TempDataBlob, Dictionary<string, string>>)&WriteEntryEntries;
            WriteEntryCalls[2] = (nint)(delegate*<string>)&WriteEntryEmpty;
            WriteEntryCalls[3] = (nint)(delegate*<Dictionary<string, string>, string, string, void>)&WriteEntrySet;
        }

        private static string LoadVaultPath() => _vaultPath!;

        /// <summary>
        /// A missing vault file is the normal first-run case. Load then starts from a new empty
        /// blob instead of reading.
        /// </summary>
        private static bool LoadFileExists(string p) => File.Exists(p);

        private static TempDataBlob LoadNewBlob() => new();

        private static string LoadReadFile(string p) => File.ReadAllText(p);

        /// <summary>
        /// The vault file holds encrypted text, not raw JSON, so it must be decrypted before
        /// deserialization. Save applies Encrypt to the serialized JSON in the reverse order.
        /// </summary>
        private static string LoadDecrypt(string s) => Encryption.Decrypt(s);

        /// <summary>
        /// The null-forgiving operator hides a null result. If the decrypted text is the JSON
        /// literal null, the blob becomes null, and the later access to Entries throws instead of
        /// yielding an empty vault.
        /// </summary>
        private static TempDataBlob LoadDeserialize(string s) => JsonConvert.DeserializeObject<TempDataBlob>(s)!;

        private static TempDataBlob LoadBlob() => _blob!;

        private static Dictionary<string, string> LoadEntries(TempDataBlob b) => b.Entries;

        private static StringComparer LoadComparer() => StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Builds an empty entry map with the given comparer. Load uses it to replace Entries after
        /// deserialization, so lookups stay case-insensitive whatever dictionary the JSON reader
        /// produced.
        /// </summary>
        private static Dictionary<string, string> LoadNewEntries(IEqualityComparer<string> c) => new Dictionary<string, string>(c);

        private static void LoadSetEntries(TempDataBlob b, Dictionary<string, string> d) => b.Entries = d;

        private static unsafe void BuildLoadCalls()
        {
            LoadCalls = new nint[11];
            LoadCalls[0] = (nint)(delegate*<string>)&LoadVaultPath;
            LoadCalls[1] = (nint)(delegate*<string, bool>)&LoadFileExists;
            LoadCalls[2] = (nint)(delegate*<TempDataBlob>)&LoadNewBlob;
            LoadCalls[3] = (nint)(delegate*<string, string>)&LoadReadFile;
            LoadCalls[4] = (nint)(delegate*<string, string>)&LoadDecrypt;
            LoadCalls[5] = (nint)(delegate*<string, TempDataBlob>)&LoadDeserialize;
            LoadCalls[6] = (nint)(delegate*<TempDataBlob>)&LoadBlob;
            LoadCalls[7] = (nint)(delegate*<TempDataBlob, Dictionary<string, string>>)&LoadEntries;
            LoadCalls[8] = (nint)(delegate*<StringComparer>)&LoadComparer;
            LoadCalls[9] = (nint)(delegate*<IEqualityComparer<string>, Dictionary<string, string>>)&LoadNewEntries;
            LoadCalls[10] = (nint)(delegate*<TempDataBlob, Dictionary<string, string>, void>)&LoadSetEntries;
        }

        private static TempDataBlob SaveBlob() => _blob!;

        /// <summary>
        /// The version is written on every save, just before serialization, so the file always
        /// carries the current SchemaVersion (1). Blobs loaded from older files are upgraded to
        /// this number on their next save.
        /// </summary>
        private static void SaveSetVersion(TempDataBlob b, int v) => b.Version = v;

        private static string SaveSerialize(object o) => JsonConvert.SerializeObject(o);

        private static string SaveEncrypt(string s) => Encryption.Encrypt(s);

        private static string SaveVaultPath() => _vaultPath!;

        /// <summary>
        /// WriteAllText replaces the whole file in one call. Each save rewrites the full blob, so
        /// the cost grows with the total size of all entries, not with the size of the change.
        /// </summary>
        private static void SaveWriteFile(string p, string w) => File.WriteAllText(p, w);

        private static unsafe void BuildSaveCalls()
        {
            SaveCalls = new nint[6];
            SaveCalls[0] = (nint)(delegate*<TempDataBlob>)&SaveBlob;
            SaveCalls[1] = (nint)(delegate*<TempDataBlob, int, void>)&SaveSetVersion;
            SaveCalls[2] = (nint)(delegate*<object, string>)&SaveSerialize;
            SaveCalls[3] = (nint)(delegate*<string, string>)&SaveEncrypt;
            SaveCalls[4] = (nint)(delegate*<string>)&SaveVaultPath;
            SaveCalls[5] = (nint)(delegate*<string, string, void>)&SaveWriteFile;
        }

        private static string[] MigrateLegacyNames() => LegacyFileNames;

        private static string MigrateTempFolder() => _tempFolder!;

        private static string MigrateCombinePath(string a, string b) => Path.Combine(a, b);

        private static bool MigrateFileExists(string p) => File.Exists(p);

        private static Encoding MigrateEncoding() => Encoding.UTF8;

        /// <summary>
        /// Legacy files are read as UTF-8, and their text is stored in the vault unchanged.
        /// </summary>
        private static string MigrateReadFile(string p, Encoding e) => File.ReadAllText(p, e);

        private static string MigrateReadEntry(string key) => GetEntryInternal(key);

        /// <summary>
        /// Existing vault values take priority. A legacy file is imported only when the vault has
        /// no value for that key, so migration never overwrites newer data.
        /// </summary>
        private static bool MigrateIsEmpty(string s) => string.IsNullOrEmpty(s);

        /// <summary>
        /// A legacy file whose content is only whitespace is not imported.
        /// </summary>
        private static bool MigrateIsBlank(string s) => string.IsNullOrWhiteSpace(s);

        private static void MigrateWriteEntry(string key, string val) => SetEntryInternal(key, val);

        private static TempDataBlob MigrateBlob() => _blob!;

        /// <summary>
        /// Marked as migrated before the save, so the flag is written in the same file as the
        /// imported entries.
        /// </summary>
        private static void MigrateSetMigrated(TempDataBlob b, bool m) => b.MigratedFromLegacy = m;

        /// <summary>
        /// The save happens before the legacy files are archived. If archiving fails, the imported
        /// data is already on disk.
        /// </summary>
        private static void MigrateSave() => SaveInternal();

        private static void MigrateArchive() => ArchiveLegacyFiles();

        private static unsafe void BuildMigrateCalls()
        {
            MigrateCalls = new nint[14];
            MigrateCalls[0] = (nint)(delegate*<string[]>)&MigrateLegacyNames;
            MigrateCalls[1] = (nint)(delegate*<string>)&MigrateTempFolder;
            MigrateCalls[2] = (nint)(delegate*<string, string, string>)&MigrateCombinePath;
            MigrateCalls[3] = (nint)(delegate*<string, bool>)&MigrateFileExists;
            MigrateCalls[4] = (nint)(delegate*<Encoding>)&MigrateEncoding;
            MigrateCalls[5] = (nint)(delegate*<string, Encoding, string>)&MigrateReadFile;
            MigrateCalls[6] = (nint)(delegate*<string, string>)&MigrateReadEntry;
            MigrateCalls[7] = (nint)(delegate*<string, bool>)&MigrateIsEmpty;
            MigrateCalls[8] = (nint)(delegate*<string, bool>)&MigrateIsBlank;
            MigrateCalls[9] = (nint)(delegate*<string, string, void>)&MigrateWriteEntry;
            MigrateCalls[10] = (nint)(delegate*<TempDataBlob>)&MigrateBlob;
            MigrateCalls[11] = (nint)(delegate*<TempDataBlob, bool, void>)&MigrateSetMigrated;
            MigrateCalls[12] = (nint)(delegate*<void>)&MigrateSave;
            MigrateCalls[13] = (nint)(delegate*<void>)&MigrateArchive;
        }

        private static string ArchiveTempFolder() => _tempFolder!;

        private static string ArchiveCombinePath(string a, string b) => Path.Combine(a, b);

        private static DirectoryInfo ArchiveCreateDirectory(string p) => Directory.CreateDirectory(p);

        private static string[] ArchiveLegacyNames() => LegacyFileNames;

        private static bool ArchiveFileExists(string p) => File.Exists(p);

        /// <summary>
        /// An existing file with the same name in the archive folder is deleted first, because
        /// File.Move without overwrite throws when the target exists.
        /// </summary>
        private static void ArchiveDeleteFile(string p) => File.Delete(p);

        private static void ArchiveMoveFile(string a, string b) => File.Move(a, b);

        private static unsafe void BuildArchiveCalls()
        {
            ArchiveCalls = new nint[7];
            ArchiveCalls[0] = (nint)(delegate*<string>)&ArchiveTempFolder;
            ArchiveCalls[1] = (nint)(delegate*<string, string, string>)&ArchiveCombinePath;
            ArchiveCalls[2] = (nint)(delegate*<string, DirectoryInfo>)&ArchiveCreateDirectory;
            ArchiveCalls[3] = (nint)(delegate*<string[]>)&ArchiveLegacyNames;
            ArchiveCalls[4] = (nint)(delegate*<string, bool>)&ArchiveFileExists;
            ArchiveCalls[5] = (nint)(delegate*<string, void>)&ArchiveDeleteFile;
            ArchiveCalls[6] = (nint)(delegate*<string, string, void>)&ArchiveMoveFile;
        }

        private static void PrepareArchiveCalls() => BuildArchiveCalls();

        private static void PrepareMigrateCalls() => BuildMigrateCalls();

        private static void PrepareSaveCalls() => BuildSaveCalls();

        private static void PrepareLoadCalls() => BuildLoadCalls();

        private static void PrepareWriteEntryCalls() => BuildWriteEntryCalls();

        private static void PrepareReadEntryCalls() => BuildReadEntryCalls();

        private static void PrepareScheduleSaveCalls() => BuildScheduleSaveCalls();

        private static void PrepareFlushCalls() => BuildFlushCalls();

        private static void PrepareTouchCalls() => BuildTouchCalls();

        private static void PrepareEnsureInitializedCalls() => BuildEnsureInitializedCalls();

        private static void PrepareSetFlagCalls() => BuildSetFlagCalls();

        private static void PrepareFlagCalls() => BuildFlagCalls();

        private static void PrepareSameLastRunCalls() => BuildSameLastRunCalls();

        private static void PrepareRecordLastRunCalls() => BuildRecordLastRunCalls();

        private static void PrepareWriteLinesCalls() => BuildWriteLinesCalls();

        private static void PrepareReadLinesCalls() => BuildReadLinesCalls();

        private static void PrepareAppendEntryCalls() => BuildAppendEntryCalls();

        private static void PrepareSetEntryCalls() => BuildSetEntryCalls();

        private static void PrepareGetEntryCalls() => BuildGetEntryCalls();

        private static void PrepareHasEntryCalls() => BuildHasEntryCalls();

        private static void PrepareInitializeCalls() => BuildInitializeCalls();

        private static void PrepareInitStateCalls() => BuildInitStateCalls();

        /// <summary>
        /// Returns a reference to the field itself, not a copy of its value, so a caller can assign
        /// a new value through it.
        /// </summary>
        private static ref string StaticInitVaultFileName(object o, nint f, object[] p)
        {
            return ref VaultFileName;
        }

        private static string StaticInitNewString(char[] raw) => new string(raw);

        /// <summary>
        /// Returns a reference to the field, so the archive path can be replaced through the
        /// returned reference.
        /// </summary>
        private static ref string StaticInitArchiveFolder(object o, nint f, object[] p)
        {
            return ref LegacyArchiveFolder;
        }

        private static object StaticInitNewObject() => new();

        private static TempDataBlob StaticInitNewBlob() => new();

        private static string StaticInitEmpty() => string.Empty;

        /// <summary>
        /// Shape of the single persisted JSON blob. Only Version, MigratedFromLegacy and Entries
        /// are serialized, so any new field here changes the file format for existing vaults.
        /// </summary>
        private sealed class TempDataBlob
        {
            public int Version { get; set; }
            public bool MigratedFromLegacy { get; set; }
            /// <summary>
            /// Keys match without regard to case, so two keys that differ only in case refer to the
            /// same entry. A blob read from disk may not keep this comparer, which is why the load
            /// step can install a fresh OrdinalIgnoreCase dictionary.
            /// </summary>
            public Dictionary<string, string> Entries { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
