using System.Net;
using System.Net.Sockets;
using lanneren.Engine;
using lanneren.Engine.ApiCrypto;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// The friends profile mirror (friends_profile_get through FriendsApi, the ApiAddress setting points it at 127.0.0.1)
// and the avatar cache, whose hash names the file on disk.
public class FriendsProfilesTests
{
    public FriendsProfilesTests() =>
        lanneren.Engine.Management.UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-fp-").FullName);

    private static async Task<List<string>> WithServerAsync(string reply, Func<Task> call)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var actions = new List<string>();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch { return; }
                string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // The transport encrypts each field name and value.
                var form = System.Web.HttpUtility.ParseQueryString(body);
                foreach (string? k in form.AllKeys)
                    if (k != null && ApiCryptoV2.DecryptAny(k) == "action") lock (actions) actions.Add(ApiCryptoV2.DecryptAny(form[k]!));
                var bytes = System.Text.Encoding.UTF8.GetBytes(reply);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        ApiAddress.Value = $"http://127.0.0.1:{port}/";
        try { await call(); return actions; }
        finally { ApiAddress.Value = ""; http.Stop(); }
    }

    [Fact]
    public async Task Refresh_mirrors_the_server_and_a_pending_avatar_that_went_live_counts_as_approved()
    {
        FriendsProfiles.SetMine(new MyProfile(null, 0, null, "aaaaaaaaaaaaaaaaaaaaaaaa"));
        var actions = await WithServerAsync(
            """{"ok":true,"me":{"status":{"t":"afk","exp":42},"av":"aaaaaaaaaaaaaaaaaaaaaaaa"},"friends":{"p2":{"st":"gg","av":"bbbbbbbbbbbbbbbbbbbbbbbb"}}}""",
            () => FriendsProfiles.RefreshAsync());

        Assert.Equal(new[] { "friends_profile_get" }, actions);
        Assert.Equal(new MyProfile("afk", 42, "aaaaaaaaaaaaaaaaaaaaaaaa", null), FriendsProfiles.Me);
        Assert.Equal(new FriendProfile("gg", "bbbbbbbbbbbbbbbbbbbbbbbb"), FriendsProfiles.Of("p2"));
        Assert.True(FriendsProfiles.LastAvatarDecision?.Approved);
    }

    [Fact]
    public async Task A_pending_avatar_that_vanished_without_going_live_counts_as_rejected()
    {
        FriendsProfiles.SetMine(new MyProfile(null, 0, "cccccccccccccccccccccccc", "aaaaaaaaaaaaaaaaaaaaaaaa"));
        await WithServerAsync("""{"ok":true,"me":{"av":"cccccccccccccccccccccccc"},"friends":{}}""", () => FriendsProfiles.RefreshAsync());

        Assert.False(FriendsProfiles.LastAvatarDecision?.Approved);
        Assert.Null(FriendsProfiles.Of("p2"));
    }

    [Fact]
    public async Task Avatar_hash_of_the_right_length_but_not_hex_gives_no_file()
    {
        string hash = "..\\..\\..\\0123456789abcde";
        Assert.Equal(24, hash.Length);
        Assert.Null(await FriendsProfiles.AvatarFileAsync("p1", hash, large: false));
    }
}
