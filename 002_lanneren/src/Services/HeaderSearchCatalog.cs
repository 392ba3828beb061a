/*
 * Answers the top-bar search box by matching typed text against a fixed set of page, tool and
 * optimization entries and against the game and app catalogs. Query normalizes the text, scores
 * every entry from All (the page list plus OptiHits) through Score, and adds catalog rows from
 * CatalogHits with a bonus. It then sorts the combined list by score, drops duplicates and cuts it
 * to the limit. Entries are rebuilt on every call, with titles looked up through LangExtension, so
 * they follow the current language. Catalog rows come from the list caches when those load, or
 * else from the lists held on the running App, and nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Wyszukiwarka w górnym pasku: strony, narzędzia, katalogi gier/aplikacji
/// i wszystkie pozycje optymalizacji.
/// </summary>
public static class HeaderSearchCatalog
{
    /// <summary>
    /// Returns at most limit hits, best first. Each call rebuilds the static entries and re-reads
    /// the catalogs, and an empty query never touches the catalogs.
    /// </summary>
    public static IReadOnlyList<HeaderSearchHit> Query(string? text, int limit = 14)
    {
        // A null query is treated like an empty one, and surrounding spaces are ignored so that "
        // " also counts as empty.
        var q = (text ?? "").Trim();
        var all = All();
        // With nothing typed, the first Math.Min(8, limit) entries of All are returned in their
        // declared order with no scoring. With the default limit of 14 these are the eight entries
        // from the dashboard entry through the process killer.
        if (q.Length == 0)
            return all.Take(Math.Min(8, limit)).ToList();

        // The query is normalized once, and Score and CatalogHits compare it against normalized
        // titles, keywords and catalog fields.
        var n = Normalize(q);
        var scored = new List<(int Score, HeaderSearchHit Hit)>();

        // Static entries are kept only when Score finds the query somewhere, so a score of 0 drops
        // the entry.
        foreach (var h in all)
        {
            var s = Score(h, n);
            if (s > 0)
                scored.Add((s, h));
        }

        // Catalog rows are added without the zero check because CatalogHits already filtered them.
        // The match was on title, exe or id, and the id and exe also sit in Keywords, so Score
        // gives at least 60 and a game row ends up at 100 or more. A game whose title starts with
        // "cs" and is 3 letters long scores 120 + 17 + 40 = 177.
        foreach (var h in CatalogHits(n, game: true, limit: 10))
            scored.Add((Score(h, n) + 40, h));

        // App rows get a smaller bonus of 25 and at most 6 rows, against 10 for games. A matching
        // game therefore ranks above an app with the same base score.
        foreach (var h in CatalogHits(n, game: false, limit: 6))
            scored.Add((Score(h, n) + 25, h));

        // Sorts in descending order. List.Sort is not stable, so the order among equal scores is
        // not fixed.
        scored.Sort((a, b) => b.Score.CompareTo(a.Score));
        var results = new List<HeaderSearchHit>(Math.Min(limit, scored.Count));
        // Case-insensitive, so two hits whose keys differ only in letter case count as the same
        // hit.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, hit) in scored)
        {
            // The key joins Kind, then CatalogId for catalog rows or NavName for page entries,
            // then Title. Optimization entries share a NavName per page, so their titles are what
            // keeps them apart. Entries built by Hit leave Kind unset.
            var key = $"{hit.Kind}:{hit.CatalogId ?? hit.NavName}:{hit.Title}";
            // Because the list is already sorted, the first and highest-scored copy of a key wins
            // and later copies are skipped.
            if (!seen.Add(key))
                continue;

            results.Add(hit);
            // Stops as soon as the limit is reached, so lower-scored hits are never examined.
            if (results.Count >= limit)
                break;
        }

        return results;
    }

    /// <summary>
    /// Tiers run from strongest to weakest and the first one that matches decides the score: exact
    /// title 140, title prefix 120 to 138, title substring 100 to 119, keywords 60, group name 30,
    /// otherwise 0.
    /// </summary>
    private static int Score(HeaderSearchHit hit, string n)
    {
        var t = Normalize(hit.Title);
        if (t == n) return 140;
        // Shorter titles rank higher within the tier. A 10-character title starting with "ust"
        // scores 120 + (20 - 10) = 130, while any title of 20 or more characters gets a flat 120.
        if (t.StartsWith(n, StringComparison.Ordinal)) return 120 + Math.Max(0, 20 - t.Length);
        // The substring tier uses the same length bonus. A 16-character title that contains "proc"
        // scores 100 + 4 = 104.
        if (t.Contains(n, StringComparison.Ordinal)) return 100 + Math.Max(0, 20 - t.Length);
        // Keywords are matched as one normalized string, so a query may span two adjacent words,
        // for example "power plan".
        if (Normalize(hit.Keywords).Contains(n, StringComparison.Ordinal)) return 60;
        // Group is the localized section name, so typing a section's name brings up all of its
        // entries at 30.
        if (Normalize(hit.Group).Contains(n, StringComparison.Ordinal)) return 30;
        return 0;
    }

    /// <summary>
    /// Yields catalog rows lazily. The game or app list is read only when the caller starts
    /// enumerating, and at most limit rows are produced.
    /// </summary>
    private static IEnumerable<HeaderSearchHit> CatalogHits(string n, bool game, int limit)
    {
        var lines = game ? GameLines() : AppLines();
        // Without a loaded catalog there are no rows to yield.
        if (lines.Length == 0) yield break;

        var emitted = 0;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Each line is pipe-separated as id|title|image|exe. Lines with fewer than two fields
            // are skipped, and a missing image or exe becomes "".
            var p = line.Split('|');
            if (p.Length < 2) continue;

            // Whitespace and surrounding double quotes are stripped from the id, which then serves
            // as CatalogId and as part of the dedup key in Query. The title is used exactly as
            // stored.
            var rawExe = p[0].Trim().Trim('"');
            var title = p[1];
            var image = p.Length > 2 ? p[2] : "";
            var exe = p.Length > 3 ? p[3] : "";

            var nt = Normalize(title);
            var ne = Normalize(exe);
            var nid = Normalize(rawExe);
            // A row matches when the query appears in its normalized title, exe or id. The image
            // path plays no part in the match.
            if (!nt.Contains(n) && !ne.Contains(n) && !nid.Contains(n))
                continue;

            // Catalog hits point at the games or apps page and are always marked IsPro. Putting
            // the exe and id into Keywords is what lets Score rank rows that matched only on those
            // fields.
            yield return new HeaderSearchHit
            {
                Title = title,
                Group = LangExtension.Get(game ? "nav_games" : "nav_apps"),
                NavName = game ? "Menu_OptimizeGames" : "Menu_OptimizeApps",
                Icon = game
                    ? "M7.25,8 h9.5 a4.75,4.75 0 0 1 0,9.5 h-9.5 a4.75,4.75 0 0 1 0,-9.5 z M8,11 v4 M6,13 h4 M14.6,11.6 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 z M16.9,13.8 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 z"
                    : "M5,3 h4 a2,2 0 0 1 2,2 v4 a2,2 0 0 1 -2,2 h-4 a2,2 0 0 1 -2,-2 v-4 a2,2 0 0 1 2,-2 z M15,3 h4 a2,2 0 0 1 2,2 v4 a2,2 0 0 1 -2,2 h-4 a2,2 0 0 1 -2,-2 v-4 a2,2 0 0 1 2,-2 z M5,13 h4 a2,2 0 0 1 2,2 v4 a2,2 0 0 1 -2,2 h-4 a2,2 0 0 1 -2,-2 v-4 a2,2 0 0 1 2,-2 z M17,14 v6 M14,17 h6",
                IsPro = true,
                Keywords = $"{exe} {rawExe}",
                Kind = game ? "game" : "app",
                CatalogId = rawExe,
                Exe = exe,
                ImagePath = image,
            };

            // Counts only the rows actually yielded, so skipped or non-matching lines do not use
            // up the limit.
            emitted++;
            if (emitted >= limit) yield break;
        }
    }

    private static string[] GameLines()
    {
        // A failed cache load is swallowed so that search falls back to the in-memory list rather
        // than throwing out of Query.
        try
        {
            var cache = GameListCache.TryLoad();
            // The cached array is used only when the cache reports games. An empty cache falls
            // through to the App list.
            if (cache.HasGames)
                return cache.Games;
        }
        catch
        {
        }

        // The list on the running App is used only when it is non-null and has at least one line.
        if (Application.Current is App ai && ai.gamelist is { Length: > 0 })
            return ai.gamelist;
        // With neither source available the result is an empty array, and CatalogHits then yields
        // nothing.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Mirrors GameLines for the app catalog, using AppListCache and App.appslist. It is internal,
    /// so other classes in the assembly can read the same list.
    /// </summary>
    internal static string[] AppLines()
    {
        try
        {
            // As with games, any exception from the cache is ignored and the App list is tried
            // next.
            var cache = AppListCache.TryLoad();
            if (cache.HasApps)
                return cache.Apps;
        }
        catch
        {
        }

        if (Application.Current is App ai && ai.appslist is { Length: > 0 })
            return ai.appslist;
        return Array.Empty<string>();
    }

    /// <summary>
    /// Trims, lowercases with the invariant culture and then folds Polish letters to ASCII, so
    /// "zgłoszenia" and "zgloszenia" compare equal. Uppercase letters such as Ł are covered because
    /// lowercasing runs first.
    /// </summary>
    private static string Normalize(string s)
    {
        s = s.Trim().ToLowerInvariant();
        return s.Replace('ą', 'a').Replace('ć', 'c').Replace('ę', 'e').Replace('ł', 'l')
            .Replace('ń', 'n').Replace('ó', 'o').Replace('ś', 's').Replace('ż', 'z').Replace('ź', 'z');
    }

    /// <summary>
    /// Builds a navigation entry with a localized title and group. The group defaults to
    /// nav_group_optimize when no groupKey is given. Kind is left unset, and Highlight is passed
    /// through as given, including null.
    /// </summary>
    private static HeaderSearchHit Hit(string titleKey, string nav, string icon, bool pro, string keywords, string? highlight = null,
        string? groupKey = null) => new()
    {
        Title = LangExtension.Get(titleKey),
        Group = LangExtension.Get(groupKey ?? "nav_group_optimize"),
        NavName = nav,
        Highlight = highlight,
        Icon = icon,
        IsPro = pro,
        Keywords = keywords,
    };

    /// <summary>
    /// Page and tool entries come first and optimization entries follow. That order matters because
    /// the first eight are shown for an empty query and keep their position when scores tie. The
    /// ToolsEndTask entry is built inline so it can pass LangExtension a Polish or English fallback
    /// title based on App.language, and it sets Kind to "nav".
    /// </summary>
    private static IReadOnlyList<HeaderSearchHit> All()
    {
        var basic = new[]
        {
            Hit("nav_kokpit", "Menu_Welcome", "M5,3 h3.5 a2,2 0 0 1 2,2 v6 a2,2 0 0 1 -2,2 h-3.5 a2,2 0 0 1 -2,-2 v-6 a2,2 0 0 1 2,-2 z M16,3 h3 a2,2 0 0 1 2,2 v1.5 a2,2 0 0 1 -2,2 h-3 a2,2 0 0 1 -2,-2 v-1.5 a2,2 0 0 1 2,-2 z M16,11.5 h3 a2,2 0 0 1 2,2 v5.5 a2,2 0 0 1 -2,2 h-3 a2,2 0 0 1 -2,-2 v-5.5 a2,2 0 0 1 2,-2 z M5,16 h3.5 a2,2 0 0 1 2,2 v1 a2,2 0 0 1 -2,2 h-3.5 a2,2 0 0 1 -2,-2 v-1 a2,2 0 0 1 2,-2 z",
                false, "kokpit dashboard home start"),
            Hit("Foundonyourcomputer", "Menu_Welcome", "M7.25,8 h9.5 a4.75,4.75 0 0 1 0,9.5 h-9.5 a4.75,4.75 0 0 1 0,-9.5 z M8,11 v4 M6,13 h4 M14.6,11.6 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 z M16.9,13.8 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 z",
                true, "znalezione komputer gry found pc catalog", "HomeFoundGamesHost", "nav_kokpit"),
            Hit("ClearRam_Title", "Menu_Welcome", "M5,3 h3.5 a2,2 0 0 1 2,2 v6 a2,2 0 0 1 -2,2 h-3.5 a2,2 0 0 1 -2,-2 v-6 a2,2 0 0 1 2,-2 z M16,3 h3 a2,2 0 0 1 2,2 v1.5 a2,2 0 0 1 -2,2 h-3 a2,2 0 0 1 -2,-2 v-1.5 a2,2 0 0 1 2,-2 z M16,11.5 h3 a2,2 0 0 1 2,2 v5.5 a2,2 0 0 1 -2,2 h-3 a2,2 0 0 1 -2,-2 v-5.5 a2,2 0 0 1 2,-2 z M5,16 h3.5 a2,2 0 0 1 2,2 v1 a2,2 0 0 1 -2,2 h-3.5 a2,2 0 0 1 -2,-2 v-1 a2,2 0 0 1 2,-2 z",
                true, "ram czyszczenie clean memory", "ClearRamBTN", "nav_kokpit"),
            Hit("nav_tools", "Menu_Tools", "M14.7,6.3 a1,1 0 0 0 0,1.4 l1.6,1.6 a1,1 0 0 0 1.4,0 l3.77,-3.77 a6,6 0 0 1 -7.94,7.94 l-6.91,6.91 a2.12,2.12 0 0 1 -3,-3 l6.91,-6.91 a6,6 0 0 1 7.94,-7.94 l-3.76,3.76 z",
                false, "narzedzia tools"),
            Hit("nav_fps", "Menu_Fps", "M3.5,16.5 L7,12.2 10.5,14.1 14,8 17.5,10.4 20.5,5.5",
                false, "fps 1% low licznik presentmon capframex sesja alt+f"),
            Hit("nav_overlay", "Menu_Overlay", "M12,3.5 v3.5 M12,17 v3.5 M3.5,12 h3.5 M17,12 h3.5 M12,12 m-2.4,0 a2.4,2.4 0 1 0 4.8,0 a2.4,2.4 0 1 0 -4.8,0",
                true, "overlay hud nakladka celownik crosshair skin borderless alt+i"),
            Hit("DashboardTaskMgrBtn", "Menu_Tools", "M14.7,6.3 a1,1 0 0 0 0,1.4 l1.6,1.6 a1,1 0 0 0 1.4,0 l3.77,-3.77 a6,6 0 0 1 -7.94,7.94 l-6.91,6.91 a2.12,2.12 0 0 1 -3,-3 l6.91,-6.91 a6,6 0 0 1 7.94,-7.94 l-3.76,3.76 z",
                false, "task manager menadzer zadan", "ToolsTileTaskMgr", "nav_tools"),
            Hit("ProcessKiller_Name", "Menu_Tools", "M14.7,6.3 a1,1 0 0 0 0,1.4 l1.6,1.6 a1,1 0 0 0 1.4,0 l3.77,-3.77 a6,6 0 0 1 -7.94,7.94 l-6.91,6.91 a2.12,2.12 0 0 1 -3,-3 l6.91,-6.91 a6,6 0 0 1 7.94,-7.94 l-3.76,3.76 z",
                false, "zabojca procesow killer", "ToolsTileKiller", "nav_tools"),
            Hit("DNS_HOME_1", "Menu_Tools", "M14.7,6.3 a1,1 0 0 0 0,1.4 l1.6,1.6 a1,1 0 0 0 1.4,0 l3.77,-3.77 a6,6 0 0 1 -7.94,7.94 l-6.91,6.91 a2.12,2.12 0 0 1 -3,-3 l6.91,-6.91 a6,6 0 0 1 7.94,-7.94 l-3.76,3.76 z",
                false, "dns siec network", "ToolsTileDns", "nav_tools"),
            Hit("SystemFix_WindowTitle", "Menu_Tools", "M14.7,6.3 a1,1 0 0 0 0,1.4 l1.6,1.6 a1,1 0 0 0 1.4,0 l3.77,-3.77 a6,6 0 0 1 -7.94,7.94 l-6.91,6.91 a2.12,2.12 0 0 1 -3,-3 l6.91,-6.91 a6,6 0 0 1 7.94,-7.94 l-3.76,3.76 z",
                false, "naprawa systemu sfc dism", "ToolsTileFix", "nav_tools"),
            Hit("cfg_rp_title", "Menu_Tools", "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
                false, "punkt przywracania restore", "ToolsTileRestore", "nav_tools"),
            Hit("UninstallTool_Name", "Menu_Tools", "M14.7,6.3 a1,1 0 0 0 0,1.4 l1.6,1.6 a1,1 0 0 0 1.4,0 l3.77,-3.77 a6,6 0 0 1 -7.94,7.94 l-6.91,6.91 a2.12,2.12 0 0 1 -3,-3 l6.91,-6.91 a6,6 0 0 1 7.94,-7.94 l-3.76,3.76 z",
                true, "deinstalator uninstall leftover pozostalosci revo gry aplikacje", "ToolsTileUninstall", "nav_tools"),
            new HeaderSearchHit
            {
                Title = LangExtension.Get("ToolsEndTask",
                    (Application.Current as App)?.language == "pl-PL"
                        ? "Zakończ zadanie na pasku"
                        : "End task on the taskbar"),
                Group = LangExtension.Get("nav_tools"),
                NavName = "Menu_Tools",
                Highlight = "ToolsTileEndTask",
                Icon = "M14.7,6.3 a1,1 0 0 0 0,1.4 l1.6,1.6 a1,1 0 0 0 1.4,0 l3.77,-3.77 a6,6 0 0 1 -7.94,7.94 l-6.91,6.91 a2.12,2.12 0 0 1 -3,-3 l6.91,-6.91 a6,6 0 0 1 7.94,-7.94 l-3.76,3.76 z",
                IsPro = true,
                Keywords = "end task zakoncz zadanie pasek taskbar",
                Kind = "nav",
            },
            Hit("nav_basic", "Menu_OptimizeStatus", "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
                false, "podstawowa optymalizacja basic"),
            Hit("nav_pro", "Menu_OptimizePro", "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
                true, "optymalizacje pro interval delay"),
            Hit("nav_games", "Menu_OptimizeGames", "M7.25,8 h9.5 a4.75,4.75 0 0 1 0,9.5 h-9.5 a4.75,4.75 0 0 1 0,-9.5 z M8,11 v4 M6,13 h4 M14.6,11.6 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 z M16.9,13.8 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 z",
                true, "gry games katalog"),
            Hit("nav_apps", "Menu_OptimizeApps", "M5,3 h4 a2,2 0 0 1 2,2 v4 a2,2 0 0 1 -2,2 h-4 a2,2 0 0 1 -2,-2 v-4 a2,2 0 0 1 2,-2 z M15,3 h4 a2,2 0 0 1 2,2 v4 a2,2 0 0 1 -2,2 h-4 a2,2 0 0 1 -2,-2 v-4 a2,2 0 0 1 2,-2 z M5,13 h4 a2,2 0 0 1 2,2 v4 a2,2 0 0 1 -2,2 h-4 a2,2 0 0 1 -2,-2 v-4 a2,2 0 0 1 2,-2 z M17,14 v6 M14,17 h6",
                true, "aplikacje apps katalog"),
            Hit("nav_system", "Menu_OptimizeSystem", "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
                true, "system windows"),
            Hit("nav_bios", "Menu_OptimizeBios", "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
                true, "bios uefi xmp expo rebar secure boot"),
            Hit("nav_gpu", "Menu_OptimizeGpu", "M5.3,7 h13.4 a1.8,1.8 0 0 1 1.8,1.8 v6.4 a1.8,1.8 0 0 1 -1.8,1.8 h-13.4 a1.8,1.8 0 0 1 -1.8,-1.8 v-6.4 a1.8,1.8 0 0 1 1.8,-1.8 z M7,10.2 h2.2 M7,13.8 h2.2 M12,10.2 h4.5",
                true, "gpu karta graficzna afterburner zegar moc wentylator"),
            Hit("nav_pc", "Menu_About", "M7.5,2.5 h9 a2,2 0 0 1 2,2 v15 a2,2 0 0 1 -2,2 h-9 a2,2 0 0 1 -2,-2 v-15 a2,2 0 0 1 2,-2 z M9,6.5 h6 M9,9.5 h6 M12,16.5 v0.01",
                false, "komputer hardware sensory spec"),
            Hit("nav_monitors", "Menu_Monitors", "M4,3.5 h16 a1.5,1.5 0 0 1 1.5,1.5 v10 a1.5,1.5 0 0 1 -1.5,1.5 h-16 a1.5,1.5 0 0 1 -1.5,-1.5 v-10 a1.5,1.5 0 0 1 1.5,-1.5 z M9,20.5 h6 M12,16.5 v4 M6.5,11.5 l2.5,-3 l3,3.5 l3,-3.5 l2.5,3",
                false, "monitor monitory ekran hz odswiezanie odświeżanie rozdzielczosc rozdzielczość hdr vrr g-sync freesync skalowanie"),
            Hit("nav_title_phone", "Menu_Counters", "M8.5,2.5 h7 a2.5,2.5 0 0 1 2.5,2.5 v14 a2.5,2.5 0 0 1 -2.5,2.5 h-7 a2.5,2.5 0 0 1 -2.5,-2.5 v-14 a2.5,2.5 0 0 1 2.5,-2.5 z M10.5,18.5 h3",
                false, "telefon mobile kamera vcam qr"),
            Hit("nav_title_account", "Menu_Account", "M8,7.5 a4,4 0 1 0 8,0 a4,4 0 1 0 -8,0 z M4.5,21 v-1.5 a5,5 0 0 1 5,-5 h5 a5,5 0 0 1 5,5 V21",
                false, "konto license hwid pay"),
            Hit("nav_settings", "Menu_Settings", "M5,21 v-6 M5,11 V3 M12,21 v-9 M12,8 V3 M19,21 v-4 M19,13 V3 M2.5,15 h5 M9.5,8 h5 M16.5,17 h5",
                false, "ustawienia theme motyw jezyk tlo tapeta zdjecie background wallpaper"),
            Hit("nav_support", "Menu_Support", "M4,15 v-3 a8,8 0 0 1 16,0 v3 M4,14 h2.5 a1,1 0 0 1 1,1 v3 a1,1 0 0 1 -1,1 H5 a1,1 0 0 1 -1,-1 z M20,14 h-2.5 a1,1 0 0 0 -1,1 v3 a1,1 0 0 0 1,1 H19 a1,1 0 0 0 1,-1 z M19,19 v0.5 a2.5,2.5 0 0 1 -2.5,2.5 H13",
                false, "support ticket czat chat pomoc ai bot"),
            Hit("nav_requests", "Menu_Requests", "M9,18 h6 M10,21 h4 M12,3 a6,6 0 0 0 -3.5,10.9 c0.6,0.5 0.9,1.2 0.9,2 V16 h5.2 v-0.1 c0,-0.8 0.3,-1.5 0.9,-2 A6,6 0 0 0 12,3 z",
                false, "zgloszenia zgłoszenia propozycje pomysl pomysł funkcja blad błąd bug glosowanie głosowanie gry aplikacje requests feature vote"),
            Hit("nav_about", "Menu_AboutApp", "M12,3.5 a8.5,8.5 0 1 0 0.01,0 z M12,11 v5 M12,7.5 v0.5",
                false, "o aplikacji about eula changelog"),
        };
        // ToArray runs OptiHits to the end, so every title lookup happens on each call and Query
        // works on a finished list.
        return basic.Concat(OptiHits()).ToArray();
    }

    /// <summary>
    /// Yields the optimization entries section by section (basic, pro, Windows system, BIOS). Each
    /// entry names the page to open, the localized group key and usually a highlight name.
    /// </summary>
    private static IEnumerable<HeaderSearchHit> OptiHits()
    {
        // The lowercase locals are NavName targets, and podst, profPro, SysW and Jvo are the group
        // keys passed to LangExtension.
        string stan = "Menu_OptimizeStatus";
        string pro = "Menu_OptimizePro";
        string systemWindows = "Menu_OptimizeSystem";
        string jvo = "Menu_OptimizeBios";
        string podst = "nav_basic";
        string profPro = "nav_pro";
        string SysW = "nav_system";
        string Jvo = "nav_bios";

        // Basic-section entries are all marked non-pro and open the status page.
        yield return Opt("basic_clean_temp", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "CleanTempOnBasic_new", "temp cache czyszczenie", podst);
        yield return Opt("TurnOffMemoryComp", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "MemComprServiceOff_new", "memory compression kompresja ram", podst);
        yield return Opt("TurnoffXboxServices", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "xboxServiceOff_new", "xbox game bar services", podst);
        yield return Opt("basic_svc_telemetry", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "BasicSvcTelemetry_new", "telemetry diagnostyka", podst);
        yield return Opt("basic_svc_location", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "BasicSvcLocation_new", "lokalizacja location", podst);
        yield return Opt("basic_svc_remote", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "BasicSvcRemote_new", "remote pulpit zdalny", podst);
        yield return Opt("basic_svc_network", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "BasicSvcNetwork_new", "siec network services", podst);
        yield return Opt("basic_svc_search", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "BasicSvcSearch_new", "wyszukiwanie search indexer", podst);
        yield return Opt("basic_net_boost", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "BasicNetBoost_new", "internet siec eee tcp", podst);
        yield return Opt("basic_nvidia_floor", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "BasicNvidiaFloor_new", "nvidia profil sterownik nvcp", podst);
        yield return Opt("FlipOptimize", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "FlipOptimize_new", "flip independent fullscreen", podst);
        yield return Opt("ChangePowerPlan", stan,
            "M12,2.5 c3,2.4 4.1,6.2 3.5,10 L12,16 l-3.5,-3.5 c-0.6,-3.8 0.5,-7.6 3.5,-10 z M10.3,8.8 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 z M8.5,12.5 L5.5,15.5 l2.6,0.5 M15.5,12.5 l3,3 -2.6,0.5 M12,16 v3.5",
            false, "PowerPlanChangeOpt_new", "zasilanie power plan ultimate", podst);

        // Pro-section entries are all marked pro and open the pro page under the nav_pro group.
        yield return Opt("Delay10s", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "Delay10s_new", "delay opoznienie start gry", profPro);
        yield return Opt("CriticalButton_about", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "CriticalButton_new", "critical procesy", profPro);
        yield return Opt("TurnOfUserInterface", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "BtnExplorer_exe_new", "explorer interfejs desktop", profPro);
        yield return Opt("explorer_exe_mask", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "BtnExplorer_exe_mask_new", "maska explorer", profPro);
        yield return Opt("affinity_pro_name", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "Afinity_pro_new", "affinity rdzenie cpu", profPro);
        yield return Opt("kernel_timer_high_freq", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "KernelTimer_High_Freq", "kernel timer hz", profPro);
        yield return Opt("ram_background_pro", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "Ram_ussage_background_new", "ram czyszczenie background", profPro);
        yield return Opt("SuspendProcessLISTOFFON", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "SuspendProcessLIST_new", "wstrzymaj procesy suspend", profPro);
        yield return Opt("CustomPRONofullscreenLIST", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "CustomNoFullscreenList_new", "fullscreen wykrywanie", profPro);
        yield return Opt("ExcludesLIST_onoff", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "ExcludesLIST_new", "exclude wykluczenia", profPro);
        yield return Opt("pro_focus_assist", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "FocusAssist_pro_new", "focus assist skupienie", profPro);
        yield return Opt("pro_game_priority", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "GamePriority_pro_new", "priorytet gry", profPro);
        yield return Opt("pro_mmcss_games", pro,
            "M3.5,8.5 l4,3.5 L12,5.5 l4.5,6.5 4,-3.5 -1.6,10 h-13.8 z M6,20.5 h12",
            true, "MmcssGames_pro_new", "mmcss", profPro);

        // The Windows system entries share one page and one group, so within this section the
        // dedup key in Query differs only by title.
        yield return Opt("BlockTelemetryandSomeAdds", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "BlockTelemetryandSomeAdds", "telemetry reklamy", SysW);
        yield return Opt("FixPrivacySettings", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "FixPrivacySettings", "prywatnosc privacy", SysW);
        yield return Opt("UserInterface", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "UserInterface", "interfejs animacje", SysW);
        // Built inline instead of through Opt so that LangExtension gets a fallback title in
        // Polish or English depending on App.language. Kind is still set to "opti" to match the
        // entries built by Opt.
        yield return new HeaderSearchHit
        {
            Title = LangExtension.Get("OptimizeMenuDelay",
                (Application.Current as App)?.language == "pl-PL" ? "Szybsze menu" : "Faster menus"),
            Group = LangExtension.Get(SysW),
            NavName = systemWindows,
            Highlight = "OptimizeMenuDelay",
            Icon = "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            IsPro = true,
            Keywords = "menu delay opoznienie menu krotsze szybsze",
            Kind = "opti",
        };
        // Built the same way as the entry above, with its own key, fallback text and highlight,
        // and sharing the system page and group.
        yield return new HeaderSearchHit
        {
            Title = LangExtension.Get("OptimizeStartRec",
                (Application.Current as App)?.language == "pl-PL" ? "Bez polecanych w Start" : "Hide Start recommendations"),
            Group = LangExtension.Get(SysW),
            NavName = systemWindows,
            Highlight = "OptimizeStartRec",
            Icon = "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            IsPro = true,
            Keywords = "start polecane rekomendacje recommended iris",
            Kind = "opti",
        };

        // The remaining system entries pass the same string as both title key and highlight.
        yield return Opt("WindowsUpdate", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "WindowsUpdate", "windows update", SysW);
        yield return Opt("OptimizeGameMode", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "OptimizeGameMode", "game mode", SysW);
        yield return Opt("LowerRamUsage", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "LowerRamUsage", "ram zuzycie", SysW);
        yield return Opt("AutomaticDriversFinder", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "AutomaticDriversFinder", "sterowniki drivers", SysW);
        yield return Opt("FastStartup", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "FastStartup", "szybki start hibernacja", SysW);
        yield return Opt("OptimizeGameDVR", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "OptimizeGameDVR", "game dvr xbox", SysW);
        yield return Opt("OptimizeRecall", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "OptimizeRecall", "recall copilot", SysW);
        yield return Opt("OptimizeWidgets", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "OptimizeWidgets", "widgety", SysW);
        yield return Opt("OptimizeCopilotButton", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "OptimizeCopilotButton", "copilot przycisk", SysW);
        yield return Opt("OptimizeSearchHighlights", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "OptimizeSearchHighlights", "search highlights", SysW);
        yield return Opt("OptimizeHags", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "OptimizeHags", "hags hardware scheduling gpu", SysW);
        yield return Opt("OptimizeVbs", systemWindows,
            "M4.5,5 h15 a1.5,1.5 0 0 1 1.5,1.5 v11 a1.5,1.5 0 0 1 -1.5,1.5 h-15 a1.5,1.5 0 0 1 -1.5,-1.5 v-11 a1.5,1.5 0 0 1 1.5,-1.5 z M4.5,5 h15 v3.2 h-15 z M6.4,6.6 h1.4 M8.6,6.6 h1.4",
            true, "OptimizeVbs", "vbs memory integrity core isolation", SysW);

        // BIOS rows pass an empty highlight, which Opt turns into null, so these entries only open
        // the BIOS page.
        yield return Opt("bios_row_update", jvo,
            "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
            true, "", "bios update firmware wersja", Jvo);
        yield return Opt("bios_row_rebar", jvo,
            "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
            true, "", "rebar above 4g sam", Jvo);
        yield return Opt("bios_row_iommu", jvo,
            "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
            true, "", "iommu vt-d amd-vi faceit dma", Jvo);
        yield return Opt("bios_row_xmp", jvo,
            "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
            true, "", "xmp expo ram", Jvo);
        yield return Opt("bios_row_timings", jvo,
            "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
            true, "", "timingi tcl trcd ram", Jvo);
        yield return Opt("bios_row_pbo", jvo,
            "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
            true, "", "pbo ppt tdc edc smu", Jvo);
        yield return Opt("bios_row_igpu", jvo,
            "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
            true, "", "igpu nvidia amd intel arc", Jvo);
        // This is the last entry, after which enumeration of OptiHits ends.
        yield return Opt("bios_row_secure", jvo,
            "M6.5,4.5 h11 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 h-11 a2,2 0 0 1 -2,-2 v-11 a2,2 0 0 1 2,-2 z M9.5,9.5 h5 v5 h-5 z M9.5,2 v2.5 M14.5,2 v2.5 M9.5,19.5 v2.5 M14.5,19.5 v2.5 M2,9.5 h2.5 M2,14.5 h2.5 M19.5,9.5 h2.5 M19.5,14.5 h2.5",
            true, "", "secure boot", Jvo);
    }

    /// <summary>
    /// Unlike Hit, this helper requires a group key, always sets Kind to "opti" and maps a blank or
    /// whitespace highlight to null.
    /// </summary>
    private static HeaderSearchHit Opt(string titleKey, string nav, string icon, bool pro, string highlight, string keywords, string groupKey) => new()
    {
        Title = LangExtension.Get(titleKey),
        Group = LangExtension.Get(groupKey),
        NavName = nav,
        Highlight = string.IsNullOrWhiteSpace(highlight) ? null : highlight,
        Icon = icon,
        IsPro = pro,
        Keywords = keywords,
        Kind = "opti",
    };
}
