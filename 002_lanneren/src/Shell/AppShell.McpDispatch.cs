using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using lanneren.Services.Mcp;
using lanneren.Views;
using System.Text.Json.Serialization;
using Windows.Storage;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanneren.Shell;

public sealed partial class AppShell : UserControl
{
    // ── MCP / agent page dispatch ──

    /// <summary>Resolve a menu radio by its x:Name and navigate to it, then return the page's panel
    /// once the fade-in has had time to run.</summary>
    public async Task<FrameworkElement?> McpOpenPageAsync(string navName)
    {
        var radio = EnumNavRadios().FirstOrDefault(r => string.Equals(r.Name, navName, StringComparison.OrdinalIgnoreCase));
        if (radio is null) return null;

        // Checking an already checked radio raises no change, so the panel is shown directly to
        // still get the fade-in.
        if (radio.IsChecked ?? false) ShowPanel(radio);
        else radio.IsChecked = true;

        // Fade is 350 ms.
        await Task.Delay(350);
        return _navPanels.TryGetValue(radio, out var p) ? p as FrameworkElement : null;
    }

    /// <summary>Materialize a page's panel without navigating to it: the panel is made visible but
    /// transparent and not hit-testable. The returned action hides it again unless the user has
    /// navigated to that page in the meantime.</summary>
    public async Task<(FrameworkElement? Panel, Action Restore)> McpPeekPageAsync(string navName)
    {
        var radio = EnumNavRadios().FirstOrDefault(r => string.Equals(r.Name, navName, StringComparison.OrdinalIgnoreCase));
        if (radio is null) return (null, NoOp);

        // A page the user already has open needs no hidden peek; it is returned as is, and the
        // no-op restore leaves it visible.
        if (radio.IsChecked ?? false)
        {
            var openPage = await McpOpenPageAsync(navName);
            return (openPage, NoOp);
        }

        // Only a panel that is neither cached nor creatable from a factory fails here; an already
        // cached panel skips the factory entirely.
        if (!_navPanels.TryGetValue(radio, out var panel)
            && (_panelFactories is null
                || !_panelFactories.TryGetValue(radio, out var factory)
                || !TryCreatePanel(radio, factory, out panel)))
            return (null, NoOp);

        // The panel is shown fully transparent and not hit-testable, so the agent can read its
        // tree while the user sees nothing and cannot click it.
        panel.Opacity = 0d;
        panel.IsHitTestVisible = false;
        panel.Visibility = Visibility.Visible;
        await Task.Delay(350);

        return (panel as FrameworkElement, () =>
        {
            // If the user navigated to this page while it was peeked, the panel now belongs to the
            // real navigation, so it is left visible and interactive.
            if (radio.IsChecked ?? false) return;
            panel.Visibility = Visibility.Collapsed;
            panel.Opacity = 1d;
            panel.IsHitTestVisible = true;
        });
    }

    private static void NoOp() { }

    /// <summary>Open the Tools tab matching an id, or, when <paramref name="shortcut"/> is set, create its
    /// shortcut the same way the Tools card does.</summary>
    public async Task<JObject?> McpOpenToolsShortcutAsync(string id, bool shortcut)
    {
        if (!ToolShortcut.Ids.Contains(id))
            return new JObject { ["ok"] = false, ["error"] = "Unknown tool. Use one of: " + string.Join(", ", ToolShortcut.Ids) };

        FrameworkElement? page;
        Action restore;
        if (McpAppTools.ShowChanges)
        {
            page = await McpOpenPageAsync(Menu_Tools.Name);
            restore = () => { };
        }
        else
        {
            var prep = await McpPeekPageAsync(Menu_Tools.Name); // ready the panel but keep it invisible
            page = prep.Panel;
            restore = prep.Restore;
        }

        // The finally block hides a peeked panel again on every exit, including the not-ready and
        // exception paths.
        try
        {
        if (page is not ToolsView toolsView)
            return new JObject { ["ok"] = false, ["error"] = "The Tools page is not ready." };
        if (shortcut)
            await toolsView.CreateShortcutFromAgentAsync(id);
        else
            toolsView.OpenFromShortcut(id);
        await Task.Delay(300);
        return new JObject { ["ok"] = true, ["tool"] = id, ["done"] = shortcut ? "shortcut" : "opened" };
        }
        finally { restore(); }
    }

    /// <summary>Switch to the Tools page, wait for the app data to load, then open the tool with the given id
    /// as soon as the Tools panel exists.</summary>
    public async Task OpenToolFromShortcutAsync(string id)
    {
        NavigateToTools();

        // Waits at most 360 × 250 ms, about 90 s, for the app data; the loop also ends if the
        // application is not an App.
        for (var i = 0; i < 360 && Application.Current is App app && !app.all_data_loaded; i++)
            await Task.Delay(250);

        // The panel may be created after navigation, so this polls for up to 30 × 100 ms, about 3
        // s, and gives up without opening the tool.
        for (var i = 0; i < 30; i++)
        {
            if (_navPanels.TryGetValue(Menu_Tools, out var p) && p is ToolsView toolsView)
            {
                toolsView.OpenFromShortcut(id);
                return;
            }
            await Task.Delay(100);
        }
    }

    // ── Refresh-rate bar ──

    private async void RefreshBarSet_Click(object sender, RoutedEventArgs e)
    {
        var monitor = _refreshBarMonitor;
        if (monitor is null || RefreshRateFlow.IsApplying) return;
        RefreshBarSet.IsEnabled = false;

        try
        {
            var result = await RefreshRateFlow.ApplyMaxAsync(monitor, XamlRoot, DispatcherQueue).ConfigureAwait(true);
            // The bar is rechecked first, so a non-null result message replaces its text only
            // while a monitor is still shown.
            await CheckRefreshBarAsync().ConfigureAwait(true);
            if (result.Message is not null && _refreshBarMonitor is not null)
                RefreshBarText.Text = result.Message;
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("Refresh bar set", ex);
            RefreshBarText.Text = RefreshRateFlow.ExceptionText(ex);
            // The button is re-enabled only on failure; after success the recheck decides the
            // bar's state.
            RefreshBarSet.IsEnabled = true;
        }
    }
}
