using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// Local encrypted JSON cache for installed-app catalog entries, stored in the vault directory.
    /// </summary>
    public static partial class AppCatalogLiteCache
    {
        /// <summary>
        /// Settable so the file name can be changed, but Initialize reads it only once to build the
        /// path; a later change has no effect until Initialize runs again.
        /// </summary>
        public static string VaultFileName = "appcatalog-lite.json";
        public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromDays(10);

        private const int SchemaVersion = 1;
        private static readonly object Sync = new object();
        private static string? _vaultPath;
        private static bool _initialized;

        /// <summary>
        /// The initializer sets Version to the current schema, so Save writes it without setting
        /// it, and a stored file lacking the field loads with this value too.
        /// </summary>
        private sealed class CatalogLiteBlob
        {
            public int Version { get; set; } = SchemaVersion;
            public DateTime CachedAtUtc { get; set; }
            public AppCatalogLiteEntry[] Apps { get; set; } = Array.Empty<AppCatalogLiteEntry>();
        }

        /// <summary>
        /// Must run before TryLoadFresh or Save, or both throw. It can be called again to point the
        /// cache at a new root; the last call wins.
        /// </summary>
        public static void Initialize(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
                throw new ArgumentException("A root directory is required.", nameof(rootDirectory));

            lock (Sync)
            {
                // Files go in a fixed "vault" subfolder under the given root, for example
                // root\vault\appcatalog-lite.json.
                _vaultPath = Path.Combine(rootDirectory, "vault", VaultFileName);
                var dir = Path.GetDirectoryName(_vaultPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir!);
                _initialized = true;
            }
        }

        /// <summary>
        /// Loads catalog-lite entries from the cache file. No registry or WMI — file I/O only.
        /// </summary>
        public static AppCatalogLiteCacheLoadResult TryLoadFresh(TimeSpan maxAge)
        {
            // Every failure path returns this empty result, so a missing, unreadable or corrupt
            // file looks the same as an empty cache.
            var outcome = new AppCatalogLiteCacheLoadResult();
            lock (Sync)
            {
                EnsureInitialized();
                var path = _vaultPath;
                if (path == null || !File.Exists(path))
                    return outcome;

                try
                {
                    var raw = File.ReadAllText(path);
                    // The file holds encrypted text, so it must be decrypted before the JSON is
                    // parsed; a plain-JSON file fails here and is treated as no cache.
                    var blob = JsonConvert.DeserializeObject<CatalogLiteBlob>(Encryption.Decrypt(raw));
                    if (blob == null || blob.Apps == null || blob.Apps.Length == 0)
                        return outcome;

                    // Null entries and entries with a blank Name are dropped, the same filter Save
                    // applies, so hand-edited or older files are cleaned on load.
                    var fresh = blob.Apps
                        .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Name))
                        .ToArray();

                    outcome.Apps = fresh;
                    // A zero CachedAtUtc means no date was stored, so the file's last write time
                    // stands in as the cache time.
                    outcome.CachedAtUtc = blob.CachedAtUtc == default(DateTime)
                        ? File.GetLastWriteTimeUtc(path)
                        : blob.CachedAtUtc;
                    return outcome;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[APP CATALOG] Cache read failed: " + ex.Message);
                    return outcome;
                }
            }
        }

        /// <summary>
        /// A null argument leaves the existing file untouched, while an empty sequence overwrites
        /// it with an empty list.
        /// </summary>
        public static void Save(IEnumerable<AppCatalogLiteEntry>? entries)
        {
            if (entries == null)
                return;

            lock (Sync)
            {
                EnsureInitialized();
                var path = _vaultPath;
                if (path == null)
                    return;

                try
                {
                    var blob = new CatalogLiteBlob
                    {
                        CachedAtUtc = DateTime.UtcNow,
                        Apps = entries
                            .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Name))
                            .ToArray()
                    };

                    var json = JsonConvert.SerializeObject(blob);
                    // The whole file is rewritten in one call; errors are only logged, so callers
                    // never learn that a save failed.
                    File.WriteAllText(path, Encryption.Encrypt(json));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[APP CATALOG] Cache save failed: " + ex.Message);
                }
            }
        }

        private static void EnsureInitialized()
        {
            if (!_initialized)
                throw new InvalidOperationException("AppCatalogLiteCache has not been initialized.");
        }
    }
}
