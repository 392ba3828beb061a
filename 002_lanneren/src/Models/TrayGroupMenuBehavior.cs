namespace lanneren.Models;

/// <summary>
/// How a tray group shows in the context menu: one row that launches every child, or a submenu.
/// </summary>
public enum TrayGroupMenuBehavior
{
    LaunchAll = 0,
    SubMenu = 1,
    ShowItemsInline = LaunchAll,
    FavoritesAndCommands = LaunchAll
}
