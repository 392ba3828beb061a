/*
 * Drives the actions of a game's detail pane. It paints the hero banner and icon from disk, from
 * in-memory and disk caches, and from catalog or Steam art. It turns a game's semicolon-separated
 * function list into short chips. It wires the buttons for optimizing, backing up, resetting or
 * deleting a game's config, setting process priority, copying startup commands and picking a start
 * monitor. Most config buttons check for an admin boot and a selected game, get a risk
 * confirmation, then call RunGConfigWithProgressAsync, which returns null for anything but
 * success. Shared state flows through _selected and _configRunSummary, and suppression flags stop
 * UI filled by code from writing settings back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Engine;
using lanneren.Engine.Management;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using lanneren.Views;
using lanneren.Core;
using lanneren.Core.Compat;
using Microsoft.UI;
using Windows.System;
using lanneren.Services;
using lanneren.Engine.Windows;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV : UserControl
{
    /// <summary>
    /// Puts one image on three surfaces: the front background, the banner fill, and a flipped,
    /// 42%-opaque mirror under the function area. A null source clears both brushes, so a game
    /// without art shows no leftover banner from the previous selection.
    /// </summary>
    private void ApplyHeroSource(ImageSource? source)
    {
        GamingBackgroundFrontImage.Source = source;
        if (SteamHeroBannerFill != null)
        {
            SteamHeroBannerFill.Background = source is null
                ? null
                : new ImageBrush { ImageSource = source, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, AlignmentY = AlignmentY.Center };
        }
        if (FunctionsMirrorFill != null)
        {
            // ScaleY = -1 around the centre (0.5, 0.5) flips the image upside down inside its own
            // box, giving the reflection without moving it.
            FunctionsMirrorFill.Background = source is null
                ? null
                : new ImageBrush
                {
                    ImageSource = source,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    AlignmentY = AlignmentY.Center,
                    RelativeTransform = new ScaleTransform { ScaleX = 1, ScaleY = -1, CenterX = 0.5, CenterY = 0.5 },
                    Opacity = 0.42
                };
        }
        // The blur host is refreshed only when there is a new image; clearing the art does not
        // trigger a refresh.
        if (source is not null && FunctionsHeroMirrorHost != null)
            BlurAcrylicRefreshHelper.ScheduleRefresh(FunctionsHeroMirrorHost);
    }

    /// <summary>
    /// Copies banner and icon URLs from the lite catalog cache onto every loaded card whose Id
    /// matches. When the cache has no games, the cards are left unchanged.
    /// </summary>
    private void ApplyCatalogLiteBanners()
    {
        try
        {
            GameCatalogLiteCacheLoadResult cat = GameCatalogLiteCache.TryLoad();
            if (!cat.HasGames)
                return;

            // Ids are grouped case-insensitively and the first entry of each group is kept, so
            // duplicate Ids in the catalog cannot make ToDictionary throw. DistinctBannerUrl's
            // FirstOrDefault picks the same entry.
            var byId = cat.Games.Where(g => !string.IsNullOrWhiteSpace(g.Id))
                .GroupBy(g => g.Id!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (GameCardItem item in _allGames)
            {
                if (string.IsNullOrWhiteSpace(item.Id) || !byId.TryGetValue(item.Id!, out GameCatalogLiteEntry? entry))
                    continue;
                // The catalog banner is used only if it is non-blank and differs from both the
                // catalog image and the card's current icon. This keeps an icon from being
                // stretched across the banner area. It replaces BannerPath and ImagePath together.
                if (IsDistinctBannerUrl(entry.BannerUrl, entry.ImageUrl, item.IconPath))
                {
                    item.BannerPath = entry.BannerUrl;
                    item.ImagePath = entry.BannerUrl;
                }
                // A catalog image fills the icon only when the card has none, so an existing icon
                // is never overwritten.
                if (!string.IsNullOrWhiteSpace(entry.ImageUrl) && string.IsNullOrWhiteSpace(item.IconPath))
                    item.IconPath = entry.ImageUrl;
            }
        }
        catch
        {
            // best-effort only
        }
    }

    /// <summary>
    /// Picks the banner URL for a card in this order: a remote BannerPath, then a remote ImagePath,
    /// then the catalog entry's banner. Each must differ from the icon. For example, a BannerPath
    /// that is a local file fails IsRemoteHttpUrl and is skipped, so the remote ImagePath is tried
    /// next.
    /// </summary>
    private static string? DistinctBannerUrl(GameCardItem item)
    {
        if (RemoteImageHelper.IsRemoteHttpUrl(item.BannerPath) && IsDistinctBannerUrl(item.BannerPath, item.IconPath))
            return item.BannerPath;
        if (RemoteImageHelper.IsRemoteHttpUrl(item.ImagePath) && IsDistinctBannerUrl(item.ImagePath, item.IconPath))
            return item.ImagePath;
        // Without an Id the catalog cannot be matched, so there is no catalog fallback.
        if (string.IsNullOrWhiteSpace(item.Id))
            return null;
        try
        {
            GameCatalogLiteCacheLoadResult cat = GameCatalogLiteCache.TryLoad();
            if (!cat.HasGames)
                return null;
            GameCatalogLiteEntry? entry = cat.Games.FirstOrDefault(g =>
                string.Equals(g.Id, item.Id, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                return null;
            // The catalog banner must differ from both the catalog image and the card's icon, the
            // same test ApplyCatalogLiteBanners uses.
            return IsDistinctBannerUrl(entry.BannerUrl, entry.ImageUrl, item.IconPath) ? entry.BannerUrl : null;
        }
        catch
        {
            // A cache load failure is reported the same way as "no distinct banner": null.
            return null;
        }
    }

    /// <summary>
    /// Returns false for a blank banner, or when the banner equals any of the given icons. Equality
    /// is checked two ways: as the same HTTP URL through RemoteImageHelper, and as trimmed text
    /// ignoring case. With no icons passed, any non-blank banner counts as distinct.
    /// </summary>
    private static bool IsDistinctBannerUrl(string? banner, params string?[] icons)
    {
        if (string.IsNullOrWhiteSpace(banner))
            return false;
        foreach (string? icon in icons)
        {
            if (RemoteImageHelper.IsSameHttpUrl(banner, icon))
                return false;
            // Blank icons are skipped here. For example, banner "Art.PNG " and icon "art.png"
            // compare equal after trimming, so the banner is rejected.
            if (!string.IsNullOrWhiteSpace(icon) && string.Equals(banner.Trim(), icon.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Synchronous icon path. It decodes, at 96 pixels, the first of IconPath or ImagePath that
    /// exists on disk. If neither exists the hero icon is left as it is, for LoadHeroIconAsync to
    /// fill.
    /// </summary>
    private void ApplyHeroIcon(GameCardItem item)
    {
        string? path = FirstExistingLocalFile(item.IconPath, item.ImagePath);
        if (string.IsNullOrWhiteSpace(path))
            return;
        ApplyHeroIconSource(BitmapDecodeHelper.LoadFromFile(path, decodePixelSize: 96));
    }

    /// <summary>
    /// Asynchronous icon path. It first tries the in-memory cache under "hero_png_{Id}". Otherwise
    /// it runs two loaders at once, the preferred chain and the card-thumbnail fallback, and uses
    /// the fallback's result first. Only the preferred chain's result is cached under that key, for
    /// the next time the game is selected.
    /// </summary>
    private async Task LoadHeroIconAsync(GameCardItem item, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(item.Id))
            return;

        string heroIconKey = item.Id!;
        string pngKey = $"hero_png_{heroIconKey}";
        if (BitmapDecodeHelper.TryGetCached(pngKey, out ImageSource? cachedIcon))
        {
            // Checking the selection again keeps an icon for a game the user has already left from
            // overwriting the new game's icon.
            if (token.IsCancellationRequested || _selected?.Id != item.Id)
                return;
            ApplyHeroIconSource(cachedIcon!);
            return;
        }

        Task<Microsoft.UI.Xaml.Media.ImageSource?> LoadCardThumbCoalescedAsync(GameCardItem it, CancellationToken ct) =>
            GameCardAssetLoader.GetCachedCardThumbAsync(it, ct);

        // Tries sources in this order: the detail thumbnail (from the view cache or the card
        // thumbnail), local PNG candidates, the Steam header, and last the capsule image from
        // presentation metadata.
        async Task<Microsoft.UI.Xaml.Media.ImageSource?> LoadPreferredPngIconsAsync(GameCardItem it, CancellationToken ct)
        {
            var localPng = new List<string>();
            try
            {
                // Collects candidate PNGs only when the icon cache folder exists. The file named
                // after the public repo id comes first, then the bundled candidates. Duplicates
                // are removed case-insensitively.
                string dir = GameMgmt.GetAppCategoryIconDiskCacheDir();
                if (Directory.Exists(dir))
                {
                    string? pubId = GameAssetResolver.NormalizePublicGameRepoFolderId(it.Id);
                    string slug = SafeFileSystemNameSegment(
                        GameCardVisualResolver.GameRecommendationAssetKey(it.Id, it.Name, it.Exe)
                        ?? GameCardVisualResolver.NormalizeIconSlug(it.Name ?? it.Id ?? "game"));
                    if (!string.IsNullOrWhiteSpace(pubId))
                    {
                        string exact = Path.Combine(dir, pubId + ".png");
                        if (File.Exists(exact)) localPng.Add(exact);
                    }
                    // The slug only decides whether bundled candidates are searched. The lookup
                    // itself is given Id, Name, Exe and the catalog id list.
                    if (!string.IsNullOrWhiteSpace(slug))
                    {
                        var pubIds = await OptimizePublicGameIdsLookup.GetCatalogIdsAsync(token).ConfigureAwait(false);
                        foreach (string bundled in GameMgmt.GetBundledIconCandidatesForGame(it.Id, it.Name, it.Exe, pubIds))
                        {
                            if (File.Exists(bundled) && !localPng.Contains(bundled, StringComparer.OrdinalIgnoreCase))
                                localPng.Add(bundled);
                        }
                    }
                }
            }
            catch
            {
            }

            // The thumbnail task and the Steam header task are both started before either is
            // awaited, so they run at the same time.
            Task<ImageSource?>? heroThumbTask = null;
            string heroKey = string.Empty;
            try
            {
                // The view-cache key is the first non-null of Id, Name and Exe, trimmed. When it
                // is blank or the view cache is off, the card thumbnail loader is used.
                heroKey = (it.Id ?? it.Name ?? it.Exe ?? "").Trim();
                if (GameDetailsViewCache.IsEnabled() && !string.IsNullOrWhiteSpace(heroKey)) heroThumbTask = GameDetailsViewCache.GetThumbAsync(heroKey, ct);
                else heroThumbTask = LoadCardThumbCoalescedAsync(it, ct);
            }
            catch { }

            Task<Microsoft.UI.Xaml.Media.ImageSource?>? steamHeaderTask = null;
            try { steamHeaderTask = SteamGameLibraryArtResolver.GetHeaderForGameAsync(it, ct); }
            catch { }

            ImageSource? thumb = null;
            if (heroThumbTask is not null)
            {
                try { thumb = await heroThumbTask.ConfigureAwait(true); } catch { }
                // Once a thumbnail is found, it is stored in the detail view cache (when enabled)
                // and returned. The local PNG and Steam steps are then skipped.
                if (thumb != null)
                {
                    try
                    {
                        if (GameDetailsViewCache.IsEnabled() && !string.IsNullOrWhiteSpace(heroKey))
                        {
                            await GameDetailsViewCache.CacheHeroThumbAsync(heroKey).ConfigureAwait(false);
                        }
                    }
                    catch { }
                    return thumb;
                }
            }

            // The first local PNG that decodes wins. Decoded images are cached under
            // "hero_local_{path}" so later selections skip decoding. A file that fails to decode
            // moves on to the next candidate.
            foreach (string path in localPng)
            {
                string localKey = $"hero_local_{path}";
                if (!BitmapDecodeHelper.TryGetCached(localKey, out ImageSource? localIcon) || localIcon is null)
                {
                    localIcon = await BitmapDecodeHelper.LoadFromFileAsyncChecked(path, 96, default).ConfigureAwait(true);
                    if (localIcon is null)
                        continue;
                    BitmapDecodeHelper.Set(localKey, localIcon);
                }
                return localIcon;
            }

            ImageSource? remote = null;
            // The lookup key prefers a Steam key taken from the icon path, then Name, Id, Exe, and
            // finally the hero key.
            string lookup = GameCardVisualResolver.SteamPriorityKeyFromGameCardPath(it.IconPath) ?? it.Name ?? it.Id ?? it.Exe ?? heroIconKey;
            // The linked token puts an 8-second limit, on top of the caller's token, on the
            // capsule lookup only. The Steam header task uses ct directly.
            var steamCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var heroLinked = CancellationTokenSource.CreateLinkedTokenSource(ct, steamCts.Token);

            if (steamHeaderTask is not null)
            {
                try
                {
                    remote = await steamHeaderTask.ConfigureAwait(true);
                }
                catch
                {
                }
            }

            if (remote is null)
            {
                try
                {
                    // App-id capsules are allowed only when the Id looks like a numeric Steam app
                    // id and the metadata entry for the lookup key has no seed icon.
                    bool allowAppIdCaps =
                        !string.IsNullOrWhiteSpace(it.Id) &&
                        GameCardVisualResolver.LooksLikeSteamNumericAppId(it.Id) &&
                        string.IsNullOrWhiteSpace(GameCardPresentationMetadata.TryGetEntry(lookup)?.Seed?.Icon);
                    string cacheId = GameCardVisualResolver.SteamPriorityKeyFromGameCardPath(it.IconPath) ?? it.Name ?? heroIconKey;
                    remote = await GameCardPresentationMetadata.TryLoadSteamOrRelatedCapsuleImageAsync(cacheId, allowAppIdCaps, preferLandscape: false, heroLinked.Token);
                }
                catch
                {
                }
            }
            return remote;
        }

        // Started at once so it runs alongside the catalog fallback below.
        Task<ImageSource?> localAndRemote = LoadPreferredPngIconsAsync(item, token);
        ImageSource? localIcon = null;
        ImageSource? remote = null;

        // Looks for a card in _allGames with the same Id (ignoring case) that has an icon or image
        // path, and uses that card's cached thumbnail. If there is none, or it yields null, it
        // falls back to the item's own card thumbnail.
        async Task<Microsoft.UI.Xaml.Media.ImageSource?> LoadFallbackAutoCardThumbAsync(GameCardItem it, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(it.Id))
                return null;

            // When the game list is still empty, the stored visibility is applied to the listed
            // games before searching for a matching card.
            if (_allGames.Count == 0)
            {
                try { GameVisibilityService.ApplyPersistedVisibility(GameMgmt.ListGames().Where(static l => !string.IsNullOrWhiteSpace(l.Id))); }
                catch { }
            }

            GameCardItem? peer = _allGames.FirstOrDefault(p => string.Equals(p.Id, it.Id, StringComparison.OrdinalIgnoreCase)
                && (!string.IsNullOrWhiteSpace(p.IconPath) || !string.IsNullOrWhiteSpace(p.ImagePath)));
            if (peer is not null)
            {
                Microsoft.UI.Xaml.Media.ImageSource? fromPeer = await GameCardAssetLoader.GetCachedCardThumbAsync(peer, ct)
                    .ConfigureAwait(true);
                if (fromPeer is not null)
                    return fromPeer;
            }

            return await LoadCardThumbCoalescedAsync(it, ct).ConfigureAwait(true);
        }

        Task<ImageSource?> catalogFallbackTask = LoadFallbackAutoCardThumbAsync(item, token);
        try
        {
            // Waits for both loaders. Failures are ignored here because each task is checked on
            // its own below.
            await Task.WhenAll(localAndRemote, catalogFallbackTask).ConfigureAwait(true);
        }
        catch { }
        // Nothing is applied once the token is cancelled or another game is selected.
        if (token.IsCancellationRequested || _selected?.Id != item.Id)
            return;

        try
        {
            // The catalog/card fallback takes precedence. When it succeeds with an image, the
            // preferred chain's result is neither applied nor cached.
            if (catalogFallbackTask.IsCompletedSuccessfully)
            {
                remote = catalogFallbackTask.Result;
                if (remote is not null)
                {
                    ApplyHeroIconSource(remote);
                    return;
                }
            }
        }
        catch { }

        try
        {
            if (localAndRemote.IsCompletedSuccessfully)
            {
                // Only the preferred chain's image is cached under pngKey, which is the key
                // checked at the start of this method.
                localIcon = localAndRemote.Result;
                if (localIcon is not null)
                    BitmapDecodeHelper.Set(pngKey, localIcon);
            }
        }
        catch { }

        if (localIcon is not null)
        {
            ApplyHeroIconSource(localIcon);
            return;
        }

        // Reached when the chain returned null or did not finish successfully. Awaiting the
        // completed task rethrows its fault, which ends the method. A null result leaves the icon
        // unchanged.
        try
        {
            remote = await localAndRemote.ConfigureAwait(true);
        }
        catch
        {
            return;
        }

        if (remote is not null)
        {
            ApplyHeroIconSource(remote);
            return;
        }
    }

    /// <summary>
    /// Shows one image in both Right_image and the centred HeroGameIcon brush. A null source is
    /// ignored even though the parameter is non-nullable.
    /// </summary>
    private void ApplyHeroIconSource(ImageSource source)
    {
        if (source is null)
            return;
        if (Right_image != null)
            Right_image.Source = source;
        if (HeroGameIcon != null)
        {
            HeroGameIcon.Background = new ImageBrush
            {
                ImageSource = source,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };
        }
    }

    /// <summary>
    /// Returns the first path that is non-blank and exists as a file, checked in argument order, or
    /// null.
    /// </summary>
    private static string? FirstExistingLocalFile(params string?[] paths)
    {
        foreach (string? path in paths)
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path;
        return null;
    }

    /// <summary>
    /// Rebuilds the chip row from scratch on each call. Tokens are split on ';', trimmed, and empty
    /// ones dropped. Each token maps to a short label, and those without a label are skipped. For
    /// example, "mods; beta;;foo" yields the chips MOD and BETA.
    /// </summary>
    private void FillFunctionFlagChips(string functions)
    {
        if (FunctionFlagChips == null) return;
        FunctionFlagChips.Children.Clear();
        foreach (string raw in (functions ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string short_ = FunctionFlagShort(raw);
            if (string.IsNullOrWhiteSpace(short_))
                continue;
            FunctionFlagChips.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderBrush = SwBrush("SwTileBorderBrush", Windows.UI.Color.FromArgb(255, 42, 42, 42)),
                BorderThickness = new Thickness(1),
                Background = SwBrush("SwAccSoftBrush", Windows.UI.Color.FromArgb(255, 22, 22, 22)),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock
                {
                    Text = short_,
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = SwBrush("SwAccHiBrush", Windows.UI.Color.FromArgb(255, 47, 234, 21))
                }
            });
        }
    }

    /// <summary>
    /// Matching ignores case through ToLowerInvariant. Both spellings of "wkrótce" map to SOON. Any
    /// other token, including "new" and "nowe", gets an empty label and therefore no chip.
    /// </summary>
    private static string FunctionFlagShort(string token)
    {
        switch (token.ToLowerInvariant())
        {
            case "mods": return "MOD";
            case "config": return "CFG";
            case "priority": return "PRI";
            case "startuptruapp_options": return "OPT";
            case "startupcommands": return "CMD";
            case "instructions": return "INFO";
            case "nvidiacp": return "NVCP";
            case "choose_monitor": return "MON";
            case "closesteamvr": return "VR";
            case "lodbias": return "LOD";
            case "fivem": return "F5";
            case "minecraft": return "MC";
            case "beta": return "BETA";
            case "cs2": return "CS2";
            case "wkrótce":
            case "wkrotce": return "SOON";
            default: return "";
        }
    }

    /// <summary>
    /// The trial variant opens the purchase flow with the "games_vote" source. The full version
    /// opens the requests window for games.
    /// </summary>
    private void ShowSuggestionListTrial_Click(object sender, RoutedEventArgs e) =>
        TrialUpsellService.OpenPurchase("games_vote", true);

    private void ShowSuggestionList_Click(object sender, RoutedEventArgs e) =>
        RequestsWindow.Open("game");

    /// <summary>
    /// Guards run in this order: admin boot, a selected game, then a risk dialog unless risk
    /// prompts are suppressed. Ticking the dialog's checkbox sets ConfigHolder.SuppressRisk, so
    /// later resets skip the dialog.
    /// </summary>
    private async void ResetPath_Click(object sender, RoutedEventArgs e)
    {
        if (!App.BootAsAdmin)
        {
            PermissionSaysYouShouldntDoThis();
            return;
        }

        if (_selected == null) return;

        if (!lanneren.Core.ConfigHolder.SuppressRisk)
        {
            var (confirmed, checkbox) = await ModernMessageBox.ShowAsync(
                _selected.Name,
                ConfigT("Reset.ConfirmMessage.Default"),
                ModernDialogVariant.Warning,
                ConfigT("Reset.ConfirmButton.Default"),
                AppText("optimize.cancel"),
                showRisk: true,
                riskMode: RiskPolicy.Mode.Write,
                countdownSeconds: 0);
            if (checkbox) lanneren.Core.ConfigHolder.SuppressRisk = true;
            if (!confirmed)
                return;
        }

        // A null return from the progress runner means canceled or failed; any other return counts
        // as success.
        bool resetOk = await RunGConfigWithProgressAsync(
            "reset",
            _selected.Buttons?.ToString()?.Contains("WriteConfigIntoGame", StringComparison.OrdinalIgnoreCase) == true
                ? ConfigT("Status.Reset.Done")
                : "Resetting config...",
            ConfigT("Status.Reset.Done")) != null;
        // A successful reset disables the open-folder button. A successful optimize in
        // SetPath_Click or SetPathSteam_Click enables it again.
        if (resetOk && ConfigOpenFolderBtn != null)
            ConfigOpenFolderBtn.IsEnabled = false;
    }

    /// <summary>
    /// Runs "optimize" under the current restore session id. The start text is the backup status
    /// when the game's Buttons contain WithFilesToCopy, and the optimize status otherwise. The done
    /// status is empty, which still counts as success because only null means failure.
    /// </summary>
    private async void SetPath_Click(object sender, RoutedEventArgs e)
    {
        if (!App.BootAsAdmin)
        {
            PermissionSaysYouShouldntDoThis();
            return;
        }

        if (_selected == null) return;

        if (!RiskPolicy.Confirm(RiskPolicy.Mode.Write, _selected.Name, this, restorePointCreated: false))
            return;

        // pickCancelled stays false here, so ShowGConfigRunSummary always gets to report issues or
        // a failure.
        bool pickCancelled = false;
        bool ok = await RunGConfigWithProgressAsync("optimize", _selected.Buttons?.ToString()?.Contains("WithFilesToCopy", StringComparison.OrdinalIgnoreCase) == true
            ? ConfigT("Status.Config.Backup")
            : ConfigT("Status.Config.Optimize"), "", _configRestoreSessionId) != null;
        ShowGConfigRunSummary(pickCancelled, ok, _configRunSummary);
        if (ok)
        {
            // On success, the trial upsell check runs before the open-folder button is enabled.
            TryShowTrialFirstWinUpsell();
            if (ConfigOpenFolderBtn != null)
                ConfigOpenFolderBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same flow as SetPath_Click, but always shows the Steam optimize status text.
    /// </summary>
    private async void SetPathSteam_Click(object sender, RoutedEventArgs e)
    {
        if (!App.BootAsAdmin)
        {
            PermissionSaysYouShouldntDoThis();
            return;
        }

        if (_selected == null) return;

        if (!RiskPolicy.Confirm(RiskPolicy.Mode.Write, _selected.Name, this, restorePointCreated: false))
            return;

        bool pickCancelled = false;
        bool ok = await RunGConfigWithProgressAsync("optimize", ConfigT("Status.Config.OptimizeSteam"), "", _configRestoreSessionId) != null;
        ShowGConfigRunSummary(pickCancelled, ok, _configRunSummary);
        if (ok)
        {
            TryShowTrialFirstWinUpsell();
            if (ConfigOpenFolderBtn != null)
                ConfigOpenFolderBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// The Steam reset shares ResetPath_Click, including its admin check and risk dialog.
    /// </summary>
    private void ResetPathSteam_Click(object sender, RoutedEventArgs e) => ResetPath_Click(sender, e);

    /// <summary>
    /// Opens the install folder text, falling back to the selected game's Date value and then to an
    /// empty string.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e) =>
        ExplorerFolder.TryOpen(InstallFolder?.Text ?? _selected?.Date ?? "");

    /// <summary>
    /// Runs only in the trial build, and only when the upsell service decides this optimize success
    /// should prompt. The window is deferred and dispatched to the UI thread. Any failure is
    /// ignored.
    /// </summary>
    private void TryShowTrialFirstWinUpsell()
    {
        try
        {
            if (Application.Current is not App app || !app.trialbool)
                return;
            if (!TrialUpsellService.RegisterOptimizeSuccessAndShouldShowUpsell())
                return;
            UpsellDeferralHelper.RunOrDefer(() =>
                UiDispatcher.BeginInvoke(() =>
                    TrialUpsellWindow.ShowAsUpgradeOnly("games", _paywall)));
        }
        catch
        {
            // UI skips when window unavailable
        }
    }

    /// <summary>
    /// A cancelled pick shows nothing. A summary with issues is shown even after a successful run.
    /// Otherwise a message appears only on failure, and a clean success shows nothing here.
    /// </summary>
    private void ShowGConfigRunSummary(bool pickCancelled, bool ok, GConfigRunSummary? sum)
    {
        if (pickCancelled)
            return;
        if (sum != null && sum.HasIssues)
        {
            OptimizeMessageWindow.ShowSummaryOnUi(sum.Format(IsPl()), IsPl() ? "Podsumowanie konfiguracji" : "Config summary");
            return;
        }
        if (!ok)
            OptimizeMessageWindow.ShowOnUi(IsPl()
                ? "Optymalizacja nie dokończyła configu. Uruchom grę choć raz, zmień coś w opcjach i spróbuj ponownie."
                : "Config optimize did not finish. Launch the game once, change a setting, then try again.");
    }

    /// <summary>
    /// True only when a trimmed entry equals the token, ignoring case. "Mods" matches "mods", but
    /// "mods2" does not. A null item, null functions or a blank token give false.
    /// </summary>
    private static bool HasGameFunc(GameCardItem item, string token)
    {
        return !string.IsNullOrWhiteSpace(item?.Functions)
            && !string.IsNullOrWhiteSpace(token)
            && item!.Functions!.Split(';').Any(f => f.Trim().Equals(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts tokens other than the new/soon markers. Unlike the chips, unknown tokens are counted.
    /// For example, "mods;new;config; ;soon" gives 2, because the blank entry is dropped by the
    /// split options.
    /// </summary>
    private static int CountVisibleGameFuncs(string functions)
    {
        int count = 0;
        foreach (string raw in (functions ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string key = raw.ToLowerInvariant();
            if (key == "nowe" || key == "new" || key == "wkrótce" || key == "wkrotce" || key == "soon")
                continue;
            count++;
        }
        return count;
    }

    private void Start_Button_click(object sender, RoutedEventArgs e) => StartSelectedGame();

    private async void RemoveConfigFiles_Click(object sender, RoutedEventArgs e)
    {
        if (!App.BootAsAdmin)
        {
            PermissionSaysYouShouldntDoThis();
            return;
        }

        if (_selected == null) return;

        // The paths come from the selected game, the app, and the install-folder text getter. An
        // empty list ends the action with a message before any dialog.
        List<string> paths = ConfigFilesResetHelper.CollectResetPaths(_selected, AppCurrent, GetInstallFolderText);
        if (paths.Count == 0)
        {
            OptimizeMessageWindow.ShowOnUi(IsPl()
                ? "Nie znaleziono żadnych plików configu do usunięcia dla tej gry."
                : "No config files found to delete for this game.");
            return;
        }

        // The preview lists at most six paths. For example, nine paths show six bullets and then
        // "… and 3 more files".
        string hint = string.Join(Environment.NewLine, paths.Take(6).Select(p => "• " + p));
        if (paths.Count > 6)
            hint += Environment.NewLine + (IsPl() ? $"… oraz jeszcze {paths.Count - 6} pliki" : $"… and {paths.Count - 6} more files");

        const string confirmName = "CONFIG_RESET";
        string prompt = IsPl()
            ? $"Naprawdę usunąć pliki config gotowe w GH nadające do gry?\n\n{hint}\n\n" +
              $"Potwierdź wpisując {confirmName}."
            : $"Really delete the config files ready in GH for this game?\n\n{hint}\n\n" +
              $"Confirm by typing {confirmName}.";

        // The dialog's confirmation field is set to CONFIG_RESET. Anything typed other than that
        // exact text, including cancelling, aborts.
        var (typed, _) = await ModernMessageBox.ShowAsync(
            IsPl() ? "Wyczyść config gry" : "Clear game config",
            prompt,
            ModernDialogVariant.Warning,
            null,
            IsPl() ? "Anuluj" : "Cancel",
            confirmName);
        if (typed != confirmName)
            return;
        // The previewed list is passed as removeOnlyPaths to the "reset-files" action.
        bool resetOk = await RunGConfigWithProgressAsync(
            "reset-files",
            IsPl() ? "Usuwanie plików configu..." : "Deleting config files...",
            IsPl() ? "✅ Usunięto pliki configu" : "✅ Config files deleted",
            removeOnlyPaths: paths) != null;
        if (resetOk && ConfigOpenFolderBtn != null)
            ConfigOpenFolderBtn.IsEnabled = false;
    }

    private void BackupFolderBtn_Click(object sender, RoutedEventArgs e)
    {
        // The folder the config run writes the backups to (Backup\Games\<id>); it is created so
        // Explorer always has something to open.
        string backupDir = lanneren.Services.GConfig.GConfigAppPaths.ResolveBackupFolder(_selected?.Id ?? "", null);
        if (!Directory.Exists(backupDir))
            Directory.CreateDirectory(backupDir);
        ExplorerFolder.TryOpen(backupDir);
    }

    /// <summary>
    /// Runs "backup" without a restore session. The summary is shown, but there is no upsell and no
    /// button change.
    /// </summary>
    private async void BackupConfigBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!App.BootAsAdmin)
        {
            PermissionSaysYouShouldntDoThis();
            return;
        }

        if (_selected == null) return;

        bool pickCancelled = false;
        bool ok = await RunGConfigWithProgressAsync("backup", ConfigT("Status.Config.Backup"), "") != null;
        ShowGConfigRunSummary(pickCancelled, ok, _configRunSummary);
    }

    private void SelectionChange_Priority(object sender, EventArgs e)
    {
        ApplyPriority(ChoosePriority.SelectedIndex);
    }

    private void Priority_Normal_Click(object sender, RoutedEventArgs e) => ApplyPriority(0);
    private void Priority_AboveNormal_Click(object sender, RoutedEventArgs e) => ApplyPriority(1);
    private void Priority_High_Click(object sender, RoutedEventArgs e) => ApplyPriority(2);

    /// <summary>
    /// Index 1 maps to AboveNormal and 2 to High. Any other value, including -1 from a combo with
    /// no selection, maps to Normal. Nothing happens without a selected game that has an Exe.
    /// </summary>
    private void ApplyPriority(int index)
    {
        if (_selected == null || string.IsNullOrWhiteSpace(_selected.Exe))
            return;
        string level = index switch
        {
            1 => "AboveNormal",
            2 => "High",
            _ => "Normal"
        };
        _games.Priority(level, _selected.Exe);
    }

    /// <summary>
    /// Starts the priority read without waiting for it, passing the detail-load token when there is
    /// one and CancellationToken.None otherwise.
    /// </summary>
    private void GetPr_click(object sender, RoutedEventArgs e) => _ = RefreshCurrentPriorityAsync(_detailLoadCts?.Token ?? CancellationToken.None);

    private async void CopyStartupCommands_Click(object sender, RoutedEventArgs e)
    {
        if (!App.BootAsAdmin)
        {
            PermissionSaysYouShouldntDoThis();
            return;
        }

        if (_selected == null) return;

        // Commands are loaded by game Id. A missing or blank set stops the action before any
        // confirmation.
        string? commands = StartupCommandsConfig.LoadForGameId(_selected.Id);
        string? gameName = _selected.Name;
        if (string.IsNullOrWhiteSpace(commands))
        {
            OptimizeMessageWindow.ShowOnUi(IsPl()
                ? "Nie znaleziono Zapisanej Komendy.\n\nW tej grze nie ma Startup Commands do skopiowania."
                : "Saved Command not found.\n\nThis game has no Startup Commands to copy.");
            return;
        }

        var (continueWrite, riskCheckbox) = await ModernMessageBox.ShowAsync(
            gameName ?? _selected.Name,
            AppText("gaming.startup.saved.confirm"),
            ModernDialogVariant.Warning,
            _isPl ? "Kontynuuj zapis" : "Continue save",
            _isPl ? "Anuluj" : "Cancel",
            showRisk: true,
            riskMode: RiskPolicy.Mode.Write,
            countdownSeconds: 0);
        // This checkbox sets RiskPolicy.SuppressRisk, whereas ResetPath_Click sets
        // ConfigHolder.SuppressRisk.
        if (riskCheckbox) RiskPolicy.SuppressRisk = true;
        if (!continueWrite)
            return;

        // The target file is resolved from the game name and the location chosen in ChooseLocIn. A
        // blank result means no save path, and the user is asked to set the path first.
        string? target = await StartupCommandsConfig.ResolveStartupCommandsPathAsync(_selected.Name!, ChooseLocIn.SelectedText);

        if (string.IsNullOrWhiteSpace(target))
        {
            OptimizeMessageWindow.ShowOnUi(IsPl()
                ? "Nie znaleziono path zapisuu.\n\nUstaw Set Path dla configu gry, a potem spróbuj ponownie."
                : "Save path not found.\n\nSet the game's Set Path first, then try again.");
            return;
        }

        try
        {
            // A write failure is caught and its message shown, so the handler does not throw.
            await StartupCommandsConfig.SaveCommandsToTargetAsync(target, commands);
            OptimizeMessageWindow.ShowOnUi(IsPl()
                ? "Komendy zapisane pomyślnie."
                : "Commands saved successfully.");
        }
        catch (Exception ex)
        {
            OptimizeMessageWindow.ShowOnUi(IsPl()
                ? $"Nie udało się zapisać komend: {ex.Message}"
                : $"Failed to save commands: {ex.Message}");
        }
    }

    /// <summary>
    /// Saves, keyed by game name, only the part before the first ':' of the combo text, which is
    /// the monitor number. For example, "2: 1920x1080 @ 1920,0" stores "2". Skipped while
    /// LoadMonitorCombo is filling the combo.
    /// </summary>
    private void Choose_Startup_monitor(object sender, EventArgs e)
    {
        if (_suppressMonitorSave || string.IsNullOrWhiteSpace(Choose_start_monitor?.SelectedText) || _selected == null)
            return;
        string preferred = Choose_start_monitor.SelectedText.Split(':', StringSplitOptions.TrimEntries)[0];
        if (!string.IsNullOrWhiteSpace(preferred))
            _startMonitor.SetMonitorStart(_selected.Name ?? "", preferred);
    }

    private async void ChooseMonitor_Click(object sender, RoutedEventArgs e)
    {
        if (!App.BootAsAdmin)
        {
            PermissionSaysYouShouldntDoThis();
            return;
        }

        if (_selected == null) return;

        // A config location must be chosen first, because the monitor is written into that file.
        if (string.IsNullOrWhiteSpace(ChooseLocIn?.SelectedText))
        {
            OptimizeMessageWindow.ShowOnUi(ConfigT("ChooseMonitor.SetPathFirst"));
            return;
        }

        string? target = await StartupCommandsConfig.ResolveStartupCommandsPathAsync(_selected!.Name!, ChooseLocIn.SelectedText);
        if (string.IsNullOrWhiteSpace(target))
        {
            OptimizeMessageWindow.ShowOnUi(ConfigT("ChooseMonitor.PathMissing"));
            return;
        }

        // Uses Content when SelectedText is null, and keeps only the text before ':'.
        string clean = (Choose_start_monitor?.SelectedText ?? Choose_start_monitor?.Content?.ToString() ?? "")
            .Split(':', StringSplitOptions.TrimEntries)[0];
        string display = TrayDisplayHelper.DisplayNameFromDeviceOrSelection(clean);
        // An empty display name means the selection could not be mapped to a display, so the user
        // is asked to pick one.
        if (display is "")
        {
            OptimizeMessageWindow.ShowOnUi(ConfigT("ChooseMonitor.SelectFirst"));
            return;
        }

        if (!await ConfigRiskPolicy.ConfirmConfigWriteAsync(GameDisplayName(_selected), target, this))
            return;

        try
        {
            await StartupCommandsConfig.ApplyMonitorToTargetAsync(target, display);
            OptimizeMessageWindow.ShowOnUi(ConfigT("ChooseMonitor.Applied", display));
            // The paid-config counter is recorded on each successful write. The upsell is shown
            // only when it returns true.
            if (_paywall.RecordPaidConfig())
            {
                UpsellDeferralHelper.RunOrDefer(() =>
                    UiDispatcher.BeginInvoke(() =>
                        TrialUpsellWindow.ShowAsUpgradeOnly("games", _paywall)));
            }
        }
        catch (Exception ex)
        {
            OptimizeMessageWindow.ShowOnUi(IsPl()
                ? $"Nie udało się zapisać ekranu: {ex.Message}"
                : $"Failed to save monitor setting: {ex.Message}");
        }
    }

    /// <summary>The game's config files on this PC: the places startup commands and the start monitor are written to.</summary>
    private async void LoadChooseLocIn(GameCardItem game)
    {
        if (ChooseLocIn == null) return;
        // The list is awaited before the items are cleared, so the old entries stay visible until
        // the new ones arrive.
        List<string> files = await _games.ListCfgFilesBorders(game);
        ChooseLocIn.ClearItems();
        foreach (string file in files)
            ChooseLocIn.AddItem(file);
    }

    private void LoadMonitorCombo(string gameName)
    {
        if (Choose_start_monitor == null) return;
        // The flag stops SetSelectedIndex(raise: true) from saving the saved monitor straight back
        // through Choose_Startup_monitor. finally clears it even on the early return.
        _suppressMonitorSave = true;
        try
        {
            Choose_start_monitor.ClearItems();
            foreach (string desc in GetMonitorDescriptions())
                Choose_start_monitor.AddItem(desc);
            // "no" means nothing is saved for this game, and the combo is left with no selection.
            string saved = _startMonitor.CheckMonitorStart(gameName);
            if (saved != "no")
            {
                for (int i = 0; i < Choose_start_monitor.ItemCount; i++)
                {
                    string text = Choose_start_monitor.GetText(i);
                    // Compares the number before ':' with the saved value, the same prefix
                    // Choose_Startup_monitor stores.
                    string cleanPrefix = text.Split(':')[0].Trim();
                    if (cleanPrefix == saved)
                    {
                        Choose_start_monitor.SetSelectedIndex(i, raise: true);
                        return;
                    }
                }
            }
        }
        finally
        {
            _suppressMonitorSave = false;
        }
    }

    /// <summary>
    /// Builds one line per monitor, such as "1: 2560x1440 @ 0,0" with a primary-monitor label
    /// appended. Trim removes the trailing space on monitors that are not primary.
    /// </summary>
    private static string[] GetMonitorDescriptions()
    {
        var mons = TrayDisplayHelper.GetMonitors();
        var items = new List<string>(mons.Count);
        foreach (TrayDisplayHelper.MonitorInfo info in mons)
        {
            string primary = info.IsPrimary ? "(Monitor główny)" : "";
            items.Add($"{info.Index1Based}: {info.Bounds.Width}x{info.Bounds.Height} @ {info.Bounds.X},{info.Bounds.Y} {primary}".Trim());
        }
        return items.ToArray();
    }

    private void Closing_steam_vr_after_start_click(object sender, RoutedEventArgs e)
    {
        // Like the monitor combo, the switch is ignored while _suppressSteamVrSave is set, and its
        // state is saved by game name.
        if (_suppressSteamVrSave || _selected == null || SteamVR_close == null)
            return;
        _startMonitor.SetSteamVRStart(_selected.Name ?? "", SteamVR_close.IsOn);
    }

    /// <summary>
    /// Runs optimize/reset in background and shows live status text (no modal blocking).
    /// </summary>
    private async Task<string?> RunGConfigWithProgressAsync(
        string action,
        string startStatus,
        string doneStatus,
        string? restoreSessionId = null,
        IReadOnlyList<string>? removeOnlyPaths = null)
    {
        // The progress UI is shown before any work starts, with the bar at 6 and the pulse
        // animation running.
        if (HeroProgressIndicator != null)
            HeroProgressIndicator.IsActive = true;
        if (GConfigProgressBar != null)
        {
            GConfigProgressWrap!.Visibility = Visibility.Visible;
            GConfigProgressBar.Value = 6;
            GConfigProgressPulse?.Begin();
        }
        if (GConfigStatusText != null)
        {
            GConfigStatusText.Text = startStatus;
            GConfigStatusRow!.Visibility = Visibility.Visible;
        }
        // Yielding to the dispatcher and then Task.Yield lets the progress UI render before the
        // clipboard read and the background run.
        await AwaitUiDispatcherYieldAsync().ConfigureAwait(true);
        await Task.Yield();

        // The clipboard snapshot is taken before the run so that afterwards any change made during
        // it can be detected and cleaned.
        string? clipboardSnap = await UiClipboardCapture.TryGetClipboardTextAsync().ConfigureAwait(true);

        // The staging statics hold the game id and action for the run. finally resets both to
        // null.
        SwConfigStaging.CurrentGameId = _selected?.Id;
        SwConfigStaging.CurrentConfigAction = string.IsNullOrWhiteSpace(action) ? "unknown" : action.Trim();
        var sw = Stopwatch.StartNew();
        ConfigProgressEngine.Start();
        int hb = 0;
        // Linked to the detail-load token: cancelling that token cancels the wait loop below,
        // which ends in the OperationCanceledException branch.
        CancellationTokenSource? flowCts = CancellationTokenSource.CreateLinkedTokenSource(_detailLoadCts?.Token ?? CancellationToken.None);
        // A fresh summary for each run. Callers read _configRunSummary after this method returns
        // to show issues.
        _configRunSummary = new GConfigRunSummary();
        string result = "";
        bool done = false;
        try
        {
            await Task.Run(async () =>
            {
                // _global_variable holds the selected game while RunGConfigAsync runs on the pool
                // thread, and is reset to an empty item even if the run throws.
                _global_variable = _selected;
                try
                {
                    result = await RunGConfigAsync(
                        action,
                        startStatus,
                        sw,
                        hb,
                        s => UiDispatcher.BeginInvoke(() => SetActionStatus(s)),
                        restoreSessionId,
                        _configRunSummary,
                        removeOnlyPaths);
                }
                finally
                {
                    _global_variable = new GameCardItem();
                }
            }).ConfigureAwait(true);

            await AwaitUiDispatcherYieldAsync().ConfigureAwait(true);

            if (HeroConfigOptimizeBtn != null)
                ConfigOpenFolderBtn!.IsEnabled = true;

            string folderForPaths = InstallFolder?.Text ?? _selected?.Date ?? "";
            var pathsPurge = new GameConfigPathsPurgeService(
                App.BootAsAdmin,
                AppCurrent,
                _selected,
                _isPl,
                folderForPaths);

            // After optimize or config, all backups are restored through the purge service. For
            // other actions, if the clipboard changed during the run, its new text is sanitised
            // against the snapshot and written back.
            if (action is "optimize" or "config")
            {
                await pathsPurge.RestoreAllBackupsAsync().ConfigureAwait(true);
            }
            else if (clipboardSnap != null)
            {
                await Task.Run(async () =>
                {
                    string? now = await UiClipboardCapture.TryGetClipboardTextAsync().ConfigureAwait(false);
                    if (now != null && now != clipboardSnap)
                    {
                        string? st = await GameConfigPostUpdateClearService.SanitizeClipboardSessionNoiseAsync(
                            now, clipboardSnap).ConfigureAwait(false);
                        await UiClipboardCapture.TrySetClipboardTextAsync(st).ConfigureAwait(false);
                    }
                }).ConfigureAwait(true);
            }

            // Waits about 4 seconds in 450 ms steps, checking the token before each step so a
            // cancel ends the wait early.
            var restoreTick = Stopwatch.StartNew();
            while (restoreTick.ElapsedMilliseconds < 4000)
            {
                flowCts?.Token.ThrowIfCancellationRequested();
                await Task.Delay(450).ConfigureAwait(true);
                await AwaitUiDispatcherYieldAsync().ConfigureAwait(true);
            }

            // Only an answer starting with ConfigOptimized or BackupDone is done (as the main optimize
            // reads it); ConfigFailed, BackupFailed, InspectError or no answer show the failure.
            done = result.StartsWith("ConfigOptimized", StringComparison.OrdinalIgnoreCase) || result.StartsWith("BackupDone", StringComparison.OrdinalIgnoreCase);
            // Status precedence: done text, then "Canceled" if the summary was marked cancelled,
            // then "Failed".
            SetActionStatus(done ? doneStatus : _configRunSummary.Canceled ? (_isPl ? "Anulowano." : "Canceled.") : (_isPl ? "Nie udało się" : "Failed"));
            try
            {
                // The moderator scan is scheduled after every completed run. A failure to schedule
                // is ignored.
                ModeratorScanInlineHost.ScheduleIfEnabled(
                    _selected,
                    _isPl,
                    this,
                    (s, m) => UiDispatcher.BeginInvoke(() => SetActionStatus(s)));
            }
            catch
            {
            }
        }
        catch (OperationCanceledException)
        {
            SetActionStatus(_isPl ? "Anulowano." : "Canceled.");
            _configRunSummary.Add(ConfigT("ConfigSummary.Canceled"));
            // On cancel, backups are restored only when the app booted as admin.
            if (App.BootAsAdmin && flowCts != null)
            {
                try
                {
                    var pathsPurge = new GameConfigPathsPurgeService(
                        App.BootAsAdmin,
                        AppCurrent,
                        _selected,
                        _isPl,
                        InstallFolder?.Text ?? _selected?.Date ?? "");
                    await pathsPurge.RestoreAllBackupsAsync().ConfigureAwait(true);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // The exception message replaces "{0}" in the localized template. The summary receives
            // the template and the message separately.
            SetActionStatus((ConfigT("ConfigSummary.Exception")).Replace("{0}", ex.Message));
            _configRunSummary.Add(ConfigT("ConfigSummary.Exception"), ex.Message);
        }
        finally
        {
            // Clean-up runs on every path. It stops the progress UI, disposes the token source,
            // clears the staging statics, and clears the app's clipboard content on a background
            // task.
            ConfigProgressEngine.Stop();
            GConfigProgressPulse?.Stop();
            if (HeroProgressIndicator != null)
                HeroProgressIndicator.IsActive = false;
            flowCts?.Dispose();
            SwConfigStaging.CurrentGameId = null;
            SwConfigStaging.CurrentConfigAction = null;
            _ = Task.Run(UiClipboardCapture.ClearAppContent);
            try
            {
                await AwaitUiDispatcherYieldAsync().ConfigureAwait(true);
                // The optimize button is enabled again only when a game with an Id is selected and
                // RiskPolicy does not block runs.
                if (HeroConfigOptimizeBtn != null)
                    HeroConfigOptimizeBtn.IsEnabled = !string.IsNullOrWhiteSpace(_selected?.Id) && !RiskPolicy.RunBlocked;
                ConfigOptimizeButtonState.Refresh(_selected, folder: InstallFolder?.Text ?? _selected?.Date ?? "");
            }
            catch { }
        }

        // The active restore tracking is cleared only when it belongs to the current game and the
        // action was optimize, config or retest.
        if (_activeRestoreGameId == _selected?.Id)
        {
            if (action is "optimize" or "config" or "retest")
            {
                _activeRestoreGameId = null;
                _activeRestorePath = null;
                _activeRestoreSessionId = null;
            }
        }
        // Success is signalled by returning doneStatus, which may be empty; a cancel or a failure
        // returns null; callers test only for null.
        return done ? doneStatus : null;
    }

    private void NPI_Version_Save_Setting(object sender, EventArgs e)
    {
        // Nothing is saved when there is no combo or no selection (index -1). Otherwise the index
        // and its version are stored together.
        if (ChooseNPIversion == null || ChooseNPIversion.SelectedIndex < 0)
            return;
        NvidiaNpiCatalog.SaveSelection(
            ChooseNPIversion.SelectedIndex,
            NvidiaNpiCatalog.GetSelectedVersion(ChooseNPIversion));
    }

    private async void LodBias_On_Click(object sender, RoutedEventArgs e)
    {
        // When RiskPolicy blocks this, a read-mode notice is shown and no setting is applied.
        if (RiskPolicy.ShouldBlockForSkala())
        {
            await ModernMessageBox.ShowAsync(
                _selected?.Name ?? "NVIDIA",
                AppText("gaming.risk.skala.blocked"),
                ModernDialogVariant.Warning,
                null,
                AppText("nav.close"),
                showRisk: true,
                riskMode: RiskPolicy.Mode.Read,
                countdownSeconds: 0);
            return;
        }

        // State changes only if the apply succeeds. The stored mode is clamped to 0–6, so an index
        // of 9 is stored as 6 and -2 as 0.
        if (!await NvidiaNpi.ApplyLodBiasAsync(NvidiaNpi.GetLodBiasOnPath, true)) return;
        _lodBiasEnabled = true;
        _lodBiasAppliedMode = Math.Clamp(_lodBiasModeIndex, 0, 6);
        UpdateLodBiasActions();
    }

    private async void LodBias_Off_Click(object sender, RoutedEventArgs e)
    {
        if (RiskPolicy.ShouldBlockForSkala())
        {
            await ModernMessageBox.ShowAsync(
                _selected?.Name ?? "NVIDIA",
                AppText("gaming.risk.skala.blocked"),
                ModernDialogVariant.Warning,
                null,
                AppText("nav.close"),
                showRisk: true,
                riskMode: RiskPolicy.Mode.Read,
                countdownSeconds: 0);
            return;
        }

        // Turning it off marks no mode as applied, using -1.
        if (!await NvidiaNpi.ApplyLodBiasAsync(NvidiaNpi.GetLodBiasOffPath, false)) return;
        _lodBiasEnabled = false;
        _lodBiasAppliedMode = -1;
        UpdateLodBiasActions();
    }

    private async void CS2_config_file_data_TextChanged(object sender, RoutedEventArgs e)
    {
        // _loadingCs2 suppresses saves while the editor text is filled programmatically, so
        // loading a game never writes its config back.
        if (_loadingCs2 || _selected == null) return;
        // Only the game whose Id equals the CS2 manifest directory id owns this editor; other
        // selections never save here. The text goes back to the file the editor was loaded from.
        if (CS2_config_file_data == null || _selected?.Id != Cs2RepoManifest.GameDirectoryId || string.IsNullOrEmpty(_lastCfgPath)) return;
        // Every carriage return in the editor text becomes a CRLF pair in the file written back.
        await File.WriteAllTextAsync(_lastCfgPath, Cs2EditorText().Replace("\r", "\r\n"));

        // Each save increments the generation, so only the latest save's delayed callbacks change
        // the status.
        int gen = ++_cs2SaveStatusGeneration;
        StartCs2SaveCountdown();
        ShowCs2Saved(gen);
    }

    /// <summary>
    /// Shows an amber "Saving in …" status due one second from now, with the icon hidden. The 100
    /// ms timer is created once and reused. The first tick is called directly so the text appears
    /// at once.
    /// </summary>
    private void StartCs2SaveCountdown()
    {
        if (Cs2SaveStatus == null)
            return;

        _cs2SaveDueAtUtc = DateTime.UtcNow.AddMilliseconds(1000);
        Cs2SaveStatusIcon!.Visibility = Visibility.Collapsed;
        Cs2SaveStatus!.Visibility = Visibility.Visible;
        Cs2SaveStatus.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            Windows.UI.Color.FromArgb(255, 224, 176, 107));

        if (_cs2SaveCountdownTimer == null)
        {
            _cs2SaveCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _cs2SaveCountdownTimer.Tick += (_, _) => TickCs2SaveCountdown();
        }
        _cs2SaveCountdownTimer.Start();
        TickCs2SaveCountdown();
    }

    private void TickCs2SaveCountdown()
    {
        if (Cs2SaveStatus == null) return;
        // The remaining time is shown with one decimal, for example 0.73 s as "0.7s". At 0.05 s or
        // less the timer stops and the text is left for ShowCs2Saved to replace.
        double sec = (_cs2SaveDueAtUtc - DateTime.UtcNow).TotalSeconds;
        if (sec <= 0.05)
        {
            _cs2SaveCountdownTimer?.Stop();
            return;
        }

        bool pl = IsPl();
        Cs2SaveStatus.Text = (pl ? "Zapis za " : "Saving in ") + sec.ToString("0.0") + "s";
    }

    /// <summary>
    /// After one second, on the UI thread, shows a green "Saved" and hides the status 900 ms later.
    /// Each step checks the generation first. For example, with two saves 300 ms apart, the first
    /// save's callbacks see generation 1 ≠ 2 and do nothing, so only the second save shows "Saved".
    /// </summary>
    private async void ShowCs2Saved(int gen)
    {
        await Task.Delay(1000);
        UiDispatcher.BeginInvoke(() =>
        {
            if (gen != _cs2SaveStatusGeneration || Cs2SaveStatus == null)
                return;
            _cs2SaveCountdownTimer?.Stop();
            bool pl = IsPl();
            Cs2SaveStatus.Text = pl ? "Zapisano" : "Saved";
            Cs2SaveStatus.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 47, 234, 21));

            _ = Task.Delay(900).ContinueWith(_ => UiDispatcher.BeginInvoke(() =>
            {
                if (gen != _cs2SaveStatusGeneration || Cs2SaveStatus == null)
                    return;
                Cs2SaveStatusIcon!.Visibility = Visibility.Collapsed;
                Cs2SaveStatus.Visibility = Visibility.Collapsed;
            }));
        });
    }
}
