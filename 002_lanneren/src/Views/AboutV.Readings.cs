/*
 * Feeds the About view's live hardware readings and its static inventory. Load and temperature
 * samples are clamped into bounded queues, and each queue is copied into an array property, with a
 * change notification only when some point moved by more than 0.05. RAM identity results are
 * condensed into labelled text rows, a short die summary and an XMP/EXPO badge that compares the
 * configured memory speed with the base speed. Sensor setup runs through PerformOpenHardware and
 * InitComputer, and PublishComputerLoad clears the pending-load flags and always hides the
 * progress overlay that SetAboutLoad raises. The inventory is read from WMI classes on a worker
 * thread and handed back to the UI dispatcher before filtering.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services.Hardware;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Management;
using LibreHardwareMonitor.Hardware;
using Windows.Graphics;
namespace lanneren.Views;
using IoPath = System.IO.Path;

public sealed partial class AboutV: UserControl, System.ComponentModel.INotifyPropertyChanged, ITrayRestorable
{
    // Dopasowanie query do zestawu pól. Puste query -> zawsze dopasowany.
    private static bool MatchesQuery(string query, params string[] fields)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;

        // Blank fields are dropped first, so a non-blank query checked against only blank fields
        // is a miss.
        var normalizedFields = fields.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value).ToList();
        if (normalizedFields.Count == 0) return false;
        // The whole query as a substring of any field wins first. Otherwise each
        // whitespace-separated term must appear in some field, not necessarily the same one.
        // Example: "intel i7" is not a substring of "Intel Core i7-12700", but the terms "intel"
        // and "i7" are both found, so the result is true.
        if (normalizedFields.Any(value => value.Contains(query, StringComparison.OrdinalIgnoreCase))) return true;

        var terms = System.Text.RegularExpressions.Regex.Split(query.Trim(), "\\s+")
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .ToArray();
        if (terms.Length == 0) return true;

        return terms.All(term => normalizedFields.Any(value => value.Contains(term, StringComparison.OrdinalIgnoreCase)));
    }
    private static double ClampPercent(double value)
    {
        // NaN, infinities and negatives become 0, so one bad sample draws at the baseline. The
        // upper cap is TempSparklineMaxC, the same bound ClampTempC uses.
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
        if (value < 0) return 0;
        if (value > TempSparklineMaxC) return TempSparklineMaxC;
        return value;
    }

    private static double ClampTempC(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) return 0;
        if (value > TempSparklineMaxC) return TempSparklineMaxC;
        return value;
    }

    private static bool TryParseTemperatureC(string text, out double celsius)
    {
        // celsius is 0 on the early exits, but a parsed value outside the range stays in celsius
        // even though false is returned.
        celsius = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Only the first run of digits, dots and commas is read, and commas become dots: "65,5 °C"
        // gives 65.5. A run such as "1.234,5" becomes "1.234.5", which fails to parse.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"([\d.,]+)");
        if (!match.Success) return false;
        if (!double.TryParse(match.Groups[1].Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out celsius)) return false;
        // Only readings strictly between 0 and 150 count, so a 0 from an absent sensor is
        // rejected.
        return celsius > 0 && celsius < 150;
    }

    private static void PushPercentPoint(System.Collections.Generic.Queue<double> history, double value)
    {
        // Each history is a sliding window. The new point is clamped, then the oldest points are
        // dropped until at most UsageHistoryMaxPoints remain.
        history.Enqueue(ClampPercent(value));
        while (history.Count > UsageHistoryMaxPoints)
            history.Dequeue();
    }

    private static void PushTempPoint(System.Collections.Generic.Queue<double> history, double value)
    {
        history.Enqueue(ClampTempC(value));
        while (history.Count > UsageHistoryMaxPoints)
            history.Dequeue();
    }

    private void SetHistoryArrayIfChanged(ref double[] field, string propertyName, System.Collections.Generic.Queue<double> history)
    {
        // A fresh array is built from the queue on each call, so a replaced property is a new
        // instance rather than a mutated one.
        var next = history.ToArray();
        if (field.Length == next.Length)
        {
            var same = true;
            for (int i = 0; i < next.Length; i++)
            {
                // Points within 0.05 of the current array count as equal, while a length change
                // always replaces the array. Example: a full window that stays flat at 12.0
                // compares equal, so no PropertyChanged is raised.
                if (Math.Abs(field[i] - next[i]) > 0.05)
                {
                    same = false;
                    break;
                }
            }

            if (same) return;
        }

        field = next;
        OnPropertyChanged(propertyName);
    }

    private void UpdateUsageSparklines(double cpuLoad, double gpuCoreLoad, double gpuMemoryLoad, double ramLoad)
    {
        // All four usage histories advance together on each call, so their windows stay aligned
        // point for point.
        PushPercentPoint(_cpuUsageHistory, cpuLoad);
        PushPercentPoint(_gpuCoreUsageHistory, gpuCoreLoad);
        PushPercentPoint(_gpuMemoryUsageHistory, gpuMemoryLoad);
        PushPercentPoint(_ramUsageHistory, ramLoad);

        SetHistoryArrayIfChanged(ref _cpuUsageHistoryValues, nameof(CpuUsageHistoryValues), _cpuUsageHistory);
        SetHistoryArrayIfChanged(ref _gpuCoreUsageHistoryValues, nameof(GpuCoreUsageHistoryValues), _gpuCoreUsageHistory);
        SetHistoryArrayIfChanged(ref _gpuMemoryUsageHistoryValues, nameof(GpuMemoryUsageHistoryValues), _gpuMemoryUsageHistory);
        SetHistoryArrayIfChanged(ref _ramUsageHistoryValues, nameof(RamUsageHistoryValues), _ramUsageHistory);
    }

    private void UpdateTempSparklines(string cpuTempText, string gpuTempText)
    {
        // A failed parse pushes nothing, so the CPU and GPU temperature histories can differ in
        // length, and an unreadable tick leaves no gap in the line.
        if (TryParseTemperatureC(cpuTempText, out var cpu))
        {
            PushTempPoint(_cpuTempHistory, cpu);
            SetHistoryArrayIfChanged(ref _cpuTempHistoryValues, nameof(CpuTempHistoryValues), _cpuTempHistory);
        }

        if (TryParseTemperatureC(gpuTempText, out var gpu))
        {
            PushTempPoint(_gpuTempHistory, gpu);
            SetHistoryArrayIfChanged(ref _gpuTempHistoryValues, nameof(GpuTempHistoryValues), _gpuTempHistory);
        }
    }

    private void SensorExpandAll_Click(object sender, RoutedEventArgs e) => SetSensorTreeExpanded(true);
    private void SensorCollapseAll_Click(object sender, RoutedEventArgs e) => SetSensorTreeExpanded(false);

    // Tree layout is suspended for the whole operation and resumed once at the end.
    private void SetSensorTreeExpanded(bool expanded)
    {
        // The try/finally makes ResumeTreeLayout run even if a node setter throws. Without it,
        // tree layout would stay suspended.
        HardwareMonitorNode.SuspendTreeLayout();
        try
        {
            foreach (var root in SensorTreeRoots)
                SetExpandedRecursive(root, expanded);
        }
        finally
        {
            HardwareMonitorNode.ResumeTreeLayout();
        }
    }

    private static void SetExpandedRecursive(HardwareMonitorNode node, bool expanded)
    {
        // Only nodes with children follow.
        if (node.HasChildren)
            node.IsExpanded = expanded;

        // Recursion descends into every child whatever the parent's state, so a collapse also
        // reaches nested nodes.
        foreach (var child in node.Children)
            SetExpandedRecursive(child, expanded);
    }

    private void UpdateVersionDisplay()
    {
        try
        {
            // The version comes from the assembly that defines LibreHardwareMonitor's Computer
            // type, and only Major.Minor.Build is shown. Any exception leaves the existing text as
            // it was.
            var version = System.Reflection.Assembly.GetAssembly(typeof(LibreHardwareMonitor.Hardware.Computer))?.GetName().Version;
            if (CurrentHardwareMonitorLibVer != null && version != null)
                CurrentHardwareMonitorLibVer.Text = $"HardwareMonitorLib {version.Major}.{version.Minor}.{version.Build}";
        }
        catch { }
    }

    private void ApplyXmpExpoStatus(string baseSpeedField, string configuredSpeedField)
    {
        // If either badge element is null, nothing is changed.
        if (XmpExpoBadge == null || XmpExpoBadgeText == null) return;

        var baseMhz = ParseMaxMhz(baseSpeedField);
        var cfgMhz = ParseMaxMhz(configuredSpeedField);
        // If either speed can't be parsed (0), the badge is hidden rather than guessed.
        if (baseMhz <= 0 || cfgMhz <= 0)
        {
            XmpExpoBadge.Visibility = Visibility.Collapsed;
            return;
        }

        // The configured speed must exceed the base speed by more than 3%. Example: a base of 4800
        // gives a threshold of 4944, so 6000 counts as active and 4900 shows the JEDEC text.
        var profileActive = cfgMhz > baseMhz * 1.03;
        // Polish text is used only when the app language starts with "pl". Any other language, or
        // a current Application that isn't App, gets English.
        var isPl = App.Current is App app
            && (app.language ?? "").StartsWith("pl", StringComparison.OrdinalIgnoreCase);
        XmpExpoBadge.Visibility = Visibility.Visible;
        XmpExpoBadgeText.Text = profileActive
            ? (isPl ? $"XMP / EXPO aktywne ({cfgMhz} MHz)" : $"XMP / EXPO active ({cfgMhz} MHz)")
            : (isPl ? $"Profil JEDEC (bez OC)" : $"JEDEC profile (no OC)");

        Windows.UI.Color bg;
        Windows.UI.Color border;
        Windows.UI.Color fg;
        // The JEDEC case and the active-profile case each get their own fixed colour set, and new
        // brushes are created on every call.
        if (!profileActive)
        {
            bg = Windows.UI.Color.FromArgb(0xFF, 0x2A, 0x2A, 0x2A);
            border = Windows.UI.Color.FromArgb(0xFF, 0x44, 0x44, 0x44);
            fg = Windows.UI.Color.FromArgb(0xFF, 0xB0, 0xB0, 0xB0);
        }
        else
        {
            bg = Windows.UI.Color.FromArgb(0xFF, 0x1F, 0x3D, 0x2B);
            border = Windows.UI.Color.FromArgb(0xFF, 0x3A, 0x6B, 0x4A);
            fg = Windows.UI.Color.FromArgb(0xFF, 0x7E, 0xE0, 0xA0);
        }
        XmpExpoBadge.Background = new SolidColorBrush(bg);
        XmpExpoBadge.BorderBrush = new SolidColorBrush(border);
        XmpExpoBadgeText.Foreground = new SolidColorBrush(fg);
    }

    private void ApplyRamIdentityFallback(string[] rArr)
    {
        // A blank lookup, or one that returns the key itself, means no translation exists, so the
        // literal "Not found" is used instead.
        var miss = LangExtension.Get("ram_id_not_found", null);
        if (string.IsNullOrWhiteSpace(miss) || miss == "ram_id_not_found") miss = "Not found";
        SetRamIdLine(Ram_Revision, "ram_id_rev", miss);
        SetRamIdLine(Ram_DramMaker, "ram_id_dram", miss);
        SetRamIdLine(Ram_Die, "ram_id_die", miss);
        // Profiles come from the seventh element of rArr when it exists. The other rows always get
        // the miss text.
        var profiles = FormatSemicolonList(rArr != null && rArr.Length > 6 ? rArr[6] : "", null, true);
        SetRamIdLine(Ram_Profiles, "ram_id_profiles", string.IsNullOrWhiteSpace(profiles) ? miss : profiles);
    }

    private void RamMore_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from opening the details window is swallowed, so the click leaves the
            // view as it was.
            RamDetailsWindow.Show(RamPrimaryTimings, RamCurrentMhz, RamUsageText);
        }
        catch (Exception)
        {
        }
    }

    private void PaintRamIdentity(RamIdentityReport report)
    {
        // Unlike the fallback path, miss here is the raw lookup result, with no "Not found"
        // substitution.
        var miss = LangExtension.Get("ram_id_not_found", null);
        var modules = report.Modules;
        var vendor = DistinctJoin(modules.Select(m => m.ModuleMaker), miss);
        var part = DistinctJoin(modules.Select(m => m.PartNumber), miss);
        var rev = DistinctJoin(modules.Select(m => m.Revision), miss);
        var dram = DistinctJoin(modules.Select(m => m.DramMaker), miss);
        var die = DistinctJoin(modules.Select(m => m.Die), miss);
        var profiles = DistinctJoin(modules.Select(m => m.Profiles), miss);

        // Vendor and part number overwrite the text only when known, so values already shown
        // survive missing identity data.
        if (Ram_ManuFac != null && !IsMissing(vendor, miss))
            Ram_ManuFac.Text = vendor;
        if (Ram_PartNumber != null && !IsMissing(part, miss))
            Ram_PartNumber.Text = part;

        var ic = DistinctJoin(modules.Select(m => m.IcPart), miss);
        var density = DistinctJoin(modules.Select(m => m.DensityText), miss);
        var source = DistinctJoin(modules.Select(m => m.Source), miss);

        // Revision, DRAM maker, die and profiles are always written, showing the miss text if
        // unknown. IC, density and source are written only when known and are otherwise left
        // untouched.
        SetRamIdLine(Ram_Revision, "ram_id_rev", rev);
        SetRamIdLine(Ram_DramMaker, "ram_id_dram", dram);
        SetRamIdLine(Ram_Die, "ram_id_die", die);
        SetRamIdLineIfKnown(Ram_Ic, "ram_id_ic", ic, miss);
        SetRamIdLineIfKnown(Ram_Density, "ram_id_density", density, miss);
        SetRamIdLineIfKnown(Ram_Source, "ram_id_source", source, miss);
        SetRamIdLine(Ram_Profiles, "ram_id_profiles", profiles);

        // RamDieText gets the condensed summary, or "" when no module reports a die.
        RamDieText = ShortDieLine(report, miss);
    }

    private static string ShortDieLine(RamIdentityReport report, string miss)
    {
        try
        {
            var lines = new System.Collections.Generic.List<string>();
            foreach (var m in report.Modules)
            {
                if (m == null) continue;
                var die = m.Die;
                if (IsMissing(die, miss)) continue;

                // Each module with a die gives a line such as "SK Hynix · M-die", or the die token
                // alone when the vendor is unknown.
                var vendor = ShortVendor(m.DramMaker, miss);
                var dieToken = DieToken(die);
                var line = string.IsNullOrWhiteSpace(vendor) ? dieToken : vendor + " · " + dieToken;
                // Lines are deduplicated case-insensitively, so matching sticks produce one entry.
                if (!lines.Contains(line, StringComparer.OrdinalIgnoreCase)) lines.Add(line);
            }
            return lines.Count == 0 ? "" : string.Join(" · ", lines);
        }
        catch (Exception) { return ""; }
    }

    private static string ShortVendor(string dram, string miss)
    {
        if (IsMissing(dram, miss)) return "";
        // Vendor is matched by substring: any Hynix name becomes "SK Hynix" and Crucial maps to
        // "Micron". An unrecognised maker is returned trimmed as it stands.
        if (dram.Contains("Hynix", StringComparison.OrdinalIgnoreCase)) return "SK Hynix";
        if (dram.Contains("Samsung", StringComparison.OrdinalIgnoreCase)) return "Samsung";
        if (dram.Contains("Micron", StringComparison.OrdinalIgnoreCase)
            || dram.Contains("Crucial", StringComparison.OrdinalIgnoreCase)) return "Micron";
        return dram.Trim();
    }

    private static string DieToken(string die)
    {
        // Keep the last part that names the die (or a guessed/revision marker).
        var parts = die.Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Example: "16Gb · M-die · (2)" splits into three parts. "M-die" is the last part naming a
        // die and "(2)" is not in it, so the result is "M-die (2)". If no part matches, the whole
        // die string is returned.
        var code = parts.LastOrDefault(p => p.Contains("die", StringComparison.OrdinalIgnoreCase) || p.Contains("zgadnięte", StringComparison.OrdinalIgnoreCase) || p.Contains("guessed", StringComparison.OrdinalIgnoreCase) || p.Contains("rewizja", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(code))
        {
            // A parenthesised part is appended if the code doesn't already hold it.
            var guessed = parts.LastOrDefault(p => p.StartsWith("(", StringComparison.Ordinal));
            if (!string.IsNullOrWhiteSpace(guessed) && !code.Contains(guessed, StringComparison.Ordinal))
                return code + " " + guessed;
            return code;
        }
        return die;
    }

    private static void SetRamIdLineIfKnown(TextBlock? block, string key, string value, string miss)
    {
        // A missing value leaves the block's text and visibility as they were.
        if (IsMissing(value, miss)) return;
        SetRamIdLine(block, key, value);
    }

    // Each row label comes from its own language key; falls back to the raw key.
    private static void SetRamIdLine(TextBlock? block, string key, string value)
    {
        if (block == null) return;
        var label = LangExtension.Get(key, null);
        if (string.IsNullOrWhiteSpace(label) || label == key) label = key;
        block.Text = label + ": " + value;
        // The block is made visible on every write, so a row appears once it gets any value,
        // including the miss text.
        block.Visibility = Visibility.Visible;
    }

    private static string DistinctJoin(IEnumerable<string> values, string miss)
    {
        // Blanks are dropped and duplicates are removed case-insensitively, keeping the first
        // spelling: "Samsung", "SAMSUNG", "" gives "Samsung". If nothing is left, the result is
        // miss.
        var distinct = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return distinct.Count == 0 ? miss : string.Join(" · ", distinct);
    }

    /// <summary>
    /// A value equal to the miss text also counts as missing, so the placeholder is never treated
    /// as real data.
    /// </summary>
    private static bool IsMissing(string value, string miss) => string.IsNullOrWhiteSpace(value) || value == miss;

    private static int ParseMaxMhz(string field)
    {
        // The literal "NULL" is treated like an empty field.
        if (string.IsNullOrWhiteSpace(field) || field == "NULL") return 0;
        var max = 0;
        // Each semicolon-separated part is reduced to its digits and the largest wins: "3200;3600"
        // gives 3600. Parts without digits are skipped.
        foreach (var part in field.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var digits = new string(part.Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, out var v) && v > max)
                max = v;
        }
        return max;
    }

    async private Task InitComputerAsync()
    {
        try
        {
            if (PerfTrace.Enabled) PerfTrace.Begin("AboutV.OpenHardware");
            // The sensor tree is prebuilt here, and the returned flag decides whether binding
            // happens below.
            var prepared = await PerformOpenHardware(PrebuildSensorTree: true);
            if (PerfTrace.Enabled) PerfTrace.End("AboutV.OpenHardware");
            // If neither check holds, the hardware stays opened but nothing is bound, and
            // _sensorsInitialized is left unchanged.
            if (!LooksKeyboardVisuallyActive() && !TabActivity.IsSubTab("About")) return;
            InitComputer(prepared);
            // The flag is set only when preparation succeeded. A false result still runs
            // InitComputer but leaves the flag unset.
            if (prepared) _sensorsInitialized = true;
        }
        catch (Exception ex)
        {
            // The failure is reported both to CrashProbe and as an error entry in PcInfoLog.
            CrashProbe.Fail("InitComputerAsync", ex);
            PcInfoLog.Add("bind-sensors", ex.GetType().Name + ": " + ex.Message, true);
        }
    }

    private void PublishComputerLoad(List<HardwareMonitorNode> roots, Dictionary<string, HardwareMonitorNode> nodes, AboutLiveFrame frame, List<CpuTempSample> tempSamples)
    {
        // Both flags are cleared before anything else, so a new load can be queued even if the
        // view is hidden or binding throws.
        _sensorPublishQueued = false;
        _aboutDataLoadInProgress = false;
        try
        {
            if (!IsAboutActivelyShown()) return;
            // The tree and the CPU temperature source combo are rebuilt only when a non-empty
            // prebuilt tree arrives. The live frame and the monitor loop still proceed without
            // one.
            if (roots != null && nodes != null && roots.Count > 0)
            {
                BindPrebuiltSensorTree(roots, nodes);
                FillCpuTempSourceCombo(tempSamples);
                _sensorsInitialized = true;
            }
            if (frame != null) ApplyLiveFrame(frame);
            StartMonitorLoop();
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("InitComputerAsync bind", ex);
            PcInfoLog.Add("sensors", ex.GetType().Name + ": " + ex.Message, true);
        }
        finally
        {
            // The overlay is hidden on every exit path, including the early return when the view
            // isn't shown.
            HideAboutLoad();
        }
    }

    private void SetAboutLoad(double value, string key, string fallback)
    {
        if (AboutLoadHost != null) AboutLoadHost.Visibility = Visibility.Visible;
        if (AboutLoadBar != null)
        {
            // The bar never moves backward: at 40, SetAboutLoad(25, …) keeps 40. Only
            // HideAboutLoad resets it.
            if (value < AboutLoadBar.Value) value = AboutLoadBar.Value;
            AboutLoadBar.Value = value;
        }
        if (AboutLoadLabel != null)
            AboutLoadLabel.Text = LangExtension.Get(key, fallback);
        if (loadingdata != null)
            loadingdata.Visibility = Visibility.Visible;
    }

    private void HideAboutLoad()
    {
        if (loadingdata != null)
            loadingdata.Visibility = Visibility.Collapsed;
        if (AboutLoadHost != null)
            AboutLoadHost.Visibility = Visibility.Collapsed;
        // Resetting to 0 keeps the next load's first SetAboutLoad call from being held at the
        // previous load's progress.
        if (AboutLoadBar != null)
            AboutLoadBar.Value = 0;
    }

    // Re-reads the hardware sensors, retrying until the temperature source combo is populated.
    async private Task RefreshSensorsAsync()
    {
        if (PerfTrace.Enabled) PerfTrace.Instant("RefreshSensorsAsync");
        // The refresh time is recorded once, before any retry.
        _lastSensorRefreshTick = Environment.TickCount64;

        // Up to six attempts, 350 ms apart, so about 2.1 s of delay in the worst case. A combo
        // not built yet is waited on before any hardware reopen.
        for (var attempt = 1; attempt <= 6; attempt++)
        {
            if (CpuTempSourceSensorCombo == null)
            {
                await Task.Delay(350);
                continue;
            }

            // Each attempt reopens the hardware, and an unprepared result uses up that attempt.
            var prepared = await PerformOpenHardware(PrebuildSensorTree: true);
            if (!prepared)
            {
                await Task.Delay(350);
                continue;
            }

            InitComputer(prepared);

            // Success means the combo holds at least one item after InitComputer. Otherwise the
            // loop waits and tries again.
            if (CpuTempSourceSensorCombo != null && CpuTempSourceSensorCombo.Items.Count > 0)
                return;

            await Task.Delay(350);
        }

        // Once all attempts are used, only a diagnostic line is written and no exception is
        // raised.
        CrashProbe.Line("RefreshSensorsAsync: exhausted retries, combo still empty");
    }
    // Informational hardware inventory (system, CPU, GPU, RAM, disks, network, board, BIOS, volumes)
    // for the hardware info panel.
    private Task LoadHardwareInfoAsync() => Task.Run(() =>
    {
        // This runs on the thread pool through Task.Run, so the WMI queries don't block the UI
        // thread.
        var groups = new List<HardwareInfoGroup>();
        // An exception from the whole collection becomes a single System group with an Error row,
        // so the panel still has something to show.
        try { groups.AddRange(CollectHardwareInventoryGroups()); }
        catch (Exception ex)
        {
            var g = NewInfoGroup("System", "System");
            AddInfoRow(g, "Error", ex.Message);
            groups.Add(g);
        }

        // The shared list is replaced and filtered only on the UI thread, queued at Low priority.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            _hardwareInfoAllGroups.Clear();
            _hardwareInfoAllGroups.AddRange(groups);
            ApplyHardwareInfoFilter();
        });
    });

    private List<HardwareInfoGroup> CollectHardwareInventoryGroups()
    {
        // The language is checked once, and every label below picks its Polish or English text
        // from it.
        var pl = App.Current is App app
            && (app.language ?? "").StartsWith("pl", StringComparison.OrdinalIgnoreCase);
        var groups = new List<HardwareInfoGroup>();

        var os = NewInfoGroup("System", "System");
        AddInfoRow(os, pl ? "Komputer" : "Machine", Environment.MachineName);
        AddInfoRow(os, pl ? "Użytkownik" : "User", Environment.UserName);
        AddInfoRow(os, pl ? "System" : "OS", Environment.OSVersion.ToString());
        AddInfoRow(os, "64-bit", Environment.Is64BitOperatingSystem ? (pl ? "Tak" : "Yes") : (pl ? "Nie" : "No"));
        AddInfoRow(os, pl ? "Procesory logiczne" : "Logical processors",
            Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture));
        // The System group is added only if it has at least one row.
        if (os.Rows.Count > 0) groups.Add(os);

        // Each AppendWmiGroups call runs one WMI query, and the delegate builds one group per
        // returned instance or returns null to skip it.
        AppendWmiGroups(groups, "Win32_Processor", "Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,CurrentClockSpeed,L2CacheSize,L3CacheSize", o =>
        {
            var name = WmiStr(o, "Name");
            var g = NewInfoGroup(DisplayOrFallback(name, "Processor"), "Processor");
            AddInfoRow(g, pl ? "Producent" : "Vendor", WmiStr(o, "Manufacturer"));
            AddInfoRow(g, pl ? "Rdzenie" : "Cores", WmiStr(o, "NumberOfCores"));
            AddInfoRow(g, pl ? "Wątki" : "Logical", WmiStr(o, "NumberOfLogicalProcessors"));
            AddInfoRow(g, pl ? "Taktowanie max" : "Max clock", SuffixMhz(WmiStr(o, "MaxClockSpeed")));
            AddInfoRow(g, pl ? "Taktowanie obecne" : "Current clock", SuffixMhz(WmiStr(o, "CurrentClockSpeed")));
            AddInfoRow(g, "L2", SuffixKb(WmiStr(o, "L2CacheSize")));
            AddInfoRow(g, "L3", SuffixKb(WmiStr(o, "L3CacheSize")));
            return g;
        });

        AppendWmiGroups(groups, "Win32_VideoController", "Name,AdapterCompatibility,AdapterRAM,DriverVersion,VideoProcessor", o =>
        {
            var name = WmiStr(o, "Name");
            var g = NewInfoGroup(DisplayOrFallback(name, "GPU"), "Gpu");
            AddInfoRow(g, pl ? "Producent" : "Vendor", WmiStr(o, "AdapterCompatibility"));
            AddInfoRow(g, "VRAM", FormatMb(WmiUlong(o, "AdapterRAM")));
            AddInfoRow(g, pl ? "Sterownik" : "Driver", WmiStr(o, "DriverVersion"));
            AddInfoRow(g, pl ? "Silnik" : "Engine", WmiStr(o, "VideoProcessor"));
            return g;
        });

        AppendWmiGroups(groups, "Win32_PhysicalMemory", "BankLabel,Capacity,Speed,Manufacturer,PartNumber", o =>
        {
            var bank = WmiStr(o, "BankLabel");
            var g = NewInfoGroup(DisplayOrFallback(bank, "RAM"), "Ram");
            AddInfoRow(g, pl ? "Pojemność" : "Capacity", FormatMb(WmiUlong(o, "Capacity")));
            AddInfoRow(g, pl ? "Prędkość" : "Speed", SuffixMhz(WmiStr(o, "Speed")));
            AddInfoRow(g, pl ? "Producent" : "Vendor", WmiStr(o, "Manufacturer"));
            AddInfoRow(g, pl ? "Model" : "Model", WmiStr(o, "PartNumber"));
            return g;
        });

        AppendWmiGroups(groups, "Win32_DiskDrive", "Model,Size,SerialNumber", o =>
        {
            var model = WmiStr(o, "Model");
            var g = NewInfoGroup(DisplayOrFallback(model, "Disk"), "Disk");
            AddInfoRow(g, pl ? "Model" : "Model", model);
            AddInfoRow(g, pl ? "Rozmiar" : "Size", FormatMb(WmiUlong(o, "Size")));
            AddInfoRow(g, "S/N", WmiStr(o, "SerialNumber"));
            return g;
        });

        AppendWmiGroups(groups, "Win32_NetworkAdapter", "Name,MACAddress,Speed,NetEnabled,PhysicalAdapter", o =>
        {
            // Returning null drops adapters that don't report themselves as physical.
            if (!WmiBool(o, "PhysicalAdapter")) return null;
            var name = WmiStr(o, "Name");
            var g = NewInfoGroup(DisplayOrFallback(name, "Network"), "Network");
            AddInfoRow(g, "MAC", WmiStr(o, "MACAddress"));
            var speed = WmiUlong(o, "Speed");
            // Speed in bits per second is turned into whole Mbps by integer division:
            // 1_000_000_000 gives "1000 Mbps". A speed of 0 or an unreadable value gives "", so no
            // row is added.
            AddInfoRow(g, pl ? "Prędkość" : "Speed", speed > 0 ? $"{speed / 1_000_000} Mbps" : "");
            AddInfoRow(g, pl ? "Włączona" : "Enabled",
                WmiBool(o, "NetEnabled") ? (pl ? "Tak" : "Yes") : (pl ? "Nie" : "No"));
            return g;
        });

        AppendWmiGroups(groups, "Win32_BaseBoard", "Manufacturer,Product,SerialNumber", o =>
        {
            var product = WmiStr(o, "Product");
            var g = NewInfoGroup(DisplayOrFallback(product, "Motherboard"), "Motherboard");
            AddInfoRow(g, pl ? "Producent" : "Vendor", WmiStr(o, "Manufacturer"));
            AddInfoRow(g, "S/N", WmiStr(o, "SerialNumber"));
            return g;
        });

        AppendWmiGroups(groups, "Win32_BIOS", "Manufacturer,SMBIOSBIOSVersion,ReleaseDate", o =>
        {
            var g = NewInfoGroup("BIOS/UEFI", "Bios");
            AddInfoRow(g, pl ? "Producent" : "Vendor", WmiStr(o, "Manufacturer"));
            AddInfoRow(g, pl ? "Wersja" : "Version", WmiStr(o, "SMBIOSBIOSVersion"));
            AddInfoRow(g, pl ? "Data" : "Date", FormatBiosDate(WmiStr(o, "ReleaseDate")));
            return g;
        });

        AppendWmiGroups(groups, "Win32_LogicalDisk", "DeviceID,Size,FreeSpace,VolumeName,DriveType", o =>
        {
            var deviceId = WmiStr(o, "DeviceID");
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            // "C:" becomes "C:\", and GetPathRoot("C:\") equals it, so the volume is kept. Any ID
            // that isn't a bare drive root is skipped.
            var drive = deviceId.EndsWith("\\") ? deviceId : deviceId + "\\";
            if (IoPath.GetPathRoot(drive)?.Equals(drive, StringComparison.OrdinalIgnoreCase) != true) return null;

            var g = NewInfoGroup(DeviceLogicalKindLabel(pl, WmiUlong(o, "DriveType"), deviceId, WmiStr(o, "VolumeName")), "Logical");
            AddInfoRow(g, pl ? "Litera" : "Drive", deviceId);
            AddInfoRow(g, pl ? "Etykieta" : "Label", WmiStr(o, "VolumeName"));
            AddInfoRow(g, pl ? "Pojemność" : "Size", FormatMb(WmiUlong(o, "Size")));
            AddInfoRow(g, pl ? "Wolne" : "Free", FormatMb(WmiUlong(o, "FreeSpace")));
            return g;
        });

        return groups;
    }

    private static HardwareInfoGroup NewInfoGroup(string title, string kind) =>
        new HardwareInfoGroup { Title = title, Kind = kind };

    private static void AddInfoRow(HardwareInfoGroup group, string label, string value)
    {
        // Empty values and the literal "NULL" add no row. Surviving values are trimmed.
        if (string.IsNullOrWhiteSpace(value) || value == "NULL") return;
        group.Rows.Add(new HardwareInfoRow { Label = label, Value = value.Trim() });
    }

    private static string DisplayOrFallback(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    private static string SuffixMhz(string raw) => string.IsNullOrWhiteSpace(raw) ? "" : raw.Trim() + " MHz";
    private static string SuffixKb(string raw) => string.IsNullOrWhiteSpace(raw) ? "" : raw.Trim() + " KB";

    private static string FormatBiosDate(string raw)
    {
        // Strings shorter than eight characters, or whose first eight characters aren't all
        // digits, are returned unchanged. Otherwise the first eight digits become a hyphenated
        // date and the rest is dropped.
        if (raw.Length < 8 || !raw.Take(8).All(char.IsDigit)) return raw;
        // CIM datetime is yyyymmdd…
        return raw.Substring(0, 4) + "-" + raw.Substring(4, 2) + "-" + raw.Substring(6, 2);
    }

    private static void AppendWmiGroups(List<HardwareInfoGroup> groups, string wmiClass, string columns,
        Func<ManagementObject, HardwareInfoGroup?> append)
    {
        try
        {
            // Only the listed columns are selected from the root\CIMV2 namespace.
            using var searcher = new ManagementObjectSearcher("root\\CIMV2", $"SELECT {columns} FROM {wmiClass}");
            foreach (ManagementObject obj in searcher.Get())
            {
                try
                {
                    // A failure while building one object's group skips only that object.
                    var g = append(obj);
                    // A non-null group is kept when it has rows or a non-blank title.
                    if (g != null && (g.Rows.Count > 0 || !string.IsNullOrWhiteSpace(g.Title)))
                        groups.Add(g);
                }
                catch { }
            }
        }
        catch
        {
            // If the query itself fails, a placeholder group named after the WMI class is added
            // with Status "unavailable".
            var g = NewInfoGroup(wmiClass, wmiClass);
            AddInfoRow(g, "Status", "unavailable");
            groups.Add(g);
        }
    }

    private static string WmiStr(ManagementObject obj, string key)
    {
        // An absent or unreadable property gives "", so callers need no null checks.
        try { return Convert.ToString(obj[key])?.Trim() ?? ""; }
        catch { return ""; }
    }

    private static ulong WmiUlong(ManagementObject obj, string key)
    {
        // A null value converts as 0, and any conversion failure also returns 0.
        try { return Convert.ToUInt64(obj[key] ?? 0); }
        catch { return 0; }
    }

    private static bool WmiBool(ManagementObject obj, string key)
    {
        try { return Convert.ToBoolean(obj[key] ?? false); }
        catch { return false; }
    }

    private static string FormatMb(ulong bytes)
    {
        if (bytes <= 0) return "";
        // Bytes are shown as whole mebibytes: 8589934592 gives "8192 MB". Zero gives "", which
        // AddInfoRow then skips.
        return (bytes / (1024.0 * 1024.0)).ToString("0", CultureInfo.InvariantCulture) + " MB";
    }
}
