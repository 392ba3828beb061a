using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Services
{
    // The games page's hero icon sources (OptimizeGamesV.LoadHeroIconAsync): the card's own
    // image, icons the app keeps on disk, the Steam library's header and Steam's capsule art.

    /// <summary>A game card's thumbnail (its icon, else its image), decoded once and kept.</summary>
    public static class GameCardAssetLoader
    {
        public static async Task<ImageSource?> GetCachedCardThumbAsync(GameCardItem item, CancellationToken ct)
        {
            if (item == null) return null;
            string key = "card_thumb_" + (item.Id ?? item.Name ?? "");
            if (BitmapDecodeHelper.TryGetCached(key, out var cached)) return cached;
            foreach (var src in new[] { item.IconPath, item.ImagePath })
            {
                string? path = await LocalFileAsync(src).ConfigureAwait(true);
                if (path == null) continue;
                var image = await BitmapDecodeHelper.LoadFromFileAsyncChecked(path, 96, ct).ConfigureAwait(true);
                if (image == null) continue;
                BitmapDecodeHelper.Set(key, image);
                return image;
            }
            return null;
        }

        /// <summary>A local image file for a path or URL (downloaded into the image cache when remote).</summary>
        internal static async Task<string?> LocalFileAsync(string? src)
        {
            if (string.IsNullOrWhiteSpace(src)) return null;
            if (!RemoteImageHelper.IsRemoteHttpUrl(src)) return File.Exists(src) ? src : null;
            string url = RemoteImageHelper.NormalizeCatalogImageUrl(src);
            return RemoteImageHelper.TryGetCachedPath(url) ?? await RemoteImageHelper.DownloadToCacheAsync(url).ConfigureAwait(true);
        }
    }

    /// <summary>The games catalog as the icon code needs it.</summary>
    public static class GameMgmt
    {
        /// <summary>Where game icons are kept on disk (&lt;data&gt;\icons\games).</summary>
        public static string GetAppCategoryIconDiskCacheDir() => Path.Combine(AppPaths.Data, "icons", "games");

        /// <summary>Icon files that may belong to the game in the icon folder: by catalog id, by name slug, by exe name.</summary>
        public static IEnumerable<string> GetBundledIconCandidatesForGame(string? id, string? name, string? exe, IReadOnlyCollection<string> catalogIds)
        {
            string dir = GetAppCategoryIconDiskCacheDir();
            var keys = new List<string>();
            if (!string.IsNullOrWhiteSpace(id) && catalogIds.Contains(id, StringComparer.OrdinalIgnoreCase)) keys.Add(id);
            if (!string.IsNullOrWhiteSpace(name)) keys.Add(GameCardVisualResolver.NormalizeIconSlug(name));
            if (!string.IsNullOrWhiteSpace(exe)) keys.Add(GameCardVisualResolver.NormalizeIconSlug(Path.GetFileNameWithoutExtension(exe)));
            return keys.Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Select(k => Path.Combine(dir, k + ".png"));
        }

        /// <summary>The catalog games (the app's game list: "id|name|image|exe|functions|...").</summary>
        public static IEnumerable<GameCardItem> ListGames()
        {
            var lines = (Application.Current as App)?.gamelist ?? Array.Empty<string>();
            foreach (var line in lines)
            {
                var p = (line ?? "").Split('|');
                if (p.Length < 2) continue;
                yield return new GameCardItem { Id = p[0], Name = p[1], ImagePath = p.Length > 2 ? p[2] : "", IconPath = p.Length > 2 ? p[2] : "", Exe = p.Length > 3 ? p[3] : "", Functions = p.Length > 4 ? p[4] : "" };
            }
        }
    }

    public static class GameAssetResolver
    {
        /// <summary>A catalog id as a folder name (trimmed, lower case); null when blank or not a plain name.</summary>
        public static string? NormalizePublicGameRepoFolderId(string? id)
        {
            string t = (id ?? "").Trim().ToLowerInvariant();
            return t.Length == 0 || t.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? null : t;
        }
    }

    public static class GameCardVisualResolver
    {
        /// <summary>The key of a game's recommended icon: the name slug, else the exe's, else the id.</summary>
        public static string? GameRecommendationAssetKey(string? id, string? name, string? exe)
        {
            foreach (var s in new[] { name, Path.GetFileNameWithoutExtension(exe ?? ""), id })
            {
                string slug = NormalizeIconSlug(s);
                if (slug.Length > 0) return slug;
            }
            return null;
        }

        /// <summary>"Counter-Strike 2" -> "counter-strike-2": lower case, runs of other characters as one '-'.</summary>
        public static string NormalizeIconSlug(string? name)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in (name ?? "").Trim().ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }

        /// <summary>The Steam app id a card image path or URL names (".../apps/&lt;id&gt;/..." or "&lt;id&gt;_header"), else null.</summary>
        public static string? SteamPriorityKeyFromGameCardPath(string? path)
        {
            var m = System.Text.RegularExpressions.Regex.Match(path ?? "", @"(?:/apps/|\\apps\\|librarycache[\\/])(\d{1,10})");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static bool LooksLikeSteamNumericAppId(string? id)
            => !string.IsNullOrWhiteSpace(id) && id.Trim().Length <= 10 && id.Trim().All(char.IsDigit);
    }

    public static class OptimizePublicGameIdsLookup
    {
        /// <summary>The ids of the catalog's games.</summary>
        public static Task<IReadOnlyCollection<string>> GetCatalogIdsAsync(CancellationToken token)
            => Task.FromResult<IReadOnlyCollection<string>>(GameMgmt.ListGames().Select(g => g.Id).Where(i => !string.IsNullOrWhiteSpace(i)).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A second, detail-view thumbnail cache. This generation keeps one cache (the card thumbs),
    /// so it is off and the page uses the card thumbs.
    /// </summary>
    public static class GameDetailsViewCache
    {
        public static bool IsEnabled() => false;

        public static Task<ImageSource?> GetThumbAsync(string key, CancellationToken ct)
            => Task.FromResult(BitmapDecodeHelper.TryGetCached("card_thumb_" + key, out var image) ? image : null);

        public static Task CacheHeroThumbAsync(string key) => Task.CompletedTask;
    }

    public static class SteamGameLibraryArtResolver
    {
        /// <summary>The header Steam keeps for the game's app id in its library cache, when the game's id is one.</summary>
        public static async Task<ImageSource?> GetHeaderForGameAsync(GameCardItem item, CancellationToken ct)
        {
            string? appId = GameCardVisualResolver.LooksLikeSteamNumericAppId(item?.Id) ? item!.Id.Trim()
                : GameCardVisualResolver.SteamPriorityKeyFromGameCardPath(item?.IconPath);
            string? steam = SteamManager.ReadSteamPathFromRegistry();
            if (appId == null || steam == null) return null;
            string file = Path.Combine(steam, "appcache", "librarycache", appId + "_header.jpg");
            return File.Exists(file) ? await BitmapDecodeHelper.LoadFromFileAsyncChecked(file, 96, ct).ConfigureAwait(true) : null;
        }
    }

    /// <summary>Per-game presentation data (seed icons). This generation ships none, so every lookup is empty.</summary>
    public static class GameCardPresentationMetadata
    {
        public sealed class Entry
        {
            public SeedInfo? Seed { get; init; }
        }

        public sealed class SeedInfo
        {
            public string? Icon { get; init; }
        }

        public static Entry? TryGetEntry(string? key) => null;

        /// <summary>Steam's capsule art of a numeric app id (only when allowed), through the image cache.</summary>
        public static async Task<ImageSource?> TryLoadSteamOrRelatedCapsuleImageAsync(string cacheId, bool allowAppIdCaps, bool preferLandscape, CancellationToken ct)
        {
            if (!allowAppIdCaps || !GameCardVisualResolver.LooksLikeSteamNumericAppId(cacheId)) return null;
            string art = preferLandscape ? "header.jpg" : "capsule_231x87.jpg";
            string? file = await GameCardAssetLoader.LocalFileAsync("https://cdn.cloudflare.steamstatic.com/steam/apps/" + cacheId.Trim() + "/" + art).ConfigureAwait(true);
            return file == null || ct.IsCancellationRequested ? null : await BitmapDecodeHelper.LoadFromFileAsyncChecked(file, 96, ct).ConfigureAwait(true);
        }
    }

    public static class GameVisibilityService
    {
        /// <summary>Games the user hid stay hidden; this generation stores no hidden games, so the list is used as it is.</summary>
        public static void ApplyPersistedVisibility(IEnumerable<GameCardItem> games)
        {
        }
    }

    public enum GameImageLoadState
    {
        Missing,
        Ready,
        Canceled,
    }

    /// <summary>What the hero cover lookup found: a local file for the cover, or why there is none.</summary>
    public sealed class GameCoverResult
    {
        public GameImageLoadState State { get; init; }
        public string? DisplaySource { get; init; }
        public string? ResolvedSource { get; init; }
        public string? FileSource { get; init; }
    }

    /// <summary>The games page's hero cover: the large cover, else the small one, as a local file (downloaded into the image cache when remote).</summary>
    public static class GameCoverPool
    {
        public static async Task<GameCoverResult> ApplyAndLoadHeroAsync(
            Microsoft.UI.Xaml.Controls.Image target, string? name, string? lowUrl, string? highUrl, string? heroKey,
            bool steamClickerHeroNativeEnabled, string? logPrefix, string? consentRequiredReason, CancellationToken cancellationToken)
        {
            foreach (var src in new[] { highUrl, lowUrl })
            {
                if (cancellationToken.IsCancellationRequested) return new GameCoverResult { State = GameImageLoadState.Canceled };
                string? file = await GameCardAssetLoader.LocalFileAsync(src).ConfigureAwait(false);
                if (file != null)
                    return new GameCoverResult { State = GameImageLoadState.Ready, DisplaySource = file, ResolvedSource = src, FileSource = file };
            }
            return new GameCoverResult { State = GameImageLoadState.Missing };
        }
    }
}
