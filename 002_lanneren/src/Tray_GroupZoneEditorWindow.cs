/*
 * Lets the user choose where a tray group's windows are placed: a monitor plus a rectangular zone
 * on it, or the app's default size on that monitor. Every screen is drawn scaled onto
 * MonitorCanvas through the nested MonitorLayout, and a draggable, resizable overlay marks the
 * zone on the selected monitor while the rest of that monitor is dimmed. Mouse drags, presets,
 * monitor clicks and the fullscreen picker all write into one private working placement,
 * converting canvas units back to screen pixels through the same layout. Drawing waits until the
 * window is loaded and the canvas has a real size. Save publishes the working placement as
 * ResultPlacement and closes with a true dialog result, while Cancel and Exit leave
 * ResultPlacement unset.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using lanneren.Engine;
using lanneren.Models;
using WinForms = System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Windows.Point;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace lanneren
{
    public partial class Tray_GroupZoneEditorWindow : Window
    {
        /// <summary>
        /// Working copy that every edit writes to; only Save_Click turns it into ResultPlacement,
        /// so cancelling leaves the caller's placement object out of the edits.
        /// </summary>
        private readonly TrayGroupWindowPlacement _workingPlacement;
        /// <summary>
        /// Screen-to-canvas mapping, rebuilt on every DrawMonitorLayout and null until the first
        /// draw, which is why several methods bail out when it is null.
        /// </summary>
        private MonitorLayout _layout;
        /// <summary>
        /// 1-based monitor number, matching the button Tags and checked against
        /// 1..Screen.AllScreens.Length in EnsureZoneOverlay.
        /// </summary>
        private int _selectedMonitorIndex;
        /// <summary>
        /// Zone overlay and its two corner handles are recreated together by EnsureZoneOverlay and
        /// are null after the canvas is cleared.
        /// </summary>
        private Border _zoneOverlay;
        private System.Windows.Shapes.Rectangle _resizeHandleBr;
        private System.Windows.Shapes.Rectangle _resizeHandleTl;
        /// <summary>
        /// At most one of these three flags is set between a mouse-down and its mouse-up; each
        /// MouseMove handler does nothing unless its own flag is set.
        /// </summary>
        private bool _isDraggingZone;
        private bool _isResizingBr;
        private bool _isResizingTl;
        /// <summary>
        /// Pointer position and overlay geometry captured at mouse-down; moves compute offsets from
        /// these, so the zone follows the total drag rather than accumulating per-event deltas.
        /// </summary>
        private Point _dragStart;
        private double _zoneStartLeft;
        private double _zoneStartTop;
        private double _zoneStartWidth;
        private double _zoneStartHeight;
        /// <summary>
        /// True only after the fullscreen picker returned a zone and nothing on the canvas has
        /// committed since; Save then keeps the picker's exact pixels instead of re-deriving them
        /// from the rounded overlay.
        /// </summary>
        private bool _zoneFromPicker;

        /// <summary>
        /// Set only by Save_Click; remains null when the window closes any other way.
        /// </summary>
        public TrayGroupWindowPlacement ResultPlacement { get; private set; }

        /// <summary>
        /// Loads the checkbox and delay controls from the placement; a MonitorIndex of 0 or below
        /// falls back to monitor 1, and the app name is appended to the title only when a
        /// TitleTextBlock exists.
        /// </summary>
        public Tray_GroupZoneEditorWindow(TrayGroupWindowPlacement sourcePlacement, Window owner = null, string appName = null)
        {
            InitializeComponent();
            Owner = owner;
            _workingPlacement = sourcePlacement?.Clone() ?? new TrayGroupWindowPlacement();
            _selectedMonitorIndex = _workingPlacement.MonitorIndex > 0 ? _workingPlacement.MonitorIndex : 1;
            UseAppDefaultSizeCheckBox.IsChecked = _workingPlacement.UseAppDefaultSize;
            ExcludeTaskbarCheckBox.IsChecked = _workingPlacement.ExcludeTaskbar;
            DelayTextBox.Text = _workingPlacement.PlacementDelayMs.ToString();

            if (!string.IsNullOrWhiteSpace(appName)
                && FindName("TitleTextBlock") is TextBlock title)
                title.Text += $" - {appName}";
        }

        /// <summary>
        /// SizeChanged is hooked here rather than in the constructor so redraws only happen once
        /// the window is loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MonitorCanvas.SizeChanged += MonitorCanvas_SizeChanged;
            RefreshMonitorCanvasLayout();
        }

        private void MonitorCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Ignores near-zero sizes, such as those reported while the canvas is collapsed or
            // still being laid out.
            if (e.NewSize.Width > 10 && e.NewSize.Height > 10)
                RefreshMonitorCanvasLayout();
        }

        private void RefreshMonitorCanvasLayout()
        {
            // Before load there is no canvas size to scale to, so nothing is drawn.
            if (!IsLoaded) return;
            // If the canvas has not been measured yet, the refresh is re-queued at Loaded
            // priority, after the layout pass, and keeps retrying until the canvas exceeds 10x10.
            if (MonitorCanvas.ActualWidth < 10 || MonitorCanvas.ActualHeight < 10)
            {
                Dispatcher.InvokeAsync(RefreshMonitorCanvasLayout, System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            DrawMonitorLayout();
        }

        private void DrawMonitorLayout()
        {
            // Rebuilds the whole canvas from the current screens: monitor buttons, size labels,
            // optional taskbar shading, then the zone overlay.
            var screens = WinForms.Screen.AllScreens;
            if (screens.Length == 0) return;

            // The 820x320 fallbacks only apply when the canvas reports a zero size.
            _layout = MonitorLayout.Create(
                screens,
                MonitorCanvas.ActualWidth > 0 ? MonitorCanvas.ActualWidth : 820,
                MonitorCanvas.ActualHeight > 0 ? MonitorCanvas.ActualHeight : 320);

            // Clearing the children also removes the overlay, handles and dim panels, so their
            // references are dropped here and EnsureZoneOverlay starts fresh.
            MonitorCanvas.Children.Clear();
            _zoneOverlay = null;
            _resizeHandleBr = null;
            _resizeHandleTl = null;
            ClearDimPanels();

            // Z-order on the canvas: buttons 5, labels 8, taskbar shading 10, dim panels 12, zone
            // overlay 20, handles 30. The overlay and handles therefore receive clicks above the
            // monitor buttons, and the shading and labels ignore hit tests.
            for (var i = 0; i < screens.Length; i++)
            {
                var monitorNum = i + 1;
                var bounds = screens[i].Bounds;
                var rect = _layout.ScreenToCanvas(bounds);

                // Tag holds the 1-based monitor number that MonitorButton_Click reads back; the
                // selected monitor gets the blue background.
                var btn = new Button
                {
                    Width = rect.Width,
                    Height = rect.Height,
                    Tag = monitorNum,
                    Background = monitorNum == _selectedMonitorIndex
                        ? new SolidColorBrush(Color.FromRgb(28, 104, 188))
                        : new SolidColorBrush(Color.FromRgb(42, 42, 42)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(76, 125, 255)),
                    BorderThickness = new Thickness(1),
                    Content = string.Empty,
                    FontSize = 12
                };

                btn.Click += MonitorButton_Click;
                Canvas.SetLeft(btn, rect.Left);
                Canvas.SetTop(btn, rect.Top);
                Panel.SetZIndex(btn, 5);
                MonitorCanvas.Children.Add(btn);

                var label = new TextBlock
                {
                    Text = $"{monitorNum}: {bounds.Width}x{bounds.Height}",
                    Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                    FontSize = 10,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, rect.Left + 6);
                Canvas.SetTop(label, rect.Top + 4);
                Panel.SetZIndex(label, 8);
                MonitorCanvas.Children.Add(label);

                // Taskbar areas are shaded only when the taskbar is excluded, matching the smaller
                // bounds GetSelectedMonitorScreenBounds then returns.
                if (ExcludeTaskbarCheckBox.IsChecked == true)
                {
                    var taskbarRect = TrayMonitorPlacementHelper.GetTaskbarOcclusion(screens[i]);
                    if (!taskbarRect.IsEmpty)
                    {
                        var tbCanvas = _layout.ScreenToCanvas(taskbarRect);
                        var tbIndicator = new Border
                        {
                            Width = tbCanvas.Width,
                            Height = tbCanvas.Height,
                            Background = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)),
                            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 255, 200, 80)),
                            BorderThickness = new Thickness(1),
                            IsHitTestVisible = false,
                            ToolTip = "Taskbar"
                        };
                        Canvas.SetLeft(tbIndicator, tbCanvas.Left);
                        Canvas.SetTop(tbIndicator, tbCanvas.Top);
                        Panel.SetZIndex(tbIndicator, 10);
                        MonitorCanvas.Children.Add(tbIndicator);
                    }
                }
            }

            EnsureZoneOverlay();
        }

        /// <summary>
        /// Replaces any existing overlay and handles with new ones for the selected monitor. If the
        /// index is outside the current screen count, for example after a monitor was removed, it
        /// returns without creating an overlay.
        /// </summary>
        private void EnsureZoneOverlay()
        {
            if (_zoneOverlay != null)
            {
                MonitorCanvas.Children.Remove(_zoneOverlay);
                MonitorCanvas.Children.Remove(_resizeHandleBr);
                MonitorCanvas.Children.Remove(_resizeHandleTl);
            }

            var screens = WinForms.Screen.AllScreens;
            if (_selectedMonitorIndex < 1 || _selectedMonitorIndex > screens.Length)
                return;

            Rectangle zoneBounds;
            // The stored zone is reused only if it is a custom zone on this same monitor with a
            // positive width; otherwise the overlay covers the monitor's full placement bounds.
            if (_workingPlacement.UseCustomZone
                && _workingPlacement.MonitorIndex == _selectedMonitorIndex
                && _workingPlacement.ZoneWidth > 0)
            {
                zoneBounds = new Rectangle(
                    _workingPlacement.ZoneX,
                    _workingPlacement.ZoneY,
                    _workingPlacement.ZoneWidth,
                    _workingPlacement.ZoneHeight);
            }
            else
            {
                zoneBounds = GetSelectedMonitorScreenBounds();
            }

            var zoneCanvas = _layout.ScreenToCanvas(zoneBounds);
            // A 40-unit minimum keeps the overlay and both handles grabbable even when the stored
            // zone scales to a tiny canvas size.
            _zoneOverlay = new Border
            {
                Width = Math.Max(40, zoneCanvas.Width),
                Height = Math.Max(40, zoneCanvas.Height),
                Background = new SolidColorBrush(Color.FromArgb(120, 76, 125, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(122, 162, 255)),
                BorderThickness = new Thickness(2),
                Cursor = Cursors.SizeAll
            };

            _zoneOverlay.MouseLeftButtonDown += ZoneOverlay_MouseLeftButtonDown;
            _zoneOverlay.MouseMove += ZoneOverlay_MouseMove;
            _zoneOverlay.MouseLeftButtonUp += ZoneOverlay_MouseLeftButtonUp;

            _resizeHandleBr = CreateResizeHandle();
            _resizeHandleBr.MouseLeftButtonDown += ResizeBr_MouseLeftButtonDown;
            _resizeHandleBr.MouseMove += ResizeBr_MouseMove;
            _resizeHandleBr.MouseLeftButtonUp += ResizeBr_MouseLeftButtonUp;

            _resizeHandleTl = CreateResizeHandle();
            _resizeHandleTl.MouseLeftButtonDown += ResizeTl_MouseLeftButtonDown;
            _resizeHandleTl.MouseMove += ResizeTl_MouseMove;
            _resizeHandleTl.MouseLeftButtonUp += ResizeTl_MouseLeftButtonUp;

            Canvas.SetLeft(_zoneOverlay, zoneCanvas.Left);
            Canvas.SetTop(_zoneOverlay, zoneCanvas.Top);
            Panel.SetZIndex(_zoneOverlay, 20);
            MonitorCanvas.Children.Add(_zoneOverlay);

            // Handles are positioned from the overlay's canvas position, so the overlay's Left and
            // Top must already be set.
            PositionResizeHandles();
            MonitorCanvas.Children.Add(_resizeHandleBr);
            MonitorCanvas.Children.Add(_resizeHandleTl);

            // Dimming and visibility run last because both read the finished overlay; visibility
            // collapses everything again when app default size is checked.
            UpdateDimOutsideZone();
            UpdateZoneOverlayVisibility();
        }

        private static System.Windows.Shapes.Rectangle CreateResizeHandle()
        {
            return new System.Windows.Shapes.Rectangle
            {
                Width = 12,
                Height = 12,
                Fill = new SolidColorBrush(Color.FromRgb(108, 190, 69)),
                Stroke = Brushes.White,
                StrokeThickness = 1,
                Cursor = Cursors.SizeNWSE
            };
        }

        /// <summary>
        /// Tracks the dim strips added around the zone so they can be removed without touching
        /// other canvas children.
        /// </summary>
        private readonly System.Collections.Generic.List<Border> _dimPanels = new System.Collections.Generic.List<Border>();

        private void ClearDimPanels()
        {
            foreach (var panel in _dimPanels)
                MonitorCanvas.Children.Remove(panel);
            _dimPanels.Clear();
        }

        /// <summary>
        /// Shades the selected monitor outside the zone with four strips. The top and bottom strips
        /// span the full monitor width; the left and right strips span only the zone's height.
        /// Example: monitor at canvas (100,50) sized 400x200 with the zone at (150,80) sized 100x60
        /// gives a top strip 30 tall, a bottom strip from y 140 that is 110 tall, a left strip 50
        /// wide and a right strip from x 250 that is 250 wide.
        /// </summary>
        private void UpdateDimOutsideZone()
        {
            ClearDimPanels();
            if (_zoneOverlay == null || _layout == null || UseAppDefaultSizeCheckBox.IsChecked == true)
                return;

            var monitorBounds = GetSelectedMonitorCanvasBounds();
            var left = Canvas.GetLeft(_zoneOverlay);
            var top = Canvas.GetTop(_zoneOverlay);
            var zone = new Rect(left, top, _zoneOverlay.Width, _zoneOverlay.Height);

            AddDimRect(monitorBounds.Left, monitorBounds.Top, monitorBounds.Width, Math.Max(0, zone.Top - monitorBounds.Top));
            AddDimRect(monitorBounds.Left, zone.Bottom, monitorBounds.Width, Math.Max(0, monitorBounds.Bottom - zone.Bottom));
            AddDimRect(monitorBounds.Left, zone.Top, Math.Max(0, zone.Left - monitorBounds.Left), zone.Height);
            AddDimRect(zone.Right, zone.Top, Math.Max(0, monitorBounds.Right - zone.Right), zone.Height);
        }

        private void AddDimRect(double x, double y, double w, double h)
        {
            // Strips under one unit are skipped, so a zone flush with a monitor edge adds no panel
            // on that side.
            if (w < 1 || h < 1) return;
            var rect = new Border
            {
                Width = w,
                Height = h,
                Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            Panel.SetZIndex(rect, 12);
            MonitorCanvas.Children.Add(rect);
            _dimPanels.Add(rect);
        }

        /// <summary>
        /// Screen-pixel bounds of the selected monitor, reduced by the taskbar when that option is
        /// checked; this is the area the zone is clamped to and normalized against.
        /// </summary>
        private Rectangle GetSelectedMonitorScreenBounds() =>
            TrayMonitorPlacementHelper.GetPlacementBounds(_selectedMonitorIndex, ExcludeTaskbarCheckBox.IsChecked == true);

        private Rect GetSelectedMonitorCanvasBounds() => _layout.ScreenToCanvas(GetSelectedMonitorScreenBounds());

        /// <summary>
        /// Writes the overlay's canvas rectangle back as screen pixels, rounded to whole pixels by
        /// CanvasToScreen. It marks the placement enabled and custom on the selected monitor, then
        /// lets NormalizeZoneFlags adjust the flags against the monitor bounds. The picker flag is
        /// cleared because the canvas is now the source of the zone.
        /// </summary>
        private void CommitZoneOverlayToPlacement()
        {
            if (_zoneOverlay == null || _layout == null) return;
            var left = Canvas.GetLeft(_zoneOverlay);
            var top = Canvas.GetTop(_zoneOverlay);
            var screenRect = _layout.CanvasToScreen(new Rect(left, top, _zoneOverlay.Width, _zoneOverlay.Height));

            var monitorBounds = GetSelectedMonitorScreenBounds();

            _workingPlacement.Enabled = true;
            _workingPlacement.MonitorIndex = _selectedMonitorIndex;
            _workingPlacement.UseAppDefaultSize = UseAppDefaultSizeCheckBox.IsChecked == true;
            _workingPlacement.UseCustomZone = true;
            _workingPlacement.ZoneX = screenRect.X;
            _workingPlacement.ZoneY = screenRect.Y;
            _workingPlacement.ZoneWidth = screenRect.Width;
            _workingPlacement.ZoneHeight = screenRect.Height;
            TrayGroupWindowPlacement.NormalizeZoneFlags(_workingPlacement, monitorBounds);
            _zoneFromPicker = false;
        }

        /// <summary>
        /// Factors are fractions of the monitor's canvas bounds. Example: the right-half preset
        /// (0.5, 0, 0.5, 1) on a monitor drawn at left 100 and 400 wide gives a left of 300 and a
        /// width of 200. Choosing a preset also unchecks app default size and commits immediately.
        /// </summary>
        private void ApplyPreset(double xFactor, double yFactor, double wFactor, double hFactor)
        {
            if (_zoneOverlay == null || _layout == null) return;
            var monitorBounds = GetSelectedMonitorCanvasBounds();
            var newLeft = monitorBounds.Left + (monitorBounds.Width * xFactor);
            var newTop = monitorBounds.Top + (monitorBounds.Height * yFactor);
            var newWidth = monitorBounds.Width * wFactor;
            var newHeight = monitorBounds.Height * hFactor;

            Canvas.SetLeft(_zoneOverlay, newLeft);
            Canvas.SetTop(_zoneOverlay, newTop);
            _zoneOverlay.Width = Math.Max(40, newWidth);
            _zoneOverlay.Height = Math.Max(40, newHeight);
            PositionResizeHandles();
            UpdateDimOutsideZone();
            UseAppDefaultSizeCheckBox.IsChecked = false;
            UpdateZoneOverlayVisibility();
            CommitZoneOverlayToPlacement();
        }

        /// <summary>
        /// Each 12x12 handle is centred 14 units inside its corner (the -6 recentres it). Example:
        /// a 40-wide overlay at left 0 puts the bottom-right handle at x 20 and the top-left handle
        /// at x 8.
        /// </summary>
        private void PositionResizeHandles()
        {
            if (_zoneOverlay == null || _resizeHandleBr == null || _resizeHandleTl == null)
                return;

            var left = Canvas.GetLeft(_zoneOverlay);
            var top = Canvas.GetTop(_zoneOverlay);
            var w = _zoneOverlay.Width;
            var h = _zoneOverlay.Height;

            Canvas.SetLeft(_resizeHandleBr, left + Math.Max(14, w - 14) - 6);
            Canvas.SetTop(_resizeHandleBr, top + Math.Max(14, h - 14) - 6);
            Panel.SetZIndex(_resizeHandleBr, 30);

            Canvas.SetLeft(_resizeHandleTl, left + Math.Min(14, w - 14) - 6);
            Canvas.SetTop(_resizeHandleTl, top + Math.Min(14, h - 14) - 6);
            Panel.SetZIndex(_resizeHandleTl, 30);
        }

        /// <summary>
        /// App default size hides the zone editing entirely; otherwise the dimming is recomputed
        /// for the now-visible overlay.
        /// </summary>
        private void UpdateZoneOverlayVisibility()
        {
            var useDefault = UseAppDefaultSizeCheckBox.IsChecked == true;
            if (_zoneOverlay != null)
                _zoneOverlay.Visibility = useDefault ? Visibility.Collapsed : Visibility.Visible;
            if (_resizeHandleBr != null)
                _resizeHandleBr.Visibility = useDefault ? Visibility.Collapsed : Visibility.Visible;
            if (_resizeHandleTl != null)
                _resizeHandleTl.Visibility = useDefault ? Visibility.Collapsed : Visibility.Visible;

            if (useDefault)
                ClearDimPanels();
            else
                UpdateDimOutsideZone();
        }

        /// <summary>
        /// The visible zone is committed before switching, so it stays stored against the old
        /// monitor. Because the stored MonitorIndex then differs from the new selection, the redraw
        /// starts the new monitor's overlay at full bounds.
        /// </summary>
        private void MonitorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int monitorNum)
            {
                if (_zoneOverlay != null && _zoneOverlay.Visibility == Visibility.Visible)
                    CommitZoneOverlayToPlacement();
                _selectedMonitorIndex = monitorNum;
                _zoneFromPicker = false;
                DrawMonitorLayout();
            }
        }

        /// <summary>
        /// Mouse capture keeps MouseMove and MouseLeftButtonUp arriving when the pointer leaves the
        /// overlay; Handled stops the click from reaching the monitor button underneath.
        /// </summary>
        private void ZoneOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingZone = true;
            _dragStart = e.GetPosition(MonitorCanvas);
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            _zoneOverlay.CaptureMouse();
            e.Handled = true;
        }

        private void ZoneOverlay_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingZone) return;

            var pos = e.GetPosition(MonitorCanvas);
            var dx = pos.X - _dragStart.X;
            var dy = pos.Y - _dragStart.Y;
            var monitorBounds = GetSelectedMonitorCanvasBounds();

            // Clamps the zone inside the monitor. Example: a monitor spanning canvas x 100..500
            // with a 150-wide zone keeps the left edge within 100..350.
            var newLeft = Math.Max(monitorBounds.Left, Math.Min(_zoneStartLeft + dx, monitorBounds.Right - _zoneOverlay.Width));
            var newTop = Math.Max(monitorBounds.Top, Math.Min(_zoneStartTop + dy, monitorBounds.Bottom - _zoneOverlay.Height));

            Canvas.SetLeft(_zoneOverlay, newLeft);
            Canvas.SetTop(_zoneOverlay, newTop);
            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        /// <summary>
        /// Commit happens only on release, so the placement is updated once per drag rather than on
        /// every move.
        /// </summary>
        private void ZoneOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingZone = false;
            _zoneOverlay.ReleaseMouseCapture();
            CommitZoneOverlayToPlacement();
        }

        /// <summary>
        /// The bottom-right resize snapshots the full geometry, although only the width and height
        /// change during the move.
        /// </summary>
        private void ResizeBr_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isResizingBr = true;
            _dragStart = e.GetPosition(MonitorCanvas);
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            _zoneStartWidth = _zoneOverlay.Width;
            _zoneStartHeight = _zoneOverlay.Height;
            _resizeHandleBr.CaptureMouse();
            e.Handled = true;
        }

        private void ResizeBr_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isResizingBr) return;

            var pos = e.GetPosition(MonitorCanvas);
            var dx = pos.X - _dragStart.X;
            var dy = pos.Y - _dragStart.Y;
            var monitorBounds = GetSelectedMonitorCanvasBounds();

            // The top-left corner stays fixed while the size is clamped between 40 units and the
            // distance to the monitor's right and bottom edges.
            var newWidth = Math.Max(40, _zoneStartWidth + dx);
            var newHeight = Math.Max(40, _zoneStartHeight + dy);

            newWidth = Math.Min(newWidth, monitorBounds.Right - _zoneStartLeft);
            newHeight = Math.Min(newHeight, monitorBounds.Bottom - _zoneStartTop);

            _zoneOverlay.Width = newWidth;
            _zoneOverlay.Height = newHeight;
            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        private void ResizeBr_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isResizingBr = false;
            _resizeHandleBr.ReleaseMouseCapture();
            CommitZoneOverlayToPlacement();
        }

        private void ResizeTl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isResizingTl = true;
            _dragStart = e.GetPosition(MonitorCanvas);
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            _zoneStartWidth = _zoneOverlay.Width;
            _zoneStartHeight = _zoneOverlay.Height;
            _resizeHandleTl.CaptureMouse();
            e.Handled = true;
        }

        private void ResizeTl_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isResizingTl) return;

            var pos = e.GetPosition(MonitorCanvas);
            var dx = pos.X - _dragStart.X;
            var dy = pos.Y - _dragStart.Y;
            var monitorBounds = GetSelectedMonitorCanvasBounds();

            // The bottom-right corner stays fixed: the new left may not go past the monitor's left
            // edge or come within 40 units of the fixed right edge, and the width absorbs the
            // shift. Example: starting at left 150 and 100 wide, dx of +80 clamps the left to 210,
            // giving a width of 40.
            var newLeft = Math.Max(monitorBounds.Left, Math.Min(_zoneStartLeft + dx, _zoneStartLeft + _zoneStartWidth - 40));
            var newTop = Math.Max(monitorBounds.Top, Math.Min(_zoneStartTop + dy, _zoneStartTop + _zoneStartHeight - 40));
            var newWidth = _zoneStartWidth - (newLeft - _zoneStartLeft);
            var newHeight = _zoneStartHeight - (newTop - _zoneStartTop);

            Canvas.SetLeft(_zoneOverlay, newLeft);
            Canvas.SetTop(_zoneOverlay, newTop);
            _zoneOverlay.Width = newWidth;
            _zoneOverlay.Height = newHeight;
            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        private void ResizeTl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isResizingTl = false;
            _resizeHandleTl.ReleaseMouseCapture();
            CommitZoneOverlayToPlacement();
        }

        /// <summary>
        /// Redraws because excluding the taskbar changes the monitor bounds and the taskbar
        /// shading; the IsLoaded guard skips the events raised while the constructor sets the
        /// checkboxes.
        /// </summary>
        private void PlacementOption_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            _workingPlacement.ExcludeTaskbar = ExcludeTaskbarCheckBox.IsChecked == true;
            DrawMonitorLayout();
            UpdateZoneOverlayVisibility();
        }

        /// <summary>
        /// Text that does not parse leaves the previous delay in the working placement; Save_Click
        /// applies its own fallback.
        /// </summary>
        private void DelayTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (int.TryParse(DelayTextBox.Text, out var delay))
                _workingPlacement.PlacementDelayMs = delay;
        }

        /// <summary>
        /// Each preset passes x, y, width and height as fractions of the selected monitor.
        /// </summary>
        private void PresetFull_Click(object sender, RoutedEventArgs e) => ApplyPreset(0, 0, 1, 1);
        private void PresetLeft_Click(object sender, RoutedEventArgs e) => ApplyPreset(0, 0, 0.5, 1);
        private void PresetRight_Click(object sender, RoutedEventArgs e) => ApplyPreset(0.5, 0, 0.5, 1);
        private void PresetTop_Click(object sender, RoutedEventArgs e) => ApplyPreset(0, 0, 1, 0.5);
        private void PresetBottom_Click(object sender, RoutedEventArgs e) => ApplyPreset(0, 0.5, 1, 0.5);

        /// <summary>
        /// Commits any visible zone first, then opens the modal fullscreen picker seeded with the
        /// working placement. This window is made invisible and click-through while the picker is
        /// open and restored afterwards.
        /// </summary>
        private void PickOnMonitor_Click(object sender, RoutedEventArgs e)
        {
            if (UseAppDefaultSizeCheckBox.IsChecked == true)
                UseAppDefaultSizeCheckBox.IsChecked = false;

            if (_zoneOverlay != null && _zoneOverlay.Visibility == Visibility.Visible)
                CommitZoneOverlayToPlacement();

            var picker = new Tray_FullscreenZonePickerWindow(
                _selectedMonitorIndex,
                _workingPlacement,
                ExcludeTaskbarCheckBox.IsChecked == true)
            { Owner = Owner ?? this };

            var originalOpacity = Opacity;
            var wasHitTestVisible = IsHitTestVisible;
            Opacity = 0;
            IsHitTestVisible = false;

            var picked = picker.ShowDialog();

            Opacity = originalOpacity;
            IsHitTestVisible = wasHitTestVisible;
            Activate();

            // On cancel nothing else changes, though the commit above has already been applied.
            if (picked != true)
                return;

            UseAppDefaultSizeCheckBox.IsChecked = false;
            _workingPlacement.UseAppDefaultSize = false;

            _workingPlacement.Enabled = true;
            _workingPlacement.MonitorIndex = _selectedMonitorIndex;
            _workingPlacement.ZoneX = picker.ResultZone.X;
            _workingPlacement.ZoneY = picker.ResultZone.Y;
            _workingPlacement.ZoneWidth = picker.ResultZone.Width;
            _workingPlacement.ZoneHeight = picker.ResultZone.Height;

            // The picker's zone is already in screen pixels, so it is stored directly; setting the
            // picker flag makes Save keep these values, and the refresh redraws the overlay from
            // them.
            TrayGroupWindowPlacement.NormalizeZoneFlags(_workingPlacement, GetSelectedMonitorScreenBounds());
            _zoneFromPicker = true;

            RefreshMonitorCanvasLayout();
        }

        /// <summary>
        /// An unparseable delay falls back to 50 ms. The zone is then resolved in priority order:
        /// app default size stores the monitor's bounds with UseCustomZone off; otherwise a picker
        /// zone is normalized as is; otherwise a visible overlay is committed; otherwise any stored
        /// positive-size zone is normalized.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DelayTextBox.Text, out var delay))
                delay = 50;
            _workingPlacement.PlacementDelayMs = delay;
            _workingPlacement.UseAppDefaultSize = UseAppDefaultSizeCheckBox.IsChecked == true;
            _workingPlacement.ExcludeTaskbar = ExcludeTaskbarCheckBox.IsChecked == true;
            _workingPlacement.Enabled = true;
            _workingPlacement.MonitorIndex = _selectedMonitorIndex;

            if (_workingPlacement.UseAppDefaultSize)
            {
                // App default: clear custom zone so saved = app default on chosen monitor
                var bounds = GetSelectedMonitorScreenBounds();
                _workingPlacement.UseCustomZone = false;
                _workingPlacement.ZoneX = bounds.X;
                _workingPlacement.ZoneY = bounds.Y;
                _workingPlacement.ZoneWidth = bounds.Width;
                _workingPlacement.ZoneHeight = bounds.Height;
            }
            else if (_zoneFromPicker && _workingPlacement.ZoneWidth > 0 && _workingPlacement.ZoneHeight > 0)
            {
                TrayGroupWindowPlacement.NormalizeZoneFlags(_workingPlacement, GetSelectedMonitorScreenBounds());
            }
            else if (_zoneOverlay != null && _layout != null && _zoneOverlay.Visibility == Visibility.Visible)
            {
                CommitZoneOverlayToPlacement();
            }
            else if (_workingPlacement.ZoneWidth > 0 && _workingPlacement.ZoneHeight > 0)
            {
                TrayGroupWindowPlacement.NormalizeZoneFlags(_workingPlacement, GetSelectedMonitorScreenBounds());
            }

            ResultPlacement = _workingPlacement.Clone();
            CloseWithDialogResult(true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => CloseWithDialogResult(false);

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException unless the window was shown with
        /// ShowDialog; the window is closed either way.
        /// </summary>
        private void CloseWithDialogResult(bool saved)
        {
            try
            {
                DialogResult = saved;
            }
            catch (InvalidOperationException)
            {
                // Window was opened non-modally (Show) — DialogResult is not available.
            }

            Close();
        }

        /// <summary>
        /// Exit behaves exactly like Cancel and leaves ResultPlacement unset.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e) => Cancel_Click(sender, e);

        /// <summary>
        /// Lets the custom border drag the window. DragMove throws InvalidOperationException if the
        /// left button is no longer down, so the live button state is checked again and any
        /// remaining throw is swallowed.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            {
                if (Mouse.LeftButton != MouseButtonState.Pressed)
                    return;
                try
                {
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Fits the bounding box of all screens onto the canvas at 92% of the largest uniform
        /// scale, centred. Example: two 1920x1080 screens side by side on an 820x320 canvas give a
        /// total of 3840x1080 and a scale of min(0.2135, 0.296) × 0.92 ≈ 0.1965, which draws the
        /// screens about 754x212 at an offset of about (32.8, 53.9).
        /// </summary>
        private sealed class MonitorLayout
        {
            public double Scale { get; private set; }
            public double OffsetX { get; private set; }
            public double OffsetY { get; private set; }
            public int MinX { get; private set; }
            public int MinY { get; private set; }

            public static MonitorLayout Create(WinForms.Screen[] screens, double canvasWidth, double canvasHeight)
            {
                // MinX and MinY can be negative when a monitor lies left of or above the primary
                // one; subtracting them moves the box's origin to canvas (OffsetX, OffsetY).
                var minX = screens.Min(s => s.Bounds.X);
                var minY = screens.Min(s => s.Bounds.Y);
                var maxX = screens.Max(s => s.Bounds.Right);
                var maxY = screens.Max(s => s.Bounds.Bottom);
                var totalWidth = maxX - minX;
                var totalHeight = maxY - minY;
                var scale = Math.Min(canvasWidth / totalWidth, canvasHeight / totalHeight) * 0.92;

                return new MonitorLayout
                {
                    MinX = minX,
                    MinY = minY,
                    Scale = scale,
                    OffsetX = (canvasWidth - (totalWidth * scale)) / 2,
                    OffsetY = (canvasHeight - (totalHeight * scale)) / 2
                };
            }

            /// <summary>
            /// Pure scale plus offset with no rounding, so canvas rectangles stay fractional.
            /// </summary>
            public Rect ScreenToCanvas(Rectangle screenRect) =>
                new Rect(
                    OffsetX + (screenRect.X - MinX) * Scale,
                    OffsetY + (screenRect.Y - MinY) * Scale,
                    screenRect.Width * Scale,
                    screenRect.Height * Scale);

            /// <summary>
            /// Inverse of ScreenToCanvas, rounded to the nearest pixel; a
            /// screen-to-canvas-to-screen round trip can therefore shift an edge by a pixel at
            /// small scales.
            /// </summary>
            public Rectangle CanvasToScreen(Rect canvasRect)
            {
                var x = (int)Math.Round(MinX + ((canvasRect.Left - OffsetX) / Scale));
                var y = (int)Math.Round(MinY + ((canvasRect.Top - OffsetY) / Scale));
                var w = (int)Math.Round(canvasRect.Width / Scale);
                var h = (int)Math.Round(canvasRect.Height / Scale);
                return new Rectangle(x, y, w, h);
            }
        }
    }
}
