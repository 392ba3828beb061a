namespace lanneren.Services.Bench;

/// <summary>A live snapshot of a running benchmark: status text, completed
/// fraction, elapsed and total time, and an optional error count.</summary>
public readonly record struct BenchStatus(
    string Text,
    double Frac,
    double Elapsed,
    double Total,
    long? Errors = null);

/// <summary>The computed outcome of a benchmark. <see cref="Stopped"/> is the
/// only field that says how the run ended.</summary>
public readonly record struct BenchResultMsg(
    string Kind,
    string Data,
    string Path,
    string Stopped,
    string Untrusted);

/// <summary>One completed run. <see cref="GpuWait"/> defaults to 0.</summary>
public readonly record struct BenchLoop(
    string Arena,
    long N,
    double Avg,
    double Low1,
    double P99,
    int Frames,
    double Sec,
    System.DateTime AtUtc,
    double GpuWait = 0);
