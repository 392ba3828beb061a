using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Games;

// A game with no optimize run is "not optimized" for every reader: the resolver gives Never, and the
// MCP catalog's optimized filter, the seek advice and Home's badge dot test it as None.
public class GameOptStateTests
{
    [Fact]
    public void A_game_never_optimized_reads_as_None_where_the_filters_test_it()
    {
        GameOptKind kind = GameOptResolver.Resolve("G-never-run-" + Guid.NewGuid().ToString("N"));

        Assert.True(kind == GameOptKind.None);
    }
}
