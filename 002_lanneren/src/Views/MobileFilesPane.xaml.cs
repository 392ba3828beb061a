/*
 * A WinUI user control that lists files moving between a phone and this computer, showing received
 * files and files staged for the phone in two bound collections, plus the save and temp folders
 * with their free space. Reload takes a JSON snapshot from MobileFileApi, and Fill merges each
 * array into its collection in place: it updates rows by id, removes vanished rows and reorders
 * the rest with Move. The control listens to StoreChanged while it is in the tree and moves those
 * notifications onto the UI thread before reloading. Buttons, the folder pickers and drag-and-drop
 * all act through MobileFileApi and then call Reload.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using Path = System.IO.Path;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Windows;
using lanneren.Properties.Langs;

namespace lanneren.Views;

public sealed partial class MobileFilesPane : UserControl
{
    /// <summary>
    /// Nullable so the first SizeChanged always applies a layout, because null never equals true or
    /// false and the early return cannot fire on the first pass.
    /// </summary>
    private bool? _stacked;
    /// <summary>
    /// Opaque green border for the drop zone while a drag carrying files hovers over the pane.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DropHot =
        new(Windows.UI.Color.FromArgb(255, 108, 190, 69));

    /// <summary>
    /// Ramka strefy upuszczania w spoczynku — ten sam pędzel co obramowanie kafelków.
    /// </summary>
    private static Brush DropIdle =>
        (Brush)(Microsoft.UI.Xaml.Application.Current.Resources["SwTileBorderBrush"]);

    /// <summary>
    /// Fill mutates these collections in place and never replaces them, so the bound lists keep
    /// their row objects between reloads.
    /// </summary>
    public ObservableCollection<MobileFileRow> InboxRows { get; } = new();
    public ObservableCollection<MobileFileRow> OutboxRows { get; } = new();

    public MobileFilesPane()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Nagłówki sekcji lokalizowane, wersalikami.
        InboxSectionLabel.Text = LangExtension.Get("mobile_files_dir_in", "Telefon → komputer").ToUpperInvariant();
        OutboxSectionLabel.Text = LangExtension.Get("mobile_files_dir_out", "Komputer → telefon").ToUpperInvariant();
        StorageSectionLabel.Text = LangExtension.Get("mobile_files_storage", "Miejsce na dysku").ToUpperInvariant();
        DropIdleHint.Text = LangExtension.Get("mobile_files_drop_idle", "albo przeciągnij pliki tutaj");

        // Podpowiedź i etykieta dla przycisków-folderów, po załadowaniu drzewa.
        Loaded += (_, _) => TipFolderButtons(this);
    }

    /// <summary>
    /// Dopina wskazówkę i etykietę czytnika ekranu każdemu przyciskowi oznaczonemu
    /// Tag "folder-tip"; rekurencyjny skan drzewa wizualnego.
    /// </summary>
    private static void TipFolderButtons(DependencyObject root)
    {
        // The recursion calls this method for every visual node, so the tip string is looked up
        // again at each node visited.
        var tip = LangExtension.Get("mobile_files_folder", "Pokaż w folderze");
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Only an exact Tag string match gets the tip and name, and the scan still descends
            // into every child, matching or not.
            if (child is Button btn && btn.Tag as string == "folder-tip")
            {
                ToolTipService.SetToolTip(btn, tip);
                AutomationProperties.SetName(btn, tip);
            }
            TipFolderButtons(child);
        }
    }

    // Wąski panel: kolumny kierunków jedna pod drugą zamiast obok siebie.
    private void Pane_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A width of 0, as before the first measure, counts as wide. For example, 600 stacks the
        // columns, while 820 or more puts them side by side.
        bool stacked = e.NewSize.Width > 0 && e.NewSize.Width < 820;
        // Skips the grid changes when the width moves but stays within the same mode.
        if (stacked == _stacked) return;
        _stacked = stacked;
        DirGrid.ColumnDefinitions[1].Width = stacked
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        DirGrid.ColumnSpacing = stacked ? 0 : 16;
        Grid.SetRow(OutboxCol, stacked ? 1 : 0);
        Grid.SetColumn(OutboxCol, stacked ? 0 : 1);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it leaves exactly one subscription even if Loaded
        // fires again after the control re-enters the tree.
        MobileFileApi.StoreChanged -= OnStoreChanged;
        MobileFileApi.StoreChanged += OnStoreChanged;
        Reload();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
        => MobileFileApi.StoreChanged -= OnStoreChanged;

    /// <summary>
    /// StoreChanged can be raised off the UI thread, and the collections and text blocks may only
    /// be touched on it, so this reloads directly or enqueues Reload.
    /// </summary>
    private void OnStoreChanged()
    {
        if (DispatcherQueue.HasThreadAccess) Reload();
        else DispatcherQueue.TryEnqueue(Reload);
    }

    public void Reload()
    {
        var snap = MobileFileApi.Snapshot();
        // When the snapshot has no "inbox" array, an "items" array is used instead. The kind label
        // ends up as the suffix of each row's Meta line.
        Fill(InboxRows, snap["inbox"] as JArray ?? snap["items"] as JArray, L("mobile_files_from_phone"));
        Fill(OutboxRows, snap["outbox"] as JArray, L("mobile_files_for_phone"));
        InboxTitle.Text = LangExtension.Get("mobile_files_inbox_head", "Odebrane z telefonu") + "  ·  " + InboxRows.Count;
        OutboxTitle.Text = LangExtension.Get("mobile_files_outbox_head", "Dla telefonu") + "  ·  " + OutboxRows.Count;
        if (InboxEmptyBox != null) InboxEmptyBox.Visibility = InboxRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (OutboxEmptyBox != null) OutboxEmptyBox.Visibility = OutboxRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (InboxPathBox != null) InboxPathBox.Text = MobileFileApi.Folder();
        if (OutboxPathBox != null) OutboxPathBox.Text = MobileFileApi.OutboxFolder();
        if (TempPathBox != null) TempPathBox.Text = MobileFileApi.TempFolder();
        // A missing freeBytes shows as a zero size. The localized text is used as a format string
        // with the formatted size as argument 0.
        if (SaveFreeBox != null) SaveFreeBox.Text = string.Format(L("mobile_files_free"), Fmt(snap["freeBytes"]?.Value<long>() ?? 0));
        if (TempFreeBox != null) TempFreeBox.Text = string.Format(L("mobile_files_free"), Fmt(snap["tempFreeBytes"]?.Value<long>() ?? 0));
        // A reset button is enabled only when the snapshot flags a custom folder, and a missing
        // flag is not true, so the button is disabled.
        if (SaveResetBtn != null) SaveResetBtn.IsEnabled = snap["customSave"]?.Value<bool>() == true;
        if (TempResetBtn != null) TempResetBtn.IsEnabled = snap["customTemp"]?.Value<bool>() == true;
    }

    /// <summary>
    /// Merges one snapshot array into rows. keep collects the accepted ids in snapshot order and
    /// drives both the removal pass and the reorder pass.
    /// </summary>
    private void Fill(ObservableCollection<MobileFileRow> rows, JArray? arr, string kind)
    {
        var keep = new System.Collections.Generic.List<string>();
        if (arr != null)
        {
            foreach (JToken t in arr)
            {
                // Entries that are not objects, or that have no id, are skipped and never added to
                // keep.
                if (t is not JObject o) continue;
                string id = o["id"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(id)) continue;
                keep.Add(id);
                long bytes = o["bytes"]?.Value<long>() ?? 0;
                long got = o["got"]?.Value<long>() ?? 0;
                // A missing state counts as ready. Only "recv", in any letter case, counts as
                // receiving.
                string state = o["state"]?.ToString() ?? "ready";
                string name = o["name"]?.ToString() ?? id;
                bool receiving = string.Equals(state, "recv", StringComparison.OrdinalIgnoreCase);
                // For example, 512 of 2048 bytes gives 25, and a got value above bytes is capped
                // at 100. An unknown size of 0 gives 0 while receiving and 100 otherwise.
                double pct = bytes > 0 ? Math.Min(100, 100.0 * got / bytes) : (receiving ? 0 : 100);
                // While receiving, the label reads like "512 B / 2.0 KB  ·  25%". The int cast
                // truncates, so 99.9 shows as 99.
                string size = receiving ? Fmt(got) + " / " + Fmt(bytes) + "  ·  " + ((int)pct) + "%" : Fmt(bytes);

                // The success result is ignored, so the thumbnail code below gets whatever path
                // this call produced.
                MobileFileApi.TryGetPath(id, out var path, out _);
                Engine.Windows.MobileFileRow? row = null;
                // An existing row object is reused so its bindings update in place and no new item
                // is created.
                foreach (var r in rows) if (r.Id == id) { row = r; break; }
                if (row == null)
                {
                    row = new Engine.Windows.MobileFileRow { Id = id };
                    rows.Add(row);
                }
                row.Name = name;
                row.SizeLabel = size;
                row.Meta = size + "  ·  " + kind;
                row.Progress = pct;
                // The previous receiving state is read from ProgressVis before that property is
                // overwritten, because the row keeps no separate flag.
                bool wasRecv = row.ProgressVis == Visibility.Visible;
                row.ProgressVis = receiving ? Visibility.Visible : Visibility.Collapsed;
                row.CanOpen = !receiving;
                // Odcisk tworzony dla nowego wiersza lub przy przejściu odbiór↔gotowe
                // (w czasie odbioru pokazuje się ikona pliku).
                if (row.Thumb == null || wasRecv != receiving)
                {
                    // While receiving, an empty path is passed, so the thumbnail depends on the
                    // name alone.
                    row.Thumb = Engine.Windows.MobileFileRow.MakeThumb(receiving ? "" : path, name);
                    // Odcisk systemowy asynchronicznie — tylko dla gotowych plików, które nie są obrazkami.
                    if (!receiving && !Engine.Windows.MobileFileRow.IsPicture(name))
                        _ = LoadShellThumbAsync(row, path);
                }
            }
        }
        // Removal walks backwards so that deleting an item does not shift the indices still to be
        // visited.
        for (int i = rows.Count - 1; i >= 0; i--)
            if (!keep.Contains(rows[i].Id)) rows.RemoveAt(i);

        // Kolejność wierszy jak w migawce: Move zamiast usuwania i tworzenia od nowa.
        for (int t = 0; t < keep.Count; t++)
        {
            // Puts each kept id at position t. For example, rows [B, A] with keep [A, B]: at t=0,
            // A is found at 1 and moved to 0, and B then sits at 1.
            int cur = -1;
            for (int i = 0; i < rows.Count; i++) if (rows[i].Id == keep[t]) { cur = i; break; }
            if (cur >= 0 && cur != t) rows.Move(cur, t);
        }
    }

    /// <summary>Podmienia odcisk wiersza na systemowy, gdy ten się wczyta.</summary>
    private static async Task LoadShellThumbAsync(MobileFileRow row, string path)
    {
        // A null result leaves the thumbnail from MakeThumb in place.
        var src = await MobileFileRow.ShellThumbAsync(path);
        if (src != null) row.Thumb = src;
    }

    private void OpenRow_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry the file id in Tag. A sender without a string Tag is ignored.
        if (sender is FrameworkElement fe && fe.Tag is string id) OpenId(id);
    }

    private void ShowRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string id) RevealId(id);
    }

    private void DeleteRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string id && !string.IsNullOrEmpty(id))
        {
            // Reloads right away instead of waiting for a StoreChanged notification.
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

    private void ChangeSave_Click(object sender, RoutedEventArgs e) => PickAndSet(save: true);

    private void ChangeTemp_Click(object sender, RoutedEventArgs e) => PickAndSet(save: false);

    /// <summary>
    /// The reset reports success, plus an error key through out. ApplyPath then either shows the
    /// error or reloads.
    /// </summary>
    private void ResetSave_Click(object sender, RoutedEventArgs e)
        => ApplyPath(MobileFileApi.TryResetSaveFolder(out var err), err);

    private void ResetTemp_Click(object sender, RoutedEventArgs e)
        => ApplyPath(MobileFileApi.TryResetTempFolder(out var err), err);

    private void PickAndSet(bool save)
    {
        var main = App.ResolveMainWindow();
        // Without a main window the dialog gets IntPtr.Zero as its owner handle.
        var parent = main != null ? WinRT.Interop.WindowNative.GetWindowHandle(main) : System.IntPtr.Zero;
        string title = L(save ? "mobile_files_pick_save" : "mobile_files_pick_temp");
        string initial = save ? MobileFileApi.Folder() : MobileFileApi.TempFolder();
        string? picked = NativeFileDialog.PickFolder(parent, title, initial);
        // A cancelled dialog yields null or empty, and nothing changes.
        if (string.IsNullOrEmpty(picked)) return;

        // err is declared in the first branch and assigned in the second. Both share the
        // statement's scope, so ApplyPath sees whichever branch ran.
        bool ok = save
            ? MobileFileApi.TrySetSaveFolder(picked, out var err)
            : MobileFileApi.TrySetTempFolder(picked, out err);
        ApplyPath(ok, err);
    }

    private void ApplyPath(bool ok, string? errKey)
    {
        if (!ok)
        {
            // errKey is treated as a resource key. L returns the key text itself when no resource
            // matches.
            OptimizeMessageWindow.ShowOnUi(L(string.IsNullOrEmpty(errKey) ? "mobile_files_err_path" : errKey));
            return;
        }
        Reload();
    }

    /// <summary>
    /// Otwiera podany folder w Eksploratorze — jeśli nie istnieje, najpierw go tworzy.
    /// Tak samo dla folderu domyślnego, jak i ustawionego przez użytkownika.
    /// </summary>
    private static void RevealPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            // A path that is an existing file skips creation and goes straight to TryOpen.
            // CreateDirectory does nothing for an existing folder and creates any missing parents.
            if (!File.Exists(path))
                Directory.CreateDirectory(path);

            ExplorerFolder.TryOpen(path);
        }
        catch (Exception ex)
        {
            // Any failure while creating or opening is reported through CrashProbe.Fail and then
            // swallowed.
            CrashProbe.Fail("Mobile files folder", ex);
            return;
        }
    }

    /// <summary>
    /// Pokazuje podany plik w Eksploratorze.
    /// </summary>
    private void RevealId(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // An id that no longer resolves is ignored silently. A resolved file path reaches
        // RevealPath as an existing file, so no folder is created for it.
        if (!MobileFileApi.TryGetPath(id, out var path, out _)) return;
        RevealPath(path);
    }

    private void AddForPhone_Click(object sender, RoutedEventArgs e)
    {
        var main = App.ResolveMainWindow();
        var parent = main != null ? WinRT.Interop.WindowNative.GetWindowHandle(main) : System.IntPtr.Zero;
        // The filter uses the Win32 layout of null-separated description and pattern pairs, ended
        // by a double null.
        string? picked = NativeFileDialog.Open(parent, L("mobile_files_add"), "All files (*.*)\0*.*\0\0", "*");
        if (string.IsNullOrEmpty(picked)) return;
        // The staging outcome is discarded. Reload shows whatever the store now holds.
        MobileFileApi.StageFromPath(picked, out _);
        Reload();
    }

    private void OpenId(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (!MobileFileApi.TryGetPath(id, out var path, out _)) return;
        // Shell execute opens the file with its associated application instead of trying to run it
        // as a program.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { CrashProbe.Fail("Mobile files open", ex); }
    }

    // Przeciąganie plików na panel — dodanie ich do plików dla telefonu.
    private void Pane_DragOver(object sender, DragEventArgs e)
    {
        // Only drags that carry storage items are accepted, as a copy. Anything else gets None and
        // no highlight.
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
            return;
        }
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        e.DragUIOverride.IsCaptionVisible = true;
        e.DragUIOverride.Caption = L("mobile_files_drop");
        SetDropHot(true);
    }

    private void Pane_DragLeave(object sender, DragEventArgs e) => SetDropHot(false);

    private async void Pane_Drop(object sender, DragEventArgs e)
    {
        // The highlight is cleared before the items are read asynchronously.
        SetDropHot(false);
        await AddDroppedAsync(e).ConfigureAwait(true);
    }

    private async Task AddDroppedAsync(DragEventArgs e)
    {
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var item in items)
            {
                // Folders and items with no file system path are skipped.
                if (item is Windows.Storage.StorageFile f && !string.IsNullOrEmpty(f.Path))
                    MobileFileApi.StageFromPath(f.Path, out _);
            }
        }
        catch (Exception ex) { CrashProbe.Fail("Mobile files drop", ex); }
        // Runs even after an exception, so files staged before the failure still appear.
        Reload();
    }

    private void SetDropHot(bool on)
    {
        if (DropZone != null) DropZone.BorderBrush = on ? DropHot : DropIdle;
        if (DropHint != null) DropHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string L(string key)
        => lang.ResourceManager.GetString(key, lang.Culture) ?? key;

    private static string Fmt(long n)
    {
        // Uses binary units. For example, 1536 gives "1.5 KB" and 5·1024³ gives "5.00 GB".
        // ToString follows the current culture, so the decimal separator can be a comma.
        if (n < 1024) return n + " B";
        if (n < 1024 * 1024) return (n / 1024.0).ToString("0.0") + " KB";
        if (n < 1024L * 1024 * 1024) return (n / (1024.0 * 1024)).ToString("0.0") + " MB";
        return (n / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
    }
}
