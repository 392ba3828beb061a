/*
 * Builds the cockpit health report: suggested action rows plus a score, a title and a one-line
 * summary. Build adds rows in a fixed order. Basic, PRO and system optimize get a row when their
 * flags say off or not done. Temp and shader cleanup get a row when their stored stamp is too old.
 * Each found game whose resolved state is Never or Stale gets a row last. The cleanup stamps are
 * Unix seconds kept in TempDataVault under the keys IsMaintenanceStale reads, so calling a Stamp
 * method after a cleanup hides that row on the next Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Menu score + suggested actions. Basic, maintenance and, when licensed,
/// PRO rows start checked. Game rows start unchecked.
/// </summary>
public static class CockpitHealthService
{
    /// <summary>
    /// These ages are used only by IsMaintenanceStale. The row texts spell out 14 and 21 days
    /// literally, so changing a limit here does not change those texts.
    /// </summary>
    public static readonly TimeSpan TempStaleAfter = TimeSpan.FromDays(14);
    public static readonly TimeSpan ShaderStaleAfter = TimeSpan.FromDays(21);

    /// <summary>
    /// Saves now as the last temp cleanup under the key Build reads, so the temp row drops out
    /// until TempStaleAfter passes again.
    /// </summary>
    public static void StampTempCleaned() => Stamp("last_temp_clean_utc.txt");

    public static void StampShaderCleaned() => Stamp("last_shader_clean_utc.txt");

    /// <summary>
    /// The flags default to false, so a call with only the game list adds the basic, PRO and system
    /// rows.
    /// </summary>
    public static CockpitHealthReport Build(
        IReadOnlyList<CockpitFoundGame> found,
        bool hasPro = false,
        bool basicRunning = false,
        bool proRunning = false,
        bool systemDone = false)
    {
        var actions = new List<CockpitHealthAction>();
        int neverGames = 0;
        int staleGames = 0;

        if (!basicRunning)
        {
            actions.Add(new CockpitHealthAction
            {
                Kind = CockpitHealthActionKind.Basic,
                Title = Core.LangExtension.Get(@"cockpit_health_01", @"Turn on optimize"),
                Label = Core.LangExtension.Get(@"cockpit_health_02", @"Basic optimize is not running"),
                Why = Core.LangExtension.Get(@"cockpit_health_03", @"Basic optimize is off. Run turns it on, same as the cockpit button."),
                DefaultChecked = true,
            });
        }

        // The PRO row is added even without a license; hasPro only picks its text and whether it
        // starts checked.
        if (!proRunning)
        {
            actions.Add(new CockpitHealthAction
            {
                Kind = CockpitHealthActionKind.Pro,
                Title = Core.LangExtension.Get(@"cockpit_health_04", @"Turn on PRO optimize"),
                Label = Core.LangExtension.Get(@"cockpit_health_05", @"PRO optimize is not running"),
                Why = hasPro
                    ? Core.LangExtension.Get(@"cockpit_health_06", @"PRO session is off. Run turns it on.")
                    : Core.LangExtension.Get(@"cockpit_health_07", @"PRO session needs a license. Without PRO, Run skips this item."),
                RequiresPro = true,
                DefaultChecked = hasPro,
            });
        }

        if (!systemDone)
        {
            actions.Add(new CockpitHealthAction
            {
                Kind = CockpitHealthActionKind.System,
                Title = Core.LangExtension.Get(@"cockpit_health_08", @"System optimize"),
                Label = Core.LangExtension.Get(@"cockpit_health_09", @"System optimize has not been run yet"),
                Why = hasPro
                    ? Core.LangExtension.Get(@"cockpit_health_10", @"System tweaks have not been applied yet. Run opens the short quiz and applies them.")
                    : Core.LangExtension.Get(@"cockpit_health_11", @"System optimize is PRO. Without a license, Run skips this item."),
                RequiresPro = true,
                DefaultChecked = hasPro,
            });
        }

        // A missing, unreadable or unparsable stamp counts as stale, so on a first run both
        // cleanup rows appear.
        bool tempStale = IsMaintenanceStale("last_temp_clean_utc.txt", TempStaleAfter);
        bool shaderStale = IsMaintenanceStale("last_shader_clean_utc.txt", ShaderStaleAfter);

        if (tempStale)
        {
            actions.Add(new CockpitHealthAction
            {
                Kind = CockpitHealthActionKind.Temp,
                Title = Core.LangExtension.Get(@"cockpit_health_12", @"Clean temp files"),
                Label = Core.LangExtension.Get(@"cockpit_health_13", @"Temp files have not been cleaned in over 14 days"),
                Why = Core.LangExtension.Get(@"cockpit_health_14", @"Temp files have not been cleaned in over 14 days. Run cleans AppData and Windows temp."),
                DefaultChecked = true,
            });
        }

        if (shaderStale)
        {
            actions.Add(new CockpitHealthAction
            {
                Kind = CockpitHealthActionKind.Shader,
                Title = Core.LangExtension.Get(@"cockpit_health_15", @"Clear shader cache"),
                Label = Core.LangExtension.Get(@"cockpit_health_16", @"Shader cache has not been cleaned in over 21 days"),
                Why = Core.LangExtension.Get(@"cockpit_health_17", @"Shader cache has not been cleaned in over 21 days. Run clears it immediately, without another prompt."),
                DefaultChecked = true,
            });
        }

        // Only Never and Stale games are counted and listed; any other resolved kind is skipped
        // before the cap check.
        foreach (var g in found)
        {
            var k = GameOptResolver.Resolve(g.Id);
            if (k == GameOptKind.Never)
                neverGames++;
            else if (k == GameOptKind.Stale)
                staleGames++;
            else
                continue;

            // Counting continues past the cap, so the score still sees every game. Only rows stop
            // once the list holds 14 entries, non-game rows included. With all five other rows
            // present, at most nine games get a row.
            if (actions.Count >= 14)
                continue;

            bool never = k == GameOptKind.Never;
            actions.Add(new CockpitHealthAction
            {
                Kind = CockpitHealthActionKind.Games,
                Title = g.Name,
                GameId = g.Id,
                GameName = g.Name,
                Label = never
                    ? string.Format(Core.LangExtension.Get(@"cockpit_health_18", @"{0} has not been optimized yet"), g.Name)
                    : string.Format(Core.LangExtension.Get(@"cockpit_health_19", @"{0} catalog config is newer than the last optimize"), g.Name),
                Why = hasPro
                    ? (never
                        ? Core.LangExtension.Get(@"cockpit_health_20", @"This game has not been optimized yet. Run optimizes it in the queue. PRO feature.")
                        : Core.LangExtension.Get(@"cockpit_health_21", @"Catalog config is newer than the last optimize. PRO feature."))
                    : Core.LangExtension.Get(@"cockpit_health_22", @"Game optimize is PRO. This row stays unchecked. Without a license, Run skips it."),
                RequiresPro = true,
                DefaultChecked = false,
            });
        }

        // Example: basic off (-12), licensed with PRO off (-10), two Never games (-16), four Stale
        // games (48 capped to -36) and stale temp (-10) give 16, which the clamp raises to 18.
        // Without a license the PRO and system rows still appear but cost nothing.
        int score = 100;
        if (!basicRunning) score -= 12;
        if (hasPro && !proRunning) score -= 10;
        if (hasPro && !systemDone) score -= 10;
        if (found.Count > 0)
        {
            // Each Never game costs 8 and each Stale game 12, each kind capped at three games'
            // worth.
            score -= Math.Min(24, neverGames * 8);
            score -= Math.Min(36, staleGames * 12);
        }

        if (tempStale) score -= 10;
        if (shaderStale) score -= 8;
        // Deductions can total 110, so this floor keeps the shown score at 18 or above.
        score = Math.Clamp(score, 18, 100);

        string title = score >= 90
            ? Core.LangExtension.Get(@"cockpit_health_23", @"Ready to play")
            : score >= 70
                ? Core.LangExtension.Get(@"cockpit_health_24", @"Almost ready to play")
                : Core.LangExtension.Get(@"cockpit_health_25", @"PC could use a refresh");
        string detail;
        // The summary names at most the first two labels in row order, so a game is named only
        // when fewer than two earlier rows exist.
        if (actions.Count == 0)
            detail = Core.LangExtension.Get(@"cockpit_health_26", @"No recommended actions. Games and cleanup are up to date.");
        else if (actions.Count == 1)
            detail = Core.LangExtension.Get(@"cockpit_health_27", @"1 recommended action: ") + actions[0].Label + @".";
        else
        {
            var top = string.Join(Core.LangExtension.Get(@"cockpit_health_28", @" and "), actions.Take(2).Select(a => a.Label));
            detail = string.Format(Core.LangExtension.Get(@"cockpit_health_29", @"{0} recommended actions: "), actions.Count) + top + @".";
        }

        return new CockpitHealthReport
        {
            Score = score,
            Title = title,
            Detail = detail,
            Actions = actions,
        };
    }

    /// <summary>
    /// Blank text, a non-integer, zero or a negative value, or any exception means stale. Otherwise
    /// the stamp is stale only when the elapsed time is strictly greater than maxAge. For example,
    /// a stamp 15 days old checked against 14 days is stale.
    /// </summary>
    private static bool IsMaintenanceStale(string key, TimeSpan maxAge)
    {
        try
        {
            var raw = TempDataVault.GetEntry(key);
            if (string.IsNullOrWhiteSpace(raw))
                return true;
            if (!long.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var unix) || unix <= 0)
                return true;
            var then = DateTimeOffset.FromUnixTimeSeconds(unix);
            return DateTimeOffset.UtcNow - then > maxAge;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Writes Unix seconds with the invariant culture, matching the parse in IsMaintenanceStale.
    /// Failures are swallowed, so a failed write leaves the row showing on the next Build.
    /// </summary>
    private static void Stamp(string key)
    {
        try
        {
            var unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            TempDataVault.SetEntry(key, unix);
        }
        catch { }
    }
}
