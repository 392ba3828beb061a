using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.SystemOpt;

// The Settings page's reset (BtnResetSettings_Click -> SettingsProfileStore.ResetAll) does what its warning
// (setauto_reset_warn) says after its backup; the backup itself needs Windows (Application.Current).
public class SettingsResetTests
{
    [Fact]
    public void Reset_removes_the_configuration_files_and_the_Profile_folder_and_keeps_the_two_it_excepts()
    {
        string data = Directory.CreateTempSubdirectory("lanneren-reset-").FullName;
        string[] removed = { Path.Combine(data, "shortcut-icons.txt"), Path.Combine(data, "language.txt") };
        string[] kept = { Path.Combine(data, "Wolumen.txt"), Path.Combine(data, "Zagadnienia.txt") };
        string profile = Directory.CreateDirectory(Path.Combine(data, "Profile")).FullName;
        foreach (var file in removed.Concat(kept).Append(Path.Combine(profile, "game.txt")))
            File.WriteAllText(file, "x");

        SettingsProfileStore.DeleteConfiguration(data);

        Assert.All(removed, file => Assert.False(File.Exists(file)));
        Assert.False(Directory.Exists(profile));
        Assert.All(kept, file => Assert.True(File.Exists(file)));
    }

    // BtnAutoBackupRestore_Click shows ApplyAuto's answer as it is, so a failed restore answers text, not a code.
    [Fact]
    public void Restoring_a_backup_no_longer_stored_answers_the_restore_failed_text()
        => Assert.Equal(lanneren.Core.LangExtension.Get("setauto_restore_fail", "Nie udało się przywrócić kopii."), SettingsProfileStore.ApplyAuto(new SettingsProfileStore.Profile { Id = "gone" }));
}
