namespace lanneren.Services;

/// <summary>Notes for the overlay's limit line about what paces the frames: a frame limiter
/// program running (FpsLimitTrace), read at most once a second.</summary>
internal static class FpsPaceNotes
{
    private static readonly object Sync = new();
    private static long _readAt;
    private static List<string> _hits = new();

    /// <summary>Adds one line per limiter, up to four lines in all. <paramref name="cpu"/> (total CPU %)
    /// is not used: the caller writes its own CPU line.</summary>
    public static void Add(List<string> parts, float cpu)
    {
        List<string> hits;
        lock (Sync)
        {
            long now = Environment.TickCount64;
            if (now - _readAt >= 1000)
            {
                _readAt = now;
                try { _hits = FpsLimitTrace.Hits().ToList(); } catch { _hits = new(); }
            }
            hits = _hits;
        }
        foreach (var hit in hits)
        {
            if (parts.Count >= 4) break;
            parts.Add(hit + " " + lanneren.Core.LangExtension.Get("overlay_limit_cap", "frame cap"));
        }
    }
}
