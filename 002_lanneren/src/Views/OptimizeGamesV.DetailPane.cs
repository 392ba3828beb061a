/*
 * Drives the game detail pane: it swaps between the dashboard and detail scroll panels, runs a
 * config action behind a progress window, loads the selected game's cover, launches the game,
 * briefly flashes a CS2 save status, and fills the Minecraft mod-loader tiles. The shared state is
 * _selected, plus sequence counters for the Minecraft and CS2 paths. After each await, the async
 * methods check that state again, so a result that arrives late for an earlier selection or call
 * is dropped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV
{
    private async Task AnimateDetailPaneAsync(bool dashboard)
    {
        // _paneAnimBusy drops any call made while a swap is already running, and the finally block
        // clears it even if a step throws.
        if (_paneAnimBusy) return;
        bool alreadyShown = dashboard
            ? DashboardScroll?.Visibility == Visibility.Visible
            : DetailScroll?.Visibility == Visibility.Visible;
        if (alreadyShown) return;
        _paneAnimBusy = true;
        try
        {
            if (Dashboard_games != null) Dashboard_games.Visibility = Visibility.Visible;
            if (OptionsOfGame != null) OptionsOfGame.Visibility = Visibility.Visible;
            // When dashboard is true, DetailScroll is hidden and DashboardScroll is shown; when it
            // is false, the two swap roles.
            var out_ = dashboard ? DetailScroll : DashboardScroll;
            var inc = dashboard ? DashboardScroll : DetailScroll;
            if (out_ != null && out_.Visibility == Visibility.Visible) out_.Visibility = Visibility.Collapsed;
            if (inc != null)
            {
                // Opacity is forced to 1, so the incoming panel is fully opaque whatever value it
                // held before.
                inc.Opacity = 1;
                inc.Visibility = Visibility.Visible;
            }
            if (GamesSearchChrome != null) GamesSearchChrome.Visibility = dashboard ? Visibility.Visible : Visibility.Collapsed;
            await Task.CompletedTask.ConfigureAwait(true);
        }
        finally { _paneAnimBusy = false; }
    }

    private async Task<string> RunGameWithWindowProgressAsync(
        string action, string startStatus, string doneStatus,
        string? restoreSessionId, IReadOnlyList<string>? removeOnlyPaths)
    {
        // With no game selected, this returns an empty string and no progress window is ever
        // created.
        if (_selected == null) return "";
        var progress = new OptimizeWindowProgress();
        progress.ShowProgress(_selected.Name ?? "", 10, startStatus);
        string result = "";
        try
        {
            await Task.Delay(300).ConfigureAwait(true);
            result = await _games.GConfigAsync(_selected.Id ?? "", action, "game", _selected.Name ?? "", _selected.PathNeed == "1", _selected.PathNeedSteam == "1", progress, restoreSessionId, removeOnlyPaths).ConfigureAwait(true);
            // Success requires a result that starts with "ConfigOptimized" or "BackupDone",
            // ignoring case; a null result or any other prefix sets the bar to 0 with the
            // localized failure text.
            bool success = result != null && (result.StartsWith("ConfigOptimized", StringComparison.OrdinalIgnoreCase) || result.StartsWith("BackupDone", StringComparison.OrdinalIgnoreCase));
            progress.UpdateProgress(success ? 100 : 0, success ? doneStatus : (IsPl() ? "Nie udało się" : "Failed"));
            // Refresh Restore button visibility once any config — optimize, backup, restore — has changed.
            await CheckIfBackupAsync(_selected.Id ?? "").ConfigureAwait(true);
            // The 900 ms pause keeps the final status readable before the finally block closes the
            // window.
            await Task.Delay(900).ConfigureAwait(true);
            return result ?? "";
        }
        finally
        {
            // Any exception from Close is swallowed, so it cannot replace the returned result or
            // an exception already in flight.
            try { progress.Close(); } catch { }
        }
    }

    private async Task EnsureDetailCoverAsync(GameCardItem item, CancellationToken token)
    {
        var id = item.Id ?? "";
        string local = "";
        try
        {
            if (!string.IsNullOrWhiteSpace(id))
                local = await Task.Run(() => GetCoverCached(item), token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }
        // If the user picked another game or the token was cancelled during the lookup, the stale
        // cover is discarded; a missing file clears the hero image by passing null.
        if (token.IsCancellationRequested || _selected != item) return;
        if (string.IsNullOrWhiteSpace(local) || !File.Exists(local))
        {
            ApplyHeroSource(null);
            return;
        }
        // The token and selection are checked again after decoding, because the decode is a second
        // await during which either could change.
        var bitmap = await BitmapDecodeHelper.LoadFromFileCopiedAsync(local, 480).ConfigureAwait(true);
        if (token.IsCancellationRequested || _selected != item) return;
        if (bitmap != null) ApplyHeroSource(bitmap);
    }

    private async void SetSteamConfig_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        await Task.Run(() => _games.SteamConfig("set")).ConfigureAwait(true);
    }

    private async void BtnPlayGame_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        var item = _selected;
        // The item is captured before the background preparation runs, so the game that opens is
        // the one clicked, even if the selection changes meanwhile.
        await Task.Run(() => PrepareGameLaunch(item)).ConfigureAwait(true);
        OpenGame(item);
    }

    private async void FlashCs2SaveStatus(int gen)
    {
        _cs2SaveCountdownTimer?.Stop();
        if (Cs2SaveStatus == null) return;
        var isPl = IsPl();
        Cs2SaveStatus.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 30, 179, 74));
        Cs2SaveStatus.Text = isPl ? "Zapisano" : "Saved";
        Cs2SaveStatusIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 30, 179, 74));
        Cs2SaveStatusIcon.Visibility = Visibility.Visible;
        await Task.Delay(2000).ConfigureAwait(true);
        // Only the newest flash hides the status: if another save bumped _cs2SaveGen during the 2
        // s delay, this call leaves the label visible.
        if (gen == _cs2SaveGen && Cs2SaveStatus != null)
        {
            Cs2SaveStatus.Visibility = Visibility.Collapsed;
            Cs2SaveStatusIcon.Visibility = Visibility.Collapsed;
        }
    }

    private async Task ShowMcLoadersAsync()
    {
        if (MinecraftModBaseTiles == null) return;
        // Each call takes a new sequence number; after every await it compares that number and the
        // version against the current fields, so only the latest request applies its tiles.
        var seq = Interlocked.Increment(ref _mcLoaderShowSeq);
        var version = _minecraftVersion;
        MinecraftModBaseTiles.Children.Clear();
        _selectedMcModBaseTile = null;
        SetVis(OptimizeBtnClick, false);
        SetVis(McOptimizeHint, false);
        // The loader ids are cleared up front, so a choice made for the previous version cannot
        // carry over.
        _modsid = "";
        _forgeId = "";
        _fabricId = "";
        _neoForgeId = "";
        if (string.IsNullOrWhiteSpace(version))
        {
            SetVis(ChooseModBase, false);
            return;
        }
        SetVis(ChooseModBase, true);
        SetMcLoaderStatus(IsPl() ? "Szukam loaderów..." : "Looking up loaders...");
        try { ChooseModBase.StartBringIntoView(); } catch { }

        var cached = FindCachedMcLoaders(version);
        if (cached != null)
        {
            if (seq != _mcLoaderShowSeq || !string.Equals(version, _minecraftVersion, StringComparison.OrdinalIgnoreCase)) return;
            ApplyMcLoaderTiles(cached);
            return;
        }

        var placeholder = CreateMinecraftTile("…", McTileKind.Loader);
        placeholder.IsHitTestVisible = false;
        MinecraftModBaseTiles.Children.Add(placeholder);

        McLoaderIds ids;
        try
        {
            var raw = await new Minecraft().Get_ForgeFabricIDSAsync(version).ConfigureAwait(true);
            CrashProbe.Line("MC loaders " + version + " raw=" + (raw ?? "").Replace('\n', ' ').Replace('\r', ' '));
            ids = Minecraft.ParseLoaderIds(raw);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("MC loaders " + version, ex);
            ids = new McLoaderIds();
        }

        // While the ids are empty, the cache is polled up to 8 times at 120 ms intervals, roughly
        // 960 ms at most, picking up any entry that appears meanwhile.
        for (var attempt = 0; attempt < 8 && !ids.HasAny; attempt++)
        {
            await Task.Delay(120).ConfigureAwait(true);
            var again = FindCachedMcLoaders(version);
            if (again != null) ids = again;
        }

        if (seq != _mcLoaderShowSeq || !string.Equals(version, _minecraftVersion, StringComparison.OrdinalIgnoreCase)) return;
        if (ids.HasAny)
        {
            // Only non-empty results are cached, under the lock, so a version that returned
            // nothing is looked up again next time.
            lock (_mcLoaderCacheLock)
                _mcLoaderCache[version] = ids;
        }
        ApplyMcLoaderTiles(ids);
    }
}
