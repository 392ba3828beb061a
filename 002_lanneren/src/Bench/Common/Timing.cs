namespace LanneRen.Bench.Common;

/// <summary>
/// Anti-elision sink. Every compute workload accumulates its result here so the JIT can NEVER
/// dead-code-eliminate the work being measured. The measured output does not depend on this value.
/// </summary>
public static class Sink
{
    private static ulong _value;
    public static ulong Value => Volatile.Read(ref _value);

    /// <summary>
    /// NoInlining keeps the call opaque, so the JIT cannot prove the stored value unused and drop
    /// the work feeding it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Keep(ulong v)
    {
        Volatile.Write(ref _value, _value ^ v);
    }
}

/// <summary>64-bit checksum mixing step.</summary>
public static class Checksum
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static ulong Mix(ulong h, ulong v)
    {
        // hash-combine fold followed by an FNV prime multiply
        h ^= v + 0x9E3779B97F4A7C15UL + (h << 6) + (h >> 2);
        // The multiply wraps modulo 2^64 in the default unchecked context.
        return h * 0x100000001B3UL;
    }
}

/// <summary>QueryPerformanceCounter wrappers.</summary>
public static class Qpc
{
    public static long Now => System.Diagnostics.Stopwatch.GetTimestamp();
    public static double Seconds(long from, long to) => (to - from) / (double)System.Diagnostics.Stopwatch.Frequency;
    public static double Ms(long from, long to) => (to - from) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// The deadline is an absolute timestamp to compare against Now; the fractional tick is
    /// truncated.
    /// </summary>
    public static long After(double seconds) => System.Diagnostics.Stopwatch.GetTimestamp() + (long)(seconds * System.Diagnostics.Stopwatch.Frequency);
}

public static class Stats
{
    public static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return 0;
        // Sorts a copy, so the caller's list keeps its order. An empty list returns 0 rather than
        // throwing.
        var s = values.ToArray();
        Array.Sort(s);
        int n = s.Length;
        // With an even count it averages the middle pair: {1,3,5,7} gives (3+5)/2 = 4.
        return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2.0;
    }
    public static double CvPercent(IReadOnlyList<double> values)
    {
        // Sample deviation needs at least two values; fewer return 0.
        if (values.Count < 2) return 0;
        double mean = values.Average();
        // A zero or negative mean returns 0 instead of dividing by it.
        if (mean <= 0) return 0;
        // Uses n-1 (sample SD). Example: {9,11} has mean 10 and sd √2 ≈ 1.414, so the CV is about
        // 14.1%.
        double sd = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
        return sd / mean * 100.0;
    }
}

/// <summary>Cooperative cancellation: worker threads poll this at batch boundaries.</summary>
public sealed class StopToken
{
    private volatile bool _stop;
    private volatile string _reason = "";
    public bool IsStopped => _stop;
    public string Reason => _reason;
    /// <summary>
    /// The first reason wins and later Stop calls are ignored. The reason is written before the
    /// flag, so a thread that sees the flag set reads that reason.
    /// </summary>
    public void Stop(string reason) { if (_stop) return; _reason = reason; _stop = true; }
    public void Reset() { _reason = ""; _stop = false; }
    public void ThrowIfStopped() { if (_stop) throw new BenchStoppedException(_reason); }
}

public sealed class BenchStoppedException : Exception
{
    public BenchStoppedException(string reason) : base(reason) { }
}
