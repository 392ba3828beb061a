/*
 * Builds the pre-check part of the configurator's start screen inside StartPanel: a card listing
 * background processes that can be paused, a system-tips card beside a BIOS card, a hardware card,
 * and section headings. LoadBiosAsync captures the BIOS guide report off the UI thread and then
 * rebuilds the start screen through BuildStart. The pause card reads _picks, the per-name tick
 * states in _pickOn and the choice in _pauseDecision. The Yes, No and change buttons update that
 * state and call BuildStart, so every change shows up by rebuilding the cards rather than editing
 * them in place. For a diagnosis that is not Pro, a paywall card replaces the tips and there are
 * no checkboxes or ask buttons.
 */
namespace lanneren.Views;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using lanneren;
using lanneren.Services;
using lanneren.Services.Config;

public sealed partial class ConfiguratorView : UserControl
{
    // ---- BIOS guide ----
    private Scripts.SystemOpt.BiosGuideReport _bios;
    /// <summary>
    /// Set before the await and cleared after it, so a second LoadBiosAsync call made while a
    /// capture is running returns at once.
    /// </summary>
    private bool _biosBusy;
    /// <summary>
    /// Recreated by each PauseAsk call. It stays null until the ask row is first built, and
    /// UpdatePauseButton does nothing while it is null.
    /// </summary>
    private Button _pauseBtn;
    private const int BiosTimeoutMs = 40000;

    /// <summary>
    /// The two heat results are static, so every instance of this view shares them and they outlive
    /// any single instance.
    /// </summary>
    private static HeatResult _cpuHeat;
    private static HeatResult _gpuHeat;
    private CancellationTokenSource _heatCts;
    private HeatPart _heatPart;
    private Border _heatHost;
    private HeatSample _heatNow;
    private bool _heatHooked;
    private ConfigDiagnosis _diag;
    private bool _answered;
    private bool _diagBusy;
    private bool _showResult;
    private bool _startBlocked;
    private bool _asking;
    private ConfigResult _shown;
    private static ConfigResult _adopted;

    /// <summary>
    /// Capture runs on a thread-pool thread through Task.Run. Any exception is swallowed and leaves
    /// _bios as it was, which is null on a first failure.
    /// </summary>
    private async Task LoadBiosAsync()
    {
        if (_biosBusy) return;
        _biosBusy = true;
        try
        {
            _bios = await Task.Run(Scripts.SystemOpt.BiosGuideSnapshot.Capture);
        }
        catch { }
        _biosBusy = false;
        // The rebuild happens only while no result is shown, the start screen is not blocked and
        // it already has content. A late capture therefore never draws over results and never
        // builds a start screen that was not open.
        if (!_showResult && !_startBlocked && StartPanel.Children.Count > 0) BuildStart();
    }

    /// <summary>
    /// LoadPicksAsync is awaited first so PauseCard sees the loaded _picks. A null diagnosis is not
    /// paywalled here: it gets the tips card with no tip list and no hardware card.
    /// </summary>
    private async Task PrecheckAsync(ConfigDiagnosis d)
    {
        await LoadPicksAsync(d);
        StartPanel.Children.Add(Section(T("cfg_pre_title"), T("cfg_pre_text")));
        StartPanel.Children.Add(PauseCard(d));

        if (d != null && !d.Pro)
        {
            StartPanel.Children.Add(PaywallCard());
            StartPanel.Children.Add(Section(T("cfg_pre_step2_title"), T("cfg_pre_step2_text")));
            return;
        }

        var sys = TipsCard("M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z",
            T("cfg_pre_sys_title"), T("cfg_pre_sys_text"),
            d == null ? null : ConfigPrecheck.SystemTips(d), T("cfg_pre_sys_foot"));
        StartPanel.Children.Add(Adaptive(sys, BiosCard(d), 700, 12));
        if (d != null) StartPanel.Children.Add(HardwareCard(d));
        StartPanel.Children.Add(Section(T("cfg_pre_step2_title"), T("cfg_pre_step2_text")));
    }

    /// <summary>
    /// Same layout as PrecheckAsync, but synchronous. It uses _picks as they are now instead of
    /// loading them first.
    /// </summary>
    private void AddPrecheck(ConfigDiagnosis d)
    {
        StartPanel.Children.Add(Section(T("cfg_pre_title"), T("cfg_pre_text")));
        StartPanel.Children.Add(PauseCard(d));

        if (d != null && !d.Pro)
        {
            StartPanel.Children.Add(PaywallCard());
            StartPanel.Children.Add(Section(T("cfg_pre_step2_title"), T("cfg_pre_step2_text")));
            return;
        }

        var sys = TipsCard("M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z",
            T("cfg_pre_sys_title"), T("cfg_pre_sys_text"),
            d == null ? null : ConfigPrecheck.SystemTips(d), T("cfg_pre_sys_foot"));
        StartPanel.Children.Add(Adaptive(sys, BiosCard(d), 700, 12));
        if (d != null) StartPanel.Children.Add(HardwareCard(d));
        StartPanel.Children.Add(Section(T("cfg_pre_step2_title"), T("cfg_pre_step2_text")));
    }

    /// <summary>The Pause-list card. It does not wait on the diagnosis: while that is still running
    /// it shows a busy line instead of the list.</summary>
    private Border PauseCard(ConfigDiagnosis d)
    {
        // A null diagnosis counts as not Pro here, so rows would show without checkboxes. However,
        // the early return below stops a null diagnosis before any rows are built.
        bool pro = d?.Pro == true;
        var card = Card(false);
        var stack = new StackPanel { Spacing = 12 };

        // Only picks that are not already on the list or in the catalog are on offer.
        var pickable = _picks.Where(p => !p.OnList && !p.Catalog).ToList();
        // The count covers every pick, including those already on the list or in the catalog. With
        // 3 picks of which 2 are on the list, the line still reports 3.
        string line = d == null ? T("cfg_diag_busy")
            : _picks.Count == 0 ? T("cfg_pre_bg_none")
            : Tf("cfg_pre_bg_found", _picks.Count);
        stack.Children.Add(Head("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z", T(""), line, 42));

        if (d == null || _picks.Count == 0) { card.Child = stack; return card; }

        var rows = new StackPanel();
        // Every row after the first gets a top divider line.
        for (int i = 0; i < _picks.Count; i++) rows.Children.Add(PickRow(_picks[i], pro, i > 0));
        stack.Children.Add(new Border { Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 4, 14, 4), Child = rows });

        // Free users see the rows with a spacer instead of a checkbox, followed by a banner. They
        // get no Yes or No choice.
        if (!pro)
        {
            stack.Children.Add(Banner(T("cfg_pre_bg_free"), T("")));
            card.Child = stack;
            return card;
        }

        // The "yes" value shows the done state. The "no" value shows a line with a change link
        // that clears the decision and rebuilds. The empty value shows the ask row, but only if at
        // least one pick is neither on the list nor in the catalog.
        if (_pauseDecision == "yes")
            stack.Children.Add(PauseDone());
        else if (_pauseDecision == "no")
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new TextBlock { Text = T("cfg_pre_bg_left"), Style = (Style)Resources["CfgCap"], VerticalAlignment = VerticalAlignment.Center });
            var again = new HyperlinkButton { Content = T("cfg_pre_bg_change"), Padding = new Thickness(0), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            again.Click += (_, _) => Safe(() => { _pauseDecision = ""; BuildStart(); }, "PauseAgain");
            row.Children.Add(again);
            stack.Children.Add(row);
        }
        else if (pickable.Count > 0)
        {
            stack.Children.Add(PauseAsk());
        }

        // This warning caption is added in every Pro path whenever ConfigPrecheck.PauseListOn()
        // returns false.
        if (!ConfigPrecheck.PauseListOn())
            stack.Children.Add(new TextBlock { Text = T(""), Style = (Style)Resources["CfgCap"], Foreground = Res<Brush>("SwWarnBrush") });
        card.Child = stack;
        return card;
    }

    /// <summary>One row: selection, name, badge, the reason it was found, and the measured RAM and
    /// CPU figures.</summary>
    private FrameworkElement PickRow(BgPick p, bool pro, bool divider)
    {
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 9, 0, 9) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

        // A row is locked when the process is already on the list or in the catalog, or when it
        // was added by the current "yes" decision. Names are compared case-insensitively.
        bool fixedOn = p.OnList || p.Catalog
            || (_pauseDecision == "yes" && _pauseAdded.Contains(p.P.Name, StringComparer.OrdinalIgnoreCase));

        if (pro)
        {
            // The checkbox shows as ticked when the row is locked or was ticked by the user. It
            // can be clicked only while no decision is recorded, so ticks freeze after Yes or No
            // until the change link clears the decision.
            var cb = new CheckBox
            {
                Style = Res<Style>("SwChk"), MinWidth = 0, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                IsChecked = fixedOn || (_pickOn.TryGetValue(p.P.Name, out var on) && on),
                IsEnabled = !fixedOn && _pauseDecision.Length == 0,
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(cb, p.P.Title);
            string n = p.P.Name;
            // The name is copied into n so the handler writes the tick under this row's key. The
            // Yes button label and enabled state are refreshed on each click.
            cb.Click += (_, _) => { _pickOn[n] = cb.IsChecked == true; UpdatePauseButton(); };
            row.Children.Add(cb);
        }
        else row.Children.Add(new Border { Width = 8 });

        var main = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        nameRow.Children.Add(new TextBlock
        {
            Text = p.P.Title, FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 13,
            Foreground = Res<Brush>("SwFgBrush"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 330,
        });
        nameRow.Children.Add(new TextBlock { Text = p.P.Name + ".exe", FontSize = 11, Foreground = Res<Brush>("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center });
        if (fixedOn) nameRow.Children.Add(Badge(T(p.Catalog ? "cfg_pre_bg_catalog" : "cfg_pre_bg_onlist"), "SwAccBrush"));
        else if (p.Default) nameRow.Children.Add(Badge(T("cfg_pre_bg_suggested"), "SwWarnBrush"));
        main.Children.Add(nameRow);
        // The reason text key is built from the pick's Reason. For a Reason of X the key is
        // cfg_pre_why_X.
        main.Children.Add(new TextBlock { Text = T("cfg_pre_why_" + p.Reason), FontSize = 11.5, Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(main, 1);
        row.Children.Add(main);

        // RAM shows "-" when MemMb is 0 or below and is highlighted from 1000 MB up. CPU below 0.1
        // shows as "<0.1%" and is highlighted from 3% up. For example, 2.46 is shown as 2.5%, with
        // Cul's decimal separator.
        var ram = Metric(p.P.MemMb > 0 ? p.P.MemMb.ToString("N0", Cul) + " MB" : "-", "RAM", p.P.MemMb >= 1000);
        Grid.SetColumn(ram, 2);
        row.Children.Add(ram);
        var cpu = Metric(p.P.CpuPct >= 0.1 ? p.P.CpuPct.ToString("0.0", Cul) + "%" : "<" + 0.1.ToString("0.0", Cul) + "%", "CPU", p.P.CpuPct >= 3);
        Grid.SetColumn(cpu, 3);
        row.Children.Add(cpu);

        if (!divider) return row;
        return new Border { BorderBrush = Res<Brush>("SwLineBrush"), BorderThickness = new Thickness(0, 1, 0, 0), Child = row };
    }

    /// <summary>
    /// Shows the value above a small label, both right-aligned. When high is true, the value uses
    /// the warning brush.
    /// </summary>
    private static FrameworkElement Metric(string value, string label, bool high) => new StackPanel
    {
        Spacing = 0, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
        Children =
        {
            new TextBlock { Text = value, FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 12.5, Foreground = Res<Brush>(high ? "SwWarnBrush" : "SwFgBrush"), HorizontalAlignment = HorizontalAlignment.Right },
            new TextBlock { Text = label, FontSize = 10.5, Foreground = Res<Brush>("SwDimBrush"), HorizontalAlignment = HorizontalAlignment.Right },
        },
    };

    /// <summary>
    /// An outlined pill whose border and text share the same brush.
    /// </summary>
    private static Border Badge(string text, string brush) => new()
    {
        BorderBrush = Res<Brush>(brush), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(7, 1, 7, 2), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 10.5, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>(brush) },
    };

    /// <summary>
    /// Uses the same filter as the Yes handler, so the number on the button matches the number of
    /// names sent to AddToPauseList.
    /// </summary>
    private int PickedCount() => _picks.Count(p => !p.OnList && !p.Catalog && _pickOn.TryGetValue(p.P.Name, out var on) && on);

    private void UpdatePauseButton()
    {
        if (_pauseBtn == null) return;
        int n = PickedCount();
        _pauseBtn.Content = Tf("cfg_pre_bg_yes", n);
        _pauseBtn.IsEnabled = n > 0;
    }

    /// <summary>
    /// A new _pauseBtn is created on each build. UpdatePauseButton is called straight away so the
    /// label shows the current tick count and the button is disabled when nothing is ticked.
    /// </summary>
    private FrameworkElement PauseAsk()
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copy = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = T("cfg_pre_bg_ask"), Style = (Style)Resources["CfgTitle"], FontSize = 14 });
        copy.Children.Add(new TextBlock { Text = T(""), Style = (Style)Resources["CfgCap"] });
        grid.Children.Add(copy);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        _pauseBtn = new Button { Style = Res<Style>("SwAccentButton"), MinHeight = 36, Padding = new Thickness(16, 0, 16, 0) };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_pauseBtn, "CfgPauseYes");
        UpdatePauseButton();
        _pauseBtn.Click += (_, _) => Safe(() =>
        {
            // Sends the names of the ticked rows that are not already on the list or in the
            // catalog. The returned list is kept in _pauseAdded, which PickRow uses to lock and
            // badge those rows after the rebuild.
            _pauseAdded = ConfigPrecheck.AddToPauseList(_picks.Where(p => !p.OnList && !p.Catalog
                && _pickOn.TryGetValue(p.P.Name, out var on) && on).Select(p => p.P.Name).ToList());
            _pauseDecision = "yes";
            BuildStart();
        }, "PauseYes");
        var no = new Button { Content = T("cfg_pre_bg_no"), Style = (Style)Resources["CfgSmallButton"], MinHeight = 36 };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(no, "CfgPauseNo");
        // Records the refusal only; nothing is added to the pause list.
        no.Click += (_, _) => Safe(() => { _pauseDecision = "no"; BuildStart(); }, "PauseNo");
        btns.Children.Add(_pauseBtn);
        btns.Children.Add(no);
        Grid.SetColumn(btns, 1);
        grid.Children.Add(btns);
        return grid;
    }
}
