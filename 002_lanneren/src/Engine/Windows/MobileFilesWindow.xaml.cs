/*
 * Shows the files exchanged with a phone in two lists, one for files received from it and one for
 * files waiting for it, both rebuilt from a JSON snapshot that MobileFileApi returns. The window
 * subscribes to MobileFileApi.StoreChanged on construction and unsubscribes on close, and every
 * change re-runs Reload on the UI thread. Buttons and drag-and-drop call into MobileFileApi to
 * open, reveal, delete or stage files and to change or reset the save and temp folders. Each of
 * these ends in Reload, so the lists and labels are always rebuilt from a fresh snapshot rather
 * than patched locally.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

public sealed partial class MobileFilesWindow : AppWindowBase
{
    /// <summary>
    /// Cleared by the Closed handler only when it still refers to the closing instance, and by
    /// ShowOrFocus after it dismisses that instance.
    /// </summary>
    private static MobileFilesWindow? _open;

    /// <summary>
    /// Bound by the XAML lists; Fill updates these collections in place, so existing row objects
    /// keep their identity across reloads.
    /// </summary>
    public ObservableCollection<MobileFileRow> InboxRows { get; } = new();
    public ObservableCollection<MobileFileRow> OutboxRows { get; } = new();

    public MobileFilesWindow()
    {
        this.InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(720, 640);
        SetMinSize(520, 420);
        CenterOnScreen();
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = true;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
        }
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        // The event is static, so without this unsubscribe a closed window would keep receiving
        // StoreChanged and reloading controls that no longer exist.
        Closed += (_, _) =>
        {
            if (ReferenceEquals(_open, this)) _open = null;
            MobileFileApi.StoreChanged -= OnStoreChanged;
        };
        MobileFileApi.StoreChanged += OnStoreChanged;
        Reload();
    }

    public static void ShowOrFocus()
    {
        // Dismisses any tracked window and swallows errors from doing so, then hands off to
        // MobileFeatHighlight.Show("files").
        if (_open is not null)
        {
            try { _open.SafeDismiss(); }
            catch { }
            _open = null;
        }
        MobileFeatHighlight.Show("files");
    }

    private void OnStoreChanged()
    {
        // StoreChanged may be raised on another thread, but Reload touches controls and bound
        // collections, so off-thread calls are queued onto this window's dispatcher.
        if (DispatcherQueue.HasThreadAccess) Reload();
        else DispatcherQueue.TryEnqueue(Reload);
    }

    private void Reload()
    {
        var snap = MobileFileApi.Snapshot();
        // The inbox list is taken from "inbox", falling back to "items" when "inbox" is missing or
        // not an array.
        Fill(InboxRows, (snap["inbox"] as Newtonsoft.Json.Linq.JArray) ?? (snap["items"] as Newtonsoft.Json.Linq.JArray), L("mobile_files_from_phone"));
        Fill(OutboxRows, snap["outbox"] as Newtonsoft.Json.Linq.JArray, L("mobile_files_for_phone"));
        InboxEmptyBox.Visibility = InboxRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OutboxEmptyBox.Visibility = OutboxRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        InboxPathBox.Text = MobileFileApi.Folder();
        OutboxPathBox.Text = MobileFileApi.OutboxFolder();
        TempPathBox.Text = MobileFileApi.TempFolder();
        // A missing key becomes 0L before the cast, so it shows as "0 B"; a value of 5368709120
        // shows as "5.00 GB".
        SaveFreeBox.Text = string.Format(L("mobile_files_free"), Fmt((long)(snap["freeBytes"] ?? 0L)));
        TempFreeBox.Text = string.Format(L("mobile_files_free"), Fmt((long)(snap["tempFreeBytes"] ?? 0L)));
        // Each reset button is enabled only when its flag is present and true, which means the
        // default folder can't be reset.
        SaveResetBtn.IsEnabled = snap["customSave"] != null && (bool)snap["customSave"];
        TempResetBtn.IsEnabled = snap["customTemp"] != null && (bool)snap["customTemp"];
    }

    /// <summary>
    /// Merges the array into rows by id. It updates or appends a row for each entry, drops rows
    /// whose id is absent, then reorders the rows to match the array order.
    /// </summary>
    private void Fill(ObservableCollection<MobileFileRow> rows, Newtonsoft.Json.Linq.JArray arr, string kind)
    {
        var ids = new List<string>();
        if (arr is not null)
        {
            foreach (var it in arr)
            {
                if (it is not Newtonsoft.Json.Linq.JObject o) continue;
                var id = o["id"]?.ToString() ?? "";
                // Entries without an id are skipped, and any row already shown for them is removed
                // further down.
                if (id.Length == 0) continue;
                ids.Add(id);
                long bytes = (long)(o["bytes"] ?? 0L);
                long got = (long)(o["got"] ?? 0L);
                string state = o["state"]?.ToString() ?? "ready";
                string name = o["name"]?.ToString() ?? id;
                bool recv = string.Equals(state, "recv", StringComparison.OrdinalIgnoreCase);
                // While receiving with got=512 and bytes=2048, pct is 25 and size reads "512 B /
                // 2.0 KB  ·  25%". When bytes is 0, a receiving item shows 0% and a finished one
                // shows 100%.
                double pct = bytes > 0 ? Math.Min(100, 100.0 * got / bytes) : (recv ? 0 : 100);
                string size = recv ? Fmt(got) + " / " + Fmt(bytes) + "  ·  " + ((int)pct) + "%" : Fmt(bytes);
                // The return value is ignored; path is only used for the thumbnail once the item
                // is no longer receiving.
                MobileFileApi.TryGetPath(id, out string path, out _);
                MobileFileRow? existing = null;
                foreach (var r in rows) if (r.Id == id) { existing = r; break; }
                if (existing is null)
                {
                    existing = new MobileFileRow { Id = id };
                    rows.Add(existing);
                }
                existing.Name = name;
                existing.SizeLabel = size;
                existing.Meta = size + "  ·  " + kind;
                existing.Progress = pct;
                // The old state is read before ProgressVis is overwritten. This way the thumbnail
                // is rebuilt only when it is missing or when the item switches between receiving
                // and ready, and while receiving it is built from an empty path.
                bool prevRecv = existing.ProgressVis == Visibility.Visible;
                existing.ProgressVis = recv ? Visibility.Visible : Visibility.Collapsed;
                existing.CanOpen = !recv;
                if (existing.Thumb == null || prevRecv != recv)
                    existing.Thumb = MobileFileRow.MakeThumb(recv ? "" : path, name);
            }
        }
        // The loop walks backwards so that removals don't shift the indices still to be visited.
        for (int i = rows.Count - 1; i >= 0; i--)
            if (!ids.Contains(rows[i].Id)) rows.RemoveAt(i);
        // Position by position, the row with ids[i] is moved into slot i. For example, rows [B,A]
        // with ids [A,B] find A at 1 and move it to 0, giving [A,B].
        for (int i = 0; i < ids.Count; i++)
        {
            int at = -1;
            for (int j = 0; j < rows.Count; j++) if (rows[j].Id == ids[i]) { at = j; break; }
            if (at >= 0 && at != i) rows.Move(at, i);
        }
    }

    private void OpenRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string id) OpenId(id);
    }

    private void ShowRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string id) RevealId(id);
    }

    private void DeleteRow_Click(object sender, RoutedEventArgs e)
    {
        // The list reloads right away instead of waiting for a StoreChanged event.
        if (sender is FrameworkElement fe && fe.Tag is string id && !string.IsNullOrEmpty(id))
        {
            MobileFileApi.Delete(id);
            Reload();
        }
    }

    private void InboxFolder_Click(object sender, RoutedEventArgs e)
        => RevealPath(MobileFileApi.Folder());

    private void OutboxFolder_Click(object sender, RoutedEventArgs e)
        => RevealPath(MobileFileApi.OutboxFolder());

    private void TempFolder_Click(object sender, RoutedEventArgs e)
        => RevealPath(MobileFileApi.TempFolder());

    private void ChangeSave_Click(object sender, RoutedEventArgs e) => PickAndSet(true);
    private void ChangeTemp_Click(object sender, RoutedEventArgs e) => PickAndSet(false);

    private void ResetSave_Click(object sender, RoutedEventArgs e)
    {
        ApplyPath(MobileFileApi.TryResetSaveFolder(out string err), err);
    }

    private void ResetTemp_Click(object sender, RoutedEventArgs e)
    {
        ApplyPath(MobileFileApi.TryResetTempFolder(out string err), err);
    }

    private void PickAndSet(bool save)
    {
        IntPtr hwnd = WindowNative.GetWindowHandle(this);
        string title = L(save ? "mobile_files_pick_save" : "mobile_files_pick_temp");
        string initial = save ? MobileFileApi.Folder() : MobileFileApi.TempFolder();
        string picked = NativeFileDialog.PickFolder(hwnd, title, initial);
        // An empty result means the picker was cancelled, so nothing is changed.
        if (string.IsNullOrEmpty(picked)) return;
        bool ok = save ? MobileFileApi.TrySetSaveFolder(picked, out string err)
                       : MobileFileApi.TrySetTempFolder(picked, out err);
        ApplyPath(ok, err);
    }

    /// <summary>
    /// errKey is treated as a resource key; an empty key falls back to the generic path error, and
    /// a key with no resource is shown as the raw key.
    /// </summary>
    private void ApplyPath(bool ok, string errKey)
    {
        if (!ok)
        {
            OptimizeMessageWindow.ShowOnUi(L(string.IsNullOrEmpty(errKey) ? "mobile_files_err_path" : errKey));
            return;
        }
        Reload();
    }

    private static void RevealPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Any path that is not an existing file is created as a directory first (this does
            // nothing if it already exists), so a folder reset to a missing location still opens.
            // An existing file path goes to ExplorerFolder.TryOpen unchanged.
            if (!File.Exists(path)) Directory.CreateDirectory(path);
            ExplorerFolder.TryOpen(path);
        }
        catch (Exception ex) { CrashProbe.Fail("Mobile files folder", ex); }
    }

    private void RevealId(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (!MobileFileApi.TryGetPath(id, out string path, out _)) return;
        RevealPath(path);
    }

    private void AddForPhone_Click(object sender, RoutedEventArgs e)
    {
        IntPtr hwnd = WindowNative.GetWindowHandle(this);
        string picked = NativeFileDialog.Open(hwnd, L("mobile_files_add"), "All files (*.*)\0*.*\0\0", "*");
        if (string.IsNullOrEmpty(picked)) return;
        MobileFileApi.StageFromPath(picked, out _);
        Reload();
    }

    private void OpenId(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (!MobileFileApi.TryGetPath(id, out string path, out _)) return;
        try
        {
            // With UseShellExecute, the file opens in whatever application the shell associates
            // with it.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex) { CrashProbe.Fail("Mobile files open", ex); }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only drags carrying storage items are accepted, as copies; anything else gets no drop
        // effect and no highlight.
        if (!e.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
            return;
        }
        e.AcceptedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        e.DragUIOverride.IsCaptionVisible = true;
        e.DragUIOverride.Caption = L("mobile_files_drop");
        SetDropHot(true);
    }

    private void Window_DragLeave(object sender, DragEventArgs e) => SetDropHot(false);

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        SetDropHot(false);
        // Awaiting with ConfigureAwait(true) keeps the continuation on the UI thread.
        await AddDroppedAsync(e).ConfigureAwait(true);
    }

    private async System.Threading.Tasks.Task AddDroppedAsync(DragEventArgs e)
    {
        if (!e.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var it in items)
            {
                // Folders and items with no file-system path are skipped. An exception stops the
                // remaining items, but Reload still runs afterwards.
                if (it is not global::Windows.Storage.StorageFile sf || string.IsNullOrEmpty(sf.Path)) continue;
                MobileFileApi.StageFromPath(sf.Path, out _);
            }
        }
        catch (Exception ex) { lanneren.Core.CrashProbe.Fail("Mobile files drop", ex); }
        Reload();
    }

    /// <summary>
    /// These brushes are static, so every window shares the same brush instances.
    /// </summary>
    private static readonly SolidColorBrush DropIdle = new(global::Windows.UI.Color.FromArgb(255, 40, 40, 40));
    private static readonly SolidColorBrush DropHot = new(global::Windows.UI.Color.FromArgb(255, 108, 190, 69));

    private void SetDropHot(bool on)
    {
        if (DropZone != null) DropZone.BorderBrush = on ? DropHot : DropIdle;
        if (DropHint != null) DropHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Exit_func(object sender, RoutedEventArgs e) => SafeDismiss();

    /// <summary>
    /// A key with no resource in the current culture is returned as-is, so missing strings show
    /// their key.
    /// </summary>
    private static string L(string key)
        => lanneren.Properties.Langs.lang.ResourceManager.GetString(key, lanneren.Properties.Langs.lang.Culture) ?? key;

    /// <summary>
    /// Thresholds are binary multiples: 1023 gives "1023 B", 1536 gives "1.5 KB" and 1572864 gives
    /// "1.5 MB". The decimal separator follows the current culture.
    /// </summary>
    private static string Fmt(long n)
    {
        if (n < 1024L) return n + " B";
        if (n < 1024L * 1024) return (n / 1024.0).ToString("0.0") + " KB";
        if (n < 1024L * 1024 * 1024) return (n / 1048576.0).ToString("0.0") + " MB";
        return (n / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
    }
}
