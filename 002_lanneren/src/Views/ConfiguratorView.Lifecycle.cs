/*
 * Builds the configurator page and keeps its start, run and result panels in step with the shared
 * Configurator state. Loaded attaches OnChanged to Configurator.Changed, recovers and loads saved
 * answers, may start a diagnosis, then calls Refresh; Unloaded detaches the handler. OnChanged
 * moves each change onto the UI thread, where Refresh picks the visible panel and builds the run
 * or result content. BuildStart redraws the start panel from the current diagnosis, which is still
 * null while diagnosis is pending, and the tab handler switches between the main, history and
 * settings areas.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core;
using lanneren.Services;
using lanneren.Services.Config;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    /// <summary>
    /// Builds the locked-feature card: a header with a purchase button, then a row of feature
    /// columns, each with a title, a dimmed lock-style icon and a list of checked items.
    /// </summary>
    private Border PaywallCard()
    {
        var p = Card(true);
        var panel = new StackPanel { Spacing = 14 };

        var head = new Grid { ColumnSpacing = 14 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Head("M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z",
            T("cfg_pay_title"), T("cfg_pay_text"), 42));

        var btn = new Button { Content = T("cfg_pay_buy"), Style = Res<Style>("SwAccentButton"),
            MinHeight = 38, Padding = new Thickness(18, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(btn, "CfgPayBuy");
        // Safe wraps the purchase call, and the second argument labels the action.
        btn.Click += (_, _) => Safe(() => TrialUpsellService.OpenPurchase("configurator", false), "PayBuy");
        Grid.SetColumn(btn, 1);
        head.Children.Add(btn);
        panel.Children.Add(head);

        // The loop adds one star-sized column per entry in pre, so the cells always share the
        // width equally; with three entries each gets a third.
        var cols = new Grid { ColumnSpacing = 12 };
        (string icon, string title, string[] items)[] pre =
        {
            ("M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z", "cfg_pre_sys_title",
                new[] { "cfg_pay_sys_1", "cfg_pay_sys_2", "cfg_pay_sys_3" }),
            ("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20", "cfg_pre_bios_title",
                new[] { "cfg_pay_bios_1", "cfg_pay_bios_2", "cfg_pay_bios_3" }),
            ("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2", "cfg_hw_title",
                new[] { "cfg_pay_hw_1", "cfg_pay_hw_2", "cfg_pay_hw_3" })
        };
        for (int i = 0; i < pre.Length; i++)
        {
            // The column is added before Grid.SetColumn(cell, i) so that index i always exists in
            // the grid.
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var (icon, title, items) = pre[i];
            var cell = new Border { Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12) };
            var st = new StackPanel { Spacing = 8 };
            var head2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            head2.Children.Add(Icon(icon, 15, "SwAccBrush", 1.7));
            head2.Children.Add(new TextBlock { Text = T(title), FontFamily = Res<FontFamily>("SwFontSemiBold"),
                FontSize = 13, Foreground = Res<Brush>("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
            head2.Children.Add(Icon("M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z", 12, "SwDimBrush", 1.6));
            st.Children.Add(head2);
            foreach (var it in items)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var d = Icon("M5,12.5 L10,17 L19,7.5", 11, "SwAccBrush", 1.8);
                // Pinning the check icon to the top, nudged down 3 pixels, lines it up with the
                // first line of text when that text wraps.
                d.VerticalAlignment = VerticalAlignment.Top;
                d.Margin = new Thickness(0, 3, 0, 0);
                row.Children.Add(d);
                var tb = new TextBlock { Text = T(it), FontSize = 12, Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(tb, 1);
                row.Children.Add(tb);
                st.Children.Add(row);
            }
            cell.Child = st;
            Grid.SetColumn(cell, i);
            cols.Children.Add(cell);
        }
        panel.Children.Add(cols);

        p.Child = panel;
        return p;
    }

    private List<BgPick> _picks = new();
    /// <summary>
    /// Keys are compared ignoring case, so "Foo" and "foo" refer to the same entry.
    /// </summary>
    private readonly Dictionary<string, bool> _pickOn = new(StringComparer.OrdinalIgnoreCase);
    private float _heatPeakNow = -1f;
    private ConfigAnswers _answers = new();
    private int _lastSeekVersion = -1;

    public ConfiguratorView() => InitializeComponent();

    /// <summary>
    /// Resolves a text key through the string extension Get.
    /// </summary>
    private static string T(string key) => key.Get();
    /// <summary>
    /// Formats the looked-up text with the current culture, so numbers in args follow the user's
    /// locale.
    /// </summary>
    private static string Tf(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);
    /// <summary>
    /// Casts the application-level resource to the requested type; a resource of a different type
    /// throws InvalidCastException here.
    /// </summary>
    private static T2 Res<T2>(string key) => (T2)Application.Current.Resources[key];
    private static CultureInfo Cul => CultureInfo.CurrentCulture;

    private void ConfiguratorView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Detaching before attaching keeps exactly one subscription even if Loaded fires again
            // after the control is re-added.
            Configurator.Changed -= OnChanged;
            Configurator.Changed += OnChanged;
            // Recovery runs before saved answers and state are read, so the reads below see the
            // recovered state.
            Configurator.RecoverIfNeeded();
            SeenNew.Mark("tool-config");
            var saved = Configurator.LoadAnswers();
            // _answered records only whether saved answers exist; when none exist, _answers keeps
            // its fresh default object.
            _answered = saved != null;
            if (saved != null) _answers = saved;
            // The diagnosis is started without awaiting, and both checks stop a second run while
            // one is pending or after one has finished.
            if (_diag == null && !_diagBusy) _ = RunDiagnosisAsync();
            Refresh();
        }
        catch (Exception) { }
    }

    private void ConfiguratorView_Unloaded(object sender, RoutedEventArgs e)
        => Configurator.Changed -= OnChanged;

    private void OnChanged()
    {
        // Changed may be raised off the UI thread, so Refresh is queued onto this view's
        // dispatcher; with no dispatcher the null-conditional call does nothing.
        DispatcherQueue?.TryEnqueue(() => { try { Refresh(); } catch (Exception) { } });
    }

    private async Task DiagnoseAsync()
    {
        _diagBusy = true;
        // The diagnosis runs on the thread pool, and the await resumes on the UI thread, so the
        // field updates and UI rebuild below happen there.
        var d = await Task.Run(ConfigDiagnosis.Run);
        _diag = d;
        _diagBusy = false;
        // Refresh only switches the panels, so the start panel is rebuilt here to show the new diagnosis.
        BuildStart();
        Refresh();
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Named elements can still be null if Checked fires while the XAML is loading, so the
            // handler waits until all three exist.
            if (MainScroll == null || HistoryScroll == null || SettingsScroll == null) return;
            // Any sender other than the history or settings tab counts as the main tab.
            var isHist = sender == TabHistory;
            var isSet = sender == TabSettings;
            MainScroll.Visibility = isHist || isSet ? Visibility.Collapsed : Visibility.Visible;
            HistoryScroll.Visibility = isHist ? Visibility.Visible : Visibility.Collapsed;
            SettingsScroll.Visibility = isSet ? Visibility.Visible : Visibility.Collapsed;
            if (isHist) BuildHistory();
            else if (isSet) BuildSettings();
            else BuildStart();
        }
        catch (Exception) { }
    }

    private void Refresh()
    {
        var running = Configurator.Running;
        var phase = Configurator.Phase;
        // A finished result is taken over only once the run has stopped in one of the three end
        // phases.
        if (!running && (phase == "done" || phase == "stop" || phase == "error"))
        {
            var res = Configurator.Last;
            // Comparing by reference adopts each result object only once, so repeated Changed
            // events for the same result keep the built result panel.
            if (res != null && !ReferenceEquals(res, _adopted))
            {
                _adopted = res;
                _shown = res;
                _showResult = true;
                // Clearing the panel is what makes the check at the end build the new result.
                ResultPanel.Children.Clear();
            }
        }

        // Exactly one panel is shown: RunPanel while running, otherwise ResultPanel if a result is
        // being shown, else StartPanel.
        StartPanel.Visibility = running || _showResult ? Visibility.Collapsed : Visibility.Visible;
        RunPanel.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        ResultPanel.Visibility = !running && _showResult ? Visibility.Visible : Visibility.Collapsed;

        if (running)
        {
            // The run panel is rebuilt on every refresh while running, so it shows the latest
            // progress.
            BuildRun();
            return;
        }
        // An empty ResultPanel is the signal to build; a second refresh for the same result finds
        // children and skips it.
        if (_showResult && _shown != null && ResultPanel.Children.Count == 0)
            BuildResult(_shown);
    }

    private void BuildStart()
    {
        StartPanel.Children.Clear();
        // One snapshot is passed to every builder below, so all cards describe the same diagnosis
        // even if _diag changes during the build.
        var d = _diag;

        StartPanel.Children.Add(StatusBar(d));
        AddPrecheck(d);

        StartPanel.Children.Add(HeroCard(d));

        StartPanel.Children.Add(Section(T("cfg_pc_title"), T("")));
        var two = new Grid { ColumnSpacing = 12 };
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var c1 = DiagCard(d);
        var c2 = BackgroundCard(d);
        Grid.SetColumn(c2, 1);
        two.Children.Add(c1);
        two.Children.Add(c2);
        StartPanel.Children.Add(two);
    }

    private Border StatusBar(ConfigDiagnosis? d)
    {
        var b = new Border { Style = Res<Style>("SwCard"), Padding = new Thickness(18, 10, 18, 10) };
        var g = new Grid { ColumnSpacing = 12, MinHeight = 34 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // missing and outdated exclude each other, and both are false while d is null.
        var missing = d != null && !d.BenchInstalled;
        var outdated = d != null && d.BenchInstalled && !d.BenchLive;
        g.Children.Add(new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center,
            Fill = Res<Brush>(d == null ? "SwDimBrush" : (missing || outdated ? "SwWarnBrush" : "SwAccBrush")) });
        string line;
        if (d == null)
            line = T("cfg_diag_busy");
        else if (missing)
            line = T("cfg_status_nobench");
        else if (outdated)
            line = Tf("cfg_status_oldbench", "0.1.2", d.BenchVersion);
        else
            line = string.Join("  ·  ", new[] { d.Cpu, d.Gpu, d.RamGb > 0 ? $"{d.RamGb} GB RAM" : "", d.Pro ? "PRO" : T("cfg_free") }
                .Where(x => x.Length > 0));
        var tb = new TextBlock { Text = line, Style = (Style)Resources["CfgBody"],
            TextWrapping = outdated ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center };
        if (outdated) tb.Foreground = Res<Brush>("SwWarnBrush");
        Grid.SetColumn(tb, 1);
        g.Children.Add(tb);
        if (missing || outdated)
        {
            var get = new Button
            {
                Content = T(outdated ? "cfg_open_bench" : "cfg_get_bench"), Style = (Style)Resources["CfgSmallButton"],
                VerticalAlignment = VerticalAlignment.Center
            };
            // If no main window is resolved, the null-conditional call skips navigation.
            get.Click += (_, _) => Safe(() => { App.ResolveMainWindow()?.AppShell.NavigateToBenchmark(); }, "GetBench");
            Grid.SetColumn(get, 2);
            g.Children.Add(get);
        }
        b.Child = g;
        return b;
    }
}
