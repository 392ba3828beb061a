using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Core;

public class RamDieGuessTests
{
    [Fact]
    public void Known_part_number_beats_the_density_guess()
    {
        var bdie = RamDieGuess.Guess("Samsung", "F4-3200C14-16GTZ K4A8G085WB-BCPB", "", null, 8f, 8, 3200, "?");
        Assert.Contains("B-die", bdie);
    }

    [Fact]
    public void Unknown_module_without_vendor_gives_the_missing_text()
    {
        Assert.Equal("?", RamDieGuess.Guess("", "XYZ-0000", "", null, 0f, 0, 2133, "?"));
    }
}
