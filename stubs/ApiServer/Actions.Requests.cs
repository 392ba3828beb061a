using System.Text.Json.Nodes;

namespace ApiServer;

// Friend requests (RequestsApi: the action is the request path, sent through FriendsApi).
public sealed partial class ApiServer
{
    private void AddRequestsActions()
    {
        OnMember("/api/requests/send", (r, me) =>
        {
            Member? to = State.ByPid(r["friendPublicKey"]) ?? State.Members.Values.FirstOrDefault(m => m.Code == r["friendPublicKey"]);
            if (to == null || !me.Friends.Contains(to.Pid)) return Fail("not_found");
            if (!int.TryParse(r["days"], out int days) || days <= 0) return Fail("bad_days");
            var request = new FriendRequest
            {
                Id = State.NextId(), From = me.Pid, To = to.Pid, Categories = r["categories"], Days = days, Note = r["note"], At = Now(),
            };
            State.Requests.Add(request);
            return Ok(new JsonObject { ["requestId"] = request.Id });
        });

        OnMember("/api/requests/accept", (r, me) => Decide(r, me, request => request.To == me.Pid, "accepted"));
        OnMember("/api/requests/decline", (r, me) => Decide(r, me, request => request.To == me.Pid, "declined"));
        OnMember("/api/requests/revoke", (r, me) => Decide(r, me, request => request.From == me.Pid, "revoked"));

        OnMember("/api/requests/list-outgoing", (_, me) => Ok(new JsonObject
        {
            ["requests"] = new JsonArray(State.Requests.Where(q => q.From == me.Pid).Select(q => (JsonNode)new JsonObject
            {
                ["id"] = q.Id, ["to"] = q.To, ["categories"] = q.Categories, ["days"] = q.Days,
                ["note"] = q.Note, ["status"] = q.Status, ["at"] = q.At,
            }).ToArray()),
        }));
    }

    /// <summary>Moves a pending request the caller may decide on to its new status.</summary>
    private string Decide(ApiRequest r, Member me, Func<FriendRequest, bool> mayDecide, string status)
    {
        FriendRequest? request = State.Requests.FirstOrDefault(q => q.Id.ToString() == r["requestId"] && mayDecide(q));
        if (request == null) return Fail("not_found");
        if (request.Status != "pending") return Fail("not_pending");
        request.Status = status;
        return Ok(new JsonObject { ["status"] = status });
    }
}
