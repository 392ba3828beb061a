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
}
