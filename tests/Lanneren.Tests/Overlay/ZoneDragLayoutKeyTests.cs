using lanneren.Services.Zones;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class ZoneDragLayoutKeyTests
{
    [Fact]
    public void A_layout_digit_held_during_a_drag_picks_the_layout_that_holds_the_digit()
    {
        var d = new ZoneSettings.Data { ZoneKeys = "top", LayoutKeys = "numpad" };

        var picked = ZoneEngine.LayoutKey(d, vk => vk == 0x63); // Num 3

        Assert.Equal("rows2", picked.Id);
        Assert.Same(ZoneSettings.LayoutByDigit(d, 3), picked);
        Assert.Null(ZoneEngine.LayoutKey(d, vk => vk == 0x33)); // top-row 3 picks a zone here, not a layout
    }
}
