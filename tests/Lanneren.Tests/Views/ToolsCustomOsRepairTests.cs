using lanneren.Scripts.SystemOpt;
using Xunit;

namespace Lanneren.Tests.Views;

public class ToolsCustomOsRepairTests
{
    [Fact]
    public void A_disabled_service_is_fixable_a_removed_one_is_not_and_a_default_one_is_no_finding()
    {
        var disabled = CustomOsRepair.ServiceFinding("Spooler", 4, "Drukarka", "Printer");
        var removed = CustomOsRepair.ServiceFinding("wuauserv", null, "Windows Update", "Windows Update");

        Assert.True(disabled!.Fixable);
        Assert.Equal("svc:Spooler", disabled.Id);
        Assert.False(removed!.Fixable);
        Assert.Null(CustomOsRepair.ServiceFinding("bthserv", 3, "Bluetooth", "Bluetooth"));
    }

    [Fact]
    public void The_build_name_comes_from_the_first_known_mark_and_is_null_for_plain_windows()
    {
        Assert.Equal("AtlasOS", CustomOsRepair.MatchBuild(null, "AtlasOS Playbook", "Revision"));
        Assert.Null(CustomOsRepair.MatchBuild("Dell Inc.", "", null));
    }
}
