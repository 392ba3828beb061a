using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// A guide reply's sw-action block: it is cut out of the shown text and read as a step; a block that
// does not parse gives no step, and an unknown op or a value the control cannot take only shows.
public class SupportGuideActionTests
{
    private static string Reply(string json) => "Here it is.\n```sw-action\n" + json + "\n```\nTell me when.";

    [Fact]
    public void Reply_block_is_hidden_and_read_as_a_step()
    {
        var shown = SupportGuide.Visible(Reply("{\"do\":\"set\",\"nav\":\"Menu_OptimizePro\",\"focus\":\"autostart_pro\",\"value\":\"on\"}"), out var step);
        Assert.Equal("Here it is.\n\nTell me when.", shown);
        Assert.Equal(new SupportGuideStep("set", "Menu_OptimizePro", "autostart_pro", "on"), step);
    }

    [Fact]
    public void Malformed_or_unknown_action_gives_no_step_or_only_shows()
    {
        Assert.Equal("Here it is.\n\nTell me when.", SupportGuide.Visible(Reply("{\"do\":\"set\",\"focus\":3}"), out var step));
        Assert.Null(step);
        SupportGuide.Visible(Reply("{\"do\":\"delete\",\"nav\":\"Menu_Overlay\",\"focus\":\"overlay\",\"value\":\"on\"}"), out step);
        Assert.Equal("show", step?.Do);
        SupportGuide.Visible(Reply("{\"do\":\"set\",\"nav\":\"Menu_Overlay\",\"focus\":\"overlay\",\"value\":\"maybe\"}"), out step);
        Assert.Equal("show", step?.Do);
    }
}
