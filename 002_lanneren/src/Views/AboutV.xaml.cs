/*
 * Backs a hardware-monitoring panel with bindable properties for CPU, GPU, RAM and system
 * readings, sparkline history arrays and sensor-search state. Each setter raises PropertyChanged
 * so XAML bindings refresh. Several setters also trigger follow-up work: the RAM speed and timings
 * setters rebuild the subtitle, and the search setters re-run the sensor and hardware-info
 * filters. The log and info panes are rebuilt from PcInfoLog snapshots using SwUi row and hero
 * builders. A set of static helpers builds the reusable pieces: quick tiles, cards, collapsible
 * groups, search boxes, copy-ID buttons and shell launches.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using H.NotifyIcon;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Automation;
using lanneren.Core;
using lanneren.Services;
using lanneren.Services.Hardware;
using static lanneren.Services.Hardware.DeviceInventory;
using Windows.System;
using Thickness = Microsoft.UI.Xaml.Thickness;
using LibreHardwareMonitor.Hardware;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard; // resolves ambiguity


namespace lanneren.Views;

public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
{
    /// <summary>
    /// Raised by every property setter below so one-way and two-way bindings on this control pick
    /// up new values.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The null-conditional invoke makes raising with no subscribers a no-op, so setters can run
    /// before any binding attaches.
    /// </summary>
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Setters of this shape compare with string equality and notify only on a real change, so
    /// repeated polls that write the same reading cause no binding churn.
    /// </summary>
    public string CpuName { get => _cpuName; set { if (_cpuName != value) { _cpuName = value; OnPropertyChanged(nameof(CpuName)); } } }

    public string CpuTemp { get => _cpuTemp; set { if (_cpuTemp != value) { _cpuTemp = value; OnPropertyChanged(nameof(CpuTemp)); } } }

    /// <summary>
    /// Null is stored as an empty string, so the getter never returns null after a set, and
    /// assigning null when the hint is already empty raises nothing.
    /// </summary>
    public string CpuTempSourceHint { get => _cpuTempSourceHint; set { string next = value ?? string.Empty; if (_cpuTempSourceHint != next) { _cpuTempSourceHint = next; OnPropertyChanged(nameof(CpuTempSourceHint)); } } }

    /// <summary>
    /// Numeric setters compare doubles with !=, and NaN never equals itself, so each assignment of
    /// NaN raises PropertyChanged again.
    /// </summary>
    public double CpuLoad { get => _cpuLoad; set { if (_cpuLoad != value) { _cpuLoad = value; OnPropertyChanged(nameof(CpuLoad)); } } }

    public string CpuClock { get => _cpuClock; set { if (_cpuClock != value) { _cpuClock = value; OnPropertyChanged(nameof(CpuClock)); } } }

    public string CpuCoresThreads
    {
        get => _cpuCoresThreads;
        set
        {
            if (_cpuCoresThreads != value)
            {
                _cpuCoresThreads = value;
                OnPropertyChanged(nameof(CpuCoresThreads));
            }
        }
    }

    public string SystemUptimeText
    {
        get => _systemUptimeText;
        set
        {
            if (_systemUptimeText != value)
            {
                _systemUptimeText = value;
                OnPropertyChanged(nameof(SystemUptimeText));
            }
        }
    }

    public string SystemProcessCountText
    {
        get => _systemProcessCountText;
        set
        {
            if (_systemProcessCountText != value)
            {
                _systemProcessCountText = value;
                OnPropertyChanged(nameof(SystemProcessCountText));
            }
        }
    }

    public string GpuName { get => _gpuName; set { if (_gpuName != value) { _gpuName = value; OnPropertyChanged(nameof(GpuName)); } } }

    public string GpuTemp { get => _gpuTemp; set { if (_gpuTemp != value) { _gpuTemp = value; OnPropertyChanged(nameof(GpuTemp)); } } }

    public double GpuCoreLoad { get => _gpuCoreLoad; set { if (_gpuCoreLoad != value) { _gpuCoreLoad = value; OnPropertyChanged(nameof(GpuCoreLoad)); } } }

    public double GpuMemoryLoad { get => _gpuMemoryLoad; set { if (_gpuMemoryLoad != value) { _gpuMemoryLoad = value; OnPropertyChanged(nameof(GpuMemoryLoad)); } } }

    public string GpuCoreClock { get => _gpuCoreClock; set { if (_gpuCoreClock != value) { _gpuCoreClock = value; OnPropertyChanged(nameof(GpuCoreClock)); } } }

    public string GpuMemClock { get => _gpuMemClock; set { if (_gpuMemClock != value) { _gpuMemClock = value; OnPropertyChanged(nameof(GpuMemClock)); } } }

    public string RamUsageText { get => _ramUsageText; set { if (_ramUsageText != value) { _ramUsageText = value; OnPropertyChanged(nameof(RamUsageText)); } } }

    public string RamUsageUsedText { get => _ramUsageUsedText; set { if (_ramUsageUsedText != value) { _ramUsageUsedText = value; OnPropertyChanged(nameof(RamUsageUsedText)); } } }

    public string RamUsageRestText { get => _ramUsageRestText; set { if (_ramUsageRestText != value) { _ramUsageRestText = value; OnPropertyChanged(nameof(RamUsageRestText)); } } }

    public double RamUsagePercent { get => _ramUsagePercent; set { if (_ramUsagePercent != value) { _ramUsagePercent = value; OnPropertyChanged(nameof(RamUsagePercent)); } } }

    public string RamTotal { get => _ramTotal; set { if (_ramTotal != value) { _ramTotal = value; OnPropertyChanged(nameof(RamTotal)); } } }

    public string DeclaredMemoryText
    {
        get => _declaredMemoryText;
        set
        {
            if (_declaredMemoryText != value)
            {
                _declaredMemoryText = value;
                OnPropertyChanged(nameof(DeclaredMemoryText));
            }
        }
    }

    /// <summary>
    /// After notifying, UpdateRamSubtitle runs so RamSubtitle tracks the new speed; it runs only
    /// when the value actually changed.
    /// </summary>
    public string RamCurrentMhz
    {
        get => _ramCurrentMhz;
        set
        {
            if (_ramCurrentMhz != value)
            {
                _ramCurrentMhz = value;
                OnPropertyChanged(nameof(RamCurrentMhz));
                UpdateRamSubtitle();
            }
        }
    }

    /// <summary>
    /// Also triggers UpdateRamSubtitle, so a change to either speed or timings refreshes the
    /// combined subtitle.
    /// </summary>
    public string RamPrimaryTimings
    {
        get => _ramPrimaryTimings;
        set
        {
            if (_ramPrimaryTimings != value)
            {
                _ramPrimaryTimings = value;
                OnPropertyChanged(nameof(RamPrimaryTimings));
                UpdateRamSubtitle();
            }
        }
    }

    /// <summary>
    /// Public setter, so the subtitle can also be written directly; the next speed or timings
    /// change passes through UpdateRamSubtitle again.
    /// </summary>
    public string RamSubtitle
    {
        get => _ramSubtitle;
        set
        {
            if (_ramSubtitle != value)
            {
                _ramSubtitle = value;
                OnPropertyChanged(nameof(RamSubtitle));
            }
        }
    }

    /// <summary>
    /// Null becomes an empty string, and RamDieVisibility is notified too, because that property
    /// has no setter of its own and is derived from this field.
    /// </summary>
    public string RamDieText
    {
        get => _ramDieText;
        set
        {
            string text = value ?? "";
            if (_ramDieText == text)
                return;
            _ramDieText = text;
            OnPropertyChanged(nameof(RamDieText));
            OnPropertyChanged(nameof(RamDieVisibility));
        }
    }

    /// <summary>
    /// Whitespace counts as empty, e.g. "  " gives Collapsed, so a blank die string hides its
    /// element.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility RamDieVisibility
    {
        get
        {
            return string.IsNullOrWhiteSpace(_ramDieText)
                ? Microsoft.UI.Xaml.Visibility.Collapsed
                : Microsoft.UI.Xaml.Visibility.Visible;
        }
    }

    /// <summary>
    /// Clamped to at least 1, so 0 or -5 store 1; the equality check runs after clamping, so
    /// assigning 0 when the value is already 1 raises nothing.
    /// </summary>
    public int SparkSampleSeconds
    {
        get => _sparkSampleSeconds;
        set
        {
            int next = Math.Max(1, value);
            if (_sparkSampleSeconds == next)
                return;
            _sparkSampleSeconds = next;
            OnPropertyChanged(nameof(SparkSampleSeconds));
        }
    }

    /// <summary>
    /// History setters have no equality check, so every assignment raises PropertyChanged, even
    /// with the same array instance; null is replaced with an empty array so readers never see
    /// null.
    /// </summary>
    public double[] CpuTempHistoryValues
    {
        get => _cpuTempHistoryValues;
        private set
        {
            _cpuTempHistoryValues = value ?? Array.Empty<double>();
            OnPropertyChanged(nameof(CpuTempHistoryValues));
        }
    }

    public double[] GpuTempHistoryValues
    {
        get => _gpuTempHistoryValues;
        private set
        {
            _gpuTempHistoryValues = value ?? Array.Empty<double>();
            OnPropertyChanged(nameof(GpuTempHistoryValues));
        }
    }

    public double[] CpuUsageHistoryValues
    {
        get => _cpuUsageHistoryValues;
        private set
        {
            _cpuUsageHistoryValues = value ?? Array.Empty<double>();
            OnPropertyChanged(nameof(CpuUsageHistoryValues));
        }
    }

    public double[] GpuCoreUsageHistoryValues
    {
        get => _gpuCoreUsageHistoryValues;
        private set
        {
            _gpuCoreUsageHistoryValues = value ?? Array.Empty<double>();
            OnPropertyChanged(nameof(GpuCoreUsageHistoryValues));
        }
    }

    public double[] GpuMemoryUsageHistoryValues
    {
        get => _gpuMemoryUsageHistoryValues;
        private set
        {
            _gpuMemoryUsageHistoryValues = value ?? Array.Empty<double>();
            OnPropertyChanged(nameof(GpuMemoryUsageHistoryValues));
        }
    }

    public double[] RamUsageHistoryValues
    {
        get => _ramUsageHistoryValues;
        private set
        {
            _ramUsageHistoryValues = value ?? Array.Empty<double>();
            OnPropertyChanged(nameof(RamUsageHistoryValues));
        }
    }

    #region Sensor Search

    /// <summary>
    /// On a change the switches are synced first, then both filters are reapplied, because the mode
    /// affects the sensor tree and the hardware info list alike.
    /// </summary>
    public bool SearchByCategories
    {
        get => _searchByCategories;
        set
        {
            if (_searchByCategories == value)
                return;

            _searchByCategories = value;
            OnPropertyChanged(nameof(SearchByCategories));
            SyncSearchModeSwitches();
            ApplySensorTreeFilter();
            ApplyHardwareInfoFilter();
        }
    }

    /// <summary>
    /// Null is normalized to empty before the comparison; only the sensor tree filter is reapplied,
    /// and the hardware info list is left untouched.
    /// </summary>
    public string SensorSearchText
    {
        get => _sensorSearchText;
        set
        {
            var next = value ?? string.Empty;
            if (_sensorSearchText == next)
                return;

            _sensorSearchText = next;
            OnPropertyChanged(nameof(SensorSearchText));
            ApplySensorTreeFilter();
        }
    }

    /// <summary>
    /// Mirrors SensorSearchText but reapplies only the hardware info filter.
    /// </summary>
    public string HardwareInfoSearchText
    {
        get => _hardwareInfoSearchText;
        set
        {
            var next = value ?? string.Empty;
            if (_hardwareInfoSearchText == next)
                return;

            _hardwareInfoSearchText = next;
            OnPropertyChanged(nameof(HardwareInfoSearchText));
            ApplyHardwareInfoFilter();
        }
    }

    #endregion

    /// <summary>
    /// Rebuilds the whole log pane from scratch on each call: a hero with the entry count and the
    /// Copy and Clear buttons, then one row per entry. Any exception is routed to CrashProbe.Fail
    /// rather than to the log itself.
    /// </summary>
    private void RenderLog()
    {
        PcPaneLog.Children.Clear();
        try
        {
            List<PcInfoLog.Entry> entries = PcInfoLog.Snapshot();

            // The copy handler takes a fresh Snapshot when clicked, so it includes entries added
            // after this render. Each line reads like "14:03:07 [sensors] ERROR PawnIO: ...",
            // using invariant-culture time.
            Button copy = new Button { Content = LangExtension.Get("pc_log_copy", "Copy"), Style = SwUi.StyleOf("SwBtn2") };
            copy.Click += (_, _) =>
            {
                try
                {
                    string text = string.Join(Environment.NewLine,
                        PcInfoLog.Snapshot().Select(x => x.Time.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                                                         + " [" + x.Area + "] " + (x.IsError ? "ERROR " : "") + x.Message));
                    var dp = new DataPackage();
                    dp.SetText(text);
                    Clipboard.SetContent(dp);
                }
                catch (Exception ex) { PcInfoLog.Add("ui", "Schowek: " + ex.Message, true); }
            };

            Button clear = new Button { Content = LangExtension.Get("pc_log_clear", "Clear"), Style = SwUi.StyleOf("SwBtn2") };
            clear.Click += (_, _) =>
            {
                // Re-rendering after clearing makes the count chip read 0 and switches the pane to
                // the empty placeholder.
                PcInfoLog.Clear();
                RenderLog();
            };

            PcPaneLog.Children.Add(SwUi.Hero(
                new Viewbox { Width = 26, Height = 26, Child = SwUi.Glyph("\uE9F9", "SwAccHiBrush", 20) },
                SwUi.HeroTitle(LangExtension.Get("pc_tab_log", "Log")),
                LangExtension.Get("pc_log_desc", ""),
                SwUi.StatusChip(string.Format(LangExtension.Get("pc_log_entries", "Entries: {0}"), entries.Count), false),
                copy, clear));

            // An empty log shows a single placeholder row and returns before the entry loop.
            if (entries.Count == 0)
            {
                PcPaneLog.Children.Add(SwUi.Row(SwUi.Glyph("\uE73E", "SwAccHiBrush", 16), LangExtension.Get("pc_log_empty", "Empty"), LangExtension.Get("pc_log_empty_hint", ""), null, false));
                return;
            }

            // Rows are added in reverse snapshot order. The caption time uses the current culture,
            // unlike the copy text, which uses the invariant culture.
            foreach (PcInfoLog.Entry e in entries.AsEnumerable().Reverse())
            {
                string caption = e.Time.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture)
                                 + "  ·  " + AreaName(e.Area);
                PcPaneLog.Children.Add(SwUi.Row(
                    SwUi.Glyph(e.IsError ? "\uE7BA" : "\uE946", e.IsError ? "SwWarnBrush" : "SwIconBrush", 16),
                    caption, e.Message, null, false));
            }
        }
        catch (Exception ex) { CrashProbe.Fail("PC log view", ex); }
    }

    /// <summary>
    /// Looks up key "pc_log_area_" plus the area, e.g. "pc_log_area_sensors", and passes the raw
    /// area as the fallback text.
    /// </summary>
    private static string AreaName(string area) => LangExtension.Get("pc_log_area_" + area, area);

    /// <summary>
    /// Rebuilds the info pane and does nothing when PcInfoHost is null. Exceptions are logged as
    /// "ui" error entries, so they appear on the log tab instead of reaching CrashProbe.
    /// </summary>
    private void RenderInfo()
    {
        if (PcInfoHost == null) return;
        PcInfoHost.Children.Clear();

        try
        {
            PcInfoHost.Children.Add(SwUi.Hero(
                new Viewbox { Width = 26, Height = 26, Child = SwUi.Glyph("\uE946", "SwAccHiBrush", 20) },
                SwUi.HeroTitle(LangExtension.Get("pc_info_title", "Where the data comes from")),
                LangExtension.Get("pc_info_desc", "")));

            PcInfoHost.Children.Add(SwUi.Section(LangExtension.Get("pc_info_sources", "Sources")));

            // Falls back to an empty string when either the version control or its text is null.
            string ver = CurrentHardwareMonitorLibVer?.Text ?? "";
            PcInfoHost.Children.Add(SwUi.Row(SwUi.Glyph("\uE9D9", "SwIconBrush", 16),
                LangExtension.Get("pc_info_sensors", "Live sensors"), ver,
                SwUi.StatusChip(LangExtension.Get("pc_info_active", "Works"), false), false));

            // If the installation check throws, it is logged and the result stays false, so the
            // install button is offered.
            bool pawnInstalled = false;
            try { pawnInstalled = PawnIoInstaller.IsInstalled(); }
            catch (Exception ex) { PcInfoLog.Add("sensors", "PawnIO: " + ex.Message, true); }

            FrameworkElement pawnRight;
            if (pawnInstalled)
            {
                pawnRight = SwUi.StatusChip(LangExtension.Get("pc_info_pawn_ok", "Installed"), false);
            }
            else
            {
                Button pawn = new Button { Content = LangExtension.Get("pc_info_pawn_install", "Install"), Style = SwUi.StyleOf("SwAccentButton") };
                pawn.Click += AboutPawnIo_Click;
                pawnRight = pawn;
            }
            // The last argument is the warn flag; it is true only when PawnIO is missing, which
            // highlights the row.
            PcInfoHost.Children.Add(SwUi.Row(SwUi.Glyph("\uE72E", "SwIconBrush", 16), "PawnIO",
                pawnInstalled ? LangExtension.Get("pc_info_pawn_ok_hint", "") : LangExtension.Get("pc_info_pawn_missing", ""),
                pawnRight, !pawnInstalled));

            PcInfoHost.Children.Add(SwUi.Row(SwUi.Glyph("\uE7F8", "SwIconBrush", 16), LangExtension.Get("pc_info_specs", "Specs"), LangExtension.Get("pc_info_specs_src", ""), null, false));
            // Now adds the current source only when _devices (or _drivers below) is non-null and
            // reports a non-empty Source.
            PcInfoHost.Children.Add(SwUi.Row(SwUi.Glyph("\uE772", "SwIconBrush", 16), LangExtension.Get("pc_tab_devices", "Devices"), LangExtension.Get("pc_info_devices_src", "") + Now(_devices?.Source), null, false));
            PcInfoHost.Children.Add(SwUi.Row(SwUi.Glyph("\uE90F", "SwIconBrush", 16), LangExtension.Get("pc_tab_drivers", "Drivers"), LangExtension.Get("pc_info_drivers_src", "") + Now(_drivers?.Source), null, false));
            PcInfoHost.Children.Add(SwUi.Row(SwUi.Glyph("\uE7F4", "SwIconBrush", 16), LangExtension.Get("pc_info_monitors", "Monitors"), LangExtension.Get("pc_info_monitors_src", ""), null, false));

            // The count is read from a new snapshot taken at render time; it does not update until
            // RenderInfo runs again.
            List<PcInfoLog.Entry> entries = PcInfoLog.Snapshot();
            PcInfoHost.Children.Add(SwUi.Row(SwUi.Glyph("\uE9F9", "SwIconBrush", 16), LangExtension.Get("pc_tab_log", "Log"),
                string.Format(LangExtension.Get("pc_log_entries", "Entries: {0}"), entries.Count) + ". " + LangExtension.Get("pc_info_log_hint", ""),
                LogButton(), false));

            PcInfoHost.Children.Add(SwUi.Section(LangExtension.Get("pc_info_details", "Sensor details")));
        }
        catch (Exception ex) { PcInfoLog.Add("ui", "Informacje: " + ex.Message, true); }
    }

    /// <summary>
    /// Returns "" for a null or empty source; otherwise it returns two spaces plus the formatted
    /// text, e.g. "  Now: WMI" with the default format, so it can be appended directly after a
    /// hint.
    /// </summary>
    private static string Now(string source) => string.IsNullOrEmpty(source) ? "" : ("  " + string.Format(LangExtension.Get("pc_info_now", "Now: {0}"), source));

    /// <summary>
    /// Replaces everything in the pane with one row that carries an active ProgressRing; the pane's
    /// next render clears it again.
    /// </summary>
    private static void ShowLoading(StackPanel pane, string text)
    {
        pane.Children.Clear();
        ProgressRing ring = new ProgressRing { IsActive = true, Width = 20, Height = 20 };
        pane.Children.Add(SwUi.Row(SwUi.Glyph("\uE895", "SwIconBrush", 16), text, LangExtension.Get("pc_loading_hint", ""), ring, false));
    }

    private Button LogButton()
    {
        Button go = new Button { Content = LangExtension.Get("pc_tab_log", "Log"), Style = SwUi.StyleOf("SwBtn2") };
        go.Click += (_, _) => SelectPcTab(5);
        return go;
    }

    /// <summary>
    /// Requires a non-null id, since id.Length is read. An empty id disables the button, the
    /// tooltip shows the full id, and clipboard failures are swallowed silently.
    /// </summary>
    private static Button CopyIdButton(string id)
    {
        Button copy = new Button { Content = LangExtension.Get("pc_dev_copy_id", "Copy ID"), Style = SwUi.StyleOf("SwBtn2"), IsEnabled = id.Length > 0 };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(copy, id);
        copy.Click += (_, _) => { try { Windows.ApplicationModel.DataTransfer.DataPackage dp = new Windows.ApplicationModel.DataTransfer.DataPackage(); dp.SetText(id); Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp); } catch { } };
        return copy;
    }

    /// <summary>
    /// The callback receives trimmed text, e.g. "  cpu " becomes "cpu", and a null Text becomes "".
    /// The automation id makes the box addressable by UI automation.
    /// </summary>
    private static TextBox SearchBox(string id, string placeholder, string text, Action<string> changed)
    {
        TextBox box = new TextBox
        {
            PlaceholderText = placeholder,
            Text = text,
            Style = SwUi.StyleOf("CatalogSearchBox"),
            Height = 34,
            MinHeight = 34,
            Margin = new Thickness(0, 0, 0, 10)
        };
        AutomationProperties.SetAutomationId(box, id);
        box.TextChanged += (_, _) => changed((box.Text ?? "").Trim());
        return box;
    }

    /// <summary>
    /// The local open flag is captured by the click closure, so each group keeps its own expanded
    /// state; the body visibility and the button label always change together.
    /// </summary>
    private static FrameworkElement Group(string glyph, string title, int count, bool warn, FrameworkElement body, bool expanded, string hint)
    {
        StackPanel wrap = new StackPanel();
        bool open = expanded;
        Button toggle = new Button { Content = LangExtension.Get(expanded ? "pc_group_hide" : "pc_group_show", expanded ? "Hide" : "Show"), Style = SwUi.StyleOf("SwBtn2") };
        body.Visibility = expanded ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        toggle.Click += (_, _) =>
        {
            open = !open;
            body.Visibility = open ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            toggle.Content = LangExtension.Get(open ? "pc_group_hide" : "pc_group_show", open ? "Hide" : "Show");
        };
        // With the default format, count 12 and hint "stale" give "12. stale"; an empty hint
        // leaves just "12".
        string detail = string.Format(LangExtension.Get("pc_group_count", "{0}"), count) + (string.IsNullOrEmpty(hint) ? "" : ". " + hint);
        wrap.Children.Add(SwUi.Row(SwUi.Glyph(glyph, "SwIconBrush", 16), title, detail, toggle, warn));
        wrap.Children.Add(body);
        return wrap;
    }

    /// <summary>
    /// An overview tile: a live reading with an optional hint line. Clicking runs the given action.
    /// </summary>
    private static FrameworkElement QuickTile(string glyph, string label, string value, string sub, bool warn, Action click)
    {
        // The label is upper-cased with the invariant culture so casing does not vary by locale;
        // the bold small caps plus wide character spacing form the tile's caption line.
        StackPanel text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(),
            FontFamily = SwUi.Font("SwFontBold"),
            FontSize = 10,
            CharacterSpacing = 80,
            Foreground = SwUi.Brush("SwDimBrush")
        });
        text.Children.Add(new TextBlock
        {
            Text = value,
            FontFamily = SwUi.Font("SwFontBold"),
            FontSize = 19,
            Foreground = SwUi.Brush("SwFgBrush"),
            TextWrapping = TextWrapping.WrapWholeWords
        });
        // The hint line is added only for a non-empty sub, so sub must not be null. The hint is
        // trimmed to one line with an ellipsis so long text cannot grow the tile.
        if (sub.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = sub,
                Style = SwUi.StyleOf("SwSetRowHint"),
                Foreground = SwUi.Brush(warn ? "SwWarnBrush" : "SwMutedBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
        // Card always returns a Border, so this pattern match succeeds and warn tiles also get a
        // warning-colored border next to the warning icon and hint.
        FrameworkElement card = Card(SwUi.Glyph(glyph, warn ? "SwWarnBrush" : "SwAccHiBrush", 17), text);
        if (warn && card is Border warnTile)
            warnTile.BorderBrush = SwUi.Brush("SwWarnBrush");
        // With a null action the tile stays inert: no hand cursor and no Tapped handler.
        if (click != null)
        {
            UiCursor.SetKind(card, "Hand");
            card.Tapped += (_, _) => click();
        }
        return card;
    }

    /// <summary>
    /// Puts the icon in an auto-width column and the body in a star column, so the body takes the
    /// remaining width and wraps inside it.
    /// </summary>
    private static FrameworkElement Card(FrameworkElement icon, FrameworkElement body)
    {
        Grid inner = new Grid { ColumnSpacing = 12 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.Children.Add(new Border { Style = SwUi.StyleOf("SwSetRowIco"), VerticalAlignment = VerticalAlignment.Top, Child = icon });
        Grid.SetColumn(body, 1);
        inner.Children.Add(body);
        return new Border
        {
            Background = SwUi.Brush("SwCardBrush"),
            BorderBrush = SwUi.Brush("SwTileBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = (Microsoft.UI.Xaml.CornerRadius)Microsoft.UI.Xaml.Application.Current.Resources["SwRadiusS"],
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 8, 8),
            Child = inner
        };
    }

    /// <summary>
    /// Shell execution lets target be a URL, a document or a program. A launch failure becomes an
    /// error entry in the given area instead of an exception.
    /// </summary>
    private static void Launch(string target, string area)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PcInfoLog.Add(area, string.Format(LangExtension.Get("pc_log_launch", "{0}: {1}"), target, ex.Message), true);
        }
    }
}
