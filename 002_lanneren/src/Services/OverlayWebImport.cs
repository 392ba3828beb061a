using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using lanneren.Core;

namespace lanneren.Services;

// Pulls a sidebar out of the browser the user already uses: bookmarks, history, and
// the extensions they picked. Purely local - each browser stores these in plain files
// on this machine. Nothing is sent anywhere and nothing is written back.
//
// Firefox keeps bookmarks and history together in one database; Chromium splits
// them into a "Bookmarks" file and a "History" database.
internal static partial class OverlayWebImport
{
    private const int HistoryLimit = 300;

    // A browser that isn't installed just isn't offered, and one with no copy where we
    // know the layout simply returns nothing worth showing.
    internal sealed record Source(string Key, string Name, string Profile, bool Firefox);

    // cached briefly - the picker page polls while it is open, so we don't go back
    // to the disk on every request
    private static List<Source> _sources;
    private static DateTime _sourcesAt;

    [GeneratedRegex("^[a-p]{32}$")]
    private static partial Regex ExtensionId();

    // A profile is only worth offering if it has bookmarks or history to read.
    private static bool HasData(string profile) =>
        File.Exists(Path.Combine(profile, "Bookmarks")) || File.Exists(Path.Combine(profile, "History"));

    public static List<Source> Sources()
    {
        // A copy of the cached list is returned, so a caller that edits its result cannot change
        // the cache; after five minutes the disk is scanned again.
        if (_sources is not null && DateTime.UtcNow - _sourcesAt < TimeSpan.FromMinutes(5)) return [.. _sources];
        _sources = FindSources();
        _sourcesAt = DateTime.UtcNow;
        return [.. _sources];
    }

    private static List<Source> FindSources()
    {
        // Edge writes into Local app data like Chrome does. Opera is the odd one out - it
        // lives in Roaming rather than Local.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var found = new List<Source>();

        void chromium(string key, string name, string userData)
        {
            // Bookmarks and History sit in the profile itself, not in "User Data".
            var profile = HasData(userData) ? userData : ChromiumProfile(userData);
            // ChromiumProfile can return a folder that exists but holds neither file, so the data
            // check is repeated before the browser is offered.
            if (profile is not null && HasData(profile)) found.Add(new(key, name, profile, false));
        }

        chromium("chrome", "Google Chrome", Path.Combine(local, @"Google\Chrome\User Data"));
        chromium("edge", "Microsoft Edge", Path.Combine(local, @"Microsoft\Edge\User Data"));
        chromium("brave", "Brave", Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data"));
        chromium("vivaldi", "Vivaldi", Path.Combine(local, @"Vivaldi\User Data"));
        chromium("opera", "Opera", Path.Combine(roaming, @"Opera Software\Opera Stable"));
        chromium("operagx", "Opera GX", Path.Combine(roaming, @"Opera Software\Opera GX Stable"));

        if (FirefoxProfile(Path.Combine(roaming, @"Mozilla\Firefox\Profiles")) is { } ff)
            found.Add(new("firefox", "Mozilla Firefox", ff, true));

        return found;
    }

    // Which profile to read: the one that was open last (Local State), else Default.
    private static string ChromiumProfile(string userData)
    {
        try
        {
            var localState = Path.Combine(userData, "Local State");
            if (File.Exists(localState))
            {
                var last = JObject.Parse(File.ReadAllText(localState))
                    .SelectToken("profile.last_used")?.Value<string>();

                // last_used comes out of a settings file, so keep it inside the user-data
                // folder - otherwise a crafted value walks off anywhere we can read
                if (!string.IsNullOrEmpty(last) && !last.Contains("..", StringComparison.Ordinal)
                    && Directory.Exists(Path.Combine(userData, last)))
                    return Path.Combine(userData, last);
            }
        }
        catch { }

        var def = Path.Combine(userData, "Default");
        // Null here means the browser is treated as not installed.
        return Directory.Exists(def) ? def : null;
    }

    // Firefox profiles live in <something>.default-release / .default-nightly and so on.
    // Prefer the one with the most data in it.
    private static string FirefoxProfile(string profiles)
    {
        if (!Directory.Exists(profiles)) return null;

        // Profile folders without a places.sqlite are ignored; among the rest the largest database
        // wins, and with none the result is null so Firefox isn't offered.
        return Directory.GetDirectories(profiles)
            .Select(d => new FileInfo(Path.Combine(d, "places.sqlite")))
            .Where(f => f.Exists)
            .OrderByDescending(f => f.Length)
            .Select(f => f.DirectoryName)
            .FirstOrDefault();
    }

    // ---- bookmarks --------------------------------------------------------

    // Returns two lists: what sits at the top level (bookmark bar), and everything that was
    // already filed into a folder - kept apart so the sidebar can show both without mixing
    // a loose site in with someone's folder of them.
    public static (List<OverlayWebPrefs.Entry> Loose, List<OverlayWebPrefs.Entry> Filed) Bookmarks(Source source)
    {
        var loose = new List<OverlayWebPrefs.Entry>();
        var filed = new List<OverlayWebPrefs.Entry>();

        // Both browsers keep the mobile bookmarks apart; they become a folder of their own.
        var mobile = LangExtension.Get("overlay_web_folder_mobile", "Mobile bookmarks");

        // Firefox keeps the bar, the menu and the mobile bookmarks as real rows in one database, told apart by a fixed guid each.
        if (source.Firefox)
        {
            var path = Path.Combine(source.Profile, "places.sqlite");

            // A folder row has no url, so it comes back as ""; type 1 is a bookmark, type 2 a folder.
            // Left-joined rather than inner: a folder has no place row.
            var rows = WinSqlite.Query(path,
                "SELECT b.id, b.parent, b.type, COALESCE(b.title, p.title, ''), COALESCE(p.url, ''), COALESCE(b.guid, '')" +
                " FROM moz_bookmarks b LEFT JOIN moz_places p ON p.id = b.fk WHERE b.type IN (1, 2) ORDER BY b.parent, b.position", 6);

            var byParent = new Dictionary<string, List<string[]>>();
            foreach (var r in rows)
            {
                // Rows were fetched ordered by parent then position, so each child list keeps the
                // order the user arranged.
                var parent = r[1] ?? "";
                if (!byParent.TryGetValue(parent, out var list)) byParent[parent] = list = [];
                list.Add(r);
            }

            // The bar, menu, unfiled and mobile roots are found by guid rather than by id, because
            // only the guid is fixed; a root whose guid is absent yields null and its section is
            // left out.
            string RootId(string guid) => rows.FirstOrDefault(r => r[5] == guid)?[0];

            // All the rows that sit directly under one folder, with their own sub-tree intact.
            List<OverlayWebPrefs.Entry> Subtree(string id)
            {
                var list = new List<OverlayWebPrefs.Entry>();

                if (!byParent.TryGetValue(id, out var kids)) return list;

                foreach (var k in kids)
                {
                    // Type "2" is a folder and is recursed into through its own id; anything else
                    // is kept only when its url starts with "http", which also drops the "" url
                    // that a folder-less or placeless row comes back with.
                    if (k[2] == "2") list.Add(Folder(k[3] ?? "", Subtree(k[0] ?? "")));
                    else if ((k[4] ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase)) list.Add(new() { Url = k[4], Title = k[3] ?? "" });
                }

                return list;
            }

            var toolbar = RootId("toolbar_____");
            if (toolbar is not null) loose.AddRange(Subtree(toolbar));

            var unfiled = RootId("unfiled_____");
            if (unfiled is not null) filed.AddRange(Subtree(unfiled));

            var menu = RootId("menu________");
            if (menu is not null)
            {
                var menuItems = Subtree(menu);
                // The menu only becomes a folder when it holds something, so an empty menu adds no
                // empty entry.
                if (menuItems is not null && menuItems.Count > 0) filed.Add(Folder(LangExtension.Get("overlay_web_folder_menu", "Bookmarks menu"), menuItems));
            }

            var mobileRoot = RootId("mobile______");
            if (mobileRoot is not null)
            {
                var items = Subtree(mobileRoot);
                if (items is not null && items.Count > 0) filed.Add(Folder(mobile, items));
            }

            return (loose, filed);
        }

        var path2 = Path.Combine(source.Profile, "Bookmarks");
        if (!File.Exists(path2)) return (loose, filed);

        // A file without a "roots" object gives empty lists rather than an exception; Nodes also
        // takes a missing node as having no children.
        var roots = JObject.Parse(File.ReadAllText(path2))["roots"] as JObject ?? new JObject();
        loose.AddRange(Nodes(roots["bookmark_bar"]));
        filed.AddRange(Nodes(roots["other"]));

        var synced = Nodes(roots["synced"]);
        // The synced root is folded into one folder under the mobile name, and only when it holds
        // at least one usable entry.
        if (synced is not null && synced.Count > 0) filed.Add(Folder(mobile, synced));

        return (loose, filed);
    }

    private static OverlayWebPrefs.Entry Folder(string name, List<OverlayWebPrefs.Entry> items) =>
        new() { Title = name, Items = items };

    private static List<OverlayWebPrefs.Entry> Nodes(JToken node)
    {
        var list = new List<OverlayWebPrefs.Entry>();
        // A node without a "children" array is read as empty, so bookmark entries and missing
        // roots both end the recursion here.
        foreach (var child in node?["children"] as JArray ?? new JArray())
        {
            if ((string)child["type"] == "folder")
                list.Add(Folder((string)child["name"] ?? "", Nodes(child)));
            else if ((string)child["type"] == "url")
            {
                // Chromium keeps whatever a bookmark's URL was, which is not always a web page - a javascript: or data: entry saved from the address bar
                // sits there too, so only http(s) ones are taken.
                var url = (string)child["url"];
                if (url is not null && url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) list.Add(new() { Url = url, Title = (string)child["name"] ?? "" });
            }
        }
        return list;
    }

    // ---- history ----------------------------------------------------------

    public static List<OverlayWebPrefs.Entry> History(Source source)
    {
        var list = new List<OverlayWebPrefs.Entry>();

        if (source.Firefox)
        {
            var path = Path.Combine(source.Profile, "places.sqlite");
            var sql = "SELECT url, COALESCE(title, ''), last_visit_date FROM moz_places " +
                      $"WHERE last_visit_date IS NOT NULL AND hidden = 0 AND url LIKE 'http%' ORDER BY last_visit_date DESC LIMIT {HistoryLimit}";

            foreach (var row in WinSqlite.Query(path, sql, 3))
            {
                // moz_places.last_visit_date is integer microseconds since the unix epoch;
                // a value that doesn't parse is skipped.
                if (!long.TryParse(row[2], out var us)) continue; // null column returns ""
                // Firefox counts microseconds from the unix epoch, so us * 10 gives ticks:
                // 1,700,000,000,000,000 us is 17,000,000,000,000,000 ticks, about 1.7 billion
                // seconds after 1970.
                list.Add(new() { Url = row[0] ?? "", Title = row[1] ?? "", At = DateTime.UnixEpoch.AddTicks(us * 10).ToLocalTime() });
            }
            return list;
        }

        // A last_visit_time of 0 or less carries no date, so such rows are skipped.
        var path2 = Path.Combine(source.Profile, "History");
        // A profile with only a Bookmarks file has no History database, and then no history is
        // returned.
        if (!File.Exists(path2)) return list;

        var sql2 = "SELECT url, COALESCE(title, ''), last_visit_time FROM urls " +
                   $"WHERE hidden = 0 AND url LIKE 'http%' ORDER BY last_visit_time DESC LIMIT {HistoryLimit}";

        foreach (var row in WinSqlite.Query(path2, sql2, 3))
        {
            // Chromium's last_visit_time counts microseconds from 1601-01-01, and FromFileTimeUtc
            // wants 100ns ticks from the same epoch, so multiplying by 10 is the whole conversion:
            // 13,300,000,000,000,000 us becomes 133,000,000,000,000,000 ticks.
            if (!long.TryParse(row[2], out var us) || us <= 0) continue; // null column returns ""
            // microseconds since 1601-01-01 (Windows epoch), which DateTime.FromFileTimeUtc wants in 100ns
            list.Add(new() { Url = row[0] ?? "", Title = row[1] ?? "", At = DateTime.FromFileTimeUtc(us * 10).ToLocalTime() });
        }
        return list;
    }

    // ---- extensions -------------------------------------------------------

    // An extension installed in the browser: its web store id and display name.
    internal sealed record Found(string StoreId, string Name);

    public static List<Found> Extensions(Source source)
    {
        var outPath = Path.Combine(source.Profile, "Extensions");
        var found = new List<Found>();
        // Firefox extensions aren't read here, so a Firefox source always gets an empty list.
        if (source.Firefox || !Directory.Exists(outPath)) return found;

        // Extensions the user already added are not offered again.
        var have = new HashSet<string>(OverlayWebPrefs.Extensions().Select(e => e.StoreId), StringComparer.Ordinal);

        foreach (var dir in Directory.GetDirectories(outPath))
        {
            var id = Path.GetFileName(dir);
            // Only folder names of exactly 32 letters from a to p count as store ids; other
            // folders in Extensions are passed over.
            if (!ExtensionId().IsMatch(id) || have.Contains(id)) continue;

            // Each extension folder holds one directory per version - the highest
            // version string is the one in use.
            var version = Directory.GetDirectories(dir)
                .Where(v => File.Exists(Path.Combine(v, "manifest.json")))
                .OrderByDescending(v => v, StringComparer.Ordinal)
                .FirstOrDefault();
            if (version is null) continue;

            try
            {
                var manifest = JObject.Parse(File.ReadAllText(Path.Combine(version, "manifest.json")));

                // An extension that updates from somewhere other than the store didn't come from the store, so it is skipped.
                var update = (string)manifest["update_url"] ?? "";
                // An empty update_url is accepted; any other value has to mention google.com for
                // the extension to be listed.
                if (update.Length > 0 && !update.Contains("google.com", StringComparison.OrdinalIgnoreCase)) continue;

                found.Add(new(id, OverlayWebExtensions.ResolveName(version, manifest)));
            }
            catch { }
        }

        // The result is sorted by display name in the user's culture, ignoring case.
        return [.. found.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)];
    }
}
