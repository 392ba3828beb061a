namespace lanneren.Core
{
    /// <summary>How the pinned cockpit items show in the tray menu: as rows, or in one submenu.</summary>
    public enum CockpitTrayDisplayMode
    {
        List,
        SubMenu
    }
}
