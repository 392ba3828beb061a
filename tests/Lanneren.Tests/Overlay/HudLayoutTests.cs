using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine.Windows;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class HudLayoutTests
{
    [Fact]
    public void FpsBoxShowsOnlyWhileFramesAreMeasured()
    {
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        app.OverlayShowFps = true;
        app.OverlayShowCpu = true;

        var live = OverlayLayeredSurface.MeasureHudSize(new OverlayHudSnapshot { Fps = "144", Cpu = "23%" }, app, 1000, advanced: true);
        Assert.True(live.Width > 0);
        Assert.Equal("fps", OverlayLayeredSurface.HudKeyAt(2, 2));

        var idle = OverlayLayeredSurface.MeasureHudSize(new OverlayHudSnapshot { FpsIdle = true, Cpu = "23%" }, app, 1000, advanced: true);
        Assert.True(idle.Width < live.Width);
        Assert.Equal("cpu", OverlayLayeredSurface.HudKeyAt(2, 2));
    }
}
