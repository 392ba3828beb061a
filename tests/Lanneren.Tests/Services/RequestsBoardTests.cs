using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// The request-board client (RequestsApi's requests_* actions) against the stand-in API server on 127.0.0.1.
public class RequestsBoardTests
{
    public RequestsBoardTests() => UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-rb-").FullName);

    [Fact]
    public async Task Created_request_is_listed_and_a_vote_comes_back_in_the_counts()
    {
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            var created = await RequestsApi.CreateAsync("feature", "Dark tray menu", "Please add a dark tray menu.", null, null);
            Assert.True(created.Ok, created.Error);
            int id = RequestsApi.Int(created.Root, "id");

            var list = await RequestsApi.ListAsync("feature", "new", "all", "", 0, 30);
            var item = Assert.Single(list.Root.GetProperty("items").EnumerateArray());
            Assert.Equal(id, RequestsApi.Int(item, "id"));
            Assert.Equal(1, RequestsApi.Int(item, "mine"));

            var vote = await RequestsApi.VoteAsync(id, 1);
            Assert.Equal((1, 1, 1), (RequestsApi.Int(vote.Root, "score"), RequestsApi.Int(vote.Root, "ups"), RequestsApi.Int(vote.Root, "my")));
        }
        finally { ApiAddress.Value = ""; }
    }

    [Fact]
    public async Task A_comment_on_a_request_I_follow_reaches_the_inbox_watcher_and_mark_read_clears_it()
    {
        UserDataVault.WriteUserDataJson("""{"username":"Ann","password":"x"}""");
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            int id = RequestsApi.Int((await RequestsApi.CreateAsync("bug", "Tray icon blinks", "The tray icon blinks after sleep.", null, null)).Root, "id");
            // Another member (another uid) comments; the stand-in takes plain fields.
            using var http = new HttpClient();
            foreach (var form in new[] { ("friends_set_nick", "nick", "bob_2"), ("requests_comment", "text", "Same here.") })
                await http.PostAsync(new Uri(server.BaseAddress, "api/friends.php"), new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["action"] = form.Item1, ["uid"] = "other-uid", ["id"] = id.ToString(), [form.Item2] = form.Item3,
                }));

            await RequestsNotify.PollAsync();
            var n = Assert.Single(RequestsNotify.Items);
            Assert.Equal((id, "comment", 1), (n.RequestId, n.Kind, RequestsNotify.Unread));
            Assert.Contains("bob_2", RequestsNotify.Text(n));

            await RequestsNotify.MarkReadAsync();
            Assert.Equal(0, RequestsNotify.Unread);
        }
        finally { ApiAddress.Value = ""; }
    }

    // Signing out and in with another account on this PC: the bell's request notices are that account's, not the last one's.
    [Fact]
    public async Task Another_account_signed_in_on_this_PC_does_not_get_the_last_accounts_request_notices()
    {
        UserDataVault.WriteUserDataJson("""{"username":"Dana","password":"x"}""");
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            int id = RequestsApi.Int((await RequestsApi.CreateAsync("bug", "Tray menu is slow", "The tray menu opens slowly.", null, null)).Root, "id");
            using var http = new HttpClient();
            foreach (var form in new[] { ("friends_set_nick", "nick", "bob_2"), ("requests_comment", "text", "Here too.") })
                await http.PostAsync(new Uri(server.BaseAddress, "api/friends.php"), new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["action"] = form.Item1, ["uid"] = "other-uid", ["id"] = id.ToString(), [form.Item2] = form.Item3,
                }));
            await RequestsNotify.PollAsync();
            Assert.Single(RequestsNotify.Items);

            UserDataVault.WriteUserDataJson("""{"username":"Carl","password":"y"}""");
            await RequestsNotify.PollAsync();
            Assert.Empty(RequestsNotify.Items);
        }
        finally { ApiAddress.Value = ""; }
    }
}
