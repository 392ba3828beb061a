/*
 * Refreshes the selected game's panel: backup status, start monitor, start command, custom install
 * folder and catalog banners, plus clearing the FiveM cache and updating Citizen. Slow work runs
 * through Task.Run or an awaited service call, and the controls are set after the await.
 * Exceptions are mostly swallowed so that a failure shows as a hidden button or a "no backup"
 * state. LoadStartCommandAsync checks the cancellation token and the current selection again after
 * its await, so a result that arrives late is dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using lanneren.Engine.Windows;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV : UserControl
{
private async Task LoadBackupInfoNewAsync(string id)
{
    // Without an id, a selection or the game's "config" function, the backup buttons are hidden
    // and the chip reads "No backup" without querying anything.
    if (string.IsNullOrWhiteSpace(id) || _selected is null || !HasGameFunc(_selected, "config"))
    {
        SetVis(BackupConfig_new, false);
        SetVis(BackupFolder_new, false);
        if (HeroStatusChip is not null && HeroStatusText is not null)
        {
            HeroStatusChip.Visibility = Visibility.Visible;
            HeroStatusText.Text = IsPl() ? "Brak backupu" : "No backup";
        }
        return;
    }
    var hasBackup = false;
    // Any exception from the backup lookup counts as no backup. A backup exists when GetLastBackup
    // yields at least one entry.
    try { hasBackup = await Task.Run(() => _functions.GetLastBackup(id, "config").Any()); } catch { }
    SetVis(BackupConfig_new, hasBackup);
    SetVis(BackupFolder_new, hasBackup);
    if (HeroStatusChip is not null && HeroStatusText is not null)
    {
        HeroStatusChip.Visibility = Visibility.Visible;
        HeroStatusText.Text = hasBackup ? (IsPl() ? "Zoptymalizowano - jest backup" : "Optimized - backup saved") : (IsPl() ? "Brak backupu" : "No backup");
    }
}

private async void PickStartMonitor()
{
    if (_selected is null) return;
    var current = "";
    // Only the part before the first colon is passed as the current monitor, so a selected text of
    // "A: B" gives "A".
    if (!string.IsNullOrWhiteSpace(Choose_start_monitor?.SelectedText)) current = Choose_start_monitor!.SelectedText.Split(':')[0].Trim();
    var picker = new ChooseWindowForGame(current);
    var tcs = new TaskCompletionSource<string>();
    // The task completes when the picker closes, with an empty string if nothing was selected.
    // TrySetResult ignores any later completion.
    picker.Closed += (_, _) => tcs.TrySetResult(picker.SelectedMonitor ?? "");
    picker.ActivatePainted();
    var chosen = await tcs.Task;
    // An empty choice leaves the saved monitor unchanged, but the combo is still reloaded.
    if (!string.IsNullOrWhiteSpace(chosen)) _startMonitor.SetMonitorStart(_selected.Name ?? "", chosen);
    LoadMonitorCombo(_selected.Name ?? "");
}

private async void LoadStartupCommandsAsync()
{
    if (_selected is null) return;
    bool hasCommands = false;
    // An exception is reported the same way as a false result.
    try { hasCommands = await _games.GetStartupCommandsAsync(_selected.Id ?? ""); } catch { hasCommands = false; }
    if (hasCommands)
        OptimizeMessageWindow.ShowOnUi(CopyCommandsSUC?.Text ?? (IsPl() ? "Skopiowano komendy startowe." : "Startup commands copied."));
    else
        OptimizeMessageWindow.ShowOnUi(IsPl()
            ? "Nie udało się skopiować komend startowych (API / schowek). Sprawdź internet i spróbuj ponownie."
            : "Could not copy startup commands (API / clipboard). Check your connection and try again.");
}

private async Task LoadCatalogLiteBannersAsync(bool forceRefresh)
{
    try
    {
        var cached = GameCatalogLiteCache.TryLoad();
        // The catalog is fetched only when a refresh is forced or the cache has no games. An empty
        // result is not saved, so the older cache stays in place.
        if (forceRefresh || !cached.HasGames)
        {
            var catalog = await new Functions().GetGameCatalogLiteAsync();
            if (catalog.Count > 0) GameCatalogLiteCache.Save(catalog.ToArray());
        }
        ApplyCatalogLiteBanners();
    }
    catch { }

    // The four tile lists overlap, and Distinct drops repeats by the game type's equality so each
    // game is resolved once.
    var tiles = _foundOnPcGames.Concat(_newlyAddedGames).Concat(_lastDoneGames).Concat(_lastUpdatedGames)
        .Where(g => g is not null && !string.IsNullOrWhiteSpace(g.Id)).Distinct().ToList();
    var paths = new string[tiles.Count];
    // Paths are resolved away from the UI thread and written by index, so paths[i] stays paired
    // with tiles[i].
    await Task.Run(() =>
    {
        for (int i = 0; i < tiles.Count; i++) paths[i] = ResolveLocalTileImagePath(tiles[i]);
    });
    for (int i = 0; i < tiles.Count; i++)
    {
        var path = paths[i];
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
        var tile = tiles[i];
        tile.ImagePath = path;
        // A remote http banner is kept; otherwise the banner also points to the local image.
        if (!RemoteImageHelper.IsRemoteHttpUrl(tile.BannerPath)) tile.BannerPath = path;
    }
}

private async Task LoadStartCommandAsync(string gameName, string exeName, CancellationToken token)
{
    string command = "";
    try
    {
        // The token goes both to Task.Run and to the resolver, so cancellation can stop it before
        // it starts or while it runs.
        command = await Task.Run(() => ResolveGameStartCommand(gameName, exeName, token), token);
    }
    catch (OperationCanceledException)
    {
        return;
    }
    catch
    {
        command = "";
    }

    // The task may be cancelled after ResolveGameStartCommand has already returned, so the token is
    // checked again before the result is applied to the UI.
    if (token.IsCancellationRequested) return;
    // The selection may have changed during the await. The result is applied only if the same
    // game, compared case-insensitively, is still selected.
    if (_selected is null || !string.Equals(_selected.Name, gameName, StringComparison.OrdinalIgnoreCase)) return;
    _startCommand = command ?? "";
    // An empty command hides the start button and clears the start-command UI.
    if (string.IsNullOrWhiteSpace(_startCommand))
    {
        SetVis(MainStartButton, false);
        ApplyStartCommandUi("");
        return;
    }

    if (ToolTipText is not null) ToolTipText.Text = _startCommand;
    ApplyStartCommandUi(_startCommand);
    SetVis(MainStartButton, true);
}

private async void LoadFiveMFunctionAsync()
{
    var path = "";
    try { path = await _games.InstallFivemDataGetPath(); } catch { }
    if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
    {
        OptimizeMessageWindow.ShowOnUi(IsPl() ? "Nie znaleziono folderu danych FiveM." : "FiveM data folder not found.");
        return;
    }
    var totalSize = 0L;
    foreach (var sub in new[] { "cache", "server-cache", "server-cache-priv" })
    {
        var p = Path.Combine(path, sub);
        if (!Directory.Exists(p)) continue;
        try
        {
            // Sizes are summed before the delete. If Delete then throws, the size is still
            // counted, and the loop moves on to the next folder.
            totalSize += Directory.GetFiles(p, "*.*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            Directory.Delete(p, recursive: true);
        }
        catch { }
    }
    // The threshold is 1 MiB, so 3,145,728 bytes shows "3.0 MB" and 512,000 bytes shows "500 KB".
    var sizeStr = totalSize > 1048576 ? (totalSize / 1048576.0).ToString("0.0") + " MB" : (totalSize / 1024.0).ToString("0") + " KB";
    OptimizeMessageWindow.ShowOnUi(IsPl() ? "Wyczyszczono cache FiveM (" + sizeStr + ")." : "FiveM cache cleared (" + sizeStr + ").");
}

private async void UpdateCitizenFromCurrentUrl()
{
    try
    {
        // FiveM info is reloaded only when the install reports success. Exceptions appear as a red
        // notification.
        if (await InstallFivemFileAsync(_currentCitizenUrl, "", true))
            await LoadFiveMAsync();
    }
    catch (Exception ex)
    {
        NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
    }
}

private async Task LoadCustomInstallFolderAsync()
{
    if (_selected is null) return;
    var id = _selected.Id ?? "";
    var name = _selected.Name ?? "";
    var folder = "";
    try { folder = await Task.Run(() => _games.GetCustomInstallFolder(id, name)); } catch { }

    // The value "no" counts as no custom folder.
    if (!string.IsNullOrWhiteSpace(folder) && folder != "no")
    {
        if (InstallFolder is not null)
        {
            InstallFolder.Text = folder;
            InstallFolder.Visibility = Visibility.Visible;
        }

        ApplyInstallPathSourceHint(folder, false, true, name);
        SetVis(CustomFolderRemove, true);
        SetVis(CustomFolderSet, false);
        // The open-folder button is hidden when the value contains "SHELL|", compared
        // case-insensitively.
        SetVis(OpenFolder, !folder.Contains("SHELL|", StringComparison.OrdinalIgnoreCase));
        return;
    }

    // With no custom folder, only the set button stays visible.
    SetVis(CustomFolderRemove, false);
    SetVis(CustomFolderSet, true);
}
}
