/*
 * Keeps a catalog of avatar images described by a remote JSON manifest and serves them as local
 * PNG files. The manifest is loaded lazily from disk on first access by EnsureLoadedFromDisk. If
 * that fails, RefreshAsync fetches it in the background; the result is validated by TryParse,
 * saved, and applied under the shared Sync lock. Apply swaps the category list, id lookup and
 * version together, and the version feeds both local file names and the download query string.
 * FileAsync resolves an id and hands missing files to DownloadAsync, which fetches WebP and
 * transcodes it to PNG through Windows imaging, or falls back to a PNG file, writing the result
 * atomically.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>
/// Katalog oficjalnych avatarów z CDN: manifest.json z kategoriami i ścieżkami plików
/// WebP/PNG (128/512px). Manifest jest trzymany na dysku, a pliki pobierane na żądanie
/// i zapisywane lokalnie jako PNG (WebP dekoduje natywny WIC).
/// </summary>
internal static class OfficialAvatars
{
    public static string BaseUrl = "https://cdn.avatar-host.example/files/avatars/";
    /// <summary>
    /// Built once from BaseUrl's initial value when the type initializes, so assigning BaseUrl
    /// later changes file downloads in GetBytesAsync but not the manifest address.
    /// </summary>
    private static string ManifestUrl = BaseUrl + "manifest.json";
    private static string Folder => Path.Combine(AppPaths.Data, "friends", "official_avatars");
    private static string ManifestFile => Path.Combine(Folder, "manifest.json");
    /// <summary>
    /// While a manifest is loaded and the last successful fetch is under six hours old, a
    /// non-forced RefreshAsync returns true without touching the network.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(6);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // Wersja manifestu w nazwie pliku: nowa wersja manifestu = nowe pliki.
    private static string LocalPath(string id, bool large) =>
        Path.Combine(Folder, $"{id}_{(large ? 512 : 128)}_v{_version}.png");

    // Zapisy idą przez plik tymczasowy + Move. Jeden download na plik,
    // najwyżej 4 downloady naraz (bramka).
    private static readonly ConcurrentDictionary<string, Task<string?>> Downloads = new(StringComparer.Ordinal);
    /// <summary>
    /// Downloads is keyed by the full local path, so concurrent requests for the same id and size
    /// await one task, while Gate limits the actual fetch-and-transcode work to four at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(4);

    // Zamek dla RefreshAsync i wczytania manifestu z dysku.
    private static readonly object Sync = new();
    private static IReadOnlyList<OfficialAvatarCategory>? _categories;
    private static Dictionary<string, OfficialAvatar> _byId = new(StringComparer.Ordinal);
    private static int _version;   // wersja manifestu, używana w nazwach plików
    private static DateTime _lastFetchUtc = DateTime.MinValue;
    private static DateTime _lastFailUtc = DateTime.MinValue;
    /// <summary>
    /// The in-flight manifest fetch; every RefreshAsync call made while it runs receives this same
    /// task.
    /// </summary>
    private static Task<bool>? _fetch;

    /// <summary>
    /// Raised only after a fetched manifest is saved and applied. Because of ConfigureAwait(false),
    /// it may fire on a thread-pool thread.
    /// </summary>
    public static event Action? Changed;

    public static IReadOnlyList<OfficialAvatarCategory> Categories
    {
        get { EnsureLoadedFromDisk(); return _categories ?? Array.Empty<OfficialAvatarCategory>(); }
    }

    public static OfficialAvatar? Find(string id)
    {
        EnsureLoadedFromDisk();
        return _byId.TryGetValue(id, out var a) ? a : null;
    }

    public static Task<bool> RefreshAsync(bool force = false)
    {
        lock (Sync)
        {
            // An in-flight fetch is returned even when force is set. Without force, a fresh
            // manifest short-circuits to true. After a failure there is a one-minute backoff: a
            // fail at 10:00:00 makes a call at 10:00:30 return false immediately.
            if (_fetch != null && !_fetch.IsCompleted) return _fetch;
            if (!force && _categories != null && DateTime.UtcNow - _lastFetchUtc < RefreshEvery)
                return Task.FromResult(true);
            if (!force && DateTime.UtcNow - _lastFailUtc < TimeSpan.FromMinutes(1))
                return Task.FromResult(false);
            return _fetch = FetchManifestAsync();
        }
    }

    private static async Task<bool> FetchManifestAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
            // An unparsable or empty manifest counts as a failure for the backoff and leaves the
            // copy on disk untouched.
            if (!TryParse(json, out var cats, out var version))
            {
                _lastFailUtc = DateTime.UtcNow;
                return false;
            }
            Directory.CreateDirectory(Folder);
            var tmp = ManifestFile + ".tmp";
            await File.WriteAllTextAsync(tmp, json).ConfigureAwait(false);
            // Writing to a temporary file and then overwriting with Move means ManifestFile never
            // holds half-written JSON.
            File.Move(tmp, ManifestFile, true);
            Apply(cats, version);
            _lastFetchUtc = DateTime.UtcNow;
            Changed?.Invoke();
            return true;
        }
        catch
        {
            _lastFailUtc = DateTime.UtcNow;
            return false;
        }
    }

    private static void EnsureLoadedFromDisk()
    {
        // Unlocked fast path; the second check inside the lock stops two threads from both parsing
        // the file.
        if (_categories != null) return;
        lock (Sync)
        {
            if (_categories != null) return;
            try
            {
                if (File.Exists(ManifestFile) && TryParse(File.ReadAllText(ManifestFile), out var cats, out var version))
                {
                    Apply(cats, version);
                    return;
                }
            }
            catch { }
        }
        // Reached when the disk copy is missing, unparsable or unreadable. The fetch is not
        // awaited, so this caller sees empty results until Changed fires.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Builds a fresh dictionary and then swaps references. An id repeated across categories maps
    /// to its last occurrence. _categories is set last because EnsureLoadedFromDisk treats it as
    /// the loaded flag.
    /// </summary>
    private static void Apply(List<OfficialAvatarCategory> cats, int version)
    {
        var map = new Dictionary<string, OfficialAvatar>(StringComparer.Ordinal);
        foreach (var c in cats)
            foreach (var a in c.Items) map[a.Id] = a;
        _byId = map;
        _version = version;
        _categories = cats;
    }

    private static bool TryParse(string json, out List<OfficialAvatarCategory> cats, out int version)
    {
        cats = new();
        version = 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or non-integer version becomes 0.
            version = root.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;
            if (!root.TryGetProperty("categories", out var cs) || cs.ValueKind != JsonValueKind.Array) return false;
            foreach (var c in cs.EnumerateArray())
            {
                var cid = Str(c, "id");
                // Categories with an unsafe id are skipped, as are items with an unsafe id or no
                // files object. Categories left with no items are dropped, and parsing fails if no
                // category survives.
                if (!IsSafeId(cid)) continue;
                var items = new List<OfficialAvatar>();
                if (c.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
                    foreach (var it in its.EnumerateArray())
                    {
                        var id = Str(it, "id");
                        if (!IsSafeId(id) || !it.TryGetProperty("files", out var files)) continue;
                        var (plName, enName) = Names(it);
                        // Each file path rejected by RelPath is stored as an empty string, which
                        // DownloadAsync treats as not available.
                        items.Add(new OfficialAvatar(id, cid, plName, enName,
                            RelPath(files, "webp_128"), RelPath(files, "webp_512"), RelPath(files, "png_128"), RelPath(files, "png_512")));
                    }
                if (items.Count == 0) continue;
                var (cpl, cen) = Names(c);
                cats.Add(new OfficialAvatarCategory(cid, cpl, cen, items));
            }
            return cats.Count > 0;
        }
        catch { return false; }
    }

    // Nazwy {pl,en}: brakująca zastępowana drugą.
    private static (string pl, string en) Names(JsonElement el)
    {
        if (!el.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.Object)
            return ("", "");
        var pl = Str(n, "pl"); var en = Str(n, "en");
        // Example: pl "" and en "Cat" gives ("Cat", "Cat"); when the name object is absent, both
        // are empty.
        return (pl.Length > 0 ? pl : en, en.Length > 0 ? en : pl);
    }

    /// <summary>
    /// A missing or non-string property yields an empty string rather than null.
    /// </summary>
    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    // Tylko ścieżki względne doklejane do BaseUrl - odrzuca ścieżki wychodzące,
    // jakkolwiek byłoby źle z manifestem.
    private static string RelPath(JsonElement files, string name)
    {
        var p = Str(files, name);
        // Example: "cats/a.webp" is kept. "/a.png", "x/../y", "c:\a" and any path of 128 or more
        // characters become "".
        return p.Length > 0 && p.Length < 128 && !p.Contains("..") && !p.Contains(':') && !p.StartsWith('/') ? p : "";
    }

    public static bool IsSafeId(string id) =>
        id.Length > 0 && id.Length <= 32 && id.All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>
    /// A size of 64 selects the 128 variant, while 64.5 selects 512.
    /// </summary>
    public static bool NeedsLarge(double size) => size > 64;

    /// <summary>
    /// Lokalny plik avatara z dysku (512 dla dużych, 128 dla małych); gdy brak żądanego
    /// rozmiaru, zwraca drugi. Brak obu -> null (pobranie przez FileAsync).
    /// </summary>
    public static string? CachedFile(string id, bool large)
    {
        // Only checks disk and never starts a download, so it is usable for synchronous display.
        if (!IsSafeId(id)) return null;
        EnsureLoadedFromDisk();
        var path = LocalPath(id, large);
        if (File.Exists(path)) return path;
        var alt = LocalPath(id, !large);
        return File.Exists(alt) ? alt : null;
    }

    /// <summary>Lokalny plik avatara (512 lub 128), pobierany w razie potrzeby.</summary>
    public static async Task<string?> FileAsync(string id, bool large)
    {
        if (!IsSafeId(id)) return null;
        EnsureLoadedFromDisk();
        // An unknown id triggers one refresh (possibly throttled to an immediate false) before
        // giving up.
        if (Find(id) == null)
        {
            await RefreshAsync().ConfigureAwait(false);
            if (Find(id) == null) return null;
        }
        var path = LocalPath(id, large);
        if (File.Exists(path)) return path;
        // Concurrent callers for the same path share one task; DownloadAsync removes the entry
        // when it finishes, so a later call after a failure retries.
        return await Downloads.GetOrAdd(path,
            _ => DownloadAsync(Find(id)!, large, path)).ConfigureAwait(false);
    }

    // Zapis przez tmp + Move, bramka jednoczesnych pobrań. Najpierw WebP transkodowany
    // do PNG, zapasowo PNG; null gdy żadne się nie uda.
    private static async Task<string?> DownloadAsync(OfficialAvatar a, bool large, string path)
    {
        // The slot is taken before any directory or network work and released in finally,
        // including on failure.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Folder);
            var rel = large ? a.Webp512 : a.Webp128;
            var pngRel = large ? a.Png512 : a.Png128;
            byte[]? data = null;
            if (rel.Length > 0)
            {
                byte[]? webp = await GetBytesAsync(rel).ConfigureAwait(false);
                if (webp != null) data = await TryTranscodeAsync(webp).ConfigureAwait(false);
            }
            if (data == null && pngRel.Length > 0)
            {
                var raw = await GetBytesAsync(pngRel).ConfigureAwait(false);
                // The PNG fallback is accepted only when it is longer than eight bytes and starts
                // with the PNG signature bytes.
                if (raw != null && raw.Length > 8 && raw[0] == 0x89 && raw[1] == 0x50) data = raw; // PNG
            }
            if (data == null) return null;
            var tmp = path + ".tmp";
            await File.WriteAllBytesAsync(tmp, data).ConfigureAwait(false);
            File.Move(tmp, path, true);
            return path;
        }
        catch { return null; }
        finally
        {
            Gate.Release();
            // Removing the entry lets a failed download be retried and keeps finished tasks from
            // being retained.
            _ = Downloads.TryRemove(path, out _);
        }
    }

    private static async Task<byte[]?> GetBytesAsync(string rel)
    {
        try
        {
            // The version query string gives each manifest version a distinct URL for every file.
            using var resp = await Http.GetAsync($"{BaseUrl}{rel}?v={_version}").ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // Empty bodies and bodies of 2 MiB or more are treated as failures.
            return data.Length > 0 && data.Length < 2 * 1024 * 1024 ? data : null;
        }
        catch { return null; }
    }

    // WebP w pamięci -> transcode WIC do PNG (Bgra8, alfa premultiplied).
    private static async Task<byte[]?> TryTranscodeAsync(byte[]? webp)
    {
        // Quick header check on bytes 0 and 8 of the RIFF/WEBP header; input of 12 bytes or fewer
        // is rejected before decoding.
        if (webp == null || webp.Length <= 12 || webp[0] != 'R' || webp[8] != 'W') return null; // RIFF....WEBP
        try
        {
            using var input = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await input.WriteAsync(webp.AsBuffer());
            // Writing leaves the stream position at its end, so it is rewound before the decoder
            // reads.
            input.Seek(0);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(input);
            using var sb = await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, ms);
            encoder.SetSoftwareBitmap(sb);
            await encoder.FlushAsync();
            // After FlushAsync the stream size equals the encoded PNG length; the stream is
            // rewound before reading it back.
            var png = new byte[ms.Size];
            ms.Seek(0);
            await ms.ReadAsync(png.AsBuffer(), (uint)png.Length, Windows.Storage.Streams.InputStreamOptions.None);
            return png;
        }
        catch { return null; }
    }
}
