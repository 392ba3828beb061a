using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Engine;

// The AMD Software panel without its helper (not on this machine): nothing is backed up and
// restore refuses without a backup.
public class AmdSoftwarePanelTests
{
    [Fact]
    public async Task Without_the_helper_backup_fails_and_restore_needs_a_backup()
    {
        Assert.False(await AmdSoftwarePanel.BackupAsync());
        if (!AmdSoftwarePanel.HasBackup())
            Assert.False(await AmdSoftwarePanel.RestoreAsync());
        var r = await AmdSoftwarePanel.RunAsync("status");
        Assert.False(r.Ok);
        Assert.Contains(AmdSoftwarePanel.HelperName, r.Error);
    }
}
