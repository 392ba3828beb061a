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

    [Fact]
    public void A_global_layout_key_puts_the_layout_that_holds_its_digit_on_the_monitor()
    {
        var d = new ZoneSettings.Data();

        ZoneEngine.LayoutHotkey(d, @"DISPLAY\DEL4321\1", 3);

        Assert.Equal("rows2", ZoneSettings.LayoutFor(d, @"DISPLAY\DEL4321\1").Id);
        Assert.Equal("cols2", ZoneSettings.LayoutFor(d, @"DISPLAY\OTHER\2").Id); // other monitors keep the default
    }

    [Fact]
    public void A_wheel_turn_during_a_drag_steps_through_the_layout_list_round_its_ends_while_WheelLayouts_is_on()
    {
        var d = new ZoneSettings.Data();

        Assert.Same(d.Layouts[1], ZoneEngine.Wheeled(d, d.Layouts[0], 1));   // a notch down: the next layout
        Assert.Same(d.Layouts[^1], ZoneEngine.Wheeled(d, d.Layouts[0], -1)); // a notch up from the first: the last
        d.WheelLayouts = false;
        Assert.Null(ZoneEngine.Wheeled(d, d.Layouts[0], 1));
    }
}
