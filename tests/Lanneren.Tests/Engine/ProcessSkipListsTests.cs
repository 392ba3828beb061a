using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Engine;

public class ProcessSkipListsTests
{
    [Fact]
    public void Names_are_normalised_before_any_list_check()
    {
        Assert.Equal("game", ProcessSkipLists.NormalizeName(" \"C:\\Games\\Game.EXE\" "));
        Assert.Equal("", ProcessSkipLists.NormalizeName("   "));

        var set = ProcessSkipLists.NewNameSet();
        ProcessSkipLists.AddNames(set, new[] { "MyTool.exe", " ", null });
        Assert.Single(set);
        Assert.True(ProcessSkipLists.IsSkipped(set, "mytool"));
        Assert.False(ProcessSkipLists.IsSkipped(set, "othertool"));
        Assert.False(ProcessSkipLists.IsSkipped(set, ""));
    }

    [Fact]
    public void Protected_processes_are_classified_and_refused()
    {
        Assert.Equal(ProcessSkipKind.Never, ProcessSkipLists.ClassifyFreezeSkip("Discord.exe"));
        Assert.Equal(ProcessSkipKind.AntiCheat, ProcessSkipLists.ClassifyFreezeSkip("EasyAntiCheat"));
        Assert.Equal(ProcessSkipKind.System, ProcessSkipLists.ClassifyFreezeSkip("LSASS.EXE"));
        Assert.Equal(ProcessSkipKind.None, ProcessSkipLists.ClassifyFreezeSkip("notepad"));
        Assert.True(ProcessSkipLists.IsProtectedProcess("csrss"));
        Assert.False(ProcessSkipLists.IsProtectedProcess("notepad"));
        // A voice chat client stays skipped even when the caller's set does not name it.
        Assert.True(ProcessSkipLists.IsSkipped(ProcessSkipLists.NewNameSet(), "discord"));
    }

    [Fact]
    public void Server_skip_levels_parse_loosely_and_unknown_is_none()
    {
        Assert.Equal(ProcessSkipKind.NotRecommended, ProcessSkipLists.ParseSkipLevel(" Not_Recommended "));
        Assert.Equal(ProcessSkipKind.ProtectedSystem, ProcessSkipLists.ParseSkipLevel("protected"));
        Assert.Equal(ProcessSkipKind.None, ProcessSkipLists.ParseSkipLevel("maybe"));
        Assert.Equal(ProcessSkipKind.None, ProcessSkipLists.ParseSkipLevel(null));
    }

    [Fact]
    public void Core_skip_copy_does_not_change_the_shared_set()
    {
        var copy = ProcessSkipLists.CloneCoreSkip();
        copy.Add("notepad");
        Assert.DoesNotContain("notepad", ProcessSkipLists.CoreSkip());
    }
}
