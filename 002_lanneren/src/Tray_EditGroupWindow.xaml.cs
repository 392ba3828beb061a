/*
 * Holds the edit-group window's state, including fields for a group's original name, icon path,
 * menu behavior, launch delay and per-shortcut placements, and turns the launch-delay text box
 * into a millisecond value, warning the user when the text is not a whole number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using lanneren.Models;

namespace lanneren
{
    public partial class Tray_EditGroupWindow : BlurryControls.Controls.BlurryWindow
    {
        private TrayGroup _group;
        private readonly ObservableCollection<TrayShortcut> _groupShortcuts;
        private string _originalName;
        private string _originalIconPath;
        private TrayGroupMenuBehavior _originalMenuBehavior;
        private int _originalLaunchDelayMs;
        private readonly Dictionary<string, TrayGroupWindowPlacement> _originalShortcutPlacements;
        /// <summary>
        /// Only "pl-PL" switches the validation message to Polish; any other value, including null,
        /// keeps English.
        /// </summary>
        private string lang;

        private bool TryApplyLaunchDelayFromTextBox(out int launchDelayMs)
        {
            launchDelayMs = 0;
            var s = LaunchDelayTextBox?.Text?.Trim() ?? string.Empty;
            // Empty or whitespace-only text counts as valid and yields a delay of 0.
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }

            // Text that overflows int, such as "9999999999", fails here and is rejected with a
            // warning rather than clamped.
            if (!int.TryParse(s, out launchDelayMs))
            {
                var msg = "Launch delay must be a number between 0 and 600000 ms.";
                var caption = "Validation Error";
                if (lang == "pl-PL")
                {
                    msg = "Opóźnienie musi być liczbą od 0 do 600000 ms.";
                    caption = "Błąd walidacji";
                }
                MessageBox.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // In-range values pass through unchanged; "-5" becomes 0 and "700000" becomes 600000.
            launchDelayMs = Math.Max(0, Math.Min(launchDelayMs, 600000));
            return true;
        }
    }
}
