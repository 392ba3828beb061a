using lanneren.Engine;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Games;

// The game-suggestions board (GamesSuggestions window's client) against the stand-in API server on 127.0.0.1.
public class GameSuggestionsTests
{
    [Fact]
    public void A_suggested_game_takes_one_vote_per_user()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-sugg-").FullName);
        UserDataVault.WriteUserDataJson("""{"username":"Ann","password":"x"}""");
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            var api = new gamesSugestions();
            Assert.Equal("Added", api.AddGame("Half-Life 3"));
            Assert.Equal("Voted", api.VoteForGame("Half-Life 3"));
            Assert.Equal("Before", api.VoteForGame("Half-Life 3"));
            Assert.Equal("Half-Life 3|1", api.GameListGet());
            Assert.Equal("Half-Life 3", api.GetMyVotes());
        }
        finally { ApiAddress.Value = ""; }
    }
}
