using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

public class GameCatalogFreshnessTests
{
    [Fact]
    public void A_day_first_dotted_date_is_read_day_first()
    {
        Assert.True(GameCatalogFreshness.TryParse("05.03.2024", out var when));
        Assert.Equal(new DateTimeOffset(2024, 3, 5, 0, 0, 0, TimeSpan.Zero), when);
    }
}
