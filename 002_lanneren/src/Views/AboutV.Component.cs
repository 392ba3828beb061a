/*
 * Builds the PC information page entirely in code and defines the data shapes its live updates
 * use. InitializeComponent creates every control, stores it in a field, wires its handlers and
 * stacks seven panes in one host. Only the overview pane starts visible, which matches the
 * Overview tab being checked first. Tabs carry Tag indexes 0–6, and NewTabIds maps 3–6 to the ids
 * whose red badges fab shows until SeenNew records them. A dispatcher timer tick goes through faq
 * to OnMonitorTick, and live CPU, GPU and RAM clock text follows properties through one-way
 * bindings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CommunityToolkit.WinUI.Media;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using Svg;
using Microsoft.UI.Xaml.Shapes;
using LibreHardwareMonitor.Hardware;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace lanneren.Views;

public sealed partial class AboutV : UserControl, INotifyPropertyChanged, lanneren.Core.ITrayRestorable
{
    /// <summary>
    /// Five characters, each the low 16 bits of an XOR of two constants, computed once when the
    /// type initializes; unchecked keeps the narrowing cast from throwing in a checked context.
    /// </summary>
    private static readonly string NvmlKeyPrefix = new string(new[]
    {
        unchecked((char)(917447340u ^ 917447362u)),
        unchecked((char)(1355317073u ^ 1355317031u)),
        unchecked((char)(1905845900u ^ 1905845985u)),
        unchecked((char)(1482302163u ^ 1482302143u)),
        unchecked((char)(729743112u ^ 729743220u)),
    });

    /// <summary>
    /// The set compares case-insensitively, so a class reported as "Display" or "net" matches as
    /// well.
    /// </summary>
    private static readonly HashSet<string> KeyDriverClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "DISPLAY", "NET", "MEDIA", "BLUETOOTH"
    };

    /// <summary>
    /// Keyed by the tab Tag read as an index. Overview, Specs and Sensors (0–2) have no entry, so
    /// they never carry a new-badge id. The ids equal the ones passed to NewBadge.
    /// </summary>
    private static readonly Dictionary<int, string> NewTabIds = new()
    {
        [3] = "pc-devices",
        [4] = "pc-drivers",
        [5] = "pc-log",
        [6] = "pc-info"
    };

    private static readonly string[] RealGpuNames = { "GeForce", "RTX", "GTX", "Radeon RX", "Radeon Pro", "Quadro", "Arc" };

    private StackPanel about_pc_root;
    /// <summary>
    /// Render transform of the single pane host, so shifting it moves every pane together.
    /// </summary>
    private TranslateTransform ContentShift;
    private StackPanel AboutLoadHost;
    private Border AboutPawnIoBanner;
    private StackPanel PcPaneOverview;
    private StackPanel PcPaneSpecs;
    private StackPanel PcPaneSensors;
    private StackPanel PcPaneDevices;
    private StackPanel PcPaneDrivers;
    private StackPanel PcPaneLog;
    private StackPanel PcPaneInfo;
    private StackPanel PcInfoHost;
    private Image loadingdata;
    private TextBlock CurrentHardwareMonitorLibVer;
    private Border AllSensorsPanel;
    private TextBox SensorSearchBox;
    private Grid SensorTreeHeader;
    private Border SensorTreeContainer;
    private ListView SensorTreeItems;
    private StackPanel SensorTreeLoading;
    private TextBlock SensorSearchEverythingLabel;
    private ToggleSwitch SensorSearchModeSwitch;
    private TextBlock SensorSearchCategoriesLabel;
    private RadioButton SensorHwFilter_All;
    private RadioButton SensorHwFilter_Cpu;
    private RadioButton SensorHwFilter_Gpu;
    private RadioButton SensorHwFilter_Ram;
    private RadioButton SensorHwFilter_Disks;
    private RadioButton SensorHwFilter_Network;
    private ComboBox CpuTempSourceModeCombo;
    private ComboBox CpuTempSourceSensorCombo;
    private StackPanel SystemSpecsPanel;
    private TextBox HardwareInfoSearchBox;
    private TextBlock HardwareInfoSearchEverythingLabel;
    private ToggleSwitch HardwareInfoSearchModeSwitch;
    private TextBlock HardwareInfoSearchCategoriesLabel;
    private TextBlock MAINNAME;
    private TextBlock updatingData;
    private TextBlock GPU_Model;
    private TextBlock GPU_Company;
    private TextBlock GPU_Drivers;
    private TextBlock Ram_capacity;
    private TextBlock Ram_speed;
    private TextBlock Ram_timings;
    private TextBlock Ram_Channels;
    private TextBlock Ram_Banklabel;
    private TextBlock Ram_ManuFac;
    private TextBlock Ram_PartNumber;
    private TextBlock Ram_Revision;
    private TextBlock Ram_DramMaker;
    private TextBlock Ram_Die;
    private TextBlock Ram_Ic;
    private TextBlock Ram_Density;
    private TextBlock Ram_Source;
    private TextBlock Ram_Profiles;
    private TextBlock Ram_basespeed;
    private Border XmpExpoBadge;
    private TextBlock Ram_voltage;
    private TextBlock XmpExpoBadgeText;
    private TextBlock cpu;
    private TextBlock cpufreqmax;
    private TextBlock socket;
    private TextBlock cores;
    private TextBlock threads;
    private TextBlock PCName;
    private TextBlock SpecOs;
    private TextBlock SpecBoard;
    private TextBlock SpecBios;
    private StackPanel PcHeroHost;
    private StackPanel PcQuickHost;
    private StackPanel PcDisksHost;
    private TextBlock RamClockLiveText;
    private StackPanel RamBoardHost;
    private Button RamMoreBtn;
    private TextBlock GpuClockLiveText;
    private TextBlock CpuClockLiveText;
    private Grid RefreshCountdownHost;
    private ComboBox RefreshIntervalCombo;
    /// <summary>
    /// Added after the combo in the same Grid cell, so it draws on top of the combo.
    /// </summary>
    private Microsoft.UI.Xaml.Shapes.Path RefreshCountdownArc;
    private Button AboutPawnIoBtn;
    private TextBlock AboutLoadLabel;
    private ProgressBar AboutLoadBar;
    private RadioButton PcTab_Overview;
    private RadioButton PcTab_Specs;
    private RadioButton PcTab_Sensors;
    private RadioButton PcTab_Devices;
    private RadioButton PcTab_Drivers;
    private RadioButton PcTab_Log;
    private RadioButton PcTab_Info;
    private Ellipse PcNew_Info;
    private Ellipse PcNew_Log;
    private Ellipse PcNew_Drivers;
    private Ellipse PcNew_Devices;

    /// <summary>
    /// Events are attached before any child exists, and the root's Loaded handler, LoadWrap_Main,
    /// runs only once the tree is in place. Refresh items show seconds in the current culture but
    /// keep milliseconds as an invariant Tag. For example, 4500 shows as "4.5 s" ("4,5 s" where
    /// comma is the decimal mark) with Tag "4500", and "0.#" turns 1000 into "1 s". Each
    /// SensorTreeRow gets its node when its container's content changes, because the template sets
    /// no binding. Both RAM "more" buttons share RamMore_Click.
    /// </summary>
    private void InitializeComponent()
    {
        Unloaded += Timer_Unload;
        SizeChanged += AboutPage_SizeChanged;

        about_pc_root = new StackPanel { Spacing = 12 };
        about_pc_root.Loaded += LoadWrap_Main;
        Content = about_pc_root;

        // Tab bar with "new" badges
        PcTab_Overview = new RadioButton { GroupName = "PcTabs", Content = LangExtension.Get("pc_tab_overview", "Overview"), Tag = "0", IsChecked = true };
        PcTab_Specs = new RadioButton { GroupName = "PcTabs", Content = LangExtension.Get("pc_log_area_specs", "Specs"), Tag = "1" };
        PcTab_Sensors = new RadioButton { GroupName = "PcTabs", Content = LangExtension.Get("pc_log_area_sensors", "Sensors"), Tag = "2" };
        PcTab_Devices = new RadioButton { GroupName = "PcTabs", Content = LangExtension.Get("pc_log_area_devices", "Devices"), Tag = "3" };
        PcTab_Drivers = new RadioButton { GroupName = "PcTabs", Content = LangExtension.Get("pc_tab_drivers", "Drivers"), Tag = "4" };
        PcTab_Log = new RadioButton { GroupName = "PcTabs", Content = LangExtension.Get("pc_tab_log", "Log"), Tag = "5" };
        PcTab_Info = new RadioButton { GroupName = "PcTabs", Content = LangExtension.Get("pc_tab_info", "Info"), Tag = "6" };
        PcTab_Overview.Checked += PcTab_Checked;
        PcTab_Specs.Checked += PcTab_Checked;
        PcTab_Sensors.Checked += PcTab_Checked;
        PcTab_Devices.Checked += PcTab_Checked;
        PcTab_Drivers.Checked += PcTab_Checked;
        PcTab_Log.Checked += PcTab_Checked;
        PcTab_Info.Checked += PcTab_Checked;

        PcNew_Devices = NewBadge("pc-devices");
        PcNew_Drivers = NewBadge("pc-drivers");
        PcNew_Log = NewBadge("pc-log");
        PcNew_Info = NewBadge("pc-info");

        var tabBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        tabBar.Children.Add(PcTab_Overview);
        tabBar.Children.Add(PcTab_Specs);
        tabBar.Children.Add(PcTab_Sensors);
        tabBar.Children.Add(WithBadge(PcTab_Devices, PcNew_Devices));
        tabBar.Children.Add(WithBadge(PcTab_Drivers, PcNew_Drivers));
        tabBar.Children.Add(WithBadge(PcTab_Log, PcNew_Log));
        tabBar.Children.Add(WithBadge(PcTab_Info, PcNew_Info));

        // Refresh interval with countdown arc
        RefreshIntervalCombo = new ComboBox();
        foreach (var ms in new[] { 1000, 2000, 4500, 10000 })
            RefreshIntervalCombo.Items.Add(new ComboBoxItem { Content = (ms / 1000.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " s", Tag = ms.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        RefreshIntervalCombo.SelectionChanged += RefreshIntervalCombo_SelectionChanged;
        RefreshCountdownArc = new Microsoft.UI.Xaml.Shapes.Path { StrokeThickness = 2, Stroke = new SolidColorBrush(Colors.Gray) };
        RefreshCountdownHost = new Grid();
        RefreshCountdownHost.Children.Add(RefreshIntervalCombo);
        RefreshCountdownHost.Children.Add(RefreshCountdownArc);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        header.Children.Add(tabBar);
        header.Children.Add(RefreshCountdownHost);
        about_pc_root.Children.Add(header);

        // Loading state
        AboutLoadLabel = new TextBlock();
        AboutLoadBar = new ProgressBar { IsIndeterminate = true };
        AboutLoadHost = new StackPanel { Spacing = 6 };
        AboutLoadHost.Children.Add(AboutLoadLabel);
        AboutLoadHost.Children.Add(AboutLoadBar);
        about_pc_root.Children.Add(AboutLoadHost);

        // Driver banner
        AboutPawnIoBtn = new Button { Content = lanneren.Properties.Langs.lang.PawnIO_About_Title };
        ToolTipService.SetToolTip(AboutPawnIoBtn, lanneren.Properties.Langs.lang.PawnIO_About_Description);
        AboutPawnIoBtn.Click += AboutPawnIo_Click;
        AboutPawnIoBanner = new Border { Child = AboutPawnIoBtn, Visibility = Visibility.Collapsed };
        about_pc_root.Children.Add(AboutPawnIoBanner);

        // Panes
        ContentShift = new TranslateTransform();
        var paneHost = new StackPanel { RenderTransform = ContentShift };
        about_pc_root.Children.Add(paneHost);

        // Overview
        MAINNAME = new TextBlock();
        updatingData = new TextBlock();
        PcHeroHost = new StackPanel();
        PcQuickHost = new StackPanel();
        PcDisksHost = new StackPanel();
        PcPaneOverview = new StackPanel { Spacing = 8 };
        PcPaneOverview.Children.Add(MAINNAME);
        PcPaneOverview.Children.Add(updatingData);
        PcPaneOverview.Children.Add(PcHeroHost);
        PcPaneOverview.Children.Add(PcQuickHost);
        PcPaneOverview.Children.Add(PcDisksHost);
        paneHost.Children.Add(PcPaneOverview);

        // Specs
        HardwareInfoSearchBox = new TextBox { PlaceholderText = lanneren.Properties.Langs.lang.Search };
        HardwareInfoSearchBox.TextChanged += HardwareInfoSearchBox_TextChanged;
        HardwareInfoSearchEverythingLabel = LangText(lanneren.Properties.Langs.lang.About_SearchEverything);
        HardwareInfoSearchModeSwitch = new ToggleSwitch();
        HardwareInfoSearchModeSwitch.Toggled += SearchByCategories_Toggled;
        HardwareInfoSearchCategoriesLabel = LangText(lanneren.Properties.Langs.lang.About_SearchCategories);
        var specsSearchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        specsSearchRow.Children.Add(HardwareInfoSearchBox);
        specsSearchRow.Children.Add(HardwareInfoSearchEverythingLabel);
        specsSearchRow.Children.Add(HardwareInfoSearchModeSwitch);
        specsSearchRow.Children.Add(HardwareInfoSearchCategoriesLabel);

        GPU_Model = new TextBlock();
        GPU_Company = new TextBlock();
        GPU_Drivers = new TextBlock();
        GpuClockLiveText = new TextBlock();
        GpuClockLiveText.SetBinding(TextBlock.TextProperty, OneWayBinding(nameof(GpuCoreClock)));
        Ram_capacity = new TextBlock();
        Ram_speed = new TextBlock();
        Ram_timings = new TextBlock();
        Ram_Channels = new TextBlock();
        Ram_Banklabel = new TextBlock();
        Ram_ManuFac = new TextBlock();
        Ram_PartNumber = new TextBlock();
        Ram_Revision = new TextBlock();
        Ram_DramMaker = new TextBlock();
        Ram_Die = new TextBlock();
        Ram_Ic = new TextBlock();
        Ram_Density = new TextBlock();
        Ram_Source = new TextBlock();
        Ram_Profiles = new TextBlock();
        Ram_basespeed = new TextBlock();
        XmpExpoBadgeText = new TextBlock();
        XmpExpoBadge = new Border { Child = XmpExpoBadgeText };
        Ram_voltage = new TextBlock();
        var ramMoreInline = new Button();
        ramMoreInline.Click += RamMore_Click;
        RamClockLiveText = new TextBlock();
        RamClockLiveText.SetBinding(TextBlock.TextProperty, OneWayBinding(nameof(RamCurrentMhz)));
        RamBoardHost = new StackPanel();
        RamMoreBtn = new Button();
        RamMoreBtn.Click += RamMore_Click;
        cpu = new TextBlock();
        cpufreqmax = new TextBlock();
        socket = new TextBlock();
        cores = new TextBlock();
        threads = new TextBlock();
        CpuClockLiveText = new TextBlock();
        CpuClockLiveText.SetBinding(TextBlock.TextProperty, OneWayBinding(nameof(CpuClock)));
        PCName = new TextBlock();
        SpecOs = new TextBlock();
        SpecBoard = new TextBlock();
        SpecBios = new TextBlock();

        SystemSpecsPanel = new StackPanel { Name = "SystemSpecsPanel", Spacing = 4 };
        foreach (var element in new UIElement[]
        {
            GPU_Model, GPU_Company, GPU_Drivers, GpuClockLiveText,
            Ram_capacity, Ram_speed, Ram_timings, Ram_Channels, Ram_Banklabel, Ram_ManuFac, Ram_PartNumber,
            Ram_Revision, Ram_DramMaker, Ram_Die, Ram_Ic, Ram_Density, Ram_Source, Ram_Profiles, Ram_basespeed,
            XmpExpoBadge, Ram_voltage, ramMoreInline, RamClockLiveText, RamBoardHost, RamMoreBtn,
            cpu, cpufreqmax, socket, cores, threads, CpuClockLiveText,
            PCName, SpecOs, SpecBoard, SpecBios
        })
        {
            SystemSpecsPanel.Children.Add(element);
        }

        PcPaneSpecs = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        PcPaneSpecs.Children.Add(specsSearchRow);
        PcPaneSpecs.Children.Add(SystemSpecsPanel);
        PcPaneSpecs.Children.Add(BuildAboutHardwareLayout());
        paneHost.Children.Add(PcPaneSpecs);

        // Sensors
        SensorSearchBox = new TextBox { PlaceholderText = lanneren.Properties.Langs.lang.Search };
        SensorSearchBox.TextChanged += SensorSearchBox_TextChanged;
        SensorSearchEverythingLabel = LangText(lanneren.Properties.Langs.lang.About_SearchEverything);
        SensorSearchModeSwitch = new ToggleSwitch();
        SensorSearchModeSwitch.Toggled += SearchByCategories_Toggled;
        SensorSearchCategoriesLabel = LangText(lanneren.Properties.Langs.lang.About_SearchCategories);
        var expandAll = LangButton(lanneren.Properties.Langs.lang.AboutSensorExpandAll);
        expandAll.Click += SensorExpandAll_Click;
        var collapseAll = LangButton(lanneren.Properties.Langs.lang.AboutSensorCollapseAll);
        collapseAll.Click += SensorCollapseAll_Click;
        var exportCsv = new Button { Content = LangExtension.Get("pc_export_csv_title", "Export CSV") };
        exportCsv.Click += SensorExportCsv_Click;
        var sensorToolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sensorToolbar.Children.Add(SensorSearchBox);
        sensorToolbar.Children.Add(SensorSearchEverythingLabel);
        sensorToolbar.Children.Add(SensorSearchModeSwitch);
        sensorToolbar.Children.Add(SensorSearchCategoriesLabel);
        sensorToolbar.Children.Add(expandAll);
        sensorToolbar.Children.Add(collapseAll);
        sensorToolbar.Children.Add(exportCsv);

        SensorHwFilter_All = new RadioButton { GroupName = "SensorHwFilter", Content = LangExtension.Get("bench_hist_all", "All"), Tag = "all", IsChecked = true };
        SensorHwFilter_Cpu = new RadioButton { GroupName = "SensorHwFilter", Content = LangExtension.Get("bench_hist_cpu", "CPU"), Tag = "cpu" };
        SensorHwFilter_Gpu = new RadioButton { GroupName = "SensorHwFilter", Content = LangExtension.Get("bench_hist_gpu", "GPU"), Tag = "gpu" };
        SensorHwFilter_Ram = new RadioButton { GroupName = "SensorHwFilter", Content = LangExtension.Get("bench_hist_ram", "RAM"), Tag = "memory" };
        SensorHwFilter_Disks = new RadioButton { GroupName = "SensorHwFilter", Content = LangExtension.Get("pc_disks", "Disks"), Tag = "storage" };
        SensorHwFilter_Network = new RadioButton { GroupName = "SensorHwFilter", Content = LangExtension.Get("bench_hist_net", "Network"), Tag = "network" };
        SensorHwFilter_All.Checked += SensorHwFilter_Checked;
        SensorHwFilter_Cpu.Checked += SensorHwFilter_Checked;
        SensorHwFilter_Gpu.Checked += SensorHwFilter_Checked;
        SensorHwFilter_Ram.Checked += SensorHwFilter_Checked;
        SensorHwFilter_Disks.Checked += SensorHwFilter_Checked;
        SensorHwFilter_Network.Checked += SensorHwFilter_Checked;
        var filterRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        filterRow.Children.Add(SensorHwFilter_All);
        filterRow.Children.Add(SensorHwFilter_Cpu);
        filterRow.Children.Add(SensorHwFilter_Gpu);
        filterRow.Children.Add(SensorHwFilter_Ram);
        filterRow.Children.Add(SensorHwFilter_Disks);
        filterRow.Children.Add(SensorHwFilter_Network);

        CpuTempSourceModeCombo = new ComboBox();
        foreach (var (mode, label) in new[] { ("Auto", lanneren.Properties.Langs.lang.CpuTempSourceAuto), ("MaxCores", lanneren.Properties.Langs.lang.CpuTempSourceMaxCores),
                     ("AvgCores", lanneren.Properties.Langs.lang.CpuTempSourceAvgCores), ("Sensor", lanneren.Properties.Langs.lang.CpuTempSourceSensor) })
            CpuTempSourceModeCombo.Items.Add(new ComboBoxItem { Content = label, Tag = mode });
        CpuTempSourceModeCombo.SelectionChanged += CpuTempSourceModeCombo_SelectionChanged;
        CpuTempSourceSensorCombo = new ComboBox();
        CpuTempSourceSensorCombo.SelectionChanged += CpuTempSourceSensorCombo_SelectionChanged;
        var tempSourceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        tempSourceRow.Children.Add(CpuTempSourceModeCombo);
        tempSourceRow.Children.Add(CpuTempSourceSensorCombo);

        SensorTreeHeader = new Grid();
        SensorTreeItems = new ListView
        {
            ItemsSource = FlatSensorRows,
            ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:local='using:lanneren.Views'><local:SensorTreeRow/></DataTemplate>")
        };
        // Each row shows the node its container holds.
        SensorTreeItems.ContainerContentChanging += (_, args) =>
        {
            if (args.ItemContainer.ContentTemplateRoot is SensorTreeRow row) row.Node = args.Item as HardwareMonitorNode;
        };
        SensorTreeContainer = new Border { Child = SensorTreeItems };
        SensorTreeLoading = new StackPanel();

        var sensorsContent = new StackPanel { Spacing = 8 };
        sensorsContent.Children.Add(sensorToolbar);
        sensorsContent.Children.Add(filterRow);
        sensorsContent.Children.Add(tempSourceRow);
        sensorsContent.Children.Add(SensorTreeHeader);
        sensorsContent.Children.Add(SensorTreeContainer);
        sensorsContent.Children.Add(SensorTreeLoading);
        AllSensorsPanel = new Border { Child = sensorsContent };

        PcPaneSensors = new StackPanel { Visibility = Visibility.Collapsed };
        PcPaneSensors.Children.Add(AllSensorsPanel);
        paneHost.Children.Add(PcPaneSensors);

        // Devices, drivers, log
        PcPaneDevices = new StackPanel { Visibility = Visibility.Collapsed };
        PcPaneDrivers = new StackPanel { Visibility = Visibility.Collapsed };
        PcPaneLog = new StackPanel { Visibility = Visibility.Collapsed };
        paneHost.Children.Add(PcPaneDevices);
        paneHost.Children.Add(PcPaneDrivers);
        paneHost.Children.Add(PcPaneLog);

        // Info
        PcInfoHost = new StackPanel();
        loadingdata = new Image();
        CurrentHardwareMonitorLibVer = new TextBlock();
        PcPaneInfo = new StackPanel { Visibility = Visibility.Collapsed };
        PcPaneInfo.Children.Add(PcInfoHost);
        PcPaneInfo.Children.Add(loadingdata);
        PcPaneInfo.Children.Add(CurrentHardwareMonitorLibVer);
        paneHost.Children.Add(PcPaneInfo);

        static Ellipse NewBadge(string id) => new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = new SolidColorBrush(Colors.Red),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Visibility = fab(id)
        };

        static Grid WithBadge(RadioButton tab, Ellipse badge)
        {
            var host = new Grid();
            host.Children.Add(tab);
            host.Children.Add(badge);
            return host;
        }
    }

    /// <summary>
    /// Adapts the DispatcherQueueTimer Tick signature to the parameterless OnMonitorTick.
    /// </summary>
    private void faq(DispatcherQueueTimer sender, object args) => OnMonitorTick();

    /// <summary>
    /// Stays visible until SeenNew has the id. NewBadge reads this once when it builds a badge, so
    /// a later change needs the badge's Visibility set again.
    /// </summary>
    internal static Visibility fab(string id) =>
        lanneren.Core.SeenNew.Has(id) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Display strings for one memory slot, with IsInstalled telling a filled slot from an empty
    /// one.
    /// </summary>
    private sealed class RamSlotRow
    {
        public int SlotNumber;
        public string SlotNumberText;
        public string SlotName;
        public string DisplayGb;
        public string DisplayMhz;
        public string Model;
        public bool IsInstalled;
        public string TooltipText;
    }

    /// <summary>
    /// One sample of live readings. CpuTemp starts as "N/A", and the lists and Snapshot start empty
    /// rather than null.
    /// </summary>
    private sealed class AboutLiveFrame
    {
        public string CpuTemp = "N/A";
        public string CpuTempHint = "";
        public string CpuName;
        public string CpuClock;
        public string GpuName;
        public string GpuTemp;
        public string GpuCoreClock;
        public string GpuMemClock;
        public double CpuLoad;
        public double GpuCoreLoad;
        public double GpuMemoryLoad;
        public float? RamUsed;
        public float? RamAvail;
        public float RamLoad;
        public float RamLiveMhz;
        public float? RamVoltage;
        public string RamTimings = "";
        public List<DimmTempReading> RamTemps = new();
        public List<SensorLiveReading> Sensors = new();
        public IReadOnlyList<lanneren.Core.LhmHardwareSnap> Snapshot = Array.Empty<lanneren.Core.LhmHardwareSnap>();
    }

    /// <summary>
    /// Value, Min and Max are nullable, so a reading can lack any of the three figures.
    /// </summary>
    private readonly struct SensorLiveReading(string key, SensorType type, float? value, float? min, float? max, string name)
    {
        public string Key { get; } = key;
        public SensorType Type { get; } = type;
        public float? Value { get; } = value;
        public float? Min { get; } = min;
        public float? Max { get; } = max;
        public string Name { get; } = name;
    }

    /// <summary>
    /// One DIMM temperature in Celsius, tagged with its slot Number and the Source that reported
    /// it.
    /// </summary>
    private readonly struct DimmTempReading
    {
        public int Number { get; init; }
        public float Celsius { get; init; }
        public string Source { get; init; }
    }

    private readonly struct ExtraSpecLines
    {
        public string Os { get; init; }
        public string Board { get; init; }
        public string Bios { get; init; }
    }
}
