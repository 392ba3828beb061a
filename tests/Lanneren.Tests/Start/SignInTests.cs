using lanneren;
using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Start;

// A sign-in through the app's Functions client against the stand-in API server on 127.0.0.1.
public class SignInTests
{
    [Fact]
    public async Task After_a_sign_in_the_session_calls_send_that_account()
    {
        using var server = new ApiServer.ApiServer();
        server.Start();
        server.State.AddAccount("ann", "pw1");
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            Assert.False(await new Functions().CheckLoginAsync("ann", "wrong"));
            Assert.True(await new Functions().CheckLoginAsync("ann", "pw1"));

            // The session's calls carry the signed-in account.
            Assert.True(await new SwApiClient().ItsOkAsync(1, 0));
            await new Functions().OnlineHeartbeatAsync();
            Assert.Contains(server.State.Reports, r => r.Action == "online_heartbeat" && r.Fields["username"] == "ann");
        }
        finally
        {
            ApiAddress.Value = "";
            App.Username = App.Password = null;
        }
    }
}
