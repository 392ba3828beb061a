using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;

namespace lanneren.Core
{
    /// <summary>
    /// The collecting half: the LHM worker thread all LHM calls run on, opening the computer, one
    /// collection pass (tree snapshot and the JSON summary), the request/idle/pause switches of
    /// the background loop, and the Ryzen SMU table copies.
    /// </summary>
    public partial class HardwareDataCollector
    {
        private const int LhmWaitMs = 15000;
        private readonly object _snapLock = new object();

        private HardwareDataCollector()
        {
        }

        /// <summary>
        /// Runs the action on the LHM worker thread (started on first use) and waits for it. On
        /// that thread it runs inline. An action still queued after the wait runs later, unwaited.
        /// </summary>
        private void RunOnLhmThread(Action action)
        {
            if (IsLhmThread)
            {
                action();
                return;
            }
            lock (_lock)
            {
                if (_workerThread == null)
                {
                    _running = true;
                    _workerThread = new Thread(WorkerLoop) { IsBackground = true, Name = "LHM" };
                    _workerThread.Start();
                }
            }
            using var done = new ManualResetEventSlim(false);
            _lhmWork.Add(() =>
            {
                try { action(); }
                catch (Exception ex) { CrashProbe.Fail("HardwareDataCollector.RunOnLhmThread", ex); }
                finally { try { done.Set(); } catch (ObjectDisposedException) { } }
            });
            done.Wait(LhmWaitMs);
        }

        private void WorkerLoop()
        {
            foreach (Action work in _lhmWork.GetConsumingEnumerable())
            {
                if (!_running) break;
                work();
            }
        }

        /// <summary>Opens the LHM computer once; a failure marks LHM broken until Reopen.</summary>
        private void EnsureOpenLocked()
        {
            if (_computerOpen || _lhmBroken) return;
            try
            {
                _computer = new Computer
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMemoryEnabled = true,
                    IsMotherboardEnabled = true,
                    IsControllerEnabled = true,
                    IsStorageEnabled = true,
                };
                _computer.Open();
                _computerOpen = true;
            }
            catch (Exception ex)
            {
                _lhmBroken = true;
                CrashProbe.Fail("HardwareDataCollector.EnsureOpen", ex);
            }
        }

        public void EnsureOpen() => RunOnLhmThread(EnsureOpenLocked);

        /// <summary>Closes the computer and clears the broken mark, so the next open starts over.</summary>
        public void Reopen()
        {
            RunOnLhmThread(() =>
            {
                try { _computer?.Close(); } catch (Exception) { }
                _computer = null;
                _computerOpen = false;
                _lhmBroken = false;
            });
        }

        /// <summary>
        /// One collection pass: updates every device, captures the tree and the JSON summary. Unless
        /// forced, a pass within CollectMinIntervalMs of the last one is skipped.
        /// </summary>
        public void TryCollectOnce(bool force)
        {
            if (!force && (DateTime.UtcNow - _lastCollectUtc).TotalMilliseconds < CollectMinIntervalMs) return;
            _lastCollectUtc = DateTime.UtcNow;
            RunOnLhmThread(() =>
            {
                EnsureOpenLocked();
                Computer c = _computer;
                if (!IsLhmAvailable || c?.Hardware == null) return;
                WalkOpenHardware(c.Hardware, hw => { NvidiaPowerFeed.BeforeUpdate(hw); hw.Update(); NvidiaPowerFeed.AfterUpdate(hw); });
                List<LhmHardwareSnap> snap = HardwareSnapshot.Capture(c.Hardware);
                lock (_snapLock) _hardwareSnap = snap;
                _latestJson = BuildJson(snap);
            });
        }

        /// <summary>A fresh pass for a one-off read; from the UI thread it runs in the background.</summary>
        public void CollectNowForRead()
        {
            _lastRequestTime = DateTime.UtcNow;
            if (OnUiThread())
            {
                Task.Run(() => TryCollectOnce(false));
                return;
            }
            TryCollectOnce(false);
        }

        /// <summary>A copy of the last captured tree (empty before the first pass).</summary>
        public IReadOnlyList<LhmHardwareSnap> GetHardwareSnapshot()
        {
            lock (_snapLock) return HardwareSnapshot.Clone(_hardwareSnap);
        }

        /// <summary>A reader wants data: the background loop runs (or keeps running) for 65 s more.</summary>
        public void NotifyRequest()
        {
            _lastRequestTime = DateTime.UtcNow;
            if (!_isMonitoringActive && !_paused) StartBackgroundUpdate();
        }

        /// <summary>Nobody is reading: the background loop ends after its current pass.</summary>
        public void MarkIdle() => _lastRequestTime = DateTime.MinValue;

        public void SetPaused(bool paused) => _paused = paused;

        /// <summary>A live view opened (true) or closed (false): keeps the background loop running or lets it end.</summary>
        public void SetSensorFeedActive(bool active)
        {
            if (active) NotifyRequest();
            else MarkIdle();
        }

        /// <summary>A forced pass in the background, so a view that just opened gets data at once.</summary>
        public void RequestImmediateHardwareCollect()
        {
            _lastRequestTime = DateTime.UtcNow;
            Task.Run(() => TryCollectOnce(true));
        }

        /// <summary>Frees the performance counters while the app sits idle in the tray.</summary>
        public void ReleaseIdleResources()
        {
            try { _cpuUtilityCounter?.Dispose(); } catch (Exception) { }
            try { _cpuTimeCounter?.Dispose(); } catch (Exception) { }
            _cpuUtilityCounter = null;
            _cpuTimeCounter = null;
        }

        /// <summary>The CPU and preferred GPU names, core counts, temperatures and loads as JSON.</summary>
        private string BuildJson(List<LhmHardwareSnap> snap)
        {
            var result = new Dictionary<string, object>();
            int bestGpu = -1;
            string gpuName = string.Empty;
            HardwareSnapshot.Walk(snap, hw =>
            {
                if (hw.Type == HardwareType.Cpu)
                {
                    if (!HasHwString(result, "cpuName")) result["cpuName"] = hw.Name;
                    foreach (LhmSensorSnap s in hw.Sensors)
                    {
                        if (s.Value == null) continue;
                        if (s.SensorType == SensorType.Load && s.Name == "CPU Total") result["cpuLoad"] = s.Value.Value;
                        else if (s.SensorType == SensorType.Temperature && !result.ContainsKey("cpuTemp")) result["cpuTemp"] = s.Value.Value;
                    }
                }
                int score = hw.Type switch { HardwareType.GpuNvidia => 3, HardwareType.GpuAmd => 2, HardwareType.GpuIntel => 1, _ => -1 };
                if (!TakePreferredGpu(hw.Name, score, ref bestGpu, ref gpuName)) return;
                foreach (LhmSensorSnap s in hw.Sensors)
                {
                    if (s.Value == null) continue;
                    if (s.SensorType == SensorType.Load && s.Name == "GPU Core") result["gpuLoad"] = s.Value.Value;
                    else if (s.SensorType == SensorType.Temperature && s.Name == "GPU Core") result["gpuTemp"] = s.Value.Value;
                }
            });
            LoadWmiHwIds();
            if (!HasHwString(result, "cpuName") && _wmiCpuName.Length > 0) result["cpuName"] = _wmiCpuName;
            result["gpuName"] = gpuName.Length > 0 ? gpuName : _wmiGpuName;
            if (_wmiCpuCores > 0) result["cpuCores"] = _wmiCpuCores;
            if (_wmiCpuThreads > 0) result["cpuThreads"] = _wmiCpuThreads;
            if (!result.ContainsKey("cpuLoad") && OperatingSystem.IsWindows())
            {
                try
                {
                    _cpuUtilityCounter ??= new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
                    result["cpuLoad"] = Math.Min(100f, _cpuUtilityCounter.NextValue());
                }
                catch (Exception) { }
            }
            foreach (string key in new[] { "cpuLoad", "cpuTemp", "gpuLoad", "gpuTemp" })
                if (result.TryGetValue(key, out object raw) && TryToDouble(raw, out double number)) result[key] = Math.Round(number, 1);
            return JsonSerializer.Serialize(result);
        }

        /// <summary>The CPU and GPU names and core counts from WMI, read once.</summary>
        private static void LoadWmiHwIds()
        {
            if (_wmiHwIdsReady || !OperatingSystem.IsWindows()) return;
            _wmiHwIdsReady = true;
            try
            {
                using (var cpu = new System.Management.ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
                    foreach (var o in cpu.Get())
                    {
                        _wmiCpuName = (o["Name"]?.ToString() ?? string.Empty).Trim();
                        _wmiCpuCores = Convert.ToInt32(o["NumberOfCores"] ?? 0);
                        _wmiCpuThreads = Convert.ToInt32(o["NumberOfLogicalProcessors"] ?? 0);
                        break;
                    }
                using (var gpu = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (var o in gpu.Get())
                    {
                        _wmiGpuName = (o["Name"]?.ToString() ?? string.Empty).Trim();
                        break;
                    }
            }
            catch (Exception) { }
        }

        /// <summary>The Ryzen SMU object LHM keeps on an AMD CPU node, or null.</summary>
        private static object FindRyzenSmu(IHardware hw)
        {
            if (hw == null || hw.HardwareType != HardwareType.Cpu) return null;
            for (Type t = hw.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField("_smu", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(hw);
            }
            return null;
        }

        private static uint ReadSmuVersion(object smu)
        {
            object v = smu.GetType().GetMethod("GetPmTableVersion", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(smu, null);
            return v is uint u ? u : 0;
        }

        private static float[] CopySmuTable(object smu, uint version)
        {
            if (version == 0) return Array.Empty<float>();
            object t = smu.GetType().GetMethod("GetPmTable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(smu, null);
            return t is float[] table ? (float[])table.Clone() : Array.Empty<float>();
        }

        /// <summary>The PM table's raw bits, two floats to a long, at most the given count.</summary>
        private static long[] CopyRawPmTable(object smu, uint version, int longs)
        {
            float[] table = CopySmuTable(smu, version);
            int count = Math.Min(longs, table.Length / 2);
            var raw = new long[count];
            for (int i = 0; i < count; i++)
                raw[i] = (uint)BitConverter.SingleToInt32Bits(table[2 * i]) | ((long)BitConverter.SingleToInt32Bits(table[2 * i + 1]) << 32);
            return raw;
        }
    }
}
