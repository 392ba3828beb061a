using lanneren.Scripts.SystemOpt;
using Xunit;

namespace Lanneren.Tests.Core;

public class EdidTests
{
    /// <summary>A base block: header, maker "DEL", a 1920x1080@60 timing in slot 1, a range
    /// limits descriptor (48-75 Hz, 30-83 kHz, 170 MHz) in slot 2, no extension, valid checksum.</summary>
    private static byte[] BaseBlock()
    {
        var e = new byte[128];
        new byte[] { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 }.CopyTo(e, 0);
        e[8] = 0x10; e[9] = 0xAC; e[18] = 1; e[19] = 4; e[21] = 60; e[22] = 34;
        new byte[] { 0x02, 0x3A, 0x80, 0x18, 0x71, 0x38, 0x2D, 0x40, 0x58, 0x2C, 0x45, 0x00, 0x56, 0x50, 0x21, 0, 0, 0x1E }.CopyTo(e, 54);
        new byte[] { 0, 0, 0, 0xFD, 0, 48, 75, 30, 83, 17, 0, 0x0A, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 }.CopyTo(e, 72);
        int sum = 0;
        for (int i = 0; i < 127; i++) sum += e[i];
        e[127] = (byte)((256 - sum % 256) % 256);
        return e;
    }

    private static int BlockSum(byte[] e, int start)
    {
        int sum = 0;
        for (int i = start; i < start + 128; i++) sum += e[i];
        return sum % 256;
    }

    [Fact]
    public void WithMode_adds_a_cta_block_with_the_mode_raises_the_range_and_checksums_both_blocks()
    {
        var mode = AmdCustomDisplay.CvtRb(1920, 1080, 144);

        var edid = EdidBuilder.WithMode(BaseBlock(), mode);

        Assert.NotNull(edid);
        Assert.Equal(256, edid.Length);
        Assert.Equal(1, edid[126]);
        Assert.Equal(2, edid[128]);
        Assert.Equal(0, BlockSum(edid, 0));
        Assert.Equal(0, BlockSum(edid, 128));
        Assert.True(edid[72 + 6] >= 144);
        var doc = EdidDocument.Parse(edid);
        Assert.Equal("DEL", doc.Manufacturer);
        Assert.Single(doc.BaseModes);
        var added = Assert.Single(doc.CtaModes);
        Assert.Equal(1920, added.Timing.Width);
        Assert.Equal(144, added.Hz, 0);
        Assert.Contains(EdidBuilder.Dtds(edid), d => d.Width == 1920 && Math.Round(d.Hz) == 60);
    }

    [Fact]
    public void A_broken_checksum_or_a_full_cta_block_takes_no_mode()
    {
        var bad = BaseBlock();
        bad[20] ^= 1;
        Assert.Null(EdidBuilder.WithMode(bad, AmdCustomDisplay.CvtRb(1920, 1080, 144)));
        Assert.Null(EdidDocument.Parse(bad));

        var edid = BaseBlock();
        for (var hz = 100; hz < 106; hz++)
            edid = EdidBuilder.WithMode(edid, AmdCustomDisplay.CvtRb(1920, 1080, hz)) ?? edid;
        Assert.Equal(6, EdidDocument.Parse(edid).CtaModes.Count);
        Assert.Null(EdidBuilder.WithMode(edid, AmdCustomDisplay.CvtRb(1920, 1080, 120)));
    }

    [Fact]
    public void An_edid_override_trial_is_refused_without_pro_before_anything_is_written()
    {
        Assert.Equal(EdidOverride.ErrPro, EdidOverride.TrialApply(@"DISPLAY\DEL4321&1&UID4352", BaseBlock(), 15));
    }
}
