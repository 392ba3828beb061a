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
