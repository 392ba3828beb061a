using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Models;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Config;

// The tray menu's "Add as shortcut" saves the tree in the lean format; the menu and the configurator
// read it back from TrayDataVault once the in-memory copy is gone (next start, profile switch).
public class TrayMenuConfigEditTests
{
    [Fact]
    public void A_shortcut_kept_from_the_menu_is_read_back_from_the_vault()
    {
        TrayDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-traycfg-").FullName);
        TrayDataVault.SetTrayConfigJson("");
        TrayConfigManager.InvalidateCache();

        TrayMenuConfigEdit.AddFromRecent("Game", "C:\\Games\\game.exe", null);
        TrayConfigManager.InvalidateCache();

        var shortcut = Assert.IsType<TrayShortcut>(Assert.Single(TrayConfigManager.Load()));
        Assert.Equal("Game", shortcut.Name);
        Assert.Equal("C:\\Games\\game.exe", shortcut.Command);
    }
}
