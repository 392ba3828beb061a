using System.Text.Json.Nodes;

namespace ApiServer;

// The support chat (SupportService, BiosTuneAi): one thread per uid, a fixed stand-in answer (no model
// behind it) and a small daily message limit.
public sealed partial class ApiServer
{
    private const int SupportDailyLimit = 3;
    private readonly Dictionary<string, List<(string Role, string Content)>> _supportThreads = new(StringComparer.Ordinal);

    private void AddSupportActions()
    {
        _actions["support_chat_send"] = r =>
        {
            string uid = r["uid"].Length > 0 ? r["uid"] : r["username"];
            if (r["chat_text"].Trim().Length == 0) return Fail("bad_request");
            if (!_supportThreads.TryGetValue(uid, out var thread)) _supportThreads[uid] = thread = new();
            int asked = thread.Count(t => t.Role == "user");
            if (asked >= SupportDailyLimit) return Fail("daily_limit");
            thread.Add(("user", r["chat_text"]));
            thread.Add(("assistant", "Stand-in answer " + (asked + 1) + ": " + r["chat_text"].Split('\n')[0]));
            return SupportThread(thread, SupportDailyLimit - asked - 1);
        };
        _actions["support_chat_reset"] = r =>
        {
            _supportThreads.Remove(r["uid"].Length > 0 ? r["uid"] : r["username"]);
            return SupportThread(new(), SupportDailyLimit);
        };
    }

    private static string SupportThread(List<(string Role, string Content)> thread, int remaining) => Ok(new JsonObject
    {
        ["messages"] = new JsonArray(thread.Select(t => (JsonNode)new JsonObject { ["role"] = t.Role, ["content"] = t.Content }).ToArray()),
        ["dailyLimit"] = SupportDailyLimit, ["remaining"] = remaining,
    });
}
