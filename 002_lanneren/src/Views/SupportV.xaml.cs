/*
 * Renders the support chat inside a partial UserControl. It turns a JSON message thread into chat
 * bubbles, quick prompts for a thread the user has not written in yet, and at most one action card
 * or guide step for the latest AI reply. PaintThread reads the "messages" array and runs each turn
 * through SupportGuide and SupportAppBridge filters. It records shown rows in _chatRows and builds
 * each row through Bubble, which uses FillRich for light markdown and an avatar for the other
 * side. _guideStamp and _guideCard carry across repaints, so an unchanged proposal is not raised
 * twice. PaintCaps separately fills the capability pane in Polish or English.
 */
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

public sealed partial class SupportV : UserControl
{
    /// <summary>
    /// Rebuilds the whole log on every call. It clears ChatLog and _chatRows first, so repeated
    /// refreshes replace rows instead of appending duplicates.
    /// </summary>
    private void PaintThread(JsonElement root, bool animateLast = false)
    {
        if (ChatLog is null) return;
        ChatLog.Children.Clear();
        _chatRows.Clear();
        // A missing or non-array "messages" shows only the greeting and quick prompts, and leaves
        // _chatRows empty.
        if (!root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
        {
            ChatLog.Children.Add(Bubble(LangExtension.Get("support_ai_hello"), false, "", AiLabel()));
            ChatLog.Children.Add(QuickPrompts());
            ScrollChat();
            return;
        }
        List<(string Role, string Text)> turns = new();
        foreach (JsonElement item in messages.EnumerateArray())
        {
            string role = item.TryGetProperty("role", out JsonElement roleEl) ? roleEl.GetString() ?? "" : "";
            string text = item.TryGetProperty("content", out JsonElement textEl) ? textEl.GetString() ?? "" : "";
            // Turns with missing or empty content are dropped here, so "last turn" below means the
            // last non-empty message.
            if (text.Length == 0) continue;
            turns.Add((role, text));
        }
        SupportGuideStep? pending = null;
        for (int i = 0; i < turns.Count; i++)
        {
            // Only the exact role "user" counts as the user's side; a missing role becomes "" and
            // is drawn as an AI turn.
            bool fromAi = turns[i].Role != "user";
            // one model message carries both halves: a page to show and a confirm card. the card is the
            // only thing that can change anything, and SupportGuide reports nothing if it is not really
            // a set, so a pure information question is still just a plain reply.
            SupportGuideStep? step = null;
            string text = fromAi ? SupportGuide.Visible(turns[i].Text, out step) : SupportAppBridge.Strip(turns[i].Text);
            // controls off hides every action card too. the reply keeps its pages list so the user can
            // still open the answers.
            if (!SupportAppBridge.McpEnabled)
            {
                step = null;
                text = SupportGuide.KnowledgeOnly(text);
            }
            else if (fromAi) text = SupportGuide.Present(text);
            // Only the final turn's step can become pending, so a proposal in an older AI message
            // never gets a card once a newer message exists. Normalize is given the raw text, not
            // the filtered one.
            if (SupportAppBridge.McpEnabled && fromAi && i == turns.Count - 1 && step is not null)
            {
                pending = SupportGuide.Normalize(step.Value, turns[i].Text);
                // a card for a Pro thing shown to someone without a license would be a card that goes
                // nowhere. add the license note to the reply instead.
                if (pending.Value.Do == "set" && SupportGuide.NeedsPro(pending.Value.Focus) && !SupportGuide.HasPro())
                {
                    string note = SupportGuide.LicenseReply();
                    // The Contains check keeps the license note from being appended twice. An
                    // empty reply becomes the note alone; otherwise the result is "reply\n\nnote".
                    if (!text.Contains(note, StringComparison.Ordinal))
                        text = string.IsNullOrWhiteSpace(text) ? note : text.TrimEnd() + "\n\n" + note;
                }
            }
            // A turn whose text filters down to nothing, such as a reply that only carried an
            // action, is skipped and gets no row.
            if (text.Length == 0) continue;
            _chatRows.Add((fromAi, text));
            ChatLog.Children.Add(Bubble(text, !fromAi, "", fromAi ? AiLabel() : ""));
        }
        // Covers an array that is present but holds only empty messages. The greeting is drawn but
        // not added to _chatRows.
        if (turns.Count == 0) ChatLog.Children.Add(Bubble(LangExtension.Get("support_ai_hello"), false, "", AiLabel()));
        // Runs before the quick prompts and cards are appended, so the animation lands on the last
        // message bubble.
        if (animateLast && ChatLog.Children.Count > 0) Rise(ChatLog.Children[ChatLog.Children.Count - 1]);
        // Quick prompts stay visible until the thread holds at least one user message.
        if (!turns.Exists(r => r.Role == "user")) ChatLog.Children.Add(QuickPrompts());
        if (pending is not null)
        {
            SupportGuideStep step = pending.Value;
            // The stamp identifies a proposal by all four fields; for example, Do "open" with the
            // other three fields empty gives "open|||". An identical stamp on the next repaint
            // means the same proposal.
            string stamp = step.Do + "|" + step.Nav + "|" + step.Focus + "|" + step.Value;
            // "set" steps are the only kind that get a confirm card. A Pro step without a license
            // falls into the empty branch and shows no card.
            if (step.Do == "set")
            {
                // a Pro card must not slip through when the license is gone: a confirm card that goes
                // nowhere is worse than none at all.
                if (SupportGuide.NeedsPro(step.Focus) && !SupportGuide.HasPro()) { }
                // one card per proposal. Without this a later auto refresh repainted a card that was
                // already standing.
                else if (!string.Equals(stamp, _guideStamp, StringComparison.Ordinal))
                    ChatLog.Children.Add(ConfirmCard(step, stamp));
                else if (_guideCard is not null && _guideCard.Parent is null)
                    ChatLog.Children.Add(_guideCard);
            }
            else if (!string.Equals(stamp, _guideStamp, StringComparison.Ordinal))
            {
                _guideStamp = stamp;
                SupportGuide.Ask(step);
            }
        }
        // Scrolls only after every bubble, prompt and card is in place.
        ScrollChat();
    }

    /// <summary>
    /// Fills the capability texts in the chat's language. Call it right before they are shown, since it
    /// also picks up a language change.
    /// </summary>
    private void PaintCaps()
    {
        // The language is read once per call. Each control is null-checked, so this is harmless
        // before the caps pane has loaded.
        bool pl = SupportGuide.Polish();
        if (CapsTabLabel is not null) CapsTabLabel.Text = pl ? "Co potrafi czat" : "What chat can do";
        if (ModeChat is not null) ModeChat.Content = pl ? "Czat" : "Chat";
        if (ModeTicket is not null) ModeTicket.Content = pl ? "Zgłoszenia" : "Tickets";
        if (CapsLead is not null) CapsLead.Text = pl ? "Co potrafi czat" : "What chat can do";
        if (CapsBody is not null) CapsBody.Text = pl
            ? "Czat w aplikacji łączy się z tym komputerem lokalnym kanałem akcji. To jest serwer MCP tej sesji: widzi stan LanneRen i może poprosić o zmianę. Nic nie włącza sam, dopóki nie potwierdzisz przyciskiem pod wiadomością. Zakładka jest w becie."
            : "In-app chat talks to this PC through a local action channel. That is this session's MCP server: it can see LanneRen state and ask for a change. Nothing switches on until you confirm with the button under the message. This tab is in beta.";
        if (CapsReadTitle is not null) CapsReadTitle.Text = pl ? "Czyta teraz" : "Reads right now";
        if (CapsRead is not null) CapsRead.Text = pl
            ? "Optymalizacja podstawowa i Pro, ich autostart, nakładka, serwer telefonu, autostart aplikacji, monitory (Hz obecne i maksymalne, VRR, rozdzielczość, HDR, skalowanie, układ, Duplikuj, karta przechwytująca) oraz to, że jest zakładka GPU: odczyt na żywo, limit mocy, offsety i wentylator. Bez zegarów, temperatur i watów."
            : "Basic and Pro optimization, their autostart, the overlay, the phone server, app autostart, monitors (current and max Hz, VRR, resolution, HDR, scale, layout, Duplicate, capture card), and that a GPU tab exists: live read, power limit, offsets, and the fan. No clocks, temperatures, or watts.";
        if (CapsShowTitle is not null) CapsShowTitle.Text = pl ? "Prowadzi do zakładki" : "Opens a tab";
        if (CapsShow is not null) CapsShow.Text = pl
            ? "Każda zakładka, też Monitory, Benchmark, Konfigurator, Znajomi i Zgłoszenia. Pro ląduje na Optymalizacjach Pro, nie na systemie."
            : "Every tab, including Monitors, Benchmark, Configurator, Friends, and Requests. Pro opens Pro optimizations, not System.";
        if (CapsSetTitle is not null) CapsSetTitle.Text = pl ? "Może zmienić po Twoim tak" : "Can change after you say yes";
        if (CapsSet is not null) CapsSet.Text = pl
            ? "Optymalizację podstawową, optymalizację Pro, nakładkę, serwer telefonu, autostart aplikacji, autostart obu optymalizacji, autostart serwera telefonu, pozycję Zakończ zadanie na pasku oraz monitor: Hz, rozdzielczość, HDR, skalowanie, główny monitor i tryb Rozszerz / Duplikuj. Zmiana monitora ma 15 s na „Zostaw”, inaczej wraca sama."
            : "Basic optimization, Pro optimization, the overlay, the phone server, app autostart, both optimization autostarts, phone-server autostart, End task on the taskbar, and a monitor: Hz, resolution, HDR, scale, primary monitor, and Extend / Duplicate. A monitor change has 15 s to Keep, otherwise it reverts.";
        if (CapsLimit is not null) CapsLimit.Text = pl
            ? "Nie zapisuje BIOS-u. Nie rusza limitu mocy GPU, offsetów zegara ani wentylatora. Do tych rzeczy tylko otwiera kartę."
            : "It does not write the BIOS. It does not change GPU power limit, clock offsets, or the fan. For those it only opens the page.";
    }

    /// <summary>
    /// The cast assumes the application resource under that key is a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    private static Color AccentColor()
    {
        // If SwAccColor is absent or is not a Color, a fixed opaque fallback color is used.
        if (Application.Current.Resources.TryGetValue("SwAccColor", out object value) && value is Color c) return c;
        return Color.FromArgb(0xFF, 0x35, 0xD3, 0x8B);
    }

    /// <summary>
    /// Keeps the RGB of the color and replaces only its alpha; for example, alpha 89 gives about
    /// 35% opacity (89/255).
    /// </summary>
    private static SolidColorBrush Tint(Color color, byte alpha) => new(Color.FromArgb(alpha, color.R, color.G, color.B));

    /// <summary>
    /// This is an instance method because SupportHaloBrush is looked up in the control's own
    /// Resources. The image is inset by 10% of the size, so a 32-pixel avatar gets a margin of 3.2
    /// on each side.
    /// </summary>
    private FrameworkElement Avatar(double size)
    {
        Grid grid = new() { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Bottom };
        grid.Children.Add(new Ellipse
        {
            Fill = (Brush)Resources["SupportHaloBrush"], Stroke = Res("SwCtlLineBrush"), StrokeThickness = 1d
        });
        grid.Children.Add(new Image
        {
            Source = EmbeddedAssets.GetBitmap("characters/support-ghost.png", 96),
            Margin = new Thickness(size * 0.1), Stretch = Stretch.Uniform
        });
        return grid;
    }

    private static string AiLabel() => LangExtension.Get("support_ai_label");

    private static string TeamLabel() => LangExtension.Get("support_team_label");

    private static FrameworkElement TeamAvatar(double size)
    {
        // A corner radius of half the size makes the square badge a circle; the glyph is 42% of
        // the size, about 13.4 at 32.
        Border badge = new()
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2d), Background = Res("SwCardHiBrush"),
            BorderBrush = Res("SwCtlLineBrush"), BorderThickness = new Thickness(1d), VerticalAlignment = VerticalAlignment.Bottom
        };
        badge.Child = new FontIcon { Glyph = "\uE77B", FontSize = size * 0.42, Foreground = Res("SwFgBrush") };
        return badge;
    }

    /// <summary>
    /// The user's messages return only a right-aligned column. Every other message is wrapped in a
    /// two-column grid with an avatar on the left: the team badge when team is set, otherwise the
    /// support avatar.
    /// </summary>
    private UIElement Bubble(string text, bool mine, string meta = "", string who = "", bool team = false)
    {
        Color accent = AccentColor();
        TextBlock content = new()
        {
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left, FontSize = 14.5, LineHeight = 22d,
            IsTextSelectionEnabled = true, Foreground = Res("SwFgBrush")
        };
        FillRich(content, text, accent);
        HorizontalAlignment side = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Border bubble = new()
        {
            Child = content, Padding = new Thickness(15d, 10d, 15d, 11d), MaxWidth = 560d, HorizontalAlignment = side,
            CornerRadius = mine ? new CornerRadius(16d, 16d, 5d, 16d) : new CornerRadius(16d, 16d, 16d, 5d),
            BorderThickness = new Thickness(1d)
        };
        if (mine)
        {
            LinearGradientBrush fill = new() { StartPoint = new Point(0d, 0d), EndPoint = new Point(1d, 1d) };
            // The user's bubble fades diagonally from accent alpha 56 at the top-left to 31 at the
            // bottom-right.
            fill.GradientStops.Add(new GradientStop { Color = Color.FromArgb(56, accent.R, accent.G, accent.B), Offset = 0d });
            fill.GradientStops.Add(new GradientStop { Color = Color.FromArgb(31, accent.R, accent.G, accent.B), Offset = 1d });
            bubble.Background = fill;
            bubble.BorderBrush = Tint(accent, 89);
        }
        else
        {
            bubble.Background = new SolidColorBrush(Color.FromArgb(12, 255, 255, 255));
            bubble.BorderBrush = Res("SwLineBrush");
        }
        // With no who given, a non-user bubble shows no name label, but its accessible name still
        // falls back to the team label.
        string speaker = mine ? LangExtension.Get("support_you") : who.Length > 0 ? who : TeamLabel();
        // The accessible name carries the raw text, so markdown markers are read as written rather
        // than as formatting.
        AutomationProperties.SetName(bubble, speaker + ": " + text);
        StackPanel column = new() { Spacing = 4d, HorizontalAlignment = side };
        if (!mine && who.Length > 0)
            column.Children.Add(new TextBlock
            {
                Text = who, FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"], FontSize = 11.5,
                Foreground = Res(team ? "SwFgBrush" : "SwAccHiBrush"), Margin = new Thickness(6d, 0d, 6d, 0d)
            });
        column.Children.Add(bubble);
        if (meta.Length > 0)
            column.Children.Add(new TextBlock
            {
                Text = meta, FontSize = 11d, Foreground = Res("SwDimBrush"), HorizontalAlignment = side,
                Margin = new Thickness(6d, 0d, 6d, 0d)
            });
        if (mine) return column;
        Grid row = new() { ColumnSpacing = 10d, HorizontalAlignment = HorizontalAlignment.Left };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        FrameworkElement face = team ? TeamAvatar(32d) : Avatar(32d);
        // The bottom margin of 19 lifts the avatar to the bubble's baseline when a meta line sits
        // under the bubble.
        if (meta.Length > 0) face.Margin = new Thickness(0d, 0d, 0d, 19d);
        row.Children.Add(face);
        Grid.SetColumn(column, 1);
        row.Children.Add(column);
        return row;
    }

    /// <summary>Renders **bold**, [label](url) and bare links, and turns "- " or "* " lines into bullets.</summary>
    private static void FillRich(TextBlock block, string text, Color accent)
    {
        // CRLF is normalized first so "\r" never leaks into runs. A LineBreak goes between lines,
        // never before the first one.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            string trimmed = line.TrimStart();
            // Leading whitespace is dropped for bullets; for example, "  - item" becomes "•
            // item".
            if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal))
                line = "•  " + trimmed.Substring(2);
            if (i > 0) block.Inlines.Add(new LineBreak());
            int at = 0;
            // Text between matches goes out as plain runs; for example, "see **this** now" yields
            // "see ", a semibold "this", then " now".
            foreach (Match match in RichToken.Matches(line))
            {
                if (match.Index > at) block.Inlines.Add(new Run { Text = line.Substring(at, match.Index - at) });
                if (match.Groups["b"].Success)
                {
                    block.Inlines.Add(new Run { Text = match.Groups["b"].Value, FontWeight = FontWeights.SemiBold });
                }
                else
                {
                    // A markdown link fills the lu and lt groups; a bare link fills only u and
                    // uses the URL as its label.
                    string url = match.Groups["lu"].Success ? match.Groups["lu"].Value : match.Groups["u"].Value;
                    string label = match.Groups["lt"].Success ? match.Groups["lt"].Value : url;
                    Hyperlink link = new() { Foreground = new SolidColorBrush(accent), UnderlineStyle = UnderlineStyle.None };
                    link.Inlines.Add(new Run { Text = label });
                    link.Click += (_, _) =>
                    {
                        // Only an absolute URI is launched; any other link text does nothing when
                        // clicked.
                        if (Uri.TryCreate(url, UriKind.Absolute, out Uri target)) _ = Launcher.LaunchUriAsync(target);
                    };
                    block.Inlines.Add(link);
                }
                at = match.Index + match.Length;
            }
            if (at < line.Length) block.Inlines.Add(new Run { Text = line.Substring(at) });
        }
    }

    /// <summary>Fades an element in while it slides up; waits for Loaded when it is not in the tree yet.</summary>
    private static void Rise(UIElement element, int delayMs = 0)
    {
        // The offset and zero opacity are set before the storyboard starts, so the element never
        // shows in its final place before the animation.
        TranslateTransform shift = new() { Y = 10d };
        element.RenderTransform = shift;
        element.Opacity = 0d;
        CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
        TimeSpan delay = TimeSpan.FromMilliseconds(delayMs);
        DoubleAnimation fade = new()
        {
            From = 0d, To = 1d, Duration = new Duration(TimeSpan.FromMilliseconds(260d)), BeginTime = delay, EasingFunction = ease
        };
        // The slide runs 320 ms against the fade's 260 ms, so the movement settles just after the
        // element is fully visible; delayMs postpones both.
        DoubleAnimation slide = new()
        {
            From = 10d, To = 0d, Duration = new Duration(TimeSpan.FromMilliseconds(320d)), BeginTime = delay, EasingFunction = ease
        };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");
        Storyboard.SetTarget(slide, shift);
        Storyboard.SetTargetProperty(slide, "Y");
        Storyboard story = new();
        story.Children.Add(fade);
        story.Children.Add(slide);
        // A storyboard on an element that is not in the tree yet would not show, so it waits for
        // Loaded. The handler removes itself, so the animation starts only once.
        if (element is FrameworkElement fe && !fe.IsLoaded)
        {
            void OnLoaded(object sender, RoutedEventArgs args)
            {
                fe.Loaded -= OnLoaded;
                story.Begin();
            }
            fe.Loaded += OnLoaded;
            return;
        }
        story.Begin();
    }
}
