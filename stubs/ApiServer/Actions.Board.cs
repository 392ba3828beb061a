using System.Text.Json.Nodes;

namespace ApiServer;

// The request board (RequestsApi's requests_* actions through FriendsApi): requests, votes,
// follows and comments kept in State.Board. Nobody is on the team here: admin actions refuse.
public sealed partial class ApiServer
{
    private const int RequestsPerDay = 5;

    private void AddBoardActions()
    {
        OnMember("requests_list", (r, me) =>
        {
            // "open" (the page's first filter) is every request not yet done or rejected.
            var matching = State.Board.Where(b => (r["status"] is "" or "all" || b.Status == r["status"] || r["status"] == "open" && b.Status is not ("done" or "rejected"))
                && (r["q"].Length == 0 || b.Title.Contains(r["q"], StringComparison.OrdinalIgnoreCase))).ToList();
            IEnumerable<BoardItem> items = matching.Where(b => r["cat"] is "" or "all" || b.Cat == r["cat"]);
            items = r["sort"] == "new" ? items.OrderByDescending(b => b.Created) : items.OrderByDescending(b => b.Score).ThenByDescending(b => b.Created);
            int offset = int.TryParse(r["offset"], out int o) ? Math.Max(0, o) : 0;
            int limit = int.TryParse(r["limit"], out int l) ? Math.Clamp(l, 1, 100) : 30;
            var list = items.ToList();
            return Ok(new JsonObject
            {
                ["user"] = BoardName(me), ["admin"] = 0, ["me"] = BoardMe(me),
                ["items"] = new JsonArray(list.Skip(offset).Take(limit).Select(b => (JsonNode)Item(b, me)).ToArray()),
                ["more"] = offset + limit < list.Count ? 1 : 0, ["left"] = RequestsLeft(me),
                // The category tabs' counts, under the same status and search.
                ["counts"] = new JsonObject(matching.GroupBy(b => b.Cat).Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Count()))),
            });
        });

        OnMember("requests_get", (r, me) => State.Board.FirstOrDefault(b => b.Id.ToString() == r["id"]) is { } item
            ? Ok(new JsonObject
            {
                ["item"] = Item(item, me), ["following"] = item.Followers.Contains(me.Pid) ? 1 : 0, ["user"] = BoardName(me), ["me"] = BoardMe(me),
                // A bug report's attachment (the compose form's diagnostics box): its size only, the log is the team's.
                ["attach"] = item.AppVer.Length + item.Diag.Length > 0 ? new JsonObject { ["version"] = item.AppVer, ["probe_len"] = item.Diag.Length } : null,
                ["comments"] = new JsonArray(item.Comments.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id, ["author"] = c.Author, ["body"] = c.Body, ["mine"] = c.Pid == me.Pid ? 1 : 0, ["created"] = c.Created,
                }).ToArray()),
            })
            : Fail("not_found"));

        OnMember("requests_create", (r, me) =>
        {
            // Game and app requests are PRO, and no member here is paid.
            if (r["cat"] is "game" or "app") return Fail("need_pro");
            if (RequestsLeft(me) == 0) return Fail("limit");
            string title = r["title"].Trim(), body = r["body"].Trim();
            if (title.Length < 2) return Fail("bad_input", new JsonObject { ["field"] = "title" });
            if (State.Board.FirstOrDefault(b => string.Equals(b.Title, title, StringComparison.OrdinalIgnoreCase)) is { } same)
                return Fail("duplicate", new JsonObject { ["id"] = same.Id });
            var item = new BoardItem(State.NextId(), r["cat"], title, body, me.Pid, BoardName(me), Now()) { AppVer = r["app_ver"], Diag = r["diag"] };
            item.Followers.Add(me.Pid);
            State.Board.Add(item);
            return Ok(new JsonObject { ["id"] = item.Id });
        });

        OnMember("requests_vote", (r, me) =>
        {
            if (State.Board.FirstOrDefault(b => b.Id.ToString() == r["id"]) is not { } item) return Fail("not_found");
            if (item.Cat is "game" or "app") return Fail("need_pro");
            if (!int.TryParse(r["dir"], out int dir) || dir is < -1 or > 1) return Fail("bad_input");
            if (dir == 0) item.Votes.Remove(me.Pid);
            else item.Votes[me.Pid] = dir;
            return Ok(new JsonObject { ["score"] = item.Score, ["ups"] = item.Ups, ["downs"] = item.Downs, ["my"] = dir });
        });

        OnMember("requests_follow", (r, me) =>
        {
            if (State.Board.FirstOrDefault(b => b.Id.ToString() == r["id"]) is not { } item) return Fail("not_found");
            if (r["follow"] == "1") item.Followers.Add(me.Pid);
            else item.Followers.Remove(me.Pid);
            return Ok();
        });

        OnMember("requests_comment", (r, me) =>
        {
            if (State.Board.FirstOrDefault(b => b.Id.ToString() == r["id"]) is not { } item) return Fail("not_found");
            if (r["text"].Trim().Length < 2) return Fail("bad_input");
            var comment = new BoardComment(State.NextId(), me.Pid, BoardName(me), r["text"].Trim(), Now());
            item.Comments.Add(comment);
            foreach (string pid in item.Followers.Where(f => f != me.Pid))
                State.Inbox.Add(new InboxEntry(State.NextId(), pid, item.Id, "comment", BoardName(me), "", item.Title, Now()));
            item.Followers.Add(me.Pid);
            return Ok(new JsonObject
            {
                ["comment"] = new JsonObject { ["id"] = comment.Id, ["author"] = comment.Author, ["body"] = comment.Body, ["mine"] = 1, ["created"] = comment.Created },
            });
        });

        // My board identity; "anon" (the page's anonymity box) sets whether my nick is hidden.
        OnMember("requests_profile", (r, me) =>
        {
            if (r["anon"] is "0" or "1") me.BoardAnon = r["anon"] == "1";
            return Ok(new JsonObject { ["me"] = BoardMe(me) });
        });

        OnMember("requests_admin", (r, _) =>
        {
            State.Reports.Add((r["action"], new Dictionary<string, string>(r.Fields)));
            return Fail("forbidden");
        });

        OnMember("requests_report", (r, me) =>
        {
            if (State.Board.FirstOrDefault(b => b.Id.ToString() == r["id"]) is { } item && item.Pid == me.Pid) return Fail("bad_input");
            State.Reports.Add((r["action"], new Dictionary<string, string>(r.Fields) { ["reporter"] = me.Pid }));
            return Ok();
        });

        // The inbox of the requests I follow (RequestsNotify): mark-read and ack take "ids" (comma separated).
        OnMember("/api/requests/inbox", (_, me) => Ok(new JsonObject
        {
            ["items"] = new JsonArray(State.Inbox.Where(n => n.Pid == me.Pid).Select(n => (JsonNode)new JsonObject
            {
                ["id"] = n.Id, ["request_id"] = n.RequestId, ["kind"] = n.Kind, ["actor"] = n.Actor, ["extra"] = n.Extra,
                ["title"] = n.Title, ["at"] = n.At, ["read"] = n.Read ? 1 : 0,
            }).ToArray()),
        }));
        OnMember("/api/requests/mark-read", (r, me) =>
        {
            foreach (var n in Mine(r, me)) n.Read = true;
            return Ok();
        });
        OnMember("/api/requests/ack", (r, me) =>
        {
            var gone = Mine(r, me).ToList();
            State.Inbox.RemoveAll(gone.Contains);
            return Ok();
        });
    }

    /// <summary>How many more requests I may add today: a day's limit less what I added in the last 24 hours.</summary>
    private int RequestsLeft(Member me) => Math.Max(0, RequestsPerDay - State.Board.Count(b => b.Pid == me.Pid && b.Created > Now() - 86400));

    /// <summary>The name the board shows for me: my nick, or "user" and my id without a nick or when I hide it.</summary>
    private static string BoardName(Member me) => me.Nick.Length > 0 && !me.BoardAnon ? me.Nick : "user" + me.Pid;

    private static JsonObject BoardMe(Member me) => new() { ["nick"] = me.Nick, ["display"] = BoardName(me), ["anon"] = me.BoardAnon ? 1 : 0 };

    private IEnumerable<InboxEntry> Mine(ApiRequest r, Member me)
    {
        var ids = r["ids"].Split(',', StringSplitOptions.RemoveEmptyEntries);
        return State.Inbox.Where(n => n.Pid == me.Pid && ids.Contains(n.Id.ToString()));
    }

    private static JsonObject Item(BoardItem b, Member me) => new()
    {
        ["id"] = b.Id, ["cat"] = b.Cat, ["title"] = b.Title, ["body"] = b.Body, ["author"] = b.Author, ["created"] = b.Created,
        ["status"] = b.Status, ["score"] = b.Score, ["ups"] = b.Ups, ["downs"] = b.Downs,
        ["my"] = b.Votes.TryGetValue(me.Pid, out int my) ? my : 0, ["comments"] = b.Comments.Count, ["mine"] = b.Pid == me.Pid ? 1 : 0,
    };

    /// <summary>A JSON reply {"ok":false,"error":code, ...}.</summary>
    private static string Fail(string code, JsonObject fields)
    {
        var reply = new JsonObject { ["ok"] = false, ["error"] = code };
        foreach (var (key, value) in fields.ToList())
        {
            fields.Remove(key);
            reply[key] = value;
        }
        return reply.ToJsonString();
    }
}

internal sealed class BoardItem(int id, string cat, string title, string body, string pid, string author, long created)
{
    public int Id { get; } = id;
    public string Cat { get; } = cat;
    public string Title { get; } = title;
    public string Body { get; } = body;
    public string Pid { get; } = pid;
    public string Author { get; } = author;
    public long Created { get; } = created;
    public string Status { get; set; } = "new";
    public string AppVer { get; init; } = "";
    public string Diag { get; init; } = "";
    public Dictionary<string, int> Votes { get; } = new();
    public HashSet<string> Followers { get; } = new();
    public List<BoardComment> Comments { get; } = new();
    public int Ups => Votes.Values.Count(v => v > 0);
    public int Downs => Votes.Values.Count(v => v < 0);
    public int Score => Ups - Downs;
}

internal sealed class InboxEntry(int id, string pid, int requestId, string kind, string actor, string extra, string title, long at)
{
    public int Id { get; } = id;
    public string Pid { get; } = pid;
    public int RequestId { get; } = requestId;
    public string Kind { get; } = kind;
    public string Actor { get; } = actor;
    public string Extra { get; } = extra;
    public string Title { get; } = title;
    public long At { get; } = at;
    public bool Read { get; set; }
}

internal sealed record BoardComment(int Id, string Pid, string Author, string Body, long Created);
