using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.Windows;

namespace lanneren.Views
{
    // The tool tiles that open a window of their own (ShortcutTool maps the desktop-shortcut ids to them).
    // Each window checks PRO access itself (DenyWithoutPro); without PRO the crash log and uninstaller
    // tiles open their paywall window instead.
    public sealed partial class ToolsView : UserControl
    {
        private void DiskUsageTool_Click(object sender, RoutedEventArgs e) =>
            new DiskUsageWindow().ActivatePainted();

        private void CrashLog_Click(object sender, RoutedEventArgs e)
        {
            // Opening the tool marks it as seen, and the badge is refreshed right away.
            MarkToolSeen("tool-crash");
            if (Application.Current is not App app || !app.HasProCatalogAccess()) { new CrashLogPaywallWindow().ActivatePainted(); return; }
            new CrashLogWindow().ActivatePainted();
        }

        private void UninstallTool_Click(object sender, RoutedEventArgs e)
        {
            MarkToolSeen("tool-uninstall");
            if (Application.Current is not App app || !app.HasProCatalogAccess()) { new UninstallPaywallWindow().ActivatePainted(); return; }
            new AppUninstallerWindow().ActivatePainted();
        }

        private void ZonesTool_Click(object sender, RoutedEventArgs e)
        {
            MarkToolSeen("tool-zones");
            new ZonesWindow().ActivatePainted();
        }
    }
}
