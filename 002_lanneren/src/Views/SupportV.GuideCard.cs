/*
 * Runs the support view's load and chat controls. On load it either switches to a chat-only layout
 * or hooks the host, paints account and ticket fields, loads tickets, status and a captcha. Small
 * closures fill the value dictionary used for ticket, chat and reply posts. A nested card class
 * applies or cancels a guided setting change once per stamp, recording the result in the owner's
 * shared _guideStamp and _guideCard. Chat key input and chat reset check the _busy flag and do
 * nothing while another chat action runs.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Models;
using lanneren.Services;
using lanneren.Services.Mcp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace lanneren.Views
{
    public sealed partial class SupportV : UserControl
    {
        private async void OnLoaded(object s, RoutedEventArgs e)
        {
            // Chat-only mode hides the header and refreshes only the status; the early return
            // skips the host hook, account, tickets and captcha.
            if (ChatOnly)
            { HeaderGrid.Visibility = Visibility.Collapsed; ModeChat.IsChecked = true; await RefreshStatusAsync(); return; }
            EnsureHostHook();
            ScheduleViewport();
            PaintAccount();
            FillTicketEmail();
            // Tickets and the thread are fetched only if the control is visible at load; status
            // and captcha load either way.
            _supportShown = Visibility == Visibility.Visible;
            if (_supportShown)
                await RefreshTicketsAndThreadAsync();
            await RefreshStatusAsync();
            await LoadCaptchaAsync();
        }

        /// <summary>
        /// The first tuple item holds the role, and "user" marks the person's own turn.
        /// </summary>
        private static bool IsUserTurn((string, string) r) => r.Item1 == "user";

        // ---- ticket form fields ----

        private Action<Dictionary<string, string>> TicketFormValues(string email, string subject, string body, string captcha) => values =>
        {
            values["ticket_email"] = email;
            values["ticket_subject"] = subject;
            values["ticket_body"] = body;
            // Locale() and _captchaToken are read when the returned action runs, not when
            // TicketFormValues is called, so the post carries whatever token is current then.
            values["ticket_lang"] = Locale();
            values["captcha_token"] = _captchaToken;
            values["captcha_answer"] = captcha;
        };

        private static Action<Dictionary<string, string>> ChatTextField(string packed) => values => values["chat_text"] = packed;

        private static Action<Dictionary<string, string>> TicketIdField(string id) => values => values["ticket_id"] = id;

        private Action<Dictionary<string, string>> ReplyFields(string text) => values =>
        {
            // _openTicketId is likewise read at post time, so the reply goes to the ticket open at
            // that moment.
            values["ticket_id"] = _openTicketId;
            values["ticket_body"] = text;
        };

        // ---- guided setting change card ----

        private sealed class GuideCard
        {
            public StackPanel Buttons;
            public Border Card;
            public SupportV Owner;
            /// <summary>
            /// A card is answered once its Stamp equals the owner's _guideStamp; OnApply and
            /// OnCancel both set it.
            /// </summary>
            public string Stamp;
            /// <summary>
            /// Selects the Polish texts instead of the English ones.
            /// </summary>
            public bool Pl;
            public SupportGuideStep Guide;

            public void Paint(string glyph, string brush, string text, bool busy = false)
            {
                // Each paint replaces the whole row: a spinner when busy, else the icon, then the
                // text. The background follows the border brush: "SwAccHiBrush" gives
                // "SwAccSoftBrush", "SwWarnBrush" gives "SwWarnSoftBrush", and any other, such as
                // the muted cancel brush, gives "SwCardHiBrush".
                Buttons.Children.Clear();
                if (busy) Buttons.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
                else Buttons.Children.Add(new FontIcon { Glyph = glyph, FontSize = 15, Foreground = Res(brush), VerticalAlignment = VerticalAlignment.Center });
                Buttons.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 440, FontSize = 13, Foreground = Res(busy ? "SwMutedBrush" : "SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
                Card.BorderBrush = Res(brush);
                Card.Background = Res(brush == "SwAccHiBrush" ? "SwAccSoftBrush" : brush == "SwWarnBrush" ? "SwWarnSoftBrush" : "SwCardHiBrush");
            }

            public async void OnApply(object sender, RoutedEventArgs e)
            {
                // The stamp is set before the await, so a second click, even during the pending
                // call, returns here.
                if (string.Equals(Owner._guideStamp, Stamp, StringComparison.Ordinal)) return;   // already answered
                Owner._guideStamp = Stamp;
                Owner._guideCard = Card;
                // The glyph is empty because the busy paint shows a ProgressRing instead.
                Paint("", "SwWarnBrush", Pl ? "Zmieniam…" : "Changing…", true);
                JObject result;
                try { result = await SupportGuide.AskAsync(Guide); }
                catch (Exception ex) { result = new JObject { ["ok"] = false, ["error"] = ex.Message }; }
                if (result != null && result.Value<bool?>("ok").GetValueOrDefault())
                {
                    var value = result["value"]?.ToString() ?? "";
                    var done = Pl ? "Gotowe" : "Done";
                    // A value of "dark" gives "Done. Now: dark"; an empty value, one over 60
                    // characters, or a "run" step leaves just "Done".
                    if (value.Length > 0 && value.Length <= 60 && Guide.Value != "run") done += Pl ? ". Teraz: " + value : ". Now: " + value;
                    Paint("\uE73E", "SwAccHiBrush", done);
                    // For a page read, the returned text is sent on as a chat message prefixed
                    // with the host, which is empty when the url is missing or not absolute.
                    if (Guide.Focus == "browser:read")
                    {
                        var text = result.Value<string>("text");
                        if (!string.IsNullOrEmpty(text))
                        {
                            var host = Uri.TryCreate(result.Value<string>("url"), UriKind.Absolute, out var uri) ? uri.Host : "";
                            Owner.SendChatTextAsync(string.Concat(Pl ? "Tekst strony " : "Page text ", host, Pl ? " (fragment):\n" : " (excerpt):\n", text));
                        }
                    }
                    // The link is added after Paint, so it follows the text, and it appears only
                    // for generic focuses while ShowChanges is off.
                    if (SupportGuide.IsGeneric(Guide.Focus) && !McpAppTools.ShowChanges)
                    {
                        var show = new HyperlinkButton { Content = Pl ? "Pokaż w aplikacji" : "Show in the app", Padding = new Thickness(6, 0, 6, 0), FontSize = 13 };
                        show.Click += OnShow;
                        Buttons.Children.Add(show);
                    }
                    return;
                }
                // A null result or a result without "error" falls back to the did-not-answer text.
                var error = result?.Value<string>("error") ?? (Pl ? "Aplikacja nie odpowiedziała." : "The app did not answer.");
                Paint("\uE783", "SwWarnBrush", (Pl ? "Nie udało się: " : "Failed: ") + error);
            }

            public void OnShow(object sender, RoutedEventArgs e) => McpAppTools.HighlightAsync(Guide.Focus);

            public void OnCancel(object sender, RoutedEventArgs e)
            {
                // Taking the stamp here makes a later apply on this card return at its first
                // check; no call is made.
                Owner._guideStamp = Stamp;
                Owner._guideCard = Card;
                Paint("\uE711", "SwMutedBrush", Pl ? "Anulowane, nic nie zmieniono." : "Cancelled, nothing changed.");
            }
        }

        // ---- small click and load helpers ----

        private static TypedEventHandler<Hyperlink, HyperlinkClickEventArgs> OpenOnClick(string url)
            => (_, _) => new Functions().OpenBrowserSafe(url, TrayUrlBrowserMode.ReuseTab, null);

        private static void BeginWhenLoaded(FrameworkElement fe, Storyboard story)
        {
            void OnElementLoaded(object sender, RoutedEventArgs e)
            {
                // The handler detaches itself, so the storyboard begins only on the first Loaded
                // even if the element is loaded again.
                fe.Loaded -= OnElementLoaded;
                story.Begin();
            }
            fe.Loaded += OnElementLoaded;
        }

        private RoutedEventHandler AskOnClick(string question) => async (_, _) =>
        {
            // The question is put into the chat box so SendChatAsync sends it just as if it had
            // been typed.
            if (_busy || ChatBox == null) return;
            ChatBox.Text = question;
            await SendChatAsync();
        };

        private Action ResumeThinking(CancellationToken token) => () =>
        {
            // A cancelled token or a finished run makes a late resume do nothing; otherwise the
            // thinking indicator restarts from step 0.
            if (!_busy || token.IsCancellationRequested) return;
            _thinkStep = 0;
            PaintThinkStep();
            EnsureThinkTimer();
        };

        private RoutedEventHandler OpenTicketOnClick(string ticketId, string lastAuthor, string messageId) => async (_, _) =>
        {
            // Only a last message by staff is marked seen, by its id, before the ticket opens.
            if (lastAuthor == "staff") SupportInbox.MarkSeen(ticketId, messageId);
            await OpenTicketAsync(ticketId);
        };

        // ---- chat input ----

        private async void OnChatKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter) return;
            // Shift+Enter stays unhandled so the text box inserts the line break; plain Enter is
            // handled so no break is added, then the message is sent.
            if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down)) return;   // Shift+Enter keeps a new line
            e.Handled = true;
            await SendChatAsync();
        }

        private async void OnResetChat(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // _busy is set before the await and cleared in finally, also on the offline return or
            // an exception.
            _busy = true;
            try
            {
                using var doc = await PostAsync("support_chat_reset", null);
                if (ChatLoading != null) ChatLoading.Visibility = Visibility.Collapsed;
                // A null response is treated as the service being offline.
                if (doc == null)
                {
                    ShowOffline(true);
                    SetLimit(LangExtension.Get("support_offline", null));
                    return;
                }
                PaintGuard(doc.RootElement);
                PaintThread(doc.RootElement, false);
                // The thread is new, so the earlier turns no longer go with the next question (BuildChatHistory).
                _history.Clear();
            }
            finally { _busy = false; }
        }
    }
}
