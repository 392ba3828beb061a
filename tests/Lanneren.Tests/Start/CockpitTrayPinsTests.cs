using lanneren.Core;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Start;

public class CockpitTrayPinsTests
{
    [Fact]
    public void Pins_and_the_submenu_mode_survive_a_reopen_of_the_tray_vault()
    {
        string folder = Directory.CreateTempSubdirectory("lanneren-tray-").FullName;
        TrayDataVault.Initialize(folder);
        CockpitTrayPinManager.ReconcileDefaultizedPins();

        CockpitTrayPinManager.SetPinned(CockpitTrayPinManager.ClearTemp, true);
        CockpitTrayPinManager.SetDisplayMode(CockpitTrayDisplayMode.SubMenu);
        TrayDataVault.Initialize(folder);
        CockpitTrayPinManager.ReconcileDefaultizedPins();

        Assert.Equal(CockpitTrayDisplayMode.SubMenu, CockpitTrayPinManager.DisplayMode);
        Assert.Equal(new[] { "clear_temp" }, CockpitTrayPinManager.GetPinnedActions(hasPro: false).Select(a => a.Id));
    }

    [Fact]
    public void A_cut_off_pins_entry_in_the_tray_vault_loads_the_defaults_instead_of_throwing()
    {
        TrayDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-tray-").FullName);
        TrayDataVault.SetCockpitTrayPinsJson("{\"Pinned\":[\"clear_temp\"");
        CockpitTrayPinManager.ReconcileDefaultizedPins();

        Assert.Equal(CockpitTrayDisplayMode.List, CockpitTrayPinManager.DisplayMode);
        Assert.Empty(CockpitTrayPinManager.GetPinnedActions(hasPro: false));
    }
}
