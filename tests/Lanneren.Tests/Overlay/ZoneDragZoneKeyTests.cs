using lanneren.Services.Zones;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class ZoneDragZoneKeyTests
{
    [Fact]
    public void A_zone_digit_held_during_a_drag_gives_the_zone_number_on_its_own_digit_row()
    {
        var d = new ZoneSettings.Data { ZoneKeys = "top", LayoutKeys = "numpad" };

        Assert.Equal(2, ZoneEngine.ZoneKey(d, vk => vk == 0x32)); // top-row 2: zone 2
        Assert.Equal(0, ZoneEngine.ZoneKey(d, vk => vk == 0x62)); // Num 2 picks a layout here, not a zone
        Assert.Equal(0, ZoneEngine.ZoneKey(new ZoneSettings.Data(), vk => vk == 0x32)); // zone digits off by default
    }
}
