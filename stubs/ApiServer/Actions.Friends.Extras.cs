using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ApiServer;

// The rest of the friends calls (FriendsView, FriendCardWindow, FriendsPeerActions, NotificationsBell,
// FriendsBios, FriendsPlanInvite): blocks, code, notifications, share answers, BIOS sharing, player cards and
// the PRO plan seats, which refuse like every licence: nobody has a plan to share.
public sealed partial class ApiServer
{
    private void AddFriendsExtrasActions()
    {
        OnMember("friends_block", (r, me) =>
        {
            if (State.ByPid(r["pid"]) is not { } other || other == me) return Fail("not_found");
            me.Friends.Remove(other.Pid);
            other.Friends.Remove(me.Pid);
            me.Invites.Remove(other.Pid);
            other.Invites.Remove(me.Pid);
            me.Blocked.Add(other.Pid);
            return Ok();
        });
        OnMember("friends_unblock", (r, me) => me.Blocked.Remove(r["pid"]) ? Ok() : Fail("not_found"));
        OnMember("friends_cancel", (r, me) => State.ByPid(r["pid"]) is { } other && other.Invites.Remove(me.Pid) ? Ok() : Fail("not_found"));
        OnMember("friends_code_reset", (_, me) =>
        {
            me.Code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            return Ok(new JsonObject { ["code"] = me.Code });
        });

        OnMember("friends_notify_read", (_, me) =>
        {
            me.Notices.ForEach(n => n.Read = true);
            return Ok();
        });
        OnMember("friends_notify_hide", (r, me) =>
            (r["id"] == "all" ? me.Notices.RemoveAll(_ => true) : me.Notices.RemoveAll(n => n.Id.ToString() == r["id"])) > 0 ? Ok() : Fail("not_found"));

        OnMember("friends_share_ack", (r, me) =>
        {
            Share? share = State.Shares.FirstOrDefault(s => s.Id.ToString() == r["id"] && s.To == me.Pid);
            if (share == null) return Fail("not_found");
            if (r["result"] is not ("imported" or "declined")) return Fail("bad_request");
            share.Ack = r["result"];
            return Ok();
        });

        OnMember("friends_bios_share_get", (_, me) => Ok(new JsonObject { ["share"] = me.BiosShare ? 1 : 0 }));
        OnMember("friends_bios_share_set", (r, me) =>
        {
            if (r["share"] is not ("0" or "1")) return Fail("bad_request");
            me.BiosShare = r["share"] == "1";
            return Ok(new JsonObject { ["share"] = me.BiosShare ? 1 : 0 });
        });

        // Player cards: no call of the app uploads this PC's card (FriendsCardBuilder builds it for
        // the screen only), so every member has none and the card list is empty.
        OnMember("friends_my_cards", (_, _) => Ok(new JsonObject { ["cards"] = new JsonArray() }));
        OnMember("friends_card_get", (r, me) => Friend(me, r["pid"]) is { } friend
            ? Ok(new JsonObject { ["privacy"] = int.TryParse(friend.Privacy, out int privacy) ? privacy : 0, ["cards"] = new JsonArray() })
            : Fail("not_found"));
        OnMember("friends_request_card", (r, me) =>
        {
            if (Friend(me, r["pid"]) is not { } friend) return Fail("not_found");
            Notify(friend, "card_request", me, r["message"].Trim());
            return Ok();
        });
        OnMember("friends_apply_setting", (r, me) => Friend(me, r["pid"]) == null ? Fail("not_found")
            : r["to"].Length == 0 ? Fail("bad_request") : Ok(new JsonObject { ["applied"] = 1 }));
        OnMember("friends_apply_all", (r, me) =>
        {
            if (Friend(me, r["pid"]) == null) return Fail("not_found");
            int count = r["keys"].Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
            return count == 0 ? Fail("bad_request") : Ok(new JsonObject { ["applied"] = count });
        });

        OnMember("friends_plan_info", (_, _) => Ok(new JsonObject
        {
            ["plan"] = null, ["free"] = 0, ["pids"] = new JsonArray(), ["members"] = new JsonArray(),
        }));
        OnMember("friends_plan_add", (_, _) => Fail("not_shared"));
        OnMember("friends_plan_answer", (_, _) => Fail("invite_invalid"));
    }

    private Member? Friend(Member me, string pid) => me.Friends.Contains(pid) ? State.ByPid(pid) : null;
}
