/*
 * Handles the disk-usage window's scan progress, result display, folder navigation, tabs, search
 * and sorting, and the item list. A timer tick reads counters the scanner updates, and ClearResult
 * and ShowResult reset or fill the shared state: current folder, map root, selection, back and
 * forward stacks, file list and live-read cache. ShowList rebuilds the list from that state. It is
 * called after nearly every change and may start a live folder read. RefreshFiles and
 * LoadLiveAsync do their work on background tasks. Each keeps its own CancellationTokenSource in a
 * field, and a result is applied only while that source is still the current one, so a newer
 * request always wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Enumeration;
using FileAttributes = System.IO.FileAttributes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using MessageBox = lanneren.Core.Compat.MessageBox;
using MessageBoxButton = lanneren.Core.Compat.MessageBoxButton;
using MessageBoxImage = lanneren.Core.Compat.MessageBoxImage;
using MessageBoxResult = lanneren.Core.Compat.MessageBoxResult;
using Path = System.IO.Path;
using Point = Windows.Foundation.Point;
using String = System.String;

namespace lanneren.Engine.Windows;

/// <summary>
/// Porządkowanie dysku. Jedno rzetelne skanowanie liczy wszystko (rozmiar, liczby, daty, rozszerzenia),
/// a drzewo, mapa, listy i wykresy tylko to przeglądają.
/// </summary>
public sealed partial class DiskUsageWindow
{
    /// <summary>
    /// Polls the shared progress object and updates the scan HUD; a non-negative Fraction selects
    /// the determinate bar, a negative one the indeterminate folder-walk display.
    /// </summary>
    void ProgressTick(object sender, object e)
    {
        // The field is copied to a local so the rest of the tick works on one object even if
        // _progress is replaced or cleared meanwhile.
        DiskScanProgress p = _progress;
        if (p is null || _closed) return;
        // The counters are written by the scanning thread, so Interlocked.Read gives whole 64-bit
        // values rather than torn reads.
        long n = Interlocked.Read(ref p.Files), d = Interlocked.Read(ref p.Dirs), b = Interlocked.Read(ref p.Bytes);
        double frac = p.Fraction;
        // For example, a Fraction of 0.42 sets the bar to 42 and shows "42% · n records".
        if (frac >= 0)
        {
            ScanBar.IsIndeterminate = false;
            ScanBar.Value = frac * 100;
            ScanHudTitle.Text = T("Szybki odczyt tablicy MFT...", "Fast MFT read...");
            ScanHudCount.Text = T($"{frac * 100:0}% · {n:N0} rekordów", $"{frac * 100:0}% · {n:N0} records");
        }
        else
        {
            ScanBar.IsIndeterminate = true;
            ScanHudTitle.Text = T("Skanowanie folderów...", "Scanning folders...");
            ScanHudCount.Text = T($"{n:N0} plików · {d:N0} folderów · {FormatBytes(b)}", $"{n:N0} files · {d:N0} folders · {FormatBytes(b)}");
        }
        ScanHudPath.Text = p.Current;
        StatTime.Text = Seconds(_scanClock.Elapsed);
    }

    /// <summary>Czyści wynik. Zwiększa epokę renderu.</summary>
    void ClearResult()
    {
        _renderEpoch++;
        // Cancelling the pending largest-files query makes its continuation drop its list, so the
        // old result cannot refill _files after the clear.
        _filesCts?.Cancel();
        _result = null;
        _folder = null;
        _mapRoot = null;
        _selected = null;
        _hover = null;
        _liveFor = null;
        _liveItems = null;
        // The history stacks hold folders of the old result and would point into a discarded tree.
        _back.Clear();
        _forward.Clear();
        _files = new List<DiskNode>();
        _filterMask = null;
        _filterLabel = "";
        _extBrushes.Clear();
        _cacheDirty = false;
        _labels = null;
        LabelsCanvas.Children.Clear();
        MapImage.Source = null;
        _bitmap = null;
        HideSelection();
        HoverRect.Visibility = Visibility.Collapsed;
        MapHoverChip.Visibility = Visibility.Collapsed;
        // With _result null, these updates fall back to placeholders: UpdateStats shows "-" and
        // ShowList shows the empty-state text.
        UpdateStats();
        ShowTypes();
        ShowList();
        UpdateDetails();
        UpdateMapBar();
        UpdateNavButtons();
        UpdateScanButton();
    }

    /// <summary>
    /// Both the list folder and the map start at the scan root with nothing selected; RefreshFiles
    /// then fills the largest-files list in the background.
    /// </summary>
    void ShowResult(DiskScanResult result)
    {
        _result = result;
        _folder = result.Root;
        _mapRoot = result.Root;
        _selected = null;
        _extBrushes.Clear();
        UpdateStats();
        ShowTypes();
        ShowList();
        UpdateDetails();
        UpdateMapBar();
        UpdateNavButtons();
        UpdateScanButton();
        RequestRender();
        RefreshFiles();
        MapHintChip.Visibility = Visibility.Visible;
        // The small-items hint is shown only when the scan grouped small items, that is, when
        // SmallThreshold is above zero.
        MapHintSmallPanel.Visibility = result.SmallThreshold > 0 ? Visibility.Visible : Visibility.Collapsed;
        SetTip(MapHintSmallPanel, T("Szare kafelki to pliki i foldery poniżej 1 MB zebrane razem. Lista pokazuje je pojedynczo.", "Grey tiles are files and folders under 1 MB grouped together. The list shows them one by one."));
    }

    void UpdateStats()
    {
        // Without a result, every statistic shows "-" in a single chained assignment.
        if (_result is null)
        {
            StatSize.Text = StatFiles.Text = StatDirs.Text = StatTime.Text = "-";
            return;
        }
        DiskDir r = _result.Root;
        StatFiles.Text = r.FileCount.ToString("N0", CultureInfo.CurrentCulture);
        StatDirs.Text = r.DirCount.ToString("N0", CultureInfo.CurrentCulture);
        StatSize.Text = FormatBytes(r.Size);
        StatTime.Text = Seconds(_result.Elapsed);
    }

    // ----- busy state -----

    void SetBusy(bool busy)
    {
        // Folder and drive buttons are disabled while busy so another scan cannot be started over
        // a running one.
        _busy = busy;
        FolderButton.IsEnabled = !busy;
        foreach (Button b in _driveButtons) b.IsEnabled = !busy;
        UpdateScanButton();
        UpdateDetails();
    }

    // ----- nawigacja -----

    /// <summary>
    /// Przechodzi do folderu i ustawia zaznaczenie na nim (albo na jego pozycji w nim).
    /// </summary>
    void NavigateTo(DiskDir folder, DiskNode select, bool record = true, bool moveMap = true, bool focusList = false)
    {
        // History is recorded only for a real change of folder, so selecting another item in the
        // same folder does not grow the back stack; a new branch clears the forward stack.
        if (_folder is not null && record && _folder != folder)
        {
            _back.Push(_folder);
            _forward.Clear();
        }
        _folder = folder;
        _selected = select;
        // Navigating always shows the folders tab, because the target is a folder view.
        if (_tab != "folders")
        {
            _tab = "folders";
            TabFolders.IsChecked = true;
        }
        if (moveMap)
        {
            // Transient folders come from a live read and are not part of the scanned tree, so the
            // map is rooted at the nearest non-transient ancestor instead.
            DiskDir m = folder;
            while (m is { Transient: true }) m = m.Parent;
            if (m is not null) SetMapRoot(m);
        }
        UpdateNavButtons();
        ShowList();
        UpdateDetails();
        if (focusList) ItemsList.Focus(FocusState.Programmatic);
    }

    void Back_Click(object sender, RoutedEventArgs e) => GoBack();
    void Forward_Click(object sender, RoutedEventArgs e) => GoForward();

    void GoBack()
    {
        if (_back.Count == 0 || _folder is null) return;
        DiskDir prev = _back.Pop();
        _forward.Push(_folder);
        // When the current folder IsUnder the previous one, the child of prev on the path back
        // down is selected. For example, going back from C:\a\b to C:\a selects b.
        NavigateTo(prev, _folder.IsUnder(prev) ? ChildOf(prev, _folder) : null, record: false);
    }

    void GoForward()
    {
        if (_forward.Count == 0 || _folder is null) return;
        DiskDir next = _forward.Pop();
        _back.Push(_folder);
        // Forward navigation keeps no selection, since the target's relation to the current folder
        // is not checked.
        NavigateTo(next, null, record: false);
    }

    void Up_Click(object sender, RoutedEventArgs e)
    {
        if (_folder?.Parent is null) return;
        DiskDir from = _folder;
        // The folder being left is passed as the selection, so ShowList highlights it in its
        // parent.
        NavigateTo(_folder.Parent, from);
    }

    void UpdateNavButtons()
    {
        BackButton.IsEnabled = _back.Count > 0 && _result is not null;
        ForwardButton.IsEnabled = _forward.Count > 0 && _result is not null;
        // Up is only offered on the folders tab and only below the root.
        UpButton.IsEnabled = _tab == "folders" && _folder?.Parent is not null;
        BuildCrumbs();
    }

    void BuildCrumbs()
    {
        CrumbPanel.Children.Clear();
        if (_result is null) return;
        // The largest-files tab has no folder path, so a count label replaces the breadcrumbs.
        if (_tab == "largest")
        {
            string note = _result.SmallThreshold > 0 ? T(" (pliki od 1 MB)", " (files from 1 MB)") : "";
            // The "from 1 MB" note is added when the scan grouped small items.
            CrumbPanel.Children.Add(new TextBlock { Text = T($"{_files.Count} największych plików w całym skanie", $"{_files.Count} largest files in the whole scan") + note, FontSize = 11.5, Foreground = Brush("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            return;
        }
        DiskDir folder = _folder;
        if (folder is null) return;
        List<DiskDir> trail = new();
        // Walks the Parent chain up to the root and then reverses it, so the crumbs read from root
        // to current folder.
        for (DiskDir d = folder; d is not null; d = d.Parent) trail.Add(d);
        trail.Reverse();
        for (int i = 0; i < trail.Count; i++)
        {
            DiskDir d = trail[i];
            if (i > 0) CrumbPanel.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 9, Foreground = Brush("SwDimBrush"), Margin = new Thickness(2, 0, 2, 0) });
            Button b = new()
            {
                Content = new TextBlock { Text = i == 0 ? d.Name.TrimEnd('\\') : d.Name, FontSize = 11.5 },
                Padding = new Thickness(6, 3, 6, 3), MinHeight = 0, MinWidth = 0,
                Background = Transparent,
                BorderThickness = new Thickness(0), Tag = d
            };
            if (StyleRes("SwGhostButton") is Style st) b.Style = st;
            b.Padding = new Thickness(6, 3, 6, 3);
            // The last crumb is the current folder and is shown in semi-bold.
            if (i == trail.Count - 1) b.FontWeight = FontWeights.SemiBold;
            b.Click += (s, _) =>
            {
                // Clicking a crumb for an ancestor selects the child on the way back down toward
                // the folder that was open.
                if (s is FrameworkElement fe && fe.Tag is DiskDir dd && dd != _folder)
                    NavigateTo(dd, _folder is not null && _folder.IsUnder(dd) ? ChildOf(dd, _folder) : null);
            };
            CrumbPanel.Children.Add(b);
        }
        // Layout is forced first so ScrollableWidth includes the new crumbs; scrolling to the end
        // keeps the current folder in view.
        CrumbScroll.UpdateLayout();
        CrumbScroll.ChangeView(CrumbScroll.ScrollableWidth, null, null, disableAnimation: true);
    }

    // ----- zakładki, szukaj, sortowanie -----

    void Tab_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders without a string tag and clicks on the tab that is already active.
        if (sender is not FrameworkElement f || f.Tag is not string tag || tag == _tab) return;
        _tab = tag;
        // Mapa zawsze pokazuje to samo, co lista: przejście na zakładkę „Największe pliki" ustawia ją na cały dysk.
        if (_tab == "largest" && _result is not null) SetMapRoot(_result.Root);
        else if (_folder is not null) SetMapRoot(MapTargetDir(_folder));
        UpdateNavButtons();
        ShowList();
    }

    void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Debounces typing: each keystroke restarts a 250 ms timer, and the search is applied only
        // after a pause. The largest tab re-runs the background query because the search is passed
        // into it; the folders tab only filters the list.
        _searchTimer ??= NewTimer(250, (_, _) =>
        {
            _searchTimer.Stop();
            _search = (SearchBox.Text ?? "").Trim();
            if (_tab == "largest") RefreshFiles(); else ShowList();
            UpdateFilterChip();
        });
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    void Sort_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement f || f.Tag is not string key) return;
        // Clicking the active column flips the direction. A new column starts descending, except
        // name, which starts ascending.
        if (_sortKey == key) _sortDesc = !_sortDesc;
        else { _sortKey = key; _sortDesc = key != "name"; }
        UpdateSortHeaders();
        ShowList();
    }

    void UpdateSortHeaders()
    {
        SortName.Content = SortHeader(T("Nazwa", "Name"), "name", true);
        SortSize.Content = SortHeader(T("Rozmiar", "Size"), "size", false);
        SortFiles.Content = SortHeader(T("Pliki", "Files"), "files", false);
        SortDate.Content = SortHeader(T("Zmiana", "Modified"), "date", false);
    }

    object SortHeader(string text, string key, bool left)
    {
        StackPanel p = new() { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right };
        bool active = _sortKey == key;
        p.Children.Add(new TextBlock { Text = text, FontSize = 11.5, Foreground = Brush(active ? "SwFgBrush" : "SwDimBrush") });
        // Only the active column gets a direction arrow.
        if (active) p.Children.Add(new FontIcon { Glyph = _sortDesc ? "\uE70D" : "\uE70E", FontSize = 8, Foreground = Brush("SwAccHiBrush") });
        return p;
    }

    IEnumerable<DiskNode> Sorted(IEnumerable<DiskNode> items)
    {
        // The first key puts grouped bucket nodes after ordinary items, whichever direction is
        // chosen.
        IOrderedEnumerable<DiskNode> ordered = items.OrderBy(n => n.IsBucket ? 1 : 0);
        // Name sorting keeps folders before files in both directions. Any key other than name,
        // date or files sorts by size.
        return _sortKey switch
        {
            "name" => _sortDesc
                ? ordered.ThenBy(n => n.IsDir ? 0 : 1).ThenByDescending(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
                : ordered.ThenBy(n => n.IsDir ? 0 : 1).ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase),
            "date" => _sortDesc ? ordered.ThenByDescending(n => n.ModifiedTicks) : ordered.ThenBy(n => n.ModifiedTicks),
            "files" => _sortDesc ? ordered.ThenByDescending(n => n.Files) : ordered.ThenBy(n => n.Files),
            _ => _sortDesc ? ordered.ThenByDescending(n => n.Size) : ordered.ThenBy(n => n.Size),
        };
    }

    // ----- pliki (lista zakładki „Największe pliki" i podział wg typu) -----

    void RefreshFiles()
    {
        // Cancels any earlier query. The filter mask and search text are copied to locals so the
        // background task works on a fixed snapshot.
        _filesCts?.Cancel();
        if (_result is null) return;
        CancellationTokenSource cts = new();
        _filesCts = cts;
        DiskDir root = _result.Root;
        bool[] mask = _filterMask;
        string query = _search;
        Task.Run(() =>
        {
            List<DiskNode> list = new();
            list.AddRange(DiskUsageScanner.LargestFiles(root, FilesTabCount, mask, query, cts.Token));
            // Sorts largest first, so the list is ordered by size before ShowList applies the
            // chosen sort.
            list.Sort((a, b) => b.Size.CompareTo(a.Size));
            return list;
        }, cts.Token).ContinueWith(t =>
        {
            // Faulted or cancelled runs are dropped; only a completed, uncancelled query reaches
            // the UI.
            if (t.Status != TaskStatus.RanToCompletion || cts.IsCancellationRequested) return;
            List<DiskNode> list = t.Result;
            DispatcherQueue?.TryEnqueue(() =>
            {
                // Runs on the UI thread. The list is applied only if the window is open and no
                // newer RefreshFiles has replaced _filesCts.
                if (_closed || !ReferenceEquals(cts, _filesCts)) return;
                _files = list;
                ShowList();
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// A folder needs a live read when the scan grouped some of its items into a bucket, or when it
    /// was itself found by a live read.
    /// </summary>
    bool NeedsLive(DiskDir folder) => folder.Bucket is not null || folder.Transient;

    async Task LoadLiveAsync(DiskDir folder)
    {
        // The new source is stored before the previous one is cancelled, which makes any earlier
        // read fail its reference check.
        CancellationTokenSource cts = new();
        _liveCts?.Cancel();
        _liveCts = cts;
        ListLoading.IsActive = true;
        ListEmpty.Visibility = Visibility.Collapsed;
        DiskExtTable exts = _result!.ExtTable;
        List<DiskNode> items = await Task.Run(() => ReadLive(folder, exts), cts.Token);
        // A superseded or closed-window read is discarded. The newer read owns the loading
        // indicator.
        if (_closed || !ReferenceEquals(cts, _liveCts)) return;
        // If the user has moved to another folder, the items are dropped and only the spinner is
        // turned off.
        if (!ReferenceEquals(_folder, folder))
        {
            ListLoading.IsActive = false;
            return;
        }
        _liveFor = folder;
        _liveItems = items;
        ListLoading.IsActive = false;
        ShowList();
        RequestRender();
    }

    /// <summary>Odczyt folderu na żywo; pozycje znane ze skanu są brane ze skanu.</summary>
    static List<DiskNode> ReadLive(DiskDir folder, DiskExtTable exts)
    {
        // Scanned items are indexed by name, without case and without buckets, so entries the scan
        // already measured are reused instead of measured again.
        Dictionary<string, DiskNode> just = new(StringComparer.OrdinalIgnoreCase);
        foreach (DiskNode n in folder.Items) if (n is not DiskBucket) just[n.Name] = n;
        List<DiskNode> items = new();
        HashSet<string> here = new(StringComparer.OrdinalIgnoreCase);
        EnumerationOptions opts = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None, RecurseSubdirectories = false };
        // Lists one level only. AttributesToSkip is None, so hidden and system entries are
        // included.
        var enumerable = new FileSystemEnumerable<(string Name, bool IsDir, long Size, FileAttributes Attrs, long Ticks)>(folder.FullPath, (ref FileSystemEntry o) => (o.FileName.ToString(), (o.Attributes & FileAttributes.Directory) != 0, o.Length, o.Attributes, o.LastWriteTimeUtc.Ticks), opts);
        foreach (var e in enumerable)
        {
            string name = e.Name;
            here.Add(name);
            if (just.TryGetValue(name, out DiskNode old)) { items.Add(old); continue; }
            if (e.IsDir)
            {
                string sub = Path.Combine(folder.FullPath, name);
                // Directories that are reparse points with a link target are left out, so links
                // are not followed or counted.
                if ((e.Attrs & FileAttributes.ReparsePoint) != 0 && new DirectoryInfo(sub).LinkTarget is not null) continue;
                (long size, long files, long dirs) = SmallTree(sub);
                items.Add(new DiskDir { Name = name, Parent = folder, Transient = true, Size = size, FileCount = files, DirCount = dirs, ModifiedTicks = e.Ticks });
            }
            else
            {
                // Files carrying Offline or either of the other two listed attribute bits count as
                // zero bytes; all others use their reported length.
                long size = (e.Attrs & (FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000)) == 0 ? e.Size : 0;
                items.Add(new DiskNode { Name = name, Parent = folder, Transient = true, Size = size, ModifiedTicks = e.Ticks, Ext = exts.OfName(name).Id });
            }
        }
        // Pozycje ze skanu, których odczyt na żywo nie zwrócił, zostają.
        foreach (DiskNode n in folder.Items) if (n is not DiskBucket && !here.Contains(n.Name)) items.Add(n);
        return items;
    }

    /// <summary>Rozmiar oraz liczba plików i folderów poddrzewa z jednego obejścia (tylko odczyt na żywo).</summary>
    static (long size, long files, long dirs) SmallTree(string path)
    {
        long size = 0, files = 0, dirs = 0;
        try
        {
            EnumerationOptions opts = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint, RecurseSubdirectories = true };
            var enumerable = new FileSystemEnumerable<(bool IsDir, long Size)>(path, (ref FileSystemEntry o) => ((o.Attributes & FileAttributes.Directory) != 0, o.Length), opts);
            foreach (var (isDir, len) in enumerable)
            {
                if (isDir) dirs++; else { files++; size += len; }
                // Past 20000 entries the walk stops, so the returned totals are then lower bounds.
                if (files + dirs > 20000) break;   // ochrona przed zawieszeniem przy milionie malutkich plików
            }
        }
        catch { }
        return (size, files, dirs);
    }

    void ShowList()
    {
        // _syncing stays true while the list source and selection are replaced, and is reset at
        // the end.
        _syncing = true;
        List<DuRow> rows = new();
        DiskNode toSelect = null;
        if (_result is null)
        {
            ListEmptyText.Text = _busy ? T("Trwa skan...", "Scanning...") : T("Brak wyników. Wybierz dysk albo folder i kliknij Skanuj.", "No results yet. Pick a drive or folder and click Scan.");
        }
        else if (_tab == "folders")
        {
            DiskDir folder = _folder ?? _result.Root;
            IEnumerable<DiskNode> pool;
            if (NeedsLive(folder))
            {
                // Live items are used only when they were read for this same folder; otherwise the
                // scanned items are shown until the read finishes.
                if (ReferenceEquals(_liveFor, folder) && _liveItems is not null) pool = _liveItems;
                else { pool = folder.Items; _ = LoadLiveAsync(folder); }   // odczyt na żywo w tle; do czasu wyniku lista ze skanu
            }
            else pool = folder.Items;

            // The folder size is clamped to at least 1 so an empty folder does not divide by zero
            // in the row percentages.
            long denom = System.Math.Max(folder.Size, 1);
            int cap = ListCap;
            int rest = 0;
            long restSize = 0;
            foreach (DiskNode n in Sorted(pool))
            {
                if (_search.Length > 0 && n.Name.IndexOf(_search, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                if (n is DiskBucket && NeedsLive(folder) && ReferenceEquals(_liveFor, folder)) continue;   // zgrupowane pozycje zastępuje odczyt na żywo
                // Items beyond the cap are folded into one summary row. For example, three extra
                // items of 1, 2 and 3 MB give rest 3 and restSize 6 MB.
                if (rows.Count >= cap) { restSize += n.Size; rest++; continue; }
                rows.Add(MakeRow(n, denom, n.Unreadable ? T("brak dostępu", "no access") : null));
            }
            if (rest > 0) rows.Add(MoreRow(rest, restSize, denom));
            // Matching uses SameItem because a live read can produce a different object for the
            // same entry. If no row matches, the child on the path to the selection is used.
            toSelect = _selected is null ? null : rows.Select(r => r.Node).FirstOrDefault(n => SameItem(n, _selected)) ?? ChildOf(folder, _selected);
            ListEmptyText.Text = folder.Unreadable ? T("Brak dostępu do tego folderu.", "No access to this folder.")
                : _search.Length > 0 ? T("Nic nie pasuje do wyszukiwania w tym folderze.", "Nothing in this folder matches the search.")
                : T("Pusty folder.", "Empty folder.");
        }
        else
        {
            long denom = System.Math.Max(_result.Root.Size, 1);
            // Percentages here are taken against the whole scan, and each row's note shows its
            // parent folder's path.
            foreach (DiskNode n in Sorted(_files)) rows.Add(MakeRow(n, denom, n.Parent?.FullPath));
            toSelect = _selected;
            ListEmptyText.Text = T("Brak plików pasujących do filtrów.", "No files match the filters.");
        }

        UpdateFilterChip();
        ItemsList.ItemsSource = rows;
        // The empty placeholder stays hidden while a live read is still loading.
        ListEmpty.Visibility = rows.Count == 0 && !ListLoading.IsActive ? Visibility.Visible : Visibility.Collapsed;
        DuRow select = toSelect is null ? null : rows.FirstOrDefault(r => r.Node == toSelect);
        if (select is not null)
        {
            ItemsList.SelectedItem = select;
            ItemsList.ScrollIntoView(select);
        }
        _syncing = false;
    }

    /// <summary>
    /// Two nodes count as the same entry when they share the same parent object, are both files or
    /// both folders, and have names that match without case.
    /// </summary>
    static bool SameItem(DiskNode a, DiskNode b) =>
        ReferenceEquals(a.Parent, b.Parent) && a.IsDir == b.IsDir &&
        string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

    // ----- filtr -----

    void UpdateFilterChip()
    {
        List<string> active = new();
        // The type-filter label is listed only when a mask is set and the label is not empty.
        if (_filterMask is not null && _filterLabel.Length > 0) active.Add(_filterLabel);
        if (_search.Length > 0) active.Add($"\"{_search}\"");
        FilterChip.Visibility = active.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FilterChipText.Text = T("Filtr: ", "Filter: ") + string.Join(", ", active);
    }

    /// <summary>Pozycja folderu na linii, która łączy go z węzłem leżącym głębiej (albo nim samym).</summary>
    static DiskNode ChildOf(DiskDir folder, DiskNode node)
    {
        for (DiskNode cur = node; cur is not null; cur = cur.Parent)
            if (ReferenceEquals(cur.Parent, folder)) return cur;
        return null;
    }
}
