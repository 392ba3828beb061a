/*
 * Shows a borderless overlay over one monitor's usable area and lets the user move and resize a
 * single rectangular zone inside it, which is returned in screen coordinates. The constructor
 * works out the usable bounds, sizes the window to them and seeds ResultZone from a matching saved
 * custom zone or from the whole area. On load the static chrome is drawn first, then the zone
 * Border and its two corner handles are built. Pointer handlers change the Border in canvas-local
 * coordinates, whose origin is the top-left of the usable bounds, and on release the Border is
 * converted back into ResultZone. Apply or Enter sets DialogResult to true, and Cancel or Escape
 * sets it to false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core.Compat;
using lanneren.Models;
using Color = Windows.UI.Color;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;
using Rectangle = System.Drawing.Rectangle;
using Math = System.Math;

namespace lanneren.Engine.Windows
{
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Tray applet is Windows-only.")]
    public sealed partial class Tray_FullscreenZonePickerWindow : AppWindowBase
    {
        /// <summary>
        /// Distance from the overlay's top-left and bottom-right corners to the centers of the two
        /// resize handles.
        /// </summary>
        private const double HandleInset = 22;
        /// <summary>
        /// Smallest allowed zone width and height, used both by the local drag limits and by the
        /// screen-coordinate clamp.
        /// </summary>
        private const double MinZoneSize = 80;

        private readonly int _monitorIndex;
        private readonly bool _excludeTaskbar;

        /// <summary>Full work area (screen coords) minus optional taskbar — the only zone the user may use.</summary>
        private Rectangle _availableBounds;

        /// <summary>Zone drawn inside <see cref="RootCanvas"/>, origin at <see cref="_availableBounds"/>.</summary>
        private Border _zoneOverlay;

        /// <summary>
        /// Bottom-right and top-left resize handles; they are rebuilt together with _zoneOverlay.
        /// </summary>
        private Microsoft.UI.Xaml.Shapes.Rectangle _resizeHandleBr;
        private Microsoft.UI.Xaml.Shapes.Rectangle _resizeHandleTl;
        /// <summary>
        /// Holds only the four dimming strips around the zone; the taskbar shade and frame drawn by
        /// DrawChrome are not tracked here and stay on the canvas.
        /// </summary>
        private readonly List<Border> _dimPanels = new List<Border>();

        /// <summary>
        /// At most one of these three flags is set at a time, by the PointerPressed handler of the
        /// element that captured the pointer.
        /// </summary>
        private bool _isDraggingZone;
        private bool _isResizingBr;
        private bool _isResizingTl;
        /// <summary>
        /// Pointer position and overlay geometry captured at press, so each move computes from the
        /// press state rather than from the previous move, and small deltas do not add up.
        /// </summary>
        private Point _dragStart;
        private double _zoneStartLeft;
        private double _zoneStartTop;
        private double _zoneStartWidth;
        private double _zoneStartHeight;

        /// <summary>Selected zone in virtual-screen coords (clipped to usable area).</summary>
        public Rectangle ResultZone { get; private set; }

        /// <summary>
        /// Stays null until Apply or Cancel runs.
        /// </summary>
        public bool? DialogResult { get; private set; }

        /// <summary>
        /// The initial placement is used only if it is a custom zone with positive size on this
        /// same monitor; it is not clamped here, because EnsureZoneOverlay clamps it on load.
        /// </summary>
        public Tray_FullscreenZonePickerWindow(int monitorIndex, TrayGroupWindowPlacement initialPlacement, bool excludeTaskbar)
        {
            InitializeComponent();
            UseSeeThroughOverlayChrome();
            RootCanvas.Loaded += Window_Loaded;
            _monitorIndex = monitorIndex;
            _excludeTaskbar = excludeTaskbar;

            var screen = TrayMonitorPlacementHelper.GetScreen(monitorIndex);
            // If the placement bounds come back empty but the screen exists, the full screen
            // bounds are used instead.
            _availableBounds = TrayMonitorPlacementHelper.GetPlacementBounds(screen, excludeTaskbar);
            if (_availableBounds.IsEmpty && screen != null)
                _availableBounds = screen.Bounds;

            if (screen != null)
            {
                // Width and height are floored at 1 so the window is never given a zero size.
                AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(_availableBounds.X, _availableBounds.Y,
                Math.Max(1, _availableBounds.Width),
                Math.Max(1, _availableBounds.Height)));
            }

            if (initialPlacement != null && initialPlacement.UseCustomZone &&
                initialPlacement.ZoneWidth > 0 && initialPlacement.ZoneHeight > 0 &&
                initialPlacement.MonitorIndex == monitorIndex)
            {
                ResultZone = new Rectangle(initialPlacement.ZoneX, initialPlacement.ZoneY, initialPlacement.ZoneWidth, initialPlacement.ZoneHeight);
            }
            else
            {
                ResultZone = _availableBounds;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // DrawChrome clears the overlay references, so EnsureZoneOverlay must run after it and
            // rebuild the zone and its handles.
            DrawChrome();
            EnsureZoneOverlay();
        }

        private void DrawChrome()
        {
            // Remove previous chrome
            foreach (var b in _dimPanels)
                RootCanvas.Children.Remove(b);
            _dimPanels.Clear();
            _zoneOverlay = null;
            _resizeHandleBr = null;
            _resizeHandleTl = null;

            if (_excludeTaskbar)
            {
                var tb = TrayMonitorPlacementHelper.GetTaskbarOcclusion(TrayMonitorPlacementHelper.GetScreen(_monitorIndex));
                if (!tb.IsEmpty)
                {
                    // Translates the taskbar rectangle into canvas-local coordinates by
                    // subtracting the usable-area origin.
                    double lx = tb.X - _availableBounds.X;
                    double ly = tb.Y - _availableBounds.Y;
                    // Draws the shade only if the taskbar rectangle overlaps the local area from 0
                    // to Width and from 0 to Height.
                    if (lx + tb.Width > 0 && ly + tb.Height > 0 &&
                        lx < _availableBounds.Width && ly < _availableBounds.Height)
                    {
                        var hatch = new Border
                        {
                            Width = tb.Width,
                            Height = tb.Height,
                            Background = new SolidColorBrush(ColorHelper.FromArgb(200, 0, 0, 0)),
                            IsHitTestVisible = false
                        };
                        Canvas.SetLeft(hatch, lx);
                        Canvas.SetTop(hatch, ly);
                        // Canvas layering: taskbar shade 5, frame 6, dim strips 15, zone 20,
                        // handles 200, so the handles always stay clickable above the zone.
                        Canvas.SetZIndex(hatch, 5);
                        RootCanvas.Children.Add(hatch);
                    }
                }
            }

            // Subtle frame around usable area (taskbar still occupies the rest of the monitor)
            var frame = new Border
            {
                Width = _availableBounds.Width,
                Height = _availableBounds.Height,
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(90, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Colors.Transparent),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(frame, 0);
            Canvas.SetTop(frame, 0);
            Canvas.SetZIndex(frame, 6);
            RootCanvas.Children.Add(frame);
        }

        private void EnsureZoneOverlay()
        {
            // Removes the previous zone and handles before creating new ones, so repeated calls do
            // not stack overlays.
            if (_zoneOverlay != null)
            {
                RootCanvas.Children.Remove(_zoneOverlay);
                RootCanvas.Children.Remove(_resizeHandleBr);
                RootCanvas.Children.Remove(_resizeHandleTl);
            }

            // Clamps ResultZone first, so the Border is built from a zone that already fits the
            // usable area.
            ClampZoneToAvailable();

            _zoneOverlay = new Border
            {
                Width = Math.Max(MinZoneSize, ResultZone.Width),
                Height = Math.Max(MinZoneSize, ResultZone.Height),
                Background = new SolidColorBrush(ColorHelper.FromArgb(100, 76, 125, 255)),
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 122, 162, 255)),
                BorderThickness = new Thickness(3)
            };

            // The Border takes pointer input for moving; the handles get their own resize handlers
            // and mark presses as handled.
            _zoneOverlay.PointerPressed += ZoneOverlay_MouseLeftButtonDown;
            _zoneOverlay.PointerMoved += ZoneOverlay_MouseMove;
            _zoneOverlay.PointerReleased += ZoneOverlay_MouseLeftButtonUp;

            _resizeHandleBr = CreateResizeHandle();
            _resizeHandleBr.PointerPressed += ResizeBr_MouseLeftButtonDown;
            _resizeHandleBr.PointerMoved += ResizeBr_MouseMove;
            _resizeHandleBr.PointerReleased += ResizeBr_MouseLeftButtonUp;

            _resizeHandleTl = CreateResizeHandle();
            _resizeHandleTl.PointerPressed += ResizeTl_MouseLeftButtonDown;
            _resizeHandleTl.PointerMoved += ResizeTl_MouseMove;
            _resizeHandleTl.PointerReleased += ResizeTl_MouseLeftButtonUp;

            // Screen coordinates become canvas-local ones; for example, with bounds at X=1920 a
            // zone at screen X 2020 sits at canvas left 100.
            Canvas.SetLeft(_zoneOverlay, ToLocalX(ResultZone.X));
            Canvas.SetTop(_zoneOverlay, ToLocalY(ResultZone.Y));
            Canvas.SetZIndex(_zoneOverlay, 20);

            RootCanvas.Children.Add(_zoneOverlay);
            // Handle positions are read from the Border's canvas offsets, so those must be set
            // before this call.
            PositionResizeHandles();
            RootCanvas.Children.Add(_resizeHandleBr);
            RootCanvas.Children.Add(_resizeHandleTl);

            // Strips are computed from the Border's final position and size.
            UpdateDimOutsideZone();
        }

        /// <summary>
        /// Turns a screen coordinate into a canvas coordinate by subtracting the usable-area
        /// origin.
        /// </summary>
        private double ToLocalX(int screenX) => screenX - _availableBounds.X;
        private double ToLocalY(int screenY) => screenY - _availableBounds.Y;

        private static Microsoft.UI.Xaml.Shapes.Rectangle CreateResizeHandle() => new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = 18,
            Height = 18,
            Fill = new SolidColorBrush(ColorHelper.FromArgb(255, 108, 190, 69)),
            Stroke = new SolidColorBrush(Colors.White),
            StrokeThickness = 2
        };

        /// <summary>
        /// The usable area in canvas coordinates, always starting at 0,0.
        /// </summary>
        private Rect GetAvailableLocalRect() => new Rect(0, 0, _availableBounds.Width, _availableBounds.Height);

        /// <summary>
        /// Pulls ResultZone inside the usable bounds while keeping at least MinZoneSize per side.
        /// Example with bounds (0,0,1920,1040) and zone (1900,10,500,300): x = max(0, min(1900,
        /// 1840)) = 1840, y = 10, w = max(80, min(500, 80)) = 80, h = 300, giving (1840,10,80,300).
        /// </summary>
        private void ClampZoneToAvailable()
        {
            int x = Math.Max(_availableBounds.Left, Math.Min(ResultZone.Left, _availableBounds.Right - (int)MinZoneSize));
            int y = Math.Max(_availableBounds.Top, Math.Min(ResultZone.Top, _availableBounds.Bottom - (int)MinZoneSize));
            int w = Math.Max((int)MinZoneSize, Math.Min(ResultZone.Width, _availableBounds.Right - x));
            int h = Math.Max((int)MinZoneSize, Math.Min(ResultZone.Height, _availableBounds.Bottom - y));
            ResultZone = new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Converts the Border back to screen coordinates by rounding its canvas offsets and size
        /// and adding the usable-area origin. For example, a left of 100.6 with origin X 1920 gives
        /// sx 2021. The result is then clamped.
        /// </summary>
        private void CommitOverlayToResult()
        {
            if (_zoneOverlay == null)
                return;
            double left = Canvas.GetLeft(_zoneOverlay);
            double top = Canvas.GetTop(_zoneOverlay);
            int sx = _availableBounds.X + (int)Math.Round(left);
            int sy = _availableBounds.Y + (int)Math.Round(top);
            int sw = (int)Math.Round(_zoneOverlay.Width);
            int sh = (int)Math.Round(_zoneOverlay.Height);
            ResultZone = new Rectangle(sx, sy, sw, sh);
            ClampZoneToAvailable();
        }

        /// <summary>
        /// Rebuilds the dimming around the zone on every call; the old strips are removed first so
        /// they never pile up.
        /// </summary>
        private void UpdateDimOutsideZone()
        {
            foreach (var old in _dimPanels)
                RootCanvas.Children.Remove(old);
            _dimPanels.Clear();

            if (_zoneOverlay == null)
                return;

            Rect av = GetAvailableLocalRect();
            Rect ov = new Rect(
                Canvas.GetLeft(_zoneOverlay),
                Canvas.GetTop(_zoneOverlay),
                _zoneOverlay.Width,
                _zoneOverlay.Height);

            // Top strip
            AddDimRect(av.Left, av.Top, av.Width, Math.Max(0, ov.Top - av.Top));
            // Bottom strip
            AddDimRect(av.Left, ov.Bottom, av.Width, Math.Max(0, av.Bottom - ov.Bottom));
            // Left strip
            AddDimRect(av.Left, ov.Top, Math.Max(0, ov.Left - av.Left), ov.Height);
            // Right strip
            AddDimRect(ov.Right, ov.Top, Math.Max(0, av.Right - ov.Right), ov.Height);
        }

        /// <summary>
        /// Strips thinner than one unit are skipped, for example when the zone touches an edge of
        /// the usable area.
        /// </summary>
        private void AddDimRect(double x, double y, double w, double h)
        {
            if (w < 1 || h < 1)
                return;
            var d = new Border
            {
                Width = w,
                Height = h,
                Background = new SolidColorBrush(ColorHelper.FromArgb(170, 0, 0, 0)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(d, x);
            Canvas.SetTop(d, y);
            Canvas.SetZIndex(d, 15);
            RootCanvas.Children.Add(d);
            _dimPanels.Add(d);
        }

        /// <summary>
        /// The handles are 18-unit squares, so subtracting 9 centers them on the computed points.
        /// For an 80-unit-wide zone, the bottom-right center is at left+max(22,58)=left+58 and the
        /// top-left center is at left+min(22,58)=left+22.
        /// </summary>
        private void PositionResizeHandles()
        {
            if (_zoneOverlay == null || _resizeHandleBr == null || _resizeHandleTl == null)
                return;

            double left = Canvas.GetLeft(_zoneOverlay);
            double top = Canvas.GetTop(_zoneOverlay);
            double w = _zoneOverlay.Width;
            double h = _zoneOverlay.Height;

            double brCx = left + Math.Max(HandleInset, w - HandleInset);
            double brCy = top + Math.Max(HandleInset, h - HandleInset);
            Canvas.SetLeft(_resizeHandleBr, brCx - 9);
            Canvas.SetTop(_resizeHandleBr, brCy - 9);
            Canvas.SetZIndex(_resizeHandleBr, 200);

            double tlCx = left + Math.Min(HandleInset, w - HandleInset);
            double tlCy = top + Math.Min(HandleInset, h - HandleInset);
            Canvas.SetLeft(_resizeHandleTl, tlCx - 9);
            Canvas.SetTop(_resizeHandleTl, tlCy - 9);
            Canvas.SetZIndex(_resizeHandleTl, 200);
        }

        private void ZoneOverlay_MouseLeftButtonDown(object sender, PointerRoutedEventArgs e)
        {
            // Captures the start point and offsets the move handler uses; capturing the pointer
            // keeps moves flowing to the Border even when the pointer leaves it.
            _isDraggingZone = true;
            _dragStart = e.GetCurrentPoint(RootCanvas).Position;
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            _zoneOverlay.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        private void ZoneOverlay_MouseMove(object sender, PointerRoutedEventArgs e)
        {
            if (!_isDraggingZone)
                return;
            Point p = e.GetCurrentPoint(RootCanvas).Position;
            double dx = p.X - _dragStart.X;
            double dy = p.Y - _dragStart.Y;
            Rect av = GetAvailableLocalRect();
            // Keeps the whole Border inside the usable area. For example, in a width of 1920 with
            // a Border 400 wide, the left edge is limited to 0..1520.
            double nx = Math.Max(av.Left, Math.Min(_zoneStartLeft + dx, av.Right - _zoneOverlay.Width));
            double ny = Math.Max(av.Top, Math.Min(_zoneStartTop + dy, av.Bottom - _zoneOverlay.Height));
            Canvas.SetLeft(_zoneOverlay, nx);
            Canvas.SetTop(_zoneOverlay, ny);
            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        private void ZoneOverlay_MouseLeftButtonUp(object sender, PointerRoutedEventArgs e)
        {
            _isDraggingZone = false;
            _zoneOverlay.ReleasePointerCaptures();
            // ResultZone is updated on every release, so it tracks the last drag even if the
            // dialog is later cancelled.
            CommitOverlayToResult();
        }

        private void ResizeBr_MouseLeftButtonDown(object sender, PointerRoutedEventArgs e)
        {
            _isResizingBr = true;
            _dragStart = e.GetCurrentPoint(RootCanvas).Position;
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            // Size is snapshotted so the move handler grows or shrinks relative to the press
            // state.
            _zoneStartWidth = _zoneOverlay.Width;
            _zoneStartHeight = _zoneOverlay.Height;
            _resizeHandleBr.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        private void ResizeBr_MouseMove(object sender, PointerRoutedEventArgs e)
        {
            if (!_isResizingBr)
                return;
            Point p = e.GetCurrentPoint(RootCanvas).Position;
            double dx = p.X - _dragStart.X;
            double dy = p.Y - _dragStart.Y;
            Rect av = GetAvailableLocalRect();
            // The top-left corner stays fixed: size is floored at MinZoneSize first, then capped
            // at the distance from the start offset to the usable area's right and bottom edges.
            double newW = Math.Max(MinZoneSize, _zoneStartWidth + dx);
            double newH = Math.Max(MinZoneSize, _zoneStartHeight + dy);
            newW = Math.Min(newW, av.Right - _zoneStartLeft);
            newH = Math.Min(newH, av.Bottom - _zoneStartTop);
            _zoneOverlay.Width = newW;
            _zoneOverlay.Height = newH;
            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        private void ResizeBr_MouseLeftButtonUp(object sender, PointerRoutedEventArgs e)
        {
            _isResizingBr = false;
            _resizeHandleBr.ReleasePointerCaptures();
            CommitOverlayToResult();
        }

        private void ResizeTl_MouseLeftButtonDown(object sender, PointerRoutedEventArgs e)
        {
            _isResizingTl = true;
            _dragStart = e.GetCurrentPoint(RootCanvas).Position;
            _zoneStartLeft = Canvas.GetLeft(_zoneOverlay);
            _zoneStartTop = Canvas.GetTop(_zoneOverlay);
            _zoneStartWidth = _zoneOverlay.Width;
            _zoneStartHeight = _zoneOverlay.Height;
            _resizeHandleTl.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        private void ResizeTl_MouseMove(object sender, PointerRoutedEventArgs e)
        {
            if (!_isResizingTl)
                return;
            Point p = e.GetCurrentPoint(RootCanvas).Position;
            double dx = p.X - _dragStart.X;
            double dy = p.Y - _dragStart.Y;
            Rect av = GetAvailableLocalRect();
            // The bottom-right corner stays fixed. The new left edge is limited to between the
            // area's left edge and the fixed right edge minus MinZoneSize. For example, with start
            // left 100, width 300 and dx 250: left = max(0, min(350, 320)) = 320 and width = 300 -
            // 220 = 80.
            double left = Math.Max(av.Left, Math.Min(_zoneStartLeft + dx, _zoneStartLeft + _zoneStartWidth - MinZoneSize));
            double top = Math.Max(av.Top, Math.Min(_zoneStartTop + dy, _zoneStartTop + _zoneStartHeight - MinZoneSize));
            // Width and height shrink by exactly the amount the left and top edges moved, which
            // keeps the right and bottom edges where they were.
            double newW = _zoneStartWidth - (left - _zoneStartLeft);
            double newH = _zoneStartHeight - (top - _zoneStartTop);
            Canvas.SetLeft(_zoneOverlay, left);
            Canvas.SetTop(_zoneOverlay, top);
            _zoneOverlay.Width = newW;
            _zoneOverlay.Height = newH;
            PositionResizeHandles();
            UpdateDimOutsideZone();
        }

        private void ResizeTl_MouseLeftButtonUp(object sender, PointerRoutedEventArgs e)
        {
            _isResizingTl = false;
            _resizeHandleTl.ReleasePointerCaptures();
            CommitOverlayToResult();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Commits again so ResultZone matches the Border exactly when the dialog closes.
            CommitOverlayToResult();
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only DialogResult marks the cancel; ResultZone may still hold a zone committed
            // during earlier drags.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Enter maps to Apply and Escape maps to Cancel; any other key is ignored.
        /// </summary>
        private void Window_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == global::Windows.System.VirtualKey.Enter)
            {
                Apply_Click(sender, e);
                return;
            }
            if (e.Key == global::Windows.System.VirtualKey.Escape)
                Cancel_Click(sender, e);
        }
    }
}
