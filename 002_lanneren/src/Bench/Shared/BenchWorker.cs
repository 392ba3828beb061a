using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using lanneren.Services.Bench;

namespace LanneRen.Bench.Shared;

/// <summary>
/// Runs the Bench suite program as a child process and turns what it writes on standard output
/// into events. The suite writes one JSON object a line:
/// {"type":"status","text","frac","elapsed","total","errors"}, {"type":"loop",...BenchLoop fields},
/// {"type":"result","kind","path","stopped","untrusted"}; any other line goes to Log. Writing "stop" to its
/// standard input asks it to end; the run budget (seconds) is the hard limit.
/// </summary>
public sealed class BenchWorker : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly Process _process;
    private readonly StringBuilder _log = new();
    private readonly Timer _budget;
    private string _why = "";
    private int _exited;

    public event Action<BenchStatus>? Status;
    public event Action<BenchLoop>? Loop;
    public event Action<BenchResultMsg>? Result;
    /// <summary>Exit code and cause ("", "stop", "budget").</summary>
    public event Action<int, string>? Exited;

    public int ProcessId { get; }
    public bool IsRunning => Volatile.Read(ref _exited) == 0;
    public string Log { get { lock (_log) return _log.ToString(); } }

    private BenchWorker(Process process, int seconds)
    {
        _process = process;
        ProcessId = process.Id;
        _budget = new Timer(_ => { _why = "budget"; Kill(); }, null,
            seconds > 0 ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public static BenchWorker Start(string exe, string mode, int? minutes, string runsDir, bool polish,
        int seconds, string ramProfile, string monitor, bool configurator, int light)
    {
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            throw new FileNotFoundException("Bench program not found", exe);

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        psi.ArgumentList.Add("--mode"); psi.ArgumentList.Add(mode);
        if (minutes is { } m) { psi.ArgumentList.Add("--minutes"); psi.ArgumentList.Add(m.ToString(CultureInfo.InvariantCulture)); }
        psi.ArgumentList.Add("--out"); psi.ArgumentList.Add(runsDir);
        psi.ArgumentList.Add("--lang"); psi.ArgumentList.Add(polish ? "pl" : "en");
        if (!string.IsNullOrEmpty(ramProfile)) { psi.ArgumentList.Add("--ram-profile"); psi.ArgumentList.Add(ramProfile); }
        if (!string.IsNullOrEmpty(monitor)) { psi.ArgumentList.Add("--monitor"); psi.ArgumentList.Add(monitor); }
        if (configurator) psi.ArgumentList.Add("--configurator");
        psi.ArgumentList.Add("--light"); psi.ArgumentList.Add(light.ToString(CultureInfo.InvariantCulture));

        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        if (!process.Start()) throw new InvalidOperationException("Bench program did not start");
        var w = new BenchWorker(process, seconds);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) w.OnLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) w.Append(e.Data); };
        process.Exited += (_, _) => w.OnExited();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (process.HasExited) w.OnExited();
        return w;
    }

    /// <summary>Asks the suite to stop; it is killed when it has not ended 5 s later.</summary>
    public void Stop()
    {
        if (!IsRunning) return;
        _why = "stop";
        try { _process.StandardInput.WriteLine("stop"); _process.StandardInput.Flush(); } catch { }
        _budget.Change(TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
    }

    private void Kill()
    {
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
    }

    private void Append(string line)
    {
        lock (_log) _log.AppendLine(line);
    }

    private void OnLine(string line)
    {
        JsonElement o;
        try
        {
            using var doc = JsonDocument.Parse(line);
            o = doc.RootElement.Clone();
        }
        catch (JsonException) { Append(line); return; }
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty("type", out var t)) { Append(line); return; }

        switch (t.GetString())
        {
            case "status":
                Status?.Invoke(new BenchStatus(Str(o, "text"), Num(o, "frac"), Num(o, "elapsed"), Num(o, "total"),
                    o.TryGetProperty("errors", out var er) && er.ValueKind == JsonValueKind.Number ? er.GetInt64() : null));
                break;
            case "loop":
                Loop?.Invoke(new BenchLoop(Str(o, "arena"), (long)Num(o, "n"), Num(o, "avg"), Num(o, "low1"), Num(o, "p99"),
                    (int)Num(o, "frames"), Num(o, "sec"), DateTime.UtcNow, Num(o, "gpu_wait")));
                break;
            case "result":
                var path = Str(o, "path");
                string data = "";
                try { if (path.Length > 0 && File.Exists(path)) data = File.ReadAllText(path); } catch (IOException) { }
                Result?.Invoke(new BenchResultMsg(Str(o, "kind"), data, path, Str(o, "stopped"), Str(o, "untrusted")));
                break;
            default:
                Append(line);
                break;
        }
    }

    private static string Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static double Num(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    private void OnExited()
    {
        if (Interlocked.Exchange(ref _exited, 1) != 0) return;
        try { _process.WaitForExit(); } catch { }
        int code;
        try { code = _process.ExitCode; } catch { code = -1; }
        Exited?.Invoke(code, _why);
    }

    public void Dispose()
    {
        _budget.Dispose();
        Kill();
        _process.Dispose();
    }
}
