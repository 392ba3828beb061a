/*
 * Keeps one rolling series of up to 42 values per key for the overlay bar graphs. Callers Sample
 * display text into a pending map, and Commit then pushes every pending value as one step. When
 * Commit comes too soon, it discards what was pending. Copy hands out a snapshot array.
 */
using System.Globalization;

namespace lanneren.Services;

// Rolling samples for the overlay bar graphs. Pending samples are pushed at most once
// every 700 ms; one lock guards all access.
internal static class OverlayChartHistory
{
    public const int Capacity = 42;

    private static readonly object Sync = new();
    private static readonly Dictionary<string, float[]> Series = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, float> Pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last accepted commit; 0 after Clear, so the next
    /// Commit always pushes.
    /// </summary>
    private static long _lastPush;

    public static void Clear()
    {
        lock (Sync)
        {
            Series.Clear();
            Pending.Clear();
            _lastPush = 0;
        }
    }

    public static void Sample(string key, string text)
    {
        // Unparseable text leaves any earlier pending value for the key; a later sample overwrites
        // it.
        if (!TryParse(text, out var v)) return;
        lock (Sync) Pending[key] = v;
    }

    public static void Commit()
    {
        lock (Sync)
        {
            var now = Environment.TickCount64;
            // Samples inside the window are dropped rather than carried over, so each pushed point
            // holds only values sampled since the previous Commit.
            if (Pending.Count == 0 || now - _lastPush < 700) { Pending.Clear(); return; }
            _lastPush = now;
            foreach (var kv in Pending) PushLocked(kv.Key, kv.Value);
            Pending.Clear();
        }
    }

    public static float[] Copy(string key)
    {
        lock (Sync)
        {
            // An unknown key yields an empty array.
            if (!Series.TryGetValue(key, out var s) || s.Length == 0) return [];
            var o = new float[s.Length];
            Array.Copy(s, o, s.Length);
            return o;
        }
    }

    static void PushLocked(string key, float value)
    {
        if (!Series.TryGetValue(key, out var s)) s = [];
        // Until 42 points the array is reallocated one longer per push; after that it shifts left
        // in place, losing the oldest value.
        if (s.Length < Capacity)
        {
            var n = new float[s.Length + 1];
            if (s.Length != 0) Array.Copy(s, n, s.Length);
            n[^1] = value;
            Series[key] = n;
            return;
        }
        Array.Copy(s, 1, s, 0, s.Length - 1);
        s[^1] = value;
    }

    // Leading decimal number, e.g. "78", "+12.5", "72C"; unit suffixes ignored.
    static bool TryParse(string? text, out float value)
    {
        value = 0;
        // A lone "-" counts as no reading.
        if (string.IsNullOrWhiteSpace(text) || text == "-") return false;
        var i = 0;
        if (text[0] is '+' or '-') i = 1;
        var digits = i;
        while (i < text.Length && (char.IsDigit(text[i]) || text[i] is ',' or '.')) i++;
        // Example: "+12.5C" scans from index 1 and stops at 'C', giving "12.5"; a sign with no
        // digits returns false.
        if (i <= digits) return false;
        // A decimal comma becomes a dot, so "1,5" parses as 1.5.
        var num = text[digits..i].Replace(',', '.');
        // Only a minus is restored; a plus sign is simply dropped.
        if (text[0] == '-') num = "-" + num;
        return float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
