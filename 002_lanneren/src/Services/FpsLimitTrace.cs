using System.Diagnostics;

namespace lanneren.Services;

/// <summary>Frame limiters seen while a session records: one line a second (Sample) of the
/// limiter programs running (RivaTuner's RTSS, Special K, NVIDIA Inspector), kept for the
/// session's saved trace (Take) and polled live by the PRO seek (Hits).</summary>
internal static class FpsLimitTrace
{
    private const int MaxTrace = 3600;
    private static readonly (string Process, string Name)[] Limiters =
    {
        ("RTSS", "RTSS"), ("SKIF", "Special K"), ("nvidiaInspector", "NVIDIA Inspector"),
    };
    private static readonly object Sync = new();
    private static readonly List<string> _trace = new();

    public static void Begin()
    {
        lock (Sync) _trace.Clear();
    }

    public static void Sample()
    {
        string line = string.Join(", ", Hits());
        lock (Sync) if (_trace.Count < MaxTrace) _trace.Add(line.Length > 0 ? "limit: " + line : "");
    }

    /// <summary>The trace so far; clears it.</summary>
    public static string[] Take()
    {
        lock (Sync)
        {
            var all = _trace.ToArray();
            _trace.Clear();
            return all;
        }
    }

    /// <summary>The limiters running now.</summary>
    public static IEnumerable<string> Hits()
    {
        var hits = new List<string>();
        foreach (var (process, name) in Limiters)
        {
            var found = Process.GetProcessesByName(process);
            if (found.Length > 0) hits.Add(name);
            foreach (var p in found) p.Dispose();
        }
        return hits;
    }
}
