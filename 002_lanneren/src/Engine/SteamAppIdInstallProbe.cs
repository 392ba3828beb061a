/*
 * Maps a game name to known Steam app ids, then finds or recognises that game's install folder.
 * Names are normalized by stripping punctuation and spaces and lowercasing, then matched against a
 * small catalog. Each matched id is looked up through SteamAppFinder, and the first folder that
 * exists is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Principal;
using lanneren.Core;

namespace lanneren.Engine;

/// <summary>
/// Best-effort install folder detection for known games by their Steam app ids.
/// </summary>
internal static class SteamAppIdInstallProbe
{
    private static readonly (string NameKey, string[] AppIds)[] Catalog =
    {
        ("easportsfc27", new[] { "4080220", "4407750" }),
        ("fc27", new[] { "4080220", "4407750" }),
    };

    internal static bool TryResolveAppIds(string? gameName, out IReadOnlyList<string> appIds)
    {
        appIds = Array.Empty<string>();
        var key = Normalize(gameName);
        // Names that normalize to fewer than three characters, including null or blank ones, never
        // match.
        if (key.Length < 3)
            return false;

        foreach (var (nameKey, ids) in Catalog)
        {
            // Because this is a substring match, "EA SPORTS FC 27 Ultimate" normalizes to
            // "easportsfc27ultimate" and still hits the first entry.
            if (key == nameKey || key.Contains(nameKey, StringComparison.Ordinal))
            {
                appIds = ids;
                return true;
            }
        }

        return false;
    }

    internal static string FindInstallFolder(string gameName)
    {
        if (!TryResolveAppIds(gameName, out var ids))
            return "";

        foreach (var id in ids)
        {
            var folder = FindFolderByAppId(id);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                return folder;
        }

        return "";
    }

    /// <summary>Delegates to core <see cref="SteamAppFinder"/>.</summary>
    internal static string FindFolderByAppId(string appId) => SteamAppFinder.FindFolderByAppId(appId);

    internal static bool IsSteamAppIdPath(string? folder, string? gameName)
    {
        if (string.IsNullOrWhiteSpace(folder) || !TryResolveAppIds(gameName, out var ids))
            return false;

        // A path that does not contain "steamapps", in any letter case, is rejected before any
        // lookup.
        if (folder.IndexOf("steamapps", StringComparison.OrdinalIgnoreCase) < 0)
            return false;

        // Path resolution errors are swallowed, so the method falls through to the title-text
        // check below instead of throwing.
        try
        {
            var norm = Path.GetFullPath(folder).TrimEnd('\\', '/');
            foreach (var id in ids)
            {
                var f = FindFolderByAppId(id);
                if (string.IsNullOrWhiteSpace(f))
                    continue;
                if (string.Equals(Path.GetFullPath(f).TrimEnd('\\', '/'), norm, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }

        // A steamapps path that contains the game title still counts, even when no app id resolves
        // to it.
        return folder.IndexOf("EA SPORTS FC 27", StringComparison.OrdinalIgnoreCase) >= 0
            || folder.IndexOf("FC 27", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Because \w keeps letters, digits and underscores, "FC-27!" becomes "FC27" and then
        // "fc27".
        return Regex.Replace(name, @"[^\w\s]", "")
            .Replace(" ", "")
            .ToLowerInvariant();
    }
}
