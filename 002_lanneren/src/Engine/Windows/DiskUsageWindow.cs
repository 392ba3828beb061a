/*
 * Keeps the details panel and action buttons in step with the current selection, builds the file
 * and folder action menu, runs shell actions (open, Explorer, properties, clipboard), filters out
 * protected items before removal and drives zooming on the treemap. The selection comes from
 * SelectedNodes or _selected. A null _result means no scan exists yet, and _busy turns off the
 * actions that change the disk. Every zoom goes through SetMapRoot, which lifts transient folders
 * to a real ancestor, rebuilds the breadcrumb bar and either starts a zoom animation kept in
 * _renderTask or queues a plain render. After the tree is edited, FixViewsAfterTreeChange repairs
 * the folder pointers and AfterTreeChange rebuilds every view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using global::Windows.Graphics;
using global::Windows.System;
using global::Windows.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;
using ValueTask = System.Threading.Tasks.ValueTask;
using Application = Microsoft.UI.Xaml.Application;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ListView = Microsoft.UI.Xaml.Controls.ListView;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using ToolTip = Microsoft.UI.Xaml.Controls.ToolTip;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using RadioButtons = Microsoft.UI.Xaml.Controls.RadioButtons;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using KeyEventArgs = Microsoft.UI.Xaml.Input.KeyRoutedEventArgs;
using PointerEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using PointerPoint = global::Windows.UI.Input.PointerPoint;
using VirtualKey = global::Windows.System.VirtualKey;
using Win32Registry = Microsoft.Win32.Registry;
using Timer = Microsoft.UI.Xaml.DispatcherTimer;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Reflection.Metadata;
using WinRT.Interop;
using Win = Microsoft.Win32;

namespace lanneren.Engine.Windows;

/// <summary>
/// Disk Usage Treemap. Draws the scanned space as a treemap, shows details of
/// the selection and offers actions to clean up.
/// </summary>
public sealed partial class DiskUsageWindow
{
    /// <summary>Enables the actions for the selection, reports a protected item and fills in the details panel.</summary>
    private void UpdateDetails()
    {
        // With no scan result the empty collection expression stands in for the selection, so
        // every count check below sees nothing picked.
        var picked = _result == null ? [] : SelectedNodes();
        var can = picked.Count > 0 && !_busy;
        // One unprotected item is enough to enable Delete, so a mixed selection that includes
        // protected items still leaves the button usable.
        var canDelete = can && picked.Any(n => !DiskUsageScanner.IsProtected(n, out _));
        ExplorerButton.IsEnabled = can;
        CopyButton.IsEnabled = can;
        MoreButton.IsEnabled = can;
        DeleteButton.IsEnabled = canDelete;
        // Only a single protected pick replaces the tooltip with its reason; with several picks
        // the generic hint stays even if some of them are protected.
        if (picked.Count == 1 && DiskUsageScanner.IsProtected(picked[0], out var key)) SetTip(DeleteButton, ProtectedReason(key));
        else SetTip(DeleteButton, T("Przenieś do Kosza (Delete). Usuń trwale: Shift+Delete albo menu pod prawym przyciskiem.", "Move to the Recycle Bin (Delete). Delete permanently: Shift+Delete or the right-click menu."));
        // The empty state has two texts, one for no scan yet and one for nothing picked, and it
        // blanks meta and path so values from an earlier pick don't linger.
        if (_result == null || picked.Count == 0)
        {
            DetailGlyph.Glyph = "\uEDA2";
            DetailWell.Background = Brush("SwCardHiBrush");
            DetailName.Text = _result == null
                ? T("Najpierw zeskanuj dysk albo folder", "Scan a drive or folder first")
                : T("Kliknij pozycję na liście albo prostokąt na mapie. Prawy przycisk: akcje.", "Click an item in the list or a rectangle on the map. Right-click: actions.");
            DetailMeta.Text = "";
            DetailPath.Text = "";
            return;
        }
        if (picked.Count > 1)
        {
            // Sizes are summed and shown as a share of the whole scan root, so the share is of the
            // scan and not of the folder on screen.
            var sum = picked.Sum(n => n.Size);
            DetailGlyph.Glyph = "\uE762";
            DetailWell.Background = Brush("SwCardHiBrush");
            DetailName.Text = T($"Zaznaczono {picked.Count} pozycji", $"{picked.Count} items selected");
            DetailMeta.Text = T(FormatBytes(sum) + " razem · " + Pct(sum, _result.Root.Size) + " skanu",
                FormatBytes(sum) + " in total · " + Pct(sum, _result.Root.Size) + " of scan");
            // Only the first four names are listed; six picks show four names followed by ", ...".
            DetailPath.Text = string.Join(", ", picked.Take(4).Select(n => n.Name)) + (picked.Count > 4 ? ", ..." : "");
            return;
        }
        var n = picked[0];
        var share = Pct(n.Size, _result.Root.Size);
        var when = FormatDate(n.ModifiedTicks);
        // Buckets are handled before the general case because they stand for many small files and
        // have no single extension or date to show.
        if (n is DiskBucket bucket)
        {
            DetailGlyph.Glyph = "\uE8FD";
            DetailGlyph.Foreground = Brush("SwFgBrush");
            DetailWell.Background = Brush("SwCardHiBrush");
            DetailName.Text = BucketLabel(bucket);
            DetailMeta.Text = T(FormatBytes(bucket.Size) + " razem · każdy element poniżej 1 MB · " + share + " skanu",
                FormatBytes(bucket.Size) + " in total · each item under 1 MB · " + share + " of scan");
            DetailPath.Text = bucket.FullPath;
            return;
        }
        // Folders get a fixed glyph, while files take the glyph of their extension's category and
        // fall back to Other when ExtOf finds nothing.
        DetailGlyph.Glyph = n.IsDir ? "\uE8B7" : CategoryGlyphs[ExtOf(n.Ext)?.Category ?? (int)ExtCategory.Other];
        DetailGlyph.Foreground = n.IsDir ? Brush("SwAccHiBrush") : IconInk;
        DetailWell.Background = n.IsDir ? Brush("SwCardHiBrush") : ExtBrush(n.Ext);
        // The scan root has no parent, so its full path is shown as the name.
        DetailName.Text = n.Parent == null ? n.FullPath : n.Name;
        DetailMeta.Text = n.IsDir
            ? T($"{FormatBytes(n.Size)} · {n.Files:N0} plików · {n.Dirs:N0} folderów · {share} skanu · zmiana {when}",
                $"{FormatBytes(n.Size)} · {n.Files:N0} files · {n.Dirs:N0} folders · {share} of scan · modified {when}")
            : T($"{FormatBytes(n.Size)} · {share} skanu · zmiana {when}",
                $"{FormatBytes(n.Size)} · {share} of scan · modified {when}");
        DetailPath.Text = n.FullPath;
        // The full path is also set as the tooltip of the path text.
        SetTip(DetailPath, n.FullPath);
    }

    /// <summary>
    /// Maps the key reported by DiskUsageScanner.IsProtected to a message, and any key not listed
    /// gets the system or profile folder text.
    /// </summary>
    private string ProtectedReason(string key) => key switch
    {
        "windows" => T("Pliki Windowsa. Do sprzątania użyj Oczyszczania dysku albo Naprawy Windows.", "Windows files. Use Disk Cleanup or Windows repair instead."),
        "sysfile" => T("Plik systemowy (stronicowanie albo hibernacja). Windows zarządza nim sam.", "System file (paging or hibernation). Windows manages it."),
        "hiber" => T("Plik hibernacji. Nie usuwa się go ręcznie: wyłącz hibernację w Narzędziach (Zwolnij miejsce na dysku), a plik zniknie.", "Hibernation file. Don't delete it by hand: turn off hibernation in Tools (Free up disk space) and the file goes away."),
        "root" => T("Tego nie usuwa się w całości.", "This cannot be removed as a whole."),
        "bucket" => T("To zbiór małych plików. Otwórz folder na liście, żeby zobaczyć je pojedynczo.", "These are small files grouped together. Open the folder in the list to see them one by one."),
        _ => T("Folder systemowy albo profil użytkownika. Usuwaj tylko to, co jest w środku i co znasz.", "System or profile folder. Only remove things inside it that you know."),
    };

    // --- Selection actions --------------------------------------------------
    /// <summary>Opens the Explorer location for the selection.</summary>
    private void Explorer_Click(object sender, RoutedEventArgs e) { if (_selected != null) ShowInExplorer(_selected); }

    /// <summary>Copies the selected paths.</summary>
    private void Copy_Click(object sender, RoutedEventArgs e) => CopyText(string.Join(Environment.NewLine, SelectedNodes().Select(n => n.FullPath)));
    /// <summary>Moves the selected paths to the recycle bin.</summary>
    private void Delete_Click(object sender, RoutedEventArgs e) => _ = DeleteAsync(SelectedNodes(), permanent: false);

    /// <summary>Opens the file or folder action menu.</summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        var picked = SelectedNodes();
        if (picked.Count > 0) ShowMenu(picked, MoreButton, null);
    }

    /// <summary>
    /// A null position anchors the menu to the element's top-right edge; a given position opens it
    /// at that point, as for a right-click on the map.
    /// </summary>
    private void ShowMenu(List<DiskNode> picked, FrameworkElement anchor, global::Windows.Foundation.Point? at)
    {
        if (picked.Count == 0) return;
        var first = picked[0];
        var single = picked.Count == 1;
        // Follows the same rule as the Delete button, so at least one unprotected item and no
        // running operation are required.
        var canRemove = !_busy && picked.Any(n => !DiskUsageScanner.IsProtected(n, out _));
        // The count appears only for several items, so three picks label the actions as "Move to
        // Recycle Bin (3)".
        var suffix = single ? "" : $" ({picked.Count})";
        var menu = new MenuFlyout();
        if (StyleRes("SwFlyoutPresenter") is { } presenter) menu.MenuFlyoutPresenterStyle = presenter;
        // A single bucket with a parent gets a short menu and returns early; a bucket without a
        // parent falls through to the general menu.
        if (single && first is DiskBucket bucket && bucket.Parent != null)
        {
            menu.Items.Add(Item(T("Pokaż te pliki na liście", "Show these files in the list"), "\uE8FD", "Enter", () => NavigateTo(bucket.Parent, bucket, focusList: true), true));
            menu.Items.Add(Item(T("Pokaż folder w Eksploratorze", "Show folder in Explorer"), "\uE838", null, () => ShowInExplorer(bucket.Parent), true));
            menu.ShowAt(anchor, at.HasValue ? new FlyoutShowOptions { Position = at.Value } : new FlyoutShowOptions { Placement = FlyoutPlacementMode.TopEdgeAlignedRight });
            return;
        }
        if (single) { var dir = first as DiskDir; if (dir != null) menu.Items.Add(Item(T("Otwórz folder w liście", "Open folder in the list"), "\uE8B7", "Enter", () => NavigateTo(dir, null, focusList: true), true)); }
        if (single && !first.IsDir) menu.Items.Add(Item(T("Otwórz", "Open"), "\uE8E5", null, () => OpenWithShell(first), true));
        // Explorer opens only the first item even when several are picked.
        menu.Items.Add(Item(T("Pokaż w Eksploratorze", "Show in Explorer"), "\uE838", "Ctrl+E", () => ShowInExplorer(first), true));
        menu.Items.Add(Item(T("Kopiuj ścieżkę", "Copy path") + suffix, "\uE8C8", "Ctrl+C", () => CopyText(string.Join(Environment.NewLine, picked.Select(n => n.FullPath))), true));
        if (single)
        {
            menu.Items.Add(Item(T("Kopiuj nazwę", "Copy name"), "\uE8AC", null, () => CopyText(first.Name), true));
            menu.Items.Add(Item(T("Właściwości", "Properties"), "\uE946", null, () => ShowProperties(first), true));
        }
        menu.Items.Add(Separator());
        // The tasks are discarded because menu clicks can't await; these three removal items share
        // canRemove.
        menu.Items.Add(Item(T("Przenieś do Kosza", "Move to Recycle Bin") + suffix, "\uE74D", "Del", () => _ = DeleteAsync(picked, permanent: false), canRemove));
        menu.Items.Add(Item(T("Usuń trwale", "Delete permanently") + suffix, "\uE894", "Shift+Del", () => _ = DeleteAsync(picked, permanent: true), canRemove));
        menu.Items.Add(Item(T("Przenieś do...", "Move to...") + suffix, "\uE8DE", "Ctrl+M", () => _ = MoveToAsync(picked), canRemove));
        // Emptying is offered for a folder that has items or is transient.
        if (single && first is DiskDir emptyDir && (emptyDir.Items.Count > 0 || emptyDir.Transient))
        {
            // This item checks protection of the folder itself rather than the selection as a
            // whole.
            menu.Items.Add(Item(T("Opróżnij folder (do Kosza)", "Empty folder (to Recycle Bin)"), "\uE75C", null, () => _ = EmptyFolderAsync(emptyDir), !_busy && !DiskUsageScanner.IsProtected(emptyDir, out _)));
        }
        // Refresh is left out for transient folders.
        if (single && first is DiskDir refreshDir && !first.Transient)
        {
            menu.Items.Add(Separator());
            menu.Items.Add(Item(T("Odśwież ten folder", "Refresh this folder"), "\uE72C", "F5", () => _ = RefreshFolderAsync(refreshDir), !_busy));
        }
        if (at.HasValue) menu.ShowAt(anchor, new FlyoutShowOptions { Position = at.Value });
        else menu.ShowAt(anchor, new FlyoutShowOptions { Placement = FlyoutPlacementMode.TopEdgeAlignedRight });
    }

    /// <summary>
    /// KeyboardAcceleratorTextOverride only changes the shortcut text shown in the menu and does
    /// not register a key binding.
    /// </summary>
    private static MenuFlyoutItem Item(string text, string glyph, string? keys, Action action, bool enabled)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        if (keys != null) item.KeyboardAcceleratorTextOverride = keys;
        if (StyleRes("SwFlyoutItem") is { } style) item.Style = style;
        item.Click += (_, _) => action();
        return item;
    }

    private static MenuFlyoutSeparator Separator() => new() { Style = StyleRes("SwFlyoutSeparator") };

    /// <summary>
    /// Folders open in the list, buckets open their parent folder, and anything else is shown in
    /// Explorer.
    /// </summary>
    private void OpenNode(DiskNode node)
    {
        if (node is DiskDir dir) NavigateTo(dir, null, true, true);
        else if (node is DiskBucket bucket && bucket.Parent != null) NavigateTo(bucket.Parent, null, true, true);
        else ShowInExplorer(node);
    }

    /// <summary>
    /// Shell execution opens the file with its associated program; any failure is swallowed so the
    /// menu action just does nothing.
    /// </summary>
    private static void OpenWithShell(DiskNode node)
    {
        try { Process.Start(new ProcessStartInfo(node.FullPath) { UseShellExecute = true }); } catch { }
    }

    private static void ShowInExplorer(DiskNode node)
    {
        var path = node.FullPath;
        try
        {
            // The root has no parent folder to select in, so it is opened directly; other items
            // use /select so Explorer opens the parent with the item highlighted.
            var args = node.Parent == null ? "\"" + path + "\"" : "/select,\"" + path + "\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch { }
    }

    private void ShowProperties(DiskNode node)
    {
        // Errors from the shell call are swallowed so the window stays usable.
        try { SHObjectProperties(WindowNative.GetWindowHandle(this), 2u, node.FullPath, null); }
        catch { }
    }

    private static void CopyText(string text)
    {
        // Empty text returns early, leaving the clipboard untouched.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            var data = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(text);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        }
        catch { }
    }

    // --- Deleting, emptying, moving -----------------------------------------
    private List<DiskNode> Removable(List<DiskNode> picked, out string? blockedReason)
    {
        blockedReason = null;
        var ok = new List<DiskNode>();
        foreach (var n in picked.Distinct())
        {
            // The ??= keeps only the first reason, so picks [protected A, protected B, C] return
            // [C] with A's message.
            if (DiskUsageScanner.IsProtected(n, out var key)) { blockedReason ??= ProtectedReason(key); continue; }
            ok.Add(n);
        }
        return ok;
    }

    /// <summary>
    /// Lists up to five paths; eight nodes show five paths and "... and 3 more", and the total
    /// covers all eight.
    /// </summary>
    private string Describe(List<DiskNode> nodes)
    {
        var size = nodes.Sum(n => n.Size);
        var list = string.Join("\n", nodes.Take(5).Select(n => n.FullPath));
        if (nodes.Count > 5) list += "\n" + T($"... i {nodes.Count - 5} więcej", $"... and {nodes.Count - 5} more");
        return list + "\n\n" + T("Razem: " + FormatBytes(size), "Total: " + FormatBytes(size));
    }

    /// <summary>Repairs current tree pointers after the tree changes.</summary>
    private void FixViewsAfterTreeChange(DiskDir fallback)
    {
        if (_result == null) return;
        if (_folder == null || !_folder.IsUnder(_result.Root)) _folder = fallback.IsUnder(_result.Root) ? fallback : _result.Root;
        if (_mapRoot == null || !_mapRoot.IsUnder(_result.Root)) _mapRoot = fallback.IsUnder(_result.Root) ? fallback : _result.Root;
    }

    private void AfterTreeChange()
    {
        // _liveFor and _liveItems are cleared before the views rebuild so they aren't reused
        // against the changed tree.
        _liveFor = null;
        _liveItems = null;
        UpdateStats();
        ShowTypes();
        ShowList();
        UpdateDetails();
        UpdateMapBar();
        RequestRender();
        RefreshFiles();
    }

    // --- Map: zoom ----------------------------------------------------------
    private static DiskDir MapTargetDir(DiskDir dir)
    {
        var d = dir;
        while (d.Transient && d.Parent != null) d = d.Parent;
        return d;
    }

    /// <summary>
    /// Null and non-transient nodes are returned unchanged; a transient node maps to the Bucket of
    /// its nearest non-transient ancestor, or to that ancestor when it has no bucket, or to null
    /// when every ancestor is transient.
    /// </summary>
    private static DiskNode? MapTargetOf(DiskNode? node)
    {
        if (node == null || !node.Transient) return node;
        DiskDir d = node.Parent;
        while (d != null && d.Transient) d = d.Parent;
        return d?.Bucket ?? (DiskNode?)d;
    }

    /// <summary>Changes the drawn folder, choosing an instant render or a zoom animation.</summary>
    private void SetMapRoot(DiskDir root, bool animate = true)
    {
        root = MapTargetDir(root);
        // Choosing the folder already drawn, or having no scan, only realigns the selection
        // rectangle.
        if (ReferenceEquals(root, _mapRoot) || _result == null) { UpdateSelectionRect(); return; }
        var from = _mapRoot;
        _mapRoot = root;
        UpdateMapBar();
        // Animation needs a previous root, a drawn bitmap and no animation already running; the
        // zoom goes in when the new root is below the old one and out when it is above, and
        // sibling jumps render directly.
        if (animate && from != null && _bitmap != null && !_animating)
        {
            if (root.IsUnder(from)) { _renderTask = ZoomInAnimatedAsync(from, root); return; }
            if (from.IsUnder(root)) { _renderTask = ZoomOutAnimatedAsync(from, root); return; }
        }
        RequestRender();
    }

    private void UpdateMapBar()
    {
        // The breadcrumb bar is rebuilt from scratch, so any old crumbs and their handlers are
        // removed first.
        MapCrumbPanel.Children.Clear();
        var dir = _mapRoot;
        var have = _result != null && dir != null;
        // Zoom out needs a parent, and Reset is off while the scan root is already drawn; the
        // short-circuit on have keeps _result! from being read when it is null.
        ZoomOutButton.IsEnabled = have && dir!.Parent != null;
        ZoomInButton.IsEnabled = have;
        MapResetButton.IsEnabled = have && !ReferenceEquals(dir, _result!.Root);
        if (!have) return;
        var chain = new List<DiskDir>();
        // The chain is collected from the current folder up to the root and then reversed, so C:\
        // > Users > Docs reads left to right.
        for (var d = dir; d != null; d = d.Parent) chain.Add(d);
        chain.Reverse();
        for (var i = 0; i < chain.Count; i++)
        {
            var d = chain[i];
            if (i > 0)
            {
                MapCrumbPanel.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 8, Foreground = Brush("SwDimBrush"), Margin = new Thickness(1, 0, 1, 0) });
            }
            var last = i == chain.Count - 1;
            var crumb = new Button
            {
                Content = new TextBlock { Text = (i == 0 ? d.Name.TrimEnd('\\') : d.Name) + (last ? "   " + FormatBytes(d.Size) : ""), FontSize = 11.5 },
                MinHeight = 0, MinWidth = 0, Tag = d,
            };
            if (StyleRes("SwGhostButton") is { } style) crumb.Style = style;
            crumb.Padding = new Thickness(5, 2, 5, 2);
            if (last) crumb.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            // The target folder travels in Tag, so one handler serves every crumb.
            crumb.Click += (s, _) => { if (s is FrameworkElement { Tag: DiskDir target }) SetMapRoot(target, animate: true); };
            MapCrumbPanel.Children.Add(crumb);
        }
        // The layout update comes first so ScrollableWidth covers the new crumbs, then the scroll
        // to the far end keeps the current folder in view.
        MapCrumbScroll.UpdateLayout();
        MapCrumbScroll.ChangeView(MapCrumbScroll.ScrollableWidth, null, null, disableAnimation: true);
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e) { if (_mapRoot?.Parent != null && !_animating) SetMapRoot(_mapRoot.Parent, animate: true); }
    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // The zoom target is the child of the map root that ChildOf returns for the selection's
        // map target, or the first child folder when that gives no folder.
        if (_mapRoot == null || _animating) return;
        var sel = MapTargetOf(_selected);
        var onPath = sel != null && sel.IsUnder(_mapRoot) ? ChildOf(_mapRoot, sel) as DiskDir : null;
        onPath ??= _mapRoot.Items.OfType<DiskDir>().FirstOrDefault();
        if (onPath != null) SetMapRoot((DiskDir)DiskTreemap.Collapse(onPath), animate: true);
    }
    private void MapReset_Click(object sender, RoutedEventArgs e) { if (_result != null && !_animating) SetMapRoot(_result.Root, animate: true); }

    /// <summary>Wheel zooms in on the item under the pointer; scrolling the other way moves one level out.</summary>
    private void Map_PointerWheelChanged(object sender, PointerEventArgs e)
    {
        // The event is marked handled before any early return, so ignored wheel input is consumed
        // as well.
        e.Handled = true;
        if (_mapRoot == null || _animating || _busy) return;
        // A negative delta moves up one level; a zero or positive delta zooms toward the item
        // under the pointer.
        if (e.GetCurrentPoint(MapHost).Properties.MouseWheelDelta < 0) { if (_mapRoot.Parent != null) SetMapRoot(_mapRoot.Parent, animate: true); return; }
        var hit = HitAt(e.GetCurrentPoint(MapHost).Position);
        if (hit == null) return;
        // Only a folder that ChildOf returns for the hit item can become the new root; files under
        // the pointer do nothing.
        if (ChildOf(_mapRoot, hit) is DiskDir dir) SetMapRoot((DiskDir)DiskTreemap.Collapse(dir), animate: true);
    }

    private void MapHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip follows the new size so drawing can't spill outside the map.
        MapClip.Rect = new global::Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
        UpdateSelectionRect();
        PlaceLabels();
        if (_result == null) return;
        // The timer is created once with interval MaxLabels, and every resize restarts it, so one
        // render runs after resizing stops; its tick stops it so it fires only once.
        _resizeTimer ??= NewTimer(MaxLabels, (_, _) => { _resizeTimer!.Stop(); RequestRender(); });
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    /// <summary>
    /// Each request replaces _renderTask with a new render task.
    /// </summary>
    private void RequestRender() => _renderTask = RenderAsync();
}
