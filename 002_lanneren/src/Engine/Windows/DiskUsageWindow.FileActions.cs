/*
 * Loads a saved disk scan into the window and carries out recycle, permanent delete, empty-folder
 * and move actions on picked nodes, and refreshes a folder's live listing. File-system work runs
 * on the thread pool through Task.Run, and ConfigureAwait(true) brings each method back to the UI
 * context. After each await the code checks _closed, and where a counter is used (_loadEpoch,
 * _liveEpoch), a newer call makes older results get dropped. The file actions share one path: gate
 * on DenyWithoutPro, _busy and _result, filter with Removable, confirm through
 * OptimizeConfirmWindow, then pass the node list and a DiskFileOps call to RunRemovalAsync.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Domain.Tools;
using Windows.UI;
using WinRT.Interop;

namespace lanneren.Engine.Windows;

public sealed partial class DiskUsageWindow : lanneren.Core.Compat.AppWindowBase
{
    private async Task ScanAsync(string target)
    {
        // Bumping _loadEpoch marks this call as the newest, so an earlier ScanAsync still awaiting
        // sees a mismatch at its next check and leaves the UI alone.
        int epoch = ++_loadEpoch;
        // The cache directory is read only after _cacheTask has finished.
        await _cacheTask.ConfigureAwait(true);
        ClearResult();

        // A null Peek result means nothing is saved for this target, which is reported separately
        // from a saved scan that fails to load.
        var info = await Task.Run(() => DiskScanCache.Peek(_cacheDir, target)).ConfigureAwait(true);
        if (_closed || epoch != _loadEpoch) return;
        if (info == null)
        {
            MapEmpty.Visibility = Visibility.Visible;
            ScanStatus.Text = T("Brak zapisanego skanu. Kliknij Skanuj.", "No saved scan. Click Scan.");
            return;
        }
        ScanStatus.Text = T("Wczytuję zapisany skan...", "Loading the saved scan...");
        MapEmpty.Visibility = Visibility.Collapsed;
        SetBusy(true);
        DiskScanResult? cached = null;
        // Any exception from Load is swallowed and leaves cached null, so a failed read ends in
        // the same "damaged or older version" message as a null result.
        try { cached = await Task.Run(() => DiskScanCache.Load(_cacheDir, target, CancellationToken.None)).ConfigureAwait(true); }
        catch (Exception) { }
        // A closed window returns before SetBusy(false).
        if (_closed) return;
        SetBusy(false);
        // The epoch test comes after SetBusy(false), so a superseded call still clears the busy
        // state it set.
        if (epoch != _loadEpoch) return;
        if (cached == null)
        {
            MapEmpty.Visibility = Visibility.Visible;
            ScanStatus.Text = T("Zapisany skan był uszkodzony albo ze starszej wersji. Kliknij Skanuj.",
                "The saved scan was damaged or from an older version. Click Scan.");
            return;
        }
        ShowResult(cached);
        // Invariant culture with "dd.MM.yyyy HH:mm" gives a two-digit day and month, a four-digit
        // year and 24-hour time, whatever the user's locale.
        var when = cached.ScannedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        ScanStatus.Text = T($"Zapisany skan z {when}. Skanuj ponownie odświeża.",
            $"Saved scan from {when}. Scan again refreshes it.");
    }
    private async Task DeleteAsync(List<DiskNode> picked, bool permanent)
    {
        if (DenyWithoutPro() || _busy || _result == null || picked.Count == 0) return;
        // Removable drops protected nodes and reports them as text in skipped, which is null when
        // nothing was skipped.
        var removable = Removable(picked, out var skipped);
        if (removable.Count == 0)
        {
            // When every pick was protected, only the skipped text is shown and no dialog opens.
            ScanStatus.Text = skipped ?? "";
            return;
        }
        var message = Describe(removable) + "\n\n" + (permanent
            ? T("Usunięcie trwałe pomija Kosz. Tego nie da się cofnąć.", "Permanent delete skips the Recycle Bin. This cannot be undone.")
            : T("Trafi do Kosza i będzie można to przywrócić. Gdy coś nie mieści się w Koszu, Windows zapyta o trwałe usunięcie.",
                "It goes to the Recycle Bin and can be restored. If something does not fit, Windows asks before deleting it permanently."));
        if (skipped != null) message += "\n\n" + T("Pominięte (chronione): ", "Skipped (protected): ") + skipped;
        var choice = await OptimizeConfirmWindow.ShowYesNoAsync(
            permanent ? T("Usunąć trwale?", "Delete permanently?") : T("Przenieść do Kosza?", "Move to the Recycle Bin?"),
            message,
            permanent ? T("Usuń trwale", "Delete permanently") : T("Przenieś do Kosza", "Move to Recycle Bin"),
            T("Anuluj", "Cancel")).ConfigureAwait(true);
        // The window may have closed or the result been cleared while the dialog was open, so both
        // are checked again before anything is removed.
        if (choice != OptimizePromptChoice.Yes || _closed || _result == null) return;
        // The handle and path list are taken here on the UI thread, so the lambda handed to
        // RunRemovalAsync only reads values that are already captured.
        var hwnd = WindowNative.GetWindowHandle(this);
        var paths = removable.Select(n => n.FullPath).ToList();
        await RunRemovalAsync(removable,
            () => permanent ? DiskFileOps.Delete(hwnd, paths) : DiskFileOps.Recycle(hwnd, paths),
            permanent ? T("Usuwam...", "Deleting...") : T("Przenoszę do Kosza...", "Moving to the Recycle Bin..."),
            permanent ? T("Usunięto", "Deleted") : T("W Koszu", "In the Recycle Bin")).ConfigureAwait(true);
    }
    private async Task EmptyFolderAsync(DiskDir dir)
    {
        // Clears the contents but keeps the folder.
        if (DenyWithoutPro() || _busy || _result == null) return;
        var exts = _result.ExtTable;
        // When NeedsLive holds, the folder's current contents are read from disk off the UI
        // thread; otherwise the scanned items are used, leaving out DiskBucket entries.
        var picked = NeedsLive(dir)
            ? await Task.Run(() => ReadLive(dir, exts)).ConfigureAwait(true)
            : dir.Items.Where(n => n is not DiskBucket).ToList();
        if (_closed || _result == null) return;
        // Protected items are dropped without a message here, unlike in DeleteAsync and MoveAsync.
        var removable = Removable(picked, out _);
        if (removable.Count == 0) return;
        var choice = await OptimizeConfirmWindow.ShowYesNoAsync(
            T("Opróżnić folder?", "Empty the folder?"), dir.FullPath + "\n\n" +
            T($"Cała zawartość ({removable.Count:N0} pozycji, {FormatBytes(removable.Sum(n => n.Size))}) trafi do Kosza. Sam folder zostaje.",
              $"All contents ({removable.Count:N0} items, {FormatBytes(removable.Sum(n => n.Size))}) go to the Recycle Bin. The folder itself stays."),
            T("Opróżnij", "Empty"), T("Anuluj", "Cancel")).ConfigureAwait(true);
        if (choice != OptimizePromptChoice.Yes || _closed || _result == null) return;
        var hwnd = WindowNative.GetWindowHandle(this);
        var paths = removable.Select(n => n.FullPath).ToList();
        await RunRemovalAsync(removable, () => DiskFileOps.Recycle(hwnd, paths),
            T("Przenoszę do Kosza...", "Moving to the Recycle Bin..."),
            T("W Koszu", "In the Recycle Bin")).ConfigureAwait(true);
    }
    private async Task RefreshListingAsync(DiskDir folder)
    {
        // _liveEpoch lets only the most recent listing request publish its result.
        int epoch = ++_liveEpoch;
        ListLoading.IsActive = true;
        var exts = _result?.ExtTable;
        // Without a loaded scan there is no extension table, so no listing is read.
        if (exts == null) return;
        List<DiskNode> live;
        try
        {
            live = await Task.Run(() => ReadLive(folder, exts)).ConfigureAwait(true);
        }
        catch { live = folder.Items.ToList(); }
        ListLoading.IsActive = false;
        // The result is also dropped when the user has moved to another folder, which is checked
        // by reference against _folder.
        if (_closed || epoch != _liveEpoch || !ReferenceEquals(_folder, folder)) return;
        // _liveFor records which folder _liveItems belongs to, so the pair always stays in step.
        _liveFor = folder;
        _liveItems = live;
        ShowList();
    }
    private async Task MoveAsync(List<DiskNode> picked)
    {
        if (DenyWithoutPro() || _busy || _result == null || picked.Count == 0) return;
        var removable = Removable(picked, out var skipped);
        if (removable.Count == 0)
        {
            ScanStatus.Text = skipped ?? "";
            return;
        }
        var hwndOwner = WindowNative.GetWindowHandle(this);
        var target = NativeFileDialog.PickFolder(hwndOwner, T("Gdzie przenieść?", "Move where?"), null);
        // An empty or blank path means the picker was cancelled.
        if (string.IsNullOrWhiteSpace(target)) return;
        // Both sides end in one backslash, so the StartsWith test matches whole path segments: a
        // target inside a picked folder is caught, a sibling such as C:\Games2 for C:\Games is not.
        var full = Path.GetFullPath(target).TrimEnd('\\') + "\\";
        if (removable.Any(n => full.StartsWith(n.FullPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
        {
            ScanStatus.Text = T("Nie da się przenieść folderu do niego samego.", "A folder cannot be moved into itself.");
            return;
        }
        var choice = await OptimizeConfirmWindow.ShowYesNoAsync(
            T("Przenieść?", "Move?"),
            Describe(removable) + "\n\n" + T("Do: ", "To: ") + target,
            T("Przenieś", "Move"), T("Anuluj", "Cancel")).ConfigureAwait(true);
        if (choice != OptimizePromptChoice.Yes || _closed || _result == null) return;
        var paths = removable.Select(n => n.FullPath).ToList();
        // The path chosen in the picker is passed as given; the normalized form is used only for
        // the self-move check.
        await RunRemovalAsync(removable, () => DiskFileOps.Move(hwndOwner, paths, target),
            T("Przenoszę...", "Moving..."), T("Przeniesiono", "Moved")).ConfigureAwait(true);
    }
}
