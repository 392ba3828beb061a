using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Views;
using WinRT.Interop;

namespace lanneren.Engine.Windows;

public sealed partial class OverlayMenuWindow : AppWindowBase
{
    public OverlayMenuWindow(string pane)
    {
        Pane = pane is "oc" or "xh" or "look" or "seek" or "sens" or "pins" or "set" or "stream"
               or "mpro" or "pad" or "music" or "input" or "mixer" or "thermal" || OverlayWebPrefs.IsOverlay(pane)
            ? pane : "fps";
        // The requested settings tab is consumed once, so the next settings pane opens on its
        // default.
        if (Pane == "set" && NextSetTab is "general" or "look" or "games" or "hud" or "keys")
        {
            _setTab = NextSetTab;
            NextSetTab = "";
        }
        _syncing = true;
        InitializeComponent();
        ApplyBackdrop();
        Root.Loaded += delegate { OverlayCompact.Apply(Root); };
        var pres = AppWindow.Presenter as OverlappedPresenter;
        if (pres != null) { pres.IsResizable = false; pres.IsMaximizable = false; pres.IsMinimizable = false; pres.IsAlwaysOnTop = true; }
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        UiCursor.SizeAll(DragChrome);
        ApplyCopy();
        Bind();
        if (Application.Current is App appRef)
        {
            // Unsubscribing first keeps a re-run from double-subscribing the handler.
            appRef.HudMeasureUiChanged -= OnHudMeasureUi;
            appRef.HudMeasureUiChanged += OnHudMeasureUi;
        }
        ShowDock(Pane);
        PlaceOnGameMonitor();
        Closed += (_, _) => { _tick?.Stop(); _tick = null; Gone(); OverlayHudService.AfterPaneDismissed(); };
        // Seek repaints every 120 ms for a live trace. The other panes refresh at 700 ms.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Pane == "seek" ? 120 : 700) };
        _tick.Tick += (_, _) =>
        {
            RefreshLive();
            if (Pane == "oc") OcCard.Refresh(false);
            if (Pane == "seek") PaintSeek();
        };
        _tick.Start();
        try { _cs2TipOff = UserDataVault.GetSettingBool("OverlayCs2FocusTipOff", false); }
        catch { _cs2TipOff = false; }
        RefreshLive();
        OverlayXhPresetStore.AppliedFromHotkey += OnPresetHotkey;
    }

    private void OnPresetHotkey()
    {
        if (_gone) return;
        if (Application.Current is not App appRef || Pane != "xh") return;
        ShowAppliedPreset(appRef);
    }

    public string Pane { get; }

    public override void SafeDismiss()
    {
        _tick?.Stop();
        _tick = null;
        if (Pane == "seek") ProSeekRunner.Stop();
        // The measure hold is released only when no suspend window still needs it and no run is
        // active.
        if (Pane == "seek" && _suspendWindow == null && !ProSeekRunner.IsRunning) ProSeekRunner.ReleaseMeasureHold();
        try { WindowDwmHelper.HideWindow(this); } catch { }
        Gone();
        base.SafeDismiss();
        OverlayHudService.AfterPaneDismissed();
    }

    private void Gone()
    {
        // Gone runs from both SafeDismiss and Closed. The flag makes the second call a no-op, so
        // unhooking and the pane-closed notice happen once.
        if (_gone) return;
        _gone = true;
        if (Application.Current is App a) a.HudMeasureUiChanged -= OnHudMeasureUi;
        OverlayXhPresetStore.AppliedFromHotkey -= OnPresetHotkey;
        OverlayHudService.NotifyPaneClosed(this);
    }

    // Reopened by the same toggle — back to the front of the stack.
    // Reveal only after the first frame is composited — stops the
    // corner-radius pop and the interior flash when slots switch.
    public void Present() => ShowOverGame();

    // --------- per-app web tab card ---------

    internal OverlayWebCard? Web => (WebPanel.Content as OverlayWebCard);

    private void HookWeb(OverlayWebCard web)
    {
        web.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(Menu_PointerPressed), true);
        web.OpacityPreview += PeekAlpha;
        // The card's top bar is the window's drag strip — only the
        // card knows its own layout, so the pointer deltas flow up.
        web.TabBar.PointerPressed += Drag_PointerPressed;
        web.TabBar.PointerMoved += Drag_PointerMoved;
        web.TabBar.PointerReleased += Drag_PointerReleased;
        web.TabBar.PointerCanceled += Drag_PointerReleased;
        web.TabBar.PointerCaptureLost += Drag_PointerReleased;
        // The card's tab bar takes over dragging, so the panel's own drag strip is hidden.
        DragChrome.Visibility = Visibility.Collapsed;
        // The panel's own a11y label and close control collapse into
        // the card's tab bar (see OverlayWebCard.AttachPaneChrome).
        web.AttachPaneChrome(SafeDismiss);
        if (OverlayWebTheme.Get("SwBgBrush") is { } frame) SheetFrame.Background = frame;
        WrapForScale();
    }

    // Viewbox composites only real tree content, with no DWM per-pixel
    // contribution, so it never reads as a fade. It is interposed WITHOUT any backing brush — still
    // correct at scale 1.
    private void WrapForScale()
    {
        // Wrapping is done once. Rewrapping would nest the sheet in a second Viewbox.
        if (_scaleBox != null) return;
        int at = Root.Children.IndexOf(Sheet);
        // If the sheet is no longer a direct child of the root, nothing is wrapped.
        if (at < 0) return;
        Root.Children.Remove(Sheet);
        _scaleBox = new Viewbox
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = Sheet
        };
        Root.Children.Insert(at, _scaleBox);
        Root.SizeChanged += (_, __) => Rescale();
        Rescale();
    }

    private void ApplyWebScale(double scale)
    {
        // Changes under 0.001 are ignored, so repeated pins at the same scale do no window writes.
        if (_scaleBox == null || Math.Abs(scale - _webScale) < 0.001) return;
        try
        {
            // The unscaled rect is captured only on the first step away from 1. Chained scale
            // changes then always scale from the original box, not from an already scaled one, so
            // repeated changes never compound.
            if (_webScale == 1) _unscaledRect = new global::Windows.Graphics.RectInt32(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);
            var box = _unscaledRect ?? new global::Windows.Graphics.RectInt32(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);
            _webScale = scale;
            // Returning to 1 restores the saved rect exactly and drops it, so the next pin
            // captures a fresh one.
            if (Math.Abs(scale - 1) < 0.001)
            {
                _webScale = 1;
                AppWindow.MoveAndResize(box);
                _unscaledRect = null;
                return;
            }
            double raster = Root.XamlRoot?.RasterizationScale is > 0 ? Root.XamlRoot.RasterizationScale : 1;
            // Fixing the sheet at its unscaled size in DIPs lets the Viewbox scale it uniformly.
            // With the sheet left to stretch, the window resize would reflow it instead of
            // magnifying it.
            Sheet.Width = box.Width / raster;
            Sheet.Height = box.Height / raster;
            AppWindow.MoveAndResize(ScaledRect(box, scale, OverlayWebPrefs.Window(Pane).ScaleAnchor));
        }
        catch (Exception ex) { CrashProbe.Line("OverlayWeb: skala przypietego panelu: " + ex.Message); }
    }

    // The window's edge stays put: the scale grows away from the anchor corner and clamps to the
    // display.
    internal static global::Windows.Graphics.RectInt32 ScaledRect(global::Windows.Graphics.RectInt32 b, double scale, string anchor)
    {
        // Rounded, not truncated: a 401-wide box at scale 1.25 gives 501, not 501.25 cut to 501 by
        // chance. Odd sizes at "c" still shift by half the difference, rounded toward zero.
        int w = (int)Math.Round(b.Width * scale), h = (int)Math.Round(b.Height * scale);
        global::Windows.Graphics.RectInt32 area = DisplayArea
            .GetFromRect(b, DisplayAreaFallback.Nearest).WorkArea;
        // Any anchor other than the five named ones, including empty, is derived from which half
        // of the work area the window's centre sits in. A window centred low and right becomes
        // "br", so it grows up and left.
        string a = anchor is "tl" or "tr" or "bl" or "br" or "c" ? anchor
                 : (b.Y + b.Height / 2 > area.Y + area.Height / 2 ? "b" : "t")
                 + (b.X + b.Width / 2 > area.X + area.Width / 2 ? "r" : "l");
        int x = a == "c" ? b.X + (b.Width - w) / 2 : a[1] == 'r' ? b.X + b.Width - w : b.X;
        int y = a == "c" ? b.Y + (b.Height - h) / 2 : a[0] == 'b' ? b.Y + b.Height - h : b.Y;
        // A scaled window wider than the work area is pinned to its left edge rather than clamped.
        // Math.Clamp would throw when its max falls below its min.
        x = w <= area.Width ? Math.Clamp(x, area.X, area.X + area.Width - w) : area.X;
        y = h <= area.Height ? Math.Clamp(y, area.Y, area.Y + area.Height - h) : area.Y;
        return new global::Windows.Graphics.RectInt32(x, y, w, h);
    }

    private void PeekAlpha(int percent)
    {
        // The peek timer below clears alpha after 1.2 s of no change. Each preview restarts it, so
        // dragging a slider keeps the preview until it settles.
        if (_webPinned) return;   // pinning already owns the alpha
        WindowDwmHelper.SetMoveAlpha(Hwnd, WebAlpha(percent));
        if (_alphaPeek == null)
        {
            _alphaPeek = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _alphaPeek.Tick += (_, __) => { _alphaPeek?.Stop(); if (!_webPinned) WindowDwmHelper.ClearMoveAlpha(Hwnd); };
        }
        _alphaPeek.Stop();
        _alphaPeek.Start();
    }

    /// <summary>
    /// Percent is clamped to 20..100 before scaling, so a panel never drops below 51/255 alpha. For
    /// example, 10% yields 51 and 60% yields 153.
    /// </summary>
    private static byte WebAlpha(int percent) => (byte)Math.Round(Math.Clamp(percent, 20, 100) * 2.55);

    // Pinned = input passes through, and the chase timer stops — the window is a picture.
    internal void SetWebPinned(bool on)
    {
        _webPinned = on;
        _alphaPeek?.Stop();
        DragChrome.Visibility = Visibility.Collapsed;
        SheetFrame.BorderThickness = new Microsoft.UI.Xaml.Thickness(on ? 0 : 1);
        Web?.SetPinnedLook(on);
        nint hwnd = Hwnd;
        if (on)
        {
            // While pinned, the live tick is stopped. Unpinning restarts it after click-through
            // and alpha are undone.
            _tick?.Stop();
            WindowDwmHelper.SetMoveAlpha(hwnd, WebAlpha(OverlayWebPrefs.Window(Pane).Opacity));
            WindowDwmHelper.SetClickThrough(hwnd, true);
            // Unpinned panels keep the chasable size — only a pin gets scaled.
            ApplyWebScale(OverlayWebPrefs.Window(Pane).Scale / 100.0);
        }
        else
        {
            // The scale is restored before showing and taking input back, so the window returns at
            // its unscaled rect.
            ApplyWebScale(1);
            if (_webHidden) ShowPinnedWeb();
            WindowDwmHelper.SetClickThrough(hwnd, false);
            WindowDwmHelper.ClearMoveAlpha(hwnd);
            _tick?.Start();
        }
    }

    internal void HideAway()
    {
        _tick?.Stop();
        HidePinnedWeb();
    }

    internal void ShowBack()
    {
        _webHidden = false;
        Web?.Wake();
        Present();
        _tick?.Start();
    }

    internal void HidePinnedWeb()
    {
        if (_webHidden) return;
        _webHidden = true;
        try { WindowDwmHelper.HideWindow(this); } catch { }
        Web?.Sleep();
    }

    internal void ShowPinnedWeb()
    {
        if (!_webHidden) return;
        _webHidden = false;
        Web?.Wake();
        try { AppWindow.Show(false); } catch { }
    }

    public void TakeInput()
    {
        // F8 with pass-through still "on" (the normal state) must not
        // make this window activate — that would hand focus away from
        // the game and break F8-closes-everything.
        if (Application.Current is App a && !a.OverlayMenuFocus) return;
        WindowDwmHelper.FocusOverlayMenu(this);
    }

    internal string StripTitle
    {
        get
        {
            string host = PaneTitle.Text;
            string heading = Web?.ActiveTitle ?? "";
            // The web card's active title, when non-empty, is appended after a middle dot.
            return heading.Length > 0 ? host + " · " + heading : host;
        }
    }

    private void Menu_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        OverlayHudService.NoteFront(Pane);   // clicked → above its siblings, §3.3
        // Pro Search measurement is time-critical — never let an overlay
        // window steal Core 0 for wndproc or reposition during a run.
        if (ProSeekRunner.IsRunning) return;
        // F8 with pass-through is the normal in-game state — the panel
        // must not steal keyboard focus and hand it away from the game.
        if (Application.Current is App a && !a.OverlayMenuFocus) return;
        WindowDwmHelper.FocusOverlayMenu(this);
    }

    // --------- float-over-game presentation ---------

    private void ShowOverGame()
    {
        try
        {
            bool first = !_presented;
            _presented = true;
            // Order matters on the first show: cloak, paint, set no-activate z-order and clip
            // before Show. Freezing chrome, setting corners and revealing come after the window
            // exists.
            if (first)
            {
                // Hide the interior repaint before the peer window shows — then the
                // chrome freeze removes the corner-radius margin flash.
                WindowDwmHelper.SetCloak(this, true);
                ForceClientPaint();
                WindowDwmHelper.PinOverlayNoActivate(this);
                // Only the first showing needs the clip.
                ApplyFrameClip();
            }
            AppWindow.Show(false);
            // Later shows re-pin after Show, since showing can change z-order.
            if (!first) WindowDwmHelper.PinOverlayNoActivate(this);
            if (first)
            {
                FreezeChrome();
                WindowDwmHelper.SetWindowedCorners(this, true);
                RevealWhenPainted();
            }
        }
        catch { } // first show after Application.Exit may report ObjectDisposed
    }

    internal bool OwnsHwnd(nint hwnd)
    {
        // A zero handle never matches, even if this window's handle is unavailable.
        if (hwnd == nint.Zero) return false;
        return hwnd == WindowNative.GetWindowHandle(this);
    }

    internal nint Hwnd => WindowNative.GetWindowHandle(this);

    // Re-assert z-order on each tick.
    internal void KeepTopmost()
    {
        try { WindowDwmHelper.SetTopmost(this, true); } catch { }
    }

    // Game moved -> panel stays where it was left; only a fresh open
    // re-centers.
    public void PlaceOnGameMonitor() => SyncToGame(pin: true);

    // pin = this tick opened/switched game:
    // re-center INSIDE the rect. Otherwise a pure delta-move: a user
    // drag is preserved exactly, and only a game resize re-clamps
    // into view.
    public void SyncToGame(bool pin)
    {
        // Every window placement ends any active cursor chase.
        _chasePx = int.MinValue;
        if (!OverlayHudService.TryMenuBox(out int gx, out int gy, out int gw, out int gh)) return;
        int dx = gx - _gameX, dy = gy - _gameY;
        // A jitter of 1 px is not treated as a resize, which keeps the panel from re-clamping on
        // rounding noise.
        bool resized = Math.Abs(gw - _gameW) >= 2 || Math.Abs(gh - _gameH) >= 2;
        // The first sync always centres, even with pin false, because the stored game origin is
        // still zero and a delta move would be meaningless.
        bool center = pin || !_synced;
        _gameX = gx; _gameY = gy; _gameW = gw; _gameH = gh;
        if (center)
        {
            int pw, ph;
            if (OverlayWebPrefs.IsOverlay(Pane))
            {
                pw = 960;
                ph = 700;
            }
            else
            {
                pw = Pane == "seek" ? 620
                   : Pane == "xh" ? 420
                   : Pane is "mpro" or "pad" or "music" or "input" or "mixer" or "pins" or "sens" or "thermal" or "stream" ? 400
                   : 360;
                ph = 600;
            }
            // Width is the preferred size capped to the game minus 48, but never below 280, even
            // when the game is narrower. With a 300-wide game, that gives 280.
            int w = Math.Min(pw, Math.Max(280, gw - 48));
            int h = Math.Min(ph, Math.Max(320, gh - 96));
            // A short game can still leave h within 24 px of the edge. It drops further to gh-24,
            // floored at 240.
            if (h > gh - 24) h = Math.Max(240, gh - 24);
            int y = gy + Math.Max(16, (gh - h) / 2);
            // The 78 px reserve keeps the bottom clear of the lower strip. The same margin recurs
            // in the clamps below.
            if (y + h > gy + gh - 78) y = gy + Math.Max(8, gh - h - 78);
            int x = gx + 20; // defaults just inside the rail column
            if (Pane == "xh") x = gx + Math.Max(20, gw - w - 20);
            else if (Pane == "seek") x = gx + Math.Max(20, (gw - w) / 2);
            else if (Pane == "set") x = gx + 48;
            else if (Pane == "look")
            {
                // Right of the tile column when it fits.
                x = gx + 20 + w + 16;
                if (x + w > gx + gw - 20)
                {
                    x = gx + 56;
                    y = Math.Min(y + 36, gy + Math.Max(8, gh - h - 78));
                }
            }
            // A saved box overrides the computed default, but stays clamped inside the current
            // game rect. The Math.Max guards keep Clamp's max at or above its min for small games.
            if (TryLoadBox(out int sx, out int sy, out int sw, out int sh))
            {
                w = Math.Clamp(sw, 280, Math.Max(280, gw - 16));
                h = Math.Clamp(sh, 240, Math.Max(240, gh - 86));
                x = Math.Clamp(gx + sx, gx + 8, Math.Max(gx + 8, gx + gw - w - 8));
                y = Math.Clamp(gy + sy, gy + 8, Math.Max(gy + 8, gy + gh - h - 78));
            }
            AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, w, h));
            _synced = true;
        }
        else
        {
            if (Math.Abs(dx) >= 2 || Math.Abs(dy) >= 2)
            {
                var p = AppWindow.Position;
                MoveInside(p.X + dx, p.Y + dy); // also clamps the visible part in
            }
            if (resized) ClampInsideGame();
        }
        if (center || resized) ApplyFrameClip();   // the rounded control's region tracks the new size
    }

    private void MoveInside(int x, int y)
    {
        int w = AppWindow.Size.Width, h = AppWindow.Size.Height;
        if (_gameW > 0 && _gameH > 0 && w > 0 && h > 0)
        {
            // The allowed band collapses to the top-left inset when the window is larger than the
            // game, so the panel still lands inside.
            int iL = _gameX + 8, iT = _gameY + 8;
            int iR = _gameX + _gameW - w - 8, iB = _gameY + _gameH - h - 78;
            if (iR < iL) iR = iL;
            if (iB < iT) iB = iT;
            if (x < iL) x = iL;
            if (y < iT) y = iT;
            if (x > iR) x = iR;
            if (y > iB) y = iB;
        }
        // During a drag, the DWM origin is shifted by the delta from the last slide position.
        // _slideX/_slideY must match where the window really is, which PlanFollow keeps current.
        if (_drag)
        {
            // Shift against the DWM window's own origin.
            WindowDwmHelper.Shift(this, x - _slideX, y - _slideY);
            _slideX = x;
            _slideY = y;
        }
        else AppWindow.Move(new global::Windows.Graphics.PointInt32(x, y));
    }

    internal bool UserMoving => _drag || _resize;

    internal bool TryChase(int dx, int dy, out nint hwnd, out int x, out int y)
    {
        hwnd = WindowNative.GetWindowHandle(this);
        x = y = 0;
        // A zero-deviation tick used to re-set the position it already held — holding still
        // never needed a position write.
        if (hwnd == nint.Zero || (dx == 0 && dy == 0)) return false;
        // A drag set its own position this tick — release the chase until the
        // panel stops moving on its own.
        if (UserMoving) { _chasePx = int.MinValue; return false; }
        // Start from the REAL position: a drag moves through AppWindow and
        // leaves these stale.
        if (_chasePx == int.MinValue)
        {
            // If the origin can't be read, the chase is not started, and the next tick tries
            // again.
            if (!WindowDwmHelper.ReadOrigin(this, out _chasePx, out _chasePy)) return false;
        }
        _chasePx += dx;
        _chasePy += dy;
        x = _chasePx;
        y = _chasePy;
        return true;
    }

    internal void NoteGameOrigin(int gx, int gy) { _gameX = gx; _gameY = gy; }

    // Returns false when the tracked window is gone this tick.
    internal bool PlanFollow(int gx, int gy, out nint hwnd, out int x, out int y)
    {
        hwnd = nint.Zero; x = y = 0;
        int dx = gx - _gameX, dy = gy - _gameY;
        // Unmoved game is the common idle tick — return before DWM/logging.
        if (dx == 0 && dy == 0) return false;
        // The origin is recorded even when a drag or resize blocks the move. Otherwise the move
        // would be applied later as a jump.
        _gameX = gx; _gameY = gy;
        if (_drag || _resize) return false;
        hwnd = WindowNative.GetWindowHandle(this);
        if (hwnd == nint.Zero || !WindowDwmHelper.ReadOrigin(this, out int px, out int py)) return false;
        x = px + dx;
        y = py + dy;
        _slideX = x; _slideY = y;
        return true;
    }

    // Clamps the panel back into the game rect.
    void ClampInsideGame()
    {
        // Games under 80 px on either side are treated as not yet measured and left alone.
        if (_gameW < 80 || _gameH < 80) return;
        // Only shrinks: the current size is kept unless it exceeds the game minus the margins.
        int w = Math.Min(AppWindow.Size.Width, Math.Max(300, _gameW - 28));
        int h = Math.Min(AppWindow.Size.Height, Math.Max(280, _gameH - 88));
        var p = AppWindow.Position;
        int x = Math.Clamp(p.X, _gameX + 8, Math.Max(_gameX + 8, _gameX + _gameW - w - 8));
        int y = Math.Clamp(p.Y, _gameY + 8, Math.Max(_gameY + 8, _gameY + _gameH - h - 76));
        if (x != p.X || y != p.Y || w != AppWindow.Size.Width || h != AppWindow.Size.Height)
            AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, w, h));
    }

}
