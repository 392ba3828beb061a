using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    public static partial class TempDataVault
    {
        /// <summary>Recent launches kept in the run history ("id|name|exe|command" lines, oldest first).</summary>
        private const string LastRunGamesKey = "lastrungamesnew.txt";
        private const int MaxLastRunGames = 20;

        public static bool IsInitialized => _initialized;

        /// <summary>Opens (or creates) the vault in <paramref name="tempFolder"/> and imports legacy files once.</summary>
        public static void Initialize(string tempFolder)
        {
            if (string.IsNullOrWhiteSpace(tempFolder))
                throw new ArgumentException("A temp folder is required.", nameof(tempFolder));
            lock (Sync)
            {
                Directory.CreateDirectory(tempFolder);
                _tempFolder = tempFolder;
                _vaultPath = Path.Combine(tempFolder, VaultFileName);
                LoadInternal();
                _initialized = true;
                if (!_blob!.MigratedFromLegacy)
                    MigrateFromLegacyInternal();
            }
        }

        private static void EnsureInitialized()
        {
            if (!_initialized)
                throw new InvalidOperationException("TempDataVault has not been initialized.");
        }

        /// <summary>True when the entry holds text; an empty value counts as absent.</summary>
        public static bool EntryExists(string key)
        {
            EnsureInitialized();
            lock (Sync) return !string.IsNullOrEmpty(GetEntryInternal(key));
        }

        /// <summary>The entry's text, "" when there is none.</summary>
        public static string GetEntry(string key)
        {
            EnsureInitialized();
            lock (Sync) return GetEntryInternal(key);
        }

        public static void SetEntry(string key, string value) => Touch(_ => SetEntryInternal(key, value));

        /// <summary>The entry's non-blank lines ("\r\n" or "\n" separated).</summary>
        public static string[] ReadLines(string key)
        {
            string raw = GetEntry(key);
            if (string.IsNullOrEmpty(raw)) return Array.Empty<string>();
            return raw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToArray();
        }

        public static void WriteLines(string key, IEnumerable<string> lines)
            => SetEntry(key, string.Join(Environment.NewLine, lines ?? Array.Empty<string>()));

        /// <summary>
        /// Appends "id|name|exe|command" to the run history. An older line for the same game (same
        /// id, or same name when there is no id) is dropped first, so each game appears once, newest
        /// last; the oldest lines go once the history is longer than 20.
        /// </summary>
        public static void RememberLastRunGame(string id, string name, string exe, string command)
        {
            id = (id ?? "").Trim();
            name = (name ?? "").Trim();
            if (id.Length == 0 && name.Length == 0) return;
            string line = string.Concat(new[] { id, "|", name, "|", (exe ?? "").Trim(), "|", (command ?? "").Trim() });
            var list = ReadLines(LastRunGamesKey).ToList();
            list.RemoveAll(l => SameLastRun(l, id, name));
            list.Add(line);
            if (list.Count > MaxLastRunGames)
                list.RemoveRange(0, list.Count - MaxLastRunGames);
            WriteLines(LastRunGamesKey, list);
        }

        private static bool SameLastRun(string line, string id, string name)
        {
            var p = line.Split('|', StringSplitOptions.None);
            if (p.Length < 2) return false;
            if (id.Length > 0 && p[0].Trim().Length > 0)
                return string.Equals(p[0].Trim(), id, StringComparison.OrdinalIgnoreCase);
            return string.Equals(p[1].Trim(), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Writes pending changes now instead of after the debounce.</summary>
        public static void Flush()
        {
            lock (Sync)
            {
                if (!_initialized) return;
                _saveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                if (_savePending) SaveInternal();
            }
        }

        private static void Touch(Action<TempDataBlob> change)
        {
            EnsureInitialized();
            lock (Sync)
            {
                change(_blob!);
                ScheduleSaveUnlocked();
            }
        }

        /// <summary>Caller holds Sync. Re-arms the one-shot timer: the write lands 750 ms after the last change.</summary>
        private static void ScheduleSaveUnlocked()
        {
            _savePending = true;
            if (_saveTimer == null)
                _saveTimer = new Timer(_ => { lock (Sync) { if (_savePending) SaveInternal(); } }, null, SaveDebounceMs, Timeout.Infinite);
            else
                _saveTimer.Change(SaveDebounceMs, Timeout.Infinite);
        }

        private static string GetEntryInternal(string key)
            => key != null && _blob!.Entries.TryGetValue(key, out var v) ? v ?? string.Empty : string.Empty;

        private static void SetEntryInternal(string key, string value)
        {
            if (key == null) return;
            _blob!.Entries[key] = value ?? string.Empty;
        }

        private static void LoadInternal()
        {
            if (_vaultPath == null || !File.Exists(_vaultPath)) { _blob = new TempDataBlob(); return; }
            try
            {
                _blob = JsonConvert.DeserializeObject<TempDataBlob>(Encryption.Decrypt(File.ReadAllText(_vaultPath))) ?? new TempDataBlob();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TempDataVault] Load failed, using defaults: " + ex.Message);
                _blob = new TempDataBlob();
            }
            _blob.Entries = new Dictionary<string, string>(_blob.Entries ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        private static void SaveInternal()
        {
            if (_vaultPath == null || _blob == null) return;
            _blob.Version = SchemaVersion;
            try
            {
                File.WriteAllText(_vaultPath, Encryption.Encrypt(JsonConvert.SerializeObject(_blob)));
                _savePending = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TempDataVault] Save failed: " + ex.Message);
            }
        }

        /// <summary>Each legacy file that exists becomes the entry of its name (unless set already), then is archived.</summary>
        private static void MigrateFromLegacyInternal()
        {
            foreach (var name in LegacyFileNames)
            {
                string path = Path.Combine(_tempFolder!, name);
                if (!File.Exists(path)) continue;
                try
                {
                    string text = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    if (string.IsNullOrEmpty(GetEntryInternal(name)) && !string.IsNullOrWhiteSpace(text))
                        SetEntryInternal(name, text);
                }
                catch (IOException) { }
            }
            _blob!.MigratedFromLegacy = true;
            SaveInternal();
            ArchiveLegacyFiles();
        }

        private static void ArchiveLegacyFiles()
        {
            try
            {
                Directory.CreateDirectory(LegacyArchiveFolder);
                foreach (var name in LegacyFileNames)
                {
                    string path = Path.Combine(_tempFolder!, name);
                    if (!File.Exists(path)) continue;
                    string target = Path.Combine(LegacyArchiveFolder, name);
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(path, target);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TempDataVault] Archive failed: " + ex.Message);
            }
        }

        // Call tables of the helpers in TempDataVault.cs, filled by its Prepare* methods (index = helper order there).
        private static unsafe void BuildHasEntryCalls()
        {
            HasEntryCalls = new nint[6];
            HasEntryCalls[0] = (nint)(delegate*<void>)&HasEntryEnsureInitialized;
            HasEntryCalls[1] = (nint)(delegate*<object>)&HasEntrySyncRoot;
            HasEntryCalls[2] = (nint)(delegate*<object, ref bool, void>)&HasEntryEnterLock;
            HasEntryCalls[3] = (nint)(delegate*<string, string>)&HasEntryGetEntry;
            HasEntryCalls[4] = (nint)(delegate*<string, bool>)&HasEntryIsEmpty;
            HasEntryCalls[5] = (nint)(delegate*<object, void>)&HasEntryExitLock;
        }

        private static unsafe void BuildGetEntryCalls()
        {
            GetEntryCalls = new nint[5];
            GetEntryCalls[0] = (nint)(delegate*<void>)&GetEntryEnsureInitialized;
            GetEntryCalls[1] = (nint)(delegate*<object>)&GetEntrySyncRoot;
            GetEntryCalls[2] = (nint)(delegate*<object, ref bool, void>)&GetEntryEnterLock;
            GetEntryCalls[3] = (nint)(delegate*<string, string>)&GetEntryReadEntry;
            GetEntryCalls[4] = (nint)(delegate*<object, void>)&GetEntryExitLock;
        }

        private static unsafe void BuildAppendEntryCalls()
        {
            AppendEntryCalls = new nint[9];
            AppendEntryCalls[0] = (nint)(delegate*<string, bool>)&AppendEntryIsEmpty;
            AppendEntryCalls[1] = (nint)(delegate*<void>)&AppendEntryEnsureInitialized;
            AppendEntryCalls[2] = (nint)(delegate*<object>)&AppendEntrySyncRoot;
            AppendEntryCalls[3] = (nint)(delegate*<object, ref bool, void>)&AppendEntryEnterLock;
            AppendEntryCalls[4] = (nint)(delegate*<string, string>)&AppendEntryReadEntry;
            AppendEntryCalls[5] = (nint)(delegate*<string, string, string>)&AppendEntryConcat;
            AppendEntryCalls[6] = (nint)(delegate*<string, string, void>)&AppendEntryWriteEntry;
            AppendEntryCalls[7] = (nint)(delegate*<void>)&AppendEntryScheduleSave;
            AppendEntryCalls[8] = (nint)(delegate*<object, void>)&AppendEntryExitLock;
        }

        private static unsafe void BuildInitializeCalls()
        {
            InitializeCalls = new nint[11];
            InitializeCalls[0] = (nint)(delegate*<string, bool>)&InitializeIsBlank;
            InitializeCalls[1] = (nint)(delegate*<string, string, ArgumentException>)&InitializeArgumentError;
            InitializeCalls[2] = (nint)(delegate*<object>)&InitializeSyncRoot;
            InitializeCalls[3] = (nint)(delegate*<object, ref bool, void>)&InitializeEnterLock;
            InitializeCalls[4] = (nint)(delegate*<string, string, string>)&InitializeCombinePath;
            InitializeCalls[5] = (nint)(delegate*<string, DirectoryInfo>)&InitializeCreateDirectory;
            InitializeCalls[6] = (nint)(delegate*<void>)&InitializeLoad;
            InitializeCalls[7] = (nint)(delegate*<TempDataBlob>)&InitializeBlob;
            InitializeCalls[8] = (nint)(delegate*<TempDataBlob, bool>)&InitializeIsMigrated;
            InitializeCalls[9] = (nint)(delegate*<void>)&InitializeMigrate;
            InitializeCalls[10] = (nint)(delegate*<object, void>)&InitializeExitLock;
        }

        private static unsafe void BuildReadEntryCalls()
        {
            ReadEntryCalls = new nint[4];
            ReadEntryCalls[0] = (nint)(delegate*<TempDataBlob>)&ReadEntryBlob;
            ReadEntryCalls[1] = (nint)(delegate*<TempDataBlob, Dictionary<string, string>>)&ReadEntryEntries;
            ReadEntryCalls[2] = (nint)(delegate*<Dictionary<string, string>, string, ref string, bool>)&ReadEntryTryGetValue;
            ReadEntryCalls[3] = (nint)(delegate*<string>)&ReadEntryEmpty;
        }

        private static unsafe void BuildTouchCalls()
        {
            TouchCalls = new nint[7];
            TouchCalls[0] = (nint)(delegate*<void>)&TouchEnsureInitialized;
            TouchCalls[1] = (nint)(delegate*<object>)&TouchSyncRoot;
            TouchCalls[2] = (nint)(delegate*<object, ref bool, void>)&TouchEnterLock;
            TouchCalls[3] = (nint)(delegate*<TempDataBlob>)&TouchBlob;
            TouchCalls[4] = (nint)(delegate*<Action<TempDataBlob>, TempDataBlob, void>)&TouchInvoke;
            TouchCalls[5] = (nint)(delegate*<void>)&TouchScheduleSave;
            TouchCalls[6] = (nint)(delegate*<object, void>)&TouchExitLock;
        }

        private static unsafe void BuildFlushCalls()
        {
            FlushCalls = new nint[8];
            FlushCalls[0] = (nint)(delegate*<object>)&FlushSyncRoot;
            FlushCalls[1] = (nint)(delegate*<object, ref bool, void>)&FlushEnterLock;
            FlushCalls[2] = (nint)(delegate*<bool>)&FlushIsInitialized;
            FlushCalls[3] = (nint)(delegate*<Timer?>)&FlushTimer;
            FlushCalls[4] = (nint)(delegate*<Timer, int, int, bool>)&FlushChangeTimer;
            FlushCalls[5] = (nint)(delegate*<bool>)&FlushIsPending;
            FlushCalls[6] = (nint)(delegate*<void>)&FlushSave;
            FlushCalls[7] = (nint)(delegate*<object, void>)&FlushExitLock;
        }
    }
}
