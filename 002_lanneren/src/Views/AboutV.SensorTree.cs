/*
 * Builds the About view's hardware sensor tree and keeps it current, and formats the RAM, GPU,
 * CPU-temperature, PawnIO and system-spec texts shown next to it. Sensor snapshots become a tree
 * of nodes. Each leaf is registered in _sensorNodes under a stable key made of hardware id, sensor
 * type and name, so later live readings update leaves in place instead of rebuilding the tree. RAM
 * figures come from OS memory info first, then from sensor values, then from the parsed module
 * strings. Raw spec strings use "NULL" for missing values and ';' or '|' as separators, and the
 * static helpers turn them into display text. PawnIO install status drives a banner. Once PawnIO
 * is installed, the collector is reopened and the tree and temperature-source list are rebuilt.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Services.Hardware;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using WinRT.Interop;
using lanneren.Properties;
using Langs = lanneren.Properties.Langs;

namespace lanneren.Views
{
    public sealed partial class AboutV
    {
        /// <summary>
        /// Swaps in a tree whose roots and leaf map were already built, for example by
        /// BuildSensorTreeRoots. The lookup map and the root collection are both replaced, so the
        /// two stay in step.
        /// </summary>
        private void BindPrebuiltSensorTree(List<HardwareMonitorNode> roots, Dictionary<string, HardwareMonitorNode> nodes)
        {
            // Layout is suspended for the bulk clear and add. The finally block resumes it even if
            // filtering throws, so the tree is never left suspended.
            HardwareMonitorNode.SuspendTreeLayout();
            try
            {
                // Clearing first drops keys from the previous tree, so RefreshSensorTreeValues
                // cannot write into nodes that are no longer displayed.
                _sensorNodes.Clear();
                foreach (var kv in nodes)
                    _sensorNodes[kv.Key] = kv.Value;

                SensorTreeRoots.Clear();
                foreach (var root in roots)
                    SensorTreeRoots.Add(root);

                // The filter runs after every root is in place and before layout resumes, so the
                // filtered view is laid out once.
                ApplySensorTreeFilter();
            }
            finally
            {
                HardwareMonitorNode.ResumeTreeLayout();
            }

            // The loading indicator is hidden only when at least one root arrived; an empty result
            // leaves it showing.
            if (SensorTreeLoading != null && roots.Count > 0)
                SensorTreeLoading.Visibility = Visibility.Collapsed;
        }

        private void RebuildSensorTree(IEnumerable<LhmHardwareSnap> hardware)
        {
            BindSensorTree(hardware);
        }

        /// <summary>
        /// Creates one root per top-level hardware item and fills nodes with every leaf as a side
        /// effect. The preferred GPU is picked once here and passed down the recursion.
        /// </summary>
        private List<HardwareMonitorNode> BuildSensorTreeRoots(
            IEnumerable<LhmHardwareSnap> hardware,
            Dictionary<string, HardwareMonitorNode> nodes)
        {
            var roots = new List<HardwareMonitorNode>();
            var preferredGpu = HardwareMonitorDisplay.PickPreferredGpu(hardware);
            foreach (var hw in hardware)
                roots.Add(BuildNode(hw, preferredGpu, nodes));
            return roots;
        }

        private void ApplyRamTimingsText(string text)
        {
            // The property is stored even when the control is absent, because UpdateRamSubtitle
            // reads RamPrimaryTimings.
            RamPrimaryTimings = text ?? "";

            if (Ram_timings == null) return;

            // Empty timings collapse the control instead of showing a blank line.
            if (string.IsNullOrEmpty(text))
            {
                Ram_timings.Text = "";
                Ram_timings.Visibility = Visibility.Collapsed;
                return;
            }

            Ram_timings.Text = text;
            Ram_timings.Visibility = Visibility.Visible;
        }

        private void ApplyRamCapacityAndUsage(string moduleBlob)
        {
            // Installed size starts from the module list. A larger OS total replaces it: modules
            // "8 GB;8 GB" give 16, and an OS total of 15.9 leaves 16, shown as "16 GB".
            double installedGb = SumRamModulesGb(moduleBlob);
            if (OsMemoryInfo.TryRead(out var osTotal, out var osAvail, out var osUsed))
            {
                if (osTotal > installedGb)
                    installedGb = osTotal;
                SetRamUsageTexts(osUsed, osAvail, osTotal);
            }
            else if (installedGb > 0)
            {
                RamTotal = FormatRamGb(installedGb);
            }

            // Capacity is shown only when some positive size was found; otherwise the control
            // keeps its previous state.
            if (Ram_capacity != null && installedGb > 0)
            {
                Ram_capacity.Text = FormatRamGb(installedGb);
                Ram_capacity.Visibility = Visibility.Visible;
            }
        }

        private void ApplyLiveRamUsage(float? ramUsed, float? ramAvail, float ramLoad)
        {
            // Uses a three-step fallback, and the first source that works wins. OS memory info
            // comes first.
            if (OsMemoryInfo.TryRead(out var total, out var avail, out var used))
            {
                SetRamUsageTexts(used, avail, total);
                return;
            }

            // With sensor values only, the total is derived: 10.2 used + 5.8 available gives 16.0
            // total and 63.75 percent.
            if (ramUsed.HasValue && ramAvail.HasValue)
            {
                double combined = ramUsed.Value + ramAvail.Value;
                SetRamUsageTexts(ramUsed.Value, ramAvail.Value, combined);
                return;
            }

            // As a last resort only the percentage is set; a zero load changes nothing.
            if (ramLoad > 0f)
                RamUsagePercent = ClampPercent(ramLoad);
        }

        private void SetRamUsageTexts(double usedGb, double availGb, double totalGb)
        {
            // A non-positive total returns before any property is written, which also avoids
            // dividing by zero below.
            if (totalGb <= 0) return;

            RamTotal = FormatRamGb(totalGb);
            // This text pairs used with available, not with total: 6.4 used and 9.6 available give
            // "6.4 / 9.6 GB".
            DeclaredMemoryText = usedGb.ToString("0.0", CultureInfo.InvariantCulture) + " / " +
                                 availGb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            RamUsageUsedText = usedGb.ToString("0.0", CultureInfo.InvariantCulture);
            RamUsageRestText = " / " + FormatRamGb(totalGb);
            // With 6.4 used of 16 total this gives "6.4 / 16.0 GB", RamUsageRestText " / 16 GB"
            // and 40 percent.
            RamUsageText = usedGb.ToString("0.0", CultureInfo.InvariantCulture) + " / " + totalGb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            RamUsagePercent = ClampPercent(usedGb / totalGb * 100d);
        }

        private void UpdateRamSubtitle()
        {
            var mhz = RamCurrentMhz ?? "";
            var tim = RamPrimaryTimings ?? "";

            // "-" counts as missing, like blank. Missing timings leave only the clock, even if
            // that is itself "" or "-".
            if (string.IsNullOrWhiteSpace(tim) || tim == "-")
            {
                RamSubtitle = mhz;
                return;
            }

            if (string.IsNullOrWhiteSpace(mhz) || mhz == "-")
            {
                RamSubtitle = tim;
                return;
            }

            // Two spaces separate the parts: "3200 MHz" and "16-18-18-38" give "3200 MHz
            // 16-18-18-38".
            RamSubtitle = mhz + "  " + tim;
        }

        private static string FormatRamGb(double gb)
        {
            var rounded = Math.Round(gb);
            // Values within 0.15 of a whole number print without decimals: 15.9 gives "16 GB",
            // 15.8 gives "15.8 GB" and 7.5 gives "7.5 GB".
            if (Math.Abs(gb - rounded) < 0.15)
                return rounded.ToString("0", CultureInfo.InvariantCulture) + " GB";
            return gb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// Adds the leading number of each ';'-separated item, so "8 GB; 16GB" gives 24. An item
        /// that does not start with a digit, comma or dot adds nothing.
        /// </summary>
        private static double SumRamModulesGb(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw == "NULL")
                return 0;

            var items = raw.Split(';', StringSplitOptions.RemoveEmptyEntries);
            double sum = 0;
            foreach (var item in items)
            {
                var trimmed = item.Trim();
                var i = 0;
                while (i < trimmed.Length && (char.IsDigit(trimmed[i]) || trimmed[i] == ',' || trimmed[i] == '.'))
                    i++;

                // A comma is read as a decimal point, so "8,5 GB" adds 8.5. A run that still fails
                // to parse is skipped.
                if (i > 0 && double.TryParse(trimmed.Substring(0, i).Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var part))
                    sum += part;
            }
            return sum;
        }

        private void ApplyRamVoltageValue(float? live)
        {
            // A missing reading leaves the control's earlier text as it is.
            if (!live.HasValue || Ram_voltage == null) return;
            // Three decimals are used, so 1.35 shows as "1.350 V".
            Ram_voltage.Text = live.Value.ToString("0.000", CultureInfo.InvariantCulture) + " V";
            Ram_voltage.Visibility = Visibility.Visible;
        }

        private static string FormatRamVoltageSpec(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw == "NULL")
                return "";

            var items = raw.Split(';', StringSplitOptions.RemoveEmptyEntries);
            float best = 0;
            foreach (var item in items)
            {
                // Unit suffixes are stripped before parsing. The case-insensitive "V" replace also
                // removes a lowercase "v".
                var token = item.Trim()
                    .Replace("mV", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("mv", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("V", "", StringComparison.OrdinalIgnoreCase)
                    .Trim();
                // Invariant culture is tried first. Current culture then catches forms such as
                // "1,35" where the comma is the decimal separator.
                if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    || float.TryParse(token, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                {
                    // Values above 20 are treated as millivolts: "1350 mV" becomes 1.35. The
                    // highest value across all modules is kept.
                    if (v > 20f)
                        v /= 1000f;

                    if (v > best)
                        best = v;
                }
            }

            // If nothing parsed to at least 0.5 V, the raw items are shown as a bullet list with
            // repeats compressed.
            if (best < 0.5f)
                return FormatSemicolonList(raw, null, true);

            var voltLabel = best.ToString("0.00", CultureInfo.InvariantCulture) + " V";
            // The " (SPD)" tag is added when the resolver treats the voltage as a JEDEC default.
            if (DramVoltageResolver.IsJedecDefault(best))
                voltLabel += " (SPD)";

            return voltLabel;
        }

        private void ApplyLiveRamMhz(float liveMhz)
        {
            string? liveLabel = liveMhz > 0f
                ? liveMhz.ToString("0", CultureInfo.InvariantCulture) + " MHz"
                : RamCurrentMhz;

            // Only a positive reading updates RamCurrentMhz and the slots; zero or a negative
            // value leaves both unchanged.
            if (liveMhz > 0f)
                RamCurrentMhz = liveLabel;

            foreach (var slot in RamSlots)
            {
                // Empty slots keep their own text, and each installed slot gets the same live
                // label, such as "3200 MHz".
                if (!slot.IsInstalled || liveMhz <= 0f) continue;
                slot.DisplayMhz = liveLabel;
            }
        }

        private void PulseIfChanged(TextBlock target, string value)
        {
            if (target == null || string.IsNullOrWhiteSpace(value))
                return;

            // Each target keeps its own last value. Any target other than the CPU and GPU clock
            // texts shares the RAM cache.
            string? cache = target == CpuClockLiveText ? _pulsedCpuClock :
                            target == GpuClockLiveText ? _pulsedGpuClock :
                            _pulsedRamClock;
            // An unchanged value gives no animation. An empty value returns before the cache is
            // touched, so the next real value always pulses.
            if (cache == value)
                return;

            if (target == CpuClockLiveText)
                _pulsedCpuClock = value;
            else if (target == GpuClockLiveText)
                _pulsedGpuClock = value;
            else
                _pulsedRamClock = value;

            // The opacity fades from 0.4 to 1.0 over 280 ms, once per change.
            var anim = new DoubleAnimation
            {
                From = 0.4,
                To = 1.0,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(280))
            };
            var story = new Storyboard();
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, "Opacity");
            story.Children.Add(anim);
            story.Begin();
        }

        /// <summary>
        /// Recursively builds a hardware node, its sensor categories and its leaves, then its child
        /// hardware, then NVML extras. The UI language decides whether category names are Polish
        /// ("pl" prefix).
        /// </summary>
        private HardwareMonitorNode BuildNode(
            LhmHardwareSnap hw,
            LhmHardwareSnap? preferredGpu,
            Dictionary<string, HardwareMonitorNode> nodes)
        {
            var pl = Application.Current is App ap &&
                     (ap.language ?? "").StartsWith("pl", StringComparison.OrdinalIgnoreCase);

            var hwIcon = HardwareMonitorDisplay.HardwareIconKey(hw.Type);
            var hwNode = new HardwareMonitorNode
            {
                Name = hw.Name,
                NodeKey = hw.Id,
                IconKey = hwIcon,
                AccentBrush = HardwareMonitorDisplay.AccentFor(hwIcon),
                IsExpanded = true
            };

            // Categories are ordered by CategorySort and sensors by name ignoring case, so the
            // order stays the same across rebuilds.
            foreach (var grp in hw.Sensors
                .GroupBy(HardwareMonitorDisplay.CategoryKey)
                .OrderBy(g => HardwareMonitorDisplay.CategorySort(g.Key)))
            {
                var catNode = new HardwareMonitorNode
                {
                    Name = HardwareMonitorDisplay.CategoryName(grp.Key, pl),
                    IsCategory = true,
                    NodeKey = hwNode.NodeKey + "/" + grp.Key,
                    IconKey = grp.Key,
                    AccentBrush = HardwareMonitorDisplay.AccentFor(grp.Key),
                    IsExpanded = true
                };

                foreach (var s in grp.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // The leaf key is "hardwareId/sensorType/name". Two sensors with the same key
                    // overwrite each other in nodes, so only the last one gets live updates.
                    var stableKey = hw.Id + "/" + s.SensorType + "/" + s.Name;
                    var leaf = new HardwareMonitorNode
                    {
                        Name = HardwareMonitorDisplay.SensorTitle(s),
                        IsSensor = true,
                        StableSensorKey = stableKey,
                        IconKey = HardwareMonitorDisplay.SensorIconKey(s)
                    };
                    // The snapshot value is applied at once, so a leaf shows data before the first
                    // live refresh.
                    leaf.ApplyReading(s);
                    catNode.Children.Add(leaf);
                    nodes[stableKey] = leaf;
                }

                hwNode.Children.Add(catNode);
            }

            // Child hardware is built with the same nodes map and preferred GPU, so their leaves
            // are also refreshable.
            foreach (var child in hw.Children)
                hwNode.Children.Add(BuildNode(child, preferredGpu, nodes));

            AddNvmlExtras(hw, hwNode, nodes, pl);
            return hwNode;
        }

        private void RefreshSensorTreeValues(IReadOnlyList<SensorLiveReading> readings)
        {
            for (var i = 0; i < readings.Count; i++)
            {
                // At readings 0, 32, 64 and so on, the loop checks whether live updates are paused
                // or the view is hidden, and stops early if so; this keeps long lists from
                // updating a hidden page.
                if ((i & 31) == 0 && (_aboutLivePaused || !IsAboutActivelyShown())) return;
                var r = readings[i];
                // Readings whose key is not in the current tree are ignored.
                if (_sensorNodes.TryGetValue(r.Key, out var node))
                    node.ApplyReading(r.Type, r.Value, r.Min, r.Max, r.Name);
            }
        }

        private static void ReadGpuSensors(LhmHardwareSnap hw,
            ref float gpuCore, ref float gpuMem,
            ref string? gpuTemp, ref string? gpuClock, ref string? gpuMemClock)
        {
            // The caller's ref values act as accumulators across the recursion.
            foreach (var s in hw.Sensors)
            {
                if (!s.Value.HasValue) continue;
                // Temperature takes the first valued temperature sensor and is never overwritten;
                // a non-null value passed in is kept.
                if (s.SensorType == SensorType.Temperature && gpuTemp == null)
                    gpuTemp = s.Value.Value.ToString("0.0", CultureInfo.InvariantCulture) + " °C";
                // Load and clock use a name match for "core" or "memory", and the last match wins.
                // A name with both words sets both. Children run after their parent, so child
                // values override the parent's.
                if (s.SensorType == SensorType.Load && s.Name.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0)
                    gpuCore = s.Value.Value;
                if (s.SensorType == SensorType.Load && s.Name.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0)
                    gpuMem = s.Value.Value;
                if (s.SensorType == SensorType.Clock && s.Name.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0)
                    gpuClock = s.Value.Value.ToString("0", CultureInfo.InvariantCulture) + " MHz";
                if (s.SensorType == SensorType.Clock && s.Name.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0)
                    gpuMemClock = s.Value.Value.ToString("0", CultureInfo.InvariantCulture) + " MHz";
            }

            foreach (var child in hw.Children)
                ReadGpuSensors(child, ref gpuCore, ref gpuMem, ref gpuTemp, ref gpuClock, ref gpuMemClock);
        }

        private void PopulateCpuTempSensors(IEnumerable<LhmHardwareSnap> hardware)
        {
            // Collects candidate CPU temperature sensors from the snapshot and rebuilds the source
            // picker from them.
            var samples = CpuTemperatureResolver.CollectFromSnapshot(hardware);
            FillCpuTempSourceCombo(samples);
        }

        private void FillCpuTempSourceCombo(IEnumerable<CpuTempSample> samples)
        {
            if (CpuTempSourceSensorCombo == null || samples == null)
                return;

            // The stored choice is matched ignoring case. If it is absent, the first item is
            // selected; an empty list leaves no selection.
            var selected = (Application.Current as App)?.CpuTempSourceSensor ?? "";
            ComboBoxItem? hit = null;
            // The flag is raised while items are replaced and the selection is set. The finally
            // block lowers it again even if filling throws.
            _suppressCpuTempSourceUi = true;
            try
            {
                CpuTempSourceSensorCombo.Items.Clear();
                // Items are sorted by name, and each Tag holds the sensor name.
                foreach (var s in samples.OrderBy(x => x.Name))
                {
                    var item = new ComboBoxItem { Content = s.Name, Tag = s.Name };
                    CpuTempSourceSensorCombo.Items.Add(item);
                    if (string.Equals(s.Name, selected, StringComparison.OrdinalIgnoreCase))
                        hit = item;
                }

                if (hit != null)
                    CpuTempSourceSensorCombo.SelectedItem = hit;
                else if (CpuTempSourceSensorCombo.Items.Count > 0)
                    CpuTempSourceSensorCombo.SelectedIndex = 0;
            }
            finally
            {
                _suppressCpuTempSourceUi = false;
            }
        }

        private void RefreshPawnIoBanner()
        {
            if (AboutPawnIoBanner == null)
                return;

            // The banner shows only while PawnIO is missing. The missing state is logged once
            // until _pawnLogged is reset.
            var installed = PawnIoInstaller.IsInstalled();
            AboutPawnIoBanner.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
            if (!installed && !_pawnLogged)
            {
                _pawnLogged = true;
                PcInfoLog.Add("sensors", LangExtension.Get("pc_log_pawnio", "PawnIO missing"), false);
            }
        }

        private void AskPawnIoIfMissing()
        {
            if (PawnIoInstaller.IsInstalled())
                return;

            RefreshPawnIoBanner();
            // The prompt's task is discarded, so this method returns before the user answers.
            _ = PawnIoInstaller.PromptIfMissingAsync(Langs.lang.PawnIO_NotInstalled_Message);
        }

        private async void AboutPawnIo_Click(object sender, RoutedEventArgs e)
        {
            if (PawnIoInstaller.IsInstalled())
            {
                // When PawnIO is already present, the reboot notice is shown first. Then logging
                // is re-armed and the sensors are reloaded.
                await lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(Langs.lang.PawnIO_Installed_Reboot, null, Langs.lang.PawnIO_Title);
                _pawnLogged = false;
                RefreshPawnIoBanner();
                RefreshAfterPawnIOInstalled();
                return;
            }

            // The prompt runs the setup from its Install button and shows its own failure; Later or
            // closing it leaves PawnIO out, so nothing is installed here after it.
            if (await PawnIoInstaller.PromptNowAsync(Langs.lang.PawnIO_NotInstalled_Message) != lanneren.Engine.Windows.PawnIoInstallOutcome.Restarting)
                return;
            _pawnLogged = false;
            RefreshPawnIoBanner();
            RefreshAfterPawnIOInstalled();
        }

        private void MaybeAskPawnIo(string cpuTempText)
        {
            // The temperature text passed in is not used; the prompt depends only on install
            // status.
            AskPawnIoIfMissing();
        }

        private void RefreshAfterPawnIOInstalled()
        {
            try
            {
                // Reopen, EnsureOpen and a forced single collection run in that order so the new
                // snapshot includes sensors that need PawnIO.
                HardwareDataCollector.Instance.Reopen();
                HardwareDataCollector.Instance.EnsureOpen();
                HardwareDataCollector.Instance.TryCollectOnce(true);

                var hardware = HardwareDataCollector.Instance.GetHardwareSnapshot();
                RebuildSensorTree(hardware);
                PopulateCpuTempSensors(hardware);
                // The flag is set only if every step succeeded. Any exception is swallowed and
                // leaves it unchanged.
                _sensorsInitialized = true;
            }
            catch
            {
            }
        }

        private static string[] PadSplit(string raw, int minParts)
        {
            // Input with enough parts is returned as-is, empty parts included: "a||b" with
            // minParts 3 keeps the empty middle.
            var parts = (raw ?? string.Empty).Split('|');
            if (parts.Length >= minParts)
                return parts;

            // Short input is padded, with missing or empty parts becoming "NULL": "a||b" with
            // minParts 5 gives a, NULL, b, NULL, NULL.
            var padded = new string[minParts];
            for (var i = 0; i < minParts; i++)
                padded[i] = i < parts.Length && !string.IsNullOrEmpty(parts[i]) ? parts[i] : "NULL";
            return padded;
        }

        private static string DisplayOrDash(string value)
        {
            // Blank or "NULL" becomes "-"; anything else is trimmed.
            return string.IsNullOrWhiteSpace(value) || value == "NULL" ? "-" : value.Trim();
        }

        private static string FormatSemicolonList(string value, string label = null, bool compressDuplicates = false)
        {
            // An empty or "NULL" value gives "" without a label, or "label:" with one.
            if (string.IsNullOrWhiteSpace(value) || value == "NULL")
                return string.IsNullOrWhiteSpace(label) ? string.Empty : $"{label}:";

            var items = value.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => !string.IsNullOrWhiteSpace(item) && item != "NULL")
                .ToArray();

            // Repeats are merged ignoring case and keep their first order, so "A;a;B" becomes "A
            // ×2" and "B".
            if (compressDuplicates)
            {
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var order = new List<string>();
                foreach (var item in items)
                {
                    if (!counts.ContainsKey(item))
                    {
                        counts[item] = 0;
                        order.Add(item);
                    }
                    counts[item]++;
                }
                items = order.Select(key => counts[key] > 1 ? key + " ×" + counts[key] : key).ToArray();
            }
            // If every item was blank or "NULL", for example "NULL;NULL", the raw trimmed value is
            // returned.
            if (items.Length == 0)
                return string.IsNullOrWhiteSpace(label) ? value.Trim() : $"{label}: {value.Trim()}";

            // Without a label each item becomes a "• " bullet line.
            if (string.IsNullOrWhiteSpace(label))
                return string.Join(Environment.NewLine, items.Select(item => $"• {item}"));

            if (items.Length == 1)
                return $"{label}: {items[0]}";

            // With a label and several items, the first item follows the label and the rest go on
            // indented lines: "Drivers: X", then "   Y".
            return $"{label}: {items[0]}{Environment.NewLine}{string.Join(Environment.NewLine, items.Skip(1).Select(item => $"   {item}"))}";
        }

        /// <summary>Pary model ↔ driver, gdy liczby się zgadzają; w przeciwnym razie zwykła lista.</summary>
        private static string FormatGpuDriverMapping(string gpuModelsRaw, string gpuDriversRaw)
        {
            // Same item cleaning as FormatSemicolonList: trimmed, with blanks and "NULL" removed.
            static string[] Split(string? v) =>
                (v ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x) && x != "NULL")
                    .ToArray();

            var models = Split(gpuModelsRaw);
            var drivers = Split(gpuDriversRaw);
            // Pairing is by position, so the i-th model goes with the i-th driver, giving lines
            // like "• Model  ->  Driver". Unequal counts fall back to a compressed list.
            if (models.Length > 0 && drivers.Length == models.Length)
            {
                var lines = new List<string> { LangExtension.Get("pc_tab_drivers", "Drivers") + ":" };
                for (var i = 0; i < models.Length; i++)
                    lines.Add("• " + models[i] + "  ->  " + drivers[i]);
                return string.Join(Environment.NewLine, lines);
            }

            return FormatSemicolonList(gpuDriversRaw, LangExtension.Get("pc_tab_drivers", "Drivers"), true);
        }

        private static ExtraSpecLines ReadExtraSpecLines()
        {
            // Each field keeps a default if its WMI query fails: the OS line keeps the runtime's
            // OS version, while board and BIOS stay "".
            var os = Environment.OSVersion.ToString();
            var board = "";
            var bios = "";

            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem");
                // Only the first row is used.
                foreach (var entry in searcher.Get())
                {
                    var caption = System.Convert.ToString(entry["Caption"], CultureInfo.InvariantCulture) ?? "";
                    var version = System.Convert.ToString(entry["Version"], CultureInfo.InvariantCulture) ?? "";
                    var arch = System.Convert.ToString(entry["OSArchitecture"], CultureInfo.InvariantCulture) ?? "";
                    // Blank parts are skipped, so a row with only a caption gives just the
                    // caption. An all-blank row keeps the default.
                    var composed = string.Join(" · ", new[] { caption.Trim(), version.Trim(), arch.Trim() }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (!string.IsNullOrWhiteSpace(composed))
                        os = composed;
                    break;
                }
            }
            catch (Exception ex)
            {
                PcInfoLog.Add("specs", "WMI Win32_OperatingSystem: " + ex.Message, true);
            }

            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Manufacturer, Product FROM Win32_BaseBoard");
                foreach (var entry in searcher.Get())
                {
                    var maker = System.Convert.ToString(entry["Manufacturer"], CultureInfo.InvariantCulture) ?? "";
                    var product = System.Convert.ToString(entry["Product"], CultureInfo.InvariantCulture) ?? "";
                    board = string.Join(" ", new[] { maker.Trim(), product.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    break;
                }
            }
            catch (Exception ex)
            {
                PcInfoLog.Add("specs", "WMI Win32_BaseBoard: " + ex.Message, true);
            }

            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS");
                foreach (var entry in searcher.Get())
                {
                    var maker = System.Convert.ToString(entry["Manufacturer"], CultureInfo.InvariantCulture) ?? "";
                    var ver = System.Convert.ToString(entry["SMBIOSBIOSVersion"], CultureInfo.InvariantCulture) ?? "";
                    bios = string.Join(" · ", new[] { maker.Trim(), ver.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    break;
                }
            }
            catch (Exception ex)
            {
                PcInfoLog.Add("specs", "WMI Win32_BIOS: " + ex.Message, true);
            }

            // Whatever is still missing after WMI is filled in here, before the lines are
            // returned.
            FillSpecFallbacks(ref os, ref board, ref bios);

            return new ExtraSpecLines
            {
                Os = os,
                Board = board,
                Bios = bios
            };
        }

        private void ApplyExtraSpecLines(ExtraSpecLines lines)
        {
            // The lines are stored for the hero section, which is refreshed before the spec
            // controls.
            _heroLines = lines;
            UpdatePcHero();
            var pl = Application.Current is App ap &&
                     (ap.language ?? "").StartsWith("pl", StringComparison.OrdinalIgnoreCase);

            // Each line is shown only when its control exists and its text is not blank. A blank
            // value leaves the earlier text and visibility unchanged.
            if (SpecOs != null && !string.IsNullOrWhiteSpace(lines.Os))
            {
                SpecOs.Text = (pl ? "System: " : "OS: ") + lines.Os;
                SpecOs.Visibility = Visibility.Visible;
            }

            if (SpecBoard != null && !string.IsNullOrWhiteSpace(lines.Board))
            {
                SpecBoard.Text = (pl ? "Płyta: " : "Board: ") + lines.Board;
                SpecBoard.Visibility = Visibility.Visible;
            }

            if (SpecBios != null && !string.IsNullOrWhiteSpace(lines.Bios))
            {
                SpecBios.Text = "BIOS: " + lines.Bios;
                SpecBios.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only makes blocks visible, never hides them; null entries are skipped.
        /// </summary>
        private static void SetSpecBlocksVisible(params TextBlock[] blocks)
        {
            foreach (var block in blocks)
                if (block != null) block.Visibility = Visibility.Visible;
        }
    }
}
