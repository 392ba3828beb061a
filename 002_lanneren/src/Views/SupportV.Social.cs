using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

// The page members its chat (SupportService), ticket and confirm-card code calls.
public sealed partial class SupportV
{
    readonly List<ChatTurn> _history = new();
    bool _chatStarted;
    CancellationTokenSource _chatCts;
    ChatStream _chatStream;
    UIElement _activeBubble;
    string _lastOpenedTicketId = "";
    IReadOnlyList<JsonElement> _ticketRows = Array.Empty<JsonElement>();
    bool _closedByTechnician;

    /// <summary>**bold**, [label](url) and bare http(s) links, as FillRich reads them.</summary>
    private static readonly Regex RichToken = new(
        @"\*\*(?<b>.+?)\*\*|\[(?<lt>[^\]]+)\]\((?<lu>https?://[^)\s]+)\)|(?<u>https?://[^\s)\]]+)",
        RegexOptions.CultureInvariant);

    /// <summary>A chat bubble of the user or the assistant, risen into view when <paramref name="animate"/>.</summary>
    private UIElement Bubble(string text, bool mine, bool animate)
    {
        UIElement bubble = Bubble(text, mine, "", mine ? "" : AiLabel());
        if (animate) Rise(bubble);
        return bubble;
    }

    /// <summary>The turns before the question being sent (the last entry of _history is that question).</summary>
    private IReadOnlyList<ChatTurn> BuildChatHistory(string question) =>
        _history.Count > 0 && _history[^1].Us == question ? _history.Take(_history.Count - 1).ToList() : _history.ToList();

    /// <summary>The confirm card under the newest reply: apply and cancel go through GuideCard.</summary>
    private UIElement ConfirmCard(SupportGuideStep guide, string stamp)
    {
        bool pl = SupportGuide.Polish();
        Button yes = new() { Content = SupportGuide.ConfirmYes(guide), Style = (Style)Application.Current.Resources["SwAccentButton"], MinHeight = 34d };
        Button no = new() { Content = SupportGuide.ConfirmNo(), Style = (Style)Application.Current.Resources["SwGhostButton"], MinHeight = 34d };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8d };
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        StackPanel stack = new() { Spacing = 8d };
        stack.Children.Add(new TextBlock
        {
            Text = SupportGuide.ConfirmTitle(), FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
            FontSize = 14d, Foreground = Res("SwFgBrush")
        });
        stack.Children.Add(new TextBlock { Text = SupportGuide.ConfirmBody(guide), TextWrapping = TextWrapping.Wrap, FontSize = 13d, Foreground = Res("SwMutedBrush") });
        stack.Children.Add(buttons);
        Border card = new()
        {
            Child = stack, Padding = new Thickness(15d, 12d, 15d, 12d), MaxWidth = 560d, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(16d, 16d, 16d, 5d), BorderThickness = new Thickness(1d),
            BorderBrush = Res("SwWarnBrush"), Background = Res("SwWarnSoftBrush"), Margin = new Thickness(0d, 2d, 0d, 0d)
        };
        GuideCard guideCard = new() { Buttons = buttons, Card = card, Owner = this, Stamp = stamp, Pl = pl, Guide = guide };
        yes.Click += guideCard.OnApply;
        no.Click += guideCard.OnCancel;
        return card;
    }

    /// <summary>
    /// The newest reply's step, as PaintThread places one: a change gets its confirm card under the reply (once per
    /// proposal, by the same stamp), anything else (a page or control to show) runs at once.
    /// </summary>
    private void PlaceGuideStep(SupportGuideStep? pending)
    {
        if (pending is not { } step) return;
        string stamp = step.Do + "|" + step.Nav + "|" + step.Focus + "|" + step.Value;
        if (string.Equals(stamp, _guideStamp, StringComparison.Ordinal)) return;
        if (step.Do == "set") { ChatLog?.Children.Add(ConfirmCard(step, stamp)); return; }
        _guideStamp = stamp;
        SupportGuide.Ask(step);
    }

    // ---- the page's own API calls (ticket form, chat reset, status) ----

    private static Task<JsonDocument> PostAsync(string action, Action<Dictionary<string, string>> fill) =>
        SupportService.PostAsync(action, fill);

    private static string ErrorText(string code) => SupportService.ErrorText(code);

    private void SayTicket(string text)
    {
        if (TicketStatus != null) TicketStatus.Text = text;
    }

    /// <summary>The chat's daily limit and reachability.</summary>
    private async Task RefreshStatusAsync()
    {
        using var doc = await PostAsync("support_chat_status", null);
        if (doc == null)
        {
            ShowOffline(true);
            SetLimit(LangExtension.Get("support_offline"));
            return;
        }
        ShowOffline(false);
        PaintGuard(doc.RootElement);
    }

    /// <summary>Sets the page up on first showing (tabs, greeting) and reloads the tickets and the open thread.</summary>
    private async Task RefreshTicketsAndThreadAsync()
    {
        BuildChips();
        if (ChatLog != null && ChatLog.Children.Count == 0)
        {
            RenderHelpEntry();
            ChatLog.Children.Add(QuickPrompts());
        }
        if (ChatOnly) return;
        await RefreshTicketsAsync();
    }

    // ---- chat chrome ----

    /// <summary>The page's three tabs (what the chat can do, chat, tickets); the tab shows its pane.</summary>
    private void BuildChips()
    {
        if (Tabs == null || Tabs.Items.Count > 0) return;
        bool pl = SupportGuide.Polish();
        Tabs.Items.Add(pl ? "Co potrafi czat" : "What chat can do");
        Tabs.Items.Add(pl ? "Czat" : "Chat");
        Tabs.Items.Add(pl ? "Zgłoszenia" : "Tickets");
        Tabs.SelectionChanged += (_, _) =>
        {
            if (ModeCaps != null) ModeCaps.IsChecked = Tabs.SelectedIndex == 0;
            if (ModeChat != null) ModeChat.IsChecked = Tabs.SelectedIndex == 1;
            if (ModeTicket != null) ModeTicket.IsChecked = Tabs.SelectedIndex == 2;
            Mode_Checked(Tabs, null);
        };
        Tabs.SelectedIndex = ChatOnly ? 1 : 0;
    }

    /// <summary>An empty chat log with the assistant's greeting.</summary>
    private void RenderHelpEntry()
    {
        if (ChatLog == null) return;
        ChatLog.Children.Clear();
        _chatRows.Clear();
        _quickRow = null;
        ChatLog.Children.Add(Bubble(LangExtension.Get("support_ai_hello"), false, "", AiLabel()));
    }

    private void EnsureBackToChooser()
    {
        if (ChooseHelpBtn != null) ChooseHelpBtn.Visibility = Visibility.Collapsed;
        if (BackToChooserBtn != null) BackToChooserBtn.Visibility = Visibility.Visible;
    }

    /// <summary>The note under a reply that hands the case to the support team.</summary>
    private UIElement SupportNoticeCard(bool hasTicket)
    {
        bool pl = SupportGuide.Polish();
        string text = hasTicket
            ? (pl ? "Przekazuję to zespołowi wsparcia. Odpowiedź przyjdzie w Twoim zgłoszeniu." : "I am handing this to the support team. The answer will come in your ticket.")
            : (pl ? "Przekazuję to zespołowi wsparcia. Opisz sprawę w zgłoszeniu obok." : "I am handing this to the support team. Describe it in a ticket next to the chat.");
        return new Border
        {
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13d, Foreground = Res("SwFgBrush") },
            Padding = new Thickness(12d, 8d, 12d, 8d), MaxWidth = 560d, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(10d), BorderThickness = new Thickness(1d),
            BorderBrush = Res("SwAccBrush"), Background = Res("SwAccSoftBrush"), Margin = new Thickness(42d, 2d, 0d, 0d)
        };
    }

    private void JumpToChatBottom() => ChatScroll?.ChangeView(null, ChatScroll.ScrollableHeight, null, true);

    private void JumpToThreadBottom() => ThreadScroll?.ChangeView(null, ThreadScroll.ScrollableHeight, null, true);

    // ---- tickets ----

    /// <summary>The reply box for the open ticket, or the new-ticket form when none is open.</summary>
    private void ShowReplyForm()
    {
        if (_openTicketId.Length == 0) { NewTicket_Click(this, null); return; }
        if (ReplyBoxWrap != null) ReplyBoxWrap.Visibility = Visibility.Visible;
        if (SendReplyBtn != null) SendReplyBtn.Visibility = Visibility.Visible;
    }

    /// <summary>The new-ticket form's send button (OnSendTicket checks the fields and posts the ticket).</summary>
    private void SendTicket_Click(object sender, RoutedEventArgs e) => OnSendTicket();

    private void SetConnection(string text)
    {
        if (TicketLinkStatus != null) TicketLinkStatus.Text = text;
    }

    /// <summary>The ticket list: one card per ticket (subject, status), a staff reply not yet seen marked.</summary>
    private void PaintList()
    {
        if (TicketList == null) return;
        TicketList.Children.Clear();
        _ticketCards.Clear();
        bool unread = false;
        foreach (JsonElement row in _ticketRows)
        {
            string id = Text(row, "id");
            if (id.Length == 0) continue;
            string lastAuthor = Text(row, "lastAuthor");
            string messageId = Text(row, "lastMessageId");
            bool fresh = lastAuthor == "staff" && !SupportInbox.IsSeen(id, messageId);
            unread |= fresh;
            StackPanel content = new() { Spacing = 4d };
            content.Children.Add(new TextBlock
            {
                Text = Text(row, "subject"), TextWrapping = TextWrapping.Wrap, FontSize = 13.5d, Foreground = Res("SwFgBrush"),
                FontFamily = fresh ? (FontFamily)Application.Current.Resources["SwFontSemiBold"] : FontFamily
            });
            content.Children.Add(StatusPill(Text(row, "status")));
            Button card = new()
            {
                Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Style = (Style)Application.Current.Resources["SwGhostButton"]
            };
            card.Click += OpenTicketOnClick(id, lastAuthor, messageId);
            _ticketCards[id] = card;
            TicketList.Children.Add(card);
        }
        SupportInbox.SetUnread(unread);
        PaintSelection();
    }

    /// <summary>Marks the open ticket's card in the list.</summary>
    private void PaintSelection()
    {
        if (_openTicketId.Length > 0) _lastOpenedTicketId = _openTicketId;
        foreach (KeyValuePair<string, Button> pair in _ticketCards)
            pair.Value.BorderBrush = Res(pair.Key == _openTicketId ? "SwAccBrush" : "SwLineBrush");
    }

    /// <summary>The name on the thread header: the author's shown name, else the author, else this account.</summary>
    private string PersonName(string authorName, string author)
    {
        if (!string.IsNullOrWhiteSpace(authorName)) return authorName.Trim();
        if (!string.IsNullOrWhiteSpace(author)) return author.Trim();
        return AccountName();
    }

    /// <summary>The thread's category (topic, else meta) and its seriousness: 1 when the ticket is marked as an attack on the PC.</summary>
    private static (string Category, int Severity) CategoryInfo(string topic, string meta, string techAttack)
    {
        string category = !string.IsNullOrWhiteSpace(topic) ? topic.Trim() : (meta ?? "").Trim();
        bool attack = techAttack is "1" or "true" or "yes";
        return (category, attack ? 1 : 0);
    }

    private void PaintCategoryPill(string category, int severity)
    {
        if (ThreadCategoryPill == null) return;
        ThreadCategoryPill.Background = Res(severity > 0 ? "SwWarnSoftBrush" : "SwAccSoftBrush");
        ThreadCategoryPill.Child = new TextBlock
        {
            Text = category, FontSize = 11d, Foreground = Res(severity > 0 ? "SwWarnBrush" : "SwAccBrush"),
            FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"]
        };
    }

    /// <summary>The device lines the ticket carries ("device": text, or an object of name/value pairs).</summary>
    private static string ExtractDevice(JsonElement root)
    {
        if (!root.TryGetProperty("device", out JsonElement device)) return "";
        if (device.ValueKind == JsonValueKind.String) return device.GetString() ?? "";
        if (device.ValueKind != JsonValueKind.Object) return "";
        StringBuilder sb = new();
        foreach (JsonProperty p in device.EnumerateObject())
        {
            string value = Text(device, p.Name);
            if (value.Length > 0) sb.Append(sb.Length > 0 ? "\n" : "").Append(p.Name).Append(": ").Append(value);
        }
        return sb.ToString();
    }

    private void ApplyDeviceCard(string device)
    {
        if (ThreadDevice == null) return;
        ThreadDevice.Text = device;
        ThreadDevice.Visibility = device.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One thread message: the user's on the right, the team's (or the assistant's auto reply) on the left.</summary>
    private UIElement TicketBubble(JsonElement message, string username)
    {
        string body = Text(message, "body");
        if (body.Length == 0) body = Text(message, "text");
        if (body.Trim().Length == 0) return null;
        string author = Text(message, "author");
        string authorName = Text(message, "authorName");
        bool mine = author == "user" || (username.Length > 0 && string.Equals(authorName, username, StringComparison.OrdinalIgnoreCase));
        bool auto = message.TryGetProperty("auto", out JsonElement a) && a.ValueKind == JsonValueKind.True;
        string who = mine ? "" : auto ? AiLabel() : authorName.Length > 0 ? authorName : TeamLabel();
        return Bubble(body.Trim(), mine, Text(message, "created"), who, !mine && !auto);
    }

    /// <summary>The page has no file picker for replies, so a reply goes without an attachment.</summary>
    private bool TryPrepareReplyAttachment(out string attachment, out string name, out string error)
    {
        attachment = null;
        name = "";
        error = "";
        return true;
    }

    /// <summary>Nothing to drop: replies carry no attachment (see TryPrepareReplyAttachment).</summary>
    private void ClearReplyAttachment() { }

    private void SetReplyError(string error)
    {
        if (ReplyError == null) return;
        ReplyError.Text = error ?? "";
        ReplyError.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Locks the reply box while a reply is sent; when it ends, a running cooldown keeps it locked.</summary>
    private void SetReplyBusy(bool busy, string label)
    {
        _busy = busy;
        if (ReplyBox != null) ReplyBox.IsEnabled = !busy;
        if (SendReplyBtn != null)
        {
            SendReplyBtn.IsEnabled = !busy;
            SendReplyBtn.Content = busy ? label + "…" : label;
        }
        if (!busy && _replyReadyUtc > DateTimeOffset.UtcNow) TickReplyWait();
    }

    /// <summary>A string or number property as text; anything else is empty.</summary>
    private static string Text(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out JsonElement v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => ""
        };
    }
}
