/*
 * Holds the overlay's shared static state and builds the right-click menus shown over a running
 * game. A surface mouse handler (OnHudMouse, OnKeysMouse) or a chip or module request picks a
 * Show*Menu method. That method fills a MenuFlyout and passes it to ShowMenuInGame, which shows it
 * through the menu bar window and keeps it inside the game's rect when TryTargetRect finds one.
 * Each menu does nothing unless _bar exists, and the chip, modules and HUD paths also need
 * _menuOpen. Clicking an item writes a setting or calls another member of the class to apply it or
 * open a tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using Windows.Foundation;
using Windows.Graphics;

namespace lanneren.Services;

/// <summary>
/// Toggles the overlay from anywhere in Windows while a game is in the foreground.
/// </summary>
public static partial class OverlayHudService
{
    /// <summary>
    /// One row per HUD box. Key is what OverlayLayeredSurface.HudKeyAt returns for a click on that
    /// box, and Setting is the App property name that HudItemOn reads and SetAndApplyHudItem
    /// writes. Label is the localisation key, and Default is the text used when that key has no
    /// translation. The row order sets the order of the toggles in ShowHudMenu.
    /// </summary>
    private static readonly (string Key, string Setting, string Label, string Default)[] HudItems =
    [
        ("fps", "OverlayShowFps", "overlay_overview_q_fps", "FPS"),
        ("avg", "OverlayShowAvg", "overlay_hud_avg", "1% + 0.1%"),
        ("ms", "OverlayShowMs", "overlay_hud_ms", "Frame time"),
        ("cpu", "OverlayShowCpu", "overlay_hud_cpu", "CPU temp"),
        ("gpu", "OverlayShowGpu", "overlay_hud_gpu", "GPU temp"),
        ("ram", "OverlayShowRam", "overlay_hud_ram", "RAM"),
        ("hz", "OverlayShowHz", "overlay_hud_refresh", "Refresh rate"),
    ];
    private static readonly object Sync = new();

    private static OverlayHotkey _hudHotkey;
    private static OverlayHotkey _xhHotkey;
    /// <summary>Optional separate crosshair on / off keys.</summary>
    private static OverlayHotkey _xhOnHotkey;
    private static OverlayHotkey _xhOffHotkey;
    private static readonly List<OverlayHotkey> _presetKeys = [];
    private static OverlayLayeredSurface _hud;
    private static OverlayLayeredSurface _keys;
    private static OverlayLayeredSurface _xh;     // crosshair
    private static nint _gameHwnd;        // the window we follow, so we can drop when it leaves
    private static nint _moveHook;        // WinEvent hook: game moved/resized
    private static nint _fgHook;          // WinEvent hook: foreground changed
    private static int _laidHudW, _laidHudH;
    // -9999 = nothing settled yet.
    private static int _laidHudX = -9999, _laidHudY = -9999;
    private static int _lookRev;
    private static string _hudStamp;
    private static string _xhStamp;   // what the crosshair last rendered
    private static int _laidKeysW, _laidKeysH;
    private static int _laidKeysX = -9999, _laidKeysY = -9999;
    private static DateTime _keysUntilUtc;
    private static bool _keysIntroArmed;
    private static bool _keysClockLive;
    private static bool _keysIntroPlayed;
    private static bool _introHeavyQueued;
    private static Timer _keysTimer;
    private static int _keysTimerOn;
    private static int _laidXh;
    /// <summary>The game rect we are following.</summary>
    private static int _followGw, _followGh, _followGx, _followGy;
    /// <summary>True while we are moving our own window, so the move events we cause are ignored.</summary>
    private static bool _inFollow;
    /// <summary>
    /// The native hook keeps only a function pointer to this delegate. Holding it in a static
    /// readonly field keeps it reachable, so the garbage collector cannot free it while the hook is
    /// live.
    /// </summary>
    private static readonly WinEventProc MoveProc = OnGameMoved;

    /// <summary>The open floating panes, by pane key — several can be up at once.</summary>
    private static readonly Dictionary<string, OverlayMenuWindow> _panes = [];
    /// <summary>The panes open when the menu was last closed, in the order they were opened.</summary>
    private static readonly List<string> _lastPanes = [];

    private static OverlayMenuBarWindow _bar;
    /// <summary>One floating website window per URL, so several sites can sit over the game at once.</summary>
    private static readonly Dictionary<string, OverlayMenuWindow> _webPins = [];
    /// <summary>Pinned sites dropped out of the game, held here until they come back.</summary>
    private static readonly Dictionary<string, OverlayMenuWindow> _webAway = [];
    private static OverlayLayeredSurface _dim;
    private static OverlayLayeredSurface _xhPreview;
    /// <summary>
    /// The crosshair live preview plus the Studio editor are open, so the game's own
    /// crosshair is hidden for a clean canvas. Cleared to restore it.
    /// </summary>
    private static bool _xhStudio;
    private static DispatcherQueueTimer _tick;
    private static DispatcherQueueTimer _noticeHide;
    private static readonly ChipFade HudFade;
    private static int _tickMs;
    private static bool _hudOn;
    private static bool _xhArmed;            // one press at a time
    private static bool _menuOpen;
    private static bool _noticeOnly;
    private static string _noticeBody;
    internal static string LimitNote;
    private static bool _started;
    private static bool _browserHooked;
    private static string _sig;       // what the tracking below last decided
    private static OverlayTaskStripWindow _strip;
    /// <summary> The pane that should sit on top, or null to put the menu bar back on top.</summary>
    private static string _frontPane;
    private static bool _modulesHooked;
    private static bool _licenceHooked;
    private static TrayDisplayHelper.MonitorInfo? _autoMonitor;
    // Screen-space rect the dim surface is currently bounding.
    private static int _dimX, _dimY, _dimW, _dimH;

    private static int _stackPosted, _followPosted;

    private static readonly object _shiftLock = new();

    // The glide.
    private static Timer _glideTimer;
    private static int _glideMilli;
    private static int _glideTargetMilli;
    private static int _glideGx;
    private static int _glideGy;
    private static long _glideStillAt;
    private static bool _glideParked;       // already settled on the current target — no work to do
    private static int _glideReveal;

    private static int _glideUiPosted;
    private static int _glidePeriod;        // the timer's current period — set only when it must change

    private static readonly StagedMove[] _moves = new StagedMove[32];
    private static int _moveCount;
    private static bool _followDirty;

    private static bool _seatOnGame;
    // The last game the module blocklist was cut for.
    private static string _moduleGame;

    // --- SetWinEventHook plumbing ---------------------------------------------------
    private const uint EventObjectLocationChange = 0x800B;
    /// <summary>
    /// EVENT_SYSTEM_FOREGROUND fires when a different window becomes the foreground window, and is
    /// used alongside EVENT_OBJECT_LOCATIONCHANGE (0x800B) for moves and resizes.
    /// </summary>
    private const uint EventSystemForeground = 0x0003;
    /// <summary>
    /// GW_HWNDPREV: GetWindow returns the window directly above the given one in z-order.
    /// </summary>
    private const uint GwHwndPrev = 3;
    /// <summary>
    /// WINEVENT_OUTOFCONTEXT runs the callback in this process, on the thread that set the hook, so
    /// that thread has to pump messages for events to arrive.
    /// </summary>
    private const uint WinEventOutOfContext = 0x0000;
    /// <summary>
    /// WINEVENT_SKIPOWNPROCESS drops events raised by this process's own windows, so moving an
    /// overlay surface does not report back as a game move.
    /// </summary>
    private const uint WinEventSkipOwnProcess = 0x0002;
    /// <summary>
    /// GA_ROOT: GetAncestor walks up to the top-level window that owns a child handle.
    /// </summary>
    private const uint GaRoot = 2;
    /// <summary>
    /// With these flags SetWindowPos ignores cx, cy and hWndInsertAfter and only changes the
    /// position.
    /// </summary>
    private const uint SwpMoveOnly = 0x0001 | 0x0004 | 0x0010; // SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE

    /// <summary>
    /// A fade lasts 150 ms, so at the 16 ms frame step it takes about 150 / 16 ≈ 9–10 ticks.
    /// </summary>
    private const double FadeMs = 150d;
    private const int FadeFrameMs = 16;
    private const int FadeIdleMs = 60;
    private static List<ChipFade> _fadeList;
    private static DispatcherQueueTimer _fadeTimer;
    private static long _fadeLastTick;
    private static bool _fadeMoving;

    private static OverlayLayeredSurface _friends;
    private static readonly ChipFade _friendsFade;
    private static string _friendsStamp;
    private static int _laidFriendsW, _laidFriendsH;
    private static bool _friendsOn;
    private static bool _friendsEdit;
    private static bool _friendsHooked;
    private static readonly OverlayChipResize _friendsResize;

    private static nint _ignoreHwnd;
    private static bool _ignoreHit;
    private static int _ignoreRev;
    private static bool _ignoreHooked;

    private static readonly List<WinRect> _benchRects = [];
    private static readonly Dictionary<uint, bool> _benchPids = [];
    private static long _benchAt;
    private static long _benchPidsAt;
    private static readonly EnumWindowsProc _benchEnum;

    private static OverlayLayeredSurface _input;
    private static OverlayLayeredSurface _inputMouse;
    private static readonly InputPanel _keysPanel;
    private static readonly InputPanel _mousePanel;
    private static bool _inputOn;
    private static bool _inputEdit;
    private static bool _inputHooked;
    private static int _inputPending;
    private static int _inputWatched;
    private static DispatcherQueueTimer _inputWheelClear;

    private static string LayoutKey;
    private static bool _layoutLoaded;
    private static bool _layoutHold;
    private static int _liftGx, _liftGy, _liftGw, _liftGh;
    private static readonly HashSet<string> PinShell;

    /// <summary>
    /// Hotkey ids in this class are kept apart: 128–130 for music, 131 for Manual PRO, and 144–145
    /// for pins.
    /// </summary>
    private const int ManualProHotkeyId = 131;
    private static OverlayLayeredSurface _manualPro;
    private static OverlayHotkey _manualProKey;
    private static string _manualProStamp;
    private static bool _manualProEdit;
    private static readonly OverlayChipResize _manualProResize;
    private static readonly ChipFade _manualProFade;
    private static DateTime _manualProSince;
    private static int _holdApply;
    private static int _holdSerial;
    private static int _finishGate;
    private static bool _holdWant;
    private static bool _holdAgain;
    private static DispatcherQueueTimer _holdWait;
    private static DateTime _badgeFlashUntil;

    private static readonly Dictionary<string, OverlayLayeredSurface> _desk = [];
    private static readonly Dictionary<string, string> _deskStamp = [];
    private static DispatcherQueueTimer _deskTimer;

    private const int MusicPlayHotkeyId = 128;
    private const int MusicNextHotkeyId = 129;
    private const int MusicPrevHotkeyId = 130;
    private static OverlayLayeredSurface _music;
    private static readonly List<OverlayHotkey> _musicKeys = [];
    private static DispatcherQueueTimer _musicFlash;
    private static string _musicStamp;
    private static int _laidMusicW, _laidMusicH;
    private static int _musicScale;
    private static bool _musicOn;
    private static int _musicMode;
    private static bool _musicHooked;
    private static bool _musicEdit;
    private static string _musicHot;
    private static string _musicPress;
    private static bool _musicVolumeDrag;
    private static bool _musicSeekDrag;
    private static float _musicSeekFrac;
    private static readonly OverlayChipResize _musicResize;
    private static readonly ChipFade _musicFade;

    private static OverlayLayeredSurface _notify;
    private static DispatcherQueueTimer _notifyTimer;

    private static OverlayLayeredSurface _pad;
    private static readonly OverlayChipResize _padResize;
    private static readonly ChipFade _padFade;
    private static string _padStamp;
    private static int _padW, _padH;
    private static bool _padHooked;
    private static int _padPending;

    private const int PinToggleHotkeyId = 144;
    private const int PinPresetHotkeyId = 145;
    /// <summary>
    /// Pixel step applied per wheel notch when resizing a pin.
    /// </summary>
    private const int PinWheelStep = 2;
    /// <summary>
    /// Win32 system cursor ids for the horizontal and vertical resize arrows (IDC_SIZEWE,
    /// IDC_SIZENS).
    /// </summary>
    private const int PinCursorWe = 32644;
    private const int PinCursorNs = 32645;
    private static readonly Dictionary<string, OverlayLayeredSurface> _pins = [];
    private static readonly Dictionary<string, string> _pinStamps = [];
    private static readonly Dictionary<string, (string File, System.Drawing.Bitmap Bitmap)> _pinImages = [];
    private static readonly List<OverlayHotkey> _pinKeys = [];
    private static bool _pinsOn;
    private static bool _pinsHooked;
    private static bool _pinEdit;
    private static string _pinDragId;
    private static string _pinResizeId;
    private static PinResizeKind _pinResizeKind;
    private static int _pinGrabX, _pinGrabY;
    private static int _pinResizeX, _pinResizeY, _pinResizeW, _pinResizeH;
    private static int _pinPinX, _pinPinY;

    private static readonly TimeSpan ThermalLinger;
    private static OverlayLayeredSurface _thermal;
    private static readonly ChipFade _thermalFade;
    private static string _thermalStamp;
    private static int _laidThermalW, _laidThermalH;
    private static bool _thermalOn;
    private static bool _thermalEdit;
    private static bool _thermalHooked;
    private static readonly OverlayChipResize _thermalResize;

    private static readonly TimeSpan ProStatusFlash;
    private static OverlayLayeredSurface _proStatus;
    private static string _proStatusStamp;
    private static bool _proStatusEdit;
    private static readonly OverlayChipResize _proStatusResize;
    private static readonly ChipFade _proStatusFade;

    private static nint[] _hwndStack;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Returns 0 on failure. A non-zero handle stays live until it is passed to UnhookWinEvent.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc,
        WinEventProc lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hWinEventHook);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint gaFlags);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetWindow(nint hWnd, uint uCmd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out WinRect rect);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// BeginDeferWindowPos, DeferWindowPos and EndDeferWindowPos batch several window moves into
    /// one update. DeferWindowPos can return a new handle that must be used for the next call, and
    /// returns 0 on failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint BeginDeferWindowPos(int count);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint DeferWindowPos(nint pack, nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EndDeferWindowPos(nint pack);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    /// <summary>
    /// Returns the thread id and writes the owning process id to pid.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out HoverPoint point);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    /// <summary>
    /// The chip context menu: settings, the options of the pane it belongs to, and the
    /// module's off switch.
    /// </summary>
    private static void ShowChipMenu(int sx, int sy, string pane, string pinId = null)
    {
        // Returns without showing anything if no menu bar window exists or the overlay menu is
        // closed, so a right click during plain play opens nothing.
        if (_bar == null || !_menuOpen) return;
        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        // Every pane except friends gets a Settings entry, and it always opens the modules tab
        // rather than the pane's own tab.
        if (pane != "friends")
            AddImageMenuItem(flyout, "overlay_chip_settings", "Settings", () => OpenSetTab("modules"));

        // Image pins: keep proportions, hide, and the named presets.
        if (pane == "pins" && pinId != null)
        {
            // Starts checked when the pin has no saved prefs, because the null result of Find
            // falls back to true.
            var aspect = new Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem
            {
                Text = LangExtension.Get("overlay_pins_aspect", "Keep proportions"),
                IsChecked = OverlayPinPrefs.Find(pinId)?.KeepAspect ?? true
            };
            // IsChecked is read when the click fires, after the toggle item has flipped it, so the
            // handler gets the state the user just chose.
            aspect.Click += (_, _) => PinSetKeepAspect(pinId, aspect.IsChecked);
            UiCursor.Hand(aspect);
            flyout.Items.Add(aspect);
            AddImageMenuItem(flyout, "overlay_pin_hide", "Hide image", () => PinHide(pinId));

            // Named presets.
            if (OverlayPinPrefs.Presets.Count > 0)
            {
                // A separator plus a disabled, small, upper-cased item act as the section header
                // for presets.
                flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
                flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
                {
                    Text = LangExtension.Get("overlay_pins_presets", "Presets").ToUpperInvariant(),
                    IsEnabled = false,
                    FontSize = 11
                });
                foreach (var preset in OverlayPinPrefs.Presets)
                {
                    // Copied into a local so each click handler keeps the name this item shows.
                    string presetName = preset.Name;
                    var item = new Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem
                    {
                        Text = presetName,
                        IsChecked = presetName == OverlayPinPrefs.ActivePreset
                    };
                    // Only a preset whose name equals ActivePreset starts checked. Clicking the
                    // active one passes false, and clicking another passes true.
                    item.Click += (_, _) => PinTogglePreset(presetName, item.IsChecked);
                    UiCursor.Hand(item);
                    flyout.Items.Add(item);
                }
            }
        }
        // The badge is turned off by writing the pref directly; the menu adds no undo entry.
        if (pane == "mpro")
            AddImageMenuItem(flyout, "overlay_mpro_hide_badge", "Hide badge",
                () => OverlayManualProPrefs.Badge = false);
        if (pane == "prostatus")
        {
            // Each toggle gets the current pref value to show and a setter that writes the new
            // value back.
            AddProStatusToggle(flyout, "overlay_prostatus_bg", "Background", OverlayProStatusPrefs.Background,
                v => OverlayProStatusPrefs.Background = v);
            AddProStatusToggle(flyout, "overlay_prostatus_line", "Status line", OverlayProStatusPrefs.ShowLine,
                v => OverlayProStatusPrefs.ShowLine = v);
            AddImageMenuItem(flyout, "overlay_prostatus_reset", "Reset position", ResetProStatusPosition);
        }
        // Added after every pane's own section, including friends and pins, so the off switch is
        // always the last entry.
        AddImageMenuItem(flyout, "overlay_chip_disable", "Turn module off", () => DisablePane(pane));
        ShowMenuInGame(flyout, sx, sy);
    }

    /// <summary>
    /// The Modules entry — one right click from the game showing every module plus the
    /// streaming bundle, each opening its own tab, in one flat menu.
    /// </summary>
    private static void ShowModulesMenu(int sx, int sy)
    {
        // The same guard as the chip menu: no bar or closed menu means no flyout.
        if (_bar == null || !_menuOpen) return;
        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        string game = OverlayModuleIgnore.CurrentGame();
        // Four headed groups follow: Overlay, Add-ons, Optimization and Settings. Each entry
        // passes a pane key, a localisation key, fallback text and an icon name. The input and pad
        // entries share the dock-input icon, the two PRO entries share dock-pro, and the web entry
        // passes a font glyph instead of an image name.
        AddLegibleImageMenuHeader(flyout, "overlay_dock_overlay", "Overlay");
        AddPaneMenuItem(flyout, "fps", "overlay_overview_q_fps", "FPS counter", "dock-fps");
        AddPaneMenuItem(flyout, "xh", "overlay_tab_crosshair", "Crosshair", "dock-xh");
        AddPaneMenuItem(flyout, "music", "overlay_tab_music", "Music", "dock-music");
        AddPaneMenuItem(flyout, "input", "overlay_tab_input", "Keys", "dock-input");
        AddPaneMenuItem(flyout, "pad", "overlay_tab_pad", "Gamepad", "dock-input");
        AddPaneMenuItem(flyout, "pins", "overlay_tab_pins", "Images", "dock-pins");
        AddLegibleImageMenuHeader(flyout, "overlay_dock_game", "Add-ons");
        AddPaneMenuItem(flyout, "sens", "overlay_tab_sens", "Sensitivity", "dock-sens");
        AddPaneMenuItem(flyout, "mixer", "overlay_tab_mixer", "Mixer", "dock-mixer");
        AddPaneMenuItem(flyout, "web", "overlay_tab_web", "Browser", "\uE774");
        AddLegibleImageMenuHeader(flyout, "overlay_dock_opt", "Optimization");
        AddPaneMenuItem(flyout, "seek", "seek_tab", "Settings finder", "dock-seek");
        AddPaneMenuItem(flyout, "thermal", "overlay_tab_thermal", "Throttling", "dock-limit");
        AddPaneMenuItem(flyout, "mpro", "overlay_tab_manual_pro", "Manual PRO", "dock-pro");
        AddPaneMenuItem(flyout, "prostatus", "overlay_tab_pro_status", "PRO session", "dock-pro");
        AddPaneMenuItem(flyout, "oc", "", "GPU OC", "dock-oc");
        AddLegibleImageMenuHeader(flyout, "overlay_dock_settings", "Settings");
        AddPaneMenuItem(flyout, "hud", "overlay_tab_performance", "Performance", "dock-perf");
        AddPaneMenuItem(flyout, "look", "overlay_tab_appearance", "Look", "dock-look");
        AddPaneMenuItem(flyout, "set", "overlay_menu_set_tab", "Overlay settings", "dock-set");
        // Built here as a plain item rather than a pane entry. Its click goes through OpenFromMenu
        // with "stream" instead of opening a pane directly.
        var stream = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_tab_streamers", "For streamers"),
            Icon = new Microsoft.UI.Xaml.Controls.FontIcon
            {
                Glyph = "\uE714",
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
            }
        };
        stream.Click += (_, _) => OpenFromMenu("stream");
        UiCursor.Hand(stream);
        flyout.Items.Add(stream);
        // The separator sets the overview entry apart from the module list.
        flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        // The overview entry opens the "fps" pane and uses the fps dock image loaded at size 32.
        var dock = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_overview_title", "Overview and modules"),
            Icon = new Microsoft.UI.Xaml.Controls.ImageIcon
            {
                Source = EmbeddedAssets.GetBitmap("overlay/dock-fps.png", 32)
            }
        };
        dock.Click += (_, _) => OpenPane("fps");
        UiCursor.Hand(dock);
        flyout.Items.Add(dock);
        ShowMenuInGame(flyout, sx, sy);
    }

    /// <summary>
    /// Shows a menu over the game, kept inside the game's rect when it is known.
    /// </summary>
    private static void ShowMenuInGame(
        Microsoft.UI.Xaml.Controls.MenuFlyout flyout, int sx, int sy)
    {
        // Without a menu bar window there is nothing to host the flyout, so it is dropped.
        if (_bar == null) return;
        // Use the game's rect when available.
        if (TryTargetRect(out int tx, out int ty, out int tw, out int th))
            _bar.ShowFlyout(flyout, sx, sy, tx, ty, tw, th);
        else
            _bar.ShowFlyout(flyout, sx, sy);
    }

    /// <summary>
    /// A right click on the keys hint opens its menu while the overlay menu is open.
    /// </summary>
    private static void OnKeysMouse(OverlayMouse kind, int sx, int sy, int delta)
    {
        // Only a right click while the menu is open does anything. Other mouse kinds and the wheel
        // delta are ignored.
        if (kind == OverlayMouse.Right && _menuOpen) ShowKeysMenu(sx, sy);
    }

    /// <summary>
    /// The keys hint's menu: hide it, and a pointer to where it can be turned back on.
    /// </summary>
    private static void ShowKeysMenu(int sx, int sy)
    {
        // Needs the running App instance, because the hide entry writes the hint setting through
        // it.
        if (_bar == null || Application.Current is not App app) return;
        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();

        var hide = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_hint_hide", "Hide hint"),
            Icon = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uED1A" }
        };
        // Hiding passes false to ApplyKeysHint. The disabled line below tells the user where to
        // turn the hint back on.
        hide.Click += (_, _) => ApplyKeysHint(app, false);
        UiCursor.Hand(hide);
        flyout.Items.Add(hide);

        flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        // A disabled item serves as a small, non-clickable note.
        flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_keys_back_hint",
                "Turn them back on in overlay settings."),
            IsEnabled = false,
            FontSize = 11
        });
        var settings = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_menu_set_tab", "Overlay settings"),
            Icon = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE713" }
        };
        // Opens the overlay settings pane, where the hint can be turned back on.
        settings.Click += (_, _) => OpenPane("set");
        UiCursor.Hand(settings);
        flyout.Items.Add(settings);
        ShowMenuInGame(flyout, sx, sy);
    }

    /// <summary>
    /// A right click on the HUD: the hint opens the keys menu, anything else the HUD menu
    /// with the clicked box's own off switch.
    /// </summary>
    private static void OnHudMouse(OverlayMouse kind, int sx, int sy, int delta)
    {
        // Ignores anything but a right click, and does nothing if the HUD surface is gone or the
        // menu is closed.
        if (kind != OverlayMouse.Right || _hud == null || !_menuOpen) return;
        // Converts the screen point into HUD-local coordinates. A click at (1850, 40) on a HUD
        // placed at (1800, 20) is tested at (50, 20).
        string key = OverlayLayeredSurface.HudKeyAt(sx - _hud.X, sy - _hud.Y);
        // The hint area gets the keys menu, and every other spot, including empty space, goes to
        // the HUD menu.
        if (key == "hint") { ShowKeysMenu(sx, sy); return; }
        ShowHudMenu(sx, sy, key);
    }
    /// <summary>
    /// Maps a setting name to the matching App flag. It also knows clocks, frame graph, chart and
    /// session, which have no row in HudItems. Any unknown name returns false, so its toggle would
    /// show unchecked.
    /// </summary>
    private static bool HudItemOn(App app, string setting) => setting switch
    {
        "OverlayShowFps" => app.OverlayShowFps, "OverlayShowAvg" => app.OverlayShowAvg,
        "OverlayShowCpu" => app.OverlayShowCpu, "OverlayShowRam" => app.OverlayShowRam,
        "OverlayShowGpu" => app.OverlayShowGpu, "OverlayShowMs" => app.OverlayShowMs,
        "OverlayShowHz" => app.OverlayShowHz, "OverlayShowClocks" => app.OverlayShowClocks,
        "OverlayShowFrameGraph" => app.OverlayShowFrameGraph, "OverlayShowChart" => app.OverlayShowChart,
        "OverlayShowSession" => app.OverlayShowSession, _ => false
    };
    private static void ShowHudMenu(int sx, int sy, string key)
    {
        if (_bar == null || Application.Current is not App app) return;
        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        // If no row matches, Array.Find returns the default tuple, whose Key is null. That null is
        // what skips the hide entry below.
        var hit = Array.Find(HudItems, i => i.Key == key);
        // A hint key goes to ShowFpsHintMenu before anything is added to the flyout, which is then
        // left unused.
        if (key == "hint") { ShowFpsHintMenu(sx, sy, app); return; }
        // Only a click on a listed box gets a hide entry. A click on "cpu" with no translation
        // reads "Hide: CPU temp".
        if (hit.Key != null)
        {
            var hide = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
            {
                Text = string.Format(LangExtension.Get("overlay_hud_hide_box", "Hide: {0}"),
                    LangExtension.Get(hit.Label, hit.Default)),
                Icon = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uED1A" }
            };
            hide.Click += (_, _) => SetAndApplyHudItem(app, hit.Setting, false);
            flyout.Items.Add(hide);
            flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        }
        // Every box with its own checkbox.
        flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_hud_boxes", "HUD boxes").ToUpperInvariant(),
            IsEnabled = false, FontSize = 11
        });
        // One toggle per HudItems row, each checked from the app's current flag.
        foreach (var item in HudItems)
        {
            var toggle = new Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem
            {
                Text = LangExtension.Get(item.Label, item.Default),
                IsChecked = HudItemOn(app, item.Setting)
            };
            // Copied so each toggle's handler keeps its own setting name.
            string setting = item.Setting;
            // Passes the toggle's state after the click: checking turns the box on, and unchecking
            // hides it.
            toggle.Click += (_, _) => SetAndApplyHudItem(app, setting, toggle.IsChecked);
            flyout.Items.Add(toggle);
        }
        flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        var settings = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_hud_settings", "HUD settings"),
            Icon = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE713" }
        };
        // Opens the settings view on its "hud" tab.
        settings.Click += (_, _) => OpenSetTab("hud");
        flyout.Items.Add(settings);
        var off = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = LangExtension.Get("overlay_hud_hide_whole", "Hide the whole HUD"),
            Icon = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE711" }
        };
        // Turns off the whole HUD through SetAndApplyOverlayHud rather than clearing each box, so
        // the box settings stay as they were.
        off.Click += (_, _) => SetAndApplyOverlayHud(app, false);
        flyout.Items.Add(off);
        ShowMenuInGame(flyout, sx, sy);
    }
}
