using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Social;

// The support page's chat (SupportService's support_chat_send) against the stand-in API server on 127.0.0.1.
public class SupportChatTests
{
    public SupportChatTests() => UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-sc-").FullName);

    [Fact]
    public async Task Answer_is_the_threads_last_assistant_turn_and_a_spent_daily_limit_gives_none()
    {
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            var history = new List<ChatTurn>();
            var first = await SupportService.AskChatAsync("How do I turn on the overlay?", history, new ChatStream(), CancellationToken.None);
            Assert.Equal(("Stand-in answer 1: How do I turn on the overlay?", false), (first.Reply, first.NeedsSupport));
            history.Add(new ChatTurn("How do I turn on the overlay?", first.Reply, first.NeedsSupport));
            var second = await SupportService.AskChatAsync("And the fan?", history, new ChatStream(), CancellationToken.None);
            Assert.Equal("Stand-in answer 2: And the fan?", second.Reply);

            await SupportService.AskChatAsync("Third question", history, new ChatStream(), CancellationToken.None);
            var spent = await SupportService.AskChatAsync("Fourth question", history, new ChatStream(), CancellationToken.None);
            Assert.Equal("", spent.Reply);
        }
        finally { ApiAddress.Value = ""; }
    }
}
