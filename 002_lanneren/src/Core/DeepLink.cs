/*
 * Static deep-link data: the scheme name, a table from friendly path words to app page
 * identifiers, a pattern for a 36-character prefix, and slots for pending routes, URLs and their
 * handlers. The table's ordinal comparer is case-sensitive, so "Home" finds nothing, and several
 * words share one page, such as "game", "pro" and "pro_gamezone".
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace lanneren.Core;

internal static partial class DeepLink
{
    /// <summary>
    /// Not readonly, so any code can reassign the scheme at run time.
    /// </summary>
    public static string Scheme = "lanneren";

    // Friendly path -> page.
    public static readonly IReadOnlyDictionary<string, string> Pages =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["home"] = AppPages.Dashboard,
            ["gaming"] = AppPages.Gaming,
            ["devicemode"] = AppPages.Device,
            ["system"] = AppPages.System,
            ["bios"] = AppPages.Bios,
            ["apply"] = AppPages.Optimize,
            ["optimize"] = AppPages.Optimize,
            ["game"] = AppPages.GameMode,
            ["loadout"] = AppPages.ToolLoadout,
            ["toolloadout"] = AppPages.ToolLoadout,
            ["backup"] = AppPages.Backup,
            ["activity"] = AppPages.Activity,
            ["mobile"] = AppPages.MobileSetup,
            ["settings"] = AppPages.Settings,
            ["tools"] = AppPages.ToolLoadout,
            ["requests"] = AppPages.Requests,
            ["friends"] = AppPages.Friends,
            ["pro"] = AppPages.GameMode,
            ["pro_gamezone"] = AppPages.GameMode,
        };

    /// <summary>
    /// Anchored only at the start, so 36 hex digits or hyphens followed by more text still match;
    /// IgnoreCase also admits A-F.
    /// </summary>
    private static readonly Regex Pid = new(@"^[0-9a-f-]{36}", RegexOptions.IgnoreCase);

    private static string pendingRoute;

    private static Action<string> routeHandler;

    public static string UrlArg;
    public static string SingleArg;

    private static string pendingUrl;

    private static Action<string> urlHandler;
}
