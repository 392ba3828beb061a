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
}
