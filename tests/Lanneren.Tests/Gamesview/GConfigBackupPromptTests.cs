using lanneren.Engine.Windows;
using lanneren.Services.GConfig;
using Xunit;

namespace Lanneren.Tests.Gamesview;

// The games page's backup / restore prompt lists the game's catalog sessions from the backup folder.
public class GConfigBackupPromptTests
{
    [Fact]
    public void The_prompt_lists_a_games_backup_sessions_newest_first_and_skips_blank_ids()
    {
        string root = Directory.CreateTempSubdirectory("lanneren-gv-").FullName;
        string dir = GConfigBackupRestoreWindow.EntityBackupDir(root, "game", "730");
        var doc = GConfigBackupCatalog.LoadOrCreate(dir, "game", "730", "Counter-Strike 2");
        doc.Sessions.Add(new GConfigBackupSession { Id = "2024-01-02_03-04-05", Source = "optimize" });
        doc.Sessions.Add(new GConfigBackupSession { Id = "" });
        doc.Sessions.Add(new GConfigBackupSession { Id = "2025-06-01_10-00-00", Source = "restore" });
        GConfigBackupCatalog.Save(dir, doc);

        var sessions = GConfigBackupRestoreWindow.LoadSessions(root, "game", "730");

        Assert.Equal(new[] { "2025-06-01_10-00-00", "2024-01-02_03-04-05" }, sessions.Select(s => s.Id));
        Assert.Empty(GConfigBackupRestoreWindow.LoadSessions(root, "app", "730"));
    }

    // What a config run backs up is what the restore prompt lists.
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
