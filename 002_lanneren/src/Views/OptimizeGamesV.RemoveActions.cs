/*
 * Holds the click handlers and helpers for refreshing the games catalog, removing a selected
 * game's config files, removing FiveM mods, resetting Steam config and locating the FiveM mods
 * folder. Config removal runs in order: inspect the game's config files under a progress window,
 * show the parsed rows for confirmation, take an optional snapshot backup, then remove only the
 * files that exist. Results from the `_games` service come back as strings and are judged by their
 * prefixes. Every await resumes on the UI thread, so the code after it can update controls and
 * windows directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services.GConfig;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV : UserControl
{
    private async void RefreshGamesCatalog_Click(object sender, RoutedEventArgs e)
    {
        // The flag stops overlapping refreshes from repeated clicks, and the finally block always
        // restores the button, icon and flag, even when loading throws.
        if (_refreshingGamesCatalog) return;
        _refreshingGamesCatalog = true;
        RefreshGamesCatalogBtn.IsEnabled = false;
        RefreshGamesCatalogIcon.Visibility = Visibility.Collapsed;
        RefreshGamesCatalogSpinner.Visibility = Visibility.Visible;
        try
        {
            await LoadGamesCatalogAsync(true).ConfigureAwait(true);
        }
        finally
        {
            RefreshGamesCatalogSpinner.Visibility = Visibility.Collapsed;
            RefreshGamesCatalogIcon.Visibility = Visibility.Visible;
            RefreshGamesCatalogBtn.IsEnabled = true;
            _refreshingGamesCatalog = false;
        }
    }

    private async void Keyremove_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        var progress = new OptimizeWindowProgress();
        progress.ShowProgress(
            _selected.Name ?? "",
            10,
            IsPl() ? "Skanowanie plików config" : "Scanning config files");
        string inspect;
        try
        {
            await Task.Delay(200).ConfigureAwait(true);
            inspect = await _games.GConfigAsync(_selected.Id ?? "", "inspect", "game", _selected.Name ?? "", _selected.PathNeed == "1", _selected.PathNeedSteam == "1", progress).ConfigureAwait(true);
        }
        finally
        {
            // Errors from closing the window are swallowed so they cannot hide the inspect result
            // or an exception from the inspect call.
            try { progress.Close(); } catch { }
        }
        // An empty result or any of the four error prefixes, matched case-insensitively, ends the
        // action with one generic message and shows no confirmation window.
        if (string.IsNullOrWhiteSpace(inspect) || inspect.StartsWith("InspectError", StringComparison.OrdinalIgnoreCase) ||
            inspect.StartsWith("NoInstallPath", StringComparison.OrdinalIgnoreCase) ||
            inspect.StartsWith("NoSteamPath", StringComparison.OrdinalIgnoreCase) ||
            inspect.StartsWith("NoConfigFiles", StringComparison.OrdinalIgnoreCase))
        {
            OptimizeMessageWindow.ShowOnUi(IsPl() ? "Nie udało się przygotować listy plików do usunięcia." : "Could not prepare the list of files to remove.");
            return;
        }
        var previewRows = GConfigRemovePreview.ParseInspectResult(inspect);
        var confirm = await GConfigRemoveConfirmWindow.ShowAsync(_selected.Name ?? "", previewRows).ConfigureAwait(true);
        // Removal goes ahead only when the window was not cancelled and was confirmed.
        if (confirm.Cancelled || !confirm.Confirmed) return;
        if (confirm.BackupBeforeRemove)
        {
            var backupOut = await RunGameWithWindowProgressAsync(
                "snapshot",
                IsPl() ? "Tworzenie backupu przed usunięciem" : "Creating backup before removal",
                IsPl() ? "Backup utworzony" : "Backup created",
                null,
                null).ConfigureAwait(true);
            // Any snapshot output that does not start with "BackupDone" stops the action, so no
            // file is removed when a requested backup has not succeeded.
            if (!backupOut.StartsWith("BackupDone", StringComparison.OrdinalIgnoreCase))
            {
                OptimizeMessageWindow.ShowOnUi(IsPl() ? "Backup się nie udał. Usuwanie anulowane." : "Backup failed. Removal cancelled.");
                return;
            }
        }
        // Only rows that ExistingOnly keeps and that have a non-blank full path are passed on as
        // removeOnlyPaths. For example, three preview rows with one file missing give a list of
        // two paths. An empty list is still passed to the removal call.
        var existingFull = GConfigRemovePreview.ExistingOnly(previewRows).Select(t => t.FullPath).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        var result = await RunGameWithWindowProgressAsync(
            "removefiles",
            IsPl() ? "Usuwanie plików config" : "Removing config files",
            IsPl() ? "Pliki config usunięte" : "Config files removed",
            restoreSessionId: null,
            removeOnlyPaths: existingFull).ConfigureAwait(true);
        // Success is recognised only by the "ConfigOptimized" prefix, and the game's backup state
        // is then checked again under the same id.
        if (result.StartsWith("ConfigOptimized", StringComparison.OrdinalIgnoreCase))
        {
            OptimizeMessageWindow.ShowOnUi(IsPl() ? "Usunięto pliki config gry." : "Game config files have been removed.");
            await CheckIfBackupAsync(_selected.Id ?? "").ConfigureAwait(true);
        }
        else
        {
            OptimizeMessageWindow.ShowOnUi(IsPl() ? "Nie udało się usunąć plików config (brak plików lub błąd)." : "Could not remove config files (missing files or error).");
        }
    }

    /// <summary>
    /// Returns true only when the service reports success. A thrown exception is shown to the user
    /// and turned into false, and the progress window is closed in every case.
    /// </summary>
    private async Task<bool> RemoveFivemMod(string filename)
    {
        var progress = new RemoveProgressWindow();
        progress.ShowProgress(20, IsPl() ? "Usuwam..." : "Removing...");
        try
        {
            bool ok = await _games.RemoveFivemMod(filename).ConfigureAwait(true);

            // The bar goes to 100 on success and to 0 on failure, and the window stays open 500 ms
            // before it closes.
            progress.UpdateProgress(ok ? 100 : 0, ok ? (IsPl() ? "Usuwanie zakończone!" : "Remove completed!") : (IsPl() ? "Błąd usuwania." : "Error while removing."));
            await Task.Delay(500).ConfigureAwait(true);
            return ok;
        }
        catch (Exception ex)
        {
            progress.UpdateProgress(0, IsPl() ? "Błąd usuwania." : "Error while removing.");
            OptimizeMessageWindow.ShowOnUi((IsPl() ? "Błąd usuwania moda: " : "Error while removing mod: ") + ex.Message);
            await Task.Delay(400).ConfigureAwait(true);
            return false;
        }
        finally
        {
            try { progress.Close(); } catch { }
        }
    }

    /// <summary>
    /// As an async void method it cannot be awaited by callers. The reset runs on a thread-pool
    /// thread.
    /// </summary>
    private async void ResetSteamConfig()
    {
        await Task.Run(() => _games.SteamConfig("reset")).ConfigureAwait(true);
    }

    /// <summary>
    /// Tries three folders in order: the service's path if it exists, then
    /// LocalApplicationData\FiveM\FiveM.app\mods, then a folder the user picks. It returns an empty
    /// string when none of them exists.
    /// </summary>
    private async Task<string> ResolveFivemModsPathAsync()
    {
        string modsPath = await _games.InstallFivemModGetPath().ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(modsPath) && Directory.Exists(modsPath))
            return modsPath;
        string defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FiveM", "FiveM.app", "mods");
        if (Directory.Exists(defaultPath))
            return defaultPath;
        var (ok, picked) = await FolderBrowserDialogHelper.PickFolderAsync(
            IsPl() ? "Nie znaleziono folderu modów FiveM. Wskaż katalog ręcznie (np. ...\\FiveM.app\\mods)" : "Could not find your FiveM mods folder. Select it manually (e.g. ...\\FiveM.app\\mods)",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).ConfigureAwait(true);
        if (ok && !string.IsNullOrWhiteSpace(picked) && Directory.Exists(picked))
            return picked;
        return "";
    }
}
