using System.Text.Json.Nodes;

namespace ApiServer;

// Friends (FriendsApi.CallAsync: "uid" names the caller): nick, invites, status, avatar, shares.
public sealed partial class ApiServer
{
    private void AddFriendsActions()
    {
        OnMember("friends_set_nick", (r, me) =>
        {
            string nick = r["nick"].Trim();
            if (nick.Length < 3 || nick.Length > 24 || !nick.All(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.'))
                return Fail("nick_invalid");
            if (State.Members.Values.Any(m => m != me && string.Equals(m.Nick, nick, StringComparison.OrdinalIgnoreCase)))
                return Fail("nick_taken");
            bool caseOnly = string.Equals(me.Nick, nick, StringComparison.OrdinalIgnoreCase);
            if (!caseOnly && me.NickNextAt > Now()) return Fail("nick_cooldown");
            if (!caseOnly) me.NickNextAt = Now() + 30 * 86400;
            me.Nick = nick;
            return Ok(new JsonObject { ["nick"] = nick });
        });

        OnMember("friends_add", (r, me) =>
        {
            Member? other = r["code"].Length > 0
                ? State.Members.Values.FirstOrDefault(m => string.Equals(m.Code, CodeOf(r["code"]), StringComparison.OrdinalIgnoreCase))
                : State.Members.Values.FirstOrDefault(m => m.Nick.Length > 0 && string.Equals(m.Nick, r["nick"].Trim(), StringComparison.OrdinalIgnoreCase));
            if (other == null || other.Blocked.Contains(me.Pid)) return Fail("not_found");
            if (other == me) return Fail("self");
            // Privacy bit 32: the member takes no invites (the friends page's and tray window's switch).
            if (int.TryParse(other.Privacy, out int privacy) && (privacy & 32) != 0 && !me.Invites.Contains(other.Pid)) return Fail("invites_off");
            if (me.Nick.Length == 0) return Fail("need_nick");
            if (me.Friends.Contains(other.Pid) || other.Invites.Contains(me.Pid)) return Fail("already");
            if (me.Invites.Remove(other.Pid))
            {
                me.Friends.Add(other.Pid);
                other.Friends.Add(me.Pid);
                Notify(other, "friend_accepted", me);
                return Ok(new JsonObject { ["state"] = "accepted" });
            }
            other.Invites.Add(me.Pid);
            Notify(other, "friend_invite", me);
            return Ok(new JsonObject { ["state"] = "sent" });
        });

        OnMember("friends_respond", (r, me) =>
        {
            Member? other = State.ByPid(r["pid"]);
            if (other == null || !me.Invites.Remove(other.Pid)) return Fail("not_found");
            if (r["accept"] == "1")
            {
                me.Friends.Add(other.Pid);
                other.Friends.Add(me.Pid);
                Notify(other, "friend_accepted", me);
            }
            return Ok();
        });

        OnMember("friends_remove", (r, me) =>
        {
            Member? other = State.ByPid(r["pid"]);
            if (other == null) return Fail("not_found");
            bool removed = me.Friends.Remove(other.Pid) | other.Friends.Remove(me.Pid) | other.Invites.Remove(me.Pid);
            return removed ? Ok() : Fail("not_found");
        });

        OnMember("friends_profile_get", (_, me) =>
        {
            var friends = new JsonObject();
            foreach (string pid in me.Friends)
                if (State.ByPid(pid) is { } friend)
                    friends[pid] = new JsonObject { ["st"] = LiveStatus(friend), ["av"] = NullIfEmpty(friend.Avatar) };
            JsonNode? status = LiveStatus(me) is { } text ? new JsonObject { ["t"] = text, ["exp"] = me.StatusExpires } : null;
            return Ok(new JsonObject
            {
                ["me"] = new JsonObject { ["status"] = status, ["av"] = NullIfEmpty(me.Avatar) },
                ["friends"] = friends,
            });
        });

        OnMember("friends_status_set", (r, me) =>
        {
            me.Status = r["text"].Trim();
            me.StatusExpires = long.TryParse(r["ttl"], out long ttl) && ttl > 0 ? Now() + ttl : 0;
            JsonNode? status = me.Status.Length > 0 ? new JsonObject { ["t"] = me.Status, ["exp"] = me.StatusExpires } : null;
            return Ok(new JsonObject { ["status"] = status });
        });

        OnMember("friends_set_privacy", (r, me) =>
        {
            me.Privacy = r["privacy"];
            return Ok();
        });

        OnMember("friends_avatar_set", (r, me) =>
        {
            // An own photo is a PRO feature (the app's avatar menu offers it to paid PRO only); no member is paid.
            if (r["img"].Length > 0) return Fail("need_pro");
            if (r["preset"].Length > 0) me.Avatar = "preset:" + r["preset"];   // FriendAvatar.PresetPrefix: the app draws it from its official set
            else return Fail("bad_request");
            return Ok(new JsonObject { ["av"] = me.Avatar });
        });

        OnMember("friends_avatar_remove", (_, me) =>
        {
            me.Avatar = "";
            return Ok(new JsonObject { ["av"] = null });
        });

        OnMember("friends_avatar_img", (r, me) =>
        {
            Member? owner = r["pid"].Length > 0 ? State.ByPid(r["pid"]) : me;
            if (owner == null || !owner.AvatarImages.TryGetValue(r["hash"], out var image)) return Fail("not_found");
            return Ok(new JsonObject { ["img"] = Convert.ToBase64String(image) });
        });

        OnMember("friends_share_send", (r, me) =>
        {
            Member? to = State.ByPid(r["to"]);
            if (to == null || !me.Friends.Contains(to.Pid)) return Fail("not_found");
            var share = new Share(State.NextId(), me.Pid, to.Pid, r["kind"], r["title"], r["summary"], r["payload"], Now());
            State.Shares.Add(share);
            Notify(to, "share_received", me);
            return Ok(new JsonObject { ["id"] = share.Id });
        });

        OnMember("friends_share_get", (r, me) =>
        {
            Share? share = State.Shares.FirstOrDefault(s => s.Id.ToString() == r["id"] && (s.To == me.Pid || s.From == me.Pid));
            if (share == null) return Fail("not_found");
            return Ok(new JsonObject
            {
                ["share"] = new JsonObject
                {
                    ["id"] = share.Id, ["from"] = share.From, ["to"] = share.To, ["kind"] = share.Kind,
                    ["title"] = share.Title, ["summary"] = share.Summary, ["payload"] = share.Payload, ["at"] = share.At,
                },
            });
        });

        // The shares sent to me that I have not answered (FriendsView's loader, on a new shares_new):
        // id as a string, the sender as "peer".
        OnMember("friends_share_list", (r, me) => r["box"] != "in" ? Fail("bad_request") : Ok(new JsonObject
        {
            ["shares"] = new JsonArray(State.Shares.Where(s => s.To == me.Pid && s.Ack.Length == 0).Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id.ToString(), ["kind"] = s.Kind, ["title"] = s.Title, ["summary"] = s.Summary,
                ["peer"] = new JsonObject { ["pid"] = s.From, ["nick"] = State.ByPid(s.From)?.Nick },
            }).ToArray()),
        }));

        // The whole friends state of the caller (FriendsSync's poll): me, friends, invites both
        // ways, blocks, the count of new shares sent to me, my notifications. The stand-in keeps
        // no presence, so friends read "offline".
        OnMember("friends_sync", (_, me) => Ok(new JsonObject
        {
            ["me"] = new JsonObject
            {
                ["nick"] = NullIfEmpty(me.Nick), ["code"] = me.Code, ["needs_nick"] = me.Nick.Length == 0, ["nick_next_at"] = me.NickNextAt,
                ["privacy"] = int.TryParse(me.Privacy, out int privacy) ? privacy : 0,
                ["status"] = LiveStatus(me), ["av"] = NullIfEmpty(me.Avatar),
            },
            ["friends"] = new JsonArray(me.Friends.Select(State.ByPid).OfType<Member>().Select(f => (JsonNode)new JsonObject
            {
                ["pid"] = f.Pid, ["nick"] = f.Nick, ["state"] = "offline", ["game"] = "",
            }).ToArray()),
            ["incoming"] = Peers(me.Invites.Select(State.ByPid).OfType<Member>()),
            ["outgoing"] = Peers(State.Members.Values.Where(m => m.Invites.Contains(me.Pid))),
            ["blocked"] = Peers(me.Blocked.Select(State.ByPid).OfType<Member>()),
            ["invite"] = new Uri(BaseAddress, "f/" + me.Code).ToString(),
            ["shares_new"] = State.Shares.Count(s => s.To == me.Pid && s.Ack.Length == 0),
            ["notifications"] = new JsonArray(me.Notices.Select(n => (JsonNode)new JsonObject
            {
                ["id"] = n.Id.ToString(), ["kind"] = n.Kind, ["params"] = n.Params.DeepClone(), ["read"] = n.Read, ["at"] = n.At,
            }).ToArray()),
        }));

        OnMember("friends_report", (r, me) =>
        {
            State.Reports.Add((r["action"], new Dictionary<string, string>(r.Fields) { ["reporter"] = me.Pid }));
            return Ok();
        });
    }

    /// <summary>A notification for <paramref name="to"/> about what <paramref name="from"/> did; <paramref name="text"/> is its line where the kind has none.</summary>
    private void Notify(Member to, string kind, Member from, string text = "") =>
        to.Notices.Add(new Notice(State.NextId(), kind, new JsonObject { ["nick"] = from.Nick, ["text"] = text }, Now()));

    /// <summary>Adds an action of a member: the request must name a uid.</summary>
    private void OnMember(string action, Func<ApiRequest, Member, string> handler) =>
        _actions[action] = r => r["uid"].Length == 0 ? Fail("auth") : handler(r, State.Member(r["uid"]));

    /// <summary>A friend code as the app sends it (FriendsView's and the tray window's add box): the code, "sw"-prefixed
    /// and grouped by a space or hyphen, or an invite link ending in /f/code.</summary>
    private static string CodeOf(string text)
    {
        string code = text.Trim();
        int link = code.LastIndexOf("/f/", StringComparison.OrdinalIgnoreCase);
        if (link >= 0) code = code[(link + 3)..].TrimEnd('/');
        code = string.Concat(code.Where(c => c is not (' ' or '-')));
        return code.Length == 10 && code.StartsWith("sw", StringComparison.OrdinalIgnoreCase) ? code[2..] : code;
    }

    private static string? LiveStatus(Member member) =>
        member.Status.Length > 0 && (member.StatusExpires == 0 || member.StatusExpires > Now()) ? member.Status : null;

    private static JsonArray Peers(IEnumerable<Member> members) =>
        new(members.Select(m => (JsonNode)new JsonObject { ["id"] = m.Pid, ["nick"] = m.Nick }).ToArray());

    private static string? NullIfEmpty(string text) => text.Length > 0 ? text : null;
}
