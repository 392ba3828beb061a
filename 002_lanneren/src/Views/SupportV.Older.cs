using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Svg;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core;
using lanneren.Services;
using lanneren.Services.Hardware;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using WinRT;
using WinRT.Interop;

namespace lanneren.Views;

// Older generation of SupportV's confirm card: it applies through SupportGuide.ConfirmAndApply /
// SupportGuideResult and answers through a page Send/_nav pair; the built SupportGuide asks through
// AskAsync (the GuideCard in SupportV.GuideCard.cs). Kept out of the build (see lanneren.csproj).
public sealed partial class SupportV : UserControl
{
    /// <summary>Amber card in the log under the reply: confirm applies, no leaves it untouched.</summary>
    private UIElement ConfirmCard(SupportGuideStep guide, string stamp)
    {
        TextBlock title = new()
        {
            Text = SupportGuide.ConfirmTitle(), FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
            FontSize = 14d, Foreground = Res("SwFgBrush")
        };
        TextBlock body = new()
        {
            Text = SupportGuide.ConfirmBody(guide), TextWrapping = TextWrapping.Wrap,
            FontSize = 13d, Foreground = Res("SwMutedBrush")
        };
        Button yes = new() { Content = SupportGuide.ConfirmYes(guide), Style = (Style)Application.Current.Resources["SwAccentButton"], MinHeight = 34d };
        Button no = new() { Content = SupportGuide.ConfirmNo(), Style = (Style)Application.Current.Resources["SwGhostButton"], MinHeight = 34d };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8d };
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        StackPanel stack = new() { Spacing = 8d };
        stack.Children.Add(title);
        stack.Children.Add(body);
        stack.Children.Add(buttons);
        Border card = new()
        {
            Child = stack, Padding = new Thickness(15d, 12d, 15d, 12d), MaxWidth = 560d, HorizontalAlignment = HorizontalAlignment.Left,
            // the card is the assistant asking, so it takes the assistant's own round corner, not the square one
            CornerRadius = new CornerRadius(16d, 16d, 16d, 5d), BorderThickness = new Thickness(1d),
            BorderBrush = Res("SwWarnBrush"), Background = Res("SwWarnSoftBrush"),
            Margin = new Thickness(0d, 2d, 0d, 0d)
        };
        bool pl = SupportGuide.Polish();
        yes.Click += (_, _) =>
        {
            yes.IsEnabled = false; no.IsEnabled = false;
            body.Text = pl ? "Wprowadzam i czekam, aż to zostanie wprowadzone…" : "Applying and waiting until it is actually done…";
            // Applying waits on the engine, so it runs off the UI thread and every touch of
            // controls afterwards goes back through DispatcherQueue.
            _ = Task.Run(async () =>
            {
                SupportGuideResult result = await SupportGuide.ConfirmAndApply(guide);
                if (!result.Ran || !SupportGuide.Applied(result))
                {
                    // A failed apply marks the stamp as answered, so a repaint does not offer the
                    // same card again. Ask then hands the step back to the guide instead.
                    _guideStamp = stamp;
                    if (DispatcherQueue is not null) DispatcherQueue.TryEnqueue(() =>
                    {
                        // Buttons are set off again on the UI thread, since a repaint in between
                        // may have re-added this same card.
                        yes.IsEnabled = false; no.IsEnabled = false;
                        body.Text = pl ? "Nie udało się tego wprowadzić, więc nic nie zmieniłam." : "That went wrong, so I changed nothing.";
                        SupportGuide.Ask(guide);
                    });
                    // stale-ready is the usual way a card that did not really run shows as ready. turn it
                    // into a model turn that says why, so the answer bubble comes from the assistant.
                    if (SupportGuide.EngineStale(result) && DispatcherQueue is not null)
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            // Clearing _api before Send is done only while _chat is set here, but
                            // always for the revert case below.
                            if (_chat) _api = "";
                            Send(SupportGuide.StaleEngineReply(), false);
                        });
                    return;
                }
                // a monitor change rolled back on its own is not a confirmation at all. turn it into a
                // model turn so the chat answers with the reason.
                if (string.Equals(result.Reverted, "true", StringComparison.OrdinalIgnoreCase) && DispatcherQueue is not null)
                    DispatcherQueue.TryEnqueue(() => { _api = ""; Send(SupportGuide.RevertedEngineReply(), false); });
                // some writes land behind the snapshot taken after the apply, so re-read after a beat
                if (result.Ran) _ = Task.Run(async () => { await Task.Delay(3500); await SupportGuide.RefreshSnapshot(); });
                if (DispatcherQueue is not null) DispatcherQueue.TryEnqueue(() =>
                {
                    // Dropping _guideCard means a repaint with this stamp will not re-attach the
                    // finished card.
                    _guideCard = null;
                    if (!string.IsNullOrEmpty(guide.Focus) && !string.IsNullOrEmpty(guide.Value))
                        _nav("System|" + guide.Focus + "|" + guide.Value);
                    // the chat's own line first, since that sentence is the one that can name why an
                    // apply was refused
                    string done = "";
                    if (!string.IsNullOrWhiteSpace(result.Reply))
                        done = AiClean(result.Reply.Replace("**", ""));
                    else
                        done = result.Ran ? SupportGuide.AppliedMessage() : SupportGuide.PartialMessage(result);
                    // when the applied value is on a page it can open, open that page in the same move
                    string nav = "";
                    // The landing page prefers what the engine reports it changed, with the
                    // proposed step as the fallback.
                    if (result.Ran) nav = SupportGuide.LandingTab(SupportGuide.NavId(result.Nav, result.Focus, result.Value),
                        SupportGuide.NavId(guide.Nav, guide.Focus, guide.Value));
                    if (!string.IsNullOrEmpty(nav)) { done += "\n" + SupportGuide.OpensTabLine(); _nav(nav); }
                    Send(done, false);
                });
            });
        };
        no.Click += (_, _) =>
        {
            // remember the answer, otherwise the very next auto refresh re-sends the same proposal and the
            // card comes back a few seconds later, as if "no" had never been said
            _guideStamp = stamp;
            _guideCard = null;
            SupportGuide.Dismiss();
            Send(pl ? "Nie, nie wprowadzaj tego. Zostawiam ustawienia bez zmian." : "No, do not apply that. I am keeping the current settings.");
        };
        return card;
    }
}
