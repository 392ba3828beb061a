using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace lanneren.Views;

// The card's own state: window identity, toolbar buttons, settings sections, the hold/cursor
// state of the pinned overlay, and the lists every card shares.
public sealed partial class OverlayWebCard
{
    /// <summary>Every live card, in opening order; a card leaves it when it shuts down.</summary>
    internal static readonly List<OverlayWebCard> Open = [];
    /// <summary>Views of closed or slept tabs, kept muted for a moment before their engine is closed.</summary>
    private static readonly List<WebView2> Retiring = [];
    /// <summary>Browser processes running in efficiency mode (background tabs).</summary>
    private static readonly HashSet<int> EcoPids = [];
    /// <summary>Picture-in-picture windows this card made layered for click-through.</summary>
    private static readonly HashSet<nint> PipLayered = [];
    /// <summary>System cursors swapped for a blank one while a pinned page hides the pointer
    /// (arrow, i-beam, wait, cross, up, the four sizes, size-all, no, hand, app-starting).</summary>
    private static readonly int[] BlankIds = [32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650];
    /// <summary>Schemes a page may never hand to another program, asked or not.</summary>
    private static readonly HashSet<string> BlockedSchemes = new(StringComparer.OrdinalIgnoreCase)
        { "javascript", "vbscript", "data", "file", "blob", "about", "ms-msdt", "search-ms", "search", "ms-officecmd", "ms-appinstaller", "shell" };
    /// <summary>Settings categories: key, glyph, label key (the order is the order shown).</summary>
    private static readonly (string Key, string Glyph, string Label)[] SettingsCats =
    [
        ("look", "\uE790", "overlay_web_look"),
        ("search", "\uE721", "overlay_web_engine"),
        ("marks", "\uE728", "overlay_web_marks"),
        ("perf", "\uE9D9", "overlay_web_perf"),
        ("ext", "\uEA86", "overlay_web_ext"),
        ("default", "\uE774", "overlay_web_default"),
        ("downloads", "\uE896", "overlay_web_downloads"),
        ("privacy", "\uE72E", "overlay_web_privacy"),
    ];

    readonly string _id;
    readonly bool _overlay, _private;
    /// <summary>Set once the card has shut down; a later Loaded must not bring it back.</summary>
    bool _gone;
    /// <summary>A sleeping card has released its pages and skips shared-state pulls.</summary>
    bool _asleep;
    static Task<CoreWebView2Environment>? _env;

    Button _back, _forward, _reload, _star, _mute, _list, _ext, _game, _gear, _more, _tabSearch, _downloads;
    Button? _pipBtn, _mediaBtn, _addTab;
    ScrollViewer? _stripScroll;
    readonly MenuFlyout _extMenu = new();
    Flyout? _extPopup;
    Func<string, Task>? _extInstall;
    int _extFill;
    Border? _extSection, _lookSection, _importSection, _privacySection;
    ComboBox? _importPick;
    StackPanel? _memoryList;
    static Style? _navStyle;
    bool _settingsSide, _pinBarLoaded, _installing;
    int _lockNonce;
    string? _ctaStatus, _bgFile, _logoFile;

    // Tabs: drag of a chip, the playing tab behind the media bar, and the pages that may capture.
    Tab? _drag, _mediaTab;
    bool _dragging;
    readonly HashSet<string> _captureOrigins = new(StringComparer.OrdinalIgnoreCase);
    long _lastKeyAt;
    int _activeDownloads;
    static int _rebalancing;
    static DateTime _usedAt = DateTime.UtcNow;
    static DispatcherQueueTimer? _saverTimer;

    // Chrome states: pinned look, page fullscreen, the user's own fullscreen and what was last raised.
    bool _pinnedLook, _fullscreen, _userFull, _shownFull;

    // The pinned overlay holding the pointer: clip rect, hidden cursor, blanked system cursors,
    // the Esc watch that lets go, and the pointer motion queued for the page.
    bool _holding, _cursorHidden, _escHooked, _ownsListener, _escWasDown;
    // System cursors are shared by the whole desktop, so their blanking state is too.
    static bool _blanked, _exitHooked;
    long _escDownAt;
    RectInt _holdRect;
    DispatcherQueueTimer? _panic;
    long _moveX, _moveY;
    int _moveQueued;

    /// <summary>Closes the window hosting the card (set by the pane that hosts it).</summary>
    Action? _closeHost;

    static WinEventProc? _pipProc;
    static nint _pipHook;

    /// <summary>The address box: the shortcut shelf opens below it.</summary>
    FrameworkElement _addrAnchor => _address;
}

public sealed partial class OverlayWebCard
{
    private sealed partial class Tab
    {
        /// <summary>The pointer is over the tab's chip (its close button shows).</summary>
        public bool Hover;
        /// <summary>The tab's engine; null while the tab is cold (never opened or closed down).</summary>
        public CoreWebView2? Web => View?.CoreWebView2;
        /// <summary>Put to sleep (frozen) by the user, the memory limit or the freeze mode.</summary>
        public bool Asleep => Slept || Mode == "freeze";
        /// <summary>The engine is suspended (a hidden tab throttled in the background).</summary>
        public bool Suspended => Web?.IsSuspended ?? false;
    }
}
