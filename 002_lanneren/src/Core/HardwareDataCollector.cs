/*
 * Wraps a LibreHardwareMonitor Computer in a lazily built singleton. Hardware reads are queued
 * onto one worker thread through RunOnLhmThread, where they walk the hardware tree looking for AMD
 * PBO data or a Ryzen SMU PM table. A background loop calls TryCollectOnce at BackgroundIntervalMs
 * while monitoring stays active, unpaused and recently requested. Callers poll the latest JSON
 * snapshot through WaitForLatestDataAsync.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI.Xaml;
using System.Management;
using lanneren.Services;
using lanneren.Core.Compat;

namespace lanneren.Core
{
    public partial class HardwareDataCollector
    {
        /// <summary>
        /// Used by Instance so that only one thread constructs the singleton.
        /// </summary>
        private static readonly object _lock = new object();
        private static HardwareDataCollector _instance;
        private LibreHardwareMonitor.Hardware.Computer _computer;
        private Thread _workerThread;
        private bool _running;
        /// <summary>
        /// "{}" is the empty-snapshot sentinel; WaitForLatestDataAsync treats it as no data yet.
        /// </summary>
        private string _latestJson = "{}";
        /// <summary>
        /// With MinValue the elapsed time in StartBackgroundUpdate is huge, so the loop exits at
        /// once unless this is updated before the loop starts.
        /// </summary>
        private DateTime _lastRequestTime = DateTime.MinValue;
        private bool _isMonitoringActive = false;
        private bool _computerOpen;
        private bool _lhmBroken;
        private bool _paused;
        private DateTime _lastCollectUtc = DateTime.MinValue;
        /// <summary>
        /// 2000 ms is also the starting value of BackgroundIntervalMs.
        /// </summary>
        private const int CollectMinIntervalMs = 2000;
        private PerformanceCounter _cpuUtilityCounter;
        private PerformanceCounter _cpuTimeCounter;

        // Queue of LHM work executed on the LHM worker thread.
        private readonly System.Collections.Concurrent.BlockingCollection<System.Action> _lhmWork = new();

        // Hardware snapshot taken from the LHM tree during a collection pass.
        private List<LhmHardwareSnap> _hardwareSnap = null;
        /// <summary>
        /// Volatile so a change from another thread is seen by the loop's next Task.Delay.
        /// </summary>
        public static volatile int BackgroundIntervalMs = CollectMinIntervalMs;
        private static string _wmiCpuName = string.Empty;
        private static string _wmiGpuName = string.Empty;
        private static int _wmiCpuCores;
        private static int _wmiCpuThreads;
        private static bool _wmiHwIdsReady;

        public static HardwareDataCollector Instance
        {
            get
            {
                // Double-checked locking: the outer null test skips the lock once the instance
                // exists, and the inner test stops a second construction by a thread that waited
                // on the lock.
                if (_instance == null) { lock (_lock) { if (_instance == null) _instance = new HardwareDataCollector(); } }
                return _instance;
            }
        }

        /// <summary>
        /// The underlying LHM computer.
        /// </summary>
        public LibreHardwareMonitor.Hardware.Computer Computer => _computer;

        /// <summary>True if the singleton has been constructed (without triggering construction).</summary>
        public static bool HasInstance => _instance != null;

        /// <summary>
        /// Both conditions must hold: the computer was opened and has not been marked broken.
        /// </summary>
        public bool IsLhmAvailable => !_lhmBroken && _computerOpen;

        /// <summary>True when running on the thread that owns LhmWork (_workerThread).</summary>
        private bool IsLhmThread => _workerThread != null && Thread.CurrentThread == _workerThread;

        /// <summary>
        /// Any exception from the dispatcher check is treated as not being on the UI thread.
        /// </summary>
        private static bool OnUiThread()
        {
            try
            {
                return UiDispatcher.TryCheckAccess();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the AMD PBO snapshot on the LHM worker thread.
        /// </summary>
        internal AmdPboSnapshot ReadAmdPbo()
        {
            // The default snapshot is returned when there is no hardware or no node yields a
            // reading.
            AmdPboSnapshot result = new AmdPboSnapshot();
            // result is read after RunOnLhmThread returns, so it carries the lambda's value only
            // if that call waits for the work to finish.
            RunOnLhmThread(() =>
            {
                EnsureOpenLocked();
                Computer c = _computer;
                if (c?.Hardware == null)
                {
                    return;
                }

                bool read = false;
                // The walk visits every node, so the flag limits the read to the first hardware
                // whose TryRead succeeds; that node's result is kept.
                WalkOpenHardware(c.Hardware, hw =>
                {
                    // The walk still visits every node, so this flag skips all nodes after the
                    // first successful TryRead.
                    if (read)
                    {
                        return;
                    }

                    if (AmdPboReader.TryRead(hw, out AmdPboSnapshot snap))
                    {
                        result = snap;
                        read = true;
                    }
                });
            });
            return result;
        }

        /// <summary>
        /// Copies the Ryzen SMU PM table on the LHM worker thread.
        /// </summary>
        public bool TryCopyRyzenPmTable(out uint version, out float[] table)
        {
            // Locals captured by the lambda; they are copied to the out parameters only after the
            // work has run.
            uint ver = 0;
            float[] data = Array.Empty<float>();
            RunOnLhmThread(() =>
            {
                try
                {
                    Computer c = _computer;
                    if (c?.Hardware == null)
                        return;

                    WalkOpenHardware(c.Hardware, hw =>
                    {
                        // Once a table of more than 16 floats is kept, the remaining nodes are
                        // skipped. A shorter copy is not kept and the search goes on.
                        if (data.Length > 16)
                            return;

                        object reader = FindRyzenSmu(hw);
                        if (reader == null)
                            return;

                        uint v = ReadSmuVersion(reader);
                        float[] copy = CopySmuTable(reader, v);
                        if (copy.Length > 16)
                        {
                            ver = v;
                            data = copy;
                        }
                    });
                }
                catch (Exception)
                {
                    // non-fatal
                }
            });
            version = ver;
            table = data;
            // Both a table longer than 16 entries and a nonzero version are needed. With 17 floats
            // and version 0, the out values are still set but the method returns false.
            return data.Length > 16 && ver != 0;
        }

        /// <summary>
        /// Reads the raw PM table as longs on the LHM worker thread.
        /// </summary>
        internal bool TryReadRawPmTable(int longs, out uint version, out long[] raw)
        {
            uint ver = 0;
            long[] data = Array.Empty<long>();
            // Bounds the request, e.g. 0 becomes 1 and 1000 becomes 512.
            longs = Math.Clamp(longs, 1, 512);
            RunOnLhmThread(() =>
            {
                try
                {
                    EnsureOpenLocked();
                    Computer c = _computer;
                    if (c?.Hardware == null)
                        return;

                    WalkOpenHardware(c.Hardware, hw =>
                    {
                        // The first node that yields a non-empty copy wins; later nodes are
                        // skipped.
                        if (data.Length != 0)
                            return;

                        object reader = FindRyzenSmu(hw);
                        if (reader == null)
                            return;

                        uint v = ReadSmuVersion(reader);
                        long[] copy = CopyRawPmTable(reader, v, longs);
                        if (copy.Length != 0)
                        {
                            ver = v;
                            data = copy;
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The failure is reported, and the method then returns false with an empty
                    // array and version 0, unless a table was already kept.
                    CrashProbe.Fail("HardwareDataCollector.TryReadRawPmTable", ex);
                }
            });
            version = ver;
            raw = data;
            return data.Length != 0 && ver != 0;
        }

        /// <summary>
        /// Depth-first recursion that visits each parent before its SubHardware, skipping null
        /// entries.
        /// </summary>
        private static void WalkOpenHardware(IEnumerable<IHardware> list, Action<IHardware> visit)
        {
            if (list == null || visit == null)
            {
                return;
            }

            foreach (IHardware hw in list)
            {
                if (hw == null)
                {
                    continue;
                }

                // A throwing visitor only loses that node; its sub-hardware and siblings are still
                // walked.
                try
                {
                    visit(hw);
                }
                catch (Exception)
                {
                    // non-fatal
                }

                try
                {
                    if (hw.SubHardware != null && hw.SubHardware.Length > 0)
                    {
                        WalkOpenHardware(hw.SubHardware, visit);
                    }
                }
                catch (Exception)
                {
                    // non-fatal
                }
            }
        }

        // Background update loop; runs until monitoring stops, is paused,
        // or no data has been requested for 65 seconds.
        private async void StartBackgroundUpdate()
        {
            _isMonitoringActive = true;
            bool forceFirst = true;
            // Stops on the first check made 65 seconds after the last request. A request at
            // 10:00:00 keeps the loop running until a check at or after 10:01:05.
            while (_isMonitoringActive && !_paused && (DateTime.UtcNow - _lastRequestTime).TotalSeconds < 65)
            {
                // Only the first pass gets true, so that pass is forced.
                TryCollectOnce(forceFirst);
                forceFirst = false;
                // The interval is re-read on every pass, and ConfigureAwait(false) keeps later
                // passes off the caller's context.
                await Task.Delay(BackgroundIntervalMs).ConfigureAwait(false);
            }
            _isMonitoringActive = false;
        }

        /// <summary>
        /// Negative scores are always rejected. A higher score replaces the best, with a null name
        /// stored as empty. An equal score returns true only for the same name, ignoring case: with
        /// best 5/"A", a 5/"a" returns true without changes, and a 5/"B" returns false.
        /// </summary>
        private static bool TakePreferredGpu(string name, int score, ref int bestScore, ref string bestName)
        {
            if (score < 0)
                return false;

            if (score > bestScore)
            {
                bestScore = score;
                bestName = name ?? string.Empty;
                return true;
            }

            if (score == bestScore && string.Equals(name, bestName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }


        private static bool HasHwString(Dictionary<string, object> result, string key)
        {
            // The key counts as present only when its value is a string with some non-whitespace
            // text.
            return result.TryGetValue(key, out object raw) && raw is string text && !string.IsNullOrWhiteSpace(text);
        }

        private static bool TryToDouble(object value, out double number)
        {
            if (value is double d) { number = d; return true; }
            if (value is float f) { number = f; return true; }
            if (value is int i) { number = i; return true; }
            // Other types are round-tripped through invariant text, so a long 7 or the string
            // "3.5" parses. "3,5" fails because the Float style has no thousands separator.
            return double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number);
        }


        public async Task<string> WaitForLatestDataAsync(TimeSpan timeout)
        {
            // Polls every 100 ms against local clock time until a non-empty snapshot appears or
            // the timeout passes.
            var startTime = DateTime.Now;
            while ((DateTime.Now - startTime) < timeout)
            {
                if (_latestJson != null && _latestJson != "{}")
                {
                    return _latestJson;
                }
                await Task.Delay(100).ConfigureAwait(false);
            }
            // On timeout the current value is returned, which may still be the "{}" sentinel.
            return _latestJson ?? "{}";
        }
    }
}
