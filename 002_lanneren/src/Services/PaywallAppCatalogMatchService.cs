/*
 * Builds the list of catalog games that look installed on this machine, then fills in icon paths
 * for them. BuildMatchResultAsync loads the catalog, preferring a fresh disk cache and otherwise
 * trying a network warm-up first. It merges installed-program names into the App's list, then
 * checks each entry on a thread-pool thread, dropping repeated names and sorting the result.
 * WarmIconsForMatchedAppsAsync fetches every icon at the same time and sets ImagePath on the UI
 * thread. Cancellation is rethrown; any other failure only skips that entry or icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Models;

namespace lanneren.Services;

/// <summary>Matches games from the public catalog against installed titles.</summary>
public static partial class PaywallAppCatalogMatchService
{
    /// <summary>No heavy work on the UI thread — catalog + disk I/O off-thread first.</summary>
    public static async Task<PaywallAppCatalogMatch> BuildMatchResultAsync(
        App? app,
        CancellationToken cancellationToken = default)
    {
        if (app is null)
            return new PaywallAppCatalogMatch();

        // An empty catalog returns an empty result before any installed-program scan is made.
        var entries = await LoadCatalogAsync(app, cancellationToken).ConfigureAwait(false);
        if (entries.Count == 0)
            return new PaywallAppCatalogMatch();

        // Done once, before the loop, so the App's installed-program list is already merged when
        // entries are checked.
        await EnsureInstalledProgramsMergedAsync(app, cancellationToken).ConfigureAwait(false);

        var optimize = new optimizeGames();
        var matched = new List<PaywallMatchedApp>();
        // Case-insensitive, so "Foo" and "foo" count as one game and the first installed one is
        // kept.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (entry is null || string.IsNullOrWhiteSpace(entry.Name))
                continue;

            try
            {
                // A missing Exe is passed as an empty string. The token only stops the work from
                // starting; a check already running is not interrupted.
                var exe = await Task.Run(
                    () => optimize.FindIfGameIsInstalled(entry.Name, entry.Exe ?? string.Empty),
                    cancellationToken).ConfigureAwait(false);
                // A blank result or the literal "no" in any case means the game is not installed.
                if (string.IsNullOrWhiteSpace(exe) || string.Equals(exe, "no", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The name is recorded only after an install hit, so a same-named later entry is
                // still tried when the first one was not found.
                if (!seenNames.Add(entry.Name))
                    continue;

                matched.Add(new PaywallMatchedApp
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    ImageUrl = entry.ImageUrl,
                    BannerUrl = entry.BannerUrl,
                    ImagePath = entry.ImageUrl,
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller; every other exception drops just this
                // entry.
                throw;
            }
            catch
            {
                /* skip app */
            }
        }

        // Ordered by name ignoring case, e.g. "apex" sorts before "Zelda".
        matched.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return new PaywallAppCatalogMatch { MatchedApps = matched };
    }

    /// <summary>Populates <see cref="PaywallMatchedApp.ImagePath"/> for each matched app.</summary>
    public static async Task WarmIconsForMatchedAppsAsync(
        IEnumerable<PaywallMatchedApp> apps,
        string mainFolder)
    {
        if (apps == null || string.IsNullOrWhiteSpace(mainFolder))
            return;

        var tasks = new List<Task>();
        foreach (var item in apps)
        {
            if (item != null)
                tasks.Add(LoadOneIconPathAsync(item, mainFolder));
        }

        // LoadOneIconPathAsync swallows its own errors, so one failed icon does not fault WhenAll.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private static async Task LoadOneIconPathAsync(PaywallMatchedApp item, string mainFolder)
    {
        try
        {
            var id = item.Id ?? "";
            if (string.IsNullOrWhiteSpace(id))
                return;

            var url = item.ImageUrl ?? "";
            var path = await Task.Run(() =>
                RemoteImageHelper.EnsureLocalAppIcon(mainFolder, id, url, preferFastProviders: true))
                .ConfigureAwait(false);

            // Falls back to the remote URL; if both are blank, ImagePath keeps its old value.
            if (string.IsNullOrWhiteSpace(path))
                path = url;
            if (string.IsNullOrWhiteSpace(path))
                return;

            // ImagePath is set directly when already on the UI thread, otherwise through Invoke.
            if (UiDispatcher.CheckAccess())
                item.ImagePath = path;
            else
                UiDispatcher.Invoke(() => item.ImagePath = path);
        }
        catch
        {
            /* skip */
        }
    }

    /// <summary>
    /// Scans installed programs off-thread, then merges the cached display names into the app's list on the UI thread.
    /// </summary>
    private static async Task EnsureInstalledProgramsMergedAsync(
        App app,
        CancellationToken cancellationToken)
    {
        // The return value is discarded; Merge reads the scanner's cached display names
        // afterwards.
        await Task.Run(() => InstalledAppScanner.GetInstalledApplications(), cancellationToken).ConfigureAwait(false);

        void Merge()
        {
            var names = new HashSet<string>(app.InstalledProgramsDataList ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var name in InstalledAppScanner.GetCachedDisplayNames())
                names.Add(name);
            // Replaces the list with the union of old and scanned names, without case-insensitive
            // duplicates.
            app.InstalledProgramsDataList = names.ToList();
        }

        try
        {
            if (UiDispatcher.CheckAccess())
                Merge();
            else
                UiDispatcher.Invoke(Merge);
        }
        catch
        {
            // If dispatching throws, the merge runs on the current thread instead.
            Merge();
        }
    }

    /// <summary>
    /// Loads from disk cache first (instant). Fetches from network only on cold start / stale cache.
    /// </summary>
    private static async Task<IReadOnlyList<AppCatalogLiteEntry>> LoadCatalogAsync(
        App app,
        CancellationToken cancellationToken)
    {
        var disk = AppCatalogLiteCache.TryLoad();
        // A non-empty, fresh cache returns at once with no network call.
        if (disk.HasApps && !disk.IsStale(AppCatalogLiteCache.DefaultMaxAge))
            return disk.Apps!;

        try
        {
            await app.WarmAppCatalogLiteForPaywallAsync().ConfigureAwait(false);
        }
        catch
        {
            /* network failed, stale disk cache is still better than nothing */
        }

        // Reloaded after the warm-up attempt; a stale but non-empty cache is still used when the
        // warm-up failed.
        disk = AppCatalogLiteCache.TryLoad();
        if (disk.HasApps)
            return disk.Apps!;

        // Reached only when nothing loaded; cancellation throws here, otherwise the caller sees an
        // empty catalog.
        cancellationToken.ThrowIfCancellationRequested();
        return Array.Empty<AppCatalogLiteEntry>();
    }
}
