/*
 * Keeps a capped, oldest-first list of game ids, each with the Unix time it was last optimized.
 * The list is stored as one TempDataVault string in the form "id=seconds|id=seconds". Touch
 * rewrites the whole list, ReadAll parses and deduplicates it, and TryGet, Contains and
 * RecentIdsOldestFirst read through ReadAll. A failed read yields an empty list, not an exception.
 */
using System.Globalization;
using lanneren.Engine.Management;

namespace lanneren.Services;

public static class LastOptimizedLog
{
    public const int MaxStored = 64;

    public const int LastDoneUi = 7;

    public readonly record struct Entry(string Id, long UnixUtc);

    public static void Touch(string gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return;
        var id = gameId.Trim();
        // Removing the id and then appending it moves the game to the newest end, so a repeated
        // Touch refreshes the entry instead of duplicating it.
        var list = ReadAll().ToList();
        list.RemoveAll(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        list.Add(new Entry(id, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        // Removing from index 0 drops the oldest entries, so with 64 stored a new id pushes out
        // the first one.
        while (list.Count > MaxStored)
            list.RemoveAt(0);
        Write(list);
    }

public static bool TryGet(string gameId, out DateTimeOffset? when)
    {
        when = null;
        if (string.IsNullOrWhiteSpace(gameId))
            return false;
        foreach (var e in ReadAll())
        {
            if (!string.Equals(e.Id, gameId, StringComparison.OrdinalIgnoreCase))
                continue;
            // Zero, negative or unparsed timestamps become the Unix epoch, which GameOptResolver
            // reads as done at an unknown time.
            when = e.UnixUtc <= 0 ? DateTimeOffset.UnixEpoch : DateTimeOffset.FromUnixTimeSeconds(e.UnixUtc);
            return true;
        }
        return false;
    }

    public static bool Contains(string gameId) => TryGet(gameId, out _);

    public static string[] RecentIdsOldestFirst(int take = LastDoneUi)
    {
        var ordered = ReadAll().Select(e => e.Id).ToArray();
        if (ordered.Length <= take)
            return ordered;
        // With 10 stored and take 7, this skips 3 and returns the newest 7, still oldest first.
        return ordered.Skip(ordered.Length - take).ToArray();
    }

    public static IReadOnlyList<Entry> ReadAll()
    {
        try
        {
            var raw = TempDataVault.GetEntry("last_optimized_games.txt");
            if (string.IsNullOrWhiteSpace(raw))
                return Array.Empty<Entry>();
            var outList = new List<Entry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!TryParseToken(token, out var e))
                    continue;
                // When an id repeats, ignoring case, the first occurrence is kept.
                if (!seen.Add(e.Id))
                    continue;
                outList.Add(e);
            }

            return outList;
        }
        catch
        {
            return Array.Empty<Entry>();
        }
    }

    private static void Write(IReadOnlyList<Entry> list)
    {
        var raw = string.Join(
            '|',
            list.Select(e => $"{e.Id}={e.UnixUtc.ToString(CultureInfo.InvariantCulture)}"));
        TempDataVault.SetEntry("last_optimized_games.txt", raw);
    }

    private static bool TryParseToken(string token, out Entry entry)
    {
        entry = default;
        var t = token.Trim();
        if (t.Length == 0)
            return false;
        var eq = t.IndexOf('=');
        // A token with no '=' or a leading one becomes an id with time 0, so "abc" gives ("abc",
        // 0).
        if (eq <= 0)
        {
            entry = new Entry(t, 0);
            return true;
        }

        var id = t[..eq].Trim();
        if (id.Length == 0)
            return false;
        long unix = 0;
        var ts = t[(eq + 1)..].Trim();
        if (ts.Length > 0)
            _ = long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out unix);
        entry = new Entry(id, unix);
        return true;
    }
}
