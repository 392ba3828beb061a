using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace lanneren.Views
{
    // The PRO-only tools' upsell (RAM cleaning skip list, End task on the taskbar) and the tool folder's Escape key.
    public sealed partial class ToolsView : UserControl
    {
        private void ShowRamUpsell() =>
            ShowToolUpsell("tools-ram-clean",
                "Czyszczenie RAM w PRO", "Czyszczenie pamięci i lista programów, których nie ruszamy, są w wersji PRO.",
                "RAM cleaning in PRO", "Memory cleaning and the list of programs it leaves alone are part of PRO.");

        private void ShowEndTaskUpsell() =>
            ShowToolUpsell("tools-end-task",
                "Zakończ zadanie w PRO", "Zamykanie programów prosto z paska zadań jest w wersji PRO.",
                "End task in PRO", "Closing programs right from the taskbar is part of PRO.");

        // Escape closes the open tool folder.
        private void FolderEscape(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != Windows.System.VirtualKey.Escape) return;
            e.Handled = true;
            _closeFolder?.Invoke();
        }
    }
}
