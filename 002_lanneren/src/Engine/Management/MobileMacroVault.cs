/*
 * Keeps one process-wide set of macro items and macro groups in memory and saves it as a single
 * encrypted JSON file in a data folder. Initialize must run first: it fixes the file path, loads
 * whatever the file holds and only then marks the store ready, and every public accessor throws
 * until it has. Reads and writes share one lock, getters hand out deep copies, and setters store
 * copies and then rewrite the whole file, so caller lists never alias the stored state. A missing
 * or unreadable file gives an empty store instead of an error.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// Encrypted at-rest storage for MOBILE MACROS. Stores the list as encrypted
    /// JSON in a single file inside the data folder.
    ///
    /// MobileMacroDto is plain (not encrypted, only the at-rest blob is) so
    /// callers can read macros without knowing about the encryption.
    /// </summary>
    public static class MobileMacroVault
    {
        /// <summary>File name (no path).</summary>
        public static string VaultFileName = "mobil" + "emacros.da" + "t";
        /// <summary>
        /// Stamped on every save; loading never checks it.
        /// </summary>
        private const int SchemaVersion = 2;

        /// <summary>
        /// Guards _blob, _vaultPath and all file access.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Replaced wholesale on each load; setters swap its lists rather than editing them.
        /// </summary>
        private static MobileMacroBlob _blob = new MobileMacroBlob();
        private static string _vaultPath;
        /// <summary>
        /// Set only after the first load finishes; calling Initialize again reloads from the new
        /// folder.
        /// </summary>
        private static bool _initialized;

        public static bool IsInitialized { get => _initialized; }

        public static void Initialize(string dataFolder)
        {
            // Null, empty or whitespace-only folders are rejected before any lock or disk work.
            if (string.IsNullOrWhiteSpace(dataFolder)) throw new ArgumentException("Data folder is required.", nameof(dataFolder));
            lock (Sync)
            {
                Directory.CreateDirectory(dataFolder);
                _vaultPath = Path.Combine(dataFolder, "mobilemacros.dat");
                // Loads before the flag is set, so no accessor sees a half-loaded store.
                LoadInternal();
                _initialized = true;
            }
        }

        /// <summary>
        /// Edits to the returned list do not reach the store until passed back through SetItems or
        /// SetAll.
        /// </summary>
        public static List<MobileMacroDto> GetItems()
        {
            EnsureInitialized();
            lock (Sync)
                return CloneList(_blob.Items);
        }

        public static void SetItems(List<MobileMacroDto> items)
        {
            EnsureInitialized();
            lock (Sync)
            {
                // Groups stay as they are; a null list is stored as empty.
                _blob.Items = CloneList(items);
                SaveInternal();
            }
        }

        public static List<MobileMacroGroupDto> GetGroups()
        {
            EnsureInitialized();
            lock (Sync)
                return CloneGroups(_blob.Groups);
        }

        /// <summary>
        /// Replaces both lists and writes the file once.
        /// </summary>
        public static void SetAll(List<MobileMacroGroupDto> groups, List<MobileMacroDto> items)
        {
            EnsureInitialized();
            lock (Sync)
            {
                _blob.Groups = CloneGroups(groups);
                _blob.Items  = CloneList(items);
                SaveInternal();
            }
        }

        private static List<MobileMacroGroupDto> CloneGroups(List<MobileMacroGroupDto> source)
        {
            List<MobileMacroGroupDto> copy = new List<MobileMacroGroupDto>();
            // A null source gives an empty list and null entries are dropped, so [a, null, b]
            // yields two copies.
            if (source == null) return copy;
            foreach (MobileMacroGroupDto item in source)
                if (item != null) copy.Add(item.Clone());
            return copy;
        }

        private static List<MobileMacroDto> CloneList(List<MobileMacroDto> source)
        {
            List<MobileMacroDto> copy = new List<MobileMacroDto>();
            if (source == null) return copy;
            foreach (MobileMacroDto item in source)
                if (item != null) copy.Add(item.Clone());
            return copy;
        }

        private static void EnsureInitialized()
        {
            if (!_initialized) throw new InvalidOperationException("MobileMacroVault.Initialize must be called before use.");
        }

        private static void LoadInternal()
        {
            // No file is created here; the first save creates it.
            if (!File.Exists(_vaultPath))
            {
                _blob = new MobileMacroBlob();
                return;
            }

            try
            {
                string encrypted = File.ReadAllText(_vaultPath);
                string json = Encryption.Decrypt(encrypted);
                // A file whose JSON is the literal null deserializes to null and becomes an empty
                // blob.
                _blob = JsonConvert.DeserializeObject<MobileMacroBlob>(json) ?? new MobileMacroBlob();
                if (_blob.Items == null) _blob.Items = new List<MobileMacroDto>();
                if (_blob.Groups == null) _blob.Groups = new List<MobileMacroGroupDto>();
            }
            catch (Exception ex)
            {
                // Read, decrypt and parse failures are only logged; the empty blob that follows
                // overwrites the file on the next save.
                Console.WriteLine("[MobileMacroVault] read failed: " + ex.Message);
                _blob = new MobileMacroBlob();
            }
        }

        private static void SaveInternal()
        {
            // Always write the current schema version so old blobs roll forward.
            _blob.Version = SchemaVersion;
            // Keeps the file from ever holding null lists.
            if (_blob.Items == null) _blob.Items = new List<MobileMacroDto>();
            if (_blob.Groups == null) _blob.Groups = new List<MobileMacroGroupDto>();
            string json = JsonConvert.SerializeObject(_blob);
            string encrypted = Encryption.Encrypt(json);
            // Overwrites the whole file; a failure in encryption or writing reaches the setter's
            // caller after the in-memory lists were already replaced.
            File.WriteAllText(_vaultPath, encrypted);
        }

        /// <summary>Versioned blob - lets us migrate or add fields later without breaking reads.</summary>
        private sealed class MobileMacroBlob
        {
            /// <summary>
            /// JSON without a Version field keeps this default when deserialized.
            /// </summary>
            public int Version { get; set; } = SchemaVersion;
            public List<MobileMacroGroupDto> Groups { get; set; } = new List<MobileMacroGroupDto>();
            public List<MobileMacroDto> Items { get; set; } = new List<MobileMacroDto>();
        }
    }

    /// <summary>Plain DTO for the UI layer. Callers hand it in and get it back; never sees the encrypted blob.</summary>
    public sealed class MobileMacroDto
    {
        /// <summary>
        /// New ids are 32 hex digits without hyphens; Clone copies the id, so a copy keeps the same
        /// identity.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string Arguments { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
        public bool RunAsAdmin { get; set; } = false;
        public string IconPath { get; set; } = string.Empty;
        public int UrlBrowserMode { get; set; } = 0;
        public string UrlBrowserExecutable { get; set; } = string.Empty;
        public string GroupId { get; set; } = string.Empty;

        /// <summary>
        /// Strings are copied by reference, and only GroupId turns null into empty; other null
        /// fields stay null.
        /// </summary>
        public MobileMacroDto Clone() => new MobileMacroDto
        {
            Id = Id,
            Name = Name,
            Command = Command,
            Arguments = Arguments,
            SourceType = SourceType,
            RunAsAdmin = RunAsAdmin,
            IconPath = IconPath,
            UrlBrowserMode = UrlBrowserMode,
            UrlBrowserExecutable = UrlBrowserExecutable,
            GroupId = GroupId ?? string.Empty
        };
    }

    public sealed class MobileMacroGroupDto
    {
        /// <summary>
        /// Same id format as the macro items, so group and item ids look alike.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;

        public MobileMacroGroupDto Clone() => new MobileMacroGroupDto
        {
            Id = Id,
            Name = Name
        };
    }
}
