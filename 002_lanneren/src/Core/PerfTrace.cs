using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace lanneren.Core;

/// <summary>
/// Timing marks for slow page loads, written to the probe log. Off unless the environment
/// variable LANNEREN_PERFTRACE is "1"; callers check Enabled first.
/// </summary>
internal static class PerfTrace
{
    private static readonly ConcurrentDictionary<string, long> Started = new(StringComparer.Ordinal);

    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("LANNEREN_PERFTRACE") == "1";

    public static void Begin(string name) => Started[name] = Stopwatch.GetTimestamp();

    public static void End(string name)
    {
        if (!Started.TryRemove(name, out var t0)) return;
        CrashProbe.Line("perf " + name + " " + Stopwatch.GetElapsedTime(t0).TotalMilliseconds.ToString("0.0") + " ms");
    }

    public static void Instant(string name) => CrashProbe.Line("perf " + name);
}
