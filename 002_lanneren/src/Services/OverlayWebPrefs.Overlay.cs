namespace lanneren.Services;

// The names the browser card's newer parts use for what the prefs already store: programs a site
// may open, pinned toolbar entries and extensions, the search address and flattened folders.
internal static partial class OverlayWebPrefs
{
    public static void AddLaunchSite(string origin, string scheme) => SetLaunchSite(origin, scheme, true);

    public static void RemoveLaunchScheme(string origin, string scheme) => SetLaunchSite(origin, scheme, false);

    public static void ForgetLaunch(string origin, string scheme) => SetLaunchSite(origin, scheme, false);

    /// <summary>The schemes this site may open without asking.</summary>
    public static List<string> LaunchSnapshot(string origin) =>
        LaunchSites().Where(x => string.Equals(x.origin, origin, StringComparison.OrdinalIgnoreCase)).Select(x => x.scheme).ToList();

    /// <summary>Flips a toolbar pin; 1 when the entry is pinned now, 0 when not.</summary>
    public static int TogglePin(string key)
    {
        bool on = !IsPinned(key);
        SetPin(key, on);
        return on ? 1 : 0;
    }

    /// <summary>Shows or hides an installed extension's button on the toolbar.</summary>
    public static void PinExtension(string id, bool on)
    {
        var entry = Extensions().FirstOrDefault(e => e.Id == id);
        if (entry == null || entry.Pinned == on) return;
        entry.Pinned = on;
        SaveExtension(entry);
    }

    /// <summary>The chosen engine's search address for the text.</summary>
    public static string SearchUrl(string text)
    {
        var engine = Engine;
        return string.Format(Engines.First(e => e.id == engine).url, Uri.EscapeDataString((text ?? "").Trim()));
    }

    /// <summary>Every bookmark inside the nodes, folders opened out (the folders themselves left out).</summary>
    public static List<Entry> Flatten(IEnumerable<Entry>? nodes)
    {
        var all = new List<Entry>();
        foreach (var e in nodes ?? [])
            if (e.IsFolder) all.AddRange(Flatten(e.Items));
            else all.Add(e);
        return all;
    }

    /// <summary>A window id handed to a new window is "open" (unclaimed) until a card has loaded it.</summary>
    public static bool IsIdOpen(string id) => !lanneren.Views.OverlayWebCard.Open.Any(c => c.WindowId == id);
}

internal static partial class OverlayWebPrefs
{
    /// <summary>The permissions a site holds in the shared profile that differ from asking.</summary>
    public static async Task<List<(Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind kind, Microsoft.Web.WebView2.Core.CoreWebView2PermissionState state)>> SitePermissions(string site)
    {
        var profile = lanneren.Views.OverlayWebCard.SharedProfile;
        if (profile == null) return [];
        var all = await profile.GetNonDefaultPermissionSettingsAsync();
        return all.Where(p => string.Equals(p.PermissionOrigin.TrimEnd('/'), site.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            .Select(p => (p.PermissionKind, p.PermissionState)).ToList();
    }

    /// <summary>Puts one permission of a site back to asking; false when no engine runs.</summary>
    public static async Task<bool> ClearSitePermission(string site, Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind kind)
    {
        var profile = lanneren.Views.OverlayWebCard.SharedProfile;
        if (profile == null) return false;
        await profile.SetPermissionStateAsync(kind, site, Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Default);
        return true;
    }
}
