using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

// Toolbar and settings actions of the browser card: picture in picture, the engine install,
// extension rows, the undo note, call-to-action cards and saving the start-page settings.
public sealed partial class OverlayWebCard
{
    /// <summary>The active tab's video goes to a picture-in-picture window.</summary>
    private async void PictureInPicture()
    {
        var core = Active()?.View?.CoreWebView2;
        if (core == null) { ShowPipNote("overlay_web_pip_none"); return; }
        try
        {
            var result = await core.ExecuteScriptAsync(
                "(function(){var v=[...document.querySelectorAll('video')].find(x=>!x.paused)||document.querySelector('video');" +
                "if(!v||!document.pictureInPictureEnabled)return false;v.requestPictureInPicture();return true;})()");
            if (result != "true") ShowPipNote("overlay_web_pip_none");
            else Active()!.Pip = true;
        }
        catch (Exception e) { CrashProbe.Line("OverlayWeb: PiP: " + e.Message); }
    }

    /// <summary>The active tab's FPS badge again after a source left: the lowest live reading, or
    /// none when no frame reports any more.</summary>
    private void ShowFps()
    {
        var tab = Active();
        var core = tab?.View?.CoreWebView2;
        if (tab == null || core == null) return;
        var now = Environment.TickCount64;
        var live = tab.Fps.Values.Where(x => now - x.At < 5000).ToList();
        var worst = live.Count == 0 ? (Var: 0, Low: 0, Ms: "0", At: now) : live.MinBy(x => x.Var);
        var js = "{\"sw\":\"fps\",\"v\":" + worst.Var + ",\"low\":" + worst.Low + ",\"ms\":\"" + worst.Ms
            + "\",\"c\":\"" + OverlayWebPrefs.FpsCorner + "\",\"l\":" + (live.Count > 0 && OverlayWebPrefs.FpsLow ? "true" : "false") + "}";
        try { core.PostWebMessageAsJson(js); } catch { }
    }

    /// <summary>Installs the WebView2 runtime with the install panel showing its progress; the
    /// active tab opens once the runtime is there.</summary>
    private async Task RunInstall()
    {
        var status = _install.Children.OfType<TextBlock>().LastOrDefault();
        if (status == null) { status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwMutedBrush") }; _install.Children.Add(status); }
        try
        {
            await OverlayWebRuntime.InstallAsync(text => DispatcherQueue.TryEnqueue(() => status.Text = text), CancellationToken.None);
        }
        catch (Exception e) { status.Text = e.Message; }
        finally { _installing = false; }
        if (!OverlayWebRuntime.Ready()) return;
        _install.Visibility = Visibility.Collapsed;
        if (_active >= 0) Show(_active);
    }

    private void OpenExtensionPage(string url) => OpenTab(url, true);

    /// <summary>The switch on an extension row: the engine turns it on or off; a refusal puts the
    /// switch back.</summary>
    private static async void OnExtensionToggled(CoreWebView2BrowserExtension extension, ToggleSwitch toggle)
    {
        if (extension.IsEnabled == toggle.IsOn) return;
        try { await extension.EnableAsync(toggle.IsOn); }
        catch (Exception e)
        {
            CrashProbe.Line("OverlayWeb: rozszerzenie " + extension.Name + ": " + e.Message);
            toggle.IsOn = extension.IsEnabled;
        }
    }

    /// <summary>Removes an extension from the profile and the list; the button stays off meanwhile.</summary>
    private async void RemoveExtension(string id, Button button, StackPanel list)
    {
        var core = AnyCore();
        if (core == null) return;
        button.IsEnabled = false;
        try { await OverlayWebExtensions.RemoveAsync(core, id); }
        catch (Exception e) { CrashProbe.Line("OverlayWeb: usuwanie rozszerzenia " + id + ": " + e.Message); }
        await FillExtensions(list);
        RepaintPinnedAll();
    }

    /// <summary>A short note with an Undo button after something was removed.</summary>
    private void ShowUndoBar(string text, Action undo)
    {
        if (Content is not Panel root) return;
        var tip = new TeachingTip
        {
            Subtitle = text,
            ActionButtonContent = LangExtension.Get("overlay_web_undo", "Undo"),
            IsLightDismissEnabled = true,
            PreferredPlacement = TeachingTipPlacementMode.Bottom,
        };
        tip.ActionButtonClick += (_, _) => { tip.IsOpen = false; undo(); };
        tip.Closed += (_, _) => root.Children.Remove(tip);
        root.Children.Add(tip);
        tip.IsOpen = true;
    }

    /// <summary>A tab drag already shows its shadow, so a second press does not start another.</summary>
    private bool PaintedShadow() => _dragging && _drag != null;

    /// <summary>Saved start-page settings: the prefs are written now, then the start page (or
    /// every card) repaints.</summary>
    private void SaveMarks(Action repaint, string what, bool everyCard)
    {
        OverlayWebPrefs.Flush();
        CrashProbe.Line("OverlayWeb: zapisano " + what);
        if (everyCard) RefreshAll();
        else repaint();
    }

    /// <summary>A call-to-action card on the start page: glyph and text; the click gets the card so
    /// it can disable itself while it works.</summary>
    private Button CtaCard(string glyph, string text, string automationId, Action<Button> click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        content.Children.Add(new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16, Foreground = Brush("SwAccBrush") });
        content.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("SwFgBrush") });
        var card = new Button
        {
            Content = content, Style = Res("SwGhostButton") as Style,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 10, 12, 10),
        };
        AutomationProperties.SetAutomationId(card, automationId);
        card.Click += (_, _) => click(card);
        return card;
    }
}

public sealed partial class OverlayWebCard
{
    /// <summary>The profile every non-private card shares (null before any engine has started).</summary>
    internal static CoreWebView2Profile? SharedProfile => AnyCore()?.Profile;

    /// <summary>Saved start-page settings (home, engine) show on the start page at once.</summary>
    private void Fill(bool force)
    {
        if (force || _start.Visibility == Visibility.Visible) PaintStart();
    }

    /// <summary>Shows something in this card: "url" goes to the tab already on that address, or
    /// opens it in a new tab.</summary>
    private void Show(string what, string arg)
    {
        if (what != "url" || string.IsNullOrEmpty(arg)) return;
        int i = _tabs.FindIndex(t => string.Equals(t.Url.TrimEnd('/'), arg.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Show(i); else OpenTab(arg, true);
    }

    /// <summary>Forgets the sites allowed to lock the pointer; the page in front lets go of a lock
    /// it holds now.</summary>
    private async Task ClearSitePerms(CoreWebView2 core)
    {
        OverlayWebPrefs.ClearLockSites();
        foreach (var t in _tabs)
        {
            if (t.Locked) ReleaseLock(t);
            t.LockGranted = false;
        }
        try { await core.ExecuteScriptAsync("document.exitPointerLock && document.exitPointerLock()"); } catch { }
    }
}

public sealed partial class OverlayWebCard
{
    /// <summary>Layout sizes the settings rows share.</summary>
    private static class SettingsWindow
    {
        public const double ControlMinWidth = 260;
    }

    /// <summary>Where a search typed on the start page goes: an address as typed, anything else a
    /// search with the given engine.</summary>
    private sealed record ChatTarget(string Uri)
    {
        public static ChatTarget? Resolve(string text, string engine)
        {
            var t = (text ?? "").Trim();
            if (t.Length == 0) return null;
            if (System.Uri.TryCreate(t, UriKind.Absolute, out var abs) && abs.Scheme is "http" or "https") return new(abs.AbsoluteUri);
            if (!t.Contains(' ') && t.Contains('.') && System.Uri.TryCreate("https://" + t, UriKind.Absolute, out var guess)) return new(guess.AbsoluteUri);
            var format = OverlayWebPrefs.Engines.FirstOrDefault(e => e.id == engine).url ?? OverlayWebPrefs.Engines[0].url;
            return new(string.Format(format, System.Uri.EscapeDataString(t)));
        }
    }

    /// <summary>The pinned toolbar entries changed: this card's pinned row shows them.</summary>
    private void FillNotesCard() => PaintPinned();

    /// <summary>Moves the extensions' own settings over from the Chrome profile that holds most of
    /// them; the answer is the line the settings page shows.</summary>
    private static async Task<string> ImportExtSettingsAsync()
    {
        try
        {
            var plan = await Task.Run(OverlayWebExtensions.FindChromeSettings);
            if (plan == null) return LangExtension.Get("overlay_web_ext_chrome_none", "No Chrome profile holds settings of these extensions.");
            int copied = await Task.Run(() => OverlayWebExtensions.CopyChromeSettings(plan));
            return string.Format(LangExtension.Get("overlay_web_ext_chrome_done", "Settings of {0} extensions moved from {1}."), copied, plan.Source.Name);
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Asks first, then moves the extension settings over and shows how it went.</summary>
    private async void PromptSettingsImport()
    {
        if (XamlRoot == null) return;
        var ask = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = LangExtension.Get("overlay_web_ext_chrome", "Move settings from Chrome"),
            Content = LangExtension.Get("overlay_web_ext_chrome_ask", "The extensions' current settings are kept in a backup copy first."),
            PrimaryButtonText = LangExtension.Get("overlay_web_ext_chrome_go", "Move"),
            CloseButtonText = LangExtension.Get("overlay_web_cancel", "Cancel"),
        };
        if (await ask.ShowAsync() != ContentDialogResult.Primary) return;
        var result = await ImportExtSettingsAsync();
        if (Content is not Panel root) return;
        var tip = new TeachingTip { Subtitle = result, IsLightDismissEnabled = true, PreferredPlacement = TeachingTipPlacementMode.Bottom };
        tip.Closed += (_, _) => root.Children.Remove(tip);
        root.Children.Add(tip);
        tip.IsOpen = true;
    }
}

public sealed partial class OverlayWebCard
{
    /// <summary>Desktop and Start shortcuts that open the browser window (the taskbar pin is then one click).</summary>
    private static class OverlayWebTaskbarPin
    {
        public static bool CreateShortcuts() => ToolShortcut.CreateBrowserShortcuts(LangExtension.Get("overlay_web_window_title", "Browser"));
    }
}

public sealed partial class OverlayWebCard
{
    /// <summary>Changes the bookmark shelf, stores it and repaints every card's bar and shelf.</summary>
    private void MutateShelf(Action<System.Collections.Generic.List<OverlayWebPrefs.Entry>> change)
    {
        OverlayWebPrefs.ChangeLibrary(change);
        RefreshAll();
    }

    /// <summary>Changes the start page's service shortcuts, stores them and repaints.</summary>
    private void MutateShortcuts(Action<System.Collections.Generic.List<OverlayWebPrefs.Entry>> change)
    {
        OverlayWebPrefs.ChangeShortcuts(change);
        RefreshAll();
    }
}

public sealed partial class OverlayWebCard
{
    /// <summary>The engine every card shares, for views outside a card (extension pop-ups).</summary>
    internal static Task<CoreWebView2Environment> SharedEnvironment() => Env();
}

public sealed partial class OverlayWebCard
{
    /// <summary>Finds which card and page a player row belongs to, across all open cards.</summary>
    private static class Bridge
    {
        public static (OverlayWebCard Card, string Url)? Locate(MediaInfo m)
        {
            foreach (var c in Open.Where(c => !c._gone))
                if (c._tabs.FirstOrDefault(t => t.Media == m) is { } t)
                    return (c, t.Url.TrimEnd('/'));
            return null;
        }
    }

    /// <summary>Brings a tab of this card to the front (from a player row of any card).</summary>
    private void Spotlight(Tab tab)
    {
        int i = _tabs.IndexOf(tab);
        if (i < 0) return;
        if (_asleep) Wake();
        Show(i);
    }
}
