using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Social;

// The support page's ticket form (SupportService's captcha, ticket send and list) against the stand-in API server on 127.0.0.1.
public class SupportTicketTests
{
    public SupportTicketTests() => UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-st-").FullName);

    [Fact]
    public async Task A_ticket_goes_in_with_its_captchas_answer_and_a_wrong_answer_is_refused_with_a_new_captcha()
    {
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            string token = (await SupportService.FetchCaptchaAsync()).GetProperty("captcha").GetProperty("token").GetString()!;
            using (var wrong = await SupportService.PostAsync("support_ticket_send", TicketForm(token, "x" + server.State.CaptchaAnswer(token))))
            {
                Assert.Equal("captcha_invalid", wrong!.RootElement.GetProperty("error").GetString());
                token = wrong.RootElement.GetProperty("captcha").GetProperty("token").GetString()!;
            }
            Assert.Empty((await SupportService.FetchOwnTicketsAsync()).Rows);

            using (var sent = await SupportService.PostAsync("support_ticket_send", TicketForm(token, server.State.CaptchaAnswer(token)!)))
                Assert.True(sent!.RootElement.GetProperty("ok").GetBoolean());
            var (rows, error) = await SupportService.FetchOwnTicketsAsync();
            Assert.Equal(("", "Overlay does not start"), (error, rows.Single().GetProperty("subject").GetString()));
        }
        finally { ApiAddress.Value = ""; }
    }

    // The fields the page's ticket form posts (SupportV.OnSendTicket).
    private static Action<Dictionary<string, string>> TicketForm(string token, string answer) => f =>
    {
        f["subject"] = "Overlay does not start";
        f["body"] = "The overlay stays hidden in every game.";
        f["user_email"] = "ann@example.com";
        f["captcha"] = answer;
        f["captcha_token"] = token;
    };
}
