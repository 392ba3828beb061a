/*
 * Finds which catalog games are installed on this PC and reports them for the paywall window. The
 * catalog comes from the lite cache, then from a warmed-up cache, then from the in-memory game
 * list, then from the full list cache. Installed-program names from the scanner are merged into
 * the app before any entry is checked. Each entry is checked on a background thread. Each match
 * goes to a callback on the UI thread as soon as it is found, and its tile image is then resolved
 * without being awaited. All UI-bound work goes through InvokeOnUiAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Services;

public static partial class PaywallCatalogMatchService
{
    /// <summary>
    /// Collects every match from the incremental scan into one list, then orders it with ResultSort
    /// before wrapping it.
    /// </summary>
    public static async Task<PaywallCatalogMatch> MatchAsync(App app, CancellationToken cancellationToken)
    {
        var matched = new List<PaywallMatchedGame>();
        await ScanIncrementalAsync(app, matched.Add, cancellationToken).ConfigureAwait(false);
        ResultSort(matched);
        return new PaywallCatalogMatch { MatchedGames = matched };
    }

    public static async Task ScanIncrementalAsync(
        App app,
        Action<PaywallMatchedGame> onMatch,
        CancellationToken cancellationToken)
    {
        // A null app or callback, or an empty catalog, ends the scan quietly with no matches.
        if (app == null || onMatch == null) return;

        var catalog = await LoadCatalogAsync(app, cancellationToken).ConfigureAwait(false);
        if (catalog == null || catalog.Count == 0) return;

        await EnsureInstalledProgramsMergedAsync(app, cancellationToken).ConfigureAwait(false);

        var opt = new Engine.optimizeGames();
        // Deduplicates by name, ignoring case, so entries "Doom" and "DOOM" produce only the first
        // match.
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in catalog)
        {
            // Cancellation is checked per entry and rethrown below, while any other failure only
            // skips that entry.
            cancellationToken.ThrowIfCancellationRequested();
            if (entry == null || string.IsNullOrWhiteSpace(entry.Name)) continue;

            try
            {
                var path = await Task.Run(() => opt.FindIfGameIsInstalled(entry.Name, entry.Exe ?? string.Empty), cancellationToken).ConfigureAwait(false);
                if (!IsInstalledOnPc(path)) continue;
                // The name is recorded only after the install check passes, so an uninstalled
                // duplicate does not block a later installed one.
                if (!emitted.Add(entry.Name)) continue;

                // BannerUrl falls back to ImageUrl, and ImagePath starts with that same URL until
                // a local path replaces it.
                var game = new PaywallMatchedGame
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    ImageUrl = entry.ImageUrl,
                    BannerUrl = !string.IsNullOrWhiteSpace(entry.BannerUrl) ? entry.BannerUrl : entry.ImageUrl,
                    ImagePath = !string.IsNullOrWhiteSpace(entry.BannerUrl) ? entry.BannerUrl : entry.ImageUrl,
                };

                await InvokeOnUiAsync(() => onMatch(game)).ConfigureAwait(false);
                // Not awaited; LoadOneImagePathAsync swallows its own errors, so the scan goes on
                // while the image resolves.
                _ = LoadOneImagePathAsync(game, app.mainfolderofapp, opt);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Hero art for the paywall window.
    /// </summary>
    public static async Task LoadHeroImagesAsync(
        System.Collections.Generic.IEnumerable<PaywallMatchedGame> games,
        string mainFolder)
    {
        // Does nothing for a null sequence or a blank folder, and loads all images in parallel
        // with one shared engine instance.
        if (games == null || string.IsNullOrWhiteSpace(mainFolder))
            return;

        var tasks = new List<Task>();
        var opt = new Engine.optimizeGames();
        foreach (var game in games)
        {
            if (game != null)
                tasks.Add(LoadOneImagePathAsync(game, mainFolder, opt));
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Failures are swallowed, and a blank result leaves the current ImagePath in place.
    /// </summary>
    private static async Task LoadOneImagePathAsync(
        PaywallMatchedGame game,
        string mainFolder,
        Engine.optimizeGames opt)
    {
        try
        {
            var path = await Task.Run(() => ResolveTileImagePath(game, mainFolder, opt)).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(path)) return;
            // The property is set on the UI thread because the game object is already shown there.
            await InvokeOnUiAsync(() => game.ImagePath = path).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The fallback is passed as a delegate, so the engine banner lookup runs only if the helper
    /// invokes it.
    /// </summary>
    private static string ResolveTileImagePath(PaywallMatchedGame game, string mainFolder, Engine.optimizeGames opt) =>
        RemoteImageHelper.ResolveLocalBanner(
            game.Name,
            game.ImagePath,
            appendChrome: false,
            preferred: !string.IsNullOrWhiteSpace(game.BannerUrl) ? game.BannerUrl : game.ImageUrl,
            getFallback: () => opt.GetBannerUrl(game.Name, mainFolder),
            mainFolder: mainFolder,
            gameName: game.Name
        );

    /// <summary>Catalog metadata only.</summary>
    private static async Task<System.Collections.Generic.IReadOnlyList<Engine.Management.GameCatalogLiteEntry>> LoadCatalogAsync(
        App app,
        CancellationToken cancellationToken)
    {
        // A fresh cache with games is returned at once, which skips the warm-up.
        var cached = Engine.Management.GameCatalogLiteCache.TryLoad();
        if (cached.HasGames && !cached.IsStale(Engine.Management.GameCatalogLiteCache.DefaultMaxAge))
            return cached.Games;

        try
        {
            // A warm-up failure is ignored, because the cache is read again next.
            await app.WarmGameCatalogLiteForPaywallAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        cached = Engine.Management.GameCatalogLiteCache.TryLoad();
        // After the warm-up, a stale cache is still accepted as long as it has games.
        if (cached.HasGames)
            return cached.Games;

        cancellationToken.ThrowIfCancellationRequested();
        if (app.gamelist != null && app.gamelist.Length > 0)
            return ParseLiteFromFullList(app.gamelist);

        var full = Engine.Management.GameListCache.TryLoad();
        if (full.HasGames)
            return ParseLiteFromFullList(full.Games);

        return Array.Empty<Engine.Management.GameCatalogLiteEntry>();
    }

    /// <summary>
    /// Each line is pipe-separated with at least six fields: 0 is the id, 1 the name, 3 the image,
    /// 5 the exe and optional 6 the banner. For "7|Foo|x|img.png|y|\"foo.exe\"" this gives Exe
    /// foo.exe and an empty banner. Lines with a blank name or exe, or an exe of "None", are
    /// skipped.
    /// </summary>
    private static List<Engine.Management.GameCatalogLiteEntry> ParseLiteFromFullList(string[] lines)
    {
        var entries = new List<Engine.Management.GameCatalogLiteEntry>();
        if (lines == null) return entries;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parts = line.Split(new[] { '|' }, StringSplitOptions.None);
            if (parts.Length < 6) continue;

            var id = parts[0].Trim();
            var name = parts[1].Trim();
            var exe = parts[5].Trim().Trim('"');
            var image = parts[3].Trim();
            var banner = parts.Length > 6 ? parts[6].Trim().Trim('"') : "";
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(exe)) continue;
            if (exe.Equals("None", StringComparison.OrdinalIgnoreCase)) continue;

            entries.Add(new Engine.Management.GameCatalogLiteEntry
            {
                Id = id,
                Name = name,
                Exe = exe,
                ImageUrl = image,
                BannerUrl = banner,
            });
        }

        return entries;
    }

    private static async Task EnsureInstalledProgramsMergedAsync(App app, CancellationToken cancellationToken)
    {
        // The return value is discarded; the scan runs off the UI thread before the merge reads
        // GetCachedDisplayNames.
        await Task.Run(() => InstalledAppScanner.GetInstalledApplications(), cancellationToken)
            .ConfigureAwait(false);

        await InvokeOnUiAsync(() => MergeScannerIntoInstalledProgramsList(app)).ConfigureAwait(false);
    }

    private static void MergeScannerIntoInstalledProgramsList(App app)
    {
        if (app == null)
            return;

        // Takes a case-insensitive union with a null list treated as empty, so names differing
        // only by case collapse to one, and the rebuilt list's order comes from the set.
        var merged = new HashSet<string>(app.InstalledProgramsDataList ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var name in InstalledAppScanner.GetCachedDisplayNames())
            merged.Add(name);

        app.InstalledProgramsDataList = merged.ToList();
    }

    private static Task InvokeOnUiAsync(Action action)
    {
        if (action == null)
            return Task.CompletedTask;

        // On the UI thread the action runs inline and any exception propagates directly to the
        // caller.
        if (Core.Compat.UiDispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inside the
        // dispatcher callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            Core.Compat.UiDispatcher.BeginInvoke(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
        }
        catch (Exception ex)
        {
            // A failure to queue the work faults the returned task rather than throwing from here.
            tcs.TrySetException(ex);
        }

        return tcs.Task;
    }
}
