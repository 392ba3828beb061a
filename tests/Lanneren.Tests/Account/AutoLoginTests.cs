using System.Web;
using lanneren;
using lanneren.Engine;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Account;

// "Automatic login" / "QR login" of the login window: Functions.AutoLogin opens a session on the stand-in
// API server, the link (browser and QR) names it, and the poll stores the account once the session's page
// confirms one, as the login window stores a sign-in.
public class AutoLoginTests
{
    [Fact]
    public async Task A_confirmed_session_stores_its_account_and_nothing_before()
    {
        using var server = new ApiServer.ApiServer();
        server.Start();
        server.State.AddAccount("ann", "pw1");
        ApiAddress.Value = server.BaseAddress.ToString();
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-autologin-").FullName);
        try
        {
            new Functions().AutoLogin("en", openBrowser: false);
            var link = new Uri(Functions.LastAutoLoginUrl);
            Assert.Equal(server.BaseAddress.Authority, link.Authority);
            string session = HttpUtility.ParseQueryString(link.Query)["session"]!;

            await Task.Delay(1500);
            Assert.Equal(new[] { "", "" }, new Functions().GetLoginData());
            Assert.False(server.State.ConfirmAutoLogin(session, "bob"));
            Assert.True(server.State.ConfirmAutoLogin(session, "ann"));

            var until = DateTime.UtcNow.AddSeconds(10);
            while (new Functions().GetLoginData()[0] == "" && DateTime.UtcNow < until) await Task.Delay(100);
            Assert.Equal(new[] { "ann", "pw1" }, new Functions().GetLoginData());
        }
        finally { ApiAddress.Value = ""; }
    }

    // The login window calls AutoLogin on its UI thread and blocks it until the request ends, so the request must not
    // wait for that thread. This context runs posted work only on its own thread, which is blocked, as the UI thread is.
    [Fact]
    public void The_sign_in_request_completes_when_called_sync_under_a_single_thread_context()
    {
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            var call = Task.Factory.StartNew(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
                new Functions().AutoLogin("en", openBrowser: false);
            }, TaskCreationOptions.LongRunning);
            Assert.True(call.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(server.BaseAddress.Authority, new Uri(Functions.LastAutoLoginUrl).Authority);
        }
        finally { ApiAddress.Value = ""; }
    }

    private sealed class BlockedThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }
}
