using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Engine;

// PRO settings profiles in the PRO vault: a custom profile is stored apart from the default,
// and the default one can never be deleted.
public class ProProfilesTests
{
    [Fact]
    public void A_custom_profile_is_stored_as_a_copy_and_only_it_can_be_deleted()
    {
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-pro-").FullName);
        // A stored default, so the store does not capture one from the running app.
        ProDataVault.SetSettingsProfiles(new List<ProSettingsProfile> { new() { Id = "default", Name = "Default", IsDefault = true } });
        var settings = new ProSettingsSnapshot { DelayMs = 1234, KillProcesses = { "spotify" } };

        var created = ProSettingsProfileStore.CreateCustom("  Valorant  ", settings);
        settings.KillProcesses.Add("discord");

        var stored = ProSettingsProfileStore.FindById(created.Id);
        Assert.Equal("Valorant", stored!.Name);
        Assert.False(stored.IsDefault);
        Assert.Equal(1234, stored.Settings.DelayMs);
        Assert.Equal(new[] { "spotify" }, stored.Settings.KillProcesses);

        Assert.False(ProSettingsProfileStore.Delete(ProSettingsProfileStore.DefaultId));
        Assert.True(ProSettingsProfileStore.Delete(created.Id));
        Assert.Null(ProSettingsProfileStore.FindById(created.Id));
        Assert.NotNull(ProSettingsProfileStore.GetDefault());
    }
}
