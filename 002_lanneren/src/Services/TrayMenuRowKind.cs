using Windows.UI;

namespace lanneren.Services
{
    /// <summary>What a tray menu row is: a plain item, a group header, a row that opens a submenu, or a group edit row.</summary>
    internal enum TrayMenuRowKind
    {
        Item,
        Group,
        SubMenu,
        EditGroup,
    }

    /// <summary>Receives a row's colour setter from TrayContextMenuRowFactory, so a child menu can recolour its parent row.</summary>
    internal sealed class TrayRowColorSink
    {
        public Action<Color>? Apply { get; set; }
    }
}
