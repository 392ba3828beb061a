using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// The user's settings and small state files (login data, trial marker, CPU core layout,
    /// start-up lists, licence time snapshot, offline optimize bundle, alerts) in one encrypted
    /// JSON blob in the app data folder. Settings are "key=value" lines; a repeated key keeps
    /// its last line.
    /// </summary>
    public static class UserDataVault
    {
        public static string VaultFileName = Encryption.Encrypt("udata.dat");
        private const int SchemaVersion = 1;
        private const string DefaultUpdaterVersion = "1.0.0.0";

        private static readonly object Sync = new();
        private static UserDataBlob _blob = new UserDataBlob();
        private static string _vaultPath;
        private static bool _initialized;

        public static bool IsInitialized => _initialized;

        /// <summary>Opens (or creates) the vault in <paramref name="folder"/>.</summary>
        public static void Initialize(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException("Folder is required.", nameof(folder));
            lock (Sync)
            {
                Directory.CreateDirectory(folder);
                _vaultPath = Path.Combine(folder, VaultFileName);
                LoadInternal();
                _initialized = true;
            }
        }

        /// <summary>Writes the blob to disk now.</summary>
        public static void Flush()
        {
            lock (Sync) { if (_initialized) SaveInternal(); }
        }

        private static void LoadInternal()
        {
            if (_vaultPath == null || !File.Exists(_vaultPath)) { _blob = new UserDataBlob(); return; }
            try
            {
                _blob = JsonConvert.DeserializeObject<UserDataBlob>(Encryption.Decrypt(File.ReadAllText(_vaultPath))) ?? new UserDataBlob();
            }
            catch (Exception ex)
            {
                // A corrupt file falls back to defaults; the next save overwrites it.
                Console.WriteLine("[UserDataVault] Load failed, using defaults: " + ex.Message);
                _blob = new UserDataBlob();
            }
            _blob.Entries = new Dictionary<string, string>(_blob.Entries ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            _blob.Settings ??= new List<string>();
            _blob.StartMonitor ??= new List<string>();
            _blob.StartSteamVR ??= new List<string>();
        }

        private static void SaveInternal()
        {
            if (_vaultPath == null) return;
            _blob.Version = SchemaVersion;
            File.WriteAllText(_vaultPath, Encryption.Encrypt(JsonConvert.SerializeObject(_blob)));
        }

        private static void Touch(Action<UserDataBlob> change)
        {
            lock (Sync)
            {
                change(_blob);
                if (_initialized) SaveInternal();
            }
        }

        private static T Read<T>(Func<UserDataBlob, T> pick)
        {
            lock (Sync) { return pick(_blob); }
        }

        // ---- settings lines ----

        public static List<string> GetSettingsLines() => Read(b => b.Settings.ToList());

        /// <summary>String settings (delays, names, modes) are lines of the same store.</summary>
        public static List<string> GetSettingsAddonLines() => GetSettingsLines();

        public static void SetSettingsLines(IEnumerable<string> lines)
            => Touch(b => b.Settings = (lines ?? Enumerable.Empty<string>()).Where(l => l != null).ToList());

        /// <summary>The value of the last line for <paramref name="key"/> (case-insensitive), or null.</summary>
        public static string GetSettingValue(string key) => Read(b => LineValue(b.Settings, key));

        public static void UpsertSettingValue(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            Touch(b => SetLine(b.Settings, key, value));
        }

        /// <summary>A blank or missing value gives <paramref name="fallback"/>; otherwise "true" anywhere in it.</summary>
        public static bool GetSettingBool(string key, bool fallback)
        {
            string v = GetSettingValue(key);
            if (string.IsNullOrWhiteSpace(v)) return fallback;
            return v.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void UpsertSettingBool(string key, bool value) => UpsertSettingValue(key, value ? "true" : "false");

        public static void SetStartMinimized(bool value) => UpsertSettingBool("startMinimized", value);

        private static string LineValue(List<string> lines, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            string found = null;
            foreach (var line in lines)
            {
                int sep = line.IndexOf('=');
                if (sep <= 0) continue;
                if (line.Substring(0, sep).Trim().Equals(key.Trim(), StringComparison.OrdinalIgnoreCase))
                    found = line.Substring(sep + 1).Trim();
            }
            return found;
        }

        private static void SetLine(List<string> lines, string key, string value)
        {
            key = key.Trim();
            lines.RemoveAll(l =>
            {
                int sep = l.IndexOf('=');
                return sep > 0 && l.Substring(0, sep).Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
            });
            lines.Add(key + "=" + (value ?? ""));
        }

        // ---- named entries ----

        private static class EntryKeys
        {
            public const string CpuCores = "CpuCores.json";
            public const string TestIni = "test.ini";
            public const string UserData = "UserData.json";
            public const string UpdaterVersion = "UpdaterVersion";
            public const string MobileFilesFolder = "MobileFilesFolder";
            public const string MobileFilesTempFolder = "MobileFilesTempFolder";
            public const string AlertsSkipped = "AlertsSkipped";
            public const string AlertsQueue = "AlertsQueue";
            public const string LicenseSnapshot = "LicenseSnapshot";
            public const string OfflineBundle = "OptimizeOfflineBundle";
        }

        private static string GetEntry(string key) => Read(b => b.Entries.TryGetValue(key, out var v) ? v : null);
        private static bool HasEntry(string key) => Read(b => b.Entries.ContainsKey(key));
        private static void SetEntry(string key, string value) => Touch(b => b.Entries[key] = value ?? "");
        private static void RemoveEntry(string key) => Touch(b => b.Entries.Remove(key));

        /// <summary>Entries other engine stores keep in this vault (not part of the settings lines).</summary>
        internal static string ReadEntry(string key) => GetEntry(key);
        internal static void WriteEntry(string key, string value) => SetEntry(key, value);

        public static string ReadCpuCoresJson() => GetEntry(EntryKeys.CpuCores) ?? "";
        public static void WriteCpuCoresJson(string json) => SetEntry(EntryKeys.CpuCores, json);

        /// <summary>Trial marker: present once this machine has started a trial.</summary>
        public static bool HasTestIni() => HasEntry(EntryKeys.TestIni);
        public static string ReadTestIni() => GetEntry(EntryKeys.TestIni);
        public static void WriteTestIni(string content) => SetEntry(EntryKeys.TestIni, content);

        /// <summary>Saved login (user name and password JSON).</summary>
        public static bool UserDataJsonExists() => HasEntry(EntryKeys.UserData);
        public static string ReadUserDataJson() => GetEntry(EntryKeys.UserData);
        public static void WriteUserDataJson(string json) => SetEntry(EntryKeys.UserData, json);
        public static void ClearCredentials() => RemoveEntry(EntryKeys.UserData);

        public static void EnsureUpdaterVersionDefault()
        {
            if (string.IsNullOrWhiteSpace(GetEntry(EntryKeys.UpdaterVersion)))
                SetEntry(EntryKeys.UpdaterVersion, DefaultUpdaterVersion);
        }
        public static string GetUpdaterVersion() => GetEntry(EntryKeys.UpdaterVersion) ?? DefaultUpdaterVersion;
        public static void SetUpdaterVersion(string version) => SetEntry(EntryKeys.UpdaterVersion, version);

        public static string GetMobileFilesFolder() => GetEntry(EntryKeys.MobileFilesFolder) ?? "";
        public static void SetMobileFilesFolder(string folder) => SetEntry(EntryKeys.MobileFilesFolder, folder);
        public static string GetMobileFilesTempFolder() => GetEntry(EntryKeys.MobileFilesTempFolder) ?? "";
        public static void SetMobileFilesTempFolder(string folder) => SetEntry(EntryKeys.MobileFilesTempFolder, folder);

        // ---- start-up lists (monitor apps, SteamVR) as "key=value" lines ----

        public static List<string> GetStartMonitorLines() => Read(b => b.StartMonitor.ToList());
        public static void SetStartMonitorLines(IEnumerable<string> lines)
            => Touch(b => b.StartMonitor = (lines ?? Enumerable.Empty<string>()).Where(l => l != null).ToList());
        public static string GetStartMonitorValue(string key) => Read(b => LineValue(b.StartMonitor, key)) ?? "";
        public static void SetStartMonitorValue(string key, string value) => Touch(b => SetLine(b.StartMonitor, key, value));

        public static List<string> GetStartSteamVRLines() => Read(b => b.StartSteamVR.ToList());
        public static void SetStartSteamVRLines(IEnumerable<string> lines)
            => Touch(b => b.StartSteamVR = (lines ?? Enumerable.Empty<string>()).Where(l => l != null).ToList());
        public static string GetStartSteamVRValue(string key) => Read(b => LineValue(b.StartSteamVR, key)) ?? "";
        public static void SetStartSteamVRValue(string key, bool value) => Touch(b => SetLine(b.StartSteamVR, key, value ? "true" : "false"));

        // ---- server alerts ----

        /// <summary>Ids of alerts the user hid, separated by ';'.</summary>
        public static string GetAlertsSkippedIds() => GetEntry(EntryKeys.AlertsSkipped) ?? "";

        public static HashSet<string> ParseAlertsSkippedIds(string raw)
            => new HashSet<string>((raw ?? "").Split(new[] { ';', ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.Ordinal);

        public static void AddSkippedAlertId(string alertId)
        {
            if (string.IsNullOrWhiteSpace(alertId)) return;
            var ids = ParseAlertsSkippedIds(GetAlertsSkippedIds());
            if (ids.Add(alertId.Trim())) SetEntry(EntryKeys.AlertsSkipped, string.Join(";", ids));
        }

        /// <summary>Alerts not shown yet (as JSON), shown on a later visit.</summary>
        public static void AddServerAlertsQueue<T>(IEnumerable<T> alerts)
            => SetEntry(EntryKeys.AlertsQueue, JsonConvert.SerializeObject((alerts ?? Enumerable.Empty<T>()).ToList()));

        // ---- licence time snapshot and offline bundle ----

        /// <summary>
        /// Server time at the last licence check, with the local clock and stopwatch readings of
        /// that moment, so offline checks can tell a clock set back.
        /// </summary>
        public sealed class LicenseTimeSnapshot
        {
            public bool IsTrial { get; set; }
            public string LicenseType { get; set; }
            public string TrialEndUtc { get; set; }
            public string LastServerUtc { get; set; }
            public string SyncedAtLocalUtc { get; set; }
            public long MonotonicTicks { get; set; }
        }

        public static bool TryLoadLicenseSnapshot(out LicenseTimeSnapshot snapshot)
            => TryLoadEntry(EntryKeys.LicenseSnapshot, out snapshot);

        public static void SaveLicenseSnapshot(LicenseTimeSnapshot snapshot)
            => SetEntry(EntryKeys.LicenseSnapshot, JsonConvert.SerializeObject(snapshot));

        /// <summary>The sealed catalog the server hands out for optimizing while offline.</summary>
        public sealed class OptimizeOfflineBundle
        {
            public string ValidUntilUtc { get; set; }
            public string BoundHwid { get; set; }
            public bool BasicEnabled { get; set; }
            public bool ProEnabled { get; set; }
            public string SealValidUntil { get; set; }
            public string IssuedAtUnix { get; set; }
            public string LicenseType { get; set; }
            public bool IsTrial { get; set; }
            public string SealIv { get; set; }
            public string SealTag { get; set; }
            public string SealEnc { get; set; }
            public string SealMac { get; set; }
        }

        public static bool TryLoadOptimizeOfflineBundle(out OptimizeOfflineBundle bundle)
            => TryLoadEntry(EntryKeys.OfflineBundle, out bundle);

        public static void SaveOptimizeOfflineBundle(OptimizeOfflineBundle bundle)
            => SetEntry(EntryKeys.OfflineBundle, JsonConvert.SerializeObject(bundle));

        private static bool TryLoadEntry<T>(string key, out T value) where T : class
        {
            value = null;
            string json = GetEntry(key);
            if (string.IsNullOrWhiteSpace(json)) return false;
            try { value = JsonConvert.DeserializeObject<T>(json); }
            catch (JsonException) { value = null; }
            return value != null;
        }

        private sealed class UserDataBlob
        {
            public int Version { get; set; }
            public List<string> Settings { get; set; } = new List<string>();
            public List<string> StartMonitor { get; set; } = new List<string>();
            public List<string> StartSteamVR { get; set; } = new List<string>();
            public Dictionary<string, string> Entries { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
