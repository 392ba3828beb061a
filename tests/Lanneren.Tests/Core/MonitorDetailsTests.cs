using lanneren.Scripts.SystemOpt;
using Xunit;

namespace Lanneren.Tests.Core;

public class MonitorDetailsTests
{
    private static void Sum(byte[] e, int start)
    {
        int s = 0;
        for (int i = start; i < start + 127; i++) s += e[i];
        e[start + 127] = (byte)((256 - s % 256) % 256);
    }

    /// <summary>60x34 cm, 2020, 10-bit digital, 2560x1440 timing, range 48-144 Hz, one CTA block
    /// whose data blocks hold a vendor block with the given OUI.</summary>
    private static byte[] Edid(byte oui0)
    {
        var e = new byte[256];
        new byte[] { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 }.CopyTo(e, 0);
        e[8] = 0x10; e[9] = 0xAC; e[17] = 30; e[18] = 1; e[19] = 4; e[20] = 0xB5; e[21] = 60; e[22] = 34; e[126] = 1;
        var t = AmdCustomDisplay.CvtRb(2560, 1440, 144);
        EdidBuilder.Encode(t, (597, 336)).CopyTo(e, 54);
        new byte[] { 0, 0, 0, 0xFD, 0, 48, 144, 30, 230, 60, 0, 0x0A, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 }.CopyTo(e, 72);
        Sum(e, 0);
        e[128] = 2; e[129] = 3; e[130] = 4 + 8;
        new byte[] { 0x67, oui0, 0x00, 0x00, 0x01, 0x00, 48, 144 }.CopyTo(e, 132);
        Sum(e, 128);
        return e;
    }

    [Fact]
    public void Edid_details_give_diagonal_year_depth_freesync_range_and_native_top_rate()
    {
        var m = new DisplayMonitors.MonitorInfo { NativeWidth = 2560, NativeHeight = 1440, Width = 1920, Height = 1080, MaxHz = 120 };

        DisplayMonitors.ApplyEdid(m, Edid(0x1A));

        Assert.Equal(27.2, Math.Round(m.DiagonalInch, 1));
        Assert.Equal(2020, m.Year);
        Assert.Equal(10, m.BitsPerColor);
        Assert.True(m.HasVrr);
        Assert.Equal((48, 144), (m.VrrMinHz, m.VrrMaxHz));
        Assert.Equal(144, m.NativeMaxHz);
        Assert.True(m.BelowNative);
    }

    [Fact]
    public void A_vendor_block_of_another_maker_is_no_freesync()
    {
        var m = new DisplayMonitors.MonitorInfo { NativeWidth = 2560, NativeHeight = 1440 };
        DisplayMonitors.ApplyEdid(m, Edid(0x03));
        Assert.False(m.HasVrr);
    }

    [Fact]
    public void Scale_steps_count_from_the_recommended_one()
    {
        var m = new DisplayMonitors.MonitorInfo();

        DisplayMonitors.ApplyScale(m, minRel: -2, curRel: 1, maxRel: 3);

        Assert.Equal(150, m.ScaleRecommended);
        Assert.Equal(175, m.ScalePercent);
        Assert.Equal(new[] { 100, 125, 150, 175, 200, 225 }, m.ScaleOptions);
    }
}
