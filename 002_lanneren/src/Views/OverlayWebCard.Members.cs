using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

// The card's engine and tab plumbing: the shared environment, wiring a new view, tab strip
// sizing, sending a tab to the background, modes, and the names the newer parts call the older
// helpers by.
public sealed partial class OverlayWebCard
{
    private static readonly TimeSpan StartLimit = TimeSpan.FromSeconds(30);

    // ---- engine ----------------------------------------------------------------------------

    /// <summary>One engine for every card: the profile lives in OverlayWebPrefs.ProfileFolder, with
    /// extensions enabled. A failed start clears _env so the next call tries again.</summary>
    private static Task<CoreWebView2Environment> Env()
    {
        if (_env is { IsFaulted: false, IsCanceled: false }) return _env;
        var options = new CoreWebView2EnvironmentOptions { AreBrowserExtensionsEnabled = true };
        // The profile folder the extension and import code read (its engine data sits in EBWebView).
        _env = CoreWebView2Environment.CreateWithOptionsAsync(null, OverlayWebPrefs.ProfileFolder, options).AsTask();
        _usedAt = DateTime.UtcNow;
        return _env;
    }

    /// <summary>Waits for a start step, but not forever: a step that hangs ends the start with an error.</summary>
    private static async Task Limit(Task step, string what)
    {
        if (await Task.WhenAny(step, Task.Delay(StartLimit)) != step)
            throw new TimeoutException("WebView2: " + what + " did not finish in time");
        await step;
    }

    private static async Task<T> Limit<T>(Task<T> step, string what)
    {
        await Limit((Task)step, what);
        return await step;
    }

    private static bool ShellRunning() => ExplorerShell.Count() > 0;

    /// <summary>Hands a link to its program through the shell, so the program does not start with
    /// this process's rights.</summary>
    private static void LaunchInShell(string uri)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + uri + "\"") { UseShellExecute = false })?.Dispose(); }
        catch (Exception e) { CrashProbe.Line("OverlayWeb: link do programu: " + e.Message); }
    }

    /// <summary>The 5 s saver pass over every card: sleep or close idle background tabs, keep
    /// background renderers in eco while a game runs, and let the engine go when nobody uses it.</summary>
    private static async Task SaverTick()
    {
        bool game = FpsGameProbe.PidsKnownGames().Length > 0;
        string level = OverlayWebPrefs.Saver;
        foreach (var c in Open.Where(c => !c._gone).ToList()) c.SaverPass(game, level);
        try { await SyncEco(game); } catch { }
        try { await TrimMemory(); } catch { }
        await EngineIdle();
    }

    /// <summary>Puts a hidden page to sleep: low memory target, then suspended.</summary>
    private static async Task Freeze(CoreWebView2 core)
    {
        try
        {
            core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
            await core.TrySuspendAsync();
        }
        catch (Exception e) { CrashProbe.Line("OverlayWeb: usypianie: " + e.Message); }
    }

    // Process figures: the newer parts read them by these names.
    private static Dictionary<int, long> ProcessBytes(IReadOnlyList<CoreWebView2ProcessExtendedInfo> infos) => Memory(infos);
    private static Dictionary<int, long> ProcessMemory(IReadOnlyList<CoreWebView2ProcessExtendedInfo> infos) => Memory(infos);
    private static bool InTab(CoreWebView2ProcessExtendedInfo info, CoreWebView2 core) => IsPageRenderer(info, core);
    private static bool Serves(CoreWebView2ProcessExtendedInfo info, CoreWebView2 core) => IsPageRenderer(info, core);

    private Task Find(int step) => RunFindAsync(step);
    private Task SkipAdAsync(Tab tab) => TrySkipAdAsync(tab);
    private void ToggleMute(Tab tab)
    {
        if (tab.View?.CoreWebView2 is not { } core) return;
        core.IsMuted = !core.IsMuted;
        PaintLabel(tab);
        if (IsActive(tab)) PaintNav();
    }

    // ---- a new view ------------------------------------------------------------------------

    /// <summary>A view whose engine just started: the card's settings, its events, its page.</summary>
    private void Wire(Tab tab, WebView2 view)
    {
        var core = view.CoreWebView2;
        ApplyTracking(core);
        ApplyScheme(core);
        if (OverlayWebPrefs.DownloadFolder is { Length: > 0 } folder) try { core.Profile.DefaultDownloadFolderPath = folder; } catch { }
        ApplyLimit(tab);
        ApplyTabHandling(tab);
        if (tab.WiredBy.Add(this)) WireEvents(tab, view, core);
        ApplyLock(tab);
        view.Visibility = Visible(tab) ? Visibility.Visible : Visibility.Collapsed;
        if (tab.Url.Length > 0) { try { core.Navigate(tab.Url); } catch { } }
        if (!Visible(tab)) Away(tab, false);
        PaintLabel(tab);
        if (IsActive(tab)) PaintNav();
    }

    private void WireEvents(Tab tab, WebView2 view, CoreWebView2 core)
    {
        core.SourceChanged += (_, _) =>
        {
            tab.Url = core.Source ?? "";
            if (IsActive(tab) && _address.FocusState == FocusState.Unfocused) _address.Text = tab.Url;
            SaveSession();
            // History: the visit now, its title once the page gives it; a private card keeps none.
            if (!(tab.Owner ?? this)._private) OverlayWebPrefs.AddHistory(tab.Url, core.DocumentTitle ?? "");
        };
        core.DocumentTitleChanged += (_, _) => { tab.Title = core.DocumentTitle ?? ""; PaintLabel(tab); if (!(tab.Owner ?? this)._private) OverlayWebPrefs.TitleHistory(tab.Url, tab.Title); };
        core.NavigationStarting += (_, _) => { if (IsActive(tab)) PaintNav(); };
        core.NavigationCompleted += (_, _) => { PaintLabel(tab); if (IsActive(tab)) PaintNav(); };
        core.IsDocumentPlayingAudioChanged += (_, _) => { PaintLabel(tab); DispatcherQueue.TryEnqueue(PaintMedia); };
        core.IsMutedChanged += (_, _) => { PaintLabel(tab); if (IsActive(tab)) PaintNav(); };
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            if (!IsActive(tab)) return;
            _fullscreen = core.ContainsFullScreenElement;
            PaintChrome();
            RaiseFull();
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Pop-ups open as a tab of this card instead of a window of their own.
            e.Handled = true;
            if (!string.IsNullOrEmpty(e.Uri)) OpenTab(e.Uri, true);
        };
        core.PermissionRequested += (_, e) => AskPermission(tab, e);
        core.LaunchingExternalUriScheme += (_, e) => AskLaunch(tab, e);
        core.ContextMenuRequested += (_, e) => OnContextMenu(tab, core, e);
        core.ProcessFailed += (_, e) => OnProcessFailed(tab, e);
        core.WebMessageReceived += (_, e) => PageMessage(tab, e.WebMessageAsJson, msg => core.PostWebMessageAsJson(msg), Origin(e.Source));
        core.FrameCreated += (_, e) => WireFrame(tab, e.Frame);
        core.DownloadStarting += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            await OnDownloadStarting(core, e, deferral);
        };
    }

    // ---- tab strip ---------------------------------------------------------------------------

    /// <summary>Tabs share the row: the width shrinks as tabs are added or the row narrows (at most
    /// 220, at least 48 px), pinned tabs keep their icon size.</summary>
    private void FitTabs()
    {
        double row = _tabsRow.ActualWidth;
        if (row <= 0) return;
        double fixedPart = (_tabSearch?.ActualWidth ?? 30) + (_addTab?.ActualWidth ?? 30) + 3 * _tabsRow.ColumnSpacing;
        double pinned = _tabs.Where(t => t.Pinned).Sum(t => t.Chip.ActualWidth + _strip.Spacing);
        int loose = _tabs.Count(t => !t.Pinned);
        _tabWidth = loose == 0 ? 220 : Math.Clamp((row - fixedPart - pinned) / loose - _strip.Spacing, 48, 220);
        foreach (var t in _tabs) SizeTab(t);
    }

    /// <summary>The chip under the pointer gets a faint plate and its close button; the active tab
    /// keeps its own look (Show paints it).</summary>
    private void PaintChip(Tab tab)
    {
        if (IsActive(tab)) return;
        tab.Chip.Background = tab.Hover ? Brush("SwCardBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        if (!tab.Pinned) tab.Close.Visibility = tab.Hover || _tabWidth >= 96 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>When the strip is wider than its row, the active tab stays scrolled into view.</summary>
    private void CheckOverflow()
    {
        if (_stripScroll == null || _strip.ActualWidth <= _stripScroll.ViewportWidth) return;
        Active()?.Chip.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    /// <summary>A tab leaving the screen: its view is hidden and asks for little memory; when the
    /// card itself goes to sleep the page is suspended too.</summary>
    private void Away(Tab tab, bool sleeping)
    {
        if (tab.View == null) return;
        tab.View.Visibility = Visibility.Collapsed;
        if (tab.View.CoreWebView2 is not { } core) return;
        try { core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low; } catch { }
        if (sleeping && !KeepAwake(tab, core)) _ = Freeze(core);
    }

    // ---- modes and per-tab settings -----------------------------------------------------------

    /// <summary>"live" runs the page normally; "freeze" holds it asleep until it is set live again.</summary>
    private void ApplyMode(Tab tab, string mode)
    {
        if (tab.Mode == mode) return;
        tab.Mode = mode;
        if (tab.View?.CoreWebView2 is { } core)
        {
            if (mode == "freeze") { tab.Slept = true; if (!Visible(tab)) _ = Freeze(core); }
            else { tab.Slept = false; try { if (core.IsSuspended) core.Resume(); } catch { } }
        }
        PaintLabel(tab);
        SaveSession();
    }

    private void SetMode(Tab tab, string mode) => ApplyMode(tab, mode);

    /// <summary>The memory limit a page may use (the engine's low-memory target follows it).</summary>
    private void ApplyLimit(Tab tab)
    {
        if (tab.View?.CoreWebView2 is { } core) _ = LimitPageMemoryAsync(core);
    }

    /// <summary>The saver level as it applies to one tab: a hidden tab that may sleep is frozen at
    /// once when the saver is set to sleep or close; "off" wakes it.</summary>
    private void ApplyTabHandling(Tab tab)
    {
        if (tab.View?.CoreWebView2 is not { } core || Visible(tab)) return;
        if (OverlayWebPrefs.Saver == OverlayWebPrefs.SaverOff)
        {
            if (tab.Slept && tab.Mode == "live") { tab.Slept = false; try { if (core.IsSuspended) core.Resume(); } catch { } PaintLabel(tab); }
        }
        else if (!tab.Slept && !KeepAwake(tab, core)) { tab.Slept = true; _ = Freeze(core); PaintLabel(tab); }
    }

    /// <summary>The pointer-lock mode changed: a lock held under the old mode is let go, so the page
    /// asks again under the new one.</summary>
    private void ApplyLock(Tab tab)
    {
        if (tab.Locked) ReleaseLock(tab);
        tab.LockGranted = false;
        tab.LockAskOrigin = null;
    }

    private void ApplyScale(int percent) => OverlayWebPrefs.SetScale(_id, percent);

    /// <summary>The page's media volume (0-100) goes to the page's media bridge.</summary>
    private static void Apply(Tab tab) => SendMedia(tab, "volume", tab.MediaVolume);

    private static void KeepSite(string site, bool on) => OverlayWebPrefs.SetNoSleepSite(site, on);

    /// <summary>Sleep from the memory list: the tab is marked asleep, hidden and frozen; the list
    /// counts again after a moment.</summary>
    private static async void SleepTab(OverlayWebCard card, Tab tab, CoreWebView2 core, StackPanel list)
    {
        tab.Slept = true;
        if (tab.View != null) tab.View.Visibility = Visibility.Collapsed;
        card.PaintLabel(tab);
        await Freeze(core);
        await Task.Delay(1500);
        _ = card.FillMemory(list);
    }

    // ---- navigation ------------------------------------------------------------------------

    /// <summary>Opens the address in the active tab, or in a new one when there is none.</summary>
    private void NavigateTo(string url)
    {
        if (Active() == null) OpenTab("", true);
        Navigate(url);
    }

    /// <summary>Opens the address in the given tab (a new tab when null).</summary>
    private void NavigateTab(Tab? tab, string url)
    {
        tab ??= NewTab();
        int index = _tabs.IndexOf(tab);
        if (index < 0) return;
        if (!IsActive(tab)) Show(index);
        Navigate(url);
    }

    /// <summary>The settings page is painted again and the asked-for section scrolled into view.</summary>
    private void RefreshSettings(Func<FrameworkElement> section)
    {
        if (_settings.Visibility == Visibility.Visible) PaintSettings();
        section()?.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    /// <summary>Extensions shown in the list: the ones with a name (the engine's own helpers have none).</summary>
    private static bool Listed(CoreWebView2BrowserExtension extension) => !string.IsNullOrWhiteSpace(extension.Name);

    // ---- menus -----------------------------------------------------------------------------

    /// <summary>The tab's context menu: reload, pin, mute, the run modes and close.</summary>
    private MenuFlyout TabMenu(Tab tab)
    {
        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            menu.Items.Add(Item("overlay_web_reload", "\uE72C", tab.View?.CoreWebView2 != null, () => { try { tab.View?.CoreWebView2?.Reload(); } catch { } }));
            menu.Items.Add(Item(tab.Pinned ? "overlay_web_tab_unpin" : "overlay_web_tab_pin", "\uE718", true, () => SetTabPinned(tab, !tab.Pinned)));
            menu.Items.Add(Item("overlay_web_mute", "\uE767", tab.View?.CoreWebView2 != null, () => ToggleMute(tab)));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(ModeItem(tab, "live", "\uE768", "overlay_web_mode_live"));
            menu.Items.Add(ModeItem(tab, "freeze", "\uE769", "overlay_web_mode_freeze"));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Item("overlay_web_close_tab", "\uE711", true, () => { int i = _tabs.IndexOf(tab); if (i >= 0) CloseTab(i); }));
        };
        return menu;
    }

    /// <summary>Tab search: a box over the list of open tabs; picking one shows it.</summary>
    private Flyout TabSearchFlyout()
    {
        var box = new AutoSuggestBox { PlaceholderText = LangExtension.Get("overlay_web_tab_search", "Search tabs"), Width = 320 };
        var flyout = new Flyout { Content = box };
        void Fill(string text) => box.ItemsSource = _tabs
            .Select(t => string.IsNullOrWhiteSpace(t.Title) ? t.Url : t.Title)
            .Where(s => text.Length == 0 || s.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        flyout.Opening += (_, _) => { box.Text = ""; Fill(""); };
        box.TextChanged += (_, e) => { if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput) Fill(box.Text); };
        box.SuggestionChosen += (_, e) =>
        {
            var chosen = e.SelectedItem as string;
            int i = _tabs.FindIndex(t => (string.IsNullOrWhiteSpace(t.Title) ? t.Url : t.Title) == chosen);
            flyout.Hide();
            if (i >= 0) Show(i);
        };
        return flyout;
    }
}

/// <summary>Chained child adds for panels built in code (panel.Add(a).Add(b)).</summary>
internal static class OverlayWebPanelExtensions
{
    public static StackPanel Add(this StackPanel panel, UIElement child)
    {
        panel.Children.Add(child);
        return panel;
    }
}
