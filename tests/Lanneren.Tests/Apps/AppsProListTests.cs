using System.Runtime.CompilerServices;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Apps;

// The PRO list windows' storage (optimizePRO list members over ProDataVault), the wizard's snapshot
// and the suspend list's column sort.
public class AppsProListTests
{
    // optimizePRO's constructor needs a running App; the list members use only the vault.
    private static optimizePRO Pro() => (optimizePRO)RuntimeHelpers.GetUninitializedObject(typeof(optimizePRO));

    [Fact]
    public void Exclude_list_adds_once_and_removes_by_normalised_name()
    {
        var pro = Pro();
        ProDataVault.SetList(ProDataVault.ListKeys.ExcludesFullscreenProcessList, "");
        pro.AddProcessToExcludeList("Discord.exe");
        pro.AddProcessToExcludeList("discord");
        Assert.Single(ProProcessListUi.ParseNames(pro.GetExcludesList()));

        pro.RemoveProcessToExcludeList("DISCORD.EXE");
        Assert.Empty(ProProcessListUi.ParseNames(pro.GetExcludesList()));
    }

    [Fact]
    public void Catalog_overlaps_leave_the_user_kill_list_only()
    {
        var pro = Pro();
        ProDataVault.SetList(ProDataVault.ListKeys.AddonKillProcessList, "notepad;calc");
        ProDataVault.SetList(ProDataVault.ListKeys.AddonSuspendProcessList, "notepad");
        var catalog = ProcessSkipLists.NewNameSet();
        ProcessSkipLists.AddNames(catalog, new[] { "Notepad.exe" });

        Assert.Equal(1, pro.DropUserListCatalogOverlaps(kill: true, catalog));
        Assert.Equal(new[] { "calc" }, ProProcessListUi.ParseNames(pro.GetAddonProcessListToKill()));
        Assert.Equal("notepad", pro.GetAddonProcessListToSuspend());
        Assert.Equal(0, pro.DropUserListCatalogOverlaps(kill: true, ProcessSkipLists.NewNameSet()));
    }

    [Fact]
    public void Sort_header_flips_direction_on_the_same_column_and_resets_on_another()
    {
        var key = ProcessListSortKey.Ram;
        bool asc = false;
        ProcessListSort.Toggle(ref key, ref asc, ProcessListSortKey.Ram);
        Assert.True(asc);
        ProcessListSort.Toggle(ref key, ref asc, ProcessListSortKey.Name);
        Assert.Equal((ProcessListSortKey.Name, true), (key, asc));
        Assert.False(ProcessListSort.TryParse("7", out _));

        var rows = new[] { new ProcessListEntryItem { ProcessName = "b", RamUsageMB = 5 }, new ProcessListEntryItem { ProcessName = "a", RamUsageMB = 9 } };
        Assert.Equal("a", ProcessListSort.Apply(rows, ProcessListSortKey.Ram, ascending: false)[0].ProcessName);
    }
}
