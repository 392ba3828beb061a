using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren.Core;
using lanneren.Views;
using Microsoft.UI.Xaml;
using Xunit;

namespace Lanneren.Tests.Views;

// The About PC page's tab dots: a tab's NEW dot shows until that tab has been opened (marked seen).
public class AboutPcTabTests
{
    [Fact]
    public void A_tab_new_dot_shows_until_the_tab_is_marked_seen()
    {
        var dot = typeof(AboutV).GetMethod("NewDotVisibility", BindingFlags.NonPublic | BindingFlags.Static)!;
        var id = "pc-test-" + Guid.NewGuid().ToString("N");

        Assert.Equal(Visibility.Visible, dot.Invoke(null, [id]));
        SeenNew.Mark(id);
        Assert.Equal(Visibility.Collapsed, dot.Invoke(null, [id]));
    }

    // The live tick rebuilds the sensor tree only when the hardware set changes: a tree built from
    // the same snapshot (NodeKey = hw.Id, Name = hw.Name) counts as unchanged.
    [Fact]
    public void The_sensor_tree_is_unchanged_for_the_snapshot_it_was_built_from()
    {
        var view = (AboutV)RuntimeHelpers.GetUninitializedObject(typeof(AboutV));
        var roots = new ObservableCollection<HardwareMonitorNode> { new() { Name = "AMD Ryzen 7 7800X3D", NodeKey = "/amdcpu/0" } };
        typeof(AboutV).GetField("<SensorTreeRoots>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(view, roots);
        var changed = typeof(AboutV).GetMethod("SensorRootsChanged", BindingFlags.NonPublic | BindingFlags.Instance)!;

        Assert.False((bool)changed.Invoke(view, [new List<LhmHardwareSnap> { new() { Name = "AMD Ryzen 7 7800X3D", Id = "/amdcpu/0" } }])!);
        Assert.True((bool)changed.Invoke(view, [new List<LhmHardwareSnap> { new() { Name = "AMD Ryzen 7 7800X3D", Id = "/amdcpu/0" }, new() { Name = "Generic Memory", Id = "/ram" } }])!);
    }
}
