using lanneren.Core;
using lanneren.Services.BiosTune;
using Xunit;

namespace Lanneren.Tests.Services;

public class BiosTuneDdr4Tests
{
    private static RamIdentityReport Ram(string maker, string die, string density) =>
        new() { Modules = new[] { new RamModuleIdentity { DramMaker = maker, Die = die, DensityText = density } } };

    [Fact]
    public void A_read_samsung_8gb_b_die_takes_the_full_path()
    {
        Ddr4Die d = BiosTuneDdr4.Classify(Ram("Samsung", "B-die", "8 Gb"));
        Assert.Equal("samsung_8gb_b", d.Key);
        Assert.Equal(Ddr4Path.Full, d.Path);
        Assert.True(d.Sure);
    }

    [Fact]
    public void A_guessed_b_die_is_not_sure_and_takes_only_the_mild_path()
    {
        Ddr4Die d = BiosTuneDdr4.Classify(Ram("Samsung", "B-die (guess)", "8 Gb"));
        Assert.Equal(Ddr4Path.Mild, d.Path);
        Assert.False(d.Sure);
    }

    [Fact]
    public void A_micron_b_die_of_unread_density_is_not_taken_for_the_8gb_rev_b()
    {
        Ddr4Die d = BiosTuneDdr4.Classify(Ram("Micron", "B-die", ""));
        Assert.NotEqual("micron_8gb_b", d.Key);
        Assert.False(d.Sure);
        Assert.False(BiosTuneDdr4.MildRfc(d));
    }

    [Fact]
    public void Ddr4_at_the_jedec_2666_cl19_without_a_profile_text_is_not_taken_for_xmp()
    {
        Assert.False(BiosTuneIntel.XmpOn(new AmdUmcTimings { FrequencyMt = 2666, CL = 19 }, null));
    }
}
