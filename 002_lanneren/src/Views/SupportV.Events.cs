/*
 * Handles the support page's send actions and the captcha picture: replying to an open ticket,
 * sending a new ticket, drawing the captcha and one step of the reply-wait timer. Both send
 * handlers share the _busy flag, so neither starts while the other's request is in flight. Both
 * post form fields through PostAsync and read an "ok" flag and an "error" string from the JSON
 * answer. A null answer is treated as offline. After a successful send, they reload the ticket or
 * ticket list so the screen shows the server's state.
 */
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;

namespace lanneren.Views;

public sealed partial class SupportV
{
    /// <summary>
    /// Returns silently if busy, if the ticket is closed, if no ticket is open, or while the reply
    /// wait has not yet passed.
    /// </summary>
    private async void OnSendReply()
    {
        if (_busy || _ticketClosed || ReplyBox == null || _openTicketId.Length == 0) return;
        if (_replyReadyUtc >   DateTimeOffset.UtcNow) return;
        var text = (ReplyBox.Text ?? "").Trim();
        // Trimmed text shorter than two characters, such as "a", is ignored without a message.
        if (text.Length < 2) return;
        _busy = true;
        if (SendReplyBtn != null) SendReplyBtn.IsEnabled = false;
        // The finally below always clears _busy. It re-enables the button only if no wait is
        // pending and the button is still visible, so a closed ticket keeps it hidden.
        try
        {
            using var doc = await PostAsync("support_ticket_reply", f => f["text"] = text);
            if (doc == null) { ShowOffline(true); SayTicket(LangExtension.Get("support_offline", null));  return; }
            string err = doc.RootElement.TryGetProperty("error", out var er) ? er.GetString() ?? "" : "";
            // Success needs ok true and an empty error. On "reply_wait", the root goes to
            // ApplyReplyWait. On "closed", the input is hidden and _ticketClosed is set, so later
            // calls stop at the first check.
            if (doc.RootElement.TryGetProperty("ok", out var okp) && okp.ValueKind == JsonValueKind.True && err.Length == 0)
            { ReplyBox.Text = ""; await OpenTicketAsync(_openTicketId); }
            else if (err == "reply_wait") ApplyReplyWait(doc.RootElement);
            else if (err == "closed") { _ticketClosed = true; if (ReplyBoxWrap != null) ReplyBoxWrap.Visibility = Visibility.Collapsed; if (SendReplyBtn != null) SendReplyBtn.Visibility = Visibility.Collapsed; SayTicket(ClosedTicketText()); await OpenTicketAsync(_openTicketId); }
            else SayTicket(ErrorText(err.Length > 0 ? err : "fail"));
        }
        finally { _busy = false; if (_replyReadyUtc > DateTimeOffset.UtcNow) TickReplyWait(); else if (SendReplyBtn != null && SendReplyBtn.Visibility == Visibility.Visible) SendReplyBtn.IsEnabled = true; }
    }

    private async void OnSendTicket()
    {
        if (_busy || TicketEmail == null || TicketSubject == null || TicketBody == null) return;
        var email = (TicketEmail.Text ?? "").Trim();
        var subject = (TicketSubject.Text ?? "").Trim();
        var body = (TicketBody.Text ?? "").Trim();
        if (!email.Contains('@') || email.Length < 5) { SayTicket(LangExtension.Get("support_need_email", null)); return; }
        if (subject.Length < 3) { SayTicket(LangExtension.Get("support_need_subject", null)); return; }
        if (body.Length < 10) { SayTicket(LangExtension.Get("support_need_body", null)); return; }
        var captcha = (CaptchaAnswer?.Text ?? "").Trim();
        // An empty token means no captcha is loaded or the last one was used up by a successful
        // send.
        if (captcha.Length < 4 || _captchaToken.Length == 0) { SayTicket(LangExtension.Get("support_captcha_need", null)); return; }
        _busy = true;
        if (SendTicketBtn != null) SendTicketBtn.IsEnabled = false;
        SayTicket(LangExtension.Get("support_busy", null));
        try
        {
            using var doc = await PostAsync("support_ticket_send", f =>
            {
                f["subject"] = subject; f["body"] = body;
                f["user_email"] = email;
                f["captcha"] = captcha;
                f["captcha_token"] = _captchaToken;
            });
            if (doc == null) { ShowOffline(true); SayTicket(LangExtension.Get("support_offline", null)); return; }
            var root = doc.RootElement;
            string err = root.TryGetProperty("error", out var er) ? er.GetString() ?? "" : "";
            // Any error string counts as failure, even if ok is true.
            if (!(root.TryGetProperty("ok", out var okp) && okp.ValueKind == JsonValueKind.True) || err.Length > 0)
            {
                // A captcha_invalid answer carries a new captcha, which is applied, and the old
                // answer is cleared.
                if (err == "captcha_invalid") { ApplyCaptcha(root); if (CaptchaAnswer != null) CaptchaAnswer.Text = ""; }
                SayTicket(ErrorText(err.Length > 0 ? err : "fail")); return;
            }
            // A missing code leaves an empty slot in the sent message.
            string code = root.TryGetProperty("code", out var cd) ? cd.GetString() ?? "" : "";
            SayTicket(string.Format(LangExtension.Get("support_ticket_sent", null), code));
            TicketSubject.Text = "";
            TicketBody.Text = "";
            // The captcha went with this ticket: the next one gets a new picture and an empty answer.
            if (CaptchaAnswer != null) CaptchaAnswer.Text = "";
            _captchaToken = "";
            // Not awaited, so the ticket list refresh runs without waiting for the new picture.
            _ = LoadCaptchaAsync();
            await RefreshTicketsAsync();
        }
        finally { _busy = false; if (SendTicketBtn != null) SendTicketBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Accepts raw SVG text or a base64 SVG data URI. Anything without "&lt;svg", and any
    /// exception, leaves the current image unchanged.
    /// </summary>
    private async Task DrawCaptcha(string image)
    {
        try
        {
            var svgText = image;
            // Strips the data URI prefix and decodes the base64 payload as UTF-8.
            if (image.StartsWith("data:image/svg+xml;base64,", StringComparison.OrdinalIgnoreCase))
                svgText = Encoding.UTF8.GetString(Convert.FromBase64String(image["data:image/svg+xml;base64,".Length..]));
            if (!svgText.Contains("<svg", StringComparison.OrdinalIgnoreCase)) return;
            var src = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource();
            var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var dw = new Windows.Storage.Streams.DataWriter(ms))
            {
                dw.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                dw.WriteString(svgText);
                // DetachStream keeps disposing the writer from closing the stream that the image
                // still reads.
                await dw.StoreAsync(); dw.DetachStream();
            }
            // Rewinds to the start, since writing left the position at the end.
            ms.Seek(0);
            await src.SetSourceAsync(ms);
            if (CaptchaImage != null) CaptchaImage.Source = src;
        }
        catch { }
    }

    /// <summary>
    /// Waits 400 ms, then runs TickReplyWait on the UI thread. Cancellation ends the loop without a
    /// tick.
    /// </summary>
    private async Task TickReplyTimerAsync(CancellationToken token)
    {
        try { await Task.Delay(400, token); } catch (OperationCanceledException) { return; }
        if (this.DispatcherQueue == null) return;
        this.DispatcherQueue.TryEnqueue(() => TickReplyWait());
    }
}
