/*
 * Hosts an embedded tabbed browser card in a frameless app window and keeps one window per id in a
 * static registry that the tray and link entry points check before creating anything. Those entry
 * points move onto the UI dispatcher, then either front an existing window or build a new one. A
 * new window registers itself, and when it closes it saves its bounds and removes itself. The
 * custom title bar holds the card's tab strip and the caption buttons, and it does its own drag
 * and double-click maximize using screen-pixel positions from Win32. Presenter, visibility and
 * size changes put the card to sleep or wake it and swap the fullscreen presenter, and an F11
 * hotkey is held only while the window is active.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Windows.Input;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using lanneren.Services.Zones;
using lanneren.Views;
using WinRT.Interop;

namespace lanneren.Engine.Windows;

/// <summary>
///     An embedded browser as a regular app window: the same frameless
///     gray bar as the other tools, the tabbed browser card below it. The
///     tray pushes it to the front.
/// </summary>
public sealed class WebBrowserWindow : AppWindowBase
{
    /// <summary>
    /// Open windows keyed by id with ordinal comparison. Entries are added in Open and removed in
    /// the Closed handler, so a key here means a live window; OpenUrl, OpenPrivate and FrontWindow
    /// rely on that.
    /// </summary>
    private static readonly Dictionary<string, WebBrowserWindow> Wins = new(StringComparer.Ordinal);
    private readonly string _id;
    /// <summary>
    /// Non-null only while this window is active and the hotkey registered; disposed on
    /// deactivation and on close.
    /// </summary>
    private OverlayHotkey _f11;
    private readonly OverlayWebCard _card;
    /// <summary>
    /// Built in TitleBar; PaintMaximize does nothing until both buttons exist.
    /// </summary>
    private Button _maximize;
    private Button _restore;
    /// <summary>
    /// Tick count of the last single bar press, set back to 0 after a double click so a third quick
    /// press starts a new pair.
    /// </summary>
    private long _lastBarPress;
    /// <summary>
    /// Position of that press in bar coordinates, used for the 8-pixel double-click tolerance.
    /// </summary>
    private Point _lastBarPoint;
    /// <summary>
    /// Set on the first non-deactivating activation so the browser identity is applied exactly one
    /// more time after the window appears.
    /// </summary>
    private bool _identityAfterShow;

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref CursorPoint point);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out CursorPoint point);

    [DllImport("user32.dll")]
    private static extern bool GetPointerInfo(uint pointerId, out PointerInfo info);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowPlacement(nint hwnd, ref WindowPlacement placement);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    /// <summary>
    /// Two ints in POINT order; holds both screen cursor positions and pointer pixel locations.
    /// </summary>
    private struct CursorPoint
    {
        public int X;

        public int Y;
    }

    /// <summary>
    /// Field order mirrors the native pointer info record, which GetPointerInfo fills by position,
    /// so fields must not be reordered; only PixelLocation is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PointerInfo
    {
        public int PointerType;

        public uint PointerId;

        public uint FrameId;

        public int PointerFlags;

        public nint SourceDevice;

        public nint HwndTarget;

        public CursorPoint PixelLocation;

        public CursorPoint HimetricLocation;

        public CursorPoint PixelLocationRaw;

        public CursorPoint HimetricLocationRaw;

        public uint Time;

        public uint HistoryCount;

        public int InputData;

        public uint KeyStates;

        public ulong PerformanceCount;

        public int ButtonChangeType;
    }

    /// <summary>
    /// Mirrors the native window placement record. Length must be set before the call (see the drag
    /// code), and the Normal fields give the restored rectangle used when dragging out of
    /// maximized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowPlacement
    {
        public int Length;

        public int Flags;

        public int ShowCmd;

        public int MinX;

        public int MinY;

        public int MaxX;

        public int MaxY;

        public int NormalL;

        public int NormalT;

        public int NormalR;

        public int NormalB;
    }

    /// <summary>Tray: bring every open window to the front.</summary>
    public static void ShowFromTray()
    {
        // The tray may call from another thread: on the UI thread this runs at once, otherwise it
        // is queued.
        if (UiDispatcher.CheckAccess()) ShowFromTrayCore();
        else UiDispatcher.BeginInvoke(ShowFromTrayCore);
    }

    internal static void ShowFromTrayCore()
    {
        // When any window is open, each one is fronted and nothing new is created.
        if (Wins.Count > 0)
        {
            // Loops over a snapshot of the values, so the enumeration does not depend on the
            // registry staying unchanged.
            foreach (var win in Wins.Values.ToArray()) win.Front();
            return;
        }
        // Nothing open yet: every saved window comes back (at least default).
        var ids = OverlayWebPrefs.WindowIds(false);
        // With no saved ids the default id "d1" guarantees that one window opens.
        if (ids.Count == 0) ids.Add("d1");
        // No spawn point, so each window uses its remembered bounds or the default size.
        foreach (var id in ids) Open(id, null, null);
    }

    /// <summary>Open a link from another app: the open window takes it.</summary>
    public static void OpenUrl(string url)
    {
        if (UiDispatcher.CheckAccess())
        {
            Route();
            return;
        }
        UiDispatcher.BeginInvoke(Route);
        return;

        // Runs on the UI thread. Example: only p1 is open, so the first saved id (or "d1") is
        // opened, then that normal window is fronted and given the link.
        void Route()
        {
            // If no window is open, the tray path opens the saved windows first.
            // Private windows never receive external links.
            if (!Wins.Keys.Any(k => !OverlayWebPrefs.IsPrivate(k)))
            {
                // On the UI thread ShowFromTray runs synchronously, so the windows it opens are
                // already in Wins for the lookup below.
                if (Wins.Count == 0) ShowFromTray();
                // Only private windows are open: a normal window is opened for the link.
                else Open(OverlayWebPrefs.WindowIds(false).FirstOrDefault() ?? "d1", null, null);
            }
            var win = Wins.Values.FirstOrDefault(w => !OverlayWebPrefs.IsPrivate(w._id));
            // This is null only if opening a normal window failed.
            if (win is null) return;
            win.Front();
            // The window is fronted before the link is handed to its card.
            win._card.AcceptTab(url, "live");
        }
    }

    /// <summary>Tray left click: raise a specific open window.</summary>
    public static void FrontWindow(string id)
    {
        // An unknown id is ignored; nothing is opened.
        if (Wins.TryGetValue(id, out var win)) win.Front();
    }


    /// <summary>New private window (tray menu).</summary>
    public static void OpenPrivate()
    {
        // Picks the lowest free number: with p1 and p3 open, n stops at 2 and "p2" opens.
        var n = 1;
        while (Wins.ContainsKey("p" + n)) n++;
        Open("p" + n, null, null);
    }

    /// <summary>
    /// A spawn point in x overrides remembered bounds (see the constructor). The window is
    /// registered before ActivatePainted, so lookups made during activation already find it.
    /// </summary>
    public static void Open(string id, int? x, int? y)
    {
        if (Wins.TryGetValue(id, out var existing))
        {
            existing.Front();
            return;
        }

        var win = new WebBrowserWindow(id, x, y);
        Wins[id] = win;
        win.ActivatePainted();
    }

    /// <summary>Restore if needed, show, and take the foreground.</summary>
    private void Front()
    {
        // Failures from Show or Restore are swallowed so that ActivatePainted still runs.
        try
        {
            if (!AppWindow.IsVisible) AppWindow.Show();
            if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } op)
                op.Restore();
        }
        catch
        {
        }

        ActivatePainted();
    }

    private WebBrowserWindow(string id, int? x, int? y)
    {
        // Set first because TitleBar and the title text read IsPrivate(_id).
        _id = id;
        // CloseHost lets the card close this window.
        _card = new OverlayWebCard(id) { CloseHost = Close };
        // The card's tab strip is moved into the title bar rather than shown inside the card.
        var bar = TitleBar(_card.TakeTabBar());
        var root = new Grid
        {
            Background = OverlayWebTheme.Get("SwBgBrush"),
            RequestedTheme = OverlayWebTheme.IsLight ? ElementTheme.Light : ElementTheme.Dark
        };
        // Removed again on close so the static theme event stops calling into a closed window.
        OverlayWebTheme.Changed += ApplyTheme;
        Closed += (_, _) => OverlayWebTheme.Changed -= ApplyTheme;
        void ApplyTheme() => root.RequestedTheme = OverlayWebTheme.IsLight ? ElementTheme.Light : ElementTheme.Dark;
        // Row 0 sizes to the bar; row 1 gives the card all remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        Grid.SetRow(_card, 1);
        root.Children.Add(_card);
        Content = root;

        UseResizableViewerChrome();
        // Press, move and release on the bar make up the manual drag; both release and capture
        // loss end it.
        bar.PointerPressed += Bar_PointerPressed;
        bar.PointerMoved += Bar_PointerMoved;
        bar.PointerReleased += Bar_DragEnd;
        bar.PointerCaptureLost += Bar_DragEnd;
        var title = LangExtension.Get(
            OverlayWebPrefs.IsPrivate(id) ? "overlay_web_private_title" : "overlay_web_window_title", "Browser") +
                    " - LanneRen";
        Title = title;
        // The own identity gives the browser its own taskbar button.
        ApplyTaskbarChrome(title, "Assets/Images/LanneRen-Logo-bubble.ico");
        // Applied during construction and once more after the first activation.
        ApplyBrowserIdentity();
        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated || _identityAfterShow) return;
            _identityAfterShow = true;
            ApplyBrowserIdentity();
        };

        // Enabled explicitly so the frameless window still resizes, maximizes and minimizes.
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = true;
            op.IsMaximizable = true;
            op.IsMinimizable = true;
        }

        // Remembered window bounds; tray spawn point and defaults otherwise.
        var win = OverlayWebPrefs.Window(id);
        // Saved bounds are used only when an X was stored (int.MinValue means none), the size
        // exceeds 200x150 and no spawn point was passed.
        if (win.X != int.MinValue && win.W > 200 && win.H > 150 && x is null)
            AppWindow.MoveAndResize(new RectInt32(win.X, win.Y, win.W, win.H));
        else
        {
            SetSize(1180, 780);
            if (x is not null && y is not null)
                AppWindow.Move(new PointInt32(x.Value - 180, y.Value - 20));
        }
        SetMinSize(520, 360);

        // The presenter in use before fullscreen, captured by the handler so leaving fullscreen
        // can restore it.
        AppWindowPresenter? normal = null;
        _card.FullscreenChanged += full =>
        {
            bar.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
            var hwnd = WindowNative.GetWindowHandle(this);
            // Repeated fullscreen notifications do nothing once the fullscreen presenter is
            // active.
            if (full && AppWindow.Presenter.Kind != AppWindowPresenterKind.FullScreen)
            {
                normal = AppWindow.Presenter;
                AppWindow.SetPresenter(FullScreenPresenter.Create());
                // Cover the real screen, taskbar included, and float above it.
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    if (AppWindow.Presenter.Kind != AppWindowPresenterKind.FullScreen) return;
                    var bounds = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest)?.OuterBounds;
                    if (bounds is not null) AppWindow.MoveAndResize(bounds.Value);
                    SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0013);
                });
            }
            else if (!full && normal is not null)
            {
                // The window is taken out of its floating state before the saved presenter
                // returns. The null check ignores an exit without a matching entry.
                SetWindowPos(hwnd, new IntPtr(-2), 0, 0, 0, 0, 0x0013);
                AppWindow.SetPresenter(normal);
                normal = null;
            }
        };

        // F11 is the shortcut even with the web page focused; off while
        // another window is active.
        Activated += (_, args) =>
        {
            if (args.WindowActivationState == WindowActivationState.Deactivated)
            {
                _f11?.Dispose();
                _f11 = null;
                return;
            }

            if (_f11 is not null) return;
            // The callback is routed through this window's dispatcher queue before it reaches the
            // card.
            _f11 = OverlayHotkey.Start("LanneRen.WebF11", 0x57F1, 0x4000, 0x7A, () => DispatcherQueue.TryEnqueue(() => _card.KeyF11())); // F11, no repeat
            // A failed registration is discarded, and _f11 stays null so the next activation tries
            // again.
            if (!_f11.Registered)
            {
                _f11.Dispose();
                _f11 = null;
            }
        };
        AppWindow.Changed += (_, args) =>
        {
            // Moves alone are ignored; only presenter, visibility or size changes can alter the
            // sleep state or the maximize button.
            if (!args.DidPresenterChange && !args.DidVisibilityChange && !args.DidSizeChange) return;
            // Minimized or hidden to the tray: cold. Anything else: live.
            var cold = AppWindow.Presenter is OverlappedPresenter
                       {
                           State: OverlappedPresenterState.Minimized
                       } ||
                       !AppWindow.IsVisible;
            if (cold) _card.Sleep();
            else _card.Wake();
            // Keeps the caption buttons correct when maximize or restore happens outside the bar.
            PaintMaximize();
        };
        // Order matters here: the hotkey is released, bounds are saved (a failure is ignored so
        // shutdown continues), then the card shuts down and the id leaves the registry.
        Closed += (_, _) =>
        {
            _f11?.Dispose();
            _f11 = null;
            try
            {
                var pos = AppWindow.Position;
                var size = AppWindow.Size;
                OverlayWebPrefs.SetBounds(_id, pos.X, pos.Y, size.Width, size.Height);
            }
            catch
            {
            }

            _card.Shutdown();
            Wins.Remove(_id);
            // More windows left, or a private window gone: its pins go too.
            if (Wins.Count > 0 || OverlayWebPrefs.IsPrivate(_id))
                OverlayWebPrefs.DropWindow(_id);
        };
    }

    /// <summary>Title bar: the tab strip inline, controls on the right.</summary>
    private Border TitleBar(UIElement tabs)
    {
        // Logo, plus a "Private" label only for private windows.
        var icon = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(12, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Children.Add(new Image
        {
            Source = EmbeddedAssets.GetBitmap("LanneRen-Logo-bubble.png"),
            Width = 14,
            Height = 14
        });
        if (OverlayWebPrefs.IsPrivate(_id))
            icon.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_web_private_short", "Private"),
                Foreground = OverlayWebTheme.Get("SwMutedBrush"),
                FontFamily = Res("SwFontMedium") as FontFamily,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });
        // Hides to the tray without closing: the window stays in Wins for ShowFromTray, and the
        // Changed handler puts the card to sleep because the window is invisible.
        var tray = TopButton(new FontIcon
        {
            Glyph = "\uE70D",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 13
        }, "overlay_web_to_tray", false, () =>
        {
            try
            {
                AppWindow.Hide();
            }
            catch
            {
            }
        });
        var mini = TopButton(Img("minimize.png"), "overlay_web_minimize", false, () =>
        {
            if (AppWindow.Presenter is OverlappedPresenter op) op.Minimize();
        });
        // Both maximize and restore are added to the bar; PaintMaximize shows exactly one of them.
        _maximize = TopButton(Img("maximize.png"), "overlay_web_maximize", false, () =>
        {
            if (AppWindow.Presenter is OverlappedPresenter op) op.Maximize();
            PaintMaximize();
        });
        _restore = TopButton(Img("maximize_min.png"), "overlay_web_restore", false, () =>
        {
            if (AppWindow.Presenter is OverlappedPresenter op) op.Restore();
            PaintMaximize();
        });
        var close = TopButton(Img("close.png"), "overlay_web_close_window", true, Close);
        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0)
        };
        controls.Children.Add(tray);
        controls.Children.Add(mini);
        controls.Children.Add(_maximize);
        controls.Children.Add(_restore);
        controls.Children.Add(close);
        var grid = new Grid { ColumnSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(icon);
        if (tabs is FrameworkElement fe)
        {
            // Bottom-aligned in the star column so the tabs sit on the bar's lower edge.
            fe.VerticalAlignment = VerticalAlignment.Bottom;
            fe.Margin = new Thickness(0, 6, 8, 0);
            Grid.SetColumn(fe, 1);
            grid.Children.Add(fe);
        }

        Grid.SetColumn(controls, 2);
        grid.Children.Add(controls);
        // Sets the starting visibility of the maximize and restore buttons before the bar is
        // shown.
        PaintMaximize();
        return new Border
        {
            Background = OverlayWebTheme.Get("SwPanelBrush"),
            MinHeight = 40,
            Child = grid
        };
    }

    /// <summary>Title bar press: double click toggles maximize, otherwise a drag starts.</summary>
    private void Bar_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // The bar is a panel with the icon, the tabs next to it, and the
        // window controls; drag and double click belong to it completely.
        if (sender is not UIElement bar) return;
        var point = e.GetCurrentPoint(bar);
        // Only left presses that did not land inside any button (caption or tab buttons) start a
        // drag or a double click.
        if (!point.Properties.IsLeftButtonPressed || FromButton(e.OriginalSource as DependencyObject)) return;
        // A double click goes to neither the page nor the custom drag.
        var now = Environment.TickCount64;
        // Example: with a 500 ms double-click time, a second press 300 ms later and 3 px away
        // counts as a double click.
        var dbl = now - _lastBarPress <= GetDoubleClickTime() &&
                  Math.Abs(point.Position.X - _lastBarPoint.X) < 8 && Math.Abs(point.Position.Y - _lastBarPoint.Y) < 8;
        _lastBarPress = dbl ? 0 : now;
        _lastBarPoint = point.Position;
        if (dbl)
        {
            if (AppWindow.Presenter is OverlappedPresenter bp)
            {
                if (bp.State == OverlappedPresenterState.Maximized) bp.Restore();
                else bp.Maximize();
            }

            PaintMaximize();
            return;
        }

        // Manual drag. The mouse is in pixels: client coordinates times the
        // scale of the screen. A maximized window is restored under the cursor.
        if (!PointerScreen(e, out var start)) return;
        // Example: maximized at (0,0), 1920 wide, cursor at (960,20). The ratio is 0.5, so a
        // 1180-wide normal window is placed at left 370 and top 0, keeping the cursor over the
        // same relative spot.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized } drag)
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var pos = AppWindow.Position;
            var size = AppWindow.Size;
            var placed = new WindowPlacement { Length = Marshal.SizeOf<WindowPlacement>() };
            var hasPlaced = GetWindowPlacement(hwnd, ref placed);
            // Without a placement the restored size falls back to two thirds of the current size.
            var normalW = hasPlaced ? placed.NormalR - placed.NormalL : size.Width * 2 / 3;
            var normalH = hasPlaced ? placed.NormalB - placed.NormalT : size.Height * 2 / 3;
            var ratio = size.Width > 0 ? Math.Clamp((double)(start.X - pos.X) / size.Width, 0.0, 1.0) : 0.5;
            // The grab height is clamped between 4 and the bar's pixel height minus 4, so the
            // cursor stays on the bar.
            var top = Math.Clamp(start.Y - pos.Y, 4, Math.Max(5, (int)(bar.RenderSize.Height * Scale()) - 4));
            drag.Restore();
            AppWindow.MoveAndResize(new RectInt32(
                start.X - (int)(normalW * ratio),
                start.Y - top,
                normalW,
                normalH));
            PaintMaximize();
        }

        // Drag anchor: the later moves are the cursor delta added to this starting window
        // position.
        _dragCursor = start;
        _dragWindow = AppWindow.Position;
        // The drag starts only if capture succeeds, and only then is ZoneEngine told about it.
        if (_dragging = bar.CapturePointer(e.Pointer))
            ZoneEngine.OwnDragStart(WindowNative.GetWindowHandle(this));
        e.Handled = true;
    }

    private void ApplyBrowserIdentity()
    {
        // Nothing happens unless the OwnTaskbar preference is on.
        if (OverlayWebPrefs.OwnTaskbar)
            WindowIconHelper.ApplyOwnIdentity(this, "MelteRa.LanneRen.Browser",
                ToolShortcut.BrowserIcon, "--tool browser",
                LangExtension.Get("overlay_web_window_title", "Browser") + " - LanneRen");
    }

    /// <summary>
    /// Falls back to 1 when there is no XamlRoot or the scale is not positive.
    /// </summary>
    private double Scale()
        => Content?.XamlRoot?.RasterizationScale is { } scale and > 0 ? scale : 1;

    private bool PointerScreen(PointerRoutedEventArgs e, out CursorPoint point)
    {
        point = default;
        // Mouse: the system cursor position. Touch and pen: the pointer's own pixels. A failure in
        // either falls through to the computed position below.
        if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse)
        {
            if (GetCursorPos(out point)) return true;
        }
        // Touch and pen: the pointer's own pixel position.
        else if (GetPointerInfo(e.Pointer.PointerId, out var pointer))
        {
            point = pointer.PixelLocation;
            return true;
        }

        var origin = default(CursorPoint);
        if (!ClientToScreen(WindowNative.GetWindowHandle(this), ref origin)) return false;
        // Example: client origin (100,200), pointer at (50.4,10) at scale 1.5 gives screen
        // (176,215).
        var client = e.GetCurrentPoint(null).Position;
        var scale = Scale();
        point = new CursorPoint
        {
            X = origin.X + (int)Math.Round(client.X * scale),
            Y = origin.Y + (int)Math.Round(client.Y * scale)
        };
        return true;
    }

    private void Bar_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging || !PointerScreen(e, out var cursor)) return;
        var moved = new PointInt32(
            _dragWindow.X + cursor.X - _dragCursor.X,
            _dragWindow.Y + cursor.Y - _dragCursor.Y);
        var current = AppWindow.Position;
        // Skips Move when the position is unchanged.
        if (moved.X != current.X || moved.Y != current.Y) AppWindow.Move(moved);
        e.Handled = true;
    }

    private void Bar_DragEnd(object sender, PointerRoutedEventArgs e)
    {
        // Release and capture loss can both arrive for one drag; the flag ensures the drag ends
        // only once.
        if (!_dragging) return;
        _dragging = false;
        (sender as UIElement)?.ReleasePointerCapture(e.Pointer);
        ZoneEngine.OwnDragEnd(WindowNative.GetWindowHandle(this));
    }

    private static bool FromButton(DependencyObject source)
    {
        // Walks up the visual parents, so a press on a button's inner content still counts as a
        // press on the button.
        while (source is not null)
        {
            if (source is ButtonBase) return true;
            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// Drag state, valid only while _dragging is true.
    /// </summary>
    private bool _dragging;
    private CursorPoint _dragCursor;
    private PointInt32 _dragWindow;

    private void PaintMaximize()
    {
        if (_maximize is null || _restore is null) return;
        // Maximize while normal, restore while maximized.
        var maximized = AppWindow.Presenter is OverlappedPresenter
            { State: OverlappedPresenterState.Maximized };
        _maximize.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        _restore.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Caption glyphs for the window controls.</summary>
    private static FontIcon Img(string file) => new()
    {
        Glyph = file switch
        {
            "minimize.png" => "\uE921",
            "maximize.png" => "\uE922",
            "maximize_min.png" => "\uE923",
            _ => "\uE8BB"
        },
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = 11,
        Foreground = OverlayWebTheme.Get("SwFgBrush")
    };

    /// <summary>
    /// The exit style is used only for the close button; the same localized text serves as tooltip
    /// and accessible name.
    /// </summary>
    private static Button TopButton(UIElement content, string tipKey, bool exit, Action click)
    {
        var button = new Button { Content = content };
        button.Style = Res(exit ? "MenuTopBtnThemeExit" : "MenuTopBtnTheme") as Style;
        var tip = LangExtension.Get(tipKey);
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    private static object Res(string key)
        => Application.Current.Resources.TryGetValue(key, out var value) ? value : null;
}
