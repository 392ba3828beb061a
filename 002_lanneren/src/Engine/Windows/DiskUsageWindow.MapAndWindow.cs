/*
 * Turns finished treemap frames into a bitmap on screen and adds text labels, hover and selection
 * overlays on top. It also handles map clicks, chooses which directory the map is rooted at, runs
 * the native window buttons, and tears everything down on close. A Frame is shown only if its
 * epoch and root still match the current render state. View points are scaled into map pixels
 * before DiskTreemap hit-tests or measures nodes. While _animating is set, hit tests return
 * nothing and labels and selection stay hidden, so BeginAnimation and EndAnimation must be called
 * as a pair. Closing cancels pending work, clears every reference, and saves a dirty scan result
 * in the background once the scan, cache and render tasks finish.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;
using WinRT.Interop;

namespace lanneren.Engine.Windows;

/// <summary>
/// Wizualna mapa zajętości dysku: mapa kafelkowa, lista elementów i typy plików.
/// </summary>
public sealed partial class DiskUsageWindow : AppWindowBase
{
    /// <summary>
    /// Sets every collection, task and default before InitializeComponent. It then sets up chrome,
    /// size and handlers. Layout, drives, lists and the first open run only if DenyWithoutPro
    /// returns false.
    /// </summary>
    public DiskUsageWindow()
    {
        _renderTask = Task.CompletedTask;
        // Polish texts are used only when the app language is exactly "pl-PL"; T relies on this
        // flag.
        _pl = Application.Current is App app && app.language == "pl-PL";
        _cacheDir = Path.Combine(AppPaths.Data, "diskmap");
        _driveButtons = new List<Button>();
        _extBrushes = new Dictionary<int, SolidColorBrush>();
        _scanClock = new System.Diagnostics.Stopwatch();
        _back = new Stack<DiskDir>();
        _forward = new Stack<DiskDir>();
        _target = "";
        _files = new List<DiskNode>();
        _tab = "folders";
        _filterLabel = "";
        _typesMode = "cat";
        _search = "";
        _sortKey = "size";
        _sortDesc = true;
        _scanTask = Task.CompletedTask;
        _cacheTask = Task.CompletedTask;
        Transparent = new SolidColorBrush(Colors.Transparent);
        IconInk = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 18, 18, 24));
        _typesWidth = 300;

        InitializeComponent();
        UseResizableViewerChrome();
        SetTitleBar(TitleBar);
        SetSize(1220, 920);
        SetMinSize(760, 600);
        CenterOnScreen();
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = true;
            p.IsMaximizable = true;
            p.IsMinimizable = true;
        }
        AppWindow.Changed += AppWindow_Changed;
        Closed += OnClosed;
        ApplyTexts();
        // Returning here leaves the window open with titles and texts only: no layout load, no
        // drive buttons and no scan.
        if (DenyWithoutPro()) return;
        LoadLayout();
        BuildDrives();
        ShowList();
        ShowTypes();
        UpdateDetails();
        UpdateNavButtons();
        SetBusy(false);
        // Not awaited: it starts from whatever _target holds after LoadLayout, which is "" unless
        // that call set it.
        OpenTargetAsync(_target);
    }

    private string T(string pl, string en) => _pl ? pl : en;

    /// <summary>
    /// Rejects stale frames with false: the window is closed, the epoch is not _renderEpoch, or the
    /// root is a different object from _mapRoot. Otherwise it copies the pixels, records the map
    /// size and refreshes the overlays.
    /// </summary>
    private bool ApplyFrame(Frame f)
    {
        if (_closed || f.Epoch != _renderEpoch || !ReferenceEquals(f.Root, _mapRoot)) return false;
        // The bitmap is rebuilt only when the frame size changes, so repeated 1200×800 frames
        // reuse one bitmap and one Image.Source.
        if (_bitmap is null || _bitmap.PixelWidth != f.W || _bitmap.PixelHeight != f.H)
        {
            _bitmap = new WriteableBitmap(f.W, f.H);
            MapImage.Source = _bitmap;
        }
        using (var s = _bitmap.PixelBuffer.AsStream())
        {
            // The whole pixel buffer is overwritten from offset 0, so each frame fully replaces
            // the previous one.
            s.Seek(0, SeekOrigin.Begin);
            s.Write(f.Pixels, 0, f.Pixels.Length);
        }
        // Without Invalidate the Image keeps showing the old pixels even though the buffer
        // changed.
        _bitmap.Invalidate();
        _mapW = f.W;
        _mapH = f.H;
        _labels = f.Labels;
        MapEmpty.Visibility = Visibility.Collapsed;
        PlaceLabels();
        UpdateSelectionRect();
        return true;
    }

    /// <summary>Etykiety: najpierw nagłówki, potem największe kafelki.</summary>
    private void PlaceLabels()
    {
        LabelsCanvas.Children.Clear();
        // Labels are cleared first, so an early return (no frame, unmeasured host, animation)
        // never leaves old labels over a new map.
        if (_labels is null || _mapW == 0 || MapHost.ActualWidth <= 0 || _animating) return;
        // Map pixels to view units: a 2400-pixel-wide map in a 1200-wide host gives sx = 0.5.
        double sx = MapHost.ActualWidth / _mapW, sy = MapHost.ActualHeight / _mapH;
        var fg = Brush("SwFgBrush");
        int placed = 0;
        // Headers come first, then tiles by area, largest first. Once MaxLabels are placed the
        // rest are dropped.
        foreach (var l in _labels.OrderByDescending(l => l.Header ? 1 : 0).ThenByDescending(l => l.Rect.W * l.Rect.H))
        {
            if (placed >= MaxLabels) return;
            double x = l.Rect.X * sx, y = l.Rect.Y * sy, w = l.Rect.W * sx, h = l.Rect.H * sy;
            // Tiles smaller than 46×14 on screen are skipped without counting toward MaxLabels.
            if (w < 46 || h < 14) continue;
            // Tylko rodzaje z filtra.
            if (!l.Header && _filterMask != null
                && !(l.Node.Ext >= 0 && l.Node.Ext < _filterMask.Length && _filterMask[l.Node.Ext])) continue;
            string text;
            if (l.Header)
            {
                // Łączy ścieżkę przez foldery, które mają tylko jeden podfolder.
                var parts = new List<string> { l.Node.Name };
                var n = l.Node;
                // Follows single-child chains, so a header whose only item is folder B, whose only
                // item is folder C, reads "A › B › C".
                while (n is DiskDir d && d.Items is { Count: 1 } && d.Items[0] is DiskDir ch)
                {
                    parts.Add(ch.Name);
                    n = ch;
                }
                text = $"{string.Join(" › ", parts)}   {FormatBytes(l.Node.Size)}";
            }
            else
            {
                text = l.Node is DiskBucket db ? BucketShort(db) : l.Node.Name;
                // A second line with the size is added only when the tile is at least 34 tall,
                // enough for two 11-pt lines.
                if (h >= 34) text += "\n" + FormatBytes(l.Node.Size);
            }
            // Headers and small-file buckets use the theme foreground; ordinary file tiles use the
            // fixed dark IconInk.
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontFamily = Application.Current.Resources.TryGetValue("SwFontSemiBold", out var ff) ? ff as FontFamily : null,
                Foreground = l.Header ? fg
                    : l.Node is DiskBucket ? fg
                    : IconInk,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                MaxLines = l.Header ? 1 : 2,
                Width = Math.Max(0, w - 10),
                IsHitTestVisible = false,
                Opacity = l.Header ? 0.92 : 0.86
            };
            Canvas.SetLeft(tb, x + 5);
            Canvas.SetTop(tb, y + (l.Header ? 1 : 3));
            LabelsCanvas.Children.Add(tb);
            placed++;
        }
    }

    /// <summary>
    /// N0 adds group separators, e.g. 12,345 files.
    /// </summary>
    private string BucketShort(DiskBucket b) => T($"małe pliki ({b.FileCount:N0})", $"small files ({b.FileCount:N0})");

    /// <summary>
    /// Clears labels and hides the selection and hover outlines, because they would not follow the
    /// transform while it moves.
    /// </summary>
    private void BeginAnimation()
    {
        _animating = true;
        LabelsCanvas.Children.Clear();
        HideSelection();
        HoverRect.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Redraws the labels and selection for the current root once the transform has settled.
    /// </summary>
    private void EndAnimation()
    {
        _animating = false;
        PlaceLabels();
        UpdateSelectionRect();
    }

    /// <summary>
    /// Identity transform: scale 1 and no offset.
    /// </summary>
    private void ResetTransform() { MapTransform.ScaleX = 1; MapTransform.ScaleY = 1; MapTransform.TranslateX = 0; MapTransform.TranslateY = 0; }

    /// <summary>Animacja transformacji mapy: task kończy się, gdy storyboard się skończy.</summary>
    private Task AnimateTransformAsync(double sx0, double sy0, double tx0, double ty0,
                                       double sx1, double sy1, double tx1, double ty1)
    {
        // Continuations run asynchronously, so code awaiting the task does not run inline inside
        // the storyboard's Completed handler.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sb = new Storyboard();
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        // All four transform properties share one storyboard, ease and duration, so scale and
        // offset stay in step.
        Add("ScaleX", sx0, sx1); Add("ScaleY", sy0, sy1); Add("TranslateX", tx0, tx1); Add("TranslateY", ty0, ty1);
        sb.Completed += (_, _) => done.TrySetResult(true);

        void Add(string prop, double from, double to)
        {
            var a = new DoubleAnimation { From = from, To = to, Duration = new Duration(AnimationDuration), EasingFunction = ease, EnableDependentAnimation = true };
            Storyboard.SetTarget(a, MapTransform);
            Storyboard.SetTargetProperty(a, $"(CompositeTransform.{prop})");
            sb.Children.Add(a);
        }
        sb.Begin();
        return done.Task;
    }

    /// <summary>Punkt na mapie → piksele mapy.</summary>
    private (double X, double Y) ToMapPixels(global::Windows.Foundation.Point p)
    {
        // Falls back to scale 1 before the host is measured. With a 2400-pixel map in a 1200-wide
        // host, view X 100 maps to pixel 200.
        double sx = MapHost.ActualWidth > 0 ? _mapW / MapHost.ActualWidth : 1;
        double sy = MapHost.ActualHeight > 0 ? _mapH / MapHost.ActualHeight : 1;
        return (p.X * sx, p.Y * sy);
    }

    /// <summary>Element mapy pod punktem; brak w trakcie pracy lub animacji.</summary>
    private DiskNode? HitAt(global::Windows.Foundation.Point p)
    {
        var root = _mapRoot;
        // Returns null while busy or animating, so tap, hover and menu handlers do nothing during
        // those phases.
        if (root is null || _mapW == 0 || _busy || _animating) return null;
        var (x, y) = ToMapPixels(p);
        return DiskTreemap.HitTest(root, _mapW, _mapH, x, y);
    }

    private void Map_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        var node = HitAt(e.GetPosition(MapHost));
        if (node is null) { ClearSelection(); return; }
        SelectFromMap(node);
    }

    private void Map_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        var n = HitAt(e.GetPosition(MapHost));
        if (n is null || _mapRoot is null) return;
        // When ChildOf gives a directory under the current root, the map navigates into the
        // directory returned by DiskTreemap.Collapse. It passes along the child of that directory
        // containing the hit node, or null if the hit node is that directory. In every other case
        // the node is shown in Explorer.
        if (ChildOf(_mapRoot, n) is DiskDir child)
        {
            var target = (DiskDir)DiskTreemap.Collapse(child);
            NavigateTo(target, n.IsUnder(target) && !ReferenceEquals(n, target) ? ChildOf(target, n) : null, true, true);
            return;
        }
        ShowInExplorer(n);
    }

    private void Map_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        var pos = e.GetPosition(MapHost);
        var node = HitAt(pos);
        if (node is null) return;
        // The node is selected first so the menu acts on the item that is highlighted; Handled
        // stops the event from bubbling.
        if (!ReferenceEquals(node, _selected)) SelectFromMap(node);
        ShowMenu(new List<DiskNode> { node }, MapHost, pos);
        e.Handled = true;
    }

    private void Map_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var node = HitAt(e.GetCurrentPoint(MapHost).Position);
        // Same node as before: nothing to rebuild, which keeps pointer moves cheap.
        if (ReferenceEquals(node, _hover)) return;
        _hover = node;
        if (node is null || _mapRoot is null)
        {
            MapHoverChip.Visibility = Visibility.Collapsed;
            HoverRect.Visibility = Visibility.Collapsed;
            return;
        }
        var tag = node is DiskBucket b ? BucketLabel(b) + " · " : "";
        MapHoverText.Text = tag + node.FullPath + "   " + FormatBytes(node.Size);
        MapHoverChip.MaxWidth = Math.Max(120, MapHost.ActualWidth - 16);
        MapHoverChip.Visibility = Visibility.Visible;
        var r = DiskTreemap.RectOf(_mapRoot, node, _mapW, _mapH);
        if (r is { } rc)
        {
            double sx = MapHost.ActualWidth / _mapW, sy = MapHost.ActualHeight / _mapH;
            // One unit is trimmed and a minimum of 2 is kept, so tiny tiles still get a visible
            // outline.
            Place(HoverRect, rc.X * sx, rc.Y * sy, Math.Max(2, rc.W * sx - 1), Math.Max(2, rc.H * sy - 1));
        }
        else HoverRect.Visibility = Visibility.Collapsed;
    }

    private void Map_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _hover = null;
        MapHoverChip.Visibility = Visibility.Collapsed;
        HoverRect.Visibility = Visibility.Collapsed;
    }

    /// <summary>Pokazuje wskazany element na mapie; jeśli się na niej nie mieści, zmienia korzeń mapy.</summary>
    private void RevealOnMap(DiskNode node)
    {
        if (_result is null) return;
        var target = MapTargetOf(node);
        if (target is null) return;
        var rootD = ChooseMapRoot(target);
        // A different root is handed to SetMapRoot, which redraws. Otherwise only the selection
        // box needs moving.
        if (rootD != null && rootD != _mapRoot) { SetMapRoot(rootD, true); return; }
        UpdateSelectionRect();
    }

    /// <summary>Wybór korzenia mapy, na której element jest dość duży: bieżący, a jeśli nie — pierwszy od góry przodek, w którym się mieści.</summary>
    private DiskDir? ChooseMapRoot(DiskNode node)
    {
        if (_result is null) return null;
        var (w, h) = MapPixelSize();
        // If the map is under 8 pixels on a side no size test is meaningful, so the current root
        // is kept.
        if (w < 8 || h < 8) return _mapRoot;
        var root = _mapRoot ?? _result.Root;
        // The current root is kept when the node lies strictly inside it and is at least
        // MinRevealSidePixels on both sides there.
        if (!ReferenceEquals(node, root) && node.IsUnder(root) && Fits(root)) return root;
        var chain = new List<DiskDir>();
        // Ancestors are collected upward and then reversed. For a file in /a/b the order tried is
        // root, a, b, so the widest map where the node is still big enough wins.
        for (var d = node.Parent; d != null; d = d.Parent) chain.Add(d);
        chain.Reverse();
        foreach (var d in chain) if (Fits(d)) return d;
        // If no ancestor fits, the node's parent is used, and a node with no parent falls back to
        // the scan root.
        return node.Parent ?? _result.Root;

        bool Fits(DiskDir d)
        {
            var r = DiskTreemap.RectOf(d, node, w, h);
            return r is { W: >= MinRevealSidePixels, H: >= MinRevealSidePixels };
        }
    }

    private (double W, double H) MapPixelSize()
    {
        // Before the first frame the size is estimated from the host size times
        // RasterizationScale: 1000 wide at scale 1.5 gives 1500 pixels.
        if (_mapW > 0 && _mapH > 0) return (_mapW, _mapH);
        double s = MapHost.XamlRoot?.RasterizationScale ?? 1;
        return (MapHost.ActualWidth * s, MapHost.ActualHeight * s);
    }

    private void HideSelection()
    {
        foreach (var el in new UIElement[] { MapSelection, MapSelectionOuter, ShadeTop, ShadeBottom, ShadeLeft, ShadeRight })
            el.Visibility = Visibility.Collapsed;
        // The deselect button still reflects whether something is selected, even while the box is
        // hidden.
        DeselectButton.Visibility = _selected != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateSelectionRect()
    {
        DeselectButton.Visibility = _selected != null ? Visibility.Visible : Visibility.Collapsed;
        var root = _mapRoot;
        var target = MapTargetOf(_selected);
        // No box is drawn when the selection is the map root itself (it would cover the whole
        // map), during animation, or before a frame exists.
        if (root is null || target is null || _mapW == 0 || MapHost.ActualWidth <= 0 || ReferenceEquals(target, root) || _animating)
        {
            HideSelection();
            return;
        }
        if (DiskTreemap.RectOf(root, target, _mapW, _mapH) is not { } r) { HideSelection(); return; }
        double w = MapHost.ActualWidth, h = MapHost.ActualHeight;
        double sx = w / _mapW, sy = h / _mapH;

        double x = r.X * sx, y = r.Y * sy, ww = r.W * sx, hh = r.H * sy;
        // Tiny tiles get a box at least 12 wide, centred on the tile: a 4-wide tile at x=100
        // becomes x=96, width 12.
        if (ww < 12) { x -= (12 - ww) / 2; ww = 12; }
        if (hh < 12) { y -= (12 - hh) / 2; hh = 12; }
        // The clamp keeps the enlarged box inside the host.
        x = Math.Clamp(x, 0, Math.Max(0, w - ww)); y = Math.Clamp(y, 0, Math.Max(0, h - hh));

        // Four shade panels surround the box: the top and bottom panels span the full width, while
        // the left and right panels cover only the box's band.
        Place(ShadeTop, 0, 0, w, y);
        Place(ShadeBottom, 0, y + hh, w, Math.Max(0, h - y - hh));
        Place(ShadeLeft, 0, y, x, hh);
        Place(ShadeRight, x + ww, y, Math.Max(0, w - x - ww), hh);
        Place(MapSelectionOuter, x - 2, y - 2, ww + 4, hh + 4);
        Place(MapSelection, x, y, ww, hh);
    }

    private static void Place(FrameworkElement el, double x, double y, double w, double h)
    {
        Canvas.SetLeft(el, x); Canvas.SetTop(el, y);
        el.Width = Math.Max(0, w); el.Height = Math.Max(0, h);
        // A zero-sized area collapses the element, so an unused shade panel takes no space.
        el.Visibility = (w > 0 && h > 0) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ————————————————————————————————————————————————————————— okno natywne

    private void Minimize_func(object sender, RoutedEventArgs e) { if (AppWindow.Presenter is OverlappedPresenter p) p.Minimize(); }
    private void Maximize_Click(object sender, RoutedEventArgs e)
    {
        // Full screen is left first because only the overlapped presenter can maximize or restore.
        if (AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen)
            AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        if (AppWindow.Presenter is not OverlappedPresenter p) return;
        switch (p.State)
        {
            case OverlappedPresenterState.Maximized: p.Restore(); break;
            default: p.Maximize(); break;
        }
    }
    private void Fullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();
    private void ToggleFullscreen() => AppWindow.SetPresenter(AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen
        ? AppWindowPresenterKind.Overlapped
        : AppWindowPresenterKind.FullScreen);
    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Only presenter and size changes can alter the maximized state; other changes are
        // ignored.
        if (!args.DidPresenterChange && !args.DidSizeChange) return;
        // Full screen counts as maximized, so the button shows the restore glyph and tooltip.
        bool max = sender.Presenter.Kind == AppWindowPresenterKind.FullScreen
            || sender.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Maximized;
        MaximizeGlyph.Glyph = max ? "\uE923" : "\uE922";   // restore : maximize
        SetTip(MaximizeButton, max
            ? T("Przywróć (pełny ekran: F11)", "Restore (full screen: F11)")
            : T("Maksymalizuj (pełny ekran: F11)", "Maximize (full screen: F11)"));
    }

    private void Exit_func(object sender, RoutedEventArgs e) => Close();
    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Set first so that any frame still arriving is rejected by ApplyFrame.
        _closed = true;
        _scanCts?.Cancel();
        _filesCts?.Cancel();
        _progressTimer?.Stop();
        _searchTimer?.Stop();
        _resizeTimer?.Stop();
        base.AppWindow.Changed -= AppWindow_Changed;
        SaveLayout();
        // The result, folder and tasks are captured before the fields are cleared below; the
        // result is kept only if the cache is dirty.
        var toSave = _cacheDirty ? _result : null;
        var cacheDir = _cacheDir;
        var scan = _scanTask;
        var cache = _cacheTask;
        var render = _renderTask;
        _result = null;
        _folder = null;
        _mapRoot = null;
        _selected = null;
        _hover = null;
        _liveFor = null;
        _liveItems = null;
        _labels = null;
        _back.Clear();
        _forward.Clear();
        _files = new List<DiskNode>();
        _extBrushes.Clear();
        ItemsList.ItemsSource = null;
        TypesList.ItemsSource = null;
        LabelsCanvas.Children.Clear();
        MapImage.Source = null;
        _bitmap = null;
        // Runs off the UI thread and waits for scan, cache and render in that order before saving.
        // CancellationToken.None keeps the save from being stopped by the tokens cancelled above,
        // and failures are ignored because the window is gone.
        _ = Task.Run(async () =>
        {
            try
            {
                await scan;
                await cache;
                await render;
                if (toSave != null) DiskScanCache.Save(cacheDir, toSave, CancellationToken.None);
            }
            catch { }
        });
    }

    private static void ReleaseMemory()
    {
        // Forces a blocking, compacting collection of all generations. Aggressive mode requires
        // both flags to be true, and any exception is ignored.
        try { GC.Collect(2, GCCollectionMode.Aggressive, true, true); }
        catch { }
    }
}
