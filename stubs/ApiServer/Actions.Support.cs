using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ApiServer;

// The support page (SupportService, SupportV, BiosTuneAi): the chat, one thread per uid with a fixed stand-in
// answer (no model behind it) and a small daily message limit; and the tickets, sent behind a captcha (its
// image a bitmap of digits) and answered by the team through State.StaffReply.
public sealed partial class ApiServer
{
    private const int SupportDailyLimit = 3;
    private readonly Dictionary<string, List<(string Role, string Content)>> _supportThreads = new(StringComparer.Ordinal);

    /// <summary>Chat messages asked per uid and day: a new thread (support_chat_reset) does not give the day's messages back.</summary>
    private readonly Dictionary<string, int> _supportAsked = new(StringComparer.Ordinal);

    private void AddSupportActions()
    {
        _actions["support_chat_send"] = r =>
        {
            string uid = SupportOwner(r);
            if (r["chat_text"].Trim().Length == 0) return Fail("bad_request");
            if (!_supportThreads.TryGetValue(uid, out var thread)) _supportThreads[uid] = thread = new();
            int asked = SupportDailyLimit - SupportRemaining(r);
            if (asked >= SupportDailyLimit) return Fail("daily_limit");
            _supportAsked[SupportDay(r)] = asked + 1;
            thread.Add(("user", r["chat_text"]));
            thread.Add(("assistant", "Stand-in answer " + (asked + 1) + ": " + r["chat_text"].Split('\n')[0]));
            return SupportThread(thread, SupportDailyLimit - asked - 1);
        };
        _actions["support_chat_reset"] = r =>
        {
            _supportThreads.Remove(SupportOwner(r));
            return SupportThread(new(), SupportRemaining(r));
        };
        _actions["support_chat_status"] = r => Ok(new JsonObject { ["dailyLimit"] = SupportDailyLimit, ["remaining"] = SupportRemaining(r) });

        _actions["support_captcha"] = _ => Ok(new JsonObject { ["captcha"] = NewCaptcha() });
        _actions["support_ticket_send"] = r =>
        {
            bool solved = State.Captchas.Remove(r["captcha_token"], out var answer)
                && string.Equals(answer, r["captcha"].Trim(), StringComparison.OrdinalIgnoreCase);
            if (!solved) return Fail("captcha_invalid", new JsonObject { ["captcha"] = NewCaptcha() });
            string email = r["user_email"].Trim(), subject = r["subject"].Trim(), body = r["body"].Trim();
            if (!email.Contains('@') || subject.Length < 3 || body.Length < 10) return Fail("bad_request");
            var ticket = new Ticket(State.NextId(), Convert.ToHexString(RandomNumberGenerator.GetBytes(3)), SupportOwner(r), subject);
            ticket.Messages.Add(new TicketMessage(State.NextId(), "user", r["username"], body, Now()));
            State.Tickets.Add(ticket);
            return Ok(new JsonObject { ["id"] = ticket.Id, ["code"] = ticket.Code });
        };
        _actions["support_ticket_list"] = r => Ok(new JsonObject
        {
            ["tickets"] = new JsonArray(State.Tickets.Where(t => t.Owner == SupportOwner(r)).Select(t => (JsonNode)new JsonObject
            {
                ["id"] = t.Id, ["code"] = t.Code, ["subject"] = t.Subject, ["status"] = "open",
                ["lastAuthor"] = t.Messages[^1].Author, ["lastMessageId"] = t.Messages[^1].Id,
            }).ToArray()),
        });
        _actions["support_ticket_get"] = r => OwnTicket(r) is { } t
            ? Ok(new JsonObject
            {
                ["ticket"] = new JsonObject
                {
                    ["id"] = t.Id, ["code"] = t.Code, ["subject"] = t.Subject, ["status"] = "open", ["author"] = "user",
                    ["messages"] = new JsonArray(t.Messages.Select(m => (JsonNode)new JsonObject
                    {
                        ["id"] = m.Id, ["author"] = m.Author, ["authorName"] = m.AuthorName, ["body"] = m.Body, ["created"] = DateTimeOffset.FromUnixTimeSeconds(m.Created).ToString("yyyy-MM-dd HH:mm"),
                    }).ToArray()),
                },
            })
            : Fail("forbidden");
        _actions["support_ticket_reply"] = r =>
        {
            if (OwnTicket(r) is not { } ticket) return Fail("forbidden");
            if (r["ticket_body"].Trim().Length == 0) return Fail("bad_request");
            var message = new TicketMessage(State.NextId(), "user", r["username"], r["ticket_body"].Trim(), Now());
            ticket.Messages.Add(message);
            return Ok(new JsonObject { ["id"] = message.Id });
        };
    }

    /// <summary>Whose thread and tickets: the install's uid, else the signed-in user name.</summary>
    private static string SupportOwner(ApiRequest r) => r["uid"].Length > 0 ? r["uid"] : r["username"];

    private Ticket? OwnTicket(ApiRequest r) => State.Tickets.FirstOrDefault(t => t.Id.ToString() == r["ticket_id"] && t.Owner == SupportOwner(r));

    /// <summary>The day's AI messages left (the chat's and the BIOS photo reader's).</summary>
    private int SupportRemaining(ApiRequest r) => SupportDailyLimit - _supportAsked.GetValueOrDefault(SupportDay(r));

    private static string SupportDay(ApiRequest r) => SupportOwner(r) + "|" + DateTime.UtcNow.ToString("yyyy-MM-dd");

    /// <summary>3x5 pixel digits 0-9, rows top first, three bits a row.</summary>
    private static readonly int[] Digits = { 0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7249, 0x7BEF, 0x7BCF };

    private const int CaptchaScale = 6, CaptchaMargin = 12;

    /// <summary>A new captcha of five digits: its token and its image, a 24-bit BMP data URI.</summary>
    private JsonObject NewCaptcha()
    {
        string code = RandomNumberGenerator.GetInt32(100000).ToString("D5");
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        State.Captchas[token] = code;
        int width = code.Length * 4 * CaptchaScale - CaptchaScale + 2 * CaptchaMargin, height = 5 * CaptchaScale + 2 * CaptchaMargin;
        int stride = (width * 3 + 3) & ~3;
        using var bmp = new MemoryStream();
        using (var w = new BinaryWriter(bmp))
        {
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + stride * height); w.Write(0); w.Write(54);
            w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)24);
            w.Write(0); w.Write(stride * height); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    byte shade = Ink(code, x - CaptchaMargin, y - CaptchaMargin) ? (byte)0x20 : (byte)0xF0;
                    w.Write(shade); w.Write(shade); w.Write(shade);
                }
                w.Write(new byte[stride - width * 3]);
            }
        }
        return new JsonObject { ["token"] = token, ["image"] = "data:image/bmp;base64," + Convert.ToBase64String(bmp.ToArray()) };
    }

    private static bool Ink(string code, int x, int y)
    {
        if (x < 0 || y < 0 || y >= 5 * CaptchaScale) return false;
        int cell = x / (4 * CaptchaScale), col = x % (4 * CaptchaScale) / CaptchaScale;
        if (cell >= code.Length || col == 3) return false;
        return (Digits[code[cell] - '0'] >> (14 - y / CaptchaScale * 3 - col) & 1) == 1;
    }

    private static string SupportThread(List<(string Role, string Content)> thread, int remaining) => Ok(new JsonObject
    {
        ["messages"] = new JsonArray(thread.Select(t => (JsonNode)new JsonObject { ["role"] = t.Role, ["content"] = t.Content }).ToArray()),
        ["dailyLimit"] = SupportDailyLimit, ["remaining"] = remaining,
    });
}
