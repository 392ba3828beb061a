using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Services
{
    // The tray menu builder's row call: the same row as CreateItemRow, named in the builder's terms.
    internal static partial class TrayContextMenuRowFactory
    {
        /// <summary>
        /// onHover opens the row's submenu after a short hover; onSliderHover opens its side menu
        /// (right click); onMouseEnter runs when a leaf row is hovered (closes open child menus);
        /// itemId makes the row a drag row of the tray configuration; closesMenuAfterClick false
        /// keeps the menu open after a click; getIndicatorColor recolours the row after its click;
        /// sink lets a side menu recolour it. hasPowerMenu marks an on/off row whose side menu holds
        /// the switch (the side menu itself comes in onSliderHover).
        /// </summary>
        public static Border CreateMenuRow(
            string text,
            IconElement? icon,
            Color foreground,
            TrayMenuRowKind kind,
            Func<Task>? onClick = null,
            Action<Border>? onHover = null,
            Action<Border>? onSliderHover = null,
            Action? onMouseEnter = null,
            IReadOnlyList<TrayMenuBadge>? badges = null,
            string? itemId = null,
            bool hasPowerMenu = false,
            bool closesMenuAfterClick = true,
            Func<Color>? getIndicatorColor = null,
            TrayRowColorSink? sink = null)
            => CreateItemRow(
                text,
                icon,
                foreground,
                kind,
                onClick,
                onSubMenuOpen: onHover,
                badges: badges,
                keepMenuOpen: !closesMenuAfterClick,
                refreshForeground: getIndicatorColor,
                onFlyoutDismiss: onMouseEnter,
                onRightClick: onSliderHover,
                dragId: itemId,
                colorSink: sink);
    }
}
