/*
 * Keeps a process-wide, case-insensitive map from game id to last update date, filled three ways:
 * single Remember calls, a bulk list loaded once in the background, and per-id lookups for up to
 * eight ids at a time. Every read and write of the map, the failure set and the load flags goes
 * through one lock, so callers on any thread see consistent state. Dates that cannot be parsed are
 * dropped, not stored.
 */
using System.Globalization;

namespace lanneren.Services;

// Caches the last update date of each game optimization, loaded in the background.
public static class GameCatalogFreshness
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, DateTimeOffset> Dates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids whose per-id lookup threw or gave no parsable date; EnsureDatesForAsync skips them, so
    /// they are not requested again in this process.
    /// </summary>
    private static readonly HashSet<string> FailedIds = new(StringComparer.OrdinalIgnoreCase);
    private static bool _lastUpdatedLoaded;
    /// <summary>
    /// The one bulk-load task, handed to every caller until loading finishes, so concurrent callers
    /// start a single load.
    /// </summary>
    private static Task? _lastUpdatedTask;

    public static void Remember(string id, string? rawDate)
    {
        // Blank ids and unparsable dates are ignored, leaving any earlier date for that id in
        // place.
        if (string.IsNullOrWhiteSpace(id) || !TryParse(rawDate, out var when)) return;
        lock (Sync)
        {
            Dates[id.Trim()] = when;
        }
    }

    public static bool TryGet(string id, out DateTimeOffset when)
    {
        when = default;
        if (string.IsNullOrWhiteSpace(id)) return false;
        // The id is looked up as given, not trimmed, so " 42" will not find a date stored under
        // "42"; case differences still match.
        lock (Sync) return Dates.TryGetValue(id, out when);
    }

    public static void RememberLastUpdatedLines(IEnumerable<string>? lines)
    {
        if (lines == null) return;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // A line such as "42|name|1700000000" gives id "42" and raw date "1700000000"; the
            // second cell is ignored and lines with fewer than three cells are skipped.
            var cells = line.Split('|');
            if (cells.Length >= 3) Remember(cells[0], cells[2]);
        }

        // Set even when no line held a usable date, so EnsureLastUpdatedAsync will not start
        // another load.
        lock (Sync) _lastUpdatedLoaded = true;
    }

    public static Task EnsureLastUpdatedAsync(lanneren.Engine.optimizeGames games)
    {
        lock (Sync)
        {
            if (_lastUpdatedLoaded) return Task.CompletedTask;
            if (_lastUpdatedTask != null) return _lastUpdatedTask;
            _lastUpdatedTask = LoadLastUpdatedAsync(games);
            return _lastUpdatedTask;
        }
    }

    /// <summary>
    /// Collects at most eight ids that appear in LastOptimizedLog, have no cached date and have not
    /// failed before, then fetches each one's date on a pool thread.
    /// </summary>
    public static async Task EnsureDatesForAsync(IEnumerable<string> ids)
    {
        var missing = new List<string>();
        foreach (var id in ids)
        {
            if (string.IsNullOrWhiteSpace(id) || !LastOptimizedLog.Contains(id)) continue;
            if (TryGet(id, out _)) continue;
            lock (Sync) { if (FailedIds.Contains(id)) continue; }
            missing.Add(id);
            if (missing.Count >= 8) break;
        }
        if (missing.Count == 0) return;

        await Task.Run(() =>
        {
            var client = new lanneren.Engine.Functions();
            foreach (var id in missing)
            {
                try
                {
                    Remember(id, client.CheckOptimizeUpdateDate(id));
                    // A call that returns without a parsable date counts as a failure, just like
                    // an exception.
                    if (!TryGet(id, out _)) lock (Sync) FailedIds.Add(id);
                }
                catch { lock (Sync) FailedIds.Add(id); }
            }
        }).ConfigureAwait(false);
    }

    private static async Task LoadLastUpdatedAsync(lanneren.Engine.optimizeGames games)
    {
        try { RememberLastUpdatedLines(await games.LastUpdatedGamesOptimizationsAsync().ConfigureAwait(false)); }
        catch { lock (Sync) _lastUpdatedLoaded = true; }
    }

    public static bool TryParse(string? raw, out DateTimeOffset when)
    {
        when = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var value = raw.Trim();
        if (value.Length == 0 || value.Equals("0", StringComparison.Ordinal) ||
            value.Equals("No information", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Brak informacji", StringComparison.OrdinalIgnoreCase)) return false;
        // The fixed formats cover year-first and day-first dotted dates, e.g. "31.12.2023". They come
        // first, because the general parse reads a dotted date such as "05.03.2024" month-first.
        foreach (var format in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy" })
        {
            // Each format is tried with the invariant culture, then the current one;
            // AssumeUniversal treats a value without an offset as UTC.
            if (DateTimeOffset.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when) ||
                DateTimeOffset.TryParseExact(value, format, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal, out when)) return true;
        }
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when) ||
            DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal, out when)) return true;
        // Reached only when no date form fits: a ten-digit number such as 1700000000 inside the
        // open range is read as Unix seconds, while smaller or larger numbers are rejected.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) && seconds is > 1000000000L and < 4000000000L)
        {
            when = DateTimeOffset.FromUnixTimeSeconds(seconds);
            return true;
        }
        return false;
    }
}
