/*
 * Shows a dialog for choosing where a tray group's window is placed: which monitor it goes on, and
 * which rectangle (zone) on that monitor it fills. The dialog edits a working placement built from
 * the caller's placement. MonitorLayout scales the whole virtual desktop onto MonitorCanvas. One
 * button is drawn per monitor, plus a draggable and resizable zone overlay and dimming outside
 * that zone. Canvas edits are converted back to screen pixels and written into the working
 * placement when a drag or resize ends, when the monitor changes, when a preset is applied, before
 * the full-screen picker opens, and on Save. Save stores a Clone as ResultPlacement and sets
 * DialogResult to true; Cancel, Exit and a plain close leave it false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Models;

namespace lanneren.Engine.Windows
{
    public sealed partial class Tray_GroupZoneEditorWindow : AppWindowBase
    {
        /// <summary>
        /// Every handler writes its edits here. Only Save exposes it to the caller, as a Clone in
        /// ResultPlacement.
        /// </summary>
        private readonly TrayGroupWindowPlacement _workingPlacement;
        /// <summary>
        /// Dim panels are tracked separately so they can be removed and rebuilt on each drag step
        /// without clearing the rest of the canvas.
        /// </summary>
        private readonly List<Border> _dimPanels = new List<Border>();

        // Layout compositor: full virtual desktop -> canvas coordinates.
        private MonitorLayout? _layout;

        /// <summary>
        /// This is a 1-based display number, compared with MonitorInfo.Index1Based and stored in
        /// the button Tags. It is used as monitors[_selectedMonitorIndex - 1], so
        /// ClampSelectedMonitor must run before any lookup.
        /// </summary>
        private int _selectedMonitorIndex;

        /// <summary>
        /// The overlay and both handles are recreated on every redraw. They are null after
        /// DrawMonitorLayout clears the canvas and before EnsureZoneOverlay rebuilds them.
        /// </summary>
        private Border? _zoneOverlay;
        private Rectangle? _resizeHandleBr;
        private Rectangle? _resizeHandleTl;

        /// <summary>
        /// Only one of these three gesture flags is set per pointer press. Each Moved handler
        /// ignores events unless its own flag is set.
        /// </summary>
        private bool _isDraggingZone;
        private bool _isResizingBr;
        private bool _isResizingTl;
        /// <summary>
        /// These values are snapshots taken at press time. Moves are computed from the press point,
        /// not step by step, so rounding does not build up.
        /// </summary>
        private Point _dragStart;
        private double _zoneStartLeft, _zoneStartTop, _zoneStartWidth, _zoneStartHeight;

        /// <summary>
        /// This is true only after the full-screen picker returns a zone. It tells Save to keep
        /// that zone instead of re-deriving one from the overlay, and it is reset by
        /// CommitZoneOverlayToPlacement and by choosing another monitor.
        /// </summary>
        private bool _zoneFromPicker;
        /// <summary>
        /// Counts deferred layout attempts while the canvas has no usable size. It is capped at 30
        /// and reset after a successful draw.
        /// </summary>
        private int _layoutRetry;

        /// <summary>
        /// Stays null unless Save runs.
        /// </summary>
        public TrayGroupWindowPlacement ResultPlacement { get; private set; }
        /// <summary>
        /// Null while the dialog is open, true after Save, and false after Cancel, Exit or any
        /// other close.
        /// </summary>
        public bool? DialogResult { get; private set; }

        /// <summary>
        /// Maps the bounding box of all monitors into the canvas with one uniform scale and centres
        /// it. Screen geometry and canvas geometry are converted only through this class.
        /// </summary>
        private sealed class MonitorLayout
        {
            public double Scale { get; private init; }
            public double OffsetX { get; private init; }
            public double OffsetY { get; private init; }
            public int MinX { get; private init; }
            public int MinY { get; private init; }

            /// <summary>
            /// Example: monitors at (0,0,1920,1080) and (1920,0,1920,1080) on an 820x320 canvas
            /// give a span of 3840x1080. That gives scaleW 0.2135 and scaleH 0.2963, so Scale =
            /// 0.2135*0.92 = 0.19646. OffsetX = (820-754.4)/2 = 32.8 and OffsetY = (320-212.2)/2 =
            /// 53.9.
            /// </summary>
            public static MonitorLayout Create(IReadOnlyList<TrayDisplayHelper.MonitorInfo> monitors,
                double canvasWidth, double canvasHeight)
            {
                int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                for (int i = 0; i < monitors.Count; i++)
                {
                    RectInt32 b = monitors[i].Bounds;
                    if (b.X < minX) minX = b.X;
                    if (b.Y < minY) minY = b.Y;
                    if (b.X + b.Width > maxX) maxX = b.X + b.Width;
                    if (b.Y + b.Height > maxY) maxY = b.Y + b.Height;
                }
                // An empty list leaves the sentinels untouched, so a 1920x1080 box at the origin
                // is used instead.
                if (minX == int.MaxValue)
                {
                    minX = 0; minY = 0; maxX = 1920; maxY = 1080;
                }

                // Math.Max(1, …) prevents a division by zero when the span is empty.
                int spanW = Math.Max(1, maxX - minX);
                int spanH = Math.Max(1, maxY - minY);
                double scaleW = canvasWidth / spanW;
                double scaleH = canvasHeight / spanH;
                // The 0.92 factor leaves a 4% margin on each side of the axis that limits the
                // scale.
                double scale = Math.Min(scaleW, scaleH) * 0.92;

                return new MonitorLayout
                {
                    MinX = minX,
                    MinY = minY,
                    Scale = scale,
                    OffsetX = (canvasWidth - spanW * scale) / 2,
                    OffsetY = (canvasHeight - spanH * scale) / 2
                };
            }

            /// <summary>
            /// Shifts by the desktop's top-left corner, scales, then adds the centring offset. With
            /// the example above, the second monitor's X of 1920 maps to 32.8 + 1920*0.19646 =
            /// 410.0.
            /// </summary>
            public Rect ScreenToCanvas(RectInt32 screenRect)
                => new Rect(
                    OffsetX + (screenRect.X - MinX) * Scale,
                    OffsetY + (screenRect.Y - MinY) * Scale,
                    screenRect.Width * Scale,
                    screenRect.Height * Scale);

            /// <summary>
            /// Inverts ScreenToCanvas and rounds to whole pixels, so a round trip can differ by a
            /// pixel. With the example above, canvas X 410.0 gives (410-32.8)/0.19646 = 1920.
            /// </summary>
            public RectInt32 CanvasToScreen(Rect canvasRect)
            {
                int sx = (int)Math.Round(MinX + (canvasRect.X - OffsetX) / Scale);
                int sy = (int)Math.Round(MinY + (canvasRect.Y - OffsetY) / Scale);
                int sw = (int)Math.Round(canvasRect.Width / Scale);
                int sh = (int)Math.Round(canvasRect.Height / Scale);
                return new RectInt32(sx, sy, sw, sh);
            }
        }

        /// <summary>
        /// The canvas is not drawn here. Drawing waits for MonitorCanvas_Loaded, because the layout
        /// needs the canvas's actual size.
        /// </summary>
        public Tray_GroupZoneEditorWindow(TrayGroupWindowPlacement? sourcePlacement, string? appName = null)
        {
            InitializeComponent();
            UsePopupDialogChrome(true);

            // A null source placement starts from a new default TrayGroupWindowPlacement.
            _workingPlacement = sourcePlacement?.Clone() ?? new TrayGroupWindowPlacement();
            // A stored MonitorIndex of 0 or less falls back to display 1.
            _selectedMonitorIndex = _workingPlacement.MonitorIndex > 0 ? _workingPlacement.MonitorIndex : 1;

            SetTitleBar(TitleBar);
            SetSize(860, 600);
            CenterOnScreen();
            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);

            // The dialog has a fixed size: it cannot be resized, maximized or minimized.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            // These lines seed the controls from the working placement. Later handlers read the
            // checkboxes, not the placement, to decide what to draw.
            UseAppDefaultSizeCheckBox.IsChecked = _workingPlacement.UseAppDefaultSize;
            ExcludeTaskbarCheckBox.IsChecked = _workingPlacement.ExcludeTaskbar;
            DelayTextBox.Text = _workingPlacement.PlacementDelayMs.ToString();
            if (!string.IsNullOrWhiteSpace(appName))
                TitleTextBlock.Text = $"{TitleTextBlock.Text} - {appName}";

            // Hooked so that a close without Save or Cancel still ends with DialogResult set to
            // false.
            AppWindow.Closing += AppWindow_Closing;
        }

        private void MonitorCanvas_Loaded(object sender, RoutedEventArgs e) => RefreshMonitorCanvasLayout();

        private void MonitorCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes of 10 or less are ignored, so a layout is never built for a canvas that is
            // still collapsing or expanding.
            if (e.NewSize.Width > 10 && e.NewSize.Height > 10)
                RefreshMonitorCanvasLayout();
        }

        /// <summary>
        /// When the canvas is not yet measured, this re-queues itself on the dispatcher up to 30
        /// times. After that it stops until SizeChanged calls it again.
        /// </summary>
        private void RefreshMonitorCanvasLayout()
        {
            if (MonitorCanvas.ActualWidth < 10 || MonitorCanvas.ActualHeight < 10)
            {
                if (_layoutRetry++ < 30)
                    DispatcherQueue.TryEnqueue(RefreshMonitorCanvasLayout);
                return;
            }

            _layoutRetry = 0;
            DrawMonitorLayout();
        }

        /// <summary>
        /// Any out-of-range selection, including any value when no displays exist, resets to
        /// display 1.
        /// </summary>
        private void ClampSelectedMonitor(int displayCount)
        {
            if (displayCount <= 0)
            {
                _selectedMonitorIndex = 1;
                return;
            }
            if (_selectedMonitorIndex < 1 || _selectedMonitorIndex > displayCount)
                _selectedMonitorIndex = 1;
        }

        /// <summary>
        /// Rebuilds everything on the canvas from the current monitor list. Z-order, from bottom to
        /// top: monitor buttons 5, labels 8, taskbar shading 10, dimming 12, zone overlay 20,
        /// handles 30.
        /// </summary>
        private void DrawMonitorLayout()
        {
            try
            {
                IReadOnlyList<TrayDisplayHelper.MonitorInfo> monitors = TrayDisplayHelper.GetMonitors();
                if (monitors.Count == 0)
                    return;

                ClampSelectedMonitor(monitors.Count);

                // The fallback sizes apply only if the canvas reports zero, which
                // RefreshMonitorCanvasLayout normally screens out.
                double cw = MonitorCanvas.ActualWidth > 0 ? MonitorCanvas.ActualWidth : 820;
                double ch = MonitorCanvas.ActualHeight > 0 ? MonitorCanvas.ActualHeight : 320;
                _layout = MonitorLayout.Create(monitors, cw, ch);

                // Clearing the children also removes the old overlay and handles. The fields are
                // nulled so EnsureZoneOverlay does not try to remove stale elements.
                MonitorCanvas.Children.Clear();
                _zoneOverlay = null;
                _resizeHandleBr = null;
                _resizeHandleTl = null;

                // The panels are already off the canvas at this point; this call empties the
                // tracking list.
                ClearDimPanels();

                for (int mi = 0; mi < monitors.Count; mi++)
                {
                    TrayDisplayHelper.MonitorInfo monitor = monitors[mi];
                    int displayNumber = monitor.Index1Based;
                    RectInt32 screen = monitor.Bounds;
                    Rect canvasRect = _layout.ScreenToCanvas(screen);

                    // Each monitor is a button sized to its scaled bounds, with a minimum of 8 so
                    // tiny monitors stay clickable. The selected display is filled blue. The Tag
                    // carries the display number back to MonitorButton_Click.
                    Button selectBtn = new Button
                    {
                        Width = Math.Max(8, canvasRect.Width),
                        Height = Math.Max(8, canvasRect.Height),
                        Tag = displayNumber,
                        Background = new SolidColorBrush(displayNumber == _selectedMonitorIndex
                            ? global::Windows.UI.Color.FromArgb(255, 28, 104, 188)
                            : global::Windows.UI.Color.FromArgb(255, 42, 42, 42)),
                        Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                        BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 76, 125, 255)),
                        BorderThickness = new Thickness(1),
                        Content = string.Empty,
                        FontSize = 12
                    };
                    selectBtn.Click += MonitorButton_Click;
                    Canvas.SetLeft(selectBtn, canvasRect.X);
                    Canvas.SetTop(selectBtn, canvasRect.Y);
                    Canvas.SetZIndex(selectBtn, 5);
                    MonitorCanvas.Children.Add(selectBtn);

                    // The label is not hit-testable, so clicks on it reach the monitor button
                    // underneath.
                    TextBlock label = new TextBlock
                    {
                        Text = $"{displayNumber}: {screen.Width}x{screen.Height}",
                        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(200, 255, 255, 255)),
                        FontSize = 10,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(label, canvasRect.X + 6);
                    Canvas.SetTop(label, canvasRect.Y + 4);
                    Canvas.SetZIndex(label, 8);
                    MonitorCanvas.Children.Add(label);

                    // The taskbar area is shaded only when Exclude Taskbar is checked and the
                    // helper reports a non-empty occlusion rectangle.
                    if (ExcludeTaskbarCheckBox.IsChecked == true)
                    {
                        RectInt32 occlusion = TrayDisplayHelper.GetTaskbarOcclusion(monitor);
                        if (occlusion.Width > 0 && occlusion.Height > 0)
                        {
                            Rect occRect = _layout.ScreenToCanvas(occlusion);
                            Border tbRect = new Border
                            {
                                Width = Math.Max(1, occRect.Width),
                                Height = Math.Max(1, occRect.Height),
                                Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(140, 0, 0, 0)),
                                BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(120, 255, 200, 80)),
                                BorderThickness = new Thickness(1),
                                IsHitTestVisible = false
                            };
                            ToolTipService.SetToolTip(tbRect, LangExtension.Get("overlay_web_taskbar", "Taskbar"));
                            Canvas.SetLeft(tbRect, occRect.X);
                            Canvas.SetTop(tbRect, occRect.Y);
                            Canvas.SetZIndex(tbRect, 10);
                            MonitorCanvas.Children.Add(tbRect);
                        }
                    }
                }

                // The zone overlay is added after the monitor buttons so it can reuse this monitor
                // list and the new _layout.
                EnsureZoneOverlay(monitors);
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Replaces the overlay and its two handles. The stored custom zone is used only when it
        /// belongs to the selected monitor and has a positive width. Otherwise the overlay covers
        /// the selected monitor, using its work area when the taskbar is excluded.
        /// </summary>
        private void EnsureZoneOverlay(IReadOnlyList<TrayDisplayHelper.MonitorInfo>? monitors = null)
        {
            if (_zoneOverlay != null)
            {
                MonitorCanvas.Children.Remove(_zoneOverlay);
                if (_resizeHandleBr != null)
                    MonitorCanvas.Children.Remove(_resizeHandleBr);
                if (_resizeHandleTl != null)
                    MonitorCanvas.Children.Remove(_resizeHandleTl);
            }

            if (monitors == null)
                monitors = TrayDisplayHelper.GetMonitors();

            ClampSelectedMonitor(monitors.Count);
            // Before the first successful draw, _layout is null and no overlay is created.
            if (_layout == null || monitors.Count == 0)
                return;

            RectInt32 monScreen;
            bool useStoredZone = _workingPlacement.UseCustomZone
                               && _workingPlacement.MonitorIndex == _selectedMonitorIndex
                               && _workingPlacement.ZoneWidth > 0;
            if (useStoredZone)
            {
                monScreen = new RectInt32(
                    _workingPlacement.ZoneX,
                    _workingPlacement.ZoneY,
                    _workingPlacement.ZoneWidth,
                    _workingPlacement.ZoneHeight);
            }
            else
            {
                monScreen = GetSelectedMonitorScreenBounds(monitors);
            }

            Rect canvasRect = _layout.ScreenToCanvas(monScreen);

            // The 40-pixel minimum is in canvas units, so the overlay stays easy to grab. With a
            // Scale of 0.19646, a committed overlay can therefore be no smaller than about 204
            // screen pixels.
            _zoneOverlay = new Border
            {
                Width = Math.Max(40, canvasRect.Width),
                Height = Math.Max(40, canvasRect.Height),
                Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(120, 76, 125, 255)),
                BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 122, 162, 255)),
                BorderThickness = new Thickness(2)
            };

            // These handlers are attached to newly created elements on every call. The previous
            // elements are dropped with their handlers.
            _zoneOverlay.PointerPressed += ZoneOverlay_PointerPressed;
            _zoneOverlay.PointerMoved += ZoneOverlay_PointerMoved;
            _zoneOverlay.PointerReleased += ZoneOverlay_PointerReleased;

            _resizeHandleBr = CreateResizeHandle();
            _resizeHandleBr.PointerPressed += ResizeBr_PointerPressed;
            _resizeHandleBr.PointerMoved += ResizeBr_PointerMoved;
            _resizeHandleBr.PointerReleased += ResizeBr_PointerReleased;

            _resizeHandleTl = CreateResizeHandle();
            _resizeHandleTl.PointerPressed += ResizeTl_PointerPressed;
            _resizeHandleTl.PointerMoved += ResizeTl_PointerMoved;
            _resizeHandleTl.PointerReleased += ResizeTl_PointerReleased;

            Canvas.SetLeft(_zoneOverlay, canvasRect.X);
            Canvas.SetTop(_zoneOverlay, canvasRect.Y);
            Canvas.SetZIndex(_zoneOverlay, 20);

            MonitorCanvas.Children.Add(_zoneOverlay);

            // The handles are positioned from the overlay's canvas coordinates, so this must
            // follow the SetLeft and SetTop calls above.
            PositionResizeHandles();
            MonitorCanvas.Children.Add(_resizeHandleBr);
            MonitorCanvas.Children.Add(_resizeHandleTl);

            // Visibility is applied last. It either clears the dimming or rebuilds it, depending
            // on the app-default checkbox.
            UpdateDimOutsideZone();
            UpdateZoneOverlayVisibility();
        }

        /// <summary>
        /// Handles are 12x12, and PositionResizeHandles subtracts 6 to centre each one on its
        /// anchor point.
        /// </summary>
        private static Rectangle CreateResizeHandle()
        {
            Rectangle handle = new Rectangle { Width = 12, Height = 12 };
            handle.Fill = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 108, 190, 69));
            handle.Stroke = new SolidColorBrush(Microsoft.UI.Colors.White);
            handle.StrokeThickness = 1;
            return handle;
        }

        private void ClearDimPanels()
        {
            foreach (Border dim in _dimPanels)
                MonitorCanvas.Children.Remove(dim);
            _dimPanels.Clear();
        }

        /// <summary>
        /// Covers the selected monitor outside the zone with four bands: a full-width band above
        /// and one below, then left and right bands at the zone's height. Example: monitor
        /// (0,0,400,200) and zone (100,50,200,100) give bands (0,0,400,50), (0,150,400,50),
        /// (0,50,100,100) and (300,50,100,100).
        /// </summary>
        private void UpdateDimOutsideZone()
        {
            ClearDimPanels();
            // No dimming is drawn while the app's own default size is in use.
            if (_zoneOverlay == null || _layout == null || UseAppDefaultSizeCheckBox.IsChecked == true)
                return;

            Rect mon = GetSelectedMonitorCanvasBounds();
            Rect zone = new Rect(
                Canvas.GetLeft(_zoneOverlay),
                Canvas.GetTop(_zoneOverlay),
                _zoneOverlay.Width,
                _zoneOverlay.Height);

            AddDimRect(mon.Left, mon.Top, mon.Width, Math.Max(0, zone.Top - mon.Top));
            AddDimRect(mon.Left, zone.Bottom, mon.Width, Math.Max(0, mon.Bottom - zone.Bottom));
            AddDimRect(mon.Left, zone.Top, Math.Max(0, zone.Left - mon.Left), zone.Height);
            AddDimRect(zone.Right, zone.Top, Math.Max(0, mon.Right - zone.Right), zone.Height);
        }

        private void AddDimRect(double x, double y, double w, double h)
        {
            // Empty or negative bands are skipped. This happens when the zone touches or passes a
            // monitor edge.
            if (w < 1 || h < 1)
                return;

            Border dim = new Border
            {
                Width = w,
                Height = h,
                Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(170, 0, 0, 0)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(dim, x);
            Canvas.SetTop(dim, y);
            Canvas.SetZIndex(dim, 12);
            MonitorCanvas.Children.Add(dim);
            _dimPanels.Add(dim);
        }

        /// <summary>
        /// Returns the work area or the full bounds of the selected monitor, depending on Exclude
        /// Taskbar. With no monitors it returns a 1920x1080 box at the origin.
        /// </summary>
        private RectInt32 GetSelectedMonitorScreenBounds(IReadOnlyList<TrayDisplayHelper.MonitorInfo>? monitors = null)
        {
            if (monitors == null)
                monitors = TrayDisplayHelper.GetMonitors();

            ClampSelectedMonitor(monitors.Count);
            if (monitors.Count == 0)
                return new RectInt32(0, 0, 1920, 1080);

            // Safe to index here because ClampSelectedMonitor has just kept the number between 1
            // and Count.
            TrayDisplayHelper.MonitorInfo mon = monitors[_selectedMonitorIndex - 1];
            return ExcludeTaskbarCheckBox.IsChecked == true
                ? mon.WorkArea
                : mon.Bounds;
        }

        /// <summary>
        /// Callers reach this only while an overlay exists, and EnsureZoneOverlay creates one only
        /// after _layout has been set.
        /// </summary>
        private Rect GetSelectedMonitorCanvasBounds()
            => _layout!.ScreenToCanvas(GetSelectedMonitorScreenBounds());

        private static void NormalizeZoneFlags(TrayGroupWindowPlacement placement, RectInt32 monitorBounds)
            => placement.NormalizeZoneFlags(monitorBounds.X, monitorBounds.Y, monitorBounds.Width, monitorBounds.Height);

        /// <summary>
        /// Converts the overlay's canvas rectangle to screen pixels and writes it as a custom zone
        /// for the selected monitor. It then passes that monitor's bounds to NormalizeZoneFlags.
        /// </summary>
        private void CommitZoneOverlayToPlacement()
        {
            if (_zoneOverlay == null || _layout == null)
                return;

            double cl = Canvas.GetLeft(_zoneOverlay);
            double ct = Canvas.GetTop(_zoneOverlay);
            RectInt32 screenRect = _layout.CanvasToScreen(new Rect(cl, ct, _zoneOverlay.Width, _zoneOverlay.Height));

            RectInt32 monScreen = GetSelectedMonitorScreenBounds();

            _workingPlacement.Enabled = true;
            _workingPlacement.MonitorIndex = _selectedMonitorIndex;
            _workingPlacement.UseAppDefaultSize = UseAppDefaultSizeCheckBox.IsChecked == true;
            _workingPlacement.UseCustomZone = true;
            _workingPlacement.ZoneX = screenRect.X;
            _workingPlacement.ZoneY = screenRect.Y;
            _workingPlacement.ZoneWidth = screenRect.Width;
            _workingPlacement.ZoneHeight = screenRect.Height;
            NormalizeZoneFlags(_workingPlacement, monScreen);
            // Clearing the picker flag means Save re-reads the overlay instead of restoring a
            // picker zone that has since been edited.
            _zoneFromPicker = false;
        }

        /// <summary>
        /// Each factor is a fraction of the selected monitor's canvas bounds. Example: the Right
        /// preset (0.5,0,0.5,1) on a monitor drawn at (32.8,53.9,377.2,212.2) gives left 221.4 and
        /// width 188.6. The result is committed at once.
        /// </summary>
        private void ApplyPreset(double xFactor, double yFactor, double wFactor, double hFactor)
        {
            if (_zoneOverlay == null)
                return;

            Rect mon = GetSelectedMonitorCanvasBounds();

            double newW = (mon.Width * wFactor);
            double newH = (mon.Height * hFactor);
            double newLeft = mon.Left + (mon.Width * xFactor);
            double newTop = mon.Top + (mon.Height * yFactor);

            Canvas.SetLeft(_zoneOverlay, newLeft);
            Canvas.SetTop(_zoneOverlay, newTop);
            _zoneOverlay.Width = Math.Max(40, newW);
            _zoneOverlay.Height = Math.Max(40, newH);

            PositionResizeHandles();
            UpdateDimOutsideZone();
            UseAppDefaultSizeCheckBox.IsChecked = false;
            UpdateZoneOverlayVisibility();
            CommitZoneOverlayToPlacement();
        }

        /// <summary>
        /// Anchors the bottom-right handle 14 pixels inside its corner and the top-left handle 14
        /// pixels inside its corner. Example: a zone 200 wide puts handle centres at left+186 and
        /// left+14. The Max and Min calls only take effect below 28 pixels, which the 40 minimum
        /// normally prevents.
        /// </summary>
        private void PositionResizeHandles()
        {
            if (_zoneOverlay == null || _resizeHandleBr == null || _resizeHandleTl == null)
                return;

            double left = Canvas.GetLeft(_zoneOverlay);
            double top = Canvas.GetTop(_zoneOverlay);
            double w = _zoneOverlay.Width;
            double h = _zoneOverlay.Height;

            Canvas.SetLeft(_resizeHandleBr, left + Math.Max(14, w - 14) - 6);
            Canvas.SetTop(_resizeHandleBr, top + Math.Max(14, h - 14) - 6);
            Canvas.SetZIndex(_resizeHandleBr, 30);

            Canvas.SetLeft(_resizeHandleTl, left + Math.Min(14, w - 14) - 6);
            Canvas.SetTop(_resizeHandleTl, top + Math.Min(14, h - 14) - 6);
            Canvas.SetZIndex(_resizeHandleTl, 30);
        }

        /// <summary>
        /// One switch, the app-default checkbox, hides or shows the overlay, both handles and the
        /// dimming together.
        /// </summary>
        private void UpdateZoneOverlayVisibility()
        {
            bool hideZone = UseAppDefaultSizeCheckBox.IsChecked == true;

            if (_zoneOverlay != null)
                _zoneOverlay.Visibility = hideZone ? Visibility.Collapsed : Visibility.Visible;
            if (_resizeHandleBr != null)
                _resizeHandleBr.Visibility = hideZone ? Visibility.Collapsed : Visibility.Visible;
            if (_resizeHandleTl != null)
                _resizeHandleTl.Visibility = hideZone ? Visibility.Collapsed : Visibility.Visible;

            if (hideZone)
                ClearDimPanels();
            else
                UpdateDimOutsideZone();
        }

        /// <summary>
        /// A visible overlay is committed first, which stores it under the old monitor's index. The
        /// redraw then finds a different MonitorIndex, so the new monitor starts with its full
        /// bounds rather than the old zone.
        /// </summary>
        private void MonitorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag == null)
                return;

            int displayNumber;
            // A Tag that cannot be converted to a number ignores the click.
            try { displayNumber = Convert.ToInt32(btn.Tag); }
            catch { return; }

            if (_zoneOverlay != null && _zoneOverlay.Visibility == Visibility.Visible)
                CommitZoneOverlayToPlacement();

            _selectedMonitorIndex = displayNumber;
            _zoneFromPicker = false;
            DrawMonitorLayout();
        }

        /// <summary>
        /// The pointer is captured so Moved events keep arriving even when the cursor leaves the
        /// overlay. Handled stops the press from reaching the monitor button underneath.
        /// </summary>
        private void ZoneOverlay_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            _isDraggingZone = true;
            _dragStart = e.GetCurrentPoint(MonitorCanvas).Position;
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            _zoneOverlay!.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        /// <summary>
        /// Moves the overlay by the distance from the press point. It is clamped so the zone stays
        /// inside the selected monitor's canvas bounds. Example: monitor 32.8–410.0 with width
        /// 188.6 limits the left edge to 32.8–221.4.
        /// </summary>
        private void ZoneOverlay_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!_isDraggingZone || _zoneOverlay == null)
                return;

            Point current = e.GetCurrentPoint(MonitorCanvas).Position;
            double delta_x = current.X - _dragStart.X;
            double delta_y = current.Y - _dragStart.Y;

            Rect mon = GetSelectedMonitorCanvasBounds();
            double newLeft = Math.Max(mon.Left, Math.Min(_zoneStartLeft + delta_x, mon.Right - _zoneOverlay.Width));
            double newTop = Math.Max(mon.Top, Math.Min(_zoneStartTop + delta_y, mon.Bottom - _zoneOverlay.Height));

            Canvas.SetLeft(_zoneOverlay, newLeft);
            Canvas.SetTop(_zoneOverlay, newTop);

            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        /// <summary>
        /// The placement is written only when the drag ends, not on each move.
        /// </summary>
        private void ZoneOverlay_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isDraggingZone = false;
            _zoneOverlay?.ReleasePointerCapture(e.Pointer);
            CommitZoneOverlayToPlacement();
        }

        private void ResizeBr_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            _isResizingBr = true;
            _dragStart = e.GetCurrentPoint(MonitorCanvas).Position;
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            _zoneStartWidth = _zoneOverlay!.Width;
            _zoneStartHeight = _zoneOverlay.Height;
            _resizeHandleBr!.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        /// <summary>
        /// Grows or shrinks from the size at press time, with a minimum of 40. The width is then
        /// capped at the monitor's right and bottom edges; that cap is applied after the minimum,
        /// so at the edge the cap wins.
        /// </summary>
        private void ResizeBr_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!_isResizingBr || _zoneOverlay == null)
                return;

            Point current = e.GetCurrentPoint(MonitorCanvas).Position;
            double delta_x = current.X - _dragStart.X;
            double delta_y = current.Y - _dragStart.Y;

            Rect mon = GetSelectedMonitorCanvasBounds();
            double newW = Math.Max(40, _zoneStartWidth + delta_x);
            double newH = Math.Max(40, _zoneStartHeight + delta_y);

            newW = Math.Min(newW, mon.Right - _zoneStartLeft);
            newH = Math.Min(newH, mon.Bottom - _zoneStartTop);

            _zoneOverlay.Width = newW;
            _zoneOverlay.Height = newH;

            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        private void ResizeBr_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isResizingBr = false;
            _resizeHandleBr?.ReleasePointerCapture(e.Pointer);
            CommitZoneOverlayToPlacement();
        }

        /// <summary>
        /// Same snapshot as the bottom-right handle. The move handler needs the start size to keep
        /// the opposite corner fixed.
        /// </summary>
        private void ResizeTl_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            _isResizingTl = true;
            _dragStart = e.GetCurrentPoint(MonitorCanvas).Position;
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            _zoneStartWidth = _zoneOverlay!.Width;
            _zoneStartHeight = _zoneOverlay.Height;
            _resizeHandleTl!.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        /// <summary>
        /// Moves the top-left corner while the bottom-right stays fixed. The edge is clamped
        /// between the monitor edge and 40 pixels before the fixed edge, and the size is recomputed
        /// from it. Example: start left 100 and width 200, dragged by -30, gives left 70 and width
        /// 230.
        /// </summary>
        private void ResizeTl_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!_isResizingTl || _zoneOverlay == null)
                return;

            Point current = e.GetCurrentPoint(MonitorCanvas).Position;
            double delta_x = current.X - _dragStart.X;
            double delta_y = current.Y - _dragStart.Y;

            Rect mon = GetSelectedMonitorCanvasBounds();
            double newLeft = Math.Max(mon.Left, Math.Min(_zoneStartLeft + delta_x, _zoneStartLeft + _zoneStartWidth - 40));
            double newTop = Math.Max(mon.Top, Math.Min(_zoneStartTop + delta_y, _zoneStartTop + _zoneStartHeight - 40));
            double newW = _zoneStartWidth - (newLeft - _zoneStartLeft);
            double newH = _zoneStartHeight - (newTop - _zoneStartTop);

            Canvas.SetLeft(_zoneOverlay, newLeft);
            Canvas.SetTop(_zoneOverlay, newTop);
            _zoneOverlay.Width = newW;
            _zoneOverlay.Height = newH;

            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        private void ResizeTl_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isResizingTl = false;
            _resizeHandleTl?.ReleasePointerCapture(e.Pointer);
            CommitZoneOverlayToPlacement();
        }

        /// <summary>
        /// Redraws so the zone switches between the work area and the full bounds. Visibility is
        /// also reapplied here because the redraw may have been deferred.
        /// </summary>
        private void PlacementOption_Changed(object sender, RoutedEventArgs e)
        {
            _workingPlacement.ExcludeTaskbar = ExcludeTaskbarCheckBox.IsChecked == true;
            RefreshMonitorCanvasLayout();
            UpdateZoneOverlayVisibility();
        }

        private void DelayTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text that does not parse keeps the previous delay. Save applies its own fallback.
            if (int.TryParse(DelayTextBox.Text, out int delay))
                _workingPlacement.PlacementDelayMs = delay;
        }

        /// <summary>
        /// Arguments are x, y, width and height as fractions of the selected monitor.
        /// </summary>
        private void PresetFull_Click(object sender, RoutedEventArgs e) => ApplyPreset(0, 0, 1, 1);
        private void PresetLeft_Click(object sender, RoutedEventArgs e) => ApplyPreset(0, 0, 0.5, 1);
        private void PresetRight_Click(object sender, RoutedEventArgs e) => ApplyPreset(0.5, 0, 0.5, 1);
        private void PresetTop_Click(object sender, RoutedEventArgs e) => ApplyPreset(0, 0, 1, 0.5);
        private void PresetBottom_Click(object sender, RoutedEventArgs e) => ApplyPreset(0, 0.5, 1, 0.5);

        /// <summary>
        /// Commits the current overlay, then opens the full-screen picker and awaits its Closed
        /// event through a TaskCompletionSource. ConfigureAwait(true) resumes on the UI thread, so
        /// the controls can be updated afterwards.
        /// </summary>
        private async void PickOnMonitor_Click(object sender, RoutedEventArgs e)
        {
            if (UseAppDefaultSizeCheckBox.IsChecked == true)
                UseAppDefaultSizeCheckBox.IsChecked = false;

            if (_zoneOverlay != null && _zoneOverlay.Visibility == Visibility.Visible)
                CommitZoneOverlayToPlacement();

            Tray_FullscreenZonePickerWindow picker = new Tray_FullscreenZonePickerWindow(
                _selectedMonitorIndex,
                _workingPlacement,
                ExcludeTaskbarCheckBox.IsChecked == true);

            var tcs = new TaskCompletionSource<bool>();
            picker.Closed += (_, __) => tcs.TrySetResult(picker.DialogResult == true);
            picker.ActivatePainted();
            bool ok = await tcs.Task.ConfigureAwait(true);
            // This window is reactivated whether or not the picker was confirmed.
            ActivatePainted();
            if (!ok)
                return;

            // Copies the picked screen rectangle straight into the placement, without going
            // through the canvas. The flag makes Save keep this zone.
            UseAppDefaultSizeCheckBox.IsChecked = false;
            _workingPlacement.UseAppDefaultSize = false;
            _workingPlacement.Enabled = true;
            _workingPlacement.MonitorIndex = _selectedMonitorIndex;
            _workingPlacement.ZoneX = picker.ResultZone.X;
            _workingPlacement.ZoneY = picker.ResultZone.Y;
            _workingPlacement.ZoneWidth = picker.ResultZone.Width;
            _workingPlacement.ZoneHeight = picker.ResultZone.Height;

            NormalizeZoneFlags(_workingPlacement, GetSelectedMonitorScreenBounds());
            _zoneFromPicker = true;
            // The redraw shows the picked zone through EnsureZoneOverlay's stored-zone branch,
            // when UseCustomZone is set.
            RefreshMonitorCanvasLayout();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A delay that does not parse is saved as 50.
            if (!int.TryParse(DelayTextBox.Text, out int delay))
                delay = 50;

            _workingPlacement.PlacementDelayMs = delay;
            _workingPlacement.UseAppDefaultSize = UseAppDefaultSizeCheckBox.IsChecked == true;
            _workingPlacement.ExcludeTaskbar = ExcludeTaskbarCheckBox.IsChecked == true;
            _workingPlacement.Enabled = true;
            _workingPlacement.MonitorIndex = _selectedMonitorIndex;

            // Branches are checked in order. App default size stores the whole selected monitor
            // with UseCustomZone off. Next comes a non-empty picker zone, then a visible overlay,
            // then any stored non-empty zone.
            if (_workingPlacement.UseAppDefaultSize)
            {
                RectInt32 monScreen = GetSelectedMonitorScreenBounds();
                _workingPlacement.UseCustomZone = false;
                _workingPlacement.ZoneX = monScreen.X;
                _workingPlacement.ZoneY = monScreen.Y;
                _workingPlacement.ZoneWidth = monScreen.Width;
                _workingPlacement.ZoneHeight = monScreen.Height;
            }
            else if (_zoneFromPicker && _workingPlacement.ZoneWidth > 0 && _workingPlacement.ZoneHeight > 0)
            {
                NormalizeZoneFlags(_workingPlacement, GetSelectedMonitorScreenBounds());
            }
            else if (_zoneOverlay != null && _layout != null && _zoneOverlay.Visibility == Visibility.Visible)
            {
                CommitZoneOverlayToPlacement();
            }
            else if (_workingPlacement.ZoneWidth > 0 && _workingPlacement.ZoneHeight > 0)
            {
                NormalizeZoneFlags(_workingPlacement, GetSelectedMonitorScreenBounds());
            }

            // DialogResult is set before Close, so AppWindow_Closing sees a non-null value and
            // leaves it true.
            ResultPlacement = _workingPlacement.Clone();
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => Cancel_Click(sender, e);

        /// <summary>
        /// Covers closing from the title bar or the system, where neither button set a result.
        /// </summary>
        private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            if (DialogResult == null)
                DialogResult = false;
        }
    }
}
