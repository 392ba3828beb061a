/*
 * Builds the whole browser card in one constructor: a tab row, a navigation row with the address
 * box and toolbar, a stack of notice bars, and then the page host with the chat column beside it.
 * Per-window preferences (overlay mode, private mode, saved state) are read first and decide which
 * controls show and what values they start with. Pin and opacity changes are written back to those
 * preferences as soon as they happen. Most keyboard shortcuts go through Key with a short command
 * string. After layout the card paints its initial state, restores the saved window, joins Open
 * when loaded and shuts down when unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Services;
using Windows.System;
using Windows.UI;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace lanneren.Views;

// Browser card: tab strip, navigation row and the embedded pages beneath.
public sealed partial class OverlayWebCard : UserControl {
    /// <summary>
    /// UpdateTextOnSelect is off, so picking a suggestion does not overwrite what the user typed in
    /// the box.
    /// </summary>
    internal readonly AutoSuggestBox _address = new() { UpdateTextOnSelect = false, VerticalAlignment = VerticalAlignment.Center };
    readonly Dictionary<string, string> _suggestUrls = [];
    internal readonly ToggleButton _pin = new() { Padding = new Thickness(10, 0, 10, 0), MinHeight = 34 };
    /// <summary>
    /// Opacity is a percentage from 20 to 100 in steps of 5, so the card can never become fully
    /// transparent from this slider.
    /// </summary>
    internal readonly Slider _opacity = new() { Minimum = 20, Maximum = 100, StepFrequency = 5, Width = 96, VerticalAlignment = VerticalAlignment.Center };
    internal readonly TextBlock _opacityLabel = new() { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, MinWidth = 34 };
    readonly StackPanel _pinned = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    readonly StackPanel _barPanel = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    readonly ScrollViewer _barRow = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollMode = ScrollMode.Disabled };
    readonly ScrollViewer _settings = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
    readonly ScrollViewer _start = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly Border _chatPanel = new() { Width = ChatWidth, Margin = new Thickness(1, 4, 0, 0), Visibility = Visibility.Collapsed };
    readonly Border _shellNote = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 8, 6, 8), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 8, 0, 0) };
    readonly StackPanel _install = new() { Spacing = 10, Margin = new Thickness(24), MaxWidth = 520, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    // The tab strip lives in its own grid at the TOP of the card, above the nav bar (Chrome
    // keeps the tab bar alone on the top edge and puts back/forward/address on the row below).
    // Row 1 of _chrome is the nav buttons + address; the bar section is row 2.
    readonly Border _permBar = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 8, 8, 8), CornerRadius = new CornerRadius(8) };
    readonly StackPanel _fastBar = new() { Spacing = 4, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
    internal readonly Border _mediaBar = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(8) };
    /// <summary>
    /// Each pending permission request keeps its WebView2 deferral, so the page's request stays
    /// unanswered until that deferral is completed; the tab and origin are kept with it.
    /// </summary>
    readonly List<(Tab Tab, CoreWebView2PermissionRequestedEventArgs Args, Windows.Foundation.Deferral d, string Origin)> _perms = [];
    readonly List<(Tab Tab, string Url, string Scheme, string Origin)> _launches = [];
    readonly Border _crash = new() { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(24, 20, 24, 20), CornerRadius = new CornerRadius(12), MaxWidth = 460 };
    readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16), Visibility = Visibility.Collapsed };
    // Tabs live in ONE strip the width of the card; as more show up the tabs
    // shrink (Chrome does this too) and FitTabs() re-measures whenever the row resizes.
    readonly List<Tab> _tabs = [];
    readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    /// <summary>
    /// Starting tab width in pixels; FitTabs changes it as the strip's width changes.
    /// </summary>
    double _tabWidth = 220;
    readonly Grid _chrome = new();
    readonly Grid _tabsRow = new() { ColumnSpacing = 4 };
    readonly Grid _host = new();
    /// <summary>
    /// Index into _tabs; -1 while no tab is active.
    /// </summary>
    int _active = -1;
    readonly Border _findBar = new() { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 4, 4, 4), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
    readonly TextBox _findBox = new() { Width = 200, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _findCount = new() { FontSize = 12, MinWidth = 44, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    string _findTerm = "", _lastKey = "";
    /// <summary>
    /// Each entry pairs a URL with a mode string, in the order they were added.
    /// </summary>
    readonly List<(string Url, string Mode)> _closed = new();
    readonly List<long> _escPresses = new();
    readonly List<nint> _hiddenOver = new();
    string _settingsCat = "look";
    /// <summary>
    /// Ordinal comparison, so entries differing only by letter case count as different keys.
    /// </summary>
    readonly HashSet<string> _fastSkip = new(StringComparer.Ordinal);
    internal string _mediaKey = "";
    List<Tab> _mediaAll = [];
    string _mediaAllKey = "";
    readonly Flyout _mediaFlyout = new();
    /// <summary>
    /// windowId selects this card's preferences; every later read or write of pin, opacity and
    /// scale uses the same _id.
    /// </summary>
    public OverlayWebCard(string windowId) {
        _id = windowId;
        _overlay = OverlayWebPrefs.IsOverlay(windowId);
        _private = OverlayWebPrefs.IsPrivate(windowId);
        var saved = OverlayWebPrefs.Window(windowId);
        _back = Icon("\uE72B", "overlay_web_back", (_, _) => { Active()?.View?.GoBack(); });
        _forward = Icon("\uE72A", "overlay_web_forward", (_, _) => { Active()?.View?.GoForward(); });
        _reload = Icon("\uE72C", "overlay_web_reload", (_, _) => Reload());
        _star = Icon("\uE734", "overlay_web_mark", (_, _) => ToggleMark());
        _mute = Icon("\uE767", "overlay_web_mute", (_, _) => ToggleMute());
        // The handler is empty because the button's Flyout opens on click by itself; the same
        // holds for the extensions, game and more buttons below.
        _list = Icon("\uE81C", "overlay_web_history", (_, _) => { });
        _list.Flyout = BuildListFlyout();
        _ext = Icon("\uEA86", "overlay_web_ext_button", (_, _) => { });
        AutomationProperties.SetAutomationId(_ext, "WebExt");
        _ext.Flyout = ExtMenu();
        _game = Icon("\uE7FC", "overlay_web_game", (_, _) => { });
        AutomationProperties.SetAutomationId(_game, "WebGame");
        _game.Flyout = GameMenu();
        _gear = Icon("\uE713", "overlay_web_settings", (_, _) => ToggleSettings());
        AutomationProperties.SetAutomationId(_gear, "WebSettings");
        _more = Icon("\uE712", "overlay_web_more", (_, _) => { });
        AutomationProperties.SetAutomationId(_more, "WebMore");
        _more.Flyout = MoreMenu();
        var newTab = Icon("\uE710", "overlay_web_new_tab", (_, _) => NewTab(), 30, 14);
        AutomationProperties.SetAutomationId(newTab, "WebNewTab");
        AutomationProperties.SetAutomationId(_star, "WebStar");
        // Tab search sits at the very left (Chrome order: search, tabs, +), and the "+" stays
        // adjacent to the tabs instead of pinned to the far edge.
        var stripScroll = new ScrollViewer { Content = _strip, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _tabSearch = Icon("\uE70D", "overlay_web_tab_search", (_, _) => { }, 30, 12);
        AutomationProperties.SetAutomationId(_tabSearch, "WebTabSearch");
        _tabSearch.Flyout = TabSearchFlyout();
        // Three auto columns hold search, strip and "+" in that order; the fourth, star-sized
        // column takes the leftover width, which keeps "+" right next to the last tab.
        _tabsRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _tabsRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _tabsRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _tabsRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        _tabsRow.Children.Add(_tabSearch);
        Grid.SetColumn(stripScroll, 1);
        _tabsRow.Children.Add(stripScroll);
        newTab.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(newTab, 2);
        _tabsRow.Children.Add(newTab);
        _stripScroll = stripScroll;
        _addTab = newTab;
        // Any width change of the row triggers a new tab-width calculation.
        _tabsRow.SizeChanged += (_, _) => FitTabs();
        _address.PlaceholderText = LangExtension.Get("overlay_web_address_hint", "Search or type an address");
        _address.TextChanged += Address_TextChanged;
        _address.QuerySubmitted += Address_QuerySubmitted;
        // Suggestions reopen only when there is text and the focus came from the user;
        // programmatic focus leaves the list closed.
        _address.GotFocus += (_, _) => { if (_address.Text.Length > 0 && _address.FocusState != FocusState.Programmatic) Suggest(_address.Text); };
        _pin.Content = LangExtension.Get("overlay_web_pin", "Pin");
        AutomationProperties.SetAutomationId(_pin, "WebPin");
        AutomationProperties.SetAutomationId(_address, "WebAddress");
        AutomationProperties.SetAutomationId(_opacity, "WebOpacity");
        ToolTipService.SetToolTip(_pin, LangExtension.Get("overlay_web_pin_tip"));
        _pin.IsChecked = saved.Pinned;
        // The new state is stored before PaintPin runs, so the pin state is saved even if painting
        // fails.
        _pin.Click += (_, _) => { OverlayWebPrefs.SetPinned(_id, _pin.IsChecked == true); PaintPin(); };
        _opacity.Value = saved.Opacity;
        ToolTipService.SetToolTip(_opacity, LangExtension.Get("overlay_web_opacity_tip"));
        // e.NewValue is a double cast to int before it is stored and passed to OpacityPreview; a
        // step of 5 keeps it whole.
        _opacity.ValueChanged += (_, e) => { PaintOpacity(); OverlayWebPrefs.SetOpacity(_id, (int)e.NewValue); OpacityPreview?.Invoke((int)e.NewValue); };
        // A standalone card has no overlay window, so its pin and opacity controls are hidden; the
        // scale badge is hidden the same way below.
        if (!_overlay) { _pin.Visibility = Visibility.Collapsed; _opacity.Visibility = Visibility.Collapsed; _opacityLabel.Visibility = Visibility.Collapsed; }
        var navRow = new Grid { ColumnSpacing = 4 };
        var menus = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        _downloads = Icon("\uE896", "overlay_web_downloads", (_, _) => ToggleDownloads());
        var safetyBadge = ScaleButton(saved.Scale);
        var pipButton = _pipBtn = Icon("\uEE49", "overlay_web_pip", (_, _) => PictureInPicture(), 34, 15);
        AutomationProperties.SetAutomationId(pipButton, "WebPip");
        if (!_overlay) safetyBadge.Visibility = Visibility.Collapsed;
        // The array order is the left-to-right order of the toolbar buttons.
        foreach (UIElement b in new UIElement[] { MediaButton(), pipButton, _star, _mute, _downloads, _pinned, _ext, _game, _list, ChatButton(), _gear, _more, _pin, _opacity, _opacityLabel, safetyBadge })
            menus.Children.Add(b);
        UIElement[] row = [_back, _forward, _reload, _address, menus];
        // Every element gets its own column in array order; only the address box is star-sized.
        // For example _address sits at index 3 and takes the free width, while menus at index 4
        // stays auto-sized on the right.
        for (var i = 0; i < row.Length; i++) {
            navRow.ColumnDefinitions.Add(new() { Width = row[i] == _address ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetColumn((FrameworkElement)row[i], i);
            navRow.Children.Add(row[i]);
        }
        // Seven auto rows are built one at a time, each added just before the element placed in
        // it: 0 tabs, 1 navigation, 2 bookmarks bar, 3 shell note, 4 permission bar, 5 fast bar, 6
        // media bar.
        _chrome.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _chrome.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _chrome.Children.Add(_tabsRow);
        Grid.SetRow(navRow, 1);
        _chrome.Children.Add(navRow);
        _chrome.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Row 2: the bookmarks bar. Rows are added once and toggled by visibility.
        _barRow.Content = _barPanel;
        _barRow.Margin = new Thickness(0, -2, 0, 0);
        Grid.SetRow(_barRow, 2);
        _chrome.Children.Add(_barRow);
        _chrome.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var note = new TextBlock { Text = LangExtension.Get("overlay_web_shell_note"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center };
        // Closing the note only collapses it; the note stays in row 3 and can be shown again.
        var noteClose = Icon("\uE711", "overlay_web_close_tab", (_, _) => _shellNote.Visibility = Visibility.Collapsed, 26, 10);
        var noteRow = new Grid { ColumnSpacing = 8 };
        noteRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        noteRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        noteRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var noteIcon = new FontIcon { Glyph = "\uE946", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14, Foreground = Brush("SwAccBrush"), VerticalAlignment = VerticalAlignment.Center };
        noteRow.Children.Add(noteIcon);
        Grid.SetColumn(note, 1); noteRow.Children.Add(note);
        Grid.SetColumn(noteClose, 2); noteRow.Children.Add(noteClose);
        _shellNote.Child = noteRow;
        _shellNote.Background = Brush("SwAccSoftBrush");
        Grid.SetRow(_shellNote, 3);
        _chrome.Children.Add(_shellNote);
        _chrome.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _permBar.Background = Brush("SwCardHiBrush");
        _permBar.BorderBrush = Brush("SwAccBrush");
        _permBar.BorderThickness = new Thickness(1);
        Grid.SetRow(_permBar, 4);
        _chrome.Children.Add(_permBar);
        _chrome.RowDefinitions.Add(new() { Height = GridLength.Auto });

        Grid.SetRow(_fastBar, 5);
        _chrome.Children.Add(_fastBar);
        _chrome.RowDefinitions.Add(new() { Height = GridLength.Auto });

        _mediaBar.Background = Brush("SwCardHiBrush");
        Grid.SetRow(_mediaBar, 6);
        _chrome.Children.Add(_mediaBar);
        // These margins set the final top gaps between the chrome rows: 6 for most rows and 4 for
        // the bookmarks bar.
        navRow.Margin = new Thickness(0, 6, 0, 0);
        _barRow.Margin = new Thickness(0, 4, 0, 0);
        _permBar.Margin = new Thickness(0, 6, 0, 0);
        _fastBar.Margin = new Thickness(0, 6, 0, 0);
        _mediaBar.Margin = new Thickness(0, 6, 0, 0);
        _crash.Background = Brush("SwCardBrush");
        _crash.BorderBrush = Brush("SwLineBrush");
        _crash.BorderThickness = new Thickness(1);
        _error.Foreground = Brush("SwMutedBrush");
        // All host children share the single cell of _host, so those added later (error, install,
        // crash) draw on top of the start and settings views.
        _host.Children.Add(_start);
        _host.Children.Add(_settings);
        _start.SizeChanged += (_, _) => Fit(_start, 760);
        // Rehold is queued at low priority so it runs after the current layout pass instead of
        // inside the resize event.
        _host.SizeChanged += (_, _) => DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Rehold);
        // If settings are showing and the side-by-side layout no longer matches the current width,
        // the page is rebuilt; otherwise it is only refitted, to 1020 wide for side-by-side and
        // 680 otherwise.
        _settings.SizeChanged += (_, _) => { if (_settings.Visibility == Visibility.Visible && _settings.Content is not null && SettingsSide != _settingsSide) PaintSettings(); else Fit(_settings, _settingsSide ? 1020 : 680); };
        _host.Children.Add(_error);
        _host.Children.Add(_install);
        _host.Children.Add(_crash);
        BuildFindBar();
        _host.Background = Brush("SwWebPageBrush");
        // The card follows the light/dark mode; pages you visit keep their own colours.
        RequestedTheme = OverlayWebTheme.IsLight ? ElementTheme.Light : ElementTheme.Dark;
        OverlayWebTheme.Changed += ThemeChanged;
        PaintStartBackground();
        // Rounded corners and the larger top gap apply only in overlay mode; standalone gets
        // square corners and a gap of 4.
        var shell = new Border { Child = _host, CornerRadius = new CornerRadius(_overlay ? 8 : 0), Margin = new Thickness(0, _overlay ? 6 : 4, 0, 0) };
        // Standalone hosts the card full-window without the overlay window's margins.
        if (!_overlay) _chrome.Margin = new Thickness(10, 0, 10, 0);
        // The chat column sits BESIDE the page (Chrome's sidebar), below the chrome rows.
        var split = new Grid();
        // Row 0 sizes to the chrome and row 1 gives the rest of the height to the page and chat
        // column.
        split.RowDefinitions.Add(new() { Height = GridLength.Auto });
        split.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        split.Children.Add(_chrome);
        var sideHost = ChatWrap(shell);
        Grid.SetRow((FrameworkElement)sideHost, 1); split.Children.Add(sideHost);
        Content = split;
        // These calls give no modifiers, so Accel's default applies; the Ctrl+Shift variants below
        // list theirs explicitly.
        Accel(VirtualKey.T, () => Key("new"));
        Accel(VirtualKey.W, () => Key("w"));
        Accel(VirtualKey.L, () => Key("l"));
        Accel(VirtualKey.F, () => Key("f"));
        Accel(VirtualKey.D, () => Key("d"));
        Accel(VirtualKey.P, Print);
        Accel(VirtualKey.T, () => Key("reopen"), VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift);
        Accel(VirtualKey.Tab, () => Key("next"));
        Accel(VirtualKey.Tab, () => Key("prev"), VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift);
        Accel(VirtualKey.B, () => Key("bar"), VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift);
        Accel(VirtualKey.N, () => Key("private"), VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift);
        Accel(VirtualKey.A, () => Key("tabsearch"), VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift);
        Accel(VirtualKey.H, () => Key("h"));
        Accel(VirtualKey.J, () => Key("j"));
        Accel(VirtualKey.S, () => Key("s"));
        Accel(VirtualKey.Delete, () => Key("clear"), VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift);
        // The loop variable is copied into what so each lambda keeps its own "tab1" to "tab9";
        // capturing i directly would give every shortcut the loop's final value. Key codes 49 to
        // 57 are the number keys 1 to 9.
        for (var i = 1; i <= 9; i++) { var what = "tab" + i; Accel((VirtualKey)(48 + i), () => Key(what)); }
        // F11 passes no modifiers, so it fires on the bare key.
        Accel(VirtualKey.F11, () => Key("f11"), VirtualKeyModifiers.None);
        // Hidden stops the accelerators from showing in tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        PaintBar();
        PaintPinned();
        PaintPin();
        PaintOpacity();
        // Restore runs after all controls exist and after the first painting, so restored state
        // lands on a finished tree.
        Restore(saved);
        // Loaded can fire again when the card is re-parented; the Contains check keeps Open free
        // of duplicates, and _gone keeps a shut-down card out. Shared state is pulled only while
        // the card is not asleep.
        Loaded += (_, _) => { if (!_gone && !Open.Contains(this)) Open.Add(this); HookPipClickThrough(); StartSaver(DispatcherQueue); if (!_asleep) PullShared(); };
        // Every Unloaded event runs Shutdown, the counterpart of the Loaded registration.
        Unloaded += (_, _) => Shutdown();
    }
}
