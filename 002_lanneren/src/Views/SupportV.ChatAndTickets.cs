using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.WinUI;
using Microsoft.UI.Dispatching;
using lanneren.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace lanneren.Views;

/// <summary>
/// Assistant chat + human support: gradient bubbles for the assistant, quick
/// prompts, and ticket threads with status pills and a reply cooldown.
/// </summary>
public sealed partial class SupportV : UserControl
{
    private UIElement? QuickPrompts()
    {
        var bar = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(42, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        bar.Children.Add(new TextBlock
        {
            Text = LangExtension.Get("support_quick_title").ToUpperInvariant(),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            CharacterSpacing = 80,
            Foreground = Res("SwDimBrush"),
            Margin = new Thickness(2, 0, 0, 2)
        });

        for (var i = 1; i <= 4; i++)
        {
            var question = LangExtension.Get("support_quick_" + i);
            var pill = new Button
            {
                Style = (Style)Resources["SupportPill"],
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = new TextBlock { Text = question, TextAlignment = TextAlignment.Left }
            };
            pill.Click += async (_, _) => await SendChatTextAsync(question);
            bar.Children.Add(pill);
            Rise(pill, 120 + (i - 1) * 70);
        }

        _quickRow = bar;
        return bar;
    }

    // Stick the chat log to the newest bubble whenever the thread changes:
    // once now and once more after layout, because the ScrollViewer's extent
    // lags a frame behind the layout.
    private void ScrollChat()
    {
        if (ChatScroll == null) return;
        JumpToChatBottom();
        DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, JumpToChatBottom);
    }

    /// <summary>
    /// The ticket thread, pinned the same way: a long thread would otherwise show
    /// its top and leave the newest message cut off.
    /// </summary>
    private void ScrollThread()
    {
        if (ThreadScroll == null || ThreadPane?.Visibility != Visibility.Visible) return;
        JumpToThreadBottom();
        DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.High, JumpToThreadBottom);
    }

    /// <summary>
    /// Starts the reply cooldown sent by the server. Without replyWaitMs the
    /// cooldown clears—never stays locked forever.
    /// </summary>
    /// <param name="root">Ticket JSON.</param>
    private void ApplyReplyWait(JsonElement root)
    {
        // A closed ticket has no cooldown and no reply box.
        if (_ticketClosed) { ClearReplyWait(); if (ReplyBoxWrap != null) ReplyBoxWrap.Visibility = Visibility.Collapsed; if (SendReplyBtn != null) SendReplyBtn.Visibility = Visibility.Collapsed; return; }

        var readyMs = ReadMs(root, "replyWaitMs");
        var totalMs = ReadMs(root, "replyWaitTotalMs");
        // A zero, negative, missing or non-numeric replyWaitMs all read as 0 and unlock the reply
        // box. No server value can leave the cooldown stuck on.
        if (readyMs <= 0)
        {
            ClearReplyWait();
            return;
        }

        // The server sends a relative wait, and it is turned into an absolute UTC deadline here.
        // Each tick measures against the clock, so a late or skipped timer tick cannot stretch the
        // cooldown.
        _replyReadyUtc = DateTimeOffset.UtcNow.AddMilliseconds(readyMs);
        // A missing or non-positive total falls back to the wait itself, so the bar starts full
        // instead of dividing by zero. Example: replyWaitMs 30000 with no total gives a total of
        // 30000 and a fill of 1.0 at the start.
        _replyTotalMs = totalMs > 0 ? totalMs : readyMs;
        if (ReplyWait != null) ReplyWait.Visibility = Visibility.Visible;
        EnsureReplyTimer();
        TickReplyWait();
    }

    private void EnsureReplyTimer()
    {
        // The timer is created once and then reused. A second Tick handler would double the update
        // rate and the UI work.
        if (_replyWaitTimer != null)
        {
            if (!_replyWaitTimer.IsEnabled) _replyWaitTimer.Start();
            return;
        }
        _replyWaitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _replyWaitTimer.Tick += (_, _) => TickReplyWait();
        _replyWaitTimer.Start();
    }

    private void TickReplyWait()
    {
        var remaining = _replyReadyUtc - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) { ClearReplyWait(); return; }

        if (ReplyBox != null) ReplyBox.IsEnabled = false;
        if (SendReplyBtn != null) SendReplyBtn.IsEnabled = false;
        if (ReplyWait != null) ReplyWait.Visibility = Visibility.Visible;

        // If no total was stored, the remaining time stands in for it, which keeps the bar full.
        // Clamping below also holds the bar inside 0..1 when the server's total is shorter than
        // the wait.
        var total = _replyTotalMs <= 0 ? remaining.TotalMilliseconds : _replyTotalMs;
        var fill = total <= 0 ? 0 : remaining.TotalMilliseconds / total;
        if (fill < 0) fill = 0; if (fill > 1) fill = 1;
        if (ReplyWaitBar != null) ReplyWaitBar.Value = fill;
        if (ReplyWaitText != null)
        {
            // The seconds are rounded up, so the label reaches 0:00 only when the wait is really
            // over. Example: 61.2 s left shows as 62 s, formatted as "1:02".
            var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
            if (seconds < 0) seconds = 0;
            // Minutes are not capped, so a 3700 s wait shows as "61:40".
            var time = $"{seconds / 60}:{seconds % 60:00}";
            ReplyWaitText.Text = string.Format(LangExtension.Get("support_reply_wait"), time);
        }
    }

    private void ClearReplyWait()
    {
        _replyReadyUtc = DateTimeOffset.MinValue;
        _replyTotalMs = 0;
        _replyWaitTimer?.Stop();
        if (ReplyWait != null) ReplyWait.Visibility = Visibility.Collapsed;
        if (ReplyWaitBar != null) ReplyWaitBar.Value = 0;
        if (ReplyWaitText != null) ReplyWaitText.Text = "";
        // While a send is in flight, the end of the cooldown does not re-enable input.
        // SetReplyBusy or SetComposerBusy hands control back afterwards.
        if (!_busy)
        {
            if (ReplyBox != null) ReplyBox.IsEnabled = true;
            // The send button is enabled only when it is visible. This keeps a closed ticket's
            // hidden button from turning live when the cooldown clears.
            if (SendReplyBtn != null && SendReplyBtn.Visibility == Visibility.Visible) SendReplyBtn.IsEnabled = true;
        }
    }

    private static double ReadMs(JsonElement root, string name)
    {
        // A string or null value counts as "no wait", the same as an absent property.
        if (!root.TryGetProperty(name, out var n) || n.ValueKind != JsonValueKind.Number) return 0;
        return n.TryGetDouble(out var v) ? v : 0;
    }

    private async void SendChat_Click(object sender, RoutedEventArgs e)
    {
        await SendChatAsync();
    }

    private async void ChatBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        e.Handled = true;
        await SendChatAsync();
    }

    private Task SendChatAsync() => SendChatTextAsync(ChatBox?.Text ?? "");

    /// <summary>
    /// Shared by the composer and the quick prompts: put the text in, reveal the
    /// support tabs, and let the assistant answer.
    /// </summary>
    /// <param name="text">Raw text entered by the user.</param>
    private async Task SendChatTextAsync(string text)
    {
        var question = text.Trim();
        // Input is ignored while another request is running, so only one assistant turn is ever in
        // flight. Whitespace-only text is dropped too.
        if (question.Length == 0 || _busy) return;

        if (ChatBox != null) { ChatBox.Text = ""; ChatLog?.Children.Add(Bubble(question, true, false)); }
        DropQuickPrompts();
        // The turn is added with an empty answer, and the entry at [^1] is filled in once the
        // reply arrives. Nothing else may append to _history between these two points.
        _history.Add(new ChatTurn(question, "", false));
        if (_chatStarted && Tabs != null && Tabs.SelectedIndex != 1)
        {
            Tabs.SelectedIndex = 1;
            if (ChooseHelpBtn != null) ChooseHelpBtn.Visibility = Visibility.Collapsed;
            if (BackToChooserBtn != null) BackToChooserBtn.Visibility = Visibility.Visible;
        }
        SetComposerBusy(true, "support_chat_thinking");
        ShowThinking();
        EnsureThinkTimer();

        var token = new CancellationTokenSource();
        _chatCts = token;
        var stream = _chatStream = new ChatStream();
        Task? prep = null;
        try
        {
            // The delayed handoff starts before the request so it can run alongside it. The same
            // token stops it when a new chat cancels.
            prep = SwitchToReplyingAsync(token.Token);
            var result = await Task.Run(() => SupportService.AskChatAsync(question, BuildChatHistory(question), stream, token.Token), token.Token);
            // An empty or whitespace-only reply is replaced with the localized error text, so the
            // log never shows a blank bubble.
            var body = string.IsNullOrWhiteSpace(result.Reply) ? LangExtension.Get("support_chat_error") : result.Reply.Trim();
            _history[^1] = _history[^1] with { Eden = body, Support = result.NeedsSupport };
            // A failure in the handoff is swallowed, so it can never override a reply that already
            // succeeded.
            try { await prep; } catch { /* the handoff is cosmetic */ }
            SetComposerBusy(false, result.NeedsSupport ? "support_chat_needs_soon" : "support_chat_received");
            _chatStarted = true;
            HideThinking();

            // The notice lands on the NEXT bubble (after the bot finishes), so the reply
            // that triggered it isn't stranded above a pill.
            var followWith = result.NeedsSupport
                ? (Func<UIElement>?)(() => SupportNoticeCard(_lastOpenedTicketId.Length > 0))
                : null;

            // With a streamed reply the answer is already on screen, so no second bubble is added.
            // Only the notice, the tab switch and the prompts remain.
            if (stream.Streamed)
            {
                // The bubble was being typed while the model wrote—the turn is already on
                // screen. Only chrome remains.
                _activeBubble = null;
                DropQuickPrompts();
                PlaceGuideStep(result.Step);
                if (followWith != null) ChatLog?.Children.Add(followWith());
                if (result.NeedsSupport && Tabs != null)
                {
                    Tabs.SelectedIndex = 2;  // the tickets tab opens on its own
                    ShowReplyForm();
                    // The refresh is not awaited; it runs on its own while the chat method
                    // finishes.
                    RefreshTicketsAsync();
                }
                else if (_quickRow is null)
                {
                    if (Tabs != null && Tabs.SelectedIndex != 1)
                    {
                        Tabs.SelectedIndex = 1;
                        if (ChooseHelpBtn != null) ChooseHelpBtn.Visibility = Visibility.Collapsed;
                        if (BackToChooserBtn != null) BackToChooserBtn.Visibility = Visibility.Visible;
                    }
                    ChatLog?.Children.Add(QuickPrompts());
                    EnsureBackToChooser();
                }
                ScrollChat();
            }
            else
            {
                ChatLog?.Children.Add(Bubble(_history[^1].Eden, false, true));
                PlaceGuideStep(result.Step);
                if (followWith != null) ChatLog?.Children.Add(followWith());
                if (result.NeedsSupport && Tabs != null)
                {
                    Tabs.SelectedIndex = 2;  // the tickets tab opens on its own
                    ShowReplyForm();
                    RefreshTicketsAsync();
                }
                else if (_quickRow is null)
                {
                    ChatLog?.Children.Add(QuickPrompts());
                }
                ScrollChat();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
            // A failed request answers like an empty reply: the error line fills the turn and shows as the
            // assistant's bubble. A request that a new chat cancelled or replaced shows nothing.
            if (_chatCts == token && !token.IsCancellationRequested)
            {
                _history[^1] = _history[^1] with { Eden = LangExtension.Get("support_chat_error") };
                ChatLog?.Children.Add(Bubble(_history[^1].Eden, false, true));
                ScrollChat();
            }
        }
        finally
        {
            // Only the request still in flight cleans up: once a new chat sent another message, the
            // thinking row, the composer lock and the token belong to that newer request.
            if (_chatCts == token)
            {
                HideThinking();
                _activeBubble = null;
                _chatCts = null;
                _chatStream = null;
                SetComposerBusy(false, "support_chat_online");
                // The day's limit line follows the message just spent (a spent limit gives no reply, only this line says why).
                _ = RefreshStatusAsync();
            }
        }
    }

    /// <summary>
    /// Thinking indicator shows first. When no streaming reply has started after a
    /// short delay, the sent bubble is shown.
    /// </summary>
    private async Task SwitchToReplyingAsync(CancellationToken token)
    {
        try
        {
            // The 600 ms delay lets fast replies skip the switch entirely.
            await Task.Delay(600, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A streaming reply is already typing this out in its own bubble; injecting a
        // second, static copy would duplicate the turn in the log.
        if (_chatStream?.Streamed == true) return;
        // The sent bubble is shown only while the request is still pending, the composer is locked
        // and the thinking row is still in the log. If the reply arrived first, nothing is
        // injected.
        if (!_busy || ChatBox?.IsEnabled != false || ChatLog?.Children.Contains(_thinkingRow!) != true) return;

        HideThinking();
        ChatLog?.Children.Add(Bubble(_history[^1].Us, true, false));
        ScrollChat();
        EnsureThinkTimer();
    }

    private void SetComposerBusy(bool busy, string statusKey)
    {
        if (SendChatBtn != null) SendChatBtn.IsEnabled = !busy;
        if (ChatBox != null) ChatBox.IsEnabled = !busy;
        if (!busy) _thinkTimer?.Stop();
        if (ChatSendStatus != null)
            ChatSendStatus.Text = busy ? LangExtension.Get(statusKey) + "..." : LangExtension.Get("support_chat_online");
        if (ChatOnlineDot != null)
            ChatOnlineDot.Fill = Res(busy ? "SwWarnBrush" : "SwAccBrush");
    }

    /// <summary>Starts the thinking-dots label timer when it is not already running.</summary>
    private void EnsureThinkTimer()
    {
        if (_thinkTimer is null)
        {
            _thinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
            _thinkTimer.Tick += (_, _) =>
            {
                // The timer stops itself once no chat request is in flight (_chatCts is set for one),
                // so it never keeps repainting an idle composer.
                if (_chatCts is null)
                {
                    _thinkTimer?.Stop();
                    return;
                }
                // The label cycles through steps 0, 1, 2. Step 0 uses a separate key, so the later
                // keys run from _think_2 to _think_3.
                _thinkStep = (_thinkStep + 1) % 3;
                PaintThinkStep();
            };
        }
        if (!_thinkTimer.IsEnabled) _thinkTimer.Start();
    }

    /// <summary>Renders the current thinking phrase in the composer status and bubble label.</summary>
    private void PaintThinkStep()
    {
        var text = ThinkText(_thinkStep) + "...";
        if (ChatSendStatus != null) ChatSendStatus.Text = text;
        if (_thinkLabel != null) _thinkLabel.Text = text;
    }

    /// <summary>
    /// Rotating status phrase for the thinking bubble. Step 0 is the readiness line;
    /// the other steps are activity phrases.
    /// </summary>
    private static string ThinkText(int step)
    {
        return step == 0
            ? LangExtension.Get("support_ai_think_1")
            : LangExtension.Get("support_think_" + (step + 1));
    }

    /// <summary>Fluent frosted thinking row with animated dots and rotating label.</summary>
    private void ShowThinking()
    {
        if (ChatLog == null) return;
        // Any earlier row is removed first, so the log never holds two thinking rows or two
        // running storyboards.
        HideThinking();

        var col = AccentColor();
        var dotBrush = new SolidColorBrush(col);

        _dotsStory = new Storyboard();
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < 3; i++)
        {
            var transform = new TranslateTransform();
            var dot = new Ellipse { Width = 7, Height = 7, Fill = dotBrush, RenderTransform = transform };
            dots.Children.Add(dot);

            var animY = new DoubleAnimation
            {
                From = 0,
                To = -4,
                Duration = TimeSpan.FromMilliseconds(300),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromMilliseconds(i * 150),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(animY, transform);
            Storyboard.SetTargetProperty(animY, "Y");
            _dotsStory.Children.Add(animY);
        }

        _thinkLabel = new TextBlock
        {
            Text = ThinkText(0) + "...",
            FontSize = 13.5,
            Foreground = Res("SwMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        inner.Children.Add(dots);
        inner.Children.Add(_thinkLabel);

        // Fluent floating glass card (not a mint bubble)
        var bubble = new Border
        {
            Child = inner,
            Padding = new Thickness(15, 11, 15, 11),
            CornerRadius = new CornerRadius(16, 16, 16, 5),
            Background = new SolidColorBrush(Color.FromArgb(12, 255, 255, 255)),
            BorderBrush = Res("SwLineBrush"),
            BorderThickness = new Thickness(1)
        };

        var row = new Grid { ColumnSpacing = 10, HorizontalAlignment = HorizontalAlignment.Left };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Avatar(32));
        Grid.SetColumn(bubble, 1);
        row.Children.Add(bubble);
        _thinkingRow = row;
        ChatLog.Children.Add(row);
        Rise(row, 120);

        var story = _dotsStory;
        // The storyboard starts on Loaded because its targets must be in the live tree. A local
        // copy is captured so a later HideThinking that nulls the field cannot break the handler.
        row.Loaded += (_, _) => story.Begin();
    }

    /// <summary>Stops the dot animation and removes the thinking row from the log.</summary>
    private void HideThinking()
    {
        _dotsStory?.Stop();
        _dotsStory = null;
        _thinkLabel = null;
        if (_thinkingRow != null && ChatLog != null) ChatLog.Children.Remove(_thinkingRow);
        _thinkingRow = null;
    }

    private void DropQuickPrompts()
    {
        if (_quickRow != null && ChatLog != null) ChatLog.Children.Remove(_quickRow);
        _quickRow = null;
    }

    private void DropLastBubble()
    {
        if (ChatLog != null && ChatLog.Children.Count > 0)
            ChatLog.Children.RemoveAt(ChatLog.Children.Count - 1);
    }

    private async void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling stops both the pending request and the delayed handoff. The in-flight
        // SendChatTextAsync still runs its finally block, which cleans up only while no newer
        // message has been sent.
        _chatCts?.Cancel();
        _chatStream = null;
        _activeBubble = null;
        _history.Clear();
        SupportService.ClearChatSession();
        _chatStarted = false;
        HideThinking();
        SetComposerBusy(false, "support_chat_online");

        BuildChips();
        RenderHelpEntry();
        ChatLog?.Children.Add(QuickPrompts());
    }

    private void NewTicket_Click(object sender, RoutedEventArgs e)
    {
        _openTicketId = "";
        PaintSelection();
        ClearReplyWait();
        if (ThreadPane != null) ThreadPane.Visibility = Visibility.Collapsed;
        if (TicketEmpty != null) TicketEmpty.Visibility = Visibility.Collapsed;
        if (TicketForm != null) TicketForm.Visibility = Visibility.Visible;
        if (ReplyBoxWrap != null) ReplyBoxWrap.Visibility = Visibility.Collapsed;
        if (SendReplyBtn != null) SendReplyBtn.Visibility = Visibility.Collapsed;
        if (SendTicketBtn != null) SendTicketBtn.Visibility = Visibility.Visible;
        if (TicketStatus != null) TicketStatus.Text = "";
        FillTicketEmail();
        _ = LoadCaptchaAsync();
    }

    /// <summary>
    /// Puts the logged-in mail into the form once. The user may change it in the
    /// form - respect it when it is already filled in.
    /// </summary>
    private void FillTicketEmail()
    {
        if (TicketEmail == null) return;
        // An address that is already there is kept, so the user's own edit survives a reopened
        // form.
        if (!string.IsNullOrWhiteSpace(TicketEmail.Text)) return;
        var email = AccountEmail();
        if (email.Length > 0) TicketEmail.Text = email;
    }

    private string AccountEmail()
    {
        // The account address is tried first, then the username, then the account name. The first
        // one that looks like a mail wins, trimmed.
        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            if (IsMail(app.AccountEmail)) return app.AccountEmail.Trim();
            if (IsMail(app.username)) return app.username.Trim();
        }
        var name = AccountName();
        return IsMail(name) ? name : "";
    }

    /// <summary>
    /// A rough check is enough: something, an @, and a dot after it. Do not chase
    /// RFC edge cases - an approximately correct mail is better than a rejected user.
    /// </summary>
    /// <param name="value">Value to validate.</param>
    private static bool IsMail(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var at = value.IndexOf('@');
        return at > 0 && value.IndexOf('.', at + 1) > at + 1;
    }

    private async void RefreshCaptcha_Click(object sender, RoutedEventArgs e)
    {
        _captchaToken = "";
        await LoadCaptchaAsync();
    }

    private async Task LoadCaptchaAsync()
    {
        try
        {
            var json = await Task.Run(() => SupportService.FetchCaptchaAsync());
            ApplyCaptcha(json);
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }

    private void ApplyCaptcha(JsonElement root)
    {
        var box = root;
        // The token and image are read either from a nested captcha object or from the top level.
        if (root.TryGetProperty("captcha", out var nested) && nested.ValueKind == JsonValueKind.Object) box = nested;
        var token = box.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
        var image = box.TryGetProperty("image", out var im) ? im.GetString() ?? "" : "";
        // An empty token leaves the previous one in place.
        if (token.Length > 0) _captchaToken = token;
        if (image.Length > 0) _ = ShowCaptchaAsync(image);
    }

    private async Task ShowCaptchaAsync(string image)
    {
        try
        {
            var dispatcher = DispatcherQueue ?? Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            var bitmap = new BitmapImage();
            // Anything up to the first comma is treated as a data-URL prefix and dropped. A bare
            // base64 string is decoded whole.
            var comma = image.IndexOf(',');
            var bytes = Convert.FromBase64String(comma >= 0 ? image[(comma + 1)..] : image);

            using var stream = new MemoryStream(bytes).AsRandomAccessStream();
            await bitmap.SetSourceAsync(stream);
            // The source is set through the dispatcher so the assignment happens on the UI thread.
            dispatcher?.TryEnqueue(() =>
            {
                if (CaptchaImage != null) CaptchaImage.Source = bitmap;
            });
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }

    /// <summary>
    /// Loads the ticket list and refreshes the open thread.
    /// </summary>
    private async Task RefreshTicketsAsync()
    {
        SetConnection(LangExtension.Get("support_link_refresh"));
        try
        {
            var (rows, error) = await Task.Run(() => SupportService.FetchOwnTicketsAsync());
            _ticketRows = rows;
            PaintList();
            // The list is repainted even on error with whatever rows came back, but then the open
            // thread is not reloaded.
            if (error.Length > 0) { SetConnection(error); return; }
            SetConnection(LangExtension.Get("support_link_connected"));
            if (_openTicketId.Length > 0) await OpenTicketAsync(_openTicketId);
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }

    /// <summary>
    /// Opens the selected ticket thread and rebuilds the bubble list from the
    /// messages[] array - mine on the right, the other side on the left.
    /// </summary>
    /// <param name="id">Ticket row id from the list.</param>
    private async Task OpenTicketAsync(string id)
    {
        _openTicketId = id;
        PaintSelection();
        try
        {
            var (root, error) = await Task.Run(() => SupportService.FetchTicketAsync(id));
            // When the fetch returns no root, the previous header and thread stay as they are. The
            // error value is not shown here.
            if (root == null) return;

            // Read before the cooldown, which asks whether this ticket (not the one open before) is closed.
            _ticketClosed = J(root.Value, "status") == "closed";
            // Remember who ended it: only then does a reply re-open it.
            _closedByTechnician = _ticketClosed && J(root.Value, "closedBy") == "tech";

            // A cooldown left on the shared screen from another ticket is some
            // other conversation's clock—apply this ticket's state from zero.
            ClearReplyWait();
            ApplyReplyWait(root.Value);

            var canReply = !_ticketClosed || _closedByTechnician;
            if (SendReplyBtn != null) SendReplyBtn.Visibility = canReply ? Visibility.Visible : Visibility.Collapsed;
            // The reply box goes with its send button (New ticket and a closed ticket hide both).
            if (ReplyBoxWrap != null) ReplyBoxWrap.Visibility = canReply ? Visibility.Visible : Visibility.Collapsed;
            // Another ticket's line (closed, auto reply, a failed send) does not stay under this one.
            SetReplyError("");
            if (ReplyBox != null) ReplyBox.PlaceholderText = LangExtension.Get(_ticketClosed ? (canReply ? "support_start_reopen" : "support_thread_closed") : "support_reply_placeholder");
            if (!canReply && ReplyError != null) { ReplyError.Text = ClosedTicketText(); ReplyError.Visibility = Visibility.Visible; }

            if (TicketPersonName != null) TicketPersonName.Text = PersonName(J(root.Value, "authorName"), J(root.Value, "author"));
            if (TicketSubjectLine != null) TicketSubjectLine.Text = J(root.Value, "subject");
            var status = J(root.Value, "status");
            if (ThreadStatusPill != null) { PaintThreadStatus(string.IsNullOrEmpty(status) ? "open" : status); ThreadStatusPill.Visibility = Visibility.Visible; }
            // Category pill: colored by seriousness.
            if (ThreadCategoryPill != null)
            {
                var (category, sev) = CategoryInfo(J(root.Value, "topic"), J(root.Value, "meta"), J(root.Value, "techAttack"));
                if (category.Length > 0) { PaintCategoryPill(category, sev); ThreadCategoryPill.Visibility = Visibility.Visible; }
                else ThreadCategoryPill.Visibility = Visibility.Collapsed;
            }

            ApplyDeviceCard(ExtractDevice(root.Value));

            var username = App.CurrentUsername.Trim();
            if (username.Length == 0 && Microsoft.UI.Xaml.Application.Current is App app)
                username = app.username.Trim();

            if (ThreadLog != null) ThreadLog.Children.Clear();
            if (ThreadEmpty != null) ThreadEmpty.Visibility = Visibility.Collapsed;
            if (TicketEmpty != null) TicketEmpty.Visibility = Visibility.Collapsed;
            if (ThreadPane != null) ThreadPane.Visibility = Visibility.Visible;
            if (TicketForm != null) TicketForm.Visibility = Visibility.Collapsed;

            // A missing, non-array or empty messages value shows the empty-thread text. The thread
            // log was cleared above, so nothing stale stays on screen.
            if (!root.Value.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array || messages.GetArrayLength() == 0)
            {
                if (ThreadEmpty != null) { ThreadEmpty.Text = LangExtension.Get("support_thread_empty"); ThreadEmpty.Visibility = Visibility.Visible; }
                return;
            }

            var autoSent = false;
            foreach (var message in messages.EnumerateArray())
            {
                var bubble = TicketBubble(message, username);
                if (bubble != null) ThreadLog?.Children.Add(bubble);
                // A single message flagged auto is enough to show the automatic-reply notice for
                // the whole thread.
                if (message.TryGetProperty("auto", out var auto) && auto.ValueKind == JsonValueKind.True) autoSent = true;
            }
            if (autoSent && ReplyError != null)
            {
                ReplyError.Text = LangExtension.Get("support_thread_auto");
                ReplyError.Visibility = Visibility.Visible;
            }

            ScrollThread();
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }

    private async void SendReply_Click(object sender, RoutedEventArgs e)
    {
        // A reply needs an open ticket and must not start while another operation is busy.
        if (_busy || string.IsNullOrWhiteSpace(_openTicketId)) return;
        var text = ReplyBox?.Text ?? "";
        if (string.IsNullOrWhiteSpace(text)) return;

        if (!TryPrepareReplyAttachment(out var attachment, out _, out var error))
        {
            SetReplyError(error);
            return;
        }

        SetReplyBusy(true, LangExtension.Get("support_reply_send"));
        try
        {
            var (result, sendError) = await Task.Run(() => SupportService.ReplyTicketAsync(
                _openTicketId,
                text,
                TicketReplyMethod.Api,
                attachment));
            // A null result means the send failed. The typed text and the attachment are kept so
            // the user can retry.
            if (result is null)
            {
                SetReplyError(sendError);
                return;
            }

            if (ReplyBox != null) ReplyBox.Text = "";
            ClearReplyAttachment();
            if (ReplyError != null) ReplyError.Visibility = Visibility.Collapsed;
            // The thread is reloaded before the list, so the new message and the server's new
            // cooldown appear first.
            await OpenTicketAsync(_openTicketId);
            await RefreshTicketsAsync();
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
            SetReplyError(LangExtension.Get("support_network_error"));
        }
        finally
        {
            SetReplyBusy(false, LangExtension.Get("support_reply_send"));
        }
    }

    private static string J(JsonElement row, string name)
    {
        // A non-string property value makes GetString throw. An absent property gives "".
        return row.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
    }

    private static string ClosedTicketText()
    {
        // The language is detected from a known localized string. Polish text is used when it
        // starts with "Aktualna", and English otherwise.
        return LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal)
            ? "Ta sprawa jest zamknięta. Nowa wiadomość nie wejdzie."
            : "This ticket is closed. A new message will not go through.";
    }

    /// <summary>Status label (open/waiting/closed) in the list and thread header.</summary>
    private static string StatusLabel(string status) => status switch
    {
        "waiting" => LangExtension.Get("support_status_waiting"),
        "closed" => LangExtension.Get("support_status_closed"),
        _ => LangExtension.Get("support_status_open")
    };

    private static (Brush Bg, Brush Fg) StatusColors(string status) => status switch
    {
        "waiting" => (Res("SwWarnSoftBrush"), Res("SwWarnBrush")),
        "closed" => (new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), Res("SwMutedBrush")),
        _ => (Res("SwAccSoftBrush"), Res("SwAccBrush"))
    };

    /// <summary>Rounded status badge for open / waiting / closed tickets.</summary>
    private static Border StatusPill(string status)
    {
        var (bg, fg) = StatusColors(status);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        content.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = fg, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = StatusLabel(status), Foreground = fg, FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SwFontSemiBold"], FontSize = 11, TextAlignment = TextAlignment.Left });
        return new Border { Child = content, Background = bg, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2, 9, 3), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
    }

    private void PaintThreadStatus(string status)
    {
        var (bg, fg) = StatusColors(status);
        if (ThreadStatusPill != null) ThreadStatusPill.Background = bg;
        if (ThreadStatusDot != null) ThreadStatusDot.Fill = fg;
        if (ThreadStatus != null) { ThreadStatus.Foreground = fg; ThreadStatus.Text = StatusLabel(status); }
    }
}
