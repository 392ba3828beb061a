using lanneren.Core;
using lanneren.Services.Bench;
using LanneRen.Bench.Shared;

namespace lanneren.Services.Config;

/// <summary>
/// Seek source on the bench arena: every completed arena loop is one reading; a sample is the
/// mean of the next <c>loops</c> loops.
/// </summary>
internal sealed class ArenaSeekSource : ISeekSource, IDisposable
{
    private readonly BenchWorker _worker;
    private readonly int _loops;
    private readonly List<BenchLoop> _seen = new();
    private readonly object _lock = new();

    /// <summary>How far (in %) the loops of the last sample spread around their mean; 0 when steady.</summary>
    public double LastUnsteady { get; private set; }

    public ArenaSeekSource(BenchWorker worker, int loops)
    {
        _worker = worker;
        _loops = Math.Max(1, loops);
        _worker.Loop += OnLoop;
        // The PRO session is held on the arena process, whose pid is the session's id.
        FortniteBenchRunner.ArenaSessionId = worker.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public int Pid => _worker.IsRunning ? _worker.ProcessId : 0;

    private void OnLoop(BenchLoop loop)
    {
        lock (_lock) _seen.Add(loop);
    }

    private int Count { get { lock (_lock) return _seen.Count; } }

    public bool TryFind(out int pid, out string game)
    {
        pid = Pid;
        game = "";
        if (pid <= 0) return false;
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); game = p.ProcessName + ".exe"; }
        catch { return false; }
        return true;
    }

    /// <summary>Waits for the first completed loop; false on timeout, cancel or when the arena exits.</summary>
    public bool WaitFirst(CancellationToken ct, TimeSpan timeout, Action<string> note)
    {
        var until = DateTime.UtcNow + timeout;
        while (Count == 0)
        {
            if (ct.IsCancellationRequested || !_worker.IsRunning || DateTime.UtcNow >= until) return false;
            note(string.Format(LangExtension.Get("cfg_note_arena_wait", "Waiting for the arena's first loop ({0} s)..."), (int)(until - DateTime.UtcNow).TotalSeconds));
            Thread.Sleep(250);
        }
        return true;
    }

    /// <summary>Lets the arena warm up until two loops in a row agree within 3%; false on cancel or
    /// when the arena exits. At the timeout the warm-up ends anyway.</summary>
    public bool Warm(CancellationToken ct, TimeSpan timeout, Action<string> note)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            if (ct.IsCancellationRequested || !_worker.IsRunning) return false;
            lock (_lock)
                if (_seen.Count >= 2 && Spread(_seen.Skip(_seen.Count - 2).ToList()) <= 3) return true;
            note(LangExtension.Get("cfg_note_arena_warm", "The arena is warming up..."));
            Thread.Sleep(250);
        }
        return !ct.IsCancellationRequested && _worker.IsRunning;
    }

    /// <summary>Mean share of the frame the GPU held back over the last <paramref name="n"/> loops.</summary>
    public double GpuWait(int n)
    {
        lock (_lock)
        {
            var last = _seen.Skip(Math.Max(0, _seen.Count - n)).ToList();
            return last.Count == 0 ? 0 : last.Average(l => l.GpuWait);
        }
    }

    public bool Sample(CancellationToken ct, Action<double, double, double> progress, out double avg, out double low)
    {
        avg = low = 0;
        int from = Count;
        var got = new List<BenchLoop>();
        while (got.Count < _loops)
        {
            if (ct.IsCancellationRequested || !_worker.IsRunning) return false;
            lock (_lock) got = _seen.Skip(from).Take(_loops).ToList();
            if (got.Count > 0) progress(got.Average(l => l.Avg), got.Average(l => l.Low1), (double)got.Count / _loops);
            Thread.Sleep(100);
        }
        avg = got.Average(l => l.Avg);
        low = got.Average(l => l.Low1);
        var spread = Spread(got);
        LastUnsteady = spread > 3 ? spread : 0;
        return avg > 0;
    }

    // Largest distance of one loop's average from the mean, in percent of the mean.
    private static double Spread(List<BenchLoop> loops)
    {
        if (loops.Count < 2) return 0;
        var mean = loops.Average(l => l.Avg);
        return mean > 0 ? loops.Max(l => Math.Abs(l.Avg - mean)) / mean * 100 : 0;
    }

    public void Dispose() => _worker.Loop -= OnLoop;
}
