using lanneren.Services.Zones;
using Xunit;

namespace Lanneren.Tests.Services;

public class ZonesTests
{
    [Fact]
    public void Grid_layout_splits_the_work_area_and_the_point_finds_its_zone()
    {
        var l = new ZoneLayout { Rows = [1], Columns = [1, 1] };
        var zones = l.Compute(new ZoneRect(0, 0, 1000, 500), 0);
        Assert.Equal(new[] { new ZoneRect(0, 0, 500, 500), new ZoneRect(500, 0, 500, 500) }, zones);
        Assert.Equal(1, ZoneLayout.ZoneAt(zones, 750, 10));
        Assert.Equal(-1, ZoneLayout.ZoneAt(zones, 1000, 10));
    }

    [Fact]
    public void FancyZones_grid_with_a_merged_cell_is_imported_with_its_hotkey()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "custom-layouts.json"), """
            {"custom-layouts":[{"uuid":"{AAAA}","name":"Wide left","type":"grid","info":{
              "rows":2,"columns":2,"rows-percentage":[5000,5000],"columns-percentage":[7500,2500],
              "cell-child-map":[[0,1],[0,2]],"show-spacing":true,"spacing":8}}]}
            """);
        File.WriteAllText(Path.Combine(dir, "layout-hotkeys.json"), """{"layout-hotkeys":[{"key":3,"layout-id":"{AAAA}"}]}""");
        var d = new ZoneSettings.Data();

        Assert.True(FancyZonesImport.TryImport(d, dir, out string summary));
        var l = d.Layouts[0];
        Assert.Equal("Wide left", l.Name);
        Assert.Equal(3, l.Hotkey);
        Assert.Equal(8, l.Spacing);
        Assert.Equal(3, l.ZoneCount);
        Assert.Equal(0.75, l.Custom[0].W, 3);
        Assert.Equal(1.0, l.Custom[0].H, 3);
        Assert.StartsWith("1 layouts, 1 hotkeys", summary);
    }

    [Fact]
    public void FancyZones_layout_shaped_like_a_built_in_one_leaves_the_built_in_and_the_default()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "custom-layouts.json"), """
            {"custom-layouts":[{"uuid":"{BBBB}","name":"Halves","type":"grid","info":{
              "rows":1,"columns":2,"rows-percentage":[10000],"columns-percentage":[5000,5000],
              "cell-child-map":[[0,1]]}}]}
            """);
        var d = new ZoneSettings.Data();

        Assert.True(FancyZonesImport.TryImport(d, dir, out _));
        Assert.Contains(d.Layouts, l => l.Id == "cols2");
        Assert.Equal("cols2", d.DefaultLayoutId);
    }

    [Fact]
    public void FancyZones_folder_without_layouts_imports_nothing()
    {
        var d = new ZoneSettings.Data();
        int before = d.Layouts.Count;
        Assert.False(FancyZonesImport.TryImport(d, Directory.CreateTempSubdirectory().FullName, out _));
        Assert.Equal(before, d.Layouts.Count);
    }
}
