using System.Drawing;
using System.Reflection;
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

    [Fact]
    public void AverageSwitchShowsTheAverageWithFpsAndTheLowSwitchesTheLows()
    {
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        app.OverlayShowAvg = true;
        app.OverlayShowMs = true;
        var snap = new OverlayHudSnapshot { Avg = "139", AvgLabel = "avg  30 s", OneLow = "118", PointOneLow = "96" };

        // With the FPS switch off the average and the frame time (which follow it) show no box.
        var noFps = OverlayLayeredSurface.LayoutHud(snap, app, 2000, advanced: true).Boxes;
        Assert.DoesNotContain(noFps, b => b.Key is "avg" or "ms");

        app.OverlayShowFps = true;
        var boxes = OverlayLayeredSurface.LayoutHud(snap, app, 2000, advanced: true).Boxes;
        var avg = Assert.Single(boxes, b => b.Key == "avg");
        Assert.Equal(("avg  30 s", "139"), (avg.Label, avg.Value));
        var look = OverlayHudStyle.Current;
        Assert.Equal(look.ShowLow, boxes.Any(b => b.Key == "low" && b.Value == "118"));
        Assert.Equal(look.ShowLow01, boxes.Any(b => b.Key == "low01" && b.Value == "96"));
    }

    [Fact]
    public void CompactDensityHalvesTheBoxPadding()
    {
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        app.OverlayShowFps = true;
        app.OverlayHudScale = 100;
        var look = typeof(OverlayHudStyle).GetField("_look", BindingFlags.NonPublic | BindingFlags.Static)!;
        var saved = look.GetValue(null);
        try
        {
            Rectangle Box(bool compact)
            {
                look.SetValue(null, OverlayHudStyle.Defaults with { Compact = compact });
                return OverlayLayeredSurface.LayoutHud(new OverlayHudSnapshot { Fps = "144" }, app, 1000, advanced: true).Boxes[0].Box;
            }
            var full = Box(false);
            Assert.Equal((full.Width - 8, full.Height - 4), (Box(true).Width, Box(true).Height));
        }
        finally { look.SetValue(null, saved); }
    }

    [Fact]
    public void TheSavedStyleSetsPlateInksAndTextEffect()
    {
        var theme = OverlayHudTheme.Find("onyx");
        var skin = Color.FromArgb(255, 1, 2, 3);
        OverlayHudStyle.Look Preset(string id) => OverlayHudStyle.WithPreset(OverlayHudStyle.Defaults, OverlayHudStyle.Presets.First(p => p.Id == id).Value);

        // The default look is the skin's own: its plate and edge, its inks, no text effect.
        var d = OverlayLayeredSurface.HudInks(OverlayHudStyle.Defaults, theme, skin, 2f);
        Assert.Equal((OverlayHudTheme.Plate(theme), OverlayHudTheme.Edge(theme), OverlayHudTheme.Ink(theme), skin),
            (d.Plate, d.Edge, d.Value, d.Accent));
        Assert.Single(d.Passes);

        var contrast = OverlayLayeredSurface.HudInks(Preset("contrast"), theme, skin, 2f);
        Assert.Equal((Color.FromArgb(255, 0, 0, 0), (Color?)null, Color.FromArgb(255, 255, 255, 255)), (contrast.Plate, contrast.Edge, contrast.Value));

        // esport: no plate, outlined text (a ring of 8 dark passes at 1 px times scale, then the text), its own accent.
        var esport = OverlayLayeredSurface.HudInks(Preset("esport"), theme, skin, 2f);
        Assert.Equal(((Color?)null, (Color?)null, Color.FromArgb(255, 0xFF, 0xD2, 0x4D)), (esport.Plate, esport.Edge, esport.Accent));
        Assert.Equal(9, esport.Passes.Count);
        Assert.Equal((-2f, -2f), (esport.Passes[0].Dx, esport.Passes[0].Dy));
        Assert.Null(esport.Passes[^1].Tint);

        Assert.Equal(2, OverlayLayeredSurface.HudInks(Preset("glass"), theme, skin, 2f).Passes.Count);
    }
}
