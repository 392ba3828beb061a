/*
 * Runs a real-time ETW session on a background thread that enables the DXGI, D3D9 and DxgKrnl
 * providers and passes the timestamp of each accepted present event to a FpsFrameAggregator. Start
 * first stops any leftover session with the same name, then starts Pump and waits up to 1.5 s for
 * it to finish enabling providers. OnEvent filters by provider and event id and drops an exact
 * repeat of the previous event. It ignores kernel events once a user-mode present has been kept,
 * counts pids into a small histogram for SuggestedPid, and forwards only events from allowed pids.
 * The counters are read with Volatile so other threads can show diagnostics.
 */
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace lanneren.Services;

/// <summary>ETW trace of GPU present events (DXGI, D3D9, DxgKrnl). Events are filtered to an allow list
/// of pids and fed into a <see cref="FpsFrameAggregator"/>.</summary>
internal sealed class FpsEtwPresentSource : IDisposable
{
    public static string SessionName = "SW-" + "Fps" + "Ses" + "sion";
    private static readonly Guid DxgiProvider = Guid.Parse("{CA11C036-0102-4A2D-A6AD-F03CFED5D3C9}");
    private static readonly Guid D3d9Provider = Guid.Parse("{783ACA0A-790E-4D7F-8451-AA850511C6B9}");
    private static readonly Guid DxgKrnlProvider = Guid.Parse("{802EC45A-1E99-4B83-9920-87C98277BA9D}");

    // DXGI(42) fires per Present call; DxgKrnl:184 is a kernel-level mirror event, so kernel events are
    // ignored once user-mode presents are being counted.
    private const ulong DxgiPresentKeyword = 0x8000000000000002UL;
    private const ulong DxgKrnlPresentKeyword = 0x08000001UL;
    private const TraceEventLevel PresentLevel = (TraceEventLevel)255;

    private const int DxgiPresentStartId = 42;          // Microsoft-Windows-DXGI/Present_Start
    private const int DxgiPresentMpoStartId = 80;
    private const int D3d9PresentStartId = 1;           // Microsoft-Windows-D3D9 Present_Start
    private const int DxgKrnlPresentId = 184;
    private const int DxgKrnlIndependentFlipId = 176;
    private const int DxgKrnlMmioFlipId = 116;
    private const int DxgKrnlMmioFlipMpoId = 261;

    /// <summary>
    /// Receives one TryAddPresent call per kept event; it is supplied by the caller and Dispose
    /// leaves it alone.
    /// </summary>
    private readonly FpsFrameAggregator _agg;
    /// <summary>
    /// Primary target pid: IsAllowed accepts it even when it is not in _allow, and SuggestedPid
    /// never returns it.
    /// </summary>
    private int _pid;
    private TraceEventSession? _session;
    private Thread? _thread;
    /// <summary>
    /// Set by Pump after providers are enabled, or when session setup throws, so that Start can
    /// return early.
    /// </summary>
    private ManualResetEventSlim? _ready;
    /// <summary>
    /// Cleared first in Dispose so that events still being delivered during teardown are ignored.
    /// </summary>
    private volatile bool _run;
    /// <summary>
    /// _seen counts events that pass the provider, id and repeat filters; _kept counts those from
    /// allowed pids; _userKept counts kept DXGI/D3D9 events and gates kernel events; _otherPid
    /// holds the last rejected pid.
    /// </summary>
    private int _seen, _kept, _userKept, _otherPid;
    /// <summary>
    /// True once DxgKrnl is enabled, which makes EnableKernelFallback a no-op.
    /// </summary>
    private volatile bool _kernel;
    /// <summary>
    /// Only the immediately previous event is compared: an event with the same QPC timestamp, id
    /// and pid as it is dropped.
    /// </summary>
    private long _dedupeQpc;
    private int _dedupeId;
    private int _dedupePid;
    /// <summary>
    /// Always replaced as a whole array and never changed in place, so the event thread sees either
    /// the old list or the new one.
    /// </summary>
    private int[] _allow = Array.Empty<int>();
    /// <summary>
    /// Parallel 16-slot histogram, filled in order of first sighting; once every slot is taken, new
    /// pids are not counted.
    /// </summary>
    private readonly int[] _histPid = new int[16];
    private readonly int[] _histN = new int[16];

    public FpsEtwPresentSource(FpsFrameAggregator agg, int pid)
    {
        _agg = agg;
        _pid = pid;
        // A pid of 0 or below leaves the allow list empty, so no event is kept until SetAllowPids
        // or Retarget supplies a pid.
        _allow = pid > 0 ? new[] { pid } : Array.Empty<int>();
    }

    /// <summary>Present events seen before the per-pid filter.</summary>
    public int EventsSeen => Volatile.Read(ref _seen);
    /// <summary>Events that passed the per-pid filter.</summary>
    public int EventsKept => Volatile.Read(ref _kept);
    /// <summary>Last pid observed on a rejected event (diagnostic for empty HUD).</summary>
    public int LastOtherPid => Volatile.Read(ref _otherPid);
    /// <summary>Most frequent observed pid other than the target, for UI hints; 0 below 8 events.</summary>
    public int SuggestedPid
    {
        get
        {
            // Picks the highest count other than the target; ties keep the earlier slot. Example:
            // target 1234, counts {1234:50, 5678:20} gives 5678, while {5678:7} gives 0.
            int best = 0, bestN = 0, want = _pid;
            for (int i = 0; i < _histPid.Length; i++)
            {
                int pid = _histPid[i], n = _histN[i];
                if (pid > 0 && n > bestN && pid != want) { best = pid; bestN = n; }
            }
            return bestN < 8 ? 0 : best;
        }
    }

    public void Retarget(int pid) { _pid = pid; SetAllowPids(new[] { pid }); }
    public void SetAllowPids(int[] pids)
    {
        // Null becomes empty; if there is no primary pid yet, the first allowed pid becomes it, so
        // SetAllowPids([900, 901]) with _pid 0 sets _pid to 900.
        _allow = pids ?? Array.Empty<int>();
        if (_pid <= 0 && _allow.Length > 0) _pid = _allow[0];
    }

    public void Start()
    {
        // A session left over from a crashed run would make the Create in Pump fail.
        StopOrphaned();
        _run = true;
        _ready?.Dispose();
        _ready = new ManualResetEventSlim(false);
        _thread = new Thread(Pump) { IsBackground = true, Name = "SW-FpsEtw", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
        // Returns after Pump signals or after 1.5 s; the result is ignored, so Start does not
        // report whether setup succeeded.
        _ready.Wait(1500);
    }

    public void EnableKernelFallback()
    {
        // Adds DxgKrnl to the running session if Pump could not; failures are swallowed and leave
        // _kernel false, so a later call can retry.
        if (_kernel) return;
        var s = _session;
        if (s is null) return;
        try
        {
            EnablePresentProvider(s, "Microsoft-Windows-DxgKrnl", DxgKrnlProvider, TraceEventLevel.Informational, DxgKrnlPresentKeyword);
            _kernel = true;
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        _run = false;
        // StopProcessing makes the blocking Process call in Pump return so the thread can exit;
        // with StopOnDispose set, the Dispose call that follows stops the ETW session.
        try { _session?.Source.StopProcessing(); } catch { }
        try { _session?.Dispose(); } catch { }
        _session = null;
        try { _ready?.Dispose(); } catch { }
        _ready = null;
        // Waits at most 400 ms; the thread is a background thread, so it cannot keep the process
        // alive.
        if (_thread is { IsAlive: true }) _thread.Join(400);
        _thread = null;
    }

    private void Pump()
    {
        try
        {
            // _session is assigned on the pump thread, so EnableKernelFallback and Dispose can see
            // null until this runs.
            _session = new TraceEventSession("SW-FpsSession", TraceEventSessionOptions.Create)
            {
                StopOnDispose = true,
                BufferSizeMB = 32,
            };
            _session.Source.AllEvents += OnEvent;
            _session.Source.UnhandledEvents += OnEvent;

            // DXGI_Present_Start (ID 42) and D3D9 Present_Start (ID 1) are the user-mode frame counters.
            EnablePresentProvider(_session, "Microsoft-Windows-DXGI", DxgiProvider, PresentLevel, DxgiPresentKeyword);
            EnablePresentProvider(_session, "Microsoft-Windows-D3D9", D3d9Provider, PresentLevel, DxgiPresentKeyword);
            // The kernel provider is optional: a failure here does not abort the session.
            try
            {
                EnablePresentProvider(_session, "Microsoft-Windows-DxgKrnl", DxgKrnlProvider, TraceEventLevel.Informational, DxgKrnlPresentKeyword);
                _kernel = true;
            }
            catch (Exception) { }

            // Must be signalled before Process, because Process blocks until processing stops.
            _ready?.Set();
            _session.Source.Process();
        }
        catch (Exception)
        {
            // Signals on failure too, so Start does not wait out the full timeout.
            _ready?.Set();
        }
    }

    private void OnEvent(TraceEvent data)
    {
        if (!_run) return;
        var provider = data.ProviderGuid;
        if (provider != DxgiProvider && provider != D3d9Provider && provider != DxgKrnlProvider) return;
        int id = (int)data.ID;
        if (id <= 0 || id >= 65535) return;
        if (provider == DxgKrnlProvider && id == 178) return;
        if (!IsGamePresent(provider, id)) return;
        long qpc = data.TimeStampQPC;
        int pid = data.ProcessID;
        if (qpc == _dedupeQpc && id == _dedupeId && pid == _dedupePid) return;
        _dedupeQpc = qpc; _dedupeId = id; _dedupePid = pid;
        bool isUserMode = provider == DxgiProvider || provider == D3d9Provider;
        // Once user-mode presents have been kept, kernel events would count the same frames twice.
        if (!isUserMode && Volatile.Read(ref _userKept) > 0) return;
        Interlocked.Increment(ref _seen);
        // Pids 4 and below are neither counted in the histogram nor kept; other rejected pids are
        // recorded for the diagnostics.
        if (pid > 4) NotePid(pid);
        if (pid <= 4 || !IsAllowed(pid)) { if (pid > 4) Volatile.Write(ref _otherPid, pid); return; }
        if (isUserMode) Interlocked.Increment(ref _userKept);
        Interlocked.Increment(ref _kept);
        double ts = data.TimeStampRelativeMSec;
        // If the relative time is not positive, the raw QPC divided by 10000 is used, e.g.
        // 123450000 becomes 12345 ms; the aggregator only uses gaps between timestamps.
        if (ts <= 0 && qpc > 0) ts = qpc / 10000.0;
        _agg.TryAddPresent(ts);
    }

    private void NotePid(int pid)
    {
        // Linear scan: increments an existing slot or claims the first empty one.
        for (int i = 0; i < _histPid.Length; i++)
        {
            if (_histPid[i] == pid) { _histN[i]++; return; }
            if (_histPid[i] == 0) { _histPid[i] = pid; _histN[i] = 1; return; }
        }
    }

    private bool IsAllowed(int pid)
    {
        if (pid == _pid) return true;
        foreach (int a in _allow) if (a == pid) return true;
        return false;
    }

    // Pre-filter so the handler only processes the present-related IDs per provider.
    private static bool IsGamePresent(Guid provider, int id)
    {
        if (provider == DxgiProvider)
            return id == DxgiPresentStartId || id == DxgiPresentMpoStartId;
        if (provider == D3d9Provider)
            return id == D3d9PresentStartId;
        if (provider == DxgKrnlProvider)
            return id == DxgKrnlPresentId || id == DxgKrnlIndependentFlipId || id == DxgKrnlMmioFlipId || id == DxgKrnlMmioFlipMpoId;
        return false;
    }

    /// <summary>
    /// Tries the provider name first and then the GUID; if the GUID also fails, the exception
    /// reaches the caller, and for DXGI or D3D9 that aborts Pump.
    /// </summary>
    private static void EnablePresentProvider(TraceEventSession session, string name, Guid guid, TraceEventLevel level, ulong keywords)
    {
        try { session.EnableProvider(name, level, keywords); return; }
        catch (Exception) { }
        // By name failed: fall back to the provider GUID.
        session.EnableProvider(guid, level, keywords);
    }

    /// <summary>
    /// Matches the session name case-insensitively; any error is swallowed, so Start goes on
    /// regardless.
    /// </summary>
    private static void StopOrphaned()
    {
        // StopOnDispose ignored on hard crash → fresh process "can't create session, already exists".
        try { foreach (var n in TraceEventSession.GetActiveSessionNames()) if (string.Equals(n, "SW-FpsSession", StringComparison.OrdinalIgnoreCase)) TraceEventSession.GetActiveSession(n)?.Stop(); } catch { }
    }
}
