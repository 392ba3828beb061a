using Microsoft.UI.Xaml.Controls;

namespace lanneren.Shell;

// Navigation by the sidebar radio's name (deep links, MCP tools, search hits).
public sealed partial class AppShell : UserControl
{
    /// <summary>The sidebar radio with this x:Name (any case); null when there is none.</summary>
    private RadioButton? FindNavRadio(string navName) =>
        string.IsNullOrWhiteSpace(navName)
            ? null
            : EnumNavRadios().FirstOrDefault(r => string.Equals(r.Name, navName.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The sidebar radio of a lanneren:// route: its page through DeepLink.Pages ("settings" opens Menu_Settings), else the radio so named.</summary>
    private RadioButton? FindDeepLinkRadio(string route) =>
        FindNavRadio(lanneren.Core.DeepLink.Pages.TryGetValue(lanneren.Core.DeepLink.PageOf(route), out var navName) ? navName : route);

    /// <summary>
    /// Opens the radio's page the way a click does. Checking an already checked radio raises no
    /// Checked event, so its page is shown directly.
    /// </summary>
    private void NavigateTo(RadioButton radio)
    {
        if (radio.IsChecked == true) ShowPanel(radio);
        else radio.IsChecked = true;
    }

    /// <summary>
    /// Opens a normalized lanneren:// route the way a link click does: a page of DeepLink.Pages
    /// (tools/&lt;id&gt;, requests/&lt;id&gt;, pro, friends/&lt;pid&gt;) through OpenDeepLink, else the sidebar radio so named.
    /// </summary>
    internal void NavigateToDeepLink(string route)
    {
        if (lanneren.Core.DeepLink.Pages.ContainsKey(lanneren.Core.DeepLink.PageOf(route))) OpenDeepLink(route);
        else if (FindDeepLinkRadio(route) is { } radio) NavigateTo(radio);
        else Microsoft.UI.Xaml.Window.Current?.Activate();
    }
}
