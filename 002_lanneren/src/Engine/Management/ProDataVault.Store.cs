using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    public static partial class ProDataVault
    {
        public static bool IsInitialized => _initialized;

        /// <summary>Opens (or creates) the Pro vault (an encrypted JSON blob) in <paramref name="proFolder"/>.</summary>
        public static void Initialize(string proFolder)
        {
            if (string.IsNullOrWhiteSpace(proFolder))
                throw new ArgumentException("Folder is required.", nameof(proFolder));
            lock (Sync)
            {
                Directory.CreateDirectory(proFolder);
                _proFolder = proFolder;
                _vaultPath = Path.Combine(proFolder, VaultFileName);
                _blob = new ProDataBlob();
                if (File.Exists(_vaultPath))
                {
                    try { _blob = JsonConvert.DeserializeObject<ProDataBlob>(Encryption.Decrypt(File.ReadAllText(_vaultPath))) ?? new ProDataBlob(); }
                    catch (Exception ex) { Console.WriteLine("[ProDataVault] Load failed, using defaults: " + ex.Message); }
                }
                _initialized = true;
            }
        }

        private static void Save()
        {
            if (_vaultPath == null || _blob == null) return;
            _blob.Version = SchemaVersion;
            File.WriteAllText(_vaultPath, Encryption.Encrypt(JsonConvert.SerializeObject(_blob)));
        }

        private static ProDataBlob Blob() => _blob ??= new ProDataBlob();

        /// <summary>The stored text of a named list ("" when none).</summary>
        public static string GetList(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            lock (Sync)
            {
                var lists = Blob().Lists;
                return lists != null && lists.TryGetValue(key, out var v) ? v ?? string.Empty : string.Empty;
            }
        }

        public static void SetList(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (Sync)
            {
                var b = Blob();
                b.Lists ??= new Dictionary<string, string>(StringComparer.Ordinal);
                b.Lists[key] = value ?? string.Empty;
                Save();
            }
        }

        /// <summary>The stored settings profiles (a new list; the profiles are the stored ones).</summary>
        public static List<ProSettingsProfile> GetSettingsProfiles()
        {
            lock (Sync) return (Blob().SettingsProfiles ?? new List<ProSettingsProfile>()).ToList();
        }

        public static void SetSettingsProfiles(IEnumerable<ProSettingsProfile> profiles)
        {
            lock (Sync)
            {
                Blob().SettingsProfiles = (profiles ?? Enumerable.Empty<ProSettingsProfile>()).Where(p => p != null).ToList();
                Save();
            }
        }

        public static string GetActiveEditProfileId()
        {
            lock (Sync) return Blob().ActiveEditProfileId;
        }

        public static void SetActiveEditProfileId(string profileId)
        {
            lock (Sync)
            {
                Blob().ActiveEditProfileId = profileId;
                Save();
            }
        }

        private sealed partial class ProDataBlob
        {
            public int Version { get => _version; set => _version = value; }
            public bool MigratedFromLegacy { get => _migratedFromLegacy; set => _migratedFromLegacy = value; }
            public Dictionary<string, string>? Lists { get => _lists; set => _lists = value; }
            public List<ProSettingsProfile>? SettingsProfiles { get => _settingsProfiles; set => _settingsProfiles = value; }
            public string? ActiveEditProfileId { get => _activeEditProfileId; set => _activeEditProfileId = value; }
        }
    }
}
