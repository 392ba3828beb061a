using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Engine;
using lanneren.Services;

namespace lanneren.Core;

/// <summary>One chat exchange on the support page: what the user asked, what the assistant answered
/// (Eden) and whether the answer hands the case to the support team.</summary>
internal sealed record ChatTurn(string Us, string Eden, bool Support);

/// <summary>The reply channel of one chat request. Streamed is set when the reply was typed out on
/// screen while it arrived; the plain form post below answers in one piece, so it stays false.</summary>
internal sealed class ChatStream
{
    public bool Streamed { get; set; }
}

/// <summary>How a ticket reply is delivered.</summary>
internal enum TicketReplyMethod
{
    Api
}

/// <summary>
/// The support page's calls to the app's API, in the form BiosTuneAi already posts the chat in:
/// a form post of "action" (+ "locale", the saved account's uid and user name) to the API
/// host, where the ApiAddress setting points it at a server; the reply is JSON with "ok" and
/// "error" (daily_limit, rate_limited, captcha_invalid, reply_wait, closed, ...).
/// </summary>
internal static class SupportService
{
    /// <summary>The API host the support calls go to (same address as BiosTuneAi); ApiAddress resolves it.</summary>
    private const string ApiUrl = "https://api-v2.example/";

    private static readonly SwApiClient Api = new();

    /// <summary>Step is the reply's action (a change to confirm or a page to show), with the MCP switch on only.</summary>
    internal sealed record ChatReply(string Reply, bool NeedsSupport, SupportGuideStep? Step = null);

    /// <summary>Posts one action; null when the API gives no JSON answer (offline, "error", bad text).</summary>
    internal static async Task<JsonDocument> PostAsync(string action, Action<Dictionary<string, string>> fill)
    {
        var fields = new Dictionary<string, string>();
        fill?.Invoke(fields);
        fields["action"] = action;
        if (!fields.ContainsKey("locale")) fields["locale"] = Locale();
        try
        {
            string uid = await Api.GetUidOrEstablishAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(uid)) fields["uid"] = uid;
            string[] login = Api.GetLoginData();
            if (login.Length > 0 && !string.IsNullOrWhiteSpace(login[0])) fields["username"] = login[0].Trim();
            string raw = await Api.PostRequestAsync(ApiUrl, fields).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw) || raw == "error") return null;
            var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends the question (packed with the app state by SupportAppBridge, as BiosTuneAi does) and the
    /// earlier turns; the answer is the last assistant message of the returned thread. An empty Reply
    /// means no answer (the page shows its own error line).
    /// </summary>
    internal static async Task<ChatReply> AskChatAsync(string question, IReadOnlyList<ChatTurn> history, ChatStream stream, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        bool mcp = McpEnabled();
        string packed = mcp ? await SupportAppBridge.PackAsync(question).ConfigureAwait(false) : question;
        var turns = new List<object>();
        foreach (var turn in history)
        {
            turns.Add(new { role = "user", content = turn.Us });
            if (turn.Eden.Length > 0) turns.Add(new { role = "assistant", content = turn.Eden });
        }
        using var doc = await PostAsync("support_chat_send", f =>
        {
            f["chat_text"] = packed;
            f["chat_history"] = JsonSerializer.Serialize(turns);
        }).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (doc == null) return new ChatReply("", false);
        var root = doc.RootElement;
        if (!IsOk(root)) return new ChatReply("", false);
        string last = "";
        if (root.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
            foreach (var message in messages.EnumerateArray())
            {
                string role = FriendsSnapshot.Str(message, "role");
                string content = FriendsSnapshot.Str(message, "content");
                if (role != "user" && content.Length > 0) last = content;
            }
        string text = SupportGuide.Visible(last, out var step);
        text = mcp ? SupportGuide.Present(text) : SupportGuide.KnowledgeOnly(text);
        bool needs = root.TryGetProperty("needsSupport", out var ns) && ns.ValueKind == JsonValueKind.True;
        // The step as SupportV.PaintThread reads a reply's: normalized against the whole reply, and a Pro change
        // without a licence gives the licence note instead of a card that goes nowhere.
        SupportGuideStep? guide = mcp && step is { } s ? SupportGuide.Normalize(s, last) : null;
        if (guide is { Do: "set" } g && SupportGuide.NeedsPro(g.Focus) && !SupportGuide.HasPro())
        {
            if (!text.Contains(SupportGuide.LicenseReply(), StringComparison.Ordinal))
                text = string.IsNullOrWhiteSpace(text) ? SupportGuide.LicenseReply() : text.TrimEnd() + "\n\n" + SupportGuide.LicenseReply();
            guide = null;
        }
        return new ChatReply(text, needs, guide);
    }

    /// <summary>Starts a new chat thread on the server (the page has already dropped its own turns).</summary>
    internal static void ClearChatSession() => _ = ResetAsync();

    private static async Task ResetAsync()
    {
        using var doc = await PostAsync("support_chat_reset", null).ConfigureAwait(false);
    }

    /// <summary>A new captcha ({token, image} or {captcha: {...}}); an empty object when none came.</summary>
    internal static async Task<JsonElement> FetchCaptchaAsync()
    {
        using var doc = await PostAsync("support_captcha", null).ConfigureAwait(false);
        if (doc == null) return Empty();
        return doc.RootElement.Clone();
    }

    /// <summary>The user's own tickets ("tickets" array) or the error line to show.</summary>
    internal static async Task<(IReadOnlyList<JsonElement> Rows, string Error)> FetchOwnTicketsAsync()
    {
        using var doc = await PostAsync("support_ticket_list", null).ConfigureAwait(false);
        if (doc == null) return (Array.Empty<JsonElement>(), LangExtension.Get("support_offline"));
        var root = doc.RootElement;
        if (!IsOk(root)) return (Array.Empty<JsonElement>(), ErrorText(FriendsSnapshot.Str(root, "error")));
        if (!root.TryGetProperty("tickets", out var tickets) || tickets.ValueKind != JsonValueKind.Array)
            return (Array.Empty<JsonElement>(), "");
        return (tickets.EnumerateArray().Select(t => t.Clone()).ToList(), "");
    }

    /// <summary>One ticket with its messages (the "ticket" object, or the answer itself), or null and the error line.</summary>
    internal static async Task<(JsonElement? Root, string Error)> FetchTicketAsync(string id)
    {
        using var doc = await PostAsync("support_ticket_get", f => f["ticket_id"] = id).ConfigureAwait(false);
        if (doc == null) return (null, LangExtension.Get("support_offline"));
        var root = doc.RootElement;
        if (!IsOk(root)) return (null, ErrorText(FriendsSnapshot.Str(root, "error")));
        if (root.TryGetProperty("ticket", out var ticket) && ticket.ValueKind == JsonValueKind.Object) return (ticket.Clone(), "");
        return (root.Clone(), "");
    }

    /// <summary>Adds a reply to a ticket; the attachment is a file path (or null). Null result = not sent, with the error line.</summary>
    internal static async Task<(JsonElement? Result, string Error)> ReplyTicketAsync(string id, string text, TicketReplyMethod method, string attachment)
    {
        string name = "", data = "";
        if (!string.IsNullOrEmpty(attachment))
        {
            name = System.IO.Path.GetFileName(attachment);
            data = Convert.ToBase64String(await System.IO.File.ReadAllBytesAsync(attachment).ConfigureAwait(false));
        }
        using var doc = await PostAsync("support_ticket_reply", f =>
        {
            f["ticket_id"] = id;
            f["ticket_body"] = text;
            f["via"] = method.ToString().ToLowerInvariant();
            if (name.Length > 0) { f["attachment_name"] = name; f["attachment"] = data; }
        }).ConfigureAwait(false);
        if (doc == null) return (null, LangExtension.Get("support_offline"));
        var root = doc.RootElement;
        if (!IsOk(root)) return (null, ErrorText(FriendsSnapshot.Str(root, "error")));
        return (root.Clone(), "");
    }

    /// <summary>The user-facing line for an API error code; unknown or empty codes give the generic failure.</summary>
    internal static string ErrorText(string code) => code switch
    {
        "daily_limit" => LangExtension.Get("support_limit"),
        "rate_limited" => LangExtension.Get("support_rate"),
        "not_configured" => LangExtension.Get("support_offline"),
        "forbidden" => LangExtension.Get("support_forbidden"),
        "banned" => LangExtension.Get("support_banned"),
        "captcha_invalid" => LangExtension.Get("support_captcha_need"),
        _ => LangExtension.Get("support_fail")
    };

    /// <summary>"ok" true and no error code.</summary>
    private static bool IsOk(JsonElement root) =>
        root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True && FriendsSnapshot.Str(root, "error").Length == 0;

    private static JsonElement Empty()
    {
        using var doc = JsonDocument.Parse("{}");
        return doc.RootElement.Clone();
    }

    // Application.Current throws where no WinUI app runs (off Windows); then the chat goes without the
    // app state (as with the MCP switch off) and in Polish, LangExtension's default.
    private static bool McpEnabled()
    {
        try { return SupportAppBridge.McpEnabled; }
        catch (Exception) { return false; }
    }

    private static string Locale()
    {
        try { return ((Microsoft.UI.Xaml.Application.Current as App)?.language ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "pl"; }
        catch (Exception) { return "pl"; }
    }
}
