using System.Text.Json.Nodes;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Social;

// The social calls the friends page, the tray friends window and the Requests page post, answered by the
// stand-in API server: adding a friend by the invite link the sync hands out (and the "no invites" privacy
// bit), a preset avatar as the avatar builder reads it, the board identity the anonymity box sets, and the
// friends page's share list (friends_sync's shares_new, then friends_share_list box "in": id, kind, title,
// summary and peer.pid/nick).
public class FriendsAddAvatarBoardTests
{
    private static async Task WithServerAsync(Func<ApiServer.ApiServer, Func<(string, string)[], Task<JsonNode>>, Task> body)
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-social-").FullName);
        UserDataVault.WriteUserDataJson("""{"username":"Ann","password":"x"}""");
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        using var http = new HttpClient();
        // Another member (plain fields, its own uid).
        async Task<JsonNode> Bob(params (string, string)[] fields)
        {
            var form = fields.ToDictionary(f => f.Item1, f => f.Item2);
            form["uid"] = "bob-uid";
            var reply = await http.PostAsync(new Uri(server.BaseAddress, "api/friends.php"), new FormUrlEncodedContent(form));
            return JsonNode.Parse(await reply.Content.ReadAsStringAsync())!;
        }
        try { await body(server, Bob); }
        finally { ApiAddress.Value = ""; }
    }

    [Fact]
    public Task The_invite_link_from_the_sync_adds_its_owner_unless_they_take_no_invites() => WithServerAsync(async (_, bob) =>
    {
        Assert.True((await FriendsApi.CallAsync("friends_set_nick", new() { ["nick"] = "ann_1" })).Ok);
        await bob(new[] { ("action", "friends_set_nick"), ("nick", "bob_2") });
        await FriendsSync.PollAsync();
        string link = FriendsSync.Current!.Invite!;
        Assert.Contains("/f/", link);

        // Privacy bit 32 (PrivNoInvites, the tray window's "accept invites" off) refuses the add.
        Assert.True((await FriendsApi.CallAsync("friends_set_privacy", new() { ["privacy"] = "32" })).Ok);
        Assert.Equal("invites_off", (string?)(await bob(new[] { ("action", "friends_add"), ("code", link) }))["error"]);

        Assert.True((await FriendsApi.CallAsync("friends_set_privacy", new() { ["privacy"] = "0" })).Ok);
        Assert.Equal("sent", (string?)(await bob(new[] { ("action", "friends_add"), ("code", link) }))["state"]);
        await FriendsSync.PollAsync();
        Assert.Equal("bob_2", FriendsSync.Current!.Incoming.Single().Nick);
    });

    [Fact]
    public Task A_preset_avatar_comes_back_with_the_preset_prefix_the_avatar_builder_draws() => WithServerAsync(async (_, _) =>
    {
        var set = await FriendsApi.CallAsync("friends_avatar_set", new() { ["preset"] = "7" });
        Assert.True(set.Ok, set.Error);
        await FriendsProfiles.RefreshAsync();
        Assert.Equal("preset:7", FriendsProfiles.Me.Avatar);
    });

    [Fact]
    public Task The_anonymity_choice_is_the_board_identity_and_a_member_without_a_nick_is_signed_in() => WithServerAsync(async (_, _) =>
    {
        var list = await RequestsApi.ListAsync("all", "hot", "all", "", 0, 30);
        Assert.NotEqual("", RequestsApi.Str(list.Root, "user"));

        Assert.True((await FriendsApi.CallAsync("friends_set_nick", new() { ["nick"] = "ann_1" })).Ok);
        var anon = await RequestsApi.ProfileAsync(true);
        var me = anon.Root.GetProperty("me");
        Assert.Equal(("ann_1", 1), (RequestsApi.Str(me, "nick"), RequestsApi.Int(me, "anon")));
        Assert.NotEqual("ann_1", RequestsApi.Str(me, "display"));

        await RequestsApi.ProfileAsync(false);
        list = await RequestsApi.ListAsync("all", "hot", "all", "", 0, 30);
        Assert.Equal(("ann_1", 0), (RequestsApi.Str(list.Root.GetProperty("me"), "display"), RequestsApi.Int(list.Root.GetProperty("me"), "anon")));
    });

    [Fact]
    public Task A_bug_report_with_diagnostics_shows_its_attachment_in_the_detail() => WithServerAsync(async (_, _) =>
    {
        var created = await RequestsApi.CreateAsync("bug", "Tray icon blinks", "The tray icon blinks after sleep.", "1.2.3.4", "log line");
        var detail = await RequestsApi.GetAsync(RequestsApi.Int(created.Root, "id"));
        var attach = detail.Root.GetProperty("attach");
        Assert.Equal(("1.2.3.4", 8), (RequestsApi.Str(attach, "version"), RequestsApi.Int(attach, "probe_len")));
    });

    [Fact]
    public Task A_share_a_friend_sent_is_counted_by_the_sync_and_listed_with_its_sender() => WithServerAsync(async (_, bob) =>
    {
        Assert.True((await FriendsApi.CallAsync("friends_set_nick", new() { ["nick"] = "ann_1" })).Ok);
        await bob(new[] { ("action", "friends_set_nick"), ("nick", "bob_2") });
        await bob(new[] { ("action", "friends_add"), ("nick", "ann_1") });
        Assert.True((await FriendsApi.CallAsync("friends_add", new() { ["nick"] = "bob_2" })).Ok);
        string annPid = (string)(await bob(new[] { ("action", "friends_sync") }))["friends"]![0]!["pid"]!;
        await bob(new[] { ("action", "friends_share_send"), ("to", annPid), ("kind", "xh"), ("title", "Dot"), ("summary", "green"), ("payload", "x") });

        await FriendsSync.PollAsync();
        Assert.Equal(1, FriendsSync.Current?.SharesNew);

        var r = await FriendsApi.CallAsync("friends_share_list", new() { ["box"] = "in" });
        Assert.True(r.Ok, r.Error);
        var share = Assert.Single(r.Root.GetProperty("shares").EnumerateArray());
        Assert.NotEqual("", FriendsSnapshot.Str(share, "id"));
        Assert.Equal(("xh", "Dot", "green"), (FriendsSnapshot.Str(share, "kind"), FriendsSnapshot.Str(share, "title"), FriendsSnapshot.Str(share, "summary")));
        Assert.Equal("bob_2", FriendsSnapshot.NullableStr(share.GetProperty("peer"), "nick"));
        Assert.Equal(FriendsSync.Current!.Friends.Single().Pid, FriendsSnapshot.Str(share.GetProperty("peer"), "pid"));
    });
}
