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

internal static partial class OverlayWebPrefs
{
    public sealed partial class Entry
    {
        /// <summary>Where a looked-up bookmark sits: the folder's id (null at the bar's top level)
        /// and its title ("" at the top level). Filled by MarkEntry, never stored.</summary>
        [Newtonsoft.Json.JsonIgnore] public string? ParentId;
        [Newtonsoft.Json.JsonIgnore] public string Location = "";
    }

    /// <summary>The bookmark for an address (a copy) with the folder it sits in; null when the
    /// address is not bookmarked.</summary>
    public static Entry? MarkEntry(string url)
    {
        lock (Gate)
        {
            var s = Load();
            return Find(s.Marks, null, "") ?? Find(s.Other, null, "");
        }

        Entry? Find(IEnumerable<Entry> nodes, string? parentId, string location)
        {
            foreach (var e in nodes)
            {
                if (e.IsFolder)
                {
                    if (Find(e.Items!, e.Id, e.Title) is { } inner) return inner;
                }
                else if (string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase))
                {
                    var hit = Clone(e);
                    hit.ParentId = parentId;
                    hit.Location = location;
                    return hit;
                }
            }
            return null;
        }
    }
}

internal static partial class OverlayWebPrefs
{
    private sealed partial class State
    {
        /// <summary>The start page's service shortcuts (null in files written before they existed).</summary>
        public List<Entry>? Shortcuts;
    }

    /// <summary>The bookmark shelf (the bar's tree) as stored; change it through ChangeLibrary.</summary>
    public static List<Entry> Library { get { lock (Gate) return Load().Marks; } }

    /// <summary>The start page's service shortcuts as stored; change them through ChangeShortcuts.</summary>
    public static List<Entry> Shortcuts { get { lock (Gate) return Load().Shortcuts ??= []; } }

    public static void ChangeLibrary(Action<List<Entry>> change) { lock (Gate) { change(Load().Marks); Save(); } }

    public static void ChangeShortcuts(Action<List<Entry>> change) { lock (Gate) { var s = Load(); change(s.Shortcuts ??= []); Save(); } }

    /// <summary>Position of the entry with this folder id or address; -1 when absent.</summary>
    public static int IndexOf(List<Entry> list, string idOrUrl) =>
        list.FindIndex(e => e.Id == idOrUrl || (!e.IsFolder && string.Equals(e.Url, idOrUrl, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Stores the bar in the order of these keys, a folder's id or a bookmark's address
    /// (a dragged chip); entries not named keep their place after them.</summary>
    public static void Restwithout(List<string> ids)
    {
        lock (Gate)
        {
            var s = Load();
            var ordered = s.Marks.Where(e => ids.Contains(e.Id ?? e.Url)).OrderBy(e => ids.IndexOf(e.Id ?? e.Url)).ToList();
            ordered.AddRange(s.Marks.Where(e => !ids.Contains(e.Id ?? e.Url)));
            s.Marks.Clear();
            s.Marks.AddRange(ordered);
            Save();
        }
    }

    /// <summary>The bookmarks the list popup shows, folders opened out; the popup scrolls, so the
    /// anchor's height does not cut the list.</summary>
    public static List<Entry> ShortcutsAbove(double anchorHeight) => Flatten(Marks());
}
