using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;
using global::Windows.System;

namespace lanneren.Engine.Windows;

/// <summary>
/// The rest of the disk analyzer: formatting, the licence gate, rows of the lists and the file-type
/// panel, selection, the list and type handlers, and the hand-offs to the scanner, cache and treemap.
/// </summary>
public sealed partial class DiskUsageWindow : AppWindowBase
{
    /// <summary>A tile must be at least this many map pixels on its shorter side to count as shown.</summary>
    private const double MinRevealSidePixels = 24;

    private static TimeSpan AnimationDuration;
    private static string[] SizeUnits = [];
    private static string DateFormat = "";
    private static string MoreGlyph = "";
    private static string BucketGlyph = "";

    private CancellationTokenSource? _liveCts;
    private List<TypeGroup> _typeGroups = new();

    private static void InitAnimationDuration() => AnimationDuration = TimeSpan.FromMilliseconds(260);
    private static void InitSizeUnits() => SizeUnits = ["B", "KB", "MB", "GB", "TB"];
    private static void InitDateFormat() => DateFormat = "dd.MM.yyyy";
    private static void InitMoreGlyph() => MoreGlyph = "\uE712";
    private static void InitBucketGlyph() => BucketGlyph = "\uE8FD";

    /// <summary>The category glyph slots, as DiskCategories numbers them.</summary>
    private enum ExtCategory { Other = DiskCategories.Other }

    /// <summary>One line of the file-type panel: a category or one extension, and which extensions it keeps.</summary>
    internal sealed record TypeGroup(string Name, int Category, long Bytes, long Count, bool[] Mask);

    // --- Formatting ----------------------------------------------------------

    /// <summary>"512 B", "1.5 KB", "12.3 MB", "931 GB": one decimal below 100 of a unit.</summary>
    internal static string FormatBytes(long bytes)
    {
        double v = Math.Abs((double)bytes);
        int unit = 0;
        while (v >= 1024 && unit < SizeUnits.Length - 1) { v /= 1024; unit++; }
        string num = unit == 0 || v >= 100 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.0", CultureInfo.InvariantCulture);
        return (bytes < 0 ? "-" : "") + num + " " + SizeUnits[unit];
    }

    /// <summary>Share of the whole as a percent: "<0.1%" for a sliver, one decimal below 10%.</summary>
    internal static string Pct(long part, long total)
    {
        if (total <= 0 || part <= 0) return "0%";
        double p = part * 100.0 / total;
        if (p < 0.1) return "<0.1%";
        return (p < 10 ? p.ToString("0.0", CultureInfo.InvariantCulture) : p.ToString("0", CultureInfo.InvariantCulture)) + "%";
    }

    private static string Seconds(TimeSpan t) => t.TotalSeconds < 60
        ? t.TotalSeconds.ToString(t.TotalSeconds < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " s"
        : $"{(int)t.TotalMinutes}:{t.Seconds:00} min";

    private static string FormatDate(long ticksUtc) => ticksUtc <= 0
        ? "-"
        : new DateTime(ticksUtc, DateTimeKind.Utc).ToLocalTime().ToString(DateFormat, CultureInfo.InvariantCulture);

    private string BucketLabel(DiskBucket b) => T($"Małe pozycje: {b.FileCount:N0} plików, {b.DirCount:N0} folderów",
        $"Small items: {b.FileCount:N0} files, {b.DirCount:N0} folders");

    // --- Resources -----------------------------------------------------------

    private static Brush Brush(string key) =>
        Application.Current?.Resources.TryGetValue(key, out object v) == true && v is Brush b ? b : new SolidColorBrush(Colors.Gray);

    private static Style? StyleRes(string key) =>
        Application.Current?.Resources.TryGetValue(key, out object v) == true ? v as Style : null;

    private void SetTip(DependencyObject element, string text)
    {
        if (string.IsNullOrEmpty(text)) { ToolTipService.SetToolTip(element, null); return; }
        _tipStyle ??= StyleRes("SwToolTip");
        var tip = new ToolTip { Content = text };
        if (_tipStyle != null) tip.Style = _tipStyle;
        ToolTipService.SetToolTip(element, tip);
    }

    private static DispatcherTimer NewTimer(int milliseconds, EventHandler<object> tick)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += tick;
        return timer;
    }

    private DiskExt? ExtOf(int ext)
    {
        var list = _result?.Exts;
        if (list == null || ext < 0) return null;
        return ext < list.Count && list[ext].Id == ext ? list[ext] : list.FirstOrDefault(e => e.Id == ext);
    }

    private SolidColorBrush ExtBrush(int ext)
    {
        if (_extBrushes.TryGetValue(ext, out var brush)) return brush;
        var (r, g, b) = DiskCategories.ColorOf(ExtOf(ext));
        brush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, r, g, b));
        _extBrushes[ext] = brush;
        return brush;
    }

    // --- Licence gate --------------------------------------------------------

    /// <summary>True (and the window says so) when the account has no PRO access.</summary>
    private bool DenyWithoutPro()
    {
        if (Application.Current is App app && app.HasProCatalogAccess()) return false;
        if (!_proDenied)
        {
            _proDenied = true;
            var text = T("Analizator dysku jest dostępny w wersji PRO.", "The disk analyzer is part of PRO.");
            MapEmpty.Visibility = Visibility.Visible;
            MapEmptyText.Text = text;
            ScanStatus.Text = text;
        }
        return true;
    }

    // --- Hand-offs -----------------------------------------------------------

    private static DiskScanResult ScanTarget(string target, DiskScanProgress progress, CancellationToken token)
        => DiskUsageScanner.Scan(target, progress, token);

    private static DiskDir? RescanFolder(DiskDir dir, DiskExtTable exts, CancellationToken token)
        => DiskUsageScanner.RescanFolder(dir, exts, token);

    private static Frame BuildFrame(DiskDir root, int w, int h, int epoch, bool[]? keep, List<DiskExt> exts)
    {
        var pixels = new byte[w * h * 4];
        var labels = DiskTreemap.Render(root, w, h, pixels,
            id => DiskCategories.ColorOf(id >= 0 && id < exts.Count ? exts[id] : null), keep);
        return new Frame(epoch, root, w, h, pixels, labels);
    }

    private Task RenderAsync() => RenderMapAsync();
    private Task ZoomInAnimatedAsync(DiskDir from, DiskDir to) => ZoomInAsync(from, to);
    private Task ZoomOutAnimatedAsync(DiskDir from, DiskDir to) => ZoomOutAsync(from, to);
    private Task MoveToAsync(List<DiskNode> picked) => MoveAsync(picked);
    private Task RunRemovalAsync(List<DiskNode> nodes, Func<List<bool>> work, string busyText, string doneText)
        => RecycleAsync(nodes, work, busyText, doneText);

    /// <summary>Shows the saved scan of the target; false when there is none to show.</summary>
    private async Task<bool> LoadCachedScanAsync(string target)
    {
        await ScanAsync(target).ConfigureAwait(true);
        return _result != null;
    }

    // --- Rows ----------------------------------------------------------------

    private DuRow MakeRow(DiskNode n, long denom, string? sub)
    {
        var share = Math.Clamp(n.Size / (double)Math.Max(denom, 1), 0, 1);
        var bar = n.IsDir || n is DiskBucket ? Brush("SwAccBrush") : ExtBrush(n.Ext);
        return new DuRow
        {
            Node = n,
            Name = n is DiskBucket b ? BucketShort(b) : n.Name,
            Sub = sub ?? "",
            Glyph = n.IsDir ? "\uE8B7" : n is DiskBucket ? BucketGlyph : CategoryGlyphs[ExtOf(n.Ext)?.Category ?? (int)ExtCategory.Other],
            GlyphBrush = n.IsDir ? Brush("SwAccHiBrush") : n is DiskBucket ? Brush("SwDimBrush") : ExtBrush(n.Ext),
            BarBrush = bar,
            BarWidth = Math.Round(share * 96),
            Ext = n.Ext,
            Percent = Pct(n.Size, denom),
            SizeText = FormatBytes(n.Size),
            FilesText = n.IsDir || n is DiskBucket ? n.Files.ToString("N0", CultureInfo.CurrentCulture) : "",
            DateText = n is DiskBucket ? "" : FormatDate(n.ModifiedTicks),
            Tip = n.FullPath,
        };
    }

    private DuRow MoreRow(int rest, long restSize, long denom) => new()
    {
        Name = T($"... i {rest:N0} więcej", $"... and {rest:N0} more"),
        Glyph = MoreGlyph,
        GlyphBrush = Brush("SwDimBrush"),
        BarBrush = Brush("SwDimBrush"),
        BarWidth = Math.Round(Math.Clamp(restSize / (double)Math.Max(denom, 1), 0, 1) * 96),
        Percent = Pct(restSize, denom),
        SizeText = FormatBytes(restSize),
    };

    /// <summary>The row templates hold an empty border; its content is built here from the row.</summary>
    private void Row_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        if (sender is not Border border || args.NewValue is not DuRow row) return;
        var grid = new Grid { ColumnSpacing = 8 };
        var glyph = new FontIcon { Glyph = row.Glyph, FontSize = 14, Foreground = row.Swatch ?? row.GlyphBrush, VerticalAlignment = VerticalAlignment.Center };
        var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(new TextBlock { Text = row.Name, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis });
        name.Children.Add(new TextBlock { Text = row.Sub, FontSize = 10.5, Foreground = Brush("SwMutedBrush"), Visibility = row.SubVisibility, TextTrimming = TextTrimming.CharacterEllipsis });
        var cells = new List<FrameworkElement> { glyph, name };
        var wide = row.Swatch == null && !_compact;
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (wide)
        {
            var track = new Grid { Width = 100, Height = 6, VerticalAlignment = VerticalAlignment.Center };
            track.Children.Add(new Border { Background = Brush("SwCardHiBrush"), CornerRadius = new CornerRadius(3) });
            track.Children.Add(new Border { Background = row.BarBrush, Width = row.BarWidth, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(3) });
            cells.Add(track);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        cells.Add(new TextBlock { Text = row.Swatch != null ? row.Percent + "  " + row.SizeText : row.SizeText, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, MinWidth = 70 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (wide)
        {
            cells.Add(new TextBlock { Text = row.FilesText, FontSize = 11.5, Foreground = Brush("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, MinWidth = 56 });
            cells.Add(new TextBlock { Text = row.DateText, FontSize = 11.5, Foreground = Brush("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, MinWidth = 72 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        for (int i = 0; i < cells.Count; i++) { Grid.SetColumn(cells[i], i); grid.Children.Add(cells[i]); }
        border.Child = grid;
        if (row.Tip.Length > 0) SetTip(border, row.Tip);
    }

    private void Row_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DuRow { Node: { } node }) { OpenNode(node); e.Handled = true; }
    }

    private void Row_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not DuRow { Node: { } node }) return;
        var picked = SelectedNodes();
        if (!picked.Contains(node))
        {
            _selected = node;
            ItemsList.SelectedItem = el.DataContext;
            picked = new List<DiskNode> { node };
        }
        ShowMenu(picked, el, e.GetPosition(el));
        e.Handled = true;
    }

    // --- Selection -----------------------------------------------------------

    private List<DiskNode> SelectedNodes()
    {
        var list = ItemsList.SelectedItems.OfType<DuRow>().Select(r => r.Node).OfType<DiskNode>().ToList();
        if (_selected != null && !list.Contains(_selected)) list = new List<DiskNode> { _selected };
        return list;
    }

    private void ClearSelection()
    {
        _selected = null;
        _syncing = true;
        ItemsList.SelectedItem = null;
        _syncing = false;
        UpdateDetails();
        UpdateSelectionRect();
    }

    /// <summary>A tile clicked on the map: its folder opens in the list with the item selected.</summary>
    private void SelectFromMap(DiskNode node)
    {
        _selected = node;
        if (_tab == "folders" && node.Parent != null && !ReferenceEquals(node.Parent, _folder))
        {
            NavigateTo(node.Parent, node, true, moveMap: false);
        }
        else
        {
            ShowList();
            UpdateDetails();
        }
        UpdateSelectionRect();
    }

    private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        _selected = (ItemsList.SelectedItem as DuRow)?.Node;
        UpdateDetails();
        if (_selected != null) RevealOnMap(_selected);
        else UpdateSelectionRect();
    }

    private void ItemsList_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool ctrl = IsDown(VirtualKey.Control), shift = IsDown(VirtualKey.Shift);
        var picked = SelectedNodes();
        switch (e.Key)
        {
            case VirtualKey.Enter when _selected != null: OpenNode(_selected); break;
            case VirtualKey.Delete when picked.Count > 0: _ = DeleteAsync(picked, permanent: shift); break;
            case VirtualKey.Back: Up_Click(this, new RoutedEventArgs()); break;
            case VirtualKey.F5 when _selected is DiskDir dir && !dir.Transient: _ = RefreshFolderAsync(dir); break;
            case VirtualKey.C when ctrl && picked.Count > 0: CopyText(string.Join(Environment.NewLine, picked.Select(n => n.FullPath))); break;
            case VirtualKey.E when ctrl && _selected != null: ShowInExplorer(_selected); break;
            case VirtualKey.M when ctrl && picked.Count > 0: _ = MoveToAsync(picked); break;
            default: return;
        }
        e.Handled = true;
    }

    private void Deselect_Click(object sender, RoutedEventArgs e) => ClearSelection();

    // --- File types ------------------------------------------------------------

    /// <summary>
    /// The file types of a scan, largest first: by category (every extension of a category in one
    /// line) or by extension. Types without bytes are left out; each line's mask keeps its extensions.
    /// </summary>
    internal static List<TypeGroup> GroupTypes(IReadOnlyList<DiskExt> exts, bool byCategory, bool pl)
    {
        int size = exts.Count == 0 ? 0 : exts.Max(e => e.Id) + 1;
        var groups = new List<TypeGroup>();
        if (byCategory)
        {
            foreach (var set in exts.Where(e => e.Bytes > 0).GroupBy(e => e.Category))
            {
                var mask = new bool[size];
                foreach (var e in set) mask[e.Id] = true;
                var cat = DiskCategories.All[set.Key];
                groups.Add(new TypeGroup(pl ? cat.NamePl : cat.NameEn, set.Key, set.Sum(e => e.Bytes), set.Sum(e => e.Count), mask));
            }
        }
        else
        {
            foreach (var e in exts.Where(e => e.Bytes > 0))
            {
                var mask = new bool[size];
                mask[e.Id] = true;
                groups.Add(new TypeGroup(e.Name.Length > 0 ? e.Name : (pl ? "(bez rozszerzenia)" : "(no extension)"), e.Category, e.Bytes, e.Count, mask));
            }
        }
        return groups.OrderByDescending(g => g.Bytes).ToList();
    }

    private void ShowTypes()
    {
        _syncing = true;
        TypesModeCat.IsChecked = _typesMode == "cat";
        TypesModeExt.IsChecked = _typesMode == "ext";
        _typeGroups = _result == null ? new List<TypeGroup>() : GroupTypes(_result.Exts, _typesMode == "cat", _pl);
        long total = _result == null ? 0 : Math.Max(_result.Root.Size, 1);
        TypesList.ItemsSource = _typeGroups.Select(g =>
        {
            var c = DiskCategories.All[g.Category];
            return new DuRow
            {
                Name = g.Name,
                Sub = T($"{g.Count:N0} plików", $"{g.Count:N0} files"),
                Glyph = CategoryGlyphs[g.Category],
                Swatch = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, c.R, c.G, c.B)),
                Percent = Pct(g.Bytes, total),
                SizeText = FormatBytes(g.Bytes),
            };
        }).ToList();
        TypesClear.Visibility = _filterMask != null ? Visibility.Visible : Visibility.Collapsed;
        _syncing = false;
    }

    private void TypesMode_Click(object sender, RoutedEventArgs e)
    {
        var mode = ReferenceEquals(sender, TypesModeExt) ? "ext" : "cat";
        if (mode == _typesMode) return;
        _typesMode = mode;
        ShowTypes();
    }

    private void TypesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || TypesList.SelectedIndex < 0 || TypesList.SelectedIndex >= _typeGroups.Count) return;
        var g = _typeGroups[TypesList.SelectedIndex];
        _filterMask = g.Mask;
        _filterLabel = g.Name;
        TypesClear.Visibility = Visibility.Visible;
        UpdateFilterChip();
        RequestRender();
        RefreshFiles();
    }

    private void TypesClear_Click(object sender, RoutedEventArgs e)
    {
        _filterMask = null;
        _filterLabel = "";
        _syncing = true;
        TypesList.SelectedIndex = -1;
        _syncing = false;
        TypesClear.Visibility = Visibility.Collapsed;
        UpdateFilterChip();
        RequestRender();
        RefreshFiles();
    }
}
