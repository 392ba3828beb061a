/*
 * Builds the media controls for web tabs, switches browser picture-in-picture windows in and out
 * of click-through, and runs the background saver that sleeps or closes idle tabs and can shut the
 * engine down. StartSaver creates a single 5-second dispatcher timer whose ticks await SaverTick.
 * SaverPass measures each tab's time since it was last seen against SleepAfter and CloseAfter,
 * skipping tabs that KeepAwake holds. EngineIdle drops every view and clears the shared _env once
 * nothing has used the engine for EngineIdleAfter. Memory and TabBytes add up private bytes per
 * WebView2 process so that a shared process is counted once.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Pickers;
using lanneren.Core;
using lanneren.Services;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;

namespace lanneren.Views;

public sealed partial class OverlayWebCard
{
    Button MediaButton()
    {
        // The click handler is empty because clicking opens the attached Flyout; the button starts
        // collapsed.
        _mediaBtn = Icon("\uE8D6", "overlay_web_media", (_, _) => {}, 34, 15);
        AutomationProperties.SetAutomationId(_mediaBtn, "WebMedia");
        _mediaBtn.Visibility = Visibility.Collapsed;
        var flyoutStyle = new Style(typeof(FlyoutPresenter));
        flyoutStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brush("SwPopupBrush")));
        flyoutStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("SwLineBrush")));
        flyoutStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        flyoutStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 8, 10, 8)));
        flyoutStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 640d));
        _mediaFlyout.FlyoutPresenterStyle = flyoutStyle;
        _mediaFlyout.Placement = FlyoutPlacementMode.BottomEdgeAlignedRight;
        // The player list is rebuilt on every opening, so the flyout shows the media state at that
        // moment rather than when the button was built.
        _mediaFlyout.Opening += (_, _) => _mediaFlyout.Content = AllPlayers();
        _mediaBtn.Flyout = _mediaFlyout;
        // MediaMenu returns a new MenuFlyout on each call, so the button and the bar each get
        // their own menu instance.
        _mediaBtn.ContextFlyout = MediaMenu();
        _mediaBar.ContextFlyout = MediaMenu();
        return _mediaBtn;
    }

    MenuFlyout MediaMenu()
    {
        var menu = new MenuFlyout { MenuFlyoutPresenterStyle = Res("SwFlyoutPresenter") as Style };
        // Items are filled on Opening, so the menu reflects the current tabs each time it is
        // shown.
        menu.Opening += (_, _) => FillMediaMenu(menu);
        return menu;
    }

    /// <summary>
    /// Builds one player row in three columns: cover, a title button that jumps to the tab, and the
    /// controls. others is the count of further playing tabs; with others = 2 a "+2" button is
    /// added at the end.
    /// </summary>
    FrameworkElement Player(Tab tab, MediaInfo m, int others = 0)
    {
        var grid = new Grid { ColumnSpacing = 10, MinWidth = 380 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FrameworkElement cover = new FontIcon { Glyph = "\uE8D6", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 18, Foreground = Brush("SwAccBrush"), Width = 36, VerticalAlignment = VerticalAlignment.Center };
        // With non-empty art, the image is decoded at 72 pixels wide, twice the 36-pixel box,
        // instead of at full size.
        if (m.Art.Length > 0)
            cover = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(6),
                Child = new Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(m.Art)) { DecodePixelWidth = 72 }, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill } };
        grid.Children.Add(cover);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (m.Ad) text.Children.Add(new Border { Background = Brush("SwWarnSoftBrush"), BorderBrush = Brush("SwWarnBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 0, 0, 2), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = lanneren.Core.LangExtension.Get("overlay_web_media_ad", "Ad"), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush("SwFgBrush") } });
        text.Children.Add(new TextBlock { Text = m.Title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("SwFgBrush"), MaxWidth = ChatWidth });
        if (m.Artist.Length > 0) text.Children.Add(new TextBlock { Text = m.Artist, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("SwMutedBrush"), MaxWidth = ChatWidth });
        var go = new Button { Content = text, Style = NavStyle(), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 2, 6, 2) };
        ToolTipService.SetToolTip(go, lanneren.Core.LangExtension.Get("overlay_web_media_open", "Go to the tab"));
        AutomationProperties.SetAutomationId(go, "WebMediaOpen");
        go.Click += (_, _) =>
        {
            // && binds tighter than ||, so a located card is used when it is awake, or when it is
            // asleep but this card owns tab and the URL equals tab.Url without its trailing slash.
            // The target is the first tab whose slash-trimmed URL prefixes the located URL
            // (case-insensitive), falling back to tab; in every other case the URL is opened
            // through Show.
            if (Bridge.Locate(m) is (var o, string url) &&
                (!o._asleep || _tabs.Contains(tab) && url == tab.Url.TrimEnd('/')))
                o.Spotlight(o._tabs.FirstOrDefault(t => url.StartsWith(t.Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) ?? tab);
            else Show("url", tab.Url);
        };
        Grid.SetColumn(go, 1);
        grid.Children.Add(go);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var prev = Icon("\uE892", "overlay_web_media_prev", (_, _) => SendMedia(tab, "prev"), 32, 13);
        prev.IsEnabled = m.HasPrev;
        // Icon, label and command are all chosen from m.Playing when the row is built, so a row
        // built while playing always sends "pause".
        var toggle = Icon(m.Playing ? "\uE769" : "\uE768", m.Playing ? "overlay_web_media_pause" : "overlay_web_media_play",
            (_, _) => SendMedia(tab, m.Playing ? "pause" : "play"), 34, 14);
        AutomationProperties.SetAutomationId(toggle, "WebMediaToggle");
        var next = Icon("\uE893", "overlay_web_media_next", (_, _) => SendMedia(tab, "next"), 32, 13);
        next.IsEnabled = m.HasNext;
        var slider = new Slider { Minimum = 0, Maximum = 100, Value = tab.MediaVolume, Width = 80,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        AutomationProperties.SetName(slider, lanneren.Core.LangExtension.Get("overlay_web_media_volume", "Volume"));
        // The cast truncates, so 57.8 stores 57; Apply then pushes the stored volume to the tab.
        slider.ValueChanged += (_, e) => { tab.MediaVolume = (int)e.NewValue; Apply(tab); };
        // The skip button is added before prev, so it sits leftmost in the control strip.
        if (m.CanSkip)
        {
            var skip = new Button { Content = lanneren.Core.LangExtension.Get("overlay_web_media_skip", "Skip ad"), Style = Res("SwGhostButton") as Style,
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
            AutomationProperties.SetAutomationId(skip, "WebMediaSkip");
            skip.Click += (_, _) => SendMedia(tab, "skip");
            buttons.Children.Add(skip);
        }
        foreach (var b in new UIElement[] { prev, toggle, next, slider }) buttons.Children.Add(b);
        if (others > 0)
        {
            var more = new Button { Content = $"+{others}", Style = Res("SwGhostButton") as Style,
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
            ToolTipService.SetToolTip(more, lanneren.Core.LangExtension.Get("overlay_web_media_more", "Other tabs are playing too"));
            AutomationProperties.SetAutomationId(more, "WebMediaMore");
            more.Click += (_, _) =>
            {
                // Spotlights the tab in the located card whose Media equals m; if no card or tab
                // matches, the tab URL is opened instead.
                if (Bridge.Locate(m) is (var o, _) && o._tabs.FirstOrDefault(t => t.Media == m) is { } other)
                    o.Spotlight(other);
                else Show("url", tab.Url);
            };
            buttons.Children.Add(more);
        }
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(buttons);
        return grid;
    }

    static void HookPipClickThrough()
    {
        // A nonzero _pipHook means a hook is already installed, so repeated calls install only
        // one.
        if (_pipHook != 0) return;
        // The delegate is kept in a static field so it stays reachable while native code holds it
        // as the hook callback.
        _pipProc = (_, _, _, _, _, _, _) => PipClickThrough();
        _pipHook = SetWinEventHook(3, 3, 0, _pipProc, 0, 0, 0);
    }

    internal static void PipClickThrough()
    {
        // Process ids of every browser behind any open card's tabs; views that throw while being
        // read are skipped.
        var browsers = new HashSet<uint>();
        foreach (var o in Open)
            foreach (var t in o._tabs)
                try { if (t.View?.CoreWebView2 is { } core) browsers.Add(core.BrowserProcessId); } catch {}
        // Nothing is running and no window is left to restore, so the enumeration is skipped.
        if (browsers.Count == 0 && PipLayered.Count == 0) return;
        GetWindowThreadProcessId(GetForegroundWindow(), out var fg);
        // Click-through applies only when the preference is on and the foreground window belongs
        // neither to this process nor to a browser; focusing either of them makes the windows
        // interactive again.
        var through = OverlayWebPrefs.PipClickThrough && (int)fg != Environment.ProcessId && !browsers.Contains(fg);
        EnumWindows((h, _) =>
        {
            // Only windows owned by a browser process with exactly this title are touched;
            // returning true keeps the enumeration going.
            if (!browsers.Contains(GetWindowPid(h)) || GetWindowTitle(h) != "Picture in picture window")
                return true;
            var ex = GetWindowLongW(h, GwlExstyle);
            // Checking the current bit first means a window already in the wanted state is left
            // alone on repeated calls.
            if (through && (ex & Transparent) == 0)
            {
                SetWindowLongW(h, GwlExstyle, ex | Transparent);
                // Alpha 255 keeps the window fully opaque while it is layered.
                SetLayeredWindowAttributes(h, 0, 255, LwaAlpha);
                PipLayered.Add(h);
            }
            else if (!through && (ex & Transparent) != 0)
            {
                // Clears the bit and the alpha flag, and stops tracking the window.
                SetWindowLongW(h, GwlExstyle, ex & ~Transparent);
                SetLayeredWindowAttributes(h, 0, 255, 0);
                PipLayered.Remove(h);
            }
            return true;
        }, 0);
        // Handles of windows that are no longer visible are dropped from the set.
        PipLayered.RemoveWhere(h => !IsWindowVisible(h));
    }

    static TimeSpan EngineIdleAfter => Fast ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(3);
    static TimeSpan SleepAfter => Fast ? TimeSpan.FromSeconds(20) : TimeSpan.FromMinutes(10);
    static TimeSpan CloseAfter => Fast ? TimeSpan.FromSeconds(45) : TimeSpan.FromMinutes(30);
    /// <summary>
    /// With Fast false the delays are 3 minutes for engine idle, 10 to sleep and 30 to close.
    /// </summary>
    static bool Fast => false;
    static bool FakeGame => false;

    static void StartSaver(DispatcherQueue queue)
    {
        // Returns if a timer already exists, so only one saver runs.
        if (_saverTimer is not null) return;
        _saverTimer = queue.CreateTimer();
        _saverTimer.Interval = TimeSpan.FromSeconds(5);
        _saverTimer.Tick += async (_, _) => await SaverTick();
        _saverTimer.Start();
    }

    /// <summary>
    /// A tab counts as visible only when it is the active one, this card is not asleep and
    /// _settings is not shown.
    /// </summary>
    bool Visible(Tab tab) => IsActive(tab) && !_asleep && _settings.Visibility != Visibility.Visible;

    static void SetEco(int pid, bool on)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            // Both masks are 1 to turn throttling on and 0 to clear it; errors such as an exited
            // process are ignored.
            var t = new PowerThrottling { Version = 1, ControlMask = on ? 1u : 0, StateMask = on ? 1u : 0 };
            SetProcessInformation(p.Handle, 4, ref t, Marshal.SizeOf<PowerThrottling>());
        }
        catch { }
    }

    static Dictionary<int, long> Memory(IReadOnlyList<CoreWebView2ProcessExtendedInfo> infos) =>
        infos.GroupBy(i => i.ProcessInfo.ProcessId).ToDictionary(g => g.Key, g => PrivateBytes(g.Key));

    static long PrivateBytes(int pid)
    {
        var h = OpenProcess(0x1010, false, pid);
        // A failed open, or a failed memory query below, reports 0 bytes; the handle is always
        // closed.
        if (h == 0) return 0;
        try { return GetProcessMemoryInfo(h, out var m, (uint)Marshal.SizeOf<MemoryCounters>()) ? (long)m.PrivateUsage : 0; }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Any one condition keeps the tab awake: shown, playing audio, locked, capturing, not in
    /// "live" mode, or an origin that is capturing, marked no-sleep, or listed as a "boost" or
    /// "fps" game site.
    /// </summary>
    bool KeepAwake(Tab tab, CoreWebView2 core) => Visible(tab) || core.IsDocumentPlayingAudio ||
        tab.Locked || tab.Capture || tab.Mode != "live" || _captureOrigins.Contains(Origin(tab.Url)) ||
        OverlayWebPrefs.IsNoSleepSite(Origin(tab.Url)) || OverlayWebPrefs.IsGameSite("boost", Origin(tab.Url)) ||
        OverlayWebPrefs.IsGameSite("fps", Origin(tab.Url));

    /// <summary>
    /// level "close" removes the view after CloseAfter; otherwise a tab sleeps at once when game is
    /// true, or after SleepAfter unless level is "off". With level "close" and 12 minutes idle, the
    /// close test fails and the tab falls through to sleep.
    /// </summary>
    void SaverPass(bool game, string level)
    {
        var now = DateTime.UtcNow;
        foreach (var tab in _tabs.ToList())
        {
            // Visible tabs refresh Seen, so their idle time restarts from zero.
            if (Visible(tab)) { tab.Seen = now; continue; }
            var core = tab.View?.CoreWebView2;
            // Tabs with no engine are skipped, as are tabs that KeepAwake holds.
            if (core is not null && !KeepAwake(tab, core))
            {
                var idle = now - tab.Seen;
                if (level == "close" && idle >= CloseAfter)
                {
                    CrashProbe.Line($"OverlayWeb: karta zamknieta w tle po {(int)idle.TotalMinutes} min: {Origin(tab.Url)}");
                    DropView(tab);
                    tab.Slept = true;
                    PaintLabel(tab);
                }
                else if (!tab.Slept && (game || level != "off" && idle >= SleepAfter))
                {
                    if (tab.View.Visibility == Visibility.Visible) tab.View.Visibility = Visibility.Collapsed;
                    tab.Slept = true;
                    PaintLabel(tab);
                    Freeze(core);
                    CrashProbe.Line($"OverlayWeb: karta uspiona{(game ? " (gra)" : $" po {(int)idle.TotalMinutes} min")}: {Origin(tab.Url)}");
                }
            }
        }
    }

    static Task EngineIdle()
    {
        var now = DateTime.UtcNow;
        // Active downloads, a locked tab or a tab kept awake (shown, playing, capturing...) keep the
        // engine alive and restart the idle clock. The same happens when no environment exists, so
        // the timer does not run while the engine is down.
        if (Open.Any(c => !c._gone && (c._activeDownloads > 0 || c._tabs.Any(t => t.Locked
            || t.View?.CoreWebView2 is { } core && c.KeepAwake(t, core)))) || _env is null)
        { _usedAt = now; return Task.CompletedTask; }
        // Shutdown goes ahead only when EngineIdleOff is true and at least EngineIdleAfter has
        // passed since _usedAt; with the 3-minute value, a last use 2 minutes ago returns here.
        if (!OverlayWebPrefs.EngineIdleOff || now - _usedAt < EngineIdleAfter) return Task.CompletedTask;
        // Counts dropped views for the log line.
        var slept = 0;
        foreach (var c in Open.Where(c => !c._gone).ToList())
            foreach (var t in c._tabs.Where(t => t.View is not null).ToList())
            {
                c.DropView(t);
                t.Slept = true;
                c.PaintLabel(t);
                slept++;
            }
        // Power throttling is lifted from every tracked process before the list is emptied.
        foreach (var pid in EcoPids) SetEco(pid, false);
        EcoPids.Clear();
        _env = null;
        // Restarts the idle clock from the moment of shutdown.
        _usedAt = now;
        CrashProbe.Line($"OverlayWeb: przegladarka nieuzywana - silnik zamkniety (strony: {slept})");
        return Task.CompletedTask;
    }

    /// <summary>
    /// counted.Add returns false for a process id already seen, so a process shared by several tabs
    /// adds its bytes only once across calls that pass the same set; ids missing from memory count
    /// 0.
    /// </summary>
    static long TabBytes(IReadOnlyList<CoreWebView2ProcessExtendedInfo> infos, Dictionary<int, long> memory,
        CoreWebView2 core, HashSet<int> counted) =>
        infos.Where(i => InTab(i, core) && counted.Add(i.ProcessInfo.ProcessId))
            .Sum(i => memory.GetValueOrDefault(i.ProcessInfo.ProcessId));
}
