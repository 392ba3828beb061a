/*
 * Manages the tab strip and the gate between web pages and the app. It sizes, pins and reorders
 * tab chips, builds tab menu items, and takes down a tab's web view when the tab goes away.
 * Permission requests from a page are held in _perms, each with a deferral so the page waits.
 * External-program links that pass the checks wait in _launches. One bar shows the first pending
 * permission of the active tab; only when there is none does it show the first pending launch. A
 * settings section lists a site's stored grants and always-open schemes, and each entry can be
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Services;
using Windows.Foundation;
using Microsoft.Web.WebView2.Core;

namespace lanneren.Views;

// Boundary between the page and the app - the external-protocol handoff and the website's permissions.
public sealed partial class OverlayWebCard
{
    /// <summary>
    /// Pinned chips size to their content and show only the icon. Other chips share _tabWidth. At
    /// width 80 the chip is not cramped, so the label shows, but the X shows only on the active tab
    /// because 80 &lt; 96. At width 60 the chip is cramped: padding is tighter and the label shows
    /// only on the active tab.
    /// </summary>
    private void SizeTab(Tab tab)
    {
        if (tab.Pinned) { tab.Chip.Width = double.NaN; tab.Chip.Padding = new Thickness(10, 3, 10, 3); tab.Label.Visibility = tab.Close.Visibility = Visibility.Collapsed; return; }
        bool active = IsActive(tab);
        tab.Chip.Width = _tabWidth;
        bool cramped = _tabWidth < 72;
        tab.Chip.Padding = cramped ? new Thickness(6, 3, 2, 3) : new Thickness(10, 3, 4, 3);
        tab.Label.Visibility = cramped && !active ? Visibility.Collapsed : Visibility.Visible;
        // the X only where a click can still find it
        tab.Close.Visibility = _tabWidth >= 96 || active ? Visibility.Visible : Visibility.Collapsed;
        tab.Label.MaxWidth = double.PositiveInfinity;
    }

    // the pinned tab lands at the end of the pinned run
    private void SetTabPinned(Tab tab, bool on)
    { int start = _tabs.Count(t => t != tab && t.Pinned);
      // start counts the other pinned tabs before the flag flips. With two tabs already pinned, a
      // newly pinned tab moves to index 2. An unpinned tab moves to the first slot after the
      // remaining pinned run.
      tab.Pinned = on;
      MoveTabTo(tab, start);
      PaintLabel(tab);
      // The width is reset before FitTabs runs, and the session is saved so the new order and pin
      // state persist.
      _tabWidth = -1; FitTabs(); SaveSession(); }

    private void MoveTabTo(Tab tab, int to)
    { var active = Active();
      int from = _tabs.IndexOf(tab);
      // A tab not in the list is ignored.
      if (from < 0) return;
      // _tabs and _strip.Children are kept in the same order, so both are edited at the same
      // indices.
      _tabs.RemoveAt(from); _strip.Children.Remove(tab.Chip);
      // The clamp runs after removal. With five tabs, four remain, so a target of 10 becomes 4 and
      // the tab is appended.
      to = Math.Clamp(to, 0, _tabs.Count);
      _tabs.Insert(to, tab); _strip.Children.Insert(to, tab.Chip);
      if (active != null) _active = _tabs.IndexOf(active); }

    /// <summary>
    /// A radio item in the shared "mode" group. It is checked when it matches the tab's current
    /// mode, and clicking it applies that mode to the tab.
    /// </summary>
    private RadioMenuFlyoutItem ModeItem(Tab tab, string mode, string glyph, string key)
    {
        var item = new RadioMenuFlyoutItem
        { Text = key.Get(), GroupName = "mode", IsChecked = tab.Mode == mode, Icon = Glyph(glyph) };
        item.Click += (_, _) => ApplyMode(tab, mode);
        return item;
    }

    /// <summary>
    /// A generic menu item with localized text, an icon and an enabled state, running act on click.
    /// </summary>
    private static MenuFlyoutItem Item(string key, string glyph, bool enabled, Action act)
    {
        var item = new MenuFlyoutItem { Text = key.Get(), Icon = Glyph(glyph), IsEnabled = enabled };
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>
    /// The font family lists a fallback so the glyph still renders if the first font is absent.
    /// </summary>
    private static FontIcon Glyph(string glyph)
        => new() { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") };

    // the tab leaves this window for a card of its own
    private void MoveToNewWindow(Tab tab)
    {
        var us = OwnHwnd();
        // Without this window's handle or its rectangle there is nothing to place the new card
        // against, so nothing happens.
        if (us == nint.Zero || !GetWindowRect(us, out var r)) return;
        // The new card opens 60 pixels right and down from this window's top-left corner.
        Detach(tab, r.L + 60, r.T + 60, false, null);
    }

    // closing a tab retires its engine - dropping the reference only would leave audio playing until garbage collection decides otherwise
    private void RetireView(Tab tab)
    {
        // A tab whose engine never started has nothing playing, so the plain drop is enough.
        var view = tab.View; var core = view?.CoreWebView2;
        if (core == null) { DropView(tab); return; }
        // Pending questions are denied and not remembered, which completes their deferrals. ToList
        // is needed because Decide removes entries from _perms during the loop.
        foreach (var e in _perms.Where(p => p.Tab == tab).ToList()) Decide(e, CoreWebView2PermissionState.Deny, false);
        _launches.RemoveAll(l => l.Tab == tab);
        // Unlike DropView, the view is not closed here.
        tab.View = null;     // late callbacks now see a view this tab no longer owns
        tab.WiredBy.Clear();
        _host.Children.Remove(view);
        // The view is muted and kept in Retiring. Muting may throw on an engine in a bad state,
        // and that is ignored.
        try { core.IsMuted = true; } catch { }
        Retiring.Add(view);
        var queue = DispatcherQueue;
        // The continuation runs off the UI thread, so the removal from Retiring is enqueued back
        // onto this window's dispatcher after ten seconds.
        _ = Task.Delay(10000).ContinueWith(_ => queue.TryEnqueue(() => Retiring.Remove(view)));
    }

    private void DropView(Tab tab)
    {
        // Pending permissions and launches are cleared before the null check, so they are resolved
        // even for a tab that has no view.
        foreach (var e in _perms.Where(p => p.Tab == tab).ToList()) Decide(e, CoreWebView2PermissionState.Deny, false);
        _launches.RemoveAll(l => l.Tab == tab);
        var view = tab.View;
        if (view == null) return;
        tab.View = null;     // late callbacks now see a view this tab no longer owns
        tab.WiredBy.Clear();
        // The view leaves the host and is closed; errors from Close are ignored.
        _host.Children.Remove(view); try { view.Close(); } catch { }
    }

    internal void Shutdown()
    {
        // _gone makes repeated calls do nothing.
        if (_gone) return;
        OverlayWebTheme.Changed -= ThemeChanged;
        OverlayWebPrefs.Flush();
        SaveSession();
        // The flag is set only after prefs are flushed and the session is saved. Then the card
        // leaves Open, and every tab's view is dropped, which also denies its pending permissions.
        _gone = true;
        Open.Remove(this);
        StopPanic();
        foreach (var t in _tabs) DropView(t);
    }

    // ---- site permissions
    private static string Host(string origin)
        => Uri.TryCreate(origin, UriKind.Absolute, out var u) ? u.Host : origin;

    private static string SitePermText(CoreWebView2PermissionKind kind)
    {
        // Values outside the known enum get a generic phrase.
        if (!Enum.IsDefined(kind)) return "overlay_web_site_unknown".Get("use another browser permission");
        // The key comes from the lowercased enum name: Camera gives "overlay_web_site_camera". If
        // the lookup returns empty or the key itself, the text falls back to "use: {0}" with the
        // enum name.
        var key = "overlay_web_site_" + kind.ToString().ToLowerInvariant();
        var t = key.Get("");
        return string.IsNullOrEmpty(t) || t == key ? string.Format("overlay_web_site_other".Get("use: {0}"), kind) : t;
    }

    /// <summary>
    /// Kinds without an icon of their own get the default glyph.
    /// </summary>
    private static string SitePermGlyph(CoreWebView2PermissionKind kind) => kind switch
    {
        CoreWebView2PermissionKind.Camera => "\uE714",
        CoreWebView2PermissionKind.Microphone => "\uE720",
        CoreWebView2PermissionKind.Geolocation => "\uE707",
        CoreWebView2PermissionKind.Notifications => "\uEA8F",
        CoreWebView2PermissionKind.ClipboardRead => "\uE77F",
        CoreWebView2PermissionKind.MultipleAutomaticDownloads => "\uE896",
        _ => "\uE72E",
    };

    // Keep the page suspended while the question is open: it is waiting on this very answer.
    private void AskPermission(Tab tab, CoreWebView2PermissionRequestedEventArgs e)
    {
        // When Origin yields nothing for the URI, the raw URI is stored as the site text.
        var origin = Origin(e.Uri);
        // The deferral keeps the page waiting until Decide completes it. A request from a
        // background tab stays queued, because the bar shows only the active tab's requests.
        _perms.Add((tab, e, e.GetDeferral(), origin.Length > 0 ? origin : e.Uri));
        PaintPerm();
    }

    // One resolution per pending request, whichever answer fires first: the button, the window closing under it, or the engine going away.
    private void Decide((Tab, CoreWebView2PermissionRequestedEventArgs, Deferral, string) pending,
        CoreWebView2PermissionState state, bool remember)
    {
        // Removing first takes the request off the bar before it is answered.
        _perms.Remove(pending);
        try
        {
            // SavesInProfile decides whether the engine keeps this answer in the profile for later
            // visits.
            pending.Item2.SavesInProfile = remember;
            pending.Item2.State = state;
            // Only an allowed microphone or camera request sets the tab's Capture flag.
            bool granted = state == CoreWebView2PermissionState.Allow
                && pending.Item2.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera;
            if (granted) pending.Item1.Capture = true;
            pending.Item3.Complete();
            // Errors from the args or the deferral are swallowed, and the bar is repainted either
            // way.
            CrashProbe.Line("OverlayWeb: uprawnienie " + pending.Item2.PermissionKind + " dla " + pending.Item4 + ": " + state + (remember ? " (zapamietane)" : ""));
        }
        catch { }
        PaintPerm();
    }

    // ---- external programs
    private void AskLaunch(Tab tab, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
    {
        var uri = e.Uri ?? "";
        // The scheme is the text before the first colon: "mailto:a@b" gives "mailto". A string
        // with no colon is taken whole.
        var scheme = uri.Split(':', 2)[0];
        var origin = e.InitiatingOrigin ?? "";
        // The engine's own launch is always cancelled; the app decides and launches by itself.
        e.Cancel = true;
        // Rejected: empty links, links over 4096 characters, links containing a quote, schemes
        // shorter than two characters such as a drive letter, blocked schemes, and schemes not
        // registered as URL protocols. Rejections are only logged.
        if (uri.Length == 0 || uri.Length > 4096 || uri.Contains('"') || scheme.Length < 2
            || BlockedSchemes.Contains(scheme) || !IsUrlProtocol(scheme))
        { CrashProbe.Line("OverlayWeb: zablokowany link do programu: " + scheme + " z " + origin); return; }
        // A site this user already told to stop asking.
        if (origin.Length > 0 && OverlayWebPrefs.IsLaunchSite(origin, scheme)) { Launch(uri); return; }
        // Everything else waits for the user in the bar.
        _launches.Add((tab, uri, scheme, origin));
        PaintPerm();
    }

    // Only a protocol the system knows how to run.
    private static bool IsUrlProtocol(string scheme)
    {
        // The scheme's key under HKEY_CLASSES_ROOT must carry a "URL Protocol" value. A missing
        // key or a registry error means no.
        try { using var k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(scheme); return k?.GetValue("URL Protocol") != null; }
        catch { return false; }
    }

    // The hand-over goes through the shell, so the program does not inherit this process's rights.
    private static void Launch(string uri)
    {
        // When the shell is not running, the launch is wrapped in ExplorerShell.BorrowAsync.
        if (ShellRunning()) { LaunchInShell(uri); return; }
        ExplorerShell.BorrowAsync(async () => LaunchInShell(uri));
    }

    // This name the user sees is the program's own registered name, not the raw scheme from the web.
    private static string ProgramName(string scheme)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(scheme);
            // The key's default value holds the display name.
            var name = (k?.GetValue("") as string ?? "").Trim();
            // "URL:Foo Protocol" becomes "Foo": the 4-character prefix and the 9-character suffix
            // are stripped.
            if (name.StartsWith("URL:", StringComparison.OrdinalIgnoreCase)) name = name[4..].Trim();
            if (name.EndsWith(" Protocol", StringComparison.OrdinalIgnoreCase)) name = name[..^9].Trim();
            // An empty name, or one of 40 or more characters, falls back to the raw scheme, as
            // does any registry error.
            return name.Length is > 0 and < 40 ? name : scheme;
        }
        catch { return scheme; }
    }

    private void PaintLaunch()
    {
        // The default tuple has a null Tab, which means no launch is pending for the active tab,
        // so the bar is hidden and emptied.
        var pending = _launches.FirstOrDefault(l => IsActive(l.Tab));
        if (pending.Tab == null) { _permBar.Visibility = Visibility.Collapsed; _permBar.Child = null; return; }
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new FontIcon { Glyph = "\uE8A7", Foreground = Brush("SwAccBrush"),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
        var site = pending.Origin.Length > 0 ? Host(pending.Origin) : "overlay_web_launch_page".Get("This page");
        // The URL is cut to 90 characters plus an ellipsis.
        var shown = pending.Url.Length > 90 ? pending.Url[..90] + "…" : pending.Url;
        var text = new TextBlock { Text = string.Format("overlay_web_launch_ask".Get("{0} wants to open {1}"), site, ProgramName(pending.Scheme)) + "\n" + shown,
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(text, "WebLaunchText");
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var always = new CheckBox { Content = "overlay_web_launch_always".Get("Always for this site"), IsChecked = false, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center,
            Visibility = pending.Origin.Length > 0 && !_private ? Visibility.Visible : Visibility.Collapsed };
        var open = new Button { Content = "overlay_web_launch_open".Get("Open"), Style = Res("SwAccentButton") as Style };
        AutomationProperties.SetAutomationId(open, "WebLaunchOpen");
        var cancel = new Button { Content = "overlay_web_perm_cancel".Get("Cancel"), Style = Res("SwGhostButton") as Style };
        AutomationProperties.SetAutomationId(cancel, "WebLaunchCancel");
        open.Click += (_, _) =>
        {
            // The entry is removed by tuple equality. The site is remembered only when the box is
            // ticked.
            _launches.Remove(pending);
            if (always.IsChecked == true) OverlayWebPrefs.AddLaunchSite(pending.Origin, pending.Scheme);
            Launch(pending.Url);
            PaintPerm();
        };
        // Cancel drops the request without launching.
        cancel.Click += (_, _) => { _launches.Remove(pending); PaintPerm(); };
        actions.Children.Add(always); actions.Children.Add(cancel); actions.Children.Add(open);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        _permBar.Child = grid; _permBar.Visibility = Visibility.Visible;
    }

    private void PaintPerm()
    {
        // Permission questions take precedence. Only when the active tab has none does the bar
        // fall through to launches.
        var pending = _perms.FirstOrDefault(p => IsActive(p.Tab));
        if (pending.Tab == null) { PaintLaunch(); return; }
        var kind = pending.Args.PermissionKind;
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new FontIcon { Glyph = SitePermGlyph(kind), Foreground = Brush("SwAccBrush"),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
        var text = new TextBlock { Text = string.Format("overlay_web_site_ask".Get("{0} wants to {1}"), Host(pending.Origin), SitePermText(kind)),
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(text, "WebPermText");
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Remember starts ticked except in private windows.
        var remember = new CheckBox { Content = "overlay_web_site_remember".Get("Remember for this site"), IsChecked = !_private, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        var allow = new Button { Content = "overlay_web_site_allow".Get("Allow"), Style = Res("SwAccentButton") as Style };
        AutomationProperties.SetAutomationId(allow, "WebPermAllow");
        var deny = new Button { Content = "overlay_web_site_block".Get("Block"), Style = Res("SwGhostButton") as Style };
        AutomationProperties.SetAutomationId(deny, "WebPermDeny");
        allow.Click += (_, _) => Decide(pending, CoreWebView2PermissionState.Allow, remember.IsChecked == true);
        // Block is never remembered in the profile.
        deny.Click += (_, _) => Decide(pending, CoreWebView2PermissionState.Deny, false);
        actions.Children.Add(remember); actions.Children.Add(deny); actions.Children.Add(allow);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        _permBar.Child = grid; _permBar.Visibility = Visibility.Visible;
    }

    // ---- what this website may do, and the external programs it may always open
    private FrameworkElement SitePermSection()
    {
        var stack = new StackPanel { Spacing = 6, Children = { Hint("overlay_web_site_hint") } };
        var list = new StackPanel { Spacing = 2 };
        stack.Children.Add(list);
        // The list is returned at once and filled in when the asynchronous lookup finishes.
        _ = FillSitePerms(list);
        return stack;
    }

    private async Task FillSitePerms(StackPanel list)
    {
        var source = Active()?.View?.Source;
        // With no active view or source, the list stays empty, without even the hint.
        if (source == null) return;
        var site = Origin(source.ToString());
        var grants = await OverlayWebPrefs.SitePermissions(site);
        if (!grants.Any())
            list.Children.Add(Hint("overlay_web_no_perms"));
        foreach (var (kind, state) in grants)
            list.Children.Add(PermRow(SitePermText(kind), SitePermText(kind), SitePermGlyph(kind),
                "overlay_web_perm_cancel".Get("Cancel"),
                state == CoreWebView2PermissionState.Allow ? "overlay_web_perm_allowed".Get("Allowed") : "overlay_web_perm_blocked".Get("Blocked"),
                async () =>
                {
                    // If clearing the stored grant fails, nothing else changes.
                    if (!await OverlayWebPrefs.ClearSitePermission(site, kind)) return;
                    // Pending requests on the active tab for the same kind and site are resolved
                    // with the removed grant's state, not remembered.
                    foreach (var p in _perms.Where(p => IsActive(p.Tab)).ToList())
                        if (p.Args.PermissionKind == kind && Origin(p.Args.Uri) == site) Decide(p, state, false);
                    // The list is cleared and rebuilt so it matches the stored state.
                    list.Children.Clear(); _ = FillSitePerms(list);
                }));
        var launches = OverlayWebPrefs.LaunchSnapshot(site);
        // Without always-open schemes, the section gets no header.
        if (launches.Count == 0) return;
        list.Children.Add(new TextBlock { Text = "overlay_web_always".Get("Allowed for this site").ToUpperInvariant(), FontSize = 11,
            FontWeight = new Windows.UI.Text.FontWeight(700), Foreground = Brush("SwFg2Brush"), TextWrapping = TextWrapping.Wrap });
        foreach (var scheme in launches)
            list.Children.Add(PermRow("overlay_web_launch_ask2".Get("Open {0} links").Replace("{0}", ProgramName(scheme)), ProgramName(scheme),
                "\uE8A7", "overlay_web_perm_cancel".Get("Cancel"), "overlay_web_launch_always_word".Get("Always"), () =>
            { OverlayWebPrefs.RemoveLaunchScheme(site, scheme); list.Children.Clear(); _ = FillSitePerms(list); }));
    }

    /// <summary>
    /// Four columns: icon, trimmed name with the title as tooltip, state chip, and the remove
    /// button that runs onRemove.
    /// </summary>
    private FrameworkElement PermRow(string name, string title, string glyph, string remove, string state, Action onRemove)
    {
        var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(0, 7, 0, 7) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = Brush("SwFg2Brush"), VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") };
        Grid.SetColumn(icon, 0); row.Children.Add(icon);
        var label = new TextBlock { Text = name, FontSize = 12.5, Foreground = Brush("SwFgBrush"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(label, "WebPermRow"); AutomationProperties.SetName(label, name); ToolTipService.SetToolTip(label, title);
        Grid.SetColumn(label, 1); row.Children.Add(label);
        var chip = new Border { Child = new TextBlock { Text = state, FontSize = 11, FontWeight = new Windows.UI.Text.FontWeight(700), Foreground = Brush("SwFg2Brush") },
            Background = Brush("SwSurfaceBrush"), BorderBrush = Brush("SwLineBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(9, 3, 9, 3) };
        Grid.SetColumn(chip, 2); row.Children.Add(chip);
        var del = new Button { Content = remove, Style = Res("SwGhostButton") as Style, FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
        AutomationProperties.SetAutomationId(del, "WebPermRemove");
        del.Click += (_, _) => onRemove();
        Grid.SetColumn(del, 3); row.Children.Add(del);
        return row;
    }

    // A dead browser process takes the shared environment with it; a hung renderer shows the crash notice in its tab.
    private void OnProcessFailed(Tab tab, CoreWebView2ProcessFailedEventArgs e)
    {
        // Every failure is logged; only the two kinds below change any state.
        CrashProbe.Line("OverlayWeb: proces silnika: " + e.ProcessFailedKind + " " + e.Reason + " kod " + e.ExitCode);
        switch (e.ProcessFailedKind)
        {
            // The cleared environment, crash notice and view leave the tab blank. The view is
            // rebuilt only if the tab is active and the card is not asleep.
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                // the shared environment is gone with the browser process
                _env = null;
                tab.Crash = null;
                DropView(tab);
                if (IsActive(tab) && !_asleep) EnsureView(tab);
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                // The notice key is stored on the tab and painted; the view is kept.
                tab.Crash = "overlay_web_crash_hung";
                PaintCrash();
                break;
        }
    }
}
