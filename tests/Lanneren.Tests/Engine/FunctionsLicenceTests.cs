using System.Net;
using System.Net.Sockets;
using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Engine;

// Functions' account and trial calls against a licence server on 127.0.0.1 (the ApiAddress
// setting points the API there): only an explicit yes passes.
public class FunctionsLicenceTests
{
    // GetHwid stores its anchor in the user vault; other tests may leave it on a deleted folder.
    public FunctionsLicenceTests() =>
        lanneren.Engine.Management.UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-fn-").FullName);

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static async Task<(T result, List<string> actions)> WithServerAsync<T>(Func<string, string> reply, Func<Task<T>> call)
    {
        int port = FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var actions = new List<string>();
        var serve = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch { return; }
                string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var form = System.Web.HttpUtility.ParseQueryString(body);
                lock (actions) actions.Add(form["action"] ?? "");
                var bytes = System.Text.Encoding.UTF8.GetBytes(reply(form["action"] ?? ""));
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        ApiAddress.Value = $"http://127.0.0.1:{port}/";
        try { return (await call(), actions); }
        finally { ApiAddress.Value = ""; http.Stop(); }
    }

    [Fact]
    public async Task Login_passes_only_on_the_servers_yes()
    {
        var (ok, actions) = await WithServerAsync(a => a == "check_login" ? "Authentication pass" : "", () => new Functions().CheckLoginAsync("u", "p"));
        Assert.True(ok);
        Assert.Equal(new[] { "check_login" }, actions);
    }

    [Fact]
    public async Task Refusing_or_missing_server_grants_no_login_trial_or_partner_licence()
    {
        var f = new Functions();
        var (refused, _) = await WithServerAsync(a => a switch
        {
            "check_login" => "Authentication failed",
            "check_hwid_set_login" => "Wrong PC",
            _ => "no"
        }, async () => (await f.CheckLoginAsync("u", "p"), await f.CheckHwidSetLoginAsync("u", "p", false), f.CheckTrialFileResponse()));
        Assert.False(refused.Item1);
        Assert.NotEqual("OK", refused.Item2);
        Assert.NotEqual("active", refused.Item3);

        ApiAddress.Value = $"http://127.0.0.1:{FreePort()}/";
        try
        {
            Assert.False(await f.CheckLoginAsync("u", "p"));
            Assert.Equal("none", f.CheckTrialFileResponse());
            Assert.Equal("None", f.PartnerLicense());
            Assert.True(f.IsSevenDayTrialConsumedOnApi("not a date"));
        }
        finally { ApiAddress.Value = ""; }
    }
}
