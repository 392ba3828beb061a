/*
 * Loads the home view's installed-game cards, keeps its health status current and handles the
 * optimize and mobile-server buttons. LoadFoundGamesAsync reads game lines from the cache, or from
 * the app's list when the cache is empty, and detects installed games on a worker thread. It
 * orders them by recent launches, rebuilds the covers and the found-game list, then starts launch
 * lookup and RefreshHealthAsync without awaiting them. RefreshHealthAsync shows status at once and
 * again after the catalog dates are refreshed, unless a newer refresh has started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace lanneren.Views;

public sealed partial class HomeView : UserControl
{
    private async Task RefreshHealthAsync()
    {
        _licenseStamp.Changed(Application.Current as App, "");
        // Each call takes a new epoch; unchecked lets the counter wrap instead of throwing, which
        // is harmless because epochs are only compared for equality.
        var epoch = unchecked(++_healthEpoch);
        // Shows status from what the app already has, before the slower catalog refresh below.
        ApplyHealthFromApp();

        try
        {
            await GameCatalogFreshness
                .EnsureLastUpdatedAsync(new optimizeGames())
                .ConfigureAwait(true);

            await GameCatalogFreshness
                .EnsureDatesForAsync(_cockpitFound.Select(g => g.Id))
                .ConfigureAwait(true);
        }
        catch { }

        // A newer RefreshHealthAsync started during the awaits, so this older call stops and does
        // not overwrite the newer status.
        if (epoch != _healthEpoch)
            return;

        ApplyHealthFromApp();
    }
    private async void RecheckTrialAndRefreshCockpit()
    {
        try { await new Functions().BTNTrial().ConfigureAwait(true); } catch { }
        UpdateCockpitStatusUi();
    }
    private async Task LoadFoundGamesAsync()
    {
        // A call made while a load is running returns at once and is not queued; a null host means
        // the view has no card panel to fill.
        if (HomeFoundGamesHost == null || _foundRunning)
            return;
        _foundRunning = true;

        try
        {
            try
            {
                var cache = GameListCache.TryLoad();
                var lines = cache.HasGames ? cache.Games : Array.Empty<string>();
                // The app's game list is used only when the cache gives no lines.
                if (lines.Length == 0 && Application.Current is App app)
                {
                    var fallback = app.gamelist;
                    if (fallback != null && fallback.Length > 0)
                        lines = fallback;
                }

                var catalog = new List<GameCardItem>();
                foreach (var line in lines)
                {
                    var item = ParseHomeGameLine(line);
                    if (item != null)
                        catalog.Add(item);
                }
                // Nothing parsed, so the current cards stay as they are.
                if (catalog.Count == 0)
                    return;

                var engine = new optimizeGames();
                // Detection runs off the UI thread; resuming on the captured context lets the code
                // below touch controls.
                await Task.Run(() => engine.DetectInstalled(catalog))
                    .ConfigureAwait(true);

                // A game counts as installed when detection left a non-blank Date.
                var installed = catalog
                    .Where(g => !string.IsNullOrWhiteSpace(g.Date))
                    .ToList();
                var recent = ReadRecentLaunches();
                // With 20 installed games, the 12 that come first after recent-launch ordering are
                // shown.
                var shown = OrderFoundByRecent(installed, recent).Take(12).ToList();

                // No installed games: the old cards and the found-game list are cleared so the
                // health status no longer counts removed games, and the empty note shows again.
                if (shown.Count == 0)
                {
                    if (HomeFoundGamesEmpty != null)
                        HomeFoundGamesEmpty.Visibility = Visibility.Visible;
                    _cockpitFound.Clear();
                    DetachFoundCovers();
                    _foundCovers.Clear();
                    HomeFoundGamesHost.Children.Clear();
                    _ = RefreshHealthAsync();
                    return;
                }

                if (HomeFoundGamesEmpty != null)
                    HomeFoundGamesEmpty.Visibility = Visibility.Collapsed;

                try
                {
                    await GameCatalogFreshness
                        .EnsureLastUpdatedAsync(engine)
                        .ConfigureAwait(true);

                    await GameCatalogFreshness
                        .EnsureDatesForAsync(shown.Select(g => g.Id))
                        .ConfigureAwait(true);
                }
                catch { }

                // The lists are cleared only after the awaits, so cards, covers and launch entries
                // are rebuilt together; covers are detached before the list holding them is
                // dropped.
                _cockpitFound.Clear();
                DetachFoundCovers();
                _foundCovers.Clear();
                _foundLaunch.Clear();
                HomeFoundGamesHost.Children.Clear();

                var known = RecentLaunchCommands(recent);
                foreach (var game in shown)
                {
                    GameOptResolver.Apply(game);
                    _cockpitFound.Add(new CockpitFoundGame(game.Id ?? "", game.Name ?? ""));
                    var launch = LookupLaunch(known, game);
                    var cover = BuildFoundCover(game, game.OptKind, launch);
                    _foundCovers.Add(cover);
                    // The banner loads without being awaited, so each cover appears before its
                    // image arrives.
                    FillCoverBannerAsync(cover, game);
                }

                RelayoutFoundGames();
                _ = ResolveMissingLaunchAsync(shown, known);
                _ = RefreshHealthAsync();
            }
            catch { }
        }
        finally
        {
            // Runs on every exit, including the early returns, so later loads are not blocked.
            _foundRunning = false;
        }
    }
    /// <summary>
    /// Runs the basic optimization only when the app is not already optimized, then checks the flag
    /// again because the run may not set it. Returns true and calls
    /// EnableRecommendedAutostart(false) only when the app ends up optimized; returns false with no
    /// app.
    /// </summary>
    private static async Task<bool> EnsureOptimizedAsync()
    {
        var app = Application.Current as App;
        if (app == null)
            return false;

        if (!app.optimize)
            await OptimizeRunner.OptimizeBasic_Run(true).ConfigureAwait(true);

        if (!app.optimize)
            return false;

        EnableRecommendedAutostart(false);
        return true;
    }
    private async void ToggleMobileServer_Click(object sender, RoutedEventArgs e)
    {
        await ToggleMobileServerAsync().ConfigureAwait(true);
    }
    private async void ToggleMobileServerMenu_Click(object sender, RoutedEventArgs e)
    {
        await ToggleMobileServerAsync();
    }
    private async void QuickOptimize_Click(object sender, RoutedEventArgs e)
    {
        // Passes the opposite of the current flag, so an optimized app gets false and an
        // unoptimized one true; with no app the flag is treated as false and true is passed.
        await OptimizeRunner.OptimizeBasic_Run(!((Application.Current as App)?.optimize ?? false));
    }
    private async void CockpitQuickOptimize_Click(object sender, RoutedEventArgs e)
    {
        await OptimizeRunner.OptimizeBasic_Run(!((Application.Current as App)?.optimize ?? false));
    }
    private async void ProOptimize_Click(object sender, RoutedEventArgs e)
    {
        // Same toggle as basic optimization, using the app's pro flag.
        await OptimizeRunner.OptimizePro_Run(!((Application.Current as App)?.optimizePro ?? false));
    }
    private async void CockpitProOptimize_Click(object sender, RoutedEventArgs e)
    {
        await OptimizeRunner.OptimizePro_Run(!((Application.Current as App)?.optimizePro ?? false));
    }
}
