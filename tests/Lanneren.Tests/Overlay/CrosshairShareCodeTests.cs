using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class CrosshairShareCodeTests
{
    private static App NewApp() => (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

    private static void InVault(Action body)
    {
        string folder = Path.Combine(Path.GetTempPath(), "lanneren-xh-" + Guid.NewGuid().ToString("N"));
        UserDataVault.Initialize(folder);
        body();
    }

    [Fact]
    public void A_cs2_code_exported_from_one_app_imports_the_same_crosshair_into_another() => InVault(() =>
    {
        var from = NewApp();
        from.OverlayXhShape = "t"; from.OverlayXhColor = "#FF3366"; from.OverlayXhOpacity = 80;
        from.OverlayXhOutlineColor = "#000000"; from.OverlayXhOutlineOpac = 100; from.OverlayXhOutlineMode = 1;
        from.OverlayXhThick = 3; from.OverlayXhGap = 4; from.OverlayXhSize = 12; from.OverlayXhDot = true;
        string code = OverlayXhGameCodes.ExportCs2(from);

        var to = NewApp();
        Assert.True(OverlayXhGameCodes.TryImport(to, code, out string kind));
        Assert.Equal("CS2", kind);
        Assert.Equal(("t", "#FF3366", 3, 4, 12d, true), (to.OverlayXhShape, to.OverlayXhColor.ToUpperInvariant(), to.OverlayXhThick, to.OverlayXhGap, to.OverlayXhSize, to.OverlayXhDot));
    });

    [Fact]
    public void A_cs2_code_with_a_changed_digit_fails_its_checksum_and_changes_nothing() => InVault(() =>
    {
        var from = NewApp();
        from.OverlayXhShape = "cross"; from.OverlayXhColor = "#2FEA15"; from.OverlayXhThick = 2; from.OverlayXhSize = 10;
        string code = OverlayXhGameCodes.ExportCs2(from);
        // The first digit is the least significant: one step changes the last byte, which the
        // checksum covers.
        string bad = code[..2] + (code[2] == 'A' ? 'B' : 'A') + code[3..];

        var to = NewApp();
        to.OverlayXhColor = "#123456";
        Assert.False(OverlayXhGameCodes.TryImport(to, bad, out _));
        Assert.False(OverlayXhGameCodes.TryImport(to, "CS-too-short", out _));
        Assert.Equal("#123456", to.OverlayXhColor);
    });
}
