using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using System;

namespace lanneren.Engine.Windows;

/// <summary>
/// "Find my PC" render surface. It starts as a small toast and escalates to a strobing
/// fullscreen after a fixed delay. It flashes the LanneRen logo and shows a Found button.
///
/// 100% code-drawn: ONLY png logo from embedresources.
/// No asset files beyond app logo PNG(s).
/// </summary>
public sealed class MobileFindPcWindow : AppWindowBase
{
    /// <summary>Toast size in DIPs, resolved through the real HWND + DPI at show time.</summary>
    private const int ToastDipWidth = 300, ToastDipHeight = 88;

    /// <summary>The toast escalates to fullscreen after this long.</summary>
    private const int FullscreenAfterMs = 5000;

    /// <summary>
    /// At most one instance is open at a time; only touched on the UI thread via the Core entry
    /// points, and cleared by Close or CloseCore.
    /// </summary>
    private static MobileFindPcWindow _open;

    private readonly Grid _root;
    private readonly Border _flash;
    private readonly Grid _toast;
    private readonly StackPanel _full;
    private readonly Image _logoToast, _logoFull;
    private readonly Button _foundToast, _foundFull;
    private readonly TextBlock _titleFull;

    /// <summary>
    /// Interval starts at 90 ms for the toast shimmer; GoFullscreen slows it to 260 ms for the
    /// strobe.
    /// </summary>
    private readonly DispatcherTimer _pulse = new() { Interval = TimeSpan.FromMilliseconds(90) };
    private readonly DispatcherTimer _escalate = new() { Interval = TimeSpan.FromMilliseconds(FullscreenAfterMs) };

    private readonly SolidColorBrush _bg = new(global::Windows.UI.Color.FromArgb(255, 18, 18, 18));
    private readonly SolidColorBrush _lime = new(global::Windows.UI.Color.FromArgb(255, 0xC6, 0xEF, 0x4A));
    private readonly SolidColorBrush _ink = new(global::Windows.UI.Color.FromArgb(255, 18, 18, 18));
    private readonly SolidColorBrush _text = new(global::Windows.UI.Color.FromArgb(255, 238, 238, 238));

    private double _phase;
    private bool _fullMode;
    /// <summary>
    /// Set once the window is closing or closed so Closed and CloseCore run their teardown only
    /// once and GoFullscreen no longer acts.
    /// </summary>
    private bool _dead;

    public MobileFindPcWindow()
    {
        UseToastChrome(false);

        Title = MobileFindPc.TitleLabel();
        SetSize(ToastDipWidth, ToastDipHeight);

        _logoToast = MakeLogo(36);
        _logoFull = MakeLogo(168);
        _foundToast = MakeFound(36, 13, 8);
        _foundFull = MakeFound(52, 18, 10);
        _foundFull.MinWidth = 220;
        _foundFull.HorizontalAlignment = HorizontalAlignment.Center;
        _foundFull.Margin = new Thickness(0, 8, 0, 0);

        _titleFull = new TextBlock
        {
            Text = MobileFindPc.TitleLabel(),
            Foreground = _text,
            FontSize = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // --- Toast chrome: logo | label | found ----------------------------
        var toastText = new TextBlock
        {
            Text = MobileFindPc.ToastLabel(),
            Foreground = _text,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _toast = new Grid { Padding = new Thickness(12, 10, 12, 10), ColumnSpacing = 10 };
        _toast.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _toast.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _toast.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_logoToast, 0);
        Grid.SetColumn(toastText, 1);
        Grid.SetColumn(_foundToast, 2);
        _toast.Children.Add(_logoToast);
        _toast.Children.Add(toastText);
        _toast.Children.Add(_foundToast);

        _full = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 18,
        };
        _full.Children.Add(_logoFull);
        _full.Children.Add(_titleFull);
        _full.Children.Add(_foundFull);

        _flash = new Border
        {
            Background = _bg,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        _root = new Grid { Background = _bg };
        _root.Children.Add(_flash);
        _root.Children.Add(_toast);
        _root.Children.Add(_full);
        Content = _root;

        _pulse.Tick += OnPulse;
        _escalate.Tick += OnEscalate;
        _pulse.Start();
        _escalate.Start();

        Closed += (_, _) =>
        {
            // Closed also fires after CloseCore, which already set _dead, so this guard skips a
            // second Stop on the find.
            if (_dead) return; _dead = true;
            StopTimers();
            // Only clear the singleton if it still points here; a newer window may already have
            // replaced it.
            if (_open == this) _open = null;
            // If the user closes us (X / alt-F4) while a find is still live, stop it.
            if (MobileFindPc.IsLive) MobileFindPc.Stop();
        };
    }

    /// <summary>
    /// Both logos share one factory so toast and fullscreen show the same bitmap at different sizes
    /// (36 and 168 DIPs).
    /// </summary>
    private Image MakeLogo(double size) => new()
    {
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,        // logo keeps its natural aspect, letterboxed inside the square
        VerticalAlignment = VerticalAlignment.Center,
        // Dashboard icon when present; otherwise fall back to menu-icons/pc.png.
        Source = EmbeddedAssets.GetBitmap("menu-icons/dashboard.png", 256)
              ?? EmbeddedAssets.GetBitmap("menu-icons/pc.png", 256),
    };

    private Button MakeFound(double height, double font, double radius)
    {
        var b = new Button
        {
            Content = MobileFindPc.FoundLabel(),
            Height = height,
            Padding = new Thickness(14, 0, 14, 0),
            Background = _lime,
            Foreground = _ink,
            FontSize = font,
            CornerRadius = new CornerRadius(radius),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Both Found buttons end the find; closing the window is then left to whatever Stop
        // triggers.
        b.Click += (_, _) => MobileFindPc.Stop();
        return b;
    }

    // ------------------------------------------------------------------ fullscreen escalation

    private void OnEscalate(object sender, object e)
    {
        // One-shot: stopped on first tick so escalation happens once.
        _escalate.Stop();
        GoFullscreen();
    }

    private void GoFullscreen()
    {
        // Guards against a late tick after close and against escalating twice.
        if (_dead || _fullMode) return;
        _fullMode = true;

        _pulse.Interval = TimeSpan.FromMilliseconds(260);   // the slow, ominous strobe

        // Chrome is switched before the window is moved and resized to cover the screen.
        UseSeeThroughOverlayChrome();

        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            // Pinned on top and locked so the user cannot shrink or hide the strobe without
            // pressing Found or closing it.
            p.IsAlwaysOnTop = true;
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
        }

        // Cover the whole PRIMARY monitor — its full bounds, so not even the taskbar shows.
        var area = PrimaryMonitor();
        var r = area.Bounds;
        try
        {
            AppWindow.Move(new global::Windows.Graphics.PointInt32(r.X, r.Y));
            // Clamped to at least 1 pixel in case a monitor reports zero size.
            AppWindow.Resize(new global::Windows.Graphics.SizeInt32(Math.Max(1, r.Width), Math.Max(1, r.Height)));
        }
        catch { }

        // Toast and fullscreen panels share the root grid; exactly one is visible at a time.
        _toast.Visibility = Visibility.Collapsed;
        _full.Visibility = Visibility.Visible;

        ActivatePainted();
    }

    /// <summary>
    /// Falls back to the first monitor, then to a fixed 1920x1080 rectangle when no monitors are
    /// reported, so GoFullscreen always has bounds.
    /// </summary>
    private static TrayDisplayHelper.MonitorInfo PrimaryMonitor()
    {
        var all = TrayDisplayHelper.GetMonitors();
        foreach (var m in all)
            if (m.IsPrimary) return m;
        return all.Count > 0
            ? all[0]
            : new TrayDisplayHelper.MonitorInfo(1, new global::Windows.Graphics.RectInt32(0, 0, 1920, 1080),
                                                new global::Windows.Graphics.RectInt32(0, 0, 1920, 1040), true);
    }

    // ------------------------------------------------------------------ animation

    private void OnPulse(object sender, object e)
    {
        // Phase step per tick: 0.22 every 90 ms in toast mode (a slow breathe), 0.55 every 260 ms
        // in fullscreen.
        _phase += _fullMode ? 0.55 : 0.22;
        // Maps the sine onto 0..1 for the thresholds below.
        double t = 0.5 + 0.5 * Math.Sin(_phase);

        if (_fullMode)
        {
            // Strong two-colour strobe of the WHOLE screen: near-black DEPTH vs the full LIME flash.
            bool lit = t > 0.42;
            Brush b = lit ? _lime : _bg;
            _flash.Background = b;
            _root.Background = b;
            _titleFull.Foreground = lit ? _ink : _text;
            _logoFull.Opacity = 1; // the image is full-colour; don't strobe the logo itself dark
            // Button colours invert against the background so it stays visible in both strobe
            // states.
            _foundFull.Background = lit ? _ink : _lime;
            _foundFull.Foreground = lit ? _lime : _ink;
        }
        else
        {
            // Toast stays calm: only an understated logo cue so the strip doesn't feel dead.
            _logoToast.Opacity = 0.55 + 0.45 * t;
        }
    }

    // ------------------------------------------------------------------ showing

    private void ShowAsToast()
    {
        // Shown without activation so the toast never takes focus from the user's current window.
        WindowDwmHelper.ShowNoActivate(this);

        // Size comes from the real HWND + current DPI, then the toast is docked.
        var px = TrayIconAnchorHelper.GetToastPixelSize(ToastDipWidth, ToastDipHeight, this);
        TrayIconAnchorHelper.MoveToastWindow(this, px, 0);
    }

    private void StopTimers()
    {
        try { _pulse.Stop(); } catch { }
        try { _escalate.Stop(); } catch { }
        // Handlers are detached so a tick already queued cannot act on a closed window.
        _pulse.Tick -= OnPulse;
        _escalate.Tick -= OnEscalate;
    }

    // ------------------------------------------------------------------ singleton entry points

    /// <summary>
    /// Show the toast, or — if it's already up — make sure it's FRONT, WITHOUT STEALING FOCUS.
    /// A toast is a notification: raise it, never bind to it.
    /// </summary>
    public static void ShowOrFocus()
    {
        // Entry points may be called from any thread; the work is marshalled onto the UI
        // dispatcher.
        if (UiDispatcher.CheckAccess()) ShowOrFocusCore();
        else UiDispatcher.BeginInvoke(ShowOrFocusCore);
    }

    public static void CloseIfOpen()
    {
        if (UiDispatcher.CheckAccess()) CloseCore();
        else UiDispatcher.BeginInvoke(CloseCore);
    }

    internal static void ShowOrFocusCore()
    {
        if (_open != null)
        {
            // Once fullscreen, only reactivate; calling ShowAsToast would shrink and re-dock it
            // back into a toast.
            if (_open._fullMode) _open.ActivatePainted();
            else _open.ShowAsToast();
            return;
        }
        _open = new MobileFindPcWindow();
        _open.ShowAsToast();
    }

    internal static void CloseCore()
    {
        var w = _open;
        // Cleared before Close so the Closed handler sees it is no longer the open instance.
        _open = null;
        if (w == null) return;
        // Marked dead first so the Closed handler skips its own teardown, including stopping the
        // find.
        w._dead = true;
        w.StopTimers();
        try { w.Close(); } catch { }
    }
}
