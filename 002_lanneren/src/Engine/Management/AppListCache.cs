using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// Local encrypted cache for the installed-program list, stored in the vault directory.
    /// </summary>
    public static partial class AppListCache
    {
        public static string VaultFileName = "applist.json";
        public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromDays(7);

        private const int SchemaVersion = 1;
        private static readonly object Sync = new object();
        private static string? _vaultPath;
        private static bool _initialized;

        private sealed class AppListBlob
        {
            /// <summary>
            /// Unlike the catalog cache, Version has no initializer, so a file without the field
            /// loads with 0; Save sets it explicitly.
            /// </summary>
            public int Version { get; set; }
            public DateTime CachedAtUtc { get; set; }
            public string[] Apps { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// Must run before TryLoadFresh or Save, or both throw. VaultFileName is read only here, so
        /// it must be changed before this call.
        /// </summary>
        public static void Initialize(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
                throw new ArgumentException("A root directory is required.", nameof(rootDirectory));

            lock (Sync)
            {
                _vaultPath = Path.Combine(rootDirectory, "vault", VaultFileName);
                var dir = Path.GetDirectoryName(_vaultPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir!);
                _initialized = true;
            }
        }

        /// <summary>
        /// Loads the app list from the cache file if it exists. No registry or WMI - file I/O only.
        /// </summary>
        public static AppListCacheLoadResult TryLoadFresh(TimeSpan maxAge)
        {
            var outcome = new AppListCacheLoadResult();
            lock (Sync)
            {
                EnsureInitialized();
                var path = _vaultPath;
                if (path == null || !File.Exists(path))
                    return outcome;

                try
                {
                    var raw = File.ReadAllText(path);
                    // The JSON is decrypted before parsing; if decryption or parsing throws, the
                    // error is logged and an empty result is returned.
                    var blob = JsonConvert.DeserializeObject<AppListBlob>(Encryption.Decrypt(raw));
                    if (blob == null || blob.Apps == null || blob.Apps.Length == 0)
                        return outcome;

                    // Blank or whitespace names are dropped on load as well as on save.
                    var cachedApps = blob.Apps
                        .Where(a => !string.IsNullOrWhiteSpace(a))
                        .ToArray();

                    outcome.Apps = cachedApps;
                    // When no date was stored, the file's last write time is used, so the entry
                    // ages from when the file was last written.
                    outcome.CachedAtUtc = blob.CachedAtUtc == default(DateTime)
                        ? File.GetLastWriteTimeUtc(path)
                        : blob.CachedAtUtc;
                    return outcome;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[APP CACHE] Cache read failed: " + ex.Message);
                    return outcome;
                }
            }
        }

        /// <summary>
        /// Null or an all-blank list skips the write, so an earlier good cache survives (as GameListCache's).
        /// </summary>
        public static void Save(IEnumerable<string>? apps)
        {
            if (apps == null)
                return;

            lock (Sync)
            {
                EnsureInitialized();
                var path = _vaultPath;
                if (path == null)
                    return;

                try
                {
                    var blob = new AppListBlob
                    {
                        Version = SchemaVersion,
                        CachedAtUtc = DateTime.UtcNow,
                        Apps = apps
                            .Where(a => !string.IsNullOrWhiteSpace(a))
                            .ToArray()
                    };
                    if (blob.Apps.Length == 0)
                        return;

                    var json = JsonConvert.SerializeObject(blob);
                    File.WriteAllText(path, Encryption.Encrypt(json));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[APP CACHE] Cache save failed: " + ex.Message);
                }
            }
        }

        private static void EnsureInitialized()
        {
            if (!_initialized)
                throw new InvalidOperationException("AppListCache has not been initialized.");
        }
    }
}
