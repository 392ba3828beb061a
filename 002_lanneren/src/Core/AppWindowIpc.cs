/*
 * Implements the cross-process side of single-instance handling: a named mutex marks the primary,
 * a named pipe server answers "ping", "show", "open:" and "url:" requests, and a named auto-reset
 * event serves as a fallback wake-up. The client side (RequestShow via TrySendOp) opens one
 * connection per request, writes one JSON line and reads one reply whose payload may carry a
 * "ready" flag. EnsureEarlyListener can start the server before any window exists; show requests
 * that arrive too early set _pendingShow, and FlushPendingShow replays them once the window is
 * mounted. MarkShellReady sets the readiness that peers read through TryPingReady, and Shutdown
 * releases everything and resets the flags so the listener can start again.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.IPC;

namespace lanneren.Core;

public static class AppWindowIpc
{
    private static readonly string ActivateEventName = "Local\\LanneRen.ActivateRequest_v1";

    private static readonly string SingleInstanceMutexName = "Local\\LanneRen.SingleInstance.v1";

    private static readonly object Sync = new();
    private static EventWaitHandle? _serverEvent;
    private static CancellationTokenSource? _eventListenCts;
    private static UiPipeHost? _pipeHost;
    private static Mutex? _instanceMutex;
    /// <summary>
    /// These 0/1 flags are changed only through Interlocked calls; _shellReady is the value
    /// reported as "ready" in pipe replies.
    /// </summary>
    private static int _earlyListenerStarted;
    private static int _pendingShow;
    private static int _shellReady;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    public static bool TryBecomePrimaryInstance()
    {
        // An instance that already holds the handle reports primary without opening the mutex
        // again.
        if (_instanceMutex != null) return true;
        try
        {
            var mutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out bool createdNew);
            // The name already exists, so another process owns it. The handle is disposed so this
            // process keeps no reference to that mutex.
            if (!createdNew)
            {
                mutex.Dispose();
                return false;
            }
            _instanceMutex = mutex;
            return true;
        }
        catch (AbandonedMutexException ame)
        {
            // Prior instance died; treat as primary and take ownership of the mutex handle.
            _instanceMutex = ame.Mutex;
            return true;
        }
        catch
        {
            // Any other failure also reports primary, so startup continues as the holder.
            return true;
        }
    }

    public static void EnsureEarlyListener()
    {
        // Only the first caller proceeds until Shutdown resets the flag.
        if (Interlocked.Exchange(ref _earlyListenerStarted, 1) != 0) return;
        lock (Sync)
        {
            _eventListenCts?.Cancel();
            _eventListenCts = new CancellationTokenSource();
            var token = _eventListenCts.Token;

            if (_pipeHost == null)
            {
                _pipeHost = new UiPipeHost((req, ct) =>
                {
                    if (ct.IsCancellationRequested) return Task.FromResult(PipeResponse.Err("cancelled"));
                    // A "url:" op whose URL fails cleaning falls through to the general checks,
                    // where it is rejected as unknown unless TryFromPipeOp accepts it.
                    if (req.Op != null && req.Op.StartsWith("url:", StringComparison.OrdinalIgnoreCase))
                    {
                        string? clean = DeepLink.CleanUrl(req.Op[4..]);
                        if (clean != null)
                        {
                            // Consuming the handoff written by RequestShow keeps
                            // DispatchShowMainWindow from raising the same URL a second time.
                            DeepLink.ConsumeUrlHandoff();
                            DeepLink.RaiseUrl(clean);
                            return Task.FromResult(PipeResponse.OkObj(new { ok = true, ready = Interlocked.CompareExchange(ref _shellReady, 0, 0) == 1 }));
                        }
                    }
                    bool isOpenOp = DeepLink.TryFromPipeOp(req.Op, out string? deepRoute);
                    if (!isOpenOp && !string.Equals(req.Op, "show", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(req.Op, "ping", StringComparison.OrdinalIgnoreCase))
                        return Task.FromResult(PipeResponse.Err("unknown op"));
                    if (isOpenOp) DeepLink.ConsumeHandoff();
                    // Tool routes are raised without bringing the window forward. Other routes and
                    // "show" display the window, while "ping" only returns the ready flag.
                    if ((isOpenOp && !DeepLink.IsTool(deepRoute)) ||
                        string.Equals(req.Op, "show", StringComparison.OrdinalIgnoreCase))
                        DispatchShowMainWindow();
                    if (isOpenOp) DeepLink.Raise(deepRoute!);
                    return Task.FromResult(PipeResponse.OkObj(new { ok = true, ready = Interlocked.CompareExchange(ref _shellReady, 0, 0) == 1 }));
                });
                _pipeHost.Start();
            }

            try
            {
                _serverEvent?.Dispose();
                // Creating the event can be denied when it already exists under another account;
                // in that case the existing object is opened instead.
                _serverEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            }
            catch (UnauthorizedAccessException)
            {
                // Second session or admin/user swap: still wake the live instance via the existing object.
                try { _serverEvent = EventWaitHandle.OpenExisting(ActivateEventName); }
                catch { _serverEvent = null; }
            }
            catch
            {
                _serverEvent = null;
            }
            if (_serverEvent == null) return;

            _ = Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The 800 ms timeout lets the loop notice cancellation. Each signal causes
                        // one show, and exceptions are swallowed so the loop survives a failed
                        // dispatch.
                        if (!_serverEvent!.WaitOne(800)) continue;
                        DispatchShowMainWindow();
                    }
                    catch
                    {
                    }
                }
            }, token);
        }
    }

    /// <summary>Call once the XAML tree is mounted (Activated in App.xaml.cs).</summary>
    public static void EnsurePipeServer(Microsoft.UI.Xaml.Window mainWindow)
    {
        // The window argument is not used. The listener call does nothing if already started, and
        // the flush replays a show queued before the window existed.
        EnsureEarlyListener();
        FlushPendingShow();
    }

    public static void FlushPendingShow()
    {
        // The atomic exchange clears the flag, so a queued show runs only once even when several
        // callers flush.
        if (Interlocked.Exchange(ref _pendingShow, 0) == 1)
            DispatchShowMainWindow();
    }

    public static void MarkShellReady() => Interlocked.Exchange(ref _shellReady, 1);

    /// <summary>Quick IPC ping — true if another instance is alive.</summary>
    public static bool TryPing()
    {
        return TrySendOp("ping", 400, out _, out _);
    }

    /// <summary>Peer listener is up and, if it reports readiness, its shell is ready.</summary>
    public static bool TryPingReady()
    {
        if (!TrySendOp("ping", 400, out bool leaderReady, out bool present)) return false;
        // A reply without a "ready" field counts as ready; when the field is present, it must be
        // true.
        return !present || leaderReady;
    }

    public static void RequestShow()
    {
        // Passing -1 allows any process to take the foreground, so the peer can bring its window
        // forward.
        try { AllowSetForegroundWindow(-1); } catch { }
        // Tries URL, then tool route, then plain show, then the event, stopping at the first pipe
        // op that succeeds. Handoffs are written before sending, so after a failed send the peer
        // can still pick them up in DispatchShowMainWindow.
        string? urlBlob = DeepLink.PendingUrl;
        if (urlBlob != null)
        {
            DeepLink.WriteUrlHandoff(urlBlob);
            if (TrySendOp("url:" + urlBlob, 400, out _, out _)) return;
        }
        string? pendingTool = DeepLink.Pending;
        if (pendingTool != null)
        {
            DeepLink.WriteHandoff(pendingTool);
            if (TrySendOp("open:" + pendingTool, 400, out _, out _)) return;
        }
        if (TrySendOp("show", 400, out _, out _)) return;
        SignalActivationEvent();
    }

    private static bool TrySendOp(string op, int connectTimeoutMs, out bool ready, out bool readyPresent)
    {
        ready = false;
        readyPresent = false;
        try
        {
            // Connects to the local "LanneRen.UI" pipe. Any failure, including a connect timeout,
            // an empty reply or bad JSON, makes the method return false.
            using var client = new NamedPipeClientStream(".", "LanneRen.UI", PipeDirection.InOut, PipeOptions.Asynchronous);
            client.Connect(connectTimeoutMs);
            using var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(client, new System.Text.UTF8Encoding(false), false, 1024, leaveOpen: true);
            var req = new PipeRequest { Op = op };
            writer.WriteLine(JsonSerializer.Serialize(req, JsonCfg.Opts));
            string? line = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(line)) return false;
            var resp = JsonSerializer.Deserialize<PipeResponse>(line, JsonCfg.Opts);
            // readyPresent is set only when the payload is a JSON object containing "ready".
            if (resp.Payload is { } pe &&
                pe.ValueKind == JsonValueKind.Object &&
                pe.TryGetProperty("ready", out var r))
            {
                readyPresent = true;
                ready = r.ValueKind == JsonValueKind.True;
            }
            return resp.Ok;
        }
        catch
        {
            return false;
        }
    }

    private static void SignalActivationEvent()
    {
        try
        {
            // Setting an existing event wakes the live instance's listener loop. Creating the
            // event is the fallback when opening it fails.
            using var existing = EventWaitHandle.OpenExisting(ActivateEventName);
            existing.Set();
            return;
        }
        catch { }
        try
        {
            using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            ev.Set();
        }
        catch { }
    }

    /// <summary>
    /// Show main window on the UI thread. Routes via App.ResolveMainWindow so the
    /// shell becomes visible even if the original window instance was replaced;
    /// with no window yet, the show is queued for FlushPendingShow.
    /// </summary>
    private static void DispatchShowMainWindow()
    {
        try
        {
            UiDispatcher.BeginInvoke(() =>
            {
                var w = App.ResolveMainWindow();
                if (w == null)
                {
                    Interlocked.Exchange(ref _pendingShow, 1);
                    return;
                }
                App.ShowMainWindowFromTray(w);
                // After showing, raises handoffs left by a client whose pipe op failed and later
                // woke this instance through "show" or the event.
                string? handoff = DeepLink.ConsumeHandoff();
                if (handoff != null) DeepLink.Raise(handoff);
                string? urlHandoff = DeepLink.ConsumeUrlHandoff();
                if (urlHandoff != null) DeepLink.RaiseUrl(urlHandoff);
            });
        }
        catch
        {
            // If dispatching fails, the show is queued so FlushPendingShow can retry it.
            Interlocked.Exchange(ref _pendingShow, 1);
        }
    }

    public static void Shutdown()
    {
        lock (Sync)
        {
            // Cancellation comes first so the listener loop can stop. ReleaseMutex throws when the
            // calling thread does not own the mutex, and that is caught like every other step.
            try { _eventListenCts?.Cancel(); } catch { }
            try { _serverEvent?.Dispose(); } catch { }
            try { _pipeHost?.Dispose(); } catch { }
            try { _instanceMutex?.ReleaseMutex(); } catch { }
            try { _instanceMutex?.Dispose(); } catch { }
            _serverEvent = null;
            _eventListenCts = null;
            _pipeHost = null;
            _instanceMutex = null;
            // Resetting the flags lets EnsureEarlyListener run again and clears any queued show
            // and readiness.
            Interlocked.Exchange(ref _earlyListenerStarted, 0);
            Interlocked.Exchange(ref _pendingShow, 0);
            Interlocked.Exchange(ref _shellReady, 0);
        }
    }
}
