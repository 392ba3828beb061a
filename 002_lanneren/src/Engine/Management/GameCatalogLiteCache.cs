/*
 * Keeps a small game catalogue on disk as an encrypted JSON blob. Initialize must run first. It
 * builds the file path under the given base directory and creates the folder. Load and Save throw
 * InvalidOperationException otherwise, except when Save is given no games. Save drops entries with
 * blank names, stamps the current UTC time, then encrypts and writes the JSON. Load reverses these
 * steps and returns an empty result when the file is missing, empty or unreadable. All file work
 * runs under one lock, and failures are written to the console instead of thrown.
 */
using Newtonsoft.Json;

namespace lanneren.Engine.Management;

public sealed class GameCatalogLiteEntry
{
    public string Name { get; init; } = "";
    public string Slug { get; init; } = "";
    public string Logo { get; init; } = "";
    public string Image { get; init; } = "";
    public string OapiLink { get; init; } = "";
    /// <summary>The catalogue id, the exe that marks it installed and its banner (PaywallCatalogMatchService, the Games page).</summary>
    public string Id { get; init; } = "";
    public string Exe { get; init; } = "";
    public string BannerUrl { get; init; } = "";
    /// <summary>
    /// JsonIgnore keeps this alias of Image out of the JSON, so the same value is not written
    /// twice.
    /// </summary>
    [JsonIgnore]
    public string ImageUrl { get => Image; init => Image = value; }
}

public sealed class GameCatalogLiteCacheLoadResult
{
    public GameCatalogLiteEntry[] Games { get; set; } = Array.Empty<GameCatalogLiteEntry>();
    public DateTime CachedAtUtc { get; set; }

    public bool HasGames =>
        Games.Length > 0;

    /// <summary>
    /// Stale when there are no games or when the age is over maxAge; with the 24-hour default, a
    /// blob cached 25 hours ago is stale.
    /// </summary>
    public bool IsStale(TimeSpan maxAge) =>
        !HasGames || DateTime.UtcNow - CachedAtUtc > maxAge;
}

public static partial class GameCatalogLiteCache
{
    /// <summary>
    /// Read only inside Initialize, so changing it later does not move a path that was already
    /// built.
    /// </summary>
    public static string VaultFileName = EngineManagementRemoteAccount.ENGMGMT_SHARD_TITLE;

    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromHours(24);

    private const int SchemaVersion = 1;

    private static readonly object Sync = new();

    private static string _vaultPath = "";

    private static bool _initialized;

    public static void Initialize(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            throw new ArgumentException("Base directory is required.", nameof(baseDirectory));
        }

        lock (Sync)
        {
            _vaultPath = Path.Combine(
                baseDirectory,
                EngineManagementRemoteAccount.ENGMGMT_SHARD_FOLDER,
                VaultFileName);

            // Falls back to the base directory when the combined path has no parent directory.
            var directory = Path.GetDirectoryName(_vaultPath) ?? baseDirectory;
            Directory.CreateDirectory(directory);

            _initialized = true;
        }
    }

    private static void EnsureInitialized()
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("GameCatalogLiteCache.Initialize must be called first.");
        }
    }

    public static GameCatalogLiteCacheLoadResult Load()
    {
        EnsureInitialized();

        lock (Sync)
        {
            var result = new GameCatalogLiteCacheLoadResult();

            try
            {
                if (!File.Exists(_vaultPath))
                {
                    return result;
                }

                var encrypted = File.ReadAllText(_vaultPath);
                var json = Encryption.Decrypt(encrypted);
                var blob = JsonConvert.DeserializeObject<CatalogLiteBlob>(json);

                if (blob is null || blob.Games is null || blob.Games.Length == 0)
                {
                    return result;
                }

                result.Games = blob.Games
                    .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                    .ToArray();
                // A blob without a timestamp uses the file's last write time, so IsStale still
                // measures a real age.
                result.CachedAtUtc = blob.CachedAtUtc == default
                    ? File.GetLastWriteTimeUtc(_vaultPath)
                    : blob.CachedAtUtc;
            }
            catch (Exception ex)
            {
                Console.WriteLine("GameCatalogLiteCache.Load failed: " + ex.Message);
            }

            return result;
        }
    }

    public static void Save(GameCatalogLiteEntry[] games)
    {
        // An empty input returns before the initialization check, so it never overwrites the
        // existing cache and never throws.
        if (games is null || games.Length == 0)
        {
            return;
        }

        EnsureInitialized();

        lock (Sync)
        {
            try
            {
                var blob = new CatalogLiteBlob
                {
                    CachedAtUtc = DateTime.UtcNow,
                    Games = games
                        .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                        .ToArray()
                };

                var json = JsonConvert.SerializeObject(blob);
                var encrypted = Encryption.Encrypt(json);
                File.WriteAllText(_vaultPath, encrypted);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GameCatalogLiteCache.Save failed: " + ex.Message);
            }
        }
    }

    private sealed class CatalogLiteBlob
    {
        /// <summary>
        /// Written into every blob; Load does not check it.
        /// </summary>
        public int Version { get; set; } = SchemaVersion;

        public DateTime CachedAtUtc { get; set; }

        public GameCatalogLiteEntry[] Games { get; set; } = Array.Empty<GameCatalogLiteEntry>();
    }
}
