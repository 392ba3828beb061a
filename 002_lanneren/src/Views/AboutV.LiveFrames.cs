/*
 * Factories for the closures behind the About view's hardware, device and driver lists, plus the
 * periodic live-sensor refresh. RefreshAboutLiveAsync collects a hardware snapshot on a pool
 * thread, turns it into an AboutLiveFrame, and sends the frame back to the dispatcher. On the
 * dispatcher the frame is applied only if the view is still shown, not paused, and _leaveEpoch has
 * not moved since the frame was queued. LiveFrameCollector takes one hardware snapshot per Collect
 * call and accumulates values into a single frame, using priority fields so the best-ranked CPU
 * load and clock sensors win. The filter and handler factories capture their inputs, so each
 * closure keeps its own state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Services.Hardware;

namespace lanneren.Views
{
    public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
    {
        private static Func<ManagementObject, HardwareInfoGroup?> VolumeGroupFactory(bool pl) => obj =>
        {
            // Objects whose DriveType is not 3 yield null, which lets the caller skip them.
            if (WmiUlong(obj, "DriveType") != 3ul) return null;
            // The title is DeviceID and VolumeName joined and trimmed, so an unlabeled volume
            // gives just its device id. That text and a localized fallback go to
            // DisplayOrFallback.
            HardwareInfoGroup group = NewInfoGroup(
                DisplayOrFallback((WmiStr(obj, "DeviceID") + " " + WmiStr(obj, "VolumeName")).Trim(), pl ? "Wolumin" : "Volume"),
                "Volume");
            AddInfoRow(group, pl ? "Rozmiar" : "Size", FormatGb(WmiUlong(obj, "Size")));
            AddInfoRow(group, pl ? "Wolne" : "Free", FormatGb(WmiUlong(obj, "FreeSpace")));
            return group;
        };

        /// <summary>
        /// The filter text is stored before the refill, and the list is rebuilt from the full set
        /// each time. Narrowing the text therefore never works on an already-filtered result.
        /// </summary>
        private Action<string> DeviceFilterHandler(StackPanel list, List<DeviceInventory.DeviceEntry> all) => text =>
        {
            _deviceFilter = text;
            FillDeviceGroups(list, all);
        };

        private async Task RefreshAboutLiveAsync(CancellationToken token)
        {
            // This cheap check runs before any work is sent to the thread pool.
            if (token.IsCancellationRequested || _aboutLivePaused || !IsAboutActivelyShown()) return;
            AboutLiveFrame? frame = null;
            try
            {
                // Cancellation and pause are re-checked between each collector call. A pause
                // requested mid-collection then stops the remaining steps.
                await Task.Run(() =>
                {
                    if (token.IsCancellationRequested || _aboutLivePaused) return;
                    HardwareDataCollector.Instance.EnsureOpen();
                    if (token.IsCancellationRequested || _aboutLivePaused) return;
                    HardwareDataCollector.Instance.TryCollectOnce(true);
                    if (token.IsCancellationRequested || _aboutLivePaused) return;
                    IReadOnlyList<LhmHardwareSnap> snapshot = HardwareDataCollector.Instance.GetHardwareSnapshot();
                    // If the snapshot is empty, frame stays null and nothing is queued for the UI.
                    if (snapshot.Count > 0) frame = BuildLiveFrame(snapshot, GetWindowsCpuLoad());
                }, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled refresh ends quietly with no frame.
                return;
            }
            if (token.IsCancellationRequested || _aboutLivePaused || frame == null) return;
            // The epoch is captured before queuing. A change to _leaveEpoch before the dispatcher
            // runs the lambda marks this frame as stale.
            int epochAtEnqueue = Volatile.Read(ref _leaveEpoch);
            // After ConfigureAwait(false) this code may run on a pool thread, so applying the
            // frame must be marshalled to the UI dispatcher.
            DispatcherQueue.TryEnqueue(() =>
            {
                // The view state can change between queuing and execution, so it is checked again
                // on the UI thread.
                if (epochAtEnqueue != Volatile.Read(ref _leaveEpoch)) return;
                if (_aboutLivePaused || !IsAboutActivelyShown()) return;
                ApplyLiveFrame(frame);
            });
        }

        /// <summary>
        /// The collector holds running state across several Collect calls for one frame, and frame
        /// must be set before the first call.
        /// </summary>
        private sealed class LiveFrameCollector
        {
            public AboutLiveFrame frame = null!;
            /// <summary>
            /// Priorities start at 0, so a sensor must rank above 0 to be taken. On equal rank, the
            /// first sensor seen is kept.
            /// </summary>
            public int cpuLoadPriority;
            public float cpuLoad;
            public int cpuClockPriority;
            public LhmHardwareSnap? preferredGpu;
            public float gpuCore;
            public float gpuMem;
            public float cl;
            public float rcdrd;
            public float rp;
            public float ras;

            public void Collect(LhmHardwareSnap hw)
            {
                foreach (LhmSensorSnap s in hw.Sensors)
                {
                    // Every sensor of every hardware item is recorded under the key
                    // "hardwareId/SensorType/Name". Sensors with no value are included here.
                    frame.Sensors.Add(new SensorLiveReading(
                        hw.Id + "/" + s.SensorType.ToString() + "/" + s.Name,
                        s.SensorType, s.Value, s.Min, s.Max, s.Name ?? ""));
                }

                if (hw.Type == HardwareType.Cpu)
                {
                    // ??= keeps the first CPU's name when several CPU items are collected.
                    frame.CpuName ??= hw.Name;
                    foreach (LhmSensorSnap s in hw.Sensors)
                    {
                        if (!s.Value.HasValue) continue;
                        if (s.SensorType == SensorType.Load)
                        {
                            int priority = GetCpuLoadPriority(s.Name);
                            if (priority > cpuLoadPriority)
                            {
                                cpuLoadPriority = priority;
                                cpuLoad = s.Value.Value;
                            }
                        }
                        // Only clock readings above 80 compete. The winner is formatted without
                        // decimals, e.g. 4312.6 becomes "4313 MHz".
                        if (s.SensorType == SensorType.Clock && s.Value.Value > 80f)
                        {
                            int priority = GetCpuClockPriority(s.Name);
                            if (priority > cpuClockPriority)
                            {
                                cpuClockPriority = priority;
                                frame.CpuClock = s.Value.Value.ToString("0", CultureInfo.InvariantCulture) + " MHz";
                            }
                        }
                    }
                }

                // Reference equality means only the same snapshot object counts as the preferred
                // GPU, not an equal copy.
                if (preferredGpu != null && ReferenceEquals(hw, preferredGpu))
                {
                    frame.GpuName = hw.Name;
                    // The temperature and clock values are written straight into the frame's
                    // fields through ref.
                    ReadGpuSensors(hw, ref gpuCore, ref gpuMem, ref frame.GpuTemp, ref frame.GpuCoreClock, ref frame.GpuMemClock);
                }

                if (hw.Type == HardwareType.Memory)
                {
                    foreach (LhmSensorSnap s in hw.Sensors)
                    {
                        if (!s.Value.HasValue) continue;
                        float v = s.Value.Value;
                        // Name matches are case-insensitive substrings. If several sensors match,
                        // the last one overwrites earlier values.
                        if (s.SensorType == SensorType.Load && s.Name.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0)
                            frame.RamLoad = v;
                        if (s.SensorType == SensorType.Data && s.Name.IndexOf("used", StringComparison.OrdinalIgnoreCase) >= 0)
                            frame.RamUsed = v;
                        if (s.SensorType == SensorType.Data && s.Name.IndexOf("available", StringComparison.OrdinalIgnoreCase) >= 0)
                            frame.RamAvail = v;
                        if ((s.SensorType == SensorType.Clock || s.SensorType == SensorType.Frequency) && v > 80f)
                        {
                            float mhz = HardwareMonitorDisplay.EffectiveRamMhz(v, s.Name);
                            // The highest effective RAM frequency across all matching sensors is
                            // kept.
                            if (mhz > frame.RamLiveMhz) frame.RamLiveMhz = mhz;
                        }
                        if (s.SensorType == SensorType.Timing)
                        {
                            string n = s.Name ?? "";
                            // tRCD and tRCDRD both feed rcdrd, so whichever appears later wins.
                            if (n.Equals("tCL", StringComparison.OrdinalIgnoreCase)) cl = v;
                            else if (n.Equals("tRCDRD", StringComparison.OrdinalIgnoreCase) || n.Equals("tRCD", StringComparison.OrdinalIgnoreCase)) rcdrd = v;
                            else if (n.Equals("tRP", StringComparison.OrdinalIgnoreCase)) rp = v;
                            else if (n.Equals("tRAS", StringComparison.OrdinalIgnoreCase)) ras = v;
                        }
                    }
                }

                // This runs for every hardware item, not only Memory.
                CollectRamTemperatureSensor(hw, frame.RamTemps);
            }
        }

        /// <summary>
        /// An empty filter matches every device. Otherwise it is a case-insensitive substring test
        /// on name, class or manufacturer.
        /// </summary>
        private static Func<DeviceInventory.DeviceEntry, bool> DeviceFilter(string f) =>
            d => f.Length == 0
                || d.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
                || d.ClassName.Contains(f, StringComparison.OrdinalIgnoreCase)
                || d.Manufacturer.Contains(f, StringComparison.OrdinalIgnoreCase);

        private static Func<DimmTempReading, bool> DimmNumberIs(int number) => r => r.Number == number;

        private static Func<DimmTempReading, bool> DimmInSlot(RamSlotDisplay slot) => r => SlotMatchesDimm(slot, r.Number);

        /// <summary>
        /// A key falls back from Id to Name to an empty string.
        /// </summary>
        private static Action<LhmHardwareSnap> HardwareKeyCollector(List<string> incoming) =>
            hw => incoming.Add(hw.Id ?? hw.Name ?? "");

        private static Func<string, string> CountLabel(Dictionary<string, int> counts) => item =>
        {
            // Items counted once keep their bare name. A count of 3 gives "item  (x3)".
            if (counts[item] <= 1) return item;
            return item + "  (x" + counts[item].ToString() + ")";
        };

        /// <summary>
        /// A device matches by name. If the driver has a hardware id, membership in the device's
        /// HardwareIds also counts.
        /// </summary>
        private static Func<DeviceInventory.DeviceEntry, bool> DeviceForDriver(DeviceInventory.DriverEntry d) =>
            x => x.Name.Equals(d.Device, StringComparison.OrdinalIgnoreCase)
                || (d.HardwareId.Length > 0 && x.HardwareIds.Contains(d.HardwareId, StringComparer.OrdinalIgnoreCase));

        private static Func<DeviceInventory.DeviceEntry, bool> DeviceForUpdate(DriverUpdates.WuDriver w) =>
            x => x.HardwareIds.Contains(w.HardwareId, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// ConfigureAwait(true) keeps the install continuation on the UI context.
        /// </summary>
        private RoutedEventHandler InstallUpdateHandler(DriverUpdates.WuDriver w) =>
            async (_, _) => await InstallWindowsUpdateAsync(w).ConfigureAwait(true);

        private Action<string> DriverFilterHandler(StackPanel list, List<DeviceInventory.DriverEntry> all) => text =>
        {
            _driverFilter = text;
            FillDriverGroups(list, all);
        };

        private static Func<DeviceInventory.DriverEntry, bool> DriverFilter(string f) =>
            d => f.Length == 0
                || d.Device.Contains(f, StringComparison.OrdinalIgnoreCase)
                || d.Provider.Contains(f, StringComparison.OrdinalIgnoreCase)
                || d.Version.Contains(f, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A clipboard failure is logged, not thrown, so the click handler cannot crash the view.
        /// </summary>
        private static RoutedEventHandler CopyIdHandler(string id) => (_, _) =>
        {
            try
            {
                var package = new DataPackage();
                package.SetText(id);
                Clipboard.SetContent(package);
            }
            catch (Exception ex)
            {
                PcInfoLog.Add("ui", "Schowek: " + ex.Message, true);
            }
        };

        private static TextChangedEventHandler FilterTextChangedHandler(TextBox box, Action<string> changed) =>
            (_, _) => changed(box.Text);

        /// <summary>
        /// open is captured by the closure and flipped on each click. The parameter only sets the
        /// initial state.
        /// </summary>
        private static RoutedEventHandler GroupToggleHandler(bool open, FrameworkElement body, Button toggle) => (_, _) =>
        {
            open = !open;
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // The English text is the fallback when the language key is missing.
            toggle.Content = LangExtension.Get(open ? "pc_group_hide" : "pc_group_show", open ? "Hide" : "Show");
        };

        private static TappedEventHandler TappedHandler(Action click) => (_, _) => click();

        /// <summary>
        /// async void fits fire-and-forget UI use. The banner refresh waits until the prompt
        /// completes and runs on the UI context.
        /// </summary>
        private async void PromptPawnIoInstall()
        {
            await PawnIoInstaller.PromptNowAsync(lanneren.Properties.Langs.lang.PawnIO_NotInstalled_Message).ConfigureAwait(true);
            RefreshPawnIoBanner();
        }
    }
}
