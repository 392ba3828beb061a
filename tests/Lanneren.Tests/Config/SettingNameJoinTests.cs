using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Config;

// A setting is saved under the name its writer uses and read back at the next start under the same name.
public class SettingNameJoinTests
{
    private static App LoadedApp()
    {
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        AppSettingsLoader.LoadFromVault(app);
        return app;
    }

    [Fact]
    public void The_picked_NPI_row_index_is_back_on_the_App_after_a_restart()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-npi-").FullName);
        // NvidiaNpiCatalog.SaveSelection's vault line (its App half needs a running WinUI App).
        var key = (string)typeof(NvidiaNpiCatalog).GetField("NpiIndexKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        UserDataVault.UpsertSettingValue(key, "3");

        Assert.Equal(3, LoadedApp().LodBias_NPI_Version);
    }
}
