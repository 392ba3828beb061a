/*
 * Answers catalog list and open requests for the Games and Apps pages and returns JSON objects.
 * Both public entry points run through McpMonitorSet.OnUi and refuse without PRO access. They load
 * the name-sorted catalog through Catalog, which tries the cache and then a timed fetch. ListAsync
 * filters by query, checks installation in parallel off the UI thread, and builds rows with Row.
 * OpenAsync picks one entry, opens its page, waits, then reads the visible options and adds
 * installed and backup state. Failures come back as Error objects with "ok": false, and most
 * exceptions are swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Newtonsoft.Json.Linq;

namespace lanneren.Services.Mcp
{
    /// <summary>
    /// Same data and buttons the app's own pages use - nothing is re-implemented.
    /// Lists go through the cached catalog (GameListCache / AppListCache), "installed"
    /// through the same detection the page uses. Open opens the page and returns the
    /// buttons and options of the selected item.
    /// </summary>
    internal static class McpCatalogTools
    {
        public static Task<JObject> ListAsync(bool games, string filter, string query, int limit) => McpMonitorSet.OnUi(async () =>
        {
            if (!HasPro())
                return Error((games ? "Games" : "Apps") + " is a PRO feature: the catalog is not available without a PRO license (get_app_state.pro).");
            filter = string.IsNullOrWhiteSpace(filter) ? "installed" : filter.Trim().ToLowerInvariant();
            query = (query ?? "").Trim();
            // A limit of zero or less becomes 40, and the result is clamped to 1..200. For
            // example, 0 gives 40, 500 gives 200 and 7 stays 7.
            limit = Math.Clamp(limit <= 0 ? 40 : limit, 1, 200);

            // The catalog fetch can block.
            List<Entry> all = await Task.Run(() => Catalog(games));
            if (all.Count == 0)
                return Error("The catalog is empty (offline and no cached copy). Open the page once while online.");

            // Detection can take seconds: run it off the UI thread.
            List<JObject> rows = await Task.Run(() =>
            {
                IEnumerable<Entry> pool = all;
                if (query.Length > 0)
                    pool = pool.Where(e => e.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || e.Id == query || e.Exe.Contains(query, StringComparison.OrdinalIgnoreCase));
                // A query or an installed/optimized filter must reach every match, not
                // only the first `limit` catalog rows - the limit applies to the
                // unfiltered list only.
                var matched = pool.ToList();
                // Any filter other than "installed" or "optimized" with an empty query counts as
                // unfiltered. Then only the first `limit` sorted entries are scanned, and later
                // rows report installed as null.
                bool needAll = filter is "installed" or "optimized" || query.Length > 0;
                List<Entry> toScan = needAll ? matched : matched.Take(limit).ToList();
                var found = new ConcurrentDictionary<string, string>();
                // The result is discarded and any exception is ignored, so the scan below always
                // runs.
                try { lanneren.Core.InstalledAppScanner.GetInstalledApplications(); } catch { }
                var engine = new lanneren.Engine.optimizeGames();
                // Parallelism is the core count clamped to 2..8, so 1 core gives 2 and 16 cores
                // give 8. `found` is concurrent because several workers write to it at once. A
                // blank or "no" answer, or a thrown exception, leaves the entry out and so counts
                // it as not installed.
                Parallel.ForEach(toScan, new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8) }, e =>
                {
                    try
                    {
                        string info = engine.FindIfGameIsInstalled(e.Name, e.Exe);
                        if (!string.IsNullOrWhiteSpace(info) && info != "no") found[e.Id] = info;
                    }
                    catch { }
                });

                var outList = new List<JObject>();
                // This walks matches in catalog (name) order and stops once `limit` rows have
                // passed the filter. So the limit caps returned rows, not scanned entries.
                foreach (Entry e in matched)
                {
                    bool installed = found.ContainsKey(e.Id);
                    var opt = games ? GameOptResolver.Resolve(e.Id) : GameOptKind.None;
                    if (filter == "installed" && !installed) continue;
                    // Only None and Never are dropped. For apps `opt` is always None, so the
                    // "optimized" filter returns no app rows.
                    if (filter == "optimized" && opt is GameOptKind.None or GameOptKind.Never) continue;
                    // An entry that was not scanned gets a null knownInstalled, so its JSON
                    // "installed" is null rather than a misleading false. Contains uses the
                    // record's value equality.
                    outList.Add(Row(e, games, installed, (needAll || toScan.Contains(e)) ? installed : (bool?)null, opt));
                    if (outList.Count >= limit) break;
                }
                return outList;
            });
            return new JObject
            {
                ["ok"] = true,
                ["kind"] = games ? "games" : "apps",
                ["filter"] = filter,
                ["catalog_size"] = all.Count,
                ["count"] = rows.Count,
                ["items"] = new JArray(rows),
                ["note"] = "open_" + (games ? "game" : "app") + " opens one and lists its buttons and options (ids for run_action / set_option). Optimizing is a button the user confirms in the app." + (games ? " optimized: current = done with the latest catalog version, stale = the game's optimization was updated since, never." : ""),
            };
        });

        /// <summary>
        /// Readable descriptions of the catalog's function tokens.
        /// </summary>
        static readonly Dictionary<string, string> FunctionText = new(StringComparer.OrdinalIgnoreCase)
        {
            ["config"] = "optimized game config files (the app backs up the old ones; Restore brings them back)",
            ["priority"] = "CPU priority of the process (Normal / Above normal / High)",
            ["startupcommands"] = "recommended launch options to paste into the launcher",
            ["minecraft"] = "Minecraft: pick the version and install the optimized setup",
            ["mods"] = "performance mods to install",
            ["fivem"] = "FiveM optimizations",
            ["startuptruapp_options"] = "start the game through LanneRen with extra options",
            ["choose_monitor"] = "pick the monitor the game starts on",
            ["closesteamvr"] = "close SteamVR when the game starts",
            ["cs2"] = "custom CS2 config",
            ["lodbias"] = "NVIDIA LOD bias: sharper textures or more FPS (NVIDIA only)",
        };
        /// <summary>Catalog markers handled by the UI, not shown as functions.</summary>
        static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase) { "nowe", "new", "wkrótce", "wkrotce", "soon" };

        /// <summary>
        /// Exe and Img sit in this order here but come from columns 3 and 2 of a catalog row.
        /// </summary>
        record Entry(string Id, string Name, string Exe, string Img, string Functions, string PathNeed, string PathNeedSteam);

        /// <summary>
        /// Rows are "id|name|img|exe|functions|pathNeed|pathNeedSteam"; missing
        /// trailing fields are empty.
        /// </summary>
        static List<Entry> Catalog(bool games)
        {
            // The cached list is tried first. An exception there leaves `raw` empty so the fetch
            // below runs.
            string[] raw = Array.Empty<string>();
            try
            {
                raw = games
                    ? lanneren.Engine.Management.GameListCache.TryLoad().Games
                    : lanneren.Engine.Management.AppListCache.TryLoad().Apps;
            }
            catch { }
            // The fetch happens only when the cache gave nothing. If it fails, the result is an
            // empty list, and ListAsync reports that as an empty catalog.
            if (raw.Length == 0)
            {
                try
                {
                    // Blocking one-off fetch on a cache miss, bounded by a timeout.
                    raw = games
                        ? new lanneren.Engine.Functions().GetGamesWithTimeout(12000)
                        : new lanneren.Engine.Functions().GetAppsWithTimeout(12000);
                }
                catch { raw = Array.Empty<string>(); }
            }
            var all = new List<Entry>();
            // The fetch result may be null, so it is guarded here.
            foreach (var line in raw ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var p = line.Split('|');
                // Lines with fewer than two fields are skipped. For example, "abc" yields nothing,
                // while "abc|Name" yields an entry whose other fields are empty.
                if (p.Length < 2) continue;
                // The functions field (index 4) is kept untrimmed, because Functions trims each
                // token itself.
                all.Add(new Entry(T(0), T(1), T(3), T(2), p.Length > 4 ? p[4] : "", T(5), T(6)));

                // This trims whitespace first and then quotes. For example, ` "Foo" ` becomes Foo.
                string T(int i) => p.Length > i ? p[i].Trim().Trim('"') : "";
            }
            // Sorting by name here is what makes list output and OpenAsync's first-match lookups
            // follow alphabetical order.
            all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return all;
        }

        static JObject Row(Entry e, bool games, bool installed, bool? knownInstalled, GameOptKind opt)
        {
            var o = new JObject
            {
                ["id"] = e.Id, ["name"] = e.Name, ["exe"] = e.Exe,
                ["functions"] = Functions(e.Functions),
            };
            // A bool is written only when the entry was actually scanned. Otherwise an explicit
            // JSON null is stored.
            o["installed"] = knownInstalled.HasValue ? installed : (JToken)JValue.CreateNull();
            if (games)
            {
                // Every value not named here, including None and Never, maps to "never".
                o["optimized"] = opt switch { GameOptKind.Current => "current", GameOptKind.Stale => "stale", GameOptKind.DoneUnknown => "done", _ => "never" };
                // The timestamp is added only when the log has a value later than the Unix epoch.
                // It is written in UTC with a trailing Z.
                if (LastOptimizedLog.TryGet(e.Id, out var at) && at.HasValue && at.Value > DateTimeOffset.UnixEpoch)
                    o["optimized_at_utc"] = at.Value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            // Both markers are read from the raw functions string, the same one that Functions
            // filters them out of.
            if (lanneren.Engine.CatalogNewFlag.Has(e.Functions)) o["new"] = true;
            if (lanneren.Engine.CatalogSoonFlag.Has(e.Functions))
                o["coming_soon"] = true;
            return o;
        }

        static JArray Functions(string tokens)
        {
            var arr = new JArray();
            // Splitting on ';' trims tokens and drops empty ones. For example, "config;
            // new;;lodbias" yields "config: …" and "lodbias: …", while "new" is hidden as a flag.
            foreach (string raw in (tokens ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (Flags.Contains(raw)) continue;
                // The built-in text table wins first, then the NVIDIA token check. Any other token
                // is passed through as is.
                if (FunctionText.TryGetValue(raw, out var txt)) arr.Add(raw + ": " + txt);
                else if (lanneren.Engine.NvidiaControlPanel.HasNvidiaCpToken(raw)) arr.Add(raw + ": NVIDIA Control Panel profile for this program (NVIDIA only)");
                else arr.Add(raw);
            }
            return arr;
        }

        public static Task<JObject> OpenAsync(bool games, string what) => McpMonitorSet.OnUi(async () =>
        {
            if (!HasPro())
                return Error((games ? "Games" : "Apps") + " is a PRO feature.");
            List<Entry> all = await Task.Run(() => Catalog(games));
            string w = (what ?? "").Trim();
            // Lookup order is exact id (case-sensitive), then exact name ignoring case, then a
            // substring of at least 3 characters. The substring step counts only when it matches
            // exactly one entry. For example, "sto" matching two names gives null and the
            // not-found error.
            Entry e = all.FirstOrDefault(x => x.Id == w)
                ?? all.FirstOrDefault(x => x.Name.Equals(w, StringComparison.OrdinalIgnoreCase))
                ?? Single(all.Where(x => w.Length >= 3 && x.Name.Contains(w, StringComparison.OrdinalIgnoreCase)).ToList());
            if (e == null)
                return Error($"Not found: \"{w}\". Use an id or exact name from {(games ? "list_games" : "list_apps")} (filter all, query).");

            // The window may not exist yet, so the shell is checked before any navigation.
            var shell = App.ResolveMainWindow()?.AppShell;
            if (shell == null) return Error("The LanneRen window is not ready.");
            string page = games ? "Menu_OptimizeGames" : "Menu_OptimizeApps";
            var frame = await shell.McpOpenPageAsync(page);
            // The page's method is called only when the returned frame is the expected view type.
            // Any other frame type ends with an error.
            if (games && frame is lanneren.Views.OptimizeGamesV vg)
                vg.OpenGameFromSuggestion(e.Id, e.Name, e.Exe, e.Img, e.Functions, e.PathNeed, e.PathNeedSteam, "");
            else if (!games && frame is lanneren.Views.OptimizeAppsV va)
                va.ShowAppsOptimize(e.Id, e.Name, e.Exe, e.Img, e.Functions, e.PathNeed);
            else return Error("The page could not be opened.");

            // Give the page time to build its content.
            await Task.Delay(1500);
            // This reads the options only after the delay above, so it sees what the page has
            // built by then.
            var options = McpAppTools.VisibleOptions(frame, page);
            // The row is built with unknown installed state and the key is removed. So "installed"
            // appears only if the detection below succeeds.
            var row = Row(e, games, false, null, games ? GameOptResolver.Resolve(e.Id) : GameOptKind.None);
            row.Remove("installed");
            // If detection throws, both installed and backup are missing. If only the backup check
            // throws, installed is present and backup is missing.
            try
            {
                var engine = new lanneren.Engine.optimizeGames();
                string info = await Task.Run(() => engine.FindIfGameIsInstalled(e.Name, e.Exe));
                row["installed"] = !string.IsNullOrWhiteSpace(info) && info != "no";
                bool backup = await Task.Run(() => engine.BackupEgzist(e.Id, games ? "game" : "app"));
                row["backup"] = backup;
            }
            catch { }

            return new JObject
            {
                ["ok"] = true,
                ["opened"] = row,
                ["page"] = games ? "OptimizeGames" : "OptimizeApps",
                ["options"] = options,
                ["note"] = "These are the buttons and options of this " + (games ? "game" : "app") + " on screen now. Optimize, backup, restore and reset are actions the user confirms in the app. Read values again with list_options.",
            };
        });

        /// <summary>
        /// Returns null for zero or several hits, so an ambiguous partial name is treated as not
        /// found.
        /// </summary>
        static Entry Single(List<Entry> hits) => hits.Count == 1 ? hits[0] : null;

        static bool HasPro()
        {
            // Returns false when App.Current is not this app's App type.
            return (App.Current as App)?.HasProCatalogAccess() ?? false;
        }
        /// <summary>
        /// Every failure has the same shape: "ok" is false and "error" holds the message.
        /// </summary>
        static JObject Error(string message) => new() { ["ok"] = false, ["error"] = message };
    }
}
