using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services.GConfig;
using Xunit;

namespace Lanneren.Tests.Games;

// The Games and Apps pages' config backups: where a run writes them, and what a restore or Reset Path puts back.
public class GConfigBackupRestoreTests
{
    [Fact]
    public void A_game_or_app_run_backs_up_into_the_folder_the_pages_and_the_catalog_read()
    {
        Assert.Equal(GConfigBackupRestoreWindow.EntityBackupDir(AppPaths.Root, "game", "730"), GConfigAppPaths.ResolveBackupFolder("730", "G730", "game"));
        Assert.Equal(GConfigBackupRestoreWindow.EntityBackupDir(AppPaths.Root, "app", "12"), GConfigAppPaths.ResolveBackupFolder("12", null, "app"));
    }

    [Fact]
    public void Restoring_a_session_puts_back_its_own_backup_profile_and_reset_writes()
    {
        string root = Directory.CreateTempSubdirectory("lanneren-restore-").FullName;
        string game = Path.Combine(root, "game");
        Directory.CreateDirectory(game);
        string file = Path.Combine(game, "video.txt");
        string entityDir = GConfigBackupRestoreWindow.EntityBackupDir(root, "game", "730");

        // An older backup in profile 1, then the run whose session the user picks, in profile 2.
        File.WriteAllText(file, "day1");
        var first = GConfigCopyPathResolver.ComposePair(game, "cs2.exe", entityDir, Directory.Exists, backupSlot: 1);
        GConfigService.CopyFilesRecursively(first.From, first.To, "*.txt", first.DestBackup);
        File.WriteAllText(file, "day2");
        var second = GConfigCopyPathResolver.ComposePair(game, "cs2.exe", entityDir, Directory.Exists, backupSlot: 2);
        var session = GConfigBackupCatalog.RegisterBackupFiles(entityDir, "game", "730", "Counter-Strike 2",
            GConfigService.CopyFilesRecursively(second.From, second.To, "*.txt", second.DestBackup), 2);
        File.WriteAllText(file, "changed");

        var profile = GConfigBackupCatalog.SessionProfile(entityDir, "game", "730", session.Id);
        var (to, from, keep) = GConfigCopyPathResolver.ComposePair(game, "cs2.exe", entityDir, Directory.Exists, backupSlot: null, restoreSlot: profile);
        GConfigService.CopyFilesRecursively(from, to, "*.txt", keep);

        Assert.Equal("day2", File.ReadAllText(file));
        Assert.False(Directory.Exists(Path.Combine(game, "1")));
        // Reset Path (no session named) reads the newest session's profile, and is a run that writes.
        Assert.Equal(2, GConfigBackupCatalog.SessionProfile(entityDir, "game", "730", null));
        Assert.Equal("ConfigOptimized", GConfigRunStatus.From("reset", new GConfigRunSummary(), "1"));
    }
}
