using lanneren.Scripts.SystemOpt;
using lanneren.Services.Config;
using Xunit;

namespace Lanneren.Tests.Config;

// The precheck's BIOS tips come from the BIOS guide's traffic lights.
public class ConfigPrecheckTests
{
    [Fact]
    public void Bios_rows_become_tips_red_is_wrong_and_unread_is_unknown()
    {
        var report = new BiosGuideReport
        {
            Rows = new[]
            {
                new BiosGuideRow { Id = "xmp", Name = "XMP", Current = "JEDEC", Recommended = "XMP / EXPO", Status = BiosGuideStatus.Red },
                new BiosGuideRow { Id = "rebar", Name = "ReBAR", Status = BiosGuideStatus.Unread },
                new BiosGuideRow { Id = "secure", Name = "Secure Boot", Status = BiosGuideStatus.Green },
            },
        };
        var tips = ConfigPrecheck.BiosTips(report);
        Assert.Equal(new[] { TipLevel.Wrong, TipLevel.Unknown, TipLevel.Ok }, tips.ConvertAll(t => t.Level));
        Assert.Equal(("XMP", "JEDEC", "XMP / EXPO"), (tips[0].Title, tips[0].Current, tips[0].Recommended));
    }
}
