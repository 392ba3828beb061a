using System.Drawing;
using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class CrosshairShadowTests
{
    [Fact]
    public void The_shadow_pref_puts_a_shifted_black_pass_under_the_crosshair()
    {
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        Assert.Equal([(0f, 0f, (Color?)null, 0f)], OverlayLayeredSurface.XhPasses(app, 2f, 255));

        app.OverlayXhShadow = true;
        app.OverlayXhShadowPos = 3; // up left
        app.OverlayXhShadowDist = 4;
        app.OverlayXhShadowOpac = 50;
        var passes = OverlayLayeredSurface.XhPasses(app, 2f, 255);

        Assert.Equal(2, passes.Count);
        Assert.Equal((-8f, -8f, Color.FromArgb(127, 0, 0, 0)), (passes[0].Dx, passes[0].Dy, passes[0].Tint));
        Assert.Null(passes[1].Tint);
    }
}
