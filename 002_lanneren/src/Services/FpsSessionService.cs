/*
 * Runs one frame-rate capture session at a time for a chosen game process, feeding a fresh
 * FpsFrameAggregator from an ETW present source, a PresentMon source, or both. All session state
 * is static and guarded by Sync. BeginLocked and FinishLocked and every other "Locked" helper are
 * called with Sync already held. A timer started by Start drives Tick, which keeps the session on
 * a live process, starts, retries or prunes sources, and begins or ends sessions. Hotkeys and
 * EnsureSeek/EnsureRecording start sessions on demand. Readers such as Live only try the lock and
 * fall back to cached values. When a saving session finishes, FinishLocked builds its
 * FpsSessionStats and hands them to FpsSessionVault. FpsSparkPath turns per-second fps series into
 * path strings for a 300x70 sparkline.
 */
using System;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    public static class FpsSessionService
    {
        /// <summary>
        /// Guards every session field below. Live, RecentFrameMs and TryGetWindowAvg only try to
        /// take it, so UI reads never wait behind Tick.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Created once by Start and disposed by Stop. PaceTimer changes its period.
        /// </summary>
        private static Timer _timer;
        private static FpsFrameAggregator _agg;
        private static FpsEtwPresentSource _etw;
        private static FpsPresentMonSource _pm;
        /// <summary>
        /// Generation counter bumped by each PresentMon download request and by every FinishLocked.
        /// PumpPresentMonAsync discards a download whose generation no longer matches.
        /// </summary>
        private static int _pmGen;
        /// <summary>
        /// PresentMon start attempts that have not yet succeeded. MaybeRestartPmLocked stops
        /// retrying once it reaches 8, and BeginLocked and any success reset it.
        /// </summary>
        private static int _pmFail;
        private static string _name = "";
        /// <summary>
        /// Set by BeginLocked. The 2 s kernel fallback, the 2.5 s ETW wait and the 3 s PresentMon
        /// fallback are all measured from it.
        /// </summary>
        private static DateTime _beganUtc;
        /// <summary>
        /// Toggles a saving session. _liveHotkey below toggles a non-saving one.
        /// </summary>
        private static OverlayHotkey _hotkey;
        private static OverlayHotkey _liveHotkey;
        /// <summary>
        /// Zero means no target process.
        /// </summary>
        private static int _pid;
        private static bool _started;
        /// <summary>
        /// Set when a hotkey toggle ends a session. Tick then only reports "paused" until a toggle,
        /// Stop, or the measuring-off path clears it.
        /// </summary>
        private static bool _paused;
        /// <summary>
        /// True when a hotkey started the session. Tick then keeps it alive even with session
        /// measuring off and re-finds targets in ForceForeground mode.
        /// </summary>
        private static bool _manual;
        /// <summary>
        /// Whether the running session is saved when it finishes. FinishLocked reads it and then
        /// clears it before anything else.
        /// </summary>
        private static bool _persist;
        private const double PresentMonFallbackSec = 3.0;

        public static FpsSessionStats LastCompleted { get; private set; }
        public static string Status { get; private set; } = "idle";
        /// <summary>
        /// Last window average per exact window length. TryGetWindowAvg returns it when the lock is
        /// busy, and a stored zero marks a failed read.
        /// </summary>
        private static readonly ConcurrentDictionary<double, double> _lastAvg = new ConcurrentDictionary<double, double>();
        private static float[] _lastFrames = Array.Empty<float>();
        private static FpsLiveSnapshot _lastLive;
        /// <summary>
        /// Current timer period in milliseconds. Start begins at 1000, and PaceTimer switches
        /// between 1000 and 3000.
        /// </summary>
        private static int _timerMs = 1000;
        /// <summary>
        /// True while a seek owns the session. It stops FinishLocked from saving and stops Tick
        /// from ending the session when measuring is off.
        /// </summary>
        private static bool _seekQuiet;

        public static FpsLiveSnapshot Live
        {
            get
            {
                // When another thread holds Sync, the previous snapshot is returned instead of
                // waiting. Before the first successful read that is the default struct.
                if (!Monitor.TryEnter(Sync))
                {
                    return _lastLive;
                }
                FpsLiveSnapshot snap;
                try
                {
                    double avg = 0;
                    double low = 0;
                    double p01 = 0;
                    int nF = 0;
                    // Window lengths in seconds for the average, the low and frame time. These
                    // defaults apply when no App instance exists.
                    double avgSec = 60.0;
                    double lowSec = 30.0;
                    double msSec = 10.0;
                    double ms = 0;
                    // During a ProSeekRunner run, both windows use its sample length so the two
                    // figures cover the same frames.
                    if (ProSeekRunner.IsRunning)
                    {
                        // Proof: same short window for AVG and 1%.
                        lowSec = ProSeekRunner.SampleSeconds;
                        avgSec = ProSeekRunner.SampleSeconds;
                    }
                    else if (Application.Current is App pSmooth)
                    {
                        avgSec = pSmooth.OverlayLowSec;
                        lowSec = pSmooth.OverlayAvgSec;
                        msSec = pSmooth.OverlayMsSec;
                    }

                    // With no aggregator the call is skipped and avg, low, p01 and nF keep their
                    // zero starting values.
                    _agg?.TryGetLive(avgSec, lowSec, out avg, out low,
                        out p01, out nF);
                    if (_agg != null && _agg.TryGetMeanMs(msSec, out double meanMs))
                    {
                        ms = meanMs;
                    }

                    snap = new FpsLiveSnapshot
                    {
                        Recording = _started && (_etw != null || _pm != null),
                        Saving = _persist,
                        Paused = _paused,
                        ProcessName = _name ?? "",
                        Pid = _pid,
                        Frames = nF,
                        AvgFps = avg,
                        OnePercentLow = low,
                        PointOneLow = p01,
                        FrameMs = ms,
                        EtwSeen = (_etw?.EventsSeen ?? 0) + (_pm?.LinesSeen ?? 0),
                        EtwKept = (_etw?.EventsKept ?? 0) + (_pm?.FramesKept ?? 0)
                    };
                    // Cached so calls that find the lock busy get this value.
                    _lastLive = snap;
                }
                finally
                {
                    Monitor.Exit(Sync);
                }
                return snap;
            }
        }

        public static float[] RecentFrameMs(int max)
        {
            if (!Monitor.TryEnter(Sync))
            {
                return _lastFrames;
            }
            try
            {
                // Empty array when no session is running. Otherwise the aggregator copies its
                // recent frame times, limited by max.
                var f = !_started || _agg == null ? Array.Empty<float>() : _agg.CopyRecentMs(max);
                // Cached for callers that find the lock busy.
                _lastFrames = f;
                return f;
            }
            finally
            {
                Monitor.Exit(Sync);
            }
        }

        public static bool TryGetWindowAvg(double sec, out double avg)
        {
            avg = 0;
            if (!Monitor.TryEnter(Sync))
            {
                // Busy-lock path: the last result for this exact window length is used, and a
                // cached zero or a missing entry reports false.
                if (_lastAvg.TryGetValue(sec, out avg))
                {
                    return avg > 0;
                }
                return false;
            }
            try
            {
                var ok = _agg != null && _agg.TryGetAvg(sec, out avg);
                // Failures are cached as zero so the busy path reports them as false too.
                _lastAvg[sec] = ok ? avg : 0;
                return ok;
            }
            finally
            {
                Monitor.Exit(Sync);
            }
        }

        /// <summary>
        /// Uses one window length for both the average and the low.
        /// </summary>
        public static bool TrySample(double sec, out double avg, out double low, out int frames)
            => TrySample(sec, sec, out avg, out low, out frames);

        public static bool TrySample(double avgSec, double lowSec, out double avg, out double low,
            out int frames)
        {
            // Unlike the readers above, this waits for the lock.
            lock (Sync)
            {
                avg = 0;
                low = 0;
                frames = 0;
                // Outputs stay zero and the result is false when no session or aggregator exists.
                if (!_started || _agg == null)
                {
                    return false;
                }
                return _agg.TryGetLive(lowSec, avgSec, out avg, out low, out frames);
            }
        }

        public static bool EnsureSeek()
        {
            lock (Sync)
            {
                // A running non-saving session with a live source is reused for the seek and only
                // marked quiet.
                if (_started && !_persist && (_etw != null || _pm != null)) 
                {
                    _seekQuiet = true;
                    return true;
                }

                // Otherwise the foreground game is located. On failure any running session is left
                // untouched and false is returned.
                if (!FpsGameProbe.TryFind(out int pickPid, out string pickName,
                        FpsFindMode.ForceForeground))
                {
                    Status = "idle";
                    return false;
                }

                if (_started)
                {
                    // The current session ends before the new one starts. It is saved only if it
                    // was persistent and no seek was already marked.
                    FinishLocked();
                }

                BeginLocked(pickPid, pickName, false);
                // The quiet flag mirrors whether BeginLocked actually started, so a failed start
                // does not leave a seek marked.
                _seekQuiet = _started;
                return _started;
            }
        }

        public static void EndSeek()
        {
            lock (Sync)
            {
                // Only the flag is cleared. The seek session keeps running, and the next Tick
                // decides whether it continues.
                _seekQuiet = false;
            }
        }

        public static bool EnsureRecording()
        {
            lock (Sync)
            {
                // An existing saving session with a live source is kept as is.
                if (_started && _persist && (_etw != null || _pm != null))
                {
                    return true;
                }
                if (!FpsGameProbe.TryFind(out int pickPid, out string pickName,
                        FpsFindMode.ForceForeground))
                {
                    Status = "idle";
                    return false;
                }
                // Safe when nothing is running: FinishLocked then only clears _persist and bumps
                // _pmGen before returning.
                FinishLocked();
                BeginLocked(pickPid, pickName, true);
                return _started;
            }
        }

        public static bool TryGetLiveSpark(out float[] samples, out float[] lows,
            out DateTime startedUtc, out double avgFps, out double onePercentLow,
            out string processName)
        {
            // Outputs get empty defaults before the lock, so the early false returns hand back
            // empty values.
            samples = Array.Empty<float>();
            lows = Array.Empty<float>();
            startedUtc = default;
            avgFps = 0;
            onePercentLow = 0;
            processName = "";
            lock (Sync)
            {
                if (!_started || _agg == null)
                {
                    return false;
                }
                if (!_agg.TryCopySpark(out samples, out lows, out startedUtc))
                {
                    return false;
                }
                // Also false when a spark exists but holds no samples yet.
                if (samples.Length == 0)
                {
                    return false;
                }
                double avgSec = 60.0;
                double lowSec = 30.0;
                if (Application.Current is App pSmooth)
                {
                    avgSec = pSmooth.OverlayLowSec;
                    lowSec = pSmooth.OverlayAvgSec;
                }
                // The result of this call is ignored. avgFps and onePercentLow hold whatever it
                // wrote.
                _agg.TryGetLive(avgSec, lowSec, out avgFps, out onePercentLow, out int ign);
                processName = _name ?? "";
                return true;
            }
        }

        public static void Start()
        {
            lock (Sync)
            {
                // Calling again while a timer exists does nothing. The first tick comes after 1.5
                // s, then every second.
                if (_timer != null)
                {
                    return;
                }
                _timer = new Timer(_ => Tick(), null, 1500, 1000);
            }
        }

        public static void BindHotkey()
        {
            RebindHotkey();
        }

        public static void PauseHotkey(bool pause)
        {
            if (pause)
            {
                // Pausing only releases both hotkeys. Any running session keeps going.
                try { _hotkey?.Dispose(); } catch { }
                try { _liveHotkey?.Dispose(); } catch { }
                _hotkey = null;
                _liveHotkey = null;
                return;
            }
            RebindHotkey();
        }

        public static void RebindHotkey()
        {
            // Existing registrations are released first, so repeated calls leave one pair
            // registered.
            try { _hotkey?.Dispose(); } catch { }
            try { _liveHotkey?.Dispose(); } catch { }
            _hotkey = null;
            _liveHotkey = null;
            // Defaults apply when no App instance exists or a setting is blank.
            var bind = "Alt+F";
            var liveBind = "Alt+G";
            if (Application.Current is App pref)
            {
                if (!string.IsNullOrWhiteSpace(pref.FpsMeasureHotkey))
                {
                    bind = pref.FpsMeasureHotkey;
                }
                if (!string.IsNullOrWhiteSpace(pref.FpsLiveHotkey))
                {
                    liveBind = pref.FpsLiveHotkey;
                }
            }
            // The live hotkey toggles a non-saving session and the measure hotkey a saving one,
            // both through OnToggle.
            _liveHotkey = OverlayHotkeyCombo.Start(
                "LanneRen.FpsLiveHotkey", 0x47, liveBind, "Alt+G", () => OnToggle(false));
            _hotkey = OverlayHotkeyCombo.Start(
                "LanneRen.FpsHotkey", 0x46, bind, "Alt+F", () => OnToggle(true));
        }

        public static void Stop()
        {
            // Hotkeys are released outside the lock. Then the timer stops and the running session
            // is finished, so a saving session is still stored.
            try { _hotkey?.Dispose(); } catch { }
            try { _liveHotkey?.Dispose(); } catch { }
            _hotkey = null;
            _liveHotkey = null;
            lock (Sync)
            {
                _timer?.Dispose();
                _timer = null;
                FinishLocked();
                _paused = false;
                _manual = false;
            }
        }

        private static void OnToggle(bool persist)
        {
            try
            {
                lock (Sync)
                {
                    // Pressing the hotkey matching the running session's kind ends it and pauses
                    // automatic capture. Example: a saving session is running and Alt+F pressed
                    // again, so it is finished, saved and Status becomes "paused".
                    if (_started && (_etw != null || _pm != null)
                        && _persist == persist)
                    {
                        _paused = true;
                        _manual = false;
                        FinishLocked();
                        Status = "paused";
                        return;
                    }
                    // Any other press starts a session of the pressed kind. If the find fails,
                    // _manual stays set, so the next Tick retries in ForceForeground mode and
                    // clears it on failure.
                    _paused = false;
                    _manual = true;
                    if (!FpsGameProbe.TryFind(out int pickPid, out string pickName,
                            FpsFindMode.ForceForeground))
                    {
                        Status = "idle";
                        return;
                    }
                    // Example: a saving session is running and the live hotkey is pressed. The
                    // saving session is finished and stored first, then a non-saving one begins.
                    FinishLocked();
                    BeginLocked(pickPid, pickName, persist);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void PaceTimer(bool hot)
        {
            // 1 s while a session is sampling, 3 s otherwise. The timer is changed only when the
            // period actually differs.
            int ms = hot ? 1000 : 3000;
            if (_timer == null || _timerMs == ms)
            {
                return;
            }
            _timerMs = ms;
            try
            {
                _timer.Change(ms, ms);
            }
            catch
            {
            }
        }

        private static void Tick()
        {
            // Ticks are skipped entirely while the session gate is quiet, and the timer pace is
            // left as it was.
            if (WindowsSessionGate.IsQuiet)
            {
                return;
            }
            // Decides the next timer pace in the finally block. It stays false on every path that
            // has no sampling target.
            var agg = false;
            try
            {
                // With measuring off, only manual or seek sessions survive. Anything else is
                // finished, and the pause is cleared.
                if (!_manual && !_seekQuiet && !IsEnabled())
                {
                    lock (Sync)
                    {
                        FinishLocked();
                        _paused = false;
                    }
                    Status = "off";
                    return;
                }
                lock (Sync)
                {
                    agg = _pid > 0 && !_paused;
                    if (_paused)
                    {
                        Status = "paused";
                        return;
                    }
                    // The target is still alive. The allowed process ids are refreshed to every
                    // process with the same name, widened with known-game processes until the
                    // first frame arrives.
                    if (_pid > 0 && FpsGameProbe.IsStillAlive(_pid))
                    {
                        var m1 = FpsGameProbe.PidsNamed(_name, _pid);
                        if (_agg?.FrameCount == 0)
                        {
                            m1 = MergePids(m1, FpsGameProbe.PidsKnownGames());
                        }
                        _etw?.SetAllowPids(m1);
                        // Source maintenance runs in this order. Retargeting may change _pid
                        // first. The two pruning steps run last, so when ETW and PresentMon both
                        // reach 8 kept, PresentMon is the one disposed.
                        MaybeRetargetLocked();
                        MaybeEnableKernelLocked();
                        MaybeRestartPmLocked();
                        MaybeStartEtwLocked();
                        MaybeStopPmWhenEtwLocked();
                        MaybeDropEtwWhenPmLocked();
                        if (_persist)
                        {
                            // Saving sessions also sample background activity and the limit trace
                            // on each tick.
                            FpsBackgroundWatch.Sample(_pid);
                            FpsLimitTrace.Sample();
                        }
                        Status = BuildRecStatusLocked();
                        return;
                    }
                    var app = Application.Current as App;
                    var autoPro = app != null && app.FpsAutoPro;
                    // The target is gone or was never set. Without a manual session or the
                    // auto-pro setting, the session is ended.
                    if (!_manual && !autoPro)
                    {
                        FinishLocked();
                        Status = "idle";
                        return;
                    }
                    var mode = _manual ? FpsFindMode.ForceForeground : FpsFindMode.Auto;
                    if (!FpsGameProbe.TryFind(out int pickPid, out string pickName, mode))
                    {
                        FinishLocked();
                        _manual = false;
                        Status = "idle";
                        return;
                    }
                    // The same process was found again and ETW is running, so only the status is
                    // refreshed.
                    if (_pid == pickPid && _etw != null)
                    {
                        Status = BuildRecStatusLocked();
                        return;
                    }
                    // _persist is read before FinishLocked clears it. Seek sessions never save,
                    // automatic sessions save, and manual sessions save only if the current one
                    // did. Example: manual live session, so _persist is false and persist0 is
                    // false.
                    var persist0 = !_seekQuiet && (!_manual || _persist);
                    FinishLocked();
                    BeginLocked(pickPid, pickName, persist0);
                    agg = true;
                }
            }
            catch (Exception)
            {
                // Any failure shows as "err". The finally block still paces the timer.
                Status = "err";
            }
            finally
            {
                PaceTimer(agg);
            }
        }

        private static void MaybeRestartPmLocked()
        {
            if (_pid <= 0 || string.IsNullOrWhiteSpace(_name))
            {
                return;
            }
            // PresentMon is only a fallback. It is not needed once the aggregator has 2 frames or
            // ETW has kept 4 events.
            if (HasLiveFramesLocked() || (_etw != null && _etw.EventsKept >= 4))
            {
                return;
            }
            if (_pm != null && _pm.IsAlive)
            {
                // A running PresentMon clears the failure count.
                _pmFail = 0;
                return;
            }
            // ETW gets PresentMonFallbackSec after the session begins before PresentMon is tried.
            if ((DateTime.UtcNow - _beganUtc).TotalSeconds < PresentMonFallbackSec)
            {
                return;
            }
            if (_pmFail >= 8)
            {
                return;
            }
            TryStartPmOrDownloadLocked(_pid, _name);
        }

        private static void MaybeStopPmWhenEtwLocked()
        {
            if (_pm == null || _etw == null)
            {
                return;
            }
            // ETW wins once it has kept 8 events, and PresentMon is shut down.
            if (_etw.EventsKept < 8)
            {
                return;
            }
            try { _pm.Dispose(); } catch { }
            _pm = null;
        }

        private static void MaybeDropEtwWhenPmLocked()
        {
            if (_etw == null || _pm == null)
            {
                return;
            }
            // ETW is dropped only when PresentMon has 8 frames while ETW still has fewer than 8.
            if (_pm.FramesKept < 8)
            {
                return;
            }
            if (_etw.EventsKept >= 8)
            {
                return;
            }
            try { _etw.Dispose(); } catch { }
            _etw = null;
        }

        private static bool HasLiveFramesLocked()
        {
            if (_agg != null)
            {
                // Two frames are the threshold for treating capture as working.
                return _agg.FrameCount >= 2;
            }
            return false;
        }

        private static void TryStartPmOrDownloadLocked(int pid, string name)
        {
            var exe = FpsPresentMonBootstrap.TryGetLocalExe();
            // Without a local PresentMon executable, a background download is requested and this
            // call returns without a source.
            if (exe == null)
            {
                RequestPresentMonLocked(pid, name);
                return;
            }
            try { _pm?.Dispose(); } catch { }
            _pm = null;
            // The attempt is counted before starting, so 8 failed starts in a row end the retries
            // in MaybeRestartPmLocked.
            _pmFail++;
            if (TryStartPmLocked(exe, pid, name))
            {
                _pmFail = 0;
            }
        }

        private static void MaybeRetargetLocked()
        {
            if (_etw == null || _agg == null)
            {
                return;
            }
            // Retargeting happens only while no frame has been aggregated, so an established
            // session never switches processes.
            if (_agg.FrameCount > 0)
            {
                return;
            }
            // The ETW source's suggested process comes first. Its last other process is the second
            // choice.
            var sug = _etw.SuggestedPid;
            if (sug <= 0)
            {
                sug = _etw.LastOtherPid;
            }
            if (sug <= 0 || sug == _pid)
            {
                return;
            }
            // At least 12 ETW events must be seen before a switch is trusted.
            if (_etw.EventsSeen < 12)
            {
                return;
            }
            try
            {
                if (!FpsGameProbe.IsStillAlive(sug))
                {
                    return;
                }
                // GetProcessById throws if the process exits in between. The catch below then
                // leaves the target unchanged.
                using (var p = Process.GetProcessById(sug))
                {
                    var pn = p.ProcessName;
                    var sameName = string.Equals(pn, _name, StringComparison.OrdinalIgnoreCase);
                    var knownSwap = false;
                    if (Application.Current is App appSwap)
                    {
                        knownSwap = appSwap.HasProCatalogAccess()
                            && lanneren.Engine.ProGameProcessResolver.IsKnownGame(pn)
                            && !lanneren.Engine.ProGameProcessResolver.IsLauncher(pn);
                    }
                    // The switch is allowed for a process with the same name. Otherwise it needs
                    // catalog access and a known game that is not a launcher.
                    if (!sameName && !knownSwap)
                    {
                        return;
                    }
                    // The aggregator is kept, and ETW is pointed at the new process with a
                    // matching allow list.
                    _pid = sug;
                    if (!string.IsNullOrWhiteSpace(pn))
                    {
                        _name = pn;
                    }
                    _etw.Retarget(sug);
                    _etw.SetAllowPids(FpsGameProbe.PidsNamed(_name, sug));
                }
            }
            catch
            {
            }
        }

        private static int[] MergePids(int[] a, int[] b)
        {
            // Returns a itself when b is empty. Otherwise the result is a set union in no fixed
            // order, and non-positive ids from b are skipped.
            if (b.Length == 0)
            {
                return a;
            }
            var h = new HashSet<int>(a);
            for (int i = 0; i < b.Length; i++)
            {
                if (b[i] > 0)
                {
                    h.Add(b[i]);
                }
            }
            return h.ToArray();
        }

        private static string BuildRecStatusLocked()
        {
            double avg = 0;
            int nf = 0;
            // Example: name "game", average 59.6 over 120 frames, ETW only, gives "rec game  60
            // fps  120f etw".
            _agg?.TryGetLive(out avg, out _, out nf);
            var s = "rec " + _name;
            if (avg > 1)
            {
                s += "  " + avg.ToString("0") + " fps";
            }

            s += "  " + nf + "f";
            var seen = (_etw?.EventsSeen ?? 0) + (_pm?.LinesSeen ?? 0);
            var kept = (_etw?.EventsKept ?? 0) + (_pm?.FramesKept ?? 0);
            // Shows how many events have been kept out of those seen while no frame has been
            // aggregated yet, such as " wait 0/5".
            if (nf == 0 && seen > 0)
            {
                s += " wait " + kept + "/" + seen;
            }
            if (_etw != null)
            {
                s += " etw";
            }
            if (_pm != null)
            {
                s += " pm";
            }
            return s;
        }

        private static void BeginLocked(int pid, string name, bool persist)
        {
            _persist = persist;
            // Each session gets its own aggregator, so earlier frames never mix in.
            _agg = new FpsFrameAggregator();
            _agg.Reset();
            _pid = pid;
            _name = name;
            _started = true;
            _pmFail = 0;
            _beganUtc = DateTime.UtcNow;
            Status = "rec " + name;
            // ETW is tried first. WarmPresentMon starts a background download when the executable
            // is missing, so a later fallback is ready.
            StartEtwLocked(pid, name);
            WarmPresentMon();
            if (_etw == null)
            {
                // PresentMon is started at once only when ETW failed.
                TryStartPmOrDownloadLocked(pid, name);
            }
            // With no source at all, the session state is rolled back and the status becomes
            // "etw-fail". Any download requested above then finds the session not started and does
            // nothing.
            if (_etw == null && _pm == null)
            {
                _started = false;
                _pid = 0;
                _name = "";
                _manual = false;
                FpsBackgroundWatch.Stop();
                FpsLimitTrace.Take();
                Status = "etw-fail";
                return;
            }
            // Background watch, limit trace and the start cue apply only to saving sessions.
            if (!_persist)
            {
                return;
            }
            FpsBackgroundWatch.Begin(_pid);
            FpsLimitTrace.Begin();
            FpsMeasureVoice.Cue(true);
        }

        private static void MaybeEnableKernelLocked()
        {
            // Only while ETW has kept nothing at least 2 s after the session began. The call
            // repeats on each tick until events arrive.
            if (_etw == null || _etw.EventsKept > 0)
            {
                return;
            }
            if ((DateTime.UtcNow - _beganUtc).TotalSeconds < 2)
            {
                return;
            }
            _etw.EnableKernelFallback();
        }

        private static void WarmPresentMon()
        {
            if (FpsPresentMonBootstrap.TryGetLocalExe() != null)
            {
                return;
            }
            // The returned task is not awaited. The download runs in the background.
            FpsPresentMonBootstrap.EnsureExeAsync();
        }

        private static void MaybeStartEtwLocked()
        {
            if (_etw != null || _pid <= 0)
            {
                return;
            }
            // ETW is not restarted while PresentMon is working with 8 frames, or while PresentMon
            // is alive and the session is under 2.5 s old.
            if (_pm != null && _pm.IsAlive && _pm.FramesKept >= 8)
            {
                return;
            }
            if (_pm != null && _pm.IsAlive && (DateTime.UtcNow - _beganUtc).TotalSeconds < 2.5)
            {
                return;
            }
            StartEtwLocked(_pid, _name);
        }

        private static void StartEtwLocked(int pid, string name)
        {
            if (_etw != null)
            {
                return;
            }
            try
            {
                // The allow list is set before Start. On failure the partly built source is
                // disposed and left null, so callers fall back to PresentMon.
                _etw = new FpsEtwPresentSource(_agg, pid);
                _etw.SetAllowPids(FpsGameProbe.PidsNamed(name, pid));
                _etw.Start();
            }
            catch (Exception)
            {
                _etw?.Dispose();
                _etw = null;
            }
        }

        private static bool TryStartPmLocked(string exe, int pid, string name)
        {
            try
            {
                var pm = new FpsPresentMonSource(_agg, pid, name);
                // A source that fails to start is disposed and not kept.
                if (!pm.Start(exe))
                {
                    pm.Dispose();
                    return false;
                }
                _pm = pm;
                _pmFail = 0;
                Status = "rec " + name + " pm";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void RequestPresentMonLocked(int pid, string name)
        {
            // The new generation ties the pending download to this request. Any later request or
            // FinishLocked makes it stale.
            var gen = Interlocked.Increment(ref _pmGen);
            Status = "pm-get " + name;
            _ = PumpPresentMonAsync(gen, pid, name);
        }

        private static async Task PumpPresentMonAsync(int gen, int pid, string name)
        {
            string exe = null;
            try
            {
                // Awaited outside the lock, continuing on the thread pool. A failed download
                // leaves exe null.
                exe = await FpsPresentMonBootstrap.EnsureExeAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            lock (Sync)
            {
                // The result is used only if no newer request or finish happened, the same process
                // is still being recorded, and no PresentMon source exists.
                if (gen != _pmGen || !_started || _pid != pid || _pm != null)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(exe) || !TryStartPmLocked(exe, pid, name))
                {
                    Status = BuildRecStatusLocked();
                    return;
                }
                Status = BuildRecStatusLocked();
            }
        }

        private static void FinishLocked()
        {
            // Saving is decided before the flags are cleared: only persistent sessions that no
            // seek holds are saved.
            var saveRec = _persist && !_seekQuiet;
            _persist = false;
            // Bumped even when nothing is running, so any pending PresentMon download is
            // discarded.
            Interlocked.Increment(ref _pmGen);
            // Nothing to tear down. _persist is already cleared.
            if (!_started && _etw == null && _pm == null)
            {
                return;
            }
            var traceEndCue = _started && saveRec;
            try { _etw?.Dispose(); } catch { }
            try { _pm?.Dispose(); } catch { }
            _etw = null;
            _pm = null;
            _started = false;
            // The background and limit traces are collected on every teardown, whether or not the
            // session is saved.
            var bgTrace = FpsBackgroundWatch.Trace();
            var bg = FpsBackgroundWatch.Take();
            var limTrace = FpsLimitTrace.Take();
            var pid = _pid;
            var nm = _name;
            // The aggregator is detached before the state is cleared, so the stats are built from
            // this session's frames alone.
            var agg = _agg;
            _pid = 0;
            _name = "";
            _agg = null;
            if (traceEndCue)
            {
                FpsMeasureVoice.Cue(false);
            }
            // Nothing is stored without a saving session or an initialized vault. LastCompleted
            // then keeps its previous value.
            if (!saveRec || agg == null || !FpsSessionVault.IsInitialized)
            {
                return;
            }
            var s = agg.TryBuild(nm, pid);
            if (s == null)
            {
                return;
            }
            // Set before the vault write, and a vault failure does not undo it.
            LastCompleted = s;
            try
            {
                FpsSessionVault.Add(s, bg, bgTrace, limTrace);
            }
            catch (Exception)
            {
            }
        }

        private static bool IsEnabled()
        {
            // Measuring counts as off when no App instance exists.
            if (!(Application.Current is App app))
            {
                return false;
            }
            return app.FpsSessionMeasure;
        }
    }

    /// <summary>
    /// Immutable copy of live capture state for display. Live fills it, and its default has a null
    /// ProcessName.
    /// </summary>
    public readonly struct FpsLiveSnapshot
    {
        public bool Recording { get; init; }
        public bool Saving { get; init; }
        public bool Paused { get; init; }
        public string ProcessName { get; init; }
        public int Pid { get; init; }
        public int Frames { get; init; }
        public double AvgFps { get; init; }
        public double OnePercentLow { get; init; }
        public double PointOneLow { get; init; }
        public double FrameMs { get; init; }
        public int EtwSeen { get; init; }
        public int EtwKept { get; init; }
    }

    /// <summary>
    /// Result of a saving session, built by FpsFrameAggregator.TryBuild and stored through
    /// FpsSessionVault. The two series hold one value per second.
    /// </summary>
    public sealed class FpsSessionStats
    {
        public int Pid { get; init; }
        public DateTime StartedUtc { get; init; }
        public DateTime EndedUtc { get; init; }
        public int FrameCount { get; init; }
        public double DurationSec { get; init; }
        public double AvgFps { get; init; }
        public double OnePercentLowFps { get; init; }
        public double PointOneLowFps { get; init; }
        public double P95FrameMs { get; init; }
        public string ProcessName { get; init; } = "";
        public IReadOnlyList<float> SamplesFps1Hz { get; init; } = Array.Empty<float>();
        public IReadOnlyList<float> SamplesLow1Hz { get; init; } = Array.Empty<float>();
    }

    internal static class FpsSparkPath
    {
        /// <summary>
        /// Fixed sparkline canvas. Numbers are written with invariant culture and at most two
        /// decimals, so paths always use dots.
        /// </summary>
        public const double Width = 300;
        public const double Height = 70;
        private const double PadY = 8;
        private static readonly IFormatProvider Inv = CultureInfo.InvariantCulture;

        /// <summary>Min/max only from fps>0 samples; optional extra (e.g. avg or 1% low) widens the range.</summary>
        public static void Range(IReadOnlyList<float> samples, double extra, out float min, out float max)
        {
            // Start from 0..1 so input with no positive values still gives a usable range.
            min = 0;
            max = 1;
            bool any = false;
            if (samples != null)
            {
                for (int i = 0; i < samples.Count; i++)
                {
                    float f = samples[i];
                    if (f <= 0)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        min = f;
                        max = f;
                        any = true;
                    }
                    else
                    {
                        if (f < min)
                        {
                            min = f;
                        }
                        if (f > max)
                        {
                            max = f;
                        }
                    }
                }
            }

            // The extra value is ignored when it is 0.5 or below.
            if (extra > 0.5)
            {
                if (!any)
                {
                    min = (float)extra;
                    max = (float)extra;
                    any = true;
                }
                else
                {
                    if (extra < min)
                    {
                        min = (float)extra;
                    }
                    if (extra > max)
                    {
                        max = (float)extra;
                    }
                }
            }
            if (!any)
            {
                min = 0;
                max = 1;
                return;
            }
            // Ranges narrower than 8 are widened to 16 around their middle, with the minimum
            // clamped at 0. Example: 60 and 62 give mid 61 and a range of 53..69. Example: 3 and 5
            // give 0..12.
            if (max - min < 8)
            {
                float mid = (min + max) * 0.5f;
                min = Math.Max(0, mid - 8);
                max = mid + 8;
            }
        }

        /// <summary>
        /// Widens an existing range with the positive values of one more series, then applies the
        /// same 16-wide minimum.
        /// </summary>
        public static void Expand(ref float min, ref float max, IReadOnlyList<float> series)
        {
            if (series == null)
            {
                return;
            }
            for (int i = 0; i < series.Count; i++)
            {
                float f = series[i];
                if (f <= 0)
                {
                    continue;
                }
                if (f < min)
                {
                    min = f;
                }
                if (f > max)
                {
                    max = f;
                }
            }
            if (max - min < 8)
            {
                float mid = (min + max) * 0.5f;
                min = Math.Max(0, mid - 8);
                max = mid + 8;
            }
        }

        public static double Y(double fps, float min, float max)
        {
            // The span is held to at least 1 to avoid dividing by zero, and t is clamped. Higher
            // fps gives a smaller y. Example: range 50..70 and fps 60 give t 0.5 and y 8 + 0.5 ×
            // 54 = 35.
            float span = Math.Max(1, max - min);
            double t = (fps - min) / span;
            if (t < 0)
            {
                t = 0;
            }
            if (t > 1)
            {
                t = 1;
            }
            return PadY + (1 - t) * (Height - PadY * 2);
        }

        public static string Line(IReadOnlyList<float> samples, float min, float max,
            double w = Width, double h = Height)
        {
            if (samples == null || samples.Count == 0)
            {
                return "";
            }
            // A single sample is drawn as a flat line across the full width.
            if (samples.Count == 1)
            {
                double y = Y(samples[0], min, max);
                return "M0," + y.ToString("0.##", Inv) + " L" + w.ToString("0.##", Inv) + "," + y.ToString("0.##", Inv);
            }
            var sb = new System.Text.StringBuilder(samples.Count * 12);
            for (int i = 0; i < samples.Count; i++)
            {
                // Points are spaced evenly from 0 to w. Example: 3 samples at width 300 give x 0,
                // 150, 300. Zero samples clamp to the bottom padding line.
                double x = i * (w / (samples.Count - 1));
                double y = Y(samples[i], min, max);
                sb.Append(i == 0 ? "M" : " L");
                sb.Append(x.ToString("0.##", Inv));
                sb.Append(',');
                sb.Append(y.ToString("0.##", Inv));
            }
            return sb.ToString();
        }

        /// <summary>Trailing 10-sample minimum at each second (stored series preferred).</summary>
        public static float[] LowSeries(IReadOnlyList<float> fps, IReadOnlyList<float> stored)
        {
            int n = fps?.Count ?? 0;
            var low = new float[n];
            if (n == 0 || fps == null)
            {
                return low;
            }
            // A stored series of matching length is used, falling back to the fps value wherever a
            // stored entry is 0.5 or below.
            if (stored != null && stored.Count == n)
            {
                for (int i = 0; i < n; i++)
                {
                    low[i] = stored[i] > 0.5f ? stored[i] : fps[i];
                }
                return low;
            }
            for (int i = 0; i < n; i++)
            {
                // Otherwise each point takes the minimum positive value of up to 10 trailing
                // samples. Example: i 12 uses 3..12. If the window has no positive value, the
                // result is the first sample in it.
                int st = Math.Max(0, i - 10 + 1);
                float mn = fps[st];
                for (int j = st + 1; j <= i; j++)
                {
                    if (fps[j] > 0 && (mn <= 0 || fps[j] < mn))
                    {
                        mn = fps[j];
                    }
                }
                low[i] = mn;
            }
            return low;
        }

        public static int IndexAt(double x, double width, int count)
        {
            if (count <= 1 || width <= 1)
            {
                return 0;
            }
            // Maps a pixel position to the nearest sample index. Example: width 300, 61 samples
            // and x 150 give index 30.
            double u = x / width;
            if (u < 0)
            {
                u = 0;
            }
            if (u > 1)
            {
                u = 1;
            }
            int i = (int)Math.Round(u * (count - 1));
            if (i < 0)
            {
                return 0;
            }
            if (i >= count)
            {
                return count - 1;
            }
            return i;
        }

        /// <summary>Horizontal reference line at a stat value across the range.</summary>
        public static string HLine(double fps, float min, float max, double w = Width)
        {
            // The line spans the full width at the height Y gives for this fps.
            double y = Y(fps, min, max);
            return "M0," + y.ToString("0.##", Inv) + " L" + w.ToString("0.##", Inv) + "," + y.ToString("0.##", Inv);
        }

        /// <summary>Close a polyline path to the bottom edge for a subtle area fill.</summary>
        public static string Fill(string line, double w = Width, double h = Height)
        {
            if (string.IsNullOrEmpty(line))
            {
                return "";
            }
            // Adds bottom-right, then bottom-left, then closes, so the area under a line starting
            // at x 0 is filled.
            return line + " L" + w.ToString("0.##", Inv) + "," + h.ToString("0.##", Inv)
                + " L0," + h.ToString("0.##", Inv) + " Z";
        }
    }
}
