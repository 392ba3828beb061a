/*
 * Edits one zone layout as a list of rectangles stored as fractions (0..1) of the monitor, drawn
 * on a canvas that keeps the monitor's aspect ratio. The constructor copies the custom zones, or
 * computes the preset and scales it down, so nothing in the source layout changes until Save. Draw
 * rebuilds one Border per zone, and child i always stands for zone i, which Place, StartDrag and
 * the drag handlers rely on. A pointer press snapshots the layout. Each move then recomputes
 * positions from that snapshot and snaps them with SnapEdge, and release redraws. Save builds a
 * new layout and hands it to the callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using static lanneren.Core.LangExtension;

namespace lanneren.Engine.Windows;

/// <summary>
/// Visual editor for custom zone layouts: drag zones, drag edges, snap to the screen
/// and to neighbours.
/// </summary>
public sealed partial class ZoneEditorWindow : Core.Compat.AppWindowBase
{
    /// <summary>
    /// All three constants are fractions of the screen, not pixels. On a 1000 px wide surface,
    /// snapping engages within 15 px of a line.
    /// </summary>
    private const double SnapDistance = 0.015;  // 1.5% of the screen
    /// <summary>
    /// Values that snap to no line are rounded to this grid, e.g. 0.3437 becomes 0.345.
    /// </summary>
    private const double Step = 0.005;          // 0.5% steps
    /// <summary>
    /// Used by OnDragMove to stop resizes; Split's 0.1 threshold keeps each half at this size or
    /// larger.
    /// </summary>
    private const double MinSize = 0.05;        // 5% minimum zone

    /// <summary>
    /// Read only for its name, spacing, id and hotkey; Save builds a fresh layout rather than
    /// changing this one.
    /// </summary>
    private readonly Services.Zones.ZoneLayout _source;
    private readonly Action<Services.Zones.ZoneLayout> _saved;
    /// <summary>
    /// Width divided by height, falling back to 16:9 when the reported height is zero or negative.
    /// </summary>
    private readonly double _aspect;
    /// <summary>
    /// Working copy edited in place by drags, Add, Delete and Split; the list index doubles as the
    /// index of the zone's Border in Surface.Children.
    /// </summary>
    private readonly List<Services.Zones.ZoneFraction> _zones;
    /// <summary>
    /// Starts at 0 so the first zone is selected on open; UpdateStatus and the commands range-check
    /// it before use.
    /// </summary>
    private int _selected;

    // live references
    private TextBox? _name;
    private Button? _splitV, _splitH, _delete, _full;

    // full screen toggle state persists across opens
    private static bool _lastFull;
    private NumberBox? _spacing;
    private CheckBox? _ownSpacing;

    // drag state
    private int _dragIndex = -1;
    private bool _resizing;
    /// <summary>
    /// Press position in Surface coordinates; moves are measured from here, not from the previous
    /// move.
    /// </summary>
    private Point _dragStart;
    private Services.Zones.ZoneFraction _dragFrom = new();
    /// <summary>
    /// Snapshot of every zone at press time. Touching, Siblings and SnapEdge read it, so each move
    /// is computed from the original layout and small errors don't accumulate across moves.
    /// </summary>
    private List<Services.Zones.ZoneFraction> _dragAll = [];

    internal ZoneEditorWindow(Services.Zones.ZoneLayout layout, int monitorWidth, int monitorHeight,
        int globalSpacing, Action<Services.Zones.ZoneLayout> saved)
    {
        InitializeComponent();
        UsePopupChromeBelowOthers(true);
        SetTitleBar(TitleBar);

        SetSize(1040, 820);
        SetMinSize(760, 600);
        CenterOnScreen();
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
        {
            op.IsResizable = true;   // editor stays resizable around the surface
            op.IsMaximizable = true;
        }

        _source = layout;
        _saved = saved;
        // For example, 2560x1440 gives about 1.778, so the drawing surface has the same shape as
        // the monitor.
        _aspect = monitorHeight > 0 ? (double)monitorWidth / monitorHeight : 16.0 / 9.0;
        // Presets are computed in a 10000x10000 rectangle with no spacing and divided back, e.g. a
        // rect at X=5000 becomes 0.5.
        _zones = layout.IsCustom
            ? layout.Custom.Select(z => new Services.Zones.ZoneFraction { X = z.X, Y = z.Y, W = z.W, H = z.H }).ToList()
            : layout.Compute(new Services.Zones.ZoneRect(0, 0, 10000, 10000), 0)
                .Select(r => new Services.Zones.ZoneFraction
                {
                    X = r.X / 10000.0,
                    Y = r.Y / 10000.0,
                    W = r.W / 10000.0,
                    H = r.H / 10000.0
                }).ToList();

        BuildToolbar(globalSpacing);
        // Resizing the host changes the surface size, so every zone is redrawn at the new scale.
        SurfaceHost.SizeChanged += (_, _) => Draw();
        Toolbar.SizeChanged += (_, _) => PlaceFooter();
        // Both F11 and the button only switch the presenter; the restyling happens here, once the
        // presenter change is reported.
        AppWindow.Changed += (_, a) => { if (a.DidPresenterChange) ApplyMode(); };
        if (Content != null)
            Content.KeyDown += (_, e) =>
            {
                // F11 toggles in both directions, while Esc only leaves full screen.
                if (e.Key == global::Windows.System.VirtualKey.F11 ||
                    (e.Key == global::Windows.System.VirtualKey.Escape && IsFull))
                {
                    ToggleFull();
                    e.Handled = true;
                }
            };
        // Restores full screen if the previous editor was closed in it; ApplyMode then runs
        // through the Changed handler.
        if (_lastFull) ToggleFull();
        Draw();
    }

    /// <summary>Places the footer over the content below the toolbar, width matched to the toolbar.</summary>
    private void PlaceFooter()
    {
        bool full = IsFull;
        // In full screen the footer shares row 0 with the floating toolbar, so its top margin is
        // the toolbar's 14 px margin plus its height plus an 8 px gap.
        Footer.Margin = full ? new Thickness(0, 14 + Toolbar.ActualHeight + 8, 0, 0) : new Thickness(0);
        // NaN clears the fixed width so the footer stretches again in windowed mode, and also
        // while the toolbar has not been measured yet.
        Footer.Width = full && Toolbar.ActualWidth > 0 ? Toolbar.ActualWidth : double.NaN;
    }

    private bool IsFull => AppWindow.Presenter.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen;

    private void ToggleFull()
    {
        AppWindow.SetPresenter(IsFull
            ? Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped
            : Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
        {
            op.IsResizable = true;   // empty-area resize while windowed, back after Esc
            op.IsMaximizable = true;
        }
    }

    /// <summary>Full screen drops the title bar and presents the surface under a floating toolbar that hugs its width.</summary>
    private void ApplyMode()
    {
        // Records the mode in the static field so the next editor opens in the same mode.
        bool full = IsFull;
        _lastFull = full;
        TitleBar.Visibility = full ? Visibility.Collapsed : Visibility.Visible;

        // surface
        Grid.SetRow(SurfaceHost, full ? 0 : 2);
        Grid.SetRowSpan(SurfaceHost, full ? 4 : 1);
        SurfaceHost.Margin = full ? new Thickness(0) : new Thickness(20, 4, 20, 8);
        Canvas.SetZIndex(SurfaceHost, full ? -1 : 0);
        Toolbar.Background = full ? Views.SwUi.Brush("SwPanelBrush") : null;
        Toolbar.BorderBrush = full ? Views.SwUi.Brush("SwAccBrush") : null;
        Toolbar.BorderThickness = new Thickness(full ? 1 : 0);
        Toolbar.CornerRadius = new CornerRadius(full ? 10 : 0);
        Toolbar.Padding = new Thickness(full ? 14 : 0);
        Toolbar.HorizontalAlignment = full ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        Toolbar.VerticalAlignment = VerticalAlignment.Top;
        Toolbar.Margin = full ? new Thickness(0, 14, 0, 0) : new Thickness(20, 12, 20, 8);
        Grid.SetRow(Toolbar, full ? 0 : 1);
        Grid.SetRowSpan(Toolbar, full ? 3 : 1);
        Grid.SetRow(Footer, full ? 0 : 3);
        Grid.SetRowSpan(Footer, full ? 3 : 1);
        Footer.Background = full ? Views.SwUi.Brush("SwPanelBrush") : null;
        Footer.BorderBrush = Views.SwUi.Brush(full ? "SwAccBrush" : "SwLineBrush");
        Footer.BorderThickness = full ? new Thickness(1) : new Thickness(0, 1, 0, 0);
        Footer.CornerRadius = new CornerRadius(full ? 10 : 0);
        Footer.HorizontalAlignment = full ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        Footer.VerticalAlignment = full ? VerticalAlignment.Top : VerticalAlignment.Stretch;
        Footer.Padding = full
            ? new Thickness(14, 8, 14, 8)
            : new Thickness(20, 10, 20, 12);
        PlaceFooter();
        // The button label names the mode the button switches to, not the current mode.
        if (_full != null) _full.Content = Get(full ? "zones_ed_windowed" : "zones_ed_full", full ? "Window (Esc)" : "Full screen (F11)");
    }

    /// <summary>
    /// Builds two rows: the name box and command buttons, then the own-gap checkbox, the gap
    /// NumberBox and a hint.
    /// </summary>
    private void BuildToolbar(int globalSpacing)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _name = new TextBox
        {
            Text = _source.Name,
            Width = 240,
            MaxLength = 40,
            PlaceholderText = Get("zones_f_name", "Name")
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_name, "ZoneEditorName");
        row.Children.Add(_name);
        row.Children.Add(Tool("ZoneEditorAdd", Get("zones_ed_add", "Add zone"), Add));
        row.Children.Add(_splitV = Tool("ZoneEditorSplitV", Get("zones_ed_split_v", "Split left | right"), () => Split(true)));
        row.Children.Add(_splitH = Tool("ZoneEditorSplitH", Get("zones_ed_split_h", "Split top / bottom"), () => Split(false)));
        row.Children.Add(_delete = Tool("ZoneEditorDelete", Get("edid_delete", "Delete"), Delete));
        row.Children.Add(_full = Tool("ZoneEditorFull", Get("zones_ed_full", "Full screen (F11)"), ToggleFull));
        Toolbar.Children.Add(row);

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _ownSpacing = new CheckBox
        {
            Content = Get("zones_ed_own_spacing", "Own gap for this layout (px)"),
            IsChecked = _source.Spacing.HasValue
        };
        // Starts from the layout's own gap or the global one; Save reads it only while the
        // checkbox is ticked.
        _spacing = new NumberBox
        {
            Value = _source.Spacing ?? globalSpacing,
            Minimum = 0,
            Maximum = 50,
            SmallChange = 2,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
            MinWidth = 100,
            IsEnabled = _source.Spacing.HasValue
        };
        // Unticking only disables the box and keeps its value, and Save then stores no spacing for
        // the layout.
        _ownSpacing.Click += (_, _) => _spacing.IsEnabled = _ownSpacing.IsChecked == true;
        line.Children.Add(_ownSpacing);
        line.Children.Add(_spacing);
        line.Children.Add(new TextBlock
        {
            Text = Get("zones_ed_hint", "Drag a zone to move it, the corner handle to resize. Edges snap to the screen and to other zones."),
            Style = Views.SwUi.StyleOf("SwSetRowHint"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460
        });
        Toolbar.Children.Add(line);
    }

    /// <summary>
    /// Creates a styled button with an automation id that runs the given action on click.
    /// </summary>
    private static Button Tool(string id, string text, Action click)
    {
        var button = new Button { Content = text, Style = Views.SwUi.StyleOf("SwBtn2") };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Largest rectangle of the monitor's aspect that fits the host less 2 px, never smaller than
    /// 300x200. A host of 802x502 at 16:9 gives maxW 800 and maxH*aspect about 889, so the surface
    /// is 800x450.
    /// </summary>
    private (double W, double H) SurfaceSize()
    {
        double maxW = Math.Max(300, SurfaceHost.ActualWidth - 2);
        double maxH = Math.Max(200, SurfaceHost.ActualHeight - 2);
        double w = Math.Min(maxW, maxH * _aspect);
        return (Math.Round(w), Math.Round(w / _aspect));
    }

    /// <summary>
    /// Rebuilds every zone Border from scratch, which also refreshes the selection colours and the
    /// size labels that Place does not update.
    /// </summary>
    private void Draw()
    {
        (double sw, double sh) = SurfaceSize();
        Surface.Width = sw;
        Surface.Height = sh;
        Surface.Children.Clear();

        for (int i = 0; i < _zones.Count; i++)
        {
            // Copied so each handler captures its own index rather than the loop variable.
            int index = i;
            var z = _zones[i];
            var box = new Border
            {
                Width = Math.Max(8, z.W * sw - 4),
                Height = Math.Max(8, z.H * sh - 4),
                Background = Views.SwUi.Brush(i == _selected ? "SwAccSoftBrush" : "SwCardBrush"),
                BorderBrush = Views.SwUi.Brush(i == _selected ? "SwAccBrush" : "SwTileBorderBrush"),
                BorderThickness = new Thickness(i == _selected ? 2 : 1),
                CornerRadius = new CornerRadius(6),
            };
            var label = new TextBlock
            {
                Text = (i + 1).ToString(),
                FontFamily = Views.SwUi.Font("SwFontBold"),
                FontSize = Math.Clamp(Math.Min(z.W * sw, z.H * sh) / 4, 14, 48),
                Foreground = Views.SwUi.Brush(i == _selected ? "SwAccHiBrush" : "SwFgBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var coords = new TextBlock
            {
                Text = $"{z.W * 100:0.#}% × {z.H * 100:0.#}%",
                FontSize = 11,
                Foreground = Views.SwUi.Brush("SwMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // resize handle in the bottom right corner
            var handle = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(3),
                Background = Views.SwUi.Brush(i == _selected ? "SwAccBrush" : "SwLineBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 3, 3),
            };
            var grid = new Grid();
            grid.Children.Add(label);
            grid.Children.Add(coords);
            grid.Children.Add(handle);
            box.Child = grid;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(box, "ZoneEditorZone_" + (i + 1));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(box, (i + 1).ToString());

            Canvas.SetLeft(box, z.X * sw + 2);
            Canvas.SetTop(box, z.Y * sh + 2);

            // The handle's press runs first and StartDrag marks it handled, so the event bubbling
            // up to the box does not restart the drag as a move.
            box.PointerPressed += (s, e) => StartDrag(index, false, e);
            handle.PointerPressed += (s, e) => StartDrag(index, true, e);
            // Moves keep reaching this box outside its bounds because StartDrag captures the
            // pointer on it.
            box.PointerMoved += OnDragMove;
            box.PointerReleased += (s, e) => EndDrag(box, e);
            // When capture is lost without a release, the drag is dropped so later moves are
            // ignored.
            box.PointerCaptureLost += (_, _) => _dragIndex = -1;
            Surface.Children.Add(box);
        }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        double coverage = Coverage();
        StatusText.Text = string.Format(Get("zones_ed_status", "{0} zones · covers {1:0}% of the screen{2}"),
            _zones.Count, coverage * 100,
            _selected >= 0 ? " · " + string.Format(Get("zones_ed_selected", "selected: zone {0}"), _selected + 1) : "");
        // Split is capped at 20 zones (as Add is), and Delete always leaves at least one zone.
        SaveButton.IsEnabled = _zones.Count > 0;
        bool hasSel = _selected >= 0 && _selected < _zones.Count;
        if (_splitV != null && _splitH != null && _delete != null)
        {
            _splitV.IsEnabled = hasSel && _zones.Count < 20;
            _splitH.IsEnabled = hasSel && _zones.Count < 20;
            _delete.IsEnabled = hasSel && _zones.Count > 1;
        }
    }

    /// <summary>Approximate fraction of the screen covered by zones, sampled on a 100x100 grid.</summary>
    private double Coverage()
    {
        int covered = 0;
        for (int gy = 0; gy < 100; gy++)
            for (int gx = 0; gx < 100; gx++)
            {
                double px = (gx + 0.5) / 100, py = (gy + 0.5) / 100;
                if (_zones.Any(z => px >= z.X && px < z.X + z.W && py >= z.Y && py < z.Y + z.H)) covered++;
            }
        return covered / 10000.0;
    }

    /// <summary>
    /// Selects the zone, records the start point and snapshots, and redraws to show the selection.
    /// Capture goes on the new Border, because Draw replaced the one that was pressed.
    /// </summary>
    private void StartDrag(int index, bool resizing, PointerRoutedEventArgs e)
    {
        _selected = index;
        _dragIndex = index;
        _resizing = resizing;
        _dragStart = e.GetCurrentPoint(Surface).Position;
        var z = _zones[index];
        _dragFrom = new Services.Zones.ZoneFraction { X = z.X, Y = z.Y, W = z.W, H = z.H };
        _dragAll = _zones.Select(o => new Services.Zones.ZoneFraction { X = o.X, Y = o.Y, W = o.W, H = o.H }).ToList();
        e.Handled = true;
        Draw();
        Surface.Children[index]?.CapturePointer(e.Pointer);
    }

    private void OnDragMove(object sender, PointerRoutedEventArgs e)
    {
        if (_dragIndex < 0 || Surface.Width <= 0) return;
        var p = e.GetCurrentPoint(Surface).Position;
        // Pointer movement as a fraction of the surface, matching the zones' units.
        double dx = (p.X - _dragStart.X) / Surface.Width;
        double dy = (p.Y - _dragStart.Y) / Surface.Height;
        var me = _zones[_dragIndex];

        // Resizing moves only the right and bottom edges, both taken from the snapshot; me.X and
        // me.Y stay fixed.
        if (_resizing)
        {
            double right = _dragFrom.X + _dragFrom.W;
            double bottom = _dragFrom.Y + _dragFrom.H;
            // zones attached to the dragged edge move with it; everything else is a
            // sibling that gets resized instead of being overlapped
            var attachedRight = Touching(i => _dragAll[i].X, right, i => _dragAll[i].Y, i => _dragAll[i].H,
                _dragFrom.Y, _dragFrom.H);
            var attachedBottom = Touching(i => _dragAll[i].Y, bottom, i => _dragAll[i].X, i => _dragAll[i].W,
                _dragFrom.X, _dragFrom.W);
            var siblingsRight = Siblings(attachedRight, i => _dragAll[i].X + _dragAll[i].W, right,
                i => _dragAll[i].Y, i => _dragAll[i].H);
            var siblingsBottom = Siblings(attachedBottom, i => _dragAll[i].Y + _dragAll[i].H, bottom,
                i => _dragAll[i].X, i => _dragAll[i].W);

            // Attached zones must keep MinSize, so the edge may go no further than the nearest
            // attached right edge minus MinSize, or 1 if nothing is attached.
            double edgeLimitX = attachedRight.Count > 0
                ? attachedRight.Min(i => _dragAll[i].X + _dragAll[i].W) - MinSize : 1;
            double edgeLimitY = attachedBottom.Count > 0
                ? attachedBottom.Min(i => _dragAll[i].Y + _dragAll[i].H) - MinSize : 1;
            // The edge must also leave MinSize for the dragged zone and for every sibling that
            // shares the edge.
            double minX = siblingsRight.Select(i => _dragAll[i].X + MinSize).Append(me.X + MinSize).Max();
            double minY = siblingsBottom.Select(i => _dragAll[i].Y + MinSize).Append(me.Y + MinSize).Max();
            // Math.Clamp throws when min exceeds max, so the upper bound is raised to minX when
            // the limits cross. For example, with me X=0, W=0.5 and a zone attached at X=0.5,
            // W=0.5, dragging by 0.2 gives 0.7, which is too far from any line (0, 0.5, 1) and
            // stays on the step grid. Me becomes W=0.7 and the neighbour becomes X=0.7, W=0.3.
            double r = Math.Clamp(SnapEdge(right + dx, true), minX, Math.Max(minX, edgeLimitX));
            double b = Math.Clamp(SnapEdge(bottom + dy, false), minY, Math.Max(minY, edgeLimitY));

            foreach (int i in siblingsRight) { _zones[i].W = r - _dragAll[i].X; Place(i); }
            foreach (int i in siblingsBottom) { _zones[i].H = b - _dragAll[i].Y; Place(i); }
            me.W = r - me.X;
            me.H = b - me.Y;
            // Attached zones keep their far edge from the snapshot and take the new edge as their
            // near edge, so no gap or overlap opens.
            foreach (int i in attachedRight) { _zones[i].X = r; _zones[i].W = _dragAll[i].X + _dragAll[i].W - r; Place(i); }
            foreach (int i in attachedBottom) { _zones[i].Y = b; _zones[i].H = _dragAll[i].Y + _dragAll[i].H - b; Place(i); }
        }
        else
        {
            // A move keeps the zone's size and clamps it inside the screen.
            double nx = Math.Clamp(_dragFrom.X + dx, 0, 1 - me.W);
            double ny = Math.Clamp(_dragFrom.Y + dy, 0, 1 - me.H);
            // Both the leading and trailing edge are snapped, each giving a candidate position.
            double left = SnapEdge(nx, true);
            double right = SnapEdge(nx + me.W, true) - me.W;
            double top = SnapEdge(ny, false);
            double bottom = SnapEdge(ny + me.H, false) - me.H;
            // The candidate that moves the zone less from the raw position wins, and a tie goes to
            // the left or top edge. The result is clamped again because a snapped trailing edge
            // can push it off screen.
            me.X = Math.Clamp(Math.Abs(left - nx) <= Math.Abs(right - nx) ? left : right, 0, 1 - me.W);
            me.Y = Math.Clamp(Math.Abs(top - ny) <= Math.Abs(bottom - ny) ? top : bottom, 0, 1 - me.H);
        }

        Place(_dragIndex);
        e.Handled = true;
    }

    /// <summary>
    /// Updates one Border in place during a drag, with the same 2 px inset as Draw; out-of-range or
    /// non-Border children are skipped.
    /// </summary>
    private void Place(int i)
    {
        if (i >= Surface.Children.Count) return;
        if (Surface.Children[i] is not Border box) return;
        var z = _zones[i];
        Canvas.SetLeft(box, z.X * Surface.Width + 2);
        Canvas.SetTop(box, z.Y * Surface.Height + 2);
        box.Width = Math.Max(8, z.W * Surface.Width - 4);
        box.Height = Math.Max(8, z.H * Surface.Height - 4);
    }

    /// <summary>Zones whose near edge is exactly the dragged edge and whose run overlaps the dragged span.</summary>
    private List<int> Touching(Func<int, double> edge, double line, Func<int, double> start,
        Func<int, double> length, double from, double len)
    {
        var result = new List<int>();
        for (int i = 0; i < _dragAll.Count; i++)
        {
            if (i == _dragIndex) continue;
            // Edges count as equal within 0.002, and the spans must overlap by more than that, so
            // a zone that only meets the dragged one at a corner is left out. A dragged zone with
            // Y=0, H=0.5 does not pick up a zone starting at Y=0.5.
            if (Math.Abs(edge(i) - line) >= 0.002) continue;
            if (start(i) >= from + len - 0.002 || start(i) + length(i) <= from + 0.002) continue;
            result.Add(i);
        }
        return result;
    }

    /// <summary>
    /// Zones on the dragged zone's side whose far edge lies on the dragged edge and that
    /// overlap one of the touching neighbours. These are resized along with the dragged zone.
    /// </summary>
    private List<int> Siblings(List<int> neighbours, Func<int, double> end, double line,
        Func<int, double> start, Func<int, double> length)
    {
        var result = new List<int>();
        // With nothing attached to the edge there are no siblings, and only the dragged zone
        // resizes.
        if (neighbours.Count == 0) return result;
        for (int i = 0; i < _dragAll.Count; i++)
        {
            // A sibling ends on the same line and overlaps at least one attached zone along the
            // edge, so it shares the boundary that is moving.
            if (i == _dragIndex || neighbours.Contains(i)) continue;
            if (Math.Abs(end(i) - line) >= 0.002) continue;
            if (neighbours.Any(n => start(i) < start(n) + length(n) - 0.002 &&
                start(i) + length(i) > start(n) + 0.002)) result.Add(i);
        }
        return result;
    }

    private void EndDrag(UIElement box, PointerRoutedEventArgs e)
    {
        // Ignores releases that did not follow a press on a zone.
        if (_dragIndex < 0) return;
        box.ReleasePointerCapture(e.Pointer);
        _dragIndex = -1;
        // The full redraw brings the size label up to date, since Place during the drag changes
        // only geometry.
        Draw();
    }

    /// <summary>Snaps a 0..1 coordinate to the screen edges and to other zones' edges.</summary>
    internal double SnapEdge(double value, bool vertical)
    {
        var lines = new List<double> { 0, 1 };
        // snap against the pre-drag layout, otherwise dragging an edge onto another
        // edge of the same zone (a full-width vertical band) finds nothing
        var others = (_dragIndex >= 0 && _dragAll.Count == _zones.Count) ? _dragAll : _zones;
        for (int i = 0; i < others.Count; i++)
        {
            if (i == _dragIndex) continue;
            var o = others[i];
            lines.Add(vertical ? o.X : o.Y);
            lines.Add(vertical ? o.X + o.W : o.Y + o.H);
        }
        // Screen edges are always candidates, so anything within 0.015 of 0 or 1 sticks to the
        // screen edge.
        double nearest = lines.OrderBy(l => Math.Abs(l - value)).First();
        if (Math.Abs(nearest - value) <= SnapDistance) return nearest;
        return Math.Round(value / Step) * Step;
    }

    private void Add()
    {
        if (_zones.Count >= 20) return;
        // New zones appear centred, 30% wide and 40% tall, and become selected; the count is
        // capped at 20.
        _zones.Add(new Services.Zones.ZoneFraction { X = 0.35, Y = 0.30, W = 0.30, H = 0.40 });
        _selected = _zones.Count - 1;
        Draw();
    }

    private void Delete()
    {
        if (_selected < 0 || _selected >= _zones.Count || _zones.Count <= 1) return;
        _zones.RemoveAt(_selected);
        // Selection moves to the previous zone, or stays on zone 0 when the first one was deleted.
        _selected = Math.Max(0, _selected - 1);
        Draw();
    }

    private void Split(bool vertical)
    {
        if (_selected < 0 || _selected >= _zones.Count || _zones.Count >= 20) return;
        var z = _zones[_selected];
        // At least 0.1 is needed so each half keeps MinSize.
        if (vertical ? z.W < 0.1 : z.H < 0.1) return;
        var other = new Services.Zones.ZoneFraction { X = z.X, Y = z.Y, W = z.W, H = z.H };
        if (vertical)
        {
            // For example, X=0.2, W=0.4 becomes two zones with W=0.2, at X=0.2 and X=0.4. The
            // second half is inserted right after the first, so the numbering stays in reading
            // order and the selection stays on the first half.
            z.W /= 2;
            other.X = z.X + z.W;
            other.W = z.W;
        }
        else
        {
            z.H /= 2;
            other.Y = z.Y + z.H;
            other.H = z.H;
        }
        _zones.Insert(_selected + 1, other);
        Draw();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var layout = new Services.Zones.ZoneLayout
        {
            Id = _source.Id,
            Name = string.IsNullOrWhiteSpace(_name?.Text) ? _source.Name : _name.Text.Trim(),
            Hotkey = _source.Hotkey,
            Spacing = _ownSpacing?.IsChecked == true && _spacing != null && !double.IsNaN(_spacing.Value)
                ? (int)Math.Round(_spacing.Value) : (int?)null,
            Custom = _zones.Select(z => new Services.Zones.ZoneFraction
            {
                X = Math.Round(z.X, 4),
                Y = Math.Round(z.Y, 4),
                W = Math.Round(z.W, 4),
                H = Math.Round(z.H, 4)
            }).ToList()
        };
        // An exception from the callback is passed to CrashProbe.Fail instead of propagating, and
        // the window closes either way.
        try { _saved(layout); }
        catch (Exception ex) { Core.CrashProbe.Fail("Zone editor save", ex); }
        Close();
    }

    /// <summary>
    /// Closes without calling the save callback, so every edit is discarded.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
