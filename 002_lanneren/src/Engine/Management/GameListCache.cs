/*
 * Stores a list of game titles as encrypted JSON in one vault file and reads it back with its
 * timestamp. Initialize must run first, because load and save otherwise throw
 * InvalidOperationException. One lock serializes all file access. Both load and save drop blank
 * titles, and a list with no titles is never written.
 */
using Newtonsoft.Json;

namespace lanneren.Engine.Management;

public static partial class GameListCache
{
    public static string VaultFileName = "Games.swiz";
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromHours(168);

    private const int SchemaVersion = 1;
    private static readonly object Sync = new();
    private static string? _dataFolder;
    private static string? _vaultPath;
    private static bool _initialized;

    private sealed class GameListBlob
    {
        public int Version { get; set; } = SchemaVersion;
        public DateTime CachedAtUtc { get; set; }
        public string[] Games { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Returns null in several cases: the file is missing, the list is empty, only blank titles
    /// remain, or reading, decrypting or parsing fails, so callers cannot tell these apart.
    /// </summary>
    public static GameListCacheLoadResult? LoadGameTitles()
    {
        EnsureInitialized();
        lock (Sync)
        {
            var result = new GameListCacheLoadResult();
            var vaultPath = _vaultPath!;
            if (!File.Exists(vaultPath)) return null;

            try
            {
                var cipher = File.ReadAllText(vaultPath);
                var json = Encryption.Decrypt(cipher);
                var blob = JsonConvert.DeserializeObject<GameListBlob>(json);
                if (blob == null || blob.Games == null || blob.Games.Length == 0) return null;

                var games = blob.Games.Where(g => !string.IsNullOrWhiteSpace(g))
                    .ToArray();
                if (games.Length == 0) return null;

                result.Games = games;
                // A blob without a timestamp, which leaves it at default(DateTime), falls back to
                // the file's last write time.
                result.CachedAtUtc = blob.CachedAtUtc == default
                    ? File.GetLastWriteTimeUtc(vaultPath)
                    : blob.CachedAtUtc;
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GameListCache] Failed to load cached game list: " + ex.Message);
                return null;
            }
        }
    }

    public static void SaveGameTitles(IEnumerable<string> games)
    {
        EnsureInitialized();
        lock (Sync)
        {
            var blob = new GameListBlob
            {
                Version = SchemaVersion,
                CachedAtUtc = DateTime.UtcNow,
                Games = games.Where(g => !string.IsNullOrWhiteSpace(g)).ToArray()
            };
            // When every title is blank, the existing vault file is left untouched, so the earlier
            // list survives.
            if (blob.Games.Length == 0) return;

            // Any failure to write is ignored, and no error reaches the caller or the console.
            try { File.WriteAllText(_vaultPath!, Encryption.Encrypt(JsonConvert.SerializeObject(blob))); }
            catch { /* best-effort */ }
        }
    }

    /// <summary>Points the cache at its vault file in the data folder's vault directory, as AppListCache's.</summary>
    public static void Initialize(string dataFolder)
    {
        lock (Sync)
        {
            _dataFolder = dataFolder;
            // For example, a dataFolder of D:\data gives D:\data\vault\Games.swiz.
            _vaultPath = Path.Combine(dataFolder, "vault", VaultFileName);
            // The vault directory is created here so that the later WriteAllText does not fail on
            // a missing folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_vaultPath)!);
            _initialized = true;
        }
    }

    private static void EnsureInitialized()
    {
        // This flag is read outside the lock. Calling Initialize again points the cache at the new
        // folder.
        if (!_initialized)
            throw new InvalidOperationException("GameListCache has not been initialized.");
    }
}
