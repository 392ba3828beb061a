using System.Text.Json.Nodes;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Social;

// The friends page's share list: when friends_sync's shares_new changes, FriendsView loads the list with
// friends_share_list (box "in") through FriendsApi and reads id, kind, title, summary and peer.pid/nick.
public class FriendsShareListTests
{
    [Fact]
    public async Task A_share_a_friend_sent_is_counted_by_the_sync_and_listed_with_its_sender()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-share-").FullName);
        UserDataVault.WriteUserDataJson("""{"username":"Ann","password":"x"}""");
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        using var http = new HttpClient();
        // Another member (plain fields, its own uid): bob_2.
        async Task<JsonNode> Bob(params (string, string)[] fields)
        {
            var form = fields.ToDictionary(f => f.Item1, f => f.Item2);
            form["uid"] = "bob-uid";
            var reply = await http.PostAsync(new Uri(server.BaseAddress, "api/friends.php"), new FormUrlEncodedContent(form));
            return JsonNode.Parse(await reply.Content.ReadAsStringAsync())!;
        }
        try
        {
            Assert.True((await FriendsApi.CallAsync("friends_set_nick", new() { ["nick"] = "ann_1" })).Ok);
            await Bob(("action", "friends_set_nick"), ("nick", "bob_2"));
            await Bob(("action", "friends_add"), ("nick", "ann_1"));
            Assert.True((await FriendsApi.CallAsync("friends_add", new() { ["nick"] = "bob_2" })).Ok);
            string annPid = (string)(await Bob(("action", "friends_sync")))["friends"]![0]!["pid"]!;
            await Bob(("action", "friends_share_send"), ("to", annPid), ("kind", "xh"), ("title", "Dot"), ("summary", "green"), ("payload", "x"));

            await FriendsSync.PollAsync();
            Assert.Equal(1, FriendsSync.Current?.SharesNew);

            var r = await FriendsApi.CallAsync("friends_share_list", new() { ["box"] = "in" });
            Assert.True(r.Ok, r.Error);
            var share = Assert.Single(r.Root.GetProperty("shares").EnumerateArray());
            Assert.NotEqual("", FriendsSnapshot.Str(share, "id"));
            Assert.Equal(("xh", "Dot", "green"), (FriendsSnapshot.Str(share, "kind"), FriendsSnapshot.Str(share, "title"), FriendsSnapshot.Str(share, "summary")));
            Assert.Equal("bob_2", FriendsSnapshot.NullableStr(share.GetProperty("peer"), "nick"));
            Assert.Equal(FriendsSync.Current!.Friends.Single().Pid, FriendsSnapshot.Str(share.GetProperty("peer"), "pid"));
        }
        finally { ApiAddress.Value = ""; }
    }
}
