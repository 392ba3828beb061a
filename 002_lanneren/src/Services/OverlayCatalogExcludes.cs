/*
 * Decides whether a process name is on the overlay's exclude list, using a server-fetched set when
 * one is loaded and the built-in array otherwise. Lookups compare case-insensitively after each
 * name passes through FpsDetectList.Normalize. The cached server set is read lazily under Gate,
 * and only once the vault is initialized. RefreshSoon throttles fetches by a stored timestamp and
 * allows one at a time. FetchAsync then records the fetch time, swaps in a non-empty result,
 * persists it joined by semicolons and raises Changed only when the set differs.
 */
using System.Globalization;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren.Services;

// Process names the overlay never calls out. One place, so every caller agrees.
// The server copy is cached in the user settings; the built-in list is the fallback.
internal static class OverlayCatalogExcludes
{
    /// <summary>
    /// Settings keys for the semicolon-joined server list and the last fetch time in UTC ticks,
    /// plus the action name passed to ProApiLists.FetchAsync.
    /// </summary>
    private const string CacheKey = "OverlayCatalogExcl", CacheAtKey = "OverlayCatalogExclAt", ApiAction = "get_overlay_excludes";
    /// <summary>
    /// RefreshEvery applies once a server copy is loaded; RetryWithoutCopy lets a machine still on
    /// the built-in list try again much sooner.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(12), RetryWithoutCopy = TimeSpan.FromMinutes(30);

    // Fallback used while no server copy is cached (first run on this machine, offline).
    internal static readonly string[] BuiltIn = new[]
    {
        // Launchers, chat, browsers and streaming.
        "steam", "steamwebhelper", "EpicGamesLauncher", "EpicWebHelper",
        "Battle.net", "Battle.net Launcher", "EADesktop", "EALauncher", "EABackgroundService",
        "Origin", "UbisoftConnect", "upc", "UplayWebCore", "GalaxyClient", "GOG Galaxy",
        "RiotClientServices", "RiotClientUx", "Riot Client", "LeagueClient", "LeagueClientUx",
        "XboxPcApp", "XboxApp", "Playnite.DesktopApp", "Playnite.FullscreenApp", "LaunchBox", "BigBox",
        "RockstarLauncher", "bethesdanetlauncher", "Amazon Games", "Amazon Games UI",
        "itch", "wgc", "HoYoPlay", "PlayStationPlus", "Discord", "DiscordPTB", "DiscordCanary",
        "Vesktop", "ts3client_win64", "ts3client_win32", "TeamSpeak", "TeamSpeak6", "mumble",
        "Slack", "Teams", "ms-teams", "msteams", "Zoom", "Skype", "WhatsApp", "Telegram", "Signal",
        "Guilded", "Viber", "Messenger",
        "chrome", "msedge", "msedgewebview2", "firefox", "brave", "opera", "operagx", "vivaldi",
        "waterfox", "librewolf", "chromium", "thorium", "floorp", "yandex", "arc", "zen",
        "obs64", "obs32", "obs", "streamlabs", "Streamlabs OBS", "Streamlabs Desktop",
        "twitchstudio", "XSplit.Core", "XSplitBroadcaster", "Medal", "Outplayed", "Overwolf", "ShareX",
        // Media
        "Spotify", "vlc", "mpc-hc64", "mpc-hc", "mpc-be64", "PotPlayerMini64", "PotPlayer",
        "mpv", "wmplayer", "Plex", "kodi", "Netflix",
        // Other
        "POWERPNT", "wallpaper32", "wallpaper64", "Lively",
        "NVIDIA Overlay", "NVIDIA Share", "nvsphelper64", "RadeonSoftware", "amdow",
        "RTSS", "MSIAfterburner", "GameBar", "SteelSeriesGG", "lghub", "iCUE",
        "Code", "Cursor", "devenv",
    };

    /// <summary>
    /// Gate guards _builtIn, _fromApi and _cacheRead.
    /// </summary>
    private static readonly object Gate = new();
    private static HashSet<string>? _builtIn;
    private static HashSet<string>? _fromApi;
    /// <summary>
    /// Set only after a read attempt with the vault initialized, so calls made before
    /// initialization try the cache again later.
    /// </summary>
    private static bool _cacheRead;
    /// <summary>
    /// 1 while a background fetch runs, swapped atomically so concurrent RefreshSoon calls start at
    /// most one.
    /// </summary>
    private static int _fetching;

    /// <summary>
    /// Raised on the background fetch task, outside Gate, only when a new non-empty server set
    /// differs from the loaded one.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Reading this may trigger the one-time cache load.
    /// </summary>
    public static bool FromApi { get { lock (Gate) { ReadCache(); return _fromApi is { Count: > 0 }; } } }

    public static bool Has(string name)
    {
        // A name that normalizes to empty never matches.
        var n = FpsDetectList.Normalize(name);
        if (n.Length == 0) return false;
        lock (Gate) return Active().Contains(n);
    }
    public static IReadOnlyList<string> Names()
    {
        // Returns a sorted copy, so callers never see or alter the live set.
        lock (Gate) { var l = Active().ToList(); l.Sort(StringComparer.OrdinalIgnoreCase); return l; }
    }

    public static void RefreshSoon()
    {
        if (!ProApiLists.CanFetch()) return;
        // Example: last fetch one hour ago returns here when a server copy exists (1h < 12h) but
        // proceeds without one (1h ≥ 30 min); no stored timestamp gives MinValue and always
        // proceeds.
        if (DateTime.UtcNow - LastFetchUtc() < (FromApi ? RefreshEvery : RetryWithoutCopy)) return;
        // Claims the flag; a caller that finds it already 1 leaves the running fetch alone.
        if (Interlocked.Exchange(ref _fetching, 1) == 1) return;
        // Fire and forget: failures go to CrashProbe.Line, and finally clears the flag so later
        // calls can fetch again.
        _ = Task.Run(async () =>
        {
            try
            {
                await FetchAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { CrashProbe.Line("Overlay catalog excludes: " + ex.Message); }
            finally { Interlocked.Exchange(ref _fetching, 0); }
        });
    }

    private static async Task FetchAsync()
    {
        var functions = new Functions();
        var names = ToSet(await ProApiLists.FetchAsync(functions.mysqlapiurl(), ApiAction,
            functions.mysqlapilogin(), functions.mysqlapipass(), functions.mysqlapihash())
            .ConfigureAwait(false));
        // Stamped before the empty check, so an empty reply still counts as a fetch and delays the
        // next attempt.
        Write(CacheAtKey, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        // An empty result keeps whatever list is active.
        if (names.Count == 0) return;
        bool same;
        // ReadCache first so the comparison is against the persisted copy rather than a
        // not-yet-loaded null.
        lock (Gate) { ReadCache(); same = _fromApi is not null && _fromApi.SetEquals(names); _fromApi = names; }
        // An unchanged set skips the settings write and the event.
        if (same) return;
        Write(CacheKey, string.Join(";", names));
        Changed?.Invoke();
    }

    private static HashSet<string> Active()
    {
        ReadCache();
        // The built-in set is built once on first need and reused.
        return _fromApi is { Count: > 0 } ? _fromApi : _builtIn ??= ToSet(BuiltIn);
    }

    private static void ReadCache()
    {
        if (_cacheRead || !UserDataVault.IsInitialized) return;
        _cacheRead = true;
        // Parses the form FetchAsync writes, dropping empty pieces and surrounding whitespace.
        var cached = ToSet(Read(CacheKey).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (cached.Count > 0) _fromApi = cached;
    }

    private static HashSet<string> ToSet(IEnumerable<string> names)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in names)
        {
            var n = FpsDetectList.Normalize(raw);
            // Empty names and names longer than 64 characters after normalizing are dropped.
            if (n.Length > 0 && n.Length <= 64) set.Add(n);
        }
        return set;
    }

    /// <summary>
    /// Missing, unparseable, zero or out-of-range ticks yield MinValue, which makes RefreshSoon
    /// fetch.
    /// </summary>
    private static DateTime LastFetchUtc() =>
        long.TryParse(Read(CacheAtKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t)
        && t > 0 && t <= DateTime.MaxValue.Ticks
            ? new DateTime(t, DateTimeKind.Utc) : DateTime.MinValue;

    private static string Read(string key)
    {
        try
        {
            // An uninitialized vault or a failing read both read as an empty string.
            return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : "";
        }
        catch { return ""; }
    }

    private static void Write(string key, string value)
    {
        try
        {
            // Write failures are swallowed; the in-memory set still updates.
            if (UserDataVault.IsInitialized)
                UserDataVault.UpsertSettingValue(key, value);
        }
        catch { }
    }
}
