using lanneren.Domain.Tools;
using lanneren.Engine.Windows;
using Xunit;

namespace Lanneren.Tests.Engine;

public class DiskUsageFormatTests
{
    [Fact]
    public void Sizes_step_through_the_units_with_one_decimal_below_a_hundred()
    {
        Assert.Equal("512 B", DiskUsageWindow.FormatBytes(512));
        Assert.Equal("1.5 KB", DiskUsageWindow.FormatBytes(1536));
        Assert.Equal("100 MB", DiskUsageWindow.FormatBytes(100L << 20));
        Assert.Equal("-2.0 GB", DiskUsageWindow.FormatBytes(-(2L << 30)));
    }

    [Fact]
    public void Shares_of_an_empty_scan_are_zero_and_slivers_stay_visible()
    {
        Assert.Equal("0%", DiskUsageWindow.Pct(5, 0));
        Assert.Equal("<0.1%", DiskUsageWindow.Pct(1, 10_000));
        Assert.Equal("2.5%", DiskUsageWindow.Pct(25, 1000));
        Assert.Equal("50%", DiskUsageWindow.Pct(1, 2));
    }

    [Fact]
    public void Types_group_by_category_largest_first_and_skip_empty_types()
    {
        var mp4 = new DiskExt(0, ".mp4") { Bytes = 300, Count = 1 };
        var mkv = new DiskExt(1, ".mkv") { Bytes = 200, Count = 2 };
        var zip = new DiskExt(2, ".zip") { Bytes = 400, Count = 4 };
        var png = new DiskExt(3, ".png") { Bytes = 0, Count = 0 };
        var none = new DiskExt(4, "") { Bytes = 10, Count = 1 };
        var exts = new List<DiskExt> { mp4, mkv, zip, png, none };

        var byCategory = DiskUsageWindow.GroupTypes(exts, byCategory: true, pl: false);

        Assert.Equal(new[] { "Video", "Archives", "Other" }, byCategory.Select(g => g.Name));
        Assert.Equal(500, byCategory[0].Bytes);
        Assert.Equal(3, byCategory[0].Count);
        Assert.Equal(new[] { true, true, false, false, false }, byCategory[0].Mask);

        var byExtension = DiskUsageWindow.GroupTypes(exts, byCategory: false, pl: false);

        Assert.Equal(new[] { ".zip", ".mp4", ".mkv", "(no extension)" }, byExtension.Select(g => g.Name));
        Assert.Equal(new[] { false, false, false, false, true }, byExtension[3].Mask);
    }
}
