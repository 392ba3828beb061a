using lanneren.Engine.Windows;
using lanneren.Services.GConfig;
using Xunit;

namespace Lanneren.Tests.Games;

// The Games, Apps and GPU pages' backups: what a config run backs up is what the restore prompt lists.
public class GamesAppsGpuPagesTests
{
    [Fact]
    public void A_runs_backup_copies_are_listed_by_the_restore_prompt()
    {
        string root = Directory.CreateTempSubdirectory("lanneren-backup-").FullName;
        string game = Path.Combine(root, "game", "cfg");
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, "video.txt"), "1920");
        File.WriteAllText(Path.Combine(game, "keys.txt"), "bind");
        string entityDir = GConfigBackupRestoreWindow.EntityBackupDir(root, "game", "730");

        // The backup copy of the run (game folder into slot 1), then its registration as the run ends.
        var copied = GConfigService.CopyFilesRecursively(game, Path.Combine(entityDir, "1"), "*.txt", null);
        GConfigBackupCatalog.RegisterBackupFiles(entityDir, "game", "730", "Counter-Strike 2", copied);

        var session = Assert.Single(GConfigBackupRestoreWindow.LoadSessions(root, "game", "730"));
        Assert.Equal(new[] { "keys.txt", "video.txt" }, session.Files.Select(f => f.ConfigName).Order());
        Assert.Empty(GConfigBackupRestoreWindow.LoadSessions(root, "app", "730"));
    }
}
