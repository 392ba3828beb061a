using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// FriendsSync's poll (friends_sync through FriendsApi) against the stand-in API server on 127.0.0.1.
public class FriendsSyncTests
{
    public FriendsSyncTests()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-fs-").FullName);
        UserDataVault.WriteUserDataJson("""{"username":"Ann","password":"x"}""");
    }

    private static async Task<ApiServer.ApiServer> ServerWithInviteAsync()
    {
        var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        Assert.True((await FriendsApi.CallAsync("friends_set_nick", new() { ["nick"] = "ann_1" })).Ok);
        // A second member (another uid) invites me by nick; the stand-in takes plain fields.
        using var http = new HttpClient();
        foreach (var form in new[] { ("friends_set_nick", "nick", "bob_2"), ("friends_add", "nick", "ann_1") })
            await http.PostAsync(new Uri(server.BaseAddress, "api/friends.php"), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["action"] = form.Item1, ["uid"] = "other-uid", [form.Item2] = form.Item3,
            }));
        return server;
    }

    [Fact]
    public async Task Poll_fills_Current_from_the_server_and_raises_Changed()
    {
        using var server = await ServerWithInviteAsync();
        int changed = 0;
        Action onChanged = () => changed++;
        FriendsSync.Changed += onChanged;
        try { await FriendsSync.PollAsync(); }
        finally { FriendsSync.Changed -= onChanged; ApiAddress.Value = ""; }

        Assert.Equal("ok", FriendsSync.Status);
        Assert.Equal("ann_1", FriendsSync.Current?.Me.Nick);
        Assert.Equal("bob_2", Assert.Single(FriendsSync.Current!.Incoming).Nick);
        Assert.False(FriendsSync.Current.Stale);
        Assert.Equal(1, changed);
    }

    // Signing out and in with another account on this PC: the friends page and the tray window read that account's state.
    [Fact]
    public async Task Another_account_signed_in_on_this_PC_gets_its_own_friends_state()
    {
        using var server = await ServerWithInviteAsync();
        try
        {
            UserDataVault.WriteUserDataJson("""{"username":"Bob","password":"y"}""");
            await FriendsSync.PollAsync();
            Assert.Equal((null, true, 0), (FriendsSync.Current?.Me.Nick, FriendsSync.Current!.Me.NeedsNick, FriendsSync.Current.Incoming.Count));

            UserDataVault.WriteUserDataJson("""{"username":"Ann","password":"x"}""");
            await FriendsSync.PollAsync();
            Assert.Equal("ann_1", FriendsSync.Current?.Me.Nick);
        }
        finally { ApiAddress.Value = ""; }
    }

    [Fact]
    public async Task Server_gone_says_unavailable_and_keeps_the_last_good_state_as_stale()
    {
        using (await ServerWithInviteAsync())
            await FriendsSync.PollAsync();
        var good = FriendsSync.LastGood;
        Assert.NotNull(good);

        try { await FriendsSync.PollAsync(); }
        finally { ApiAddress.Value = ""; }

        Assert.Equal("unavailable", FriendsSync.Status);
        Assert.Same(good, FriendsSync.LastGood);
        Assert.True(FriendsSync.Current?.Stale);
        Assert.Equal("bob_2", Assert.Single(FriendsSync.Current!.Incoming).Nick);
    }
}
