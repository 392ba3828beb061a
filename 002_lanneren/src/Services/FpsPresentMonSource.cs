using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace lanneren.Services;

/// <summary>Frame times from PresentMon 1.9.2 (FpsPresentMonBootstrap) for one process: its CSV on
/// stdout, the MsBetweenPresents column fed to the aggregator. The fallback when ETW sees nothing.</summary>
internal sealed class FpsPresentMonSource : IDisposable
{
    private readonly FpsFrameAggregator _agg;
    private readonly int _pid;
    private readonly string _name;
    private Process _proc;
    private int _col = -1, _dropCol = -1;
    private int _lines, _kept, _disposed;

    public FpsPresentMonSource(FpsFrameAggregator agg, int pid, string name)
    {
        _agg = agg;
        _pid = pid;
        _name = name ?? "";
    }

    public int LinesSeen => Volatile.Read(ref _lines);
    public int FramesKept => Volatile.Read(ref _kept);

    public bool IsAlive
    {
        get { try { return _proc != null && !_proc.HasExited; } catch { return false; } }
    }

    public bool Start(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "-process_id", _pid.ToString(CultureInfo.InvariantCulture), "-output_stdout",
                         "-stop_existing_session", "-session_name", "SW-PresentMon", "-terminate_on_proc_exit" })
                psi.ArgumentList.Add(a);
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.OutputDataReceived += (_, e) => OnLine(e.Data);
            p.ErrorDataReceived += (_, _) => { };
            if (!p.Start()) { p.Dispose(); return false; }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _proc = p;
            return true;
        }
        catch (Exception ex)
        {
            lanneren.Core.CrashProbe.Fail("FPS presentmon " + _name, ex);
            return false;
        }
    }

    private void OnLine(string line)
    {
        if (string.IsNullOrEmpty(line) || Volatile.Read(ref _disposed) != 0) return;
        string[] cells = line.Split(',');
        if (_col < 0)
        {
            // The first line is the header; without a MsBetweenPresents column no line counts.
            _col = Array.FindIndex(cells, c => c.Trim() == "MsBetweenPresents");
            _dropCol = Array.FindIndex(cells, c => c.Trim() == "Dropped");
            return;
        }
        Interlocked.Increment(ref _lines);
        if (_col >= cells.Length) return;
        if (_dropCol >= 0 && _dropCol < cells.Length && cells[_dropCol].Trim() == "1") return;
        if (!double.TryParse(cells[_col], NumberStyles.Float, CultureInfo.InvariantCulture, out double ms)) return;
        if (_agg.TryAddFrameMs(ms)) Interlocked.Increment(ref _kept);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        var p = _proc;
        _proc = null;
        if (p == null) return;
        try { if (!p.HasExited) p.Kill(); } catch { }
        try { p.Dispose(); } catch { }
    }
}
