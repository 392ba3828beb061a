using lanneren.Core;
using Windows.Graphics;
using Xunit;

namespace Lanneren.Tests.Services;

// The mini toasts stack away from the Settings > Notifications corner: up from the tray corner, down from a top one.
public class NotifyMiniToastTests
{
    [Fact]
    public void The_second_toast_stacks_up_from_the_tray_and_the_third_down_from_the_top_left()
    {
        var work = new RectInt32(0, 0, 1920, 1040);
        var size = new SizeInt32(360, 84);
        Assert.Equal(new RectInt32(1544, 840, 360, 84), TrayIconAnchorHelper.Place(work, size, 0, 1, 16));
        Assert.Equal(new RectInt32(16, 216, 360, 84), TrayIconAnchorHelper.Place(work, size, 3, 2, 16));
    }
}
