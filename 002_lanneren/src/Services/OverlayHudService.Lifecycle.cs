/*
 * Runs the overlay HUD's lifecycle: the static constructor fills all shared state and subscribes
 * to three prefs Changed events, and Start, Stop and ApplyEnabled switch the overlay on and off.
 * ApplyEnabled is the central re-sync: it updates every module, rebinds hotkeys, records a
 * settings signature, and then either hides the surfaces or places, paints and starts the move
 * hook and tick. Public entry points and hotkey callbacks first check UiDispatcher and re-post
 * themselves when called off the UI thread, so the core methods always run there. Modules are
 * switched by short string ids that map onto App settings or static prefs classes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.Windows;

namespace lanneren.Services;

public static partial class OverlayHudService
{
    /// <summary>Small menu by the FPS hint: hide the hint or jump to the overlay settings.</summary>
    static void ShowFpsHintMenu(int sx, int sy, App app)
    {
        // A new flyout is built on every call and shown at the screen point sx, sy.
        var menu = new MenuFlyout();
        var show = new MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_hint_hide", "Hide hint"),
            Icon = new FontIcon { Glyph = "\uED1A" }
        };
        show.Click += (_, _) =>
        {
            // Hiding records the dismissal on the app, clears the cached hint so the next paint
            // draws none, and repaints at once.
            app.OverlayHintDismissed = true;
            _fpsHudHint = null;
            PlaceAndPaint();
        };
        UiCursor.Hand(show);
        menu.Items.Add(show);
        menu.Items.Add(new MenuFlyoutSeparator());
        // This item is disabled and set in a smaller font, so it works as a caption rather than a
        // command.
        menu.Items.Add(new MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_keys_back_hint", "Turn them back on in overlay settings."),
            IsEnabled = false,
            FontSize = 11
        });
        var set = new MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_menu_set_tab", "Overlay settings"),
            Icon = new FontIcon { Glyph = "\uE713" }
        };
        // Opens the pane whose id is "set".
        set.Click += (_, _) => OpenPane("set");
        UiCursor.Hand(set);
        menu.Items.Add(set);
        ShowMenuInGame(menu, sx, sy);
    }

    /// <summary>
    /// Maps a module id to the flag that stores it: fps and xh are read from App settings and the
    /// rest from static prefs classes. An unknown id or a missing App gives false.
    /// </summary>
    static bool ModuleOn(string id)
    {
        var app = Microsoft.UI.Xaml.Application.Current as App;
        if (app == null) return false;
        switch (id)
        {
            case "fps": return app.OverlayShowFps;
            case "oc": return OverlayModulePrefs.Oc;
            case "xh": return app.OverlayCrosshair;
            case "seek": return OverlayModulePrefs.Seek;
            case "sens": return OverlayModulePrefs.Sens;
            case "mpro": return OverlayManualProPrefs.Enabled;
            case "pins": return OverlayPinPrefs.Enabled;
            case "web": return OverlayModulePrefs.Web;
            case "mixer": return OverlayModulePrefs.Mixer;
            case "music": return OverlayMusicPrefs.Enabled;
            case "input": return OverlayInputPrefs.Enabled;
            case "thermal": return OverlayThermalPrefs.Enabled;
            case "friends": return OverlayFriendsPrefs.Enabled;
            case "prostatus": return OverlayProStatusPrefs.Enabled;
            case "pad": return OverlayPadPrefs.Enabled;
        }
        return false;
    }

    /// <summary>Flips one module from its button; manual PRO also drops its hold when switched off.</summary>
    static void SetModule(string id, bool on)
    {
        var app = Microsoft.UI.Xaml.Application.Current as App;
        if (app == null) return;
        switch (id)
        {
            // fps and xh are saved through SettingUse on the App, and fps also raises
            // NotifyHudMeasureUiChanged. Every other id writes straight to its prefs class.
            case "fps": app.SettingUse("OverlayShowFps", on); app.NotifyHudMeasureUiChanged(); break;
            case "oc": OverlayModulePrefs.Oc = on; break;
            case "xh": app.SettingUse("OverlayCrosshair", on); break;
            case "seek": OverlayModulePrefs.Seek = on; break;
            case "sens": OverlayModulePrefs.Sens = on; break;
            case "mpro":
                OverlayManualProPrefs.Enabled = on;
                // Switching manual PRO off also releases its hold. The null-conditional call skips
                // this when optimizeProApp is absent, and only the pref is cleared.
                if (!on) app.optimizeProApp?.SetManualHold(false);
                break;
            case "pins": OverlayPinPrefs.Enabled = on; break;
            case "web": OverlayModulePrefs.Web = on; break;
            case "mixer": OverlayModulePrefs.Mixer = on; break;
            case "music": OverlayMusicPrefs.Enabled = on; break;
            case "input": OverlayInputPrefs.Enabled = on; break;
            case "thermal": OverlayThermalPrefs.Enabled = on; break;
            case "friends": OverlayFriendsPrefs.Enabled = on; break;
            case "prostatus": OverlayProStatusPrefs.Enabled = on; break;
            case "pad": OverlayPadPrefs.Enabled = on; break;
        }
        // After the flag changes, all modules are re-synced and the docks follow. A newly enabled
        // chip is brought into view in the bar, and the look is repainted. An unknown id changes
        // no flag but still runs these steps.
        ApplyEnabled();
        SyncModuleDocks();
        if (on) RevealInBar(id);
        RefreshLook();
    }

    /// <summary>Opens a module's pane from the menu and brings its chip into view.</summary>
    static void OpenFromMenu(string pane)
    {
        OpenPane(pane);
        RevealInBar(pane);
    }

    /// <summary>Bring a module's button chip into view.</summary>
    static void RevealInBar(string pane)
    {
        // Any exception from Reveal is swallowed, so a bar that is missing or not ready cannot
        // break SetModule or OpenFromMenu.
        try { _bar?.Reveal(pane); } catch { }
    }

    /// <summary>Switches a chip's module off.</summary>
    static void DisableChip(string pane)
    {
        // Only chip-backed modules are handled here. The ids fps, oc, xh, seek, sens, web and
        // mixer fall through unchanged but still trigger the re-sync below.
        switch (pane)
        {
            case "mpro":
                OverlayManualProPrefs.Enabled = false;
                (Microsoft.UI.Xaml.Application.Current as App)?.optimizeProApp?.SetManualHold(false);
                break;
            case "pins": OverlayPinPrefs.Enabled = false; break;
            case "thermal": OverlayThermalPrefs.Enabled = false; break;
            case "friends": OverlayFriendsPrefs.Enabled = false; break;
            case "music": OverlayMusicPrefs.Enabled = false; break;
            case "input": OverlayInputPrefs.Enabled = false; break;
            case "prostatus": OverlayProStatusPrefs.Enabled = false; break;
            case "pad": OverlayPadPrefs.Enabled = false; break;
        }
        ApplyEnabled();
        SyncModuleDocks();
    }

    /// <summary>
    /// Runs once, before the class is first used: it gives every shared field its starting value
    /// and then wires the prefs Changed handlers.
    /// </summary>
    static OverlayHudService()
    {
        // Each character is the XOR of two constants, and the unchecked cast to char keeps only
        // the low 16 bits.
        LayoutKey = new string(new[]
        {
            unchecked((char)(1489772423u ^ 1489772488u)),
            unchecked((char)(1040519048u ^ 1040519166u)),
            unchecked((char)(104940589u ^ 104940616u)),
            unchecked((char)(1713495540u ^ 1713495430u)),
            unchecked((char)(1162569088u ^ 1162569196u)),
            unchecked((char)(1299139283u ^ 1299139250u)),
            unchecked((char)(777088699u ^ 777088706u)),
            unchecked((char)(327008882u ^ 327008829u)),
            unchecked((char)(2114706602u ^ 2114706650u)),
            unchecked((char)(1651976731u ^ 1651976830u)),
            unchecked((char)(38364516u ^ 38364426u)),
            unchecked((char)(9030039u ^ 9030087u)),
            unchecked((char)(2025050891u ^ 2025050986u)),
            unchecked((char)(1891547307u ^ 1891547333u)),
            unchecked((char)(1002243236u ^ 1002243265u)),
            unchecked((char)(993241166u ^ 993241149u))
        });
        // Each tuple holds a short item id, the App setting name, a language key and the fallback
        // text, in that order.
        HudItems = new[]
        {
            ("fps", "OverlayShowFps", "overlay_show_fps", "Show FPS"),
            ("avg", "OverlayShowAvg", "overlay_show_avg", "Show average FPS"),
            ("ms", "OverlayShowMs", "overlay_show_ms", "Average ms"),
            ("cpu", "OverlayShowCpu", "overlay_show_cpu", "Show CPU"),
            ("ram", "OverlayShowRam", "overlay_show_ram", "Show RAM"),
            ("gpu", "OverlayShowGpu", "overlay_show_gpu", "Show GPU"),
            ("clocks", "OverlayShowClocks", "overlay_show_clocks", "CPU and GPU clock"),
            ("hz", "OverlayShowHz", "overlay_show_hz", "Monitor refresh rate"),
            ("graph", "OverlayShowFrameGraph", "overlay_show_frame_graph", "Frame time graph"),
            ("chart", "OverlayShowChart", "overlay_show_chart", "Show chart"),
            ("session", "OverlayShowSession", "overlay_show_session", "Show PRO session")
        };
        // Sync guards the _started flag read and written by Start and Stop.
        Sync = new object();
        _presetKeys = new List<OverlayHotkey>();
        // int.MinValue marks a position that has not been laid out yet, so the first real
        // coordinate always compares unequal.
        _laidHudX = int.MinValue;
        _laidHudY = int.MinValue;
        _hudStamp = "";
        _xhStamp = "";
        _followGx = int.MinValue;
        MoveProc = OnGameMove;
        // Pane ids are matched with ordinal, case-sensitive comparison.
        _panes = new Dictionary<string, OverlayMenuWindow>(StringComparer.Ordinal);
        _lastPanes = new List<string>();
        _webPins = new Dictionary<string, OverlayMenuWindow>(StringComparer.Ordinal);
        _webAway = new Dictionary<string, OverlayMenuWindow>(StringComparer.Ordinal);
        HudFade = new ChipFade(() => _hud, HudAlpha, () => _menuOpen);
        _noticeBody = "";
        LimitNote = "";
        // "\0" differs from the empty string that WatchSig returns when there is no App, so the
        // first comparison in SyncFromLicense cannot match by accident.
        _sig = "\0";
        _frontPane = "";
        _dimX = int.MinValue;
        _shiftLock = new object();
        _glideMilli = 1000;
        _glideTargetMilli = 1000;
        _glideGx = int.MinValue;
        _glideParked = true;
        _glidePeriod = 250;
        _moves = new StagedMove[12];
        _moduleGame = "\0";
        // ChipFade gets lambdas rather than values, so each call reads the current _friends
        // surface and edit flag instead of the values they held at construction.
        _friendsFade = new ChipFade(() => _friends, FriendsAlpha, () => _friendsEdit);
        _friendsStamp = "";
        _friendsResize = new OverlayChipResize();
        _ignoreRev = -1;
        _benchRects = new List<WinRect>();
        _benchPids = new Dictionary<uint, bool>();
        _benchEnum = CollectBenchWindow;
        // Each InputPanel receives a getter and a setter for its surface field, so it can read and
        // replace _input or _inputMouse itself. The final flag is true for the keys panel and
        // false for the mouse panel.
        _keysPanel = new InputPanel(() => _input, s => _input = s, "inputdisp", OverlayInputPrefs.Drag, true);
        _mousePanel = new InputPanel(() => _inputMouse, s => _inputMouse = s, "inputmouse", OverlayInputPrefs.MouseDrag, false);
        _inputWatched = -1;
        // Process names in PinShell are matched regardless of case.
        PinShell = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "explorer", "dwm", "SearchHost", "SearchApp", "ShellExperienceHost", "StartMenuExperienceHost",
            "TextInputHost", "LockApp", "ShellHost", "ApplicationFrameHost", "SystemSettings", "Widgets",
            "lanneren", "LogonUI", "consent", "csrss", "winlogon"
        };
        _manualProStamp = "";
        _manualProResize = new OverlayChipResize();
        _manualProFade = new ChipFade(() => _manualPro, ManualProAlpha, () => _manualProEdit);
        // DateTime.MinValue lies before any real time, so no manual PRO session or badge flash
        // counts as active at start.
        _manualProSince = DateTime.MinValue;
        _badgeFlashUntil = DateTime.MinValue;
        _desk = new Dictionary<string, OverlayLayeredSurface>();
        _deskStamp = new Dictionary<string, string>();
        _musicKeys = new List<OverlayHotkey>();
        _musicStamp = "";
        _musicScale = 100;
        _musicHot = "";
        _musicPress = "";
        _musicResize = new OverlayChipResize();
        _musicFade = new ChipFade(() => _music, MusicAlpha, () => _musicEdit);
        _padResize = new OverlayChipResize();
        _padFade = new ChipFade(() => _pad, InputAlpha, () => _inputEdit);
        _padStamp = "";
        _pins = new Dictionary<string, OverlayLayeredSurface>();
        _pinStamps = new Dictionary<string, string>();
        _pinImages = new Dictionary<string, (string, System.Drawing.Bitmap)>();
        _pinKeys = new List<OverlayHotkey>();
        _pinDragId = "";
        _pinResizeId = "";
        ThermalLinger = TimeSpan.FromSeconds(10);
        _thermalFade = new ChipFade(() => _thermal, ThermalAlpha, () => _thermalEdit);
        _thermalStamp = "";
        _thermalResize = new OverlayChipResize();
        ProStatusFlash = TimeSpan.FromSeconds(6);
        _proStatusStamp = "";
        _proStatusResize = new OverlayChipResize();
        _proStatusFade = new ChipFade(() => _proStatus, ProStatusAlpha, () => _proStatusEdit);
        // Each handler queues its work on UiDispatcher instead of running it inline, and swallows
        // any exception from Enqueue so that raising the event is never interrupted.
        OverlayModuleIgnore.Changed += () =>
        {
            try
            {
                UiDispatcher.Enqueue(() =>
                {
                    ApplyEnabled();
                    SyncModuleDocks();
                    EnsureManualProDesk();
                }, null);
            }
            catch { }
        };
        // A manual PRO prefs change rebinds all hotkeys, because RebindHotkeys includes
        // BindManualProHotkey, and then refreshes the chip and desk.
        OverlayManualProPrefs.Changed += () =>
        {
            try
            {
                UiDispatcher.Enqueue(() =>
                {
                    RebindHotkeys();
                    RefreshManualPro();
                    EnsureManualProDesk();
                }, null);
            }
            catch { }
        };
        OverlayProStatusPrefs.Changed += () =>
        {
            try
            {
                UiDispatcher.Enqueue(() =>
                {
                    ApplyEnabled();
                    RefreshProStatus();
                }, null);
            }
            catch { }
        };
    }

    /// <summary>
    /// True only after ApplyEnabled found the HUD setting on and IsPro true, or after
    /// ShowHudOnlyCore forced it on.
    /// </summary>
    public static bool HudVisible => _hudOn;

    public static void Start()
    {
        // Only the test and set of _started run under the lock. A second Start just re-applies the
        // settings and returns.
        lock (Sync)
        {
            if (_started)
            {
                ApplyEnabled();
                return;
            }
            _started = true;
        }
        // A login, logout or licence refresh after the start re-applies the HUD through SyncFromLicense.
        if (!_licenceHooked && Microsoft.UI.Xaml.Application.Current is App app)
        {
            // Stop never clears _licenceHooked, so a later Start does not attach a second
            // LicenseUiChanged handler.
            _licenceHooked = true;
            app.LicenseUiChanged += (_, _) => SyncFromLicense();
        }
        ApplyEnabled();
    }

    public static void Stop()
    {
        // On the UI thread StopOnUi runs at once. Otherwise it is queued, but only when the
        // service was started. _started is cleared afterwards in both cases.
        if (UiDispatcher.TryCheckAccess()) StopOnUi();
        else if (_started) UiDispatcher.Enqueue(StopOnUi, null);
        lock (Sync)
        {
            _started = false;
        }
    }

    static void SyncBrowser()
    {
        // The Changed handler is attached once. Each later change re-applies the browser server
        // and refreshes music on the UI thread.
        if (!_browserHooked)
        {
            _browserHooked = true;
            OverlayBrowserPrefs.Changed += () => UiDispatcher.Enqueue(() =>
            {
                OverlayBrowserServer.Apply();
                OnMusicChanged();
            }, null);
        }
        OverlayBrowserServer.Apply();
    }

    public static void ApplyEnabled()
    {
        // Re-posts itself when called off the UI thread, so all the syncing below runs on the UI
        // thread.
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(ApplyEnabled, null);
            return;
        }
        // Module syncing and the hotkey rebind happen before the HUD flags are set, so they run
        // even when the surfaces end up hidden.
        SyncMusic();
        SyncInput();
        SyncThermal();
        SyncFriends();
        SyncPins();
        RebindHotkeys();
        SyncBrowser();
        if (!_modulesHooked)
        {
            _modulesHooked = true;
            OverlayModulePrefs.Changed += SyncModuleDocks;
        }
        SyncModuleDocks();
        // _sig records the inputs of this pass, so SyncFromLicense can skip a later call when
        // nothing has changed.
        _hudOn = IsHudSettingOn() && IsPro();
        _xhArmed = WantsCrosshair();
        _sig = WatchSig();
        // With the HUD setting off, an open menu and the web pin are closed, even if other reasons
        // keep the overlay watching.
        if (!IsHudSettingOn())
        {
            DismissMenu();
            DropWebPin();
        }
        // With nothing to watch, no menu open and no notice-only display, the surface is hidden
        // and the method returns before the hook and tick are set up.
        if (!WantsWatch() && !_menuOpen && !_noticeOnly)
        {
            HideSurface();
            return;
        }
        WarmSurfaces();
        PlaceAndPaint();
        EnsureMoveHook();
        // ShowHudOnlyCore passes 1000 here instead of 250.
        EnsureTick(250);
    }

    internal static void SyncFromLicense()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            try { UiDispatcher.Enqueue(SyncFromLicense, null); } catch { }
            return;
        }
        // Skips the re-apply when the signature is unchanged and whether a tick exists already
        // matches WantsWatch. For example, a licence refresh that leaves PRO access and every
        // overlay setting as they were does nothing.
        if (WatchSig() == _sig && (_tick != null) == WantsWatch()) return;
        ApplyEnabled();
    }

    static string WatchSig()
    {
        var app = Microsoft.UI.Xaml.Application.Current as App;
        if (app == null) return "";
        return string.Join('\u001F', new[]
        {
            app.HasProCatalogAccess() ? "1" : "0",
            app.OverlayHudEnabled ? "1" : "0",
            app.OverlayCrosshair ? "1" : "0",
            app.OverlayXhShown ? "1" : "0",
            app.OverlayHudHotkey ?? "",
            app.OverlayXhHotkey ?? "",
            app.OverlayAlwaysOn ? "1" : "0",
            app.OverlayAlwaysFollow ? "1" : "0",
            app.OverlayAlwaysScreen ?? "",
            app.OverlayAlwaysScreenIndex.ToString()
        });
    }

    public static void PauseHotkeys(bool pause)
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(() => PauseHotkeys(pause), null);
            return;
        }
        // Pausing disposes every hotkey. Resuming builds them again from the current settings
        // instead of restoring the old objects.
        if (pause)
        {
            DisposeHotkeys();
            return;
        }
        RebindHotkeys();
    }

    public static void RebindHotkeys()
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            UiDispatcher.Enqueue(RebindHotkeys, null);
            return;
        }
        // Every call starts from nothing, so a changed combo replaces its old registration instead
        // of adding a second one.
        DisposeHotkeys();
        var app = Microsoft.UI.Xaml.Application.Current as App;
        if (app == null) return;
        if (IsHudSettingOn())
            _hudHotkey = OverlayHotkeyCombo.Start("LanneRen.OverlayHotkey", 83, app.OverlayHudHotkey, "Alt+I", OnHudHotkey);
        // The three crosshair hotkeys are bound only while the crosshair setting is on. The HUD
        // hotkey depends only on the HUD setting.
        if (app.OverlayCrosshair)
        {
            _xhHotkey = OverlayHotkeyCombo.Start("LanneRen.XhHotkey", 84, app.OverlayXhHotkey, "Alt+C", OnXhHotkey);
            _xhOnHotkey = OverlayHotkeyCombo.Start("LanneRen.XhOnHotkey", 85, OverlayKeyPrefs.XhOn, "-", () => OnXhSet(true));
            _xhOffHotkey = OverlayHotkeyCombo.Start("LanneRen.XhOffHotkey", 86, OverlayKeyPrefs.XhOff, "-", () => OnXhSet(false));
        }
        BindPresetHotkeys(app);
        BindMusicHotkeys();
        BindPinHotkeys();
        BindManualProHotkey();
        EnsureManualProDesk();
    }

    static void BindPresetHotkeys(App app)
    {
        // Preset hotkeys need both the crosshair and PRO. At most 24 are bound, named XhBind0
        // upwards and given ids 97 upwards.
        if (!app.OverlayCrosshair || !IsPro()) return;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int count = 0;
        foreach (OverlayXhPreset preset in OverlayXhPresetStore.All())
        {
            // A preset whose hotkey does not parse is skipped without using a slot. Once count
            // reaches 24, every remaining preset is skipped.
            if (count >= 24 || !OverlayHotkeyCombo.TryParse(preset.Hotkey, out _, out _)) continue;
            string shown = OverlayHotkeyCombo.Display(preset.Hotkey, preset.Hotkey);
            // Duplicates are judged by display text, ignoring case, so when two presets show the
            // same combo only the first is bound.
            if (!seen.Add(shown)) continue;
            // The id is copied into a local so each hotkey callback applies its own preset.
            string id = preset.Id;
            var key = OverlayHotkeyCombo.Start("LanneRen.XhBind" + count.ToString(CultureInfo.InvariantCulture), 97 + count, preset.Hotkey, preset.Hotkey, () => ApplyPresetHotkey(id));
            // count rises even when Start returns null. If slot 0 fails, for example, the next
            // preset still gets XhBind1 and id 98.
            if (key != null) _presetKeys.Add(key);
            count++;
        }
    }

    static void ApplyPresetHotkey(string id)
    {
        // The hotkey fires on its own thread; the apply and the pages' AppliedFromHotkey handlers run on the UI thread.
        if (!UiDispatcher.TryCheckAccess()) { UiDispatcher.Enqueue(() => ApplyPresetHotkey(id), null); return; }
        var app = Microsoft.UI.Xaml.Application.Current as App;
        if (app == null || !IsPro() || !app.OverlayCrosshair) return;
        // Nothing changes when the preset cannot be applied.
        if (!OverlayXhPresetStore.TryApply(app, id)) return;
        // Applying a preset shows the crosshair if it was hidden: the flag is saved and the
        // crosshair is armed so the next repaint draws it.
        if (!app.OverlayXhShown)
        {
            OverlayPrefs.SaveBool(app, "OverlayXhShown", true);
            _xhArmed = true;
        }
        RefreshLook();
        // Listeners are notified after the repaint, on the UI thread.
        OverlayXhPresetStore.NotifyApplied();
    }

    public static void OpenMenuFromApp()
    {
        if (UiDispatcher.TryCheckAccess())
        {
            OpenMenuFromAppCore();
            return;
        }
        UiDispatcher.Enqueue(OpenMenuFromAppCore, null);
    }

    static void OpenMenuFromAppCore()
    {
        // Does nothing without PRO and the HUD setting. Otherwise it opens a closed menu, gives
        // input to an open menu that wants focus, or else repaints the open menu.
        if (!IsPro() || !IsHudSettingOn()) return;
        if (!_menuOpen)
        {
            OpenMenu();
            return;
        }
        if (WantsMenuFocus())
        {
            TakeMenuInput();
            return;
        }
        PlaceAndPaint();
    }

    public static void ShowHudOnly()
    {
        if (UiDispatcher.TryCheckAccess())
        {
            ShowHudOnlyCore();
            return;
        }
        UiDispatcher.Enqueue(ShowHudOnlyCore, null);
    }

    static void ShowHudOnlyCore()
    {
        // Forces the HUD on even if ApplyEnabled left it off. It also closes any open menu and
        // leaves notice-only mode.
        if (!IsPro() || !IsHudSettingOn()) return;
        if (_menuOpen) DismissMenu();
        _hudOn = true;
        _noticeOnly = false;
        PlaceAndPaint();
        EnsureTick(1000);
    }

    public static void ToggleFromUi()
    {
        if (UiDispatcher.TryCheckAccess())
        {
            ToggleHud();
            return;
        }
        UiDispatcher.Enqueue(ToggleHud, null);
    }

    public static void OpenSeek()
    {
        if (UiDispatcher.TryCheckAccess())
        {
            OpenSeekCore();
            return;
        }
        UiDispatcher.Enqueue(OpenSeekCore, null);
    }

    static void OpenSeekCore()
    {
        if (!IsPro()) return;
        var app = Microsoft.UI.Xaml.Application.Current as App;
        if (app == null) return;
        // The HUD setting is switched on and re-applied first, so the menu can open. The seek pane
        // is opened only if it is not already among the open panes.
        if (!app.OverlayHudEnabled)
        {
            app.SettingUse("OverlayHudEnabled", true);
            ApplyEnabled();
        }
        if (!_menuOpen) OpenMenu();
        if (!_panes.ContainsKey("seek")) OpenPane("seek");
    }

    public static void ToggleCrosshairFromUi()
    {
        if (UiDispatcher.TryCheckAccess())
        {
            ToggleXh();
            return;
        }
        UiDispatcher.Enqueue(ToggleXh, null);
    }

    static void DisposeHotkeys()
    {
        // Each dispose is wrapped on its own so that one failure cannot stop the rest. Every field
        // is nulled even when its dispose throws.
        try { _hudHotkey?.Dispose(); } catch { }
        _hudHotkey = null;
        try { _xhHotkey?.Dispose(); } catch { }
        _xhHotkey = null;
        try { _xhOnHotkey?.Dispose(); } catch { }
        _xhOnHotkey = null;
        try { _xhOffHotkey?.Dispose(); } catch { }
        _xhOffHotkey = null;
        foreach (var key in _presetKeys)
        {
            try { key.Dispose(); } catch { }
        }
        _presetKeys.Clear();
        DisposeMusicHotkeys();
        DisposePinHotkeys();
        DisposeManualProHotkey();
    }

    /// <summary>
    /// Hotkey callbacks can arrive off the UI thread, so the toggle is queued in that case.
    /// </summary>
    static void OnHudHotkey()
    {
        if (UiDispatcher.TryCheckAccess())
        {
            ToggleHud();
            return;
        }
        UiDispatcher.Enqueue(ToggleHud, null);
    }

    static void OnXhHotkey()
    {
        if (UiDispatcher.TryCheckAccess())
        {
            ToggleXh();
            return;
        }
        UiDispatcher.Enqueue(ToggleXh, null);
    }
}
