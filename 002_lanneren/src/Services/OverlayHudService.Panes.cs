/*
 * Manages the overlay menu's panes, its bar and task strip, and how keyboard activation moves
 * between the overlay and the game. Public entry points called off the UI thread re-enqueue
 * themselves on UiDispatcher, then work on shared static state: _panes keyed by pane id, _webPins
 * and _webAway for web panes that outlive the menu, plus _bar, _strip, _dim and the _menuOpen
 * flag. Opening or closing a pane refreshes the bar highlights and the strip through MarkBar.
 * Placement comes from the game's client rect or, in always-on mode, the active monitor.
 * Dismissing the menu sets web panes aside, closes everything else and then runs AfterMenuClosed
 * to restore the HUD or hide the surface.
 */
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.Windows;
using System.Runtime.InteropServices;
using Windows.Graphics;

namespace lanneren.Services;

public static partial class OverlayHudService
{
    /// <summary>
    /// Does nothing unless the user is pro and the HUD setting is on. An open menu is closed,
    /// stopping any running seek run first. Otherwise the game is pinned foreground and the menu
    /// opened, and input is taken only if OpenMenu actually set _menuOpen and focus is wanted.
    /// </summary>
    private static void ToggleHud()
    {
        if (!IsPro() || !IsHudSettingOn()) return;
        if (_menuOpen)
        {
            if (ProSeekRunner.IsRunning) ProSeekRunner.Stop();
            DismissMenu();
            return;
        }
        TryPinForeground();
        OpenMenu();
        if (_menuOpen && WantsMenuFocus()) TakeMenuInput();
    }

    /// <summary>
    /// Falls back to true when Application.Current is not an App, so taking menu focus is the
    /// default.
    /// </summary>
    private static bool WantsMenuFocus() =>
        Application.Current is App app ? app.OverlayMenuFocus : true;

    /// <summary>
    /// Decides where activation goes after a pane closes: nowhere during a seek run, to a remaining
    /// pane or the bar while the menu is open and wants focus, otherwise back to the game.
    /// </summary>
    public static void AfterPaneDismissed()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(AfterPaneDismissed);
            return;
        }
        if (ProSeekRunner.IsRunning) return;
        if (_menuOpen && WantsMenuFocus() && (_panes.Count > 0 || _bar != null))
        {
            TakeMenuInput();
            return;
        }
        ReleaseActivationToGame();
    }

    public static void ApplyPaneBackdrop()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(ApplyPaneBackdrop);
            return;
        }
        foreach (OverlayMenuWindow pane in _panes.Values)
        {
            // Each pane's failure is swallowed on its own, so the remaining panes still get the
            // backdrop.
            try { pane.ApplyBackdrop(); } catch { }
        }
    }

    public static void ApplyMenuFocus()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(ApplyMenuFocus);
            return;
        }
        // With focus wanted, input goes to a pane or the bar; otherwise overlays are pinned
        // without activation and activation is handed back to the game.
        if (!_menuOpen || ProSeekRunner.IsRunning) return;
        if (WantsMenuFocus())
        {
            TakeMenuInput();
            return;
        }
        PinOverlayQuiet();
        ReleaseActivationToGame();
    }

    private static bool TakeMenuInput()
    {
        // Prefers the seek pane, then the first pane in dictionary order, then the bar. Returns
        // false when there is nothing to focus or the focus call throws.
        OverlayMenuWindow target = _panes.TryGetValue("seek", out OverlayMenuWindow seek) ? seek : _panes.Values.FirstOrDefault();
        try
        {
            if (target != null) target.TakeInput();
            else if (_bar != null) WindowDwmHelper.FocusOverlayMenu(_bar);
            else return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void PrepareSeekRun()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(PrepareSeekRun);
            return;
        }
        // Sets _layoutHold, which TogglePane clears on the next pane toggle.
        _layoutHold = true;
        // Snapshotted with ToArray so enumeration stays valid if a dismissal removes entries from
        // _panes through NotifyPaneClosed.
        foreach (KeyValuePair<string, OverlayMenuWindow> pair in _panes.Where(p => p.Key != "seek").ToArray())
        {
            try { pair.Value.SafeDismiss(); } catch { }
        }
        try { _dim?.Hide(); } catch { }
        // int.MinValue invalidates the cached dim rect, so the next ShowDim cannot treat it as
        // unchanged and repaints the tint.
        _dimX = int.MinValue;
        try { _keys?.Hide(); } catch { }
        PinOverlayQuiet();
        SeekMouseHold.Install();
        ReleaseActivationToGame();
    }

    public static void KeepGameForeground()
    {
        try
        {
            nint fg = GetForegroundWindow();
            if (fg == nint.Zero) return;
            GetWindowThreadProcessId(fg, out uint pid);
            // Only acts while this process or one of its overlay windows is foreground; a
            // foreground window of another process is left alone.
            if ((int)pid != Environment.ProcessId && !IsOverlayHwnd(fg)) return;
            PinOverlayQuiet();
            ReleaseActivationToGame();
        }
        catch { }
    }

    private static void PinOverlayQuiet()
    {
        // One try wraps the whole loop, so a failure on one window skips pinning of the panes
        // after it.
        try
        {
            if (_bar != null) WindowDwmHelper.PinOverlayNoActivate(_bar);
            foreach (OverlayMenuWindow pane in _panes.Values) WindowDwmHelper.PinOverlayNoActivate(pane);
        }
        catch { }
    }

    private static void OnXhSet(bool on)
    {
        if (UiDispatcher.TryCheckAccess())
        {
            SetXh(on);
            return;
        }
        UiDispatcher.Enqueue(() => SetXh(on));
    }

    private static void ToggleXh()
    {
        if (Application.Current is App app) SetXh(!app.OverlayXhShown);
    }

    private static void SetXh(bool next)
    {
        if (!IsPro() || Application.Current is not App app || !app.OverlayCrosshair) return;
        if (!OverlayModuleIgnore.Live("xh", app.OverlayCrosshair)) return;
        // When the saved flag already equals next, it returns only if the crosshair window
        // matches: shown for true, absent or hidden for false. Otherwise it falls through and
        // re-applies.
        if (app.OverlayXhShown == next)
        {
            bool settled = next ? _xh != null && _xh.IsShown : _xh == null || !_xh.IsShown;
            if (settled) return;
        }
        OverlayPrefs.SaveBool(app, "OverlayXhShown", next);
        _xhArmed = true;
        _noticeOnly = false;
        // With nothing else needing the surface and the HUD off, the surface is hidden instead of
        // painted.
        if (!WantsSurface() && !_hudOn)
        {
            HideSurface();
            return;
        }
        PlaceAndPaint();
    }

    public static void NotifyPaneClosed(OverlayMenuWindow window)
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(() => NotifyPaneClosed(window));
            return;
        }
        string pane = window.Pane;
        // ReferenceEquals checks here and at the _panes lookup stop a late close notice from an
        // old window from removing a newer window that reopened under the same id. Pinned or
        // hidden web panes return early without touching the bar.
        if (_webPins.TryGetValue(pane, out OverlayMenuWindow pinned) && ReferenceEquals(pinned, window))
        {
            _webPins.Remove(pane);
            return;
        }
        if (_webAway.TryGetValue(pane, out OverlayMenuWindow away) && ReferenceEquals(away, window))
        {
            _webAway.Remove(pane);
            return;
        }
        if (!_panes.TryGetValue(pane, out OverlayMenuWindow open) || !ReferenceEquals(open, window)) return;
        _panes.Remove(pane);
        // The _menuOpen checks limit dropping a web overlay's saved window and remembering layout
        // to closes that happen while the menu is open.
        if (_menuOpen && OverlayWebPrefs.IsOverlay(pane) && pane != "web") OverlayWebPrefs.DropWindow(pane);
        if (pane == "xh") SetCrosshairStudio(false);
        if (_menuOpen && _bar != null) RememberLayout();
        MarkBar();
    }

    /// <summary>
    /// Collects ids of modules that OverlayModuleIgnore.Live reports as not live for their current
    /// preference, dismisses any open pane with those ids and refreshes the bar.
    /// </summary>
    internal static void SyncModuleDocks()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(SyncModuleDocks);
            return;
        }
        _bar?.ApplyModules();
        List<string> off = [];
        if (!OverlayModuleIgnore.Live("oc", OverlayModulePrefs.Oc)) off.Add("oc");
        if (!OverlayModuleIgnore.Live("mixer", OverlayModulePrefs.Mixer)) off.Add("mixer");
        if (!OverlayModuleIgnore.Live("sens", OverlayModulePrefs.Sens)) off.Add("sens");
        if (!OverlayModuleIgnore.Live("music", OverlayMusicPrefs.Enabled)) off.Add("music");
        if (!OverlayModuleIgnore.Live("input", OverlayInputPrefs.Enabled)) off.Add("input");
        if (!OverlayModuleIgnore.Live("pad", OverlayPadPrefs.Enabled)) off.Add("pad");
        if (!OverlayModuleIgnore.Live("thermal", OverlayThermalPrefs.Enabled)) off.Add("thermal");
        if (!OverlayModuleIgnore.Live("friends", OverlayFriendsPrefs.Enabled)) off.Add("friends");
        if (!OverlayModuleIgnore.Live("pins", OverlayPinPrefs.Enabled)) off.Add("pins");
        // Seek counts as enabled while a seek run is going, even with its preference off, so the
        // running pane is not dismissed.
        if (!OverlayModuleIgnore.Live("seek", OverlayModulePrefs.Seek || ProSeekRunner.IsRunning)) off.Add("seek");
        if (!OverlayModuleIgnore.Live("xh", Application.Current is App app && app.OverlayCrosshair)) off.Add("xh");
        if (!OverlayModuleIgnore.Live("mpro", OverlayManualProPrefs.Enabled)) off.Add("mpro");
        if (!OverlayModuleIgnore.Live("prostatus", OverlayProStatusPrefs.Enabled)) off.Add("prostatus");
        if (!OverlayModuleIgnore.Live("web", OverlayModulePrefs.Web))
        {
            // A disabled web module closes every open web overlay pane and also those kept pinned
            // or hidden outside the menu.
            off.AddRange(_panes.Keys.Where(OverlayWebPrefs.IsOverlay));
            DropWebPin();
        }
        foreach (string id in off)
        {
            if (_panes.TryGetValue(id, out OverlayMenuWindow pane))
            {
                try { pane.SafeDismiss(); } catch { }
            }
        }
        MarkBar();
    }

    private static void TogglePane(string pane)
    {
        if (!_menuOpen) return;
        _layoutHold = false;
        // hud and look are tabs of the settings pane, not panes of their own.
        if (pane is "hud" or "look")
        {
            OpenSetTab(pane);
            return;
        }
        if (pane == "oc" && !OverlayModuleIgnore.Live("oc", OverlayModulePrefs.Oc)) return;
        if (OverlayWebPrefs.IsOverlay(pane) && !OverlayModuleIgnore.Live("web", OverlayModulePrefs.Web)) return;
        // oc is checked against its preference above; every other id is checked with true as its
        // preference value.
        if (pane != "oc" && !OverlayModuleIgnore.Live(pane, true)) return;
        // A second toggle on an open pane closes it.
        if (_panes.TryGetValue(pane, out OverlayMenuWindow open))
        {
            try { open.SafeDismiss(); } catch { }
            return;
        }
        OpenPane(pane);
    }

    /// <summary>
    /// Example: clicking look while the settings pane shows hud switches the tab, and clicking look
    /// again closes the pane. With no settings pane open, NextSetTab must be set before OpenPane
    /// constructs the window so it opens on the requested tab.
    /// </summary>
    private static void OpenSetTab(string tab)
    {
        if (_panes.TryGetValue("set", out OverlayMenuWindow set))
        {
            if (set.SetTab == tab)
            {
                try { set.SafeDismiss(); } catch { }
            }
            else
            {
                set.SelectSetTab(tab);
                MarkBar();
            }
            return;
        }
        OverlayMenuWindow.NextSetTab = tab;
        OpenPane("set");
    }

    private static void OpenPane(string pane)
    {
        // Already open ids are a no-op; the new window is registered and made front before it is
        // shown.
        if (_panes.ContainsKey(pane)) return;
        OverlayMenuWindow window = new(pane);
        _panes[pane] = window;
        _frontPane = pane;
        window.PlaceOnGameMonitor();
        window.Present();
        // The crosshair pane turns crosshair studio on; NotifyPaneClosed turns it off when that
        // pane closes.
        if (pane == "xh") SetCrosshairStudio(true);
        MarkBar();
        PlaceAndPaint();
        RememberLayout();
    }

    private static void MarkBar()
    {
        if (_bar == null) return;
        List<string> marked = new(_panes.Keys);
        // hud and look have their own bar buttons, so the settings tab is marked too. Example:
        // panes set and oc with set on look mark set, oc and look.
        if (_panes.TryGetValue("set", out OverlayMenuWindow set) && (set.SetTab is "hud" or "look"))
            marked.Add(set.SetTab);
        try { _bar.Mark(marked); } catch { }
        SyncStrip();
    }

    internal static void NoteFront(string pane)
    {
        if (_frontPane == pane) return;
        _frontPane = pane;
        SyncStrip();
    }

    /// <summary>
    /// Builds one strip item per open pane in dictionary order, flagging the front pane. The strip
    /// window is created once and reused; its callbacks focus or dismiss a pane by id.
    /// </summary>
    private static void SyncStrip()
    {
        if (!_menuOpen || _bar == null)
        {
            HideStrip();
            return;
        }
        List<OverlayTaskStripWindow.Item> items = [];
        foreach ((string id, OverlayMenuWindow pane) in _panes)
            items.Add(new OverlayTaskStripWindow.Item(id, pane.StripTitle, PaneIcon(id), id == _frontPane));
        try
        {
            _strip ??= new OverlayTaskStripWindow(FocusPane, paneId =>
            {
                if (_panes.TryGetValue(paneId, out OverlayMenuWindow open)) open.SafeDismiss();
            });
            PlaceStrip();
            _strip.SetItems(items);
        }
        catch (Exception ex) { CrashProbe.Fail("OverlayHud.Strip", ex); }
    }

    private static void PlaceStrip()
    {
        if (_strip == null || !TryMenuArea(out int x, out int y, out int w, out int h)) return;
        // In dock-center mode the strip is anchored at the bar's right edge and vertical middle.
        // Example: bar x=100, w=400, y=50, h=40 gives the anchor (500, 70).
        if (OverlayWindowPrefs.DockCenter && _bar != null && _bar.TryBarRect(out int bx, out int by, out int bw, out int bh))
        {
            _strip.PlaceAfter(x, y, w, h, bx + bw, by + bh / 2);
            return;
        }
        _strip.PlaceIn(x, y, w, h);
    }

    internal static void ApplyDockLayout()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(ApplyDockLayout);
            return;
        }
        PlaceBar();
        PlaceStrip();
    }

    private static void HideStrip()
    {
        // Hides by clearing the items, so the strip window itself is kept for reuse.
        try { _strip?.SetItems(Array.Empty<OverlayTaskStripWindow.Item>()); } catch { }
    }

    private static void FocusPane(string id)
    {
        if (!_panes.TryGetValue(id, out OverlayMenuWindow pane)) return;
        try
        {
            pane.KeepTopmost();
            pane.TakeInput();
        }
        catch { }
        // The pane is recorded as front even when raising or focusing it threw.
        NoteFront(id);
    }

    /// <summary>
    /// Known ids map to dock icon keys or icon-font glyphs; unknown web overlay ids get a shared
    /// glyph and any other id the fps icon.
    /// </summary>
    private static string PaneIcon(string id) => id switch
    {
        "fps" => "dock-fps",
        "pad" => "\uE7FC",
        "set" => "dock-set",
        "oc" => "dock-oc",
        "xh" => "dock-xh",
        "seek" => "dock-seek",
        "sens" => "dock-sens",
        "pins" => "dock-pins",
        "mpro" => "dock-pro",
        "look" => "dock-look",
        "mixer" => "dock-mixer",
        "music" => "dock-music",
        "input" => "dock-input",
        "thermal" => "dock-limit",
        "stream" => "\uE714",
        _ => OverlayWebPrefs.IsOverlay(id) ? "\uE774" : "dock-fps",
    };

    private static void PlaceBar()
    {
        if (_bar == null || !TryMenuArea(out int x, out int y, out int w, out int h)) return;
        // The bar is left where it is when the menu area is smaller than 240 by 200.
        if (w < 240 || h < 200) return;
        _bar.PlaceIn(x, y, w, h);
        PlaceStrip();
    }

    private static void AfterMenuClosed()
    {
        _menuOpen = false;
        _xhStudio = false;
        try { _dim?.Hide(); } catch { }
        try { _xhPreview?.Hide(); } catch { }
        _dimX = int.MinValue;
        EndKeysIntro();
        // Before the service has started, only the menu state is reset.
        if (!_started) return;
        if (IsHudSettingOn() && IsPro())
        {
            _hudOn = true;
            _noticeOnly = false;
            PlaceAndPaint();
            // The HUD ticks every 1000 ms; pinned web panes alone also keep a 1000 ms tick
            // running.
            EnsureTick(1000);
            return;
        }
        if (!WantsSurface())
        {
            HideSurface();
            return;
        }
        if (_webPins.Count > 0) EnsureTick(1000);
    }

    private static void DropWebPin()
    {
        // Both collections are copied and cleared before dismissing, so close notices for these
        // windows no longer match either web collection in NotifyPaneClosed.
        OverlayMenuWindow[] all = _webPins.Values.Concat(_webAway.Values).ToArray();
        _webPins.Clear();
        _webAway.Clear();
        foreach (OverlayMenuWindow pane in all)
        {
            try { pane.SafeDismiss(); } catch { }
        }
    }

    internal static void OpenWebPane(string id, int x, int y)
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(() => OpenWebPane(id, x, y));
            return;
        }
        if (!_menuOpen || !OverlayWebPrefs.IsOverlay(id)) return;
        OpenPane(id);
        if (!_panes.TryGetValue(id, out OverlayMenuWindow pane)) return;
        try
        {
            // Positions the pane so that (x, y) lies 160 px right of and 24 px below its top-left
            // corner; for example (800, 300) moves it to (640, 276).
            pane.AppWindow.Move(new PointInt32(x - 160, y - 24));
        }
        catch { }
        RememberLayout();
    }

    internal static int GamePid()
    {
        nint h = _gameHwnd != nint.Zero ? _gameHwnd : FpsGameProbe.TryGetGameHwnd();
        // Returns 0 when no game window is known or its thread lookup returns 0.
        return h != nint.Zero && GetWindowThreadProcessId(h, out uint pid) != 0 ? (int)pid : 0;
    }

    internal static bool IsOverlayHwnd(nint hwnd)
    {
        if (hwnd == nint.Zero) return false;
        if ((_dim != null && _dim.Hwnd == hwnd) ||
            (_xhPreview != null && _xhPreview.Hwnd == hwnd) ||
            (_hud != null && _hud.Hwnd == hwnd) || (_keys != null && _keys.Hwnd == hwnd) ||
            (_xh != null && _xh.Hwnd == hwnd) ||
            (_music != null && _music.Hwnd == hwnd)
            || (_input != null && _input.Hwnd == hwnd)
            || (_inputMouse != null && _inputMouse.Hwnd == hwnd)
            || (_thermal != null && _thermal.Hwnd == hwnd)
            || IsPinHwnd(hwnd)
            || (_manualPro != null && _manualPro.Hwnd == hwnd)
            || (_proStatus != null && _proStatus.Hwnd == hwnd)) return true;
        if (_bar != null && _bar.Hwnd == hwnd) return true;
        if (_strip != null && _strip.Hwnd == hwnd) return true;
        foreach (OverlayMenuWindow p in _webPins.Values) if (p.OwnsHwnd(hwnd)) return true;
        foreach (OverlayMenuWindow p in _panes.Values) if (p.OwnsHwnd(hwnd)) return true;
        return false;
    }

    internal static bool TryGameBehindOverlay(nint foreground, out nint game)
    {
        game = nint.Zero;
        // Only reports a game while the foreground window is one of the overlay's own windows.
        if (!IsOverlayHwnd(foreground)) return false;
        game = _gameHwnd != nint.Zero ? _gameHwnd : FpsGameProbe.TryGetGameHwnd();
        return game != nint.Zero;
    }

    internal static bool TryMenuBox(out int x, out int y, out int w, out int h) => TryMenuArea(out x, out y, out w, out h);

    private static bool TryMenuArea(out int x, out int y, out int w, out int h)
    {
        if (FpsGameProbe.TryGetGameClient(_gameHwnd, out x, out y, out w, out h)) return true;
        // The active monitor is a fallback only in always-on mode; without a game client rect
        // otherwise, there is no menu area.
        return IsAlwaysOn() && TryActiveMonitorRect(out x, out y, out w, out h);
    }

    private static bool TryActiveMonitorRect(out int x, out int y, out int w, out int h)
    {
        x = 0; y = 0; w = 0; h = 0;
        nint fg = FpsGameProbe.ForegroundHwnd();
        // The cached monitor is refreshed when a foreign, non-overlay window is foreground (or its
        // pid lookup fails), or when none is cached. While the overlay or this app is foreground,
        // the last monitor stays in use. Monitor 1 is the fallback.
        if (fg != nint.Zero && !IsOverlayHwnd(fg) &&
            (GetWindowThreadProcessId(fg, out uint pid) == 0 || (int)pid != Environment.ProcessId) || !_autoMonitor.HasValue)
            _autoMonitor = TrayDisplayHelper.FromWindow(fg) ?? TrayDisplayHelper.GetMonitor(1);
        var m = _autoMonitor;
        if (m == null) return false;
        // Width and height are clamped to at least 1.
        x = m.Value.Bounds.X; y = m.Value.Bounds.Y; w = Math.Max(1, m.Value.Bounds.Width); h = Math.Max(1, m.Value.Bounds.Height);
        return true;
    }

    private static void ShowDim()
    {
        try
        {
            if (!FpsGameProbe.TryGetGameClient(_gameHwnd, out int x, out int y, out int w, out int h))
            {
                _dim?.Hide();
                _dimX = int.MinValue;
                return;
            }
            // Retints only when the dim is hidden or the game rect differs from the cached
            // _dimX.._dimH values.
            bool same = _dim != null && _dim.IsShown &&
                _dimX == x && _dimY == y && _dimW == w && _dimH == h;
            _dim ??= new OverlayLayeredSurface("dim");
            _dim.OnRightClick ??= ShowModulesMenu;
            if (!same)
                _dim.PlaceTint(x, y, w, h, 100);
            bool wantsInput = WantsMenuFocus() && !ProSeekRunner.IsRunning;
            // Equality means the click mode is wrong: with input wanted and clicks passing
            // through, the dim switches to catching clicks and calling OnDimClick.
            if (_dim.PassesClicks == wantsInput)
                _dim.SetClickThrough(!wantsInput, wantsInput ? OnDimClick : null);
            _dimX = x; _dimY = y; _dimW = w; _dimH = h;
            KeepDimBehindOverlay();
        }
        catch { }
    }

    private static void OnDimClick()
    {
        if (_menuOpen && WantsMenuFocus() && !ProSeekRunner.IsRunning)
            TakeMenuInput();
        KeepDimBehindOverlay();
    }

    private static void DismissMenu()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(DismissMenu);
            return;
        }
        // Records whether anything was open, so AfterMenuClosed runs only when there was something
        // to close.
        bool was = _menuOpen || _panes.Count > 0 || _bar != null;
        if (_panes.Count > 0) RememberLayout();
        // Web panes: pinned ones stay visible, the rest are hidden instead of closed.
        foreach (string id in _panes.Keys.Where(OverlayWebPrefs.IsOverlay).ToArray())
        {
            OverlayMenuWindow pw = _panes[id];
            _panes.Remove(id);
            bool pin = OverlayWebPrefs.Window(id).Pinned;
            if (pin) _webPins[id] = pw; else _webAway[id] = pw;
            try
            {
                if (pin) pw.SetWebPinned(true);
                else pw.HideAway();
            }
            catch (Exception ex) { CrashProbe.Fail("OverlayHud.WebPin", ex); }
        }

        // _panes and _bar are cleared before dismissing, so the resulting close notices no longer
        // find these windows in NotifyPaneClosed and do not redo layout or bar marks.
        OverlayMenuWindow[] open = _panes.Values.ToArray();
        _panes.Clear();
        OverlayMenuBarWindow bar = _bar;
        _bar = null;
        foreach (OverlayMenuWindow pane in open)
        {
            try { pane.SafeDismiss(); } catch { }
        }
        try { bar?.SafeDismiss(); } catch { }
        HideStrip();
        if (!was) return;
        AfterMenuClosed();
    }
}
