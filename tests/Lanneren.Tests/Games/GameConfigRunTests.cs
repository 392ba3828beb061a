using lanneren.Engine;
using lanneren.Services.GConfig;
using Xunit;

namespace Lanneren.Tests.Games;

// The backup/restore steps of a game config run (optimizeGames.GConfigAsync).
public class GameConfigRunTests
{
    [Fact]
    public async Task A_backed_up_config_file_is_put_back_over_the_changed_one()
    {
        string dir = Directory.CreateTempSubdirectory("lanneren-games-").FullName;
        string target = Path.Combine(dir, "GameUserSettings.ini");
        File.WriteAllText(Path.Combine(dir, "1GameUserSettings.ini"), "ResolutionSizeX=1920");
        File.WriteAllText(target, "ResolutionSizeX=800");

        bool restored = await ApplicationProfileRestoreService.RestoreApplicationProfileAsync(new TryRestoreApplicationProfileRequest
        {
            InstallDir = dir,
            TargetFile = target,
            BackupConfigIndex = 1,
        });

        Assert.True(restored);
        Assert.Equal("ResolutionSizeX=1920", File.ReadAllText(target));
    }

    [Fact]
    public async Task Slot_2_stands_in_for_a_missing_slot_1_only_when_allowed()
    {
        string dir = Directory.CreateTempSubdirectory("lanneren-games-").FullName;
        string target = Path.Combine(dir, "settings.cfg");
        File.WriteAllText(Path.Combine(dir, "2settings.cfg"), "slot two");
        File.WriteAllText(target, "current");

        var request = new TryRestoreApplicationProfileRequest { InstallDir = dir, TargetFile = target, BackupConfigIndex = 1 };
        Assert.False(await ApplicationProfileRestoreService.RestoreApplicationProfileAsync(request));
        Assert.Equal("current", File.ReadAllText(target));

        request.Use2ndSlotMissingBackup = true;
        Assert.True(await ApplicationProfileRestoreService.RestoreApplicationProfileAsync(request));
        Assert.Equal("slot two", File.ReadAllText(target));
    }

    [Fact]
    public void A_restore_keeps_the_files_it_replaces_and_a_missing_source_copies_nothing()
    {
        string root = Directory.CreateTempSubdirectory("lanneren-games-").FullName;
        string game = Path.Combine(root, "game");
        string backup = Path.Combine(root, "backup");
        Directory.CreateDirectory(Path.Combine(backup, "cfg"));
        Directory.CreateDirectory(Path.Combine(game, "cfg"));
        File.WriteAllText(Path.Combine(backup, "cfg", "video.txt"), "backup");
        File.WriteAllText(Path.Combine(game, "cfg", "video.txt"), "current");

        var (to, from, keep) = GConfigCopyPathResolver.ComposePair(game, "game.exe", backup, Directory.Exists, backupSlot: null);
        GConfigService.CopyFilesRecursively(from, to, "*.txt", keep);

        Assert.Equal("backup", File.ReadAllText(Path.Combine(game, "cfg", "video.txt")));
        Assert.Equal("current", File.ReadAllText(Path.Combine(backup, "_current", "cfg", "video.txt")));

        var missing = GConfigCopyPathResolver.ComposePair(Path.Combine(root, "gone"), "game.exe", backup, Directory.Exists, backupSlot: 1);
        Assert.Equal("", missing.To);
    }

    [Fact]
    public async Task Two_backups_of_a_game_on_one_day_go_to_two_profiles()
    {
        string dir = Directory.CreateTempSubdirectory("lanneren-games-").FullName;
        var ui = new OptimizeMessageGconfigUi();

        int first = await ui.EnsureUniqueBackupProfileAsync(null, "english", dir, 1, GConfigKeyHelpers.ResolveBackupSlotLabel("730"), "cs2", "1");
        int second = await ui.EnsureUniqueBackupProfileAsync(null, "english", dir, 1, GConfigKeyHelpers.ResolveBackupSlotLabel("730"), "cs2", "1");

        Assert.Equal((1, 2), (first, second));
    }

    [Fact]
    public void A_platform_without_a_settings_row_is_asked_first_and_paths_are_kept_once()
    {
        var (filter, paths) = GConfigMultiFolderTargetPicker.MergeBackupAndDynamicPathsIntoLocalPaths(@"C:\a;C:\b", @"c:\A", null);
        Assert.Equal("*A*", filter);
        Assert.Equal(@"C:\a;C:\b", paths);

        var (kept, _) = GConfigMultiFolderTargetPicker.MergeBackupAndDynamicPathsIntoLocalPaths("", "", new optimizeGames.OptimizeSetting { LocalPaths = @"D:\g" });
        Assert.Equal("MultipleChoice", kept);
    }

    [Fact]
    public void A_run_answers_done_only_when_a_target_was_handled_and_a_cancelled_pick_wins()
    {
        Assert.Equal("ConfigOptimized", GConfigRunStatus.From("optimize", new GConfigRunSummary(), "01"));
        Assert.Equal("ConfigFailed", GConfigRunStatus.From("restore", new GConfigRunSummary(), "0"));
        Assert.StartsWith("BackupDone" + Environment.NewLine, GConfigRunStatus.From("backup", new GConfigRunSummary(), "1" + Environment.NewLine + "notice"));
        Assert.Equal("FolderPickCancelled", GConfigRunStatus.From("optimize", new GConfigRunSummary { Canceled = true }, "1"));
        Assert.Equal("ConfigFailed", GConfigRunStatus.From("removefiles", new GConfigRunSummary(), "11"));
    }
}
