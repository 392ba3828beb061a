/*
 * Runs a modal PRO setup wizard of up to six pages: Configurator results, a live PC check, game
 * selection, goals, background apps to freeze, and a summary. At the end it writes recommended
 * profiles. The constructor decides whether the Configurator page appears, shows the first page
 * and starts the hardware analysis and PC check in the background. Their results later shape the
 * check list, the goal defaults and the freeze preselection. Pages fill in lazily when first
 * shown. ReadAnswers turns every checkbox into a ProQuizAnswers that both the summary and the
 * final apply use. The last Next press applies the profiles on a worker thread, optionally tuned
 * by the Configurator measurement, and sets Applied.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows
{
    public sealed partial class ProHardwareRecommendedWizard : lanneren.Core.Compat.AppWindowBase
    {
        /// <summary>
        /// Becomes true only after ProRecommendedProfilesBootstrap.Apply has returned without
        /// throwing. Closing the wizard earlier, through Cancel, Exit or the Configurator button,
        /// leaves it false.
        /// </summary>
        public bool Applied { get; private set; }

        // Step 1 - Configurator results (only if a usable measurement exists)
        private const int LastStep = 5;
        /// <summary>
        /// Latest stored Configurator measurement, or null when none exists. It is read once in
        /// InitConfiguratorStep.
        /// </summary>
        private lanneren.Engine.Tune.ConfiguratorMeasured _measured;
        /// <summary>
        /// Created only by BuildMeasuredPanel, so it stays null when there is no measurement.
        /// </summary>
        private CheckBox _useMeasured;                         // "use the Configurator results" - step 1
        /// <summary>
        /// Starting value of _step. It is also subtracted everywhere the page number is shown to
        /// the user, so a skipped Configurator page never shows as a gap.
        /// </summary>
        private int _firstStep;                                // 0 = Configurator step shown, 1 = skipped
        private int _step;
        /// <summary>
        /// Filled asynchronously by LoadAdviceAsync, so it can still be null when a page or the
        /// apply step needs it. Those places fall back to a fresh ProHardwareAdvisor.Analyze call.
        /// </summary>
        private ProHardwareAdvice _advice;
        /// <summary>
        /// Null until the PC check finishes, and also null when the check throws. Every reader
        /// checks for null first.
        /// </summary>
        private ProPcCheck _check;
        /// <summary>
        /// Set during the final apply so that repeated Next clicks cannot start a second apply.
        /// </summary>
        private bool _busy;
        private bool _gamesInited;
        private bool _goalsInited;
        /// <summary>
        /// Set only after the candidate list has loaded, or has turned out empty, so the freeze
        /// page is built once.
        /// </summary>
        private bool _freezeLoaded;
        /// <summary>
        /// Both the measurement and a ticked checkbox are required. With no measurement the
        /// checkbox is never created, and this stays false.
        /// </summary>
        private bool UseMeasured => _measured != null && _useMeasured?.IsChecked == true;

        /// <summary>
        /// Loads the measurement and decides whether page 0 exists. It must run before _step is
        /// seeded from _firstStep in the constructor.
        /// </summary>
        private void InitConfiguratorStep()
        {
            _measured = lanneren.Engine.Tune.ConfiguratorMeasured.Latest();
            bool hasConfigurator = ConfiguratorMenu() != null;      // the app's own Configurator page
            // The page is shown when either a measurement exists or the app has a Configurator
            // menu entry. With neither, page numbering starts at 1.
            _firstStep = (_measured != null || hasConfigurator) ? 0 : 1;

            ConfigPanel.Children.Clear();
            // A measurement takes precedence. The "run a test" panel appears only when there is no
            // measurement but the Configurator can be opened.
            if (_measured != null) BuildMeasuredPanel(_measured, hasConfigurator);
            else if (hasConfigurator) BuildNoTestPanel();
            // (without a Configurator the step is not even shown - _firstStep = 1)
        }

        /// <summary>
        /// The title depends only on whether a measurement exists, not on whether the Configurator
        /// menu is reachable.
        /// </summary>
        private string ConfigStepTitle() => _measured == null
            ? lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_title_none", "Measure first? (optional)")
            : lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_title_found", "Your Configurator test");

        /// <summary>
        /// Builds page 0 when a measurement exists. From top to bottom: a summary card, at most one
        /// warning, one card per measured change, the "use results" checkbox and, if possible, a
        /// button to rerun the test.
        /// </summary>
        private void BuildMeasuredPanel(lanneren.Engine.Tune.ConfiguratorMeasured m, bool hasConfigurator)
        {
            // The date uses a fixed day.month.year pattern with the invariant culture, so it looks
            // the same in every UI language.
            string when = m.AtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            // The detailed FPS line is used only when both averages are positive. Otherwise the
            // short text, with just the date, is used. For example, BeforeAvg 140 and AfterAvg 151
            // give "140 → 151" along with the formatted gain percentages.
            string measuredLine = m.BeforeAvg > 0 && m.AfterAvg > 0
                ? string.Format(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_found_body", "The Configurator measured this PC on {0}: {1} → {2} FPS ({3}), 1% low {4} → {5} ({6}). These measurements come first; the rest follows our guidelines for your hardware."), when,
                    Fps(m.BeforeAvg), Fps(m.AfterAvg), Pct(m.AvgGainPct),
                    Fps(m.BeforeLow), Fps(m.AfterLow), Pct(m.LowGainPct))
                : string.Format(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_found_body_short", "The Configurator measured this PC on {0}. These measurements come first; the rest follows our guidelines for your hardware."), when);
            ConfigPanel.Children.Add(Card("\uE9D9", "SwAccHiBrush", measuredLine, accent: true));

            // The hardware mismatch warning takes precedence over the age warning. A test from
            // different hardware that is also old shows only the mismatch card.
            if (!m.SameHardware)
                ConfigPanel.Children.Add(Card("\uE7BA", "SwWarnBrush",
                    string.Format(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_other_hw", "This test ran on different hardware ({0}). We leave it out by default - a new test is better."),
                        string.Join(", ", new[] { m.Cpu, m.Gpu }.Where(s => !string.IsNullOrWhiteSpace(s)))), accent: false));
            else if (m.AgeDays > 30)
                ConfigPanel.Children.Add(Card("\uE7BA", "SwWarnBrush",
                    string.Format(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_old", "The test is over {0} days old. If something changed in the PC or drivers, run it again."), m.AgeDays), accent: false));

            ConfigPanel.Children.Add(Header(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_changes", "Changes from the test")));
            // With no changes, a muted note is shown instead of cards. The checkbox below is still
            // added.
            if (m.Changes.Count == 0)
                ConfigPanel.Children.Add(Muted(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_no_changes", "The test found nothing better than your current settings, so the measured options stay as they are.")));
            else
                foreach (var ch in m.Changes)
                {
                    // Basic changes are labelled as belonging to the Configurator itself. The
                    // other changes are labelled as being set up on later pages of this wizard.
                    string tag = ch.IsBasic ? lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_basic_tag", "Basic optimization - apply it in the Configurator") : lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_pro_tag", "PRO - set up in the next steps");
                    ConfigPanel.Children.Add(Card(ch.IsBasic ? "\uE946" : "\uE945", ch.IsBasic ? "SwMutedBrush" : "SwAccHiBrush",
                        ch.Label, accent: false, gain: Pct(ch.Gain * 100), note: tag));
                }

            _useMeasured = new CheckBox
            {
                Content = lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_use", "Use the Configurator results"),
                IsChecked = m.SameHardware,                         // same hardware - results apply by default
                Margin = new Thickness(0, 6, 0, 0),
            };
            // The shared checkbox style is applied only when the resource exists and really is a
            // Style. Otherwise the default look is kept.
            if (Application.Current.Resources.TryGetValue("SwChk", out var swChk) && swChk is Style swChkStyle) _useMeasured.Style = swChkStyle;
            AutomationProperties.SetAutomationId(_useMeasured, "HwWizardUseConfigurator");
            ConfigPanel.Children.Add(_useMeasured);

            // The rerun button is offered only when the Configurator menu entry can be found.
            // Clicking it would otherwise do nothing.
            if (hasConfigurator)
                ConfigPanel.Children.Add(ConfiguratorButton(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_rerun", "Run a new test"), accent: false));
        }

        /// <summary>
        /// Page 0 content when the Configurator exists but has no stored measurement: an
        /// explanation card, a run button and a hint that Next skips it.
        /// </summary>
        private void BuildNoTestPanel()
        {
            ConfigPanel.Children.Add(Card("\uEC4A", "SwAccHiBrush", lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_none_body", "The Configurator runs a short arena, tries the PRO options one by one and keeps only those that give you more FPS or steadier frames. It takes a few to several minutes. You can skip it - then we pick settings from our guidelines for your hardware."), accent: true));
            ConfigPanel.Children.Add(ConfiguratorButton(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_run", "Run the Configurator"), accent: true));
            ConfigPanel.Children.Add(Muted(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_skip_hint", "Or press Next to tune without a test.")));
        }

        // Measured options (mod/pro) - preselected by the measurement result; the user can
        // still switch them (everything here is writable).
        private void ApplyMeasuredToGoals(bool preset)
        {
            // Does nothing unless measured results are in use. This leaves the advice-based
            // defaults set by InitGoalsOnce untouched.
            if (!UseMeasured || _measured == null) return;
            lanneren.Engine.Management.ProSettingsSnapshot cur;
            // If capturing the app's current PRO settings throws, an empty snapshot is used
            // instead. Decisions are then made against default values rather than failing the
            // page.
            try { cur = lanneren.Engine.Management.ProSettingsSnapshot.CaptureFromApp(Application.Current as App); } catch { cur = new lanneren.Engine.Management.ProSettingsSnapshot(); }
            // Only these five goal options are covered by measurements, each paired with its
            // checkbox and label. The remaining goal options keep their advice-based state.
            foreach (var (feature, box, label) in new[]
            {
                ("prio", ChkWantPriority, LblWantPriority),
                ("timer", ChkWantKernel, LblWantKernel),
                ("focus", ChkWantFocus, LblWantFocus),
                ("cores", ChkWantAffinity, LblWantAffinity),
                ("shell", ChkWantExplorer, LblWantExplorer),
            })
            {
                bool? d = lanneren.Engine.Tune.ConfiguratorTune.Decision(_measured, feature, cur);
                // A null decision means the measurement says nothing about this feature. Both its
                // label and its checkbox are left alone.
                if (d == null) continue;
                var ch = _measured.ChangeIn(feature);
                // Adds the measured gain, or a "current is best" note, to the label. InitGoalsOnce
                // rewrites every label before calling this, so repeat visits do not pile up tags.
                label.Text += " " + (ch != null ? string.Format(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_tag_gain", "(measured {0})"), Pct(ch.Gain * 100)) : lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_tag_keep", "(measured: current is best)"));
                // Presets only on the first visit. On a later visit the user's own choices are
                // kept. The shell-restart box is skipped while UpdateExplorerEnabled has disabled
                // it for an anti-cheat game.
                if (preset && (box != ChkWantExplorer || box.IsEnabled))
                {
                    // Re-enables the box even where InitGoalsOnce disabled it for hardware that is
                    // not recommended, so a measured result can override the advice.
                    box.IsEnabled = true;
                    box.IsChecked = d.Value;
                }
            }
        }

        /// <summary>
        /// Adds the measurement date to the summary page, after a blank line, only when measured
        /// results are in use. Otherwise it adds nothing.
        /// </summary>
        private string MeasuredSummaryLine()
            => UseMeasured && _measured != null
                ? Environment.NewLine + Environment.NewLine +
                  string.Format(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_summary", "Configurator results from {0}: included (measured options take priority)."), _measured.AtUtc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))
                : "";

        /// <summary>
        /// Looks up the Configurator menu button in the main window's shell. It returns null when
        /// the window, shell or element is missing or when the lookup throws, and callers treat
        /// null as "no Configurator".
        /// </summary>
        private static RadioButton ConfiguratorMenu()
        {
            try { return App.ResolveMainWindow()?.AppShell?.FindName("Menu_Configurator") as RadioButton; }
            catch { return null; }
        }

        /// <summary>
        /// Creates a button that opens the Configurator page. With accent true it uses the accent
        /// style, otherwise the secondary one.
        /// </summary>
        private Button ConfiguratorButton(string text, bool accent)
        {
            var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            if (Application.Current.Resources.TryGetValue(accent ? "SwAccentButton" : "SwBtn2", out var st) && st is Style s) b.Style = s;
            AutomationProperties.SetAutomationId(b, "HwWizardOpenConfigurator");
            b.Click += (_, _) =>
            {
                var menu = ConfiguratorMenu();
                // The menu is looked up again at click time. If it has gone, the click does
                // nothing and the wizard stays open.
                if (menu == null) return;
                menu.IsChecked = true;                              // opens the Configurator, right under the app window
                try { App.ResolveMainWindow()?.Activate(); } catch { }
                // The wizard closes without applying anything, so Applied stays false.
                Close();                                            // back into the Configurator, not a second dialog
            };
            return b;
        }

        /// <summary>
        /// Builds a rounded card in a three-column grid: icon, wrapping text with an optional muted
        /// note, and an optional right-aligned gain figure. Every brush key must exist in the
        /// application resources, because the cast after the indexer lookup would otherwise fail.
        /// </summary>
        private static Border Card(string glyph, string colorKey, string text, bool accent = false, string gain = null, string note = null)
        {
            var res = Application.Current.Resources;
            Brush B(string key) => (Brush)res[key];
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16, Foreground = B(colorKey), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) });
            var col = new StackPanel { Spacing = 2 };
            // The main text becomes semibold only when a gain figure is shown, which sets change
            // rows apart from plain information cards.
            col.Children.Add(new TextBlock { Text = text, Foreground = B("SwFgBrush"), FontFamily = (FontFamily)res[gain != null ? "SwFontSemiBold" : "SwFont"], FontSize = 13, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(note)) col.Children.Add(new TextBlock { Text = note, Foreground = B("SwMutedBrush"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(col, 1);
            grid.Children.Add(col);
            if (gain != null)
            {
                var g = new TextBlock { Text = gain, Foreground = B("SwAccHiBrush"), FontFamily = (FontFamily)res["SwFontSemiBold"], FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(g, 2);
                grid.Children.Add(g);
            }
            // Accent cards get the soft accent background. All others use the normal card
            // background.
            return new Border { Background = B(accent ? "SwAccSoftBrush" : "SwCardBrush"), BorderBrush = B("SwTileBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = (CornerRadius)res["SwRadius"], Padding = new Thickness(14, 10, 14, 10), Child = grid };
        }

        private static TextBlock Header(string text) => new TextBlock { Text = text, Foreground = (Brush)Application.Current.Resources["SwFgBrush"], FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"], FontSize = 13, Margin = new Thickness(0, 6, 0, 0) };

        private static TextBlock Muted(string text) => new TextBlock { Text = text, Foreground = (Brush)Application.Current.Resources["SwMutedBrush"], FontSize = 12, TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Rounds to whole frames in the user's culture, for example 143.6 becomes "144".
        /// </summary>
        private static string Fps(double v) => v.ToString("0", CultureInfo.CurrentCulture);

        /// <summary>
        /// One decimal place with an explicit sign. For example 4.25 becomes "+4.3%" (4.25 rounds
        /// up) and -2 becomes "-2.0%". Zero counts as non-negative and shows as "+0.0%".
        /// </summary>
        private static string Pct(double v) => (v >= 0 ? "+" : "") + v.ToString("0.0", CultureInfo.CurrentCulture) + "%";

        /// <summary>
        /// One checkbox per freeze candidate. Each Tag holds the process name that ReadAnswers
        /// collects.
        /// </summary>
        private readonly List<CheckBox> _freezeBoxes = new();
        private List<ProFreezeCandidate> _freezeCandidates = new();

        /// <summary>
        /// The order matters. The Configurator decision must set _firstStep before _step and
        /// ShowStep use it. The loading text is set before the background analysis starts, and
        /// RenderCheck later replaces it.
        /// </summary>
        public ProHardwareRecommendedWizard()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(620, 720);
            CenterOnScreen();

            // The window has a fixed size, so resizing and maximizing are turned off when the
            // presenter allows it.
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
            {
                p.IsResizable = false;
                p.IsMaximizable = false;
            }

            InitConfiguratorStep();
            _step = _firstStep;
            HwBody.Text = lanneren.Core.LangExtension.Get("pcchk_loading", "Checking your PC: background load, memory, power plan, drivers... (about 2 s)");
            ShowStep();
            // Not awaited. The first page is already visible while the hardware analysis and PC
            // check run.
            LoadAdviceAsync();
        }

        private async Task LoadAdviceAsync()
        {
            // Short pass over the live PC (Windows telemetry), in parallel with
            // the hardware scan below - the wizard never reads these itself.
            Task<ProPcCheck> check = ProPcCheck.RunAsync();
            // If the worker-thread analysis throws, it is retried once on the UI thread.
            // ConfigureAwait(true) keeps the later UI updates on the UI thread.
            try { _advice = await Task.Run(ProHardwareAdvisor.Analyze).ConfigureAwait(true); }
            catch { _advice = ProHardwareAdvisor.Analyze(); }
            try { _check = await check.ConfigureAwait(true); }
            catch { _check = null; }
            // Live memory pressure: if RAM is actually occupied now, treat RAM
            // cleaning as recommended even on high-memory hardware.
            if (_check != null && _check.MemoryPressure && _advice != null)
            {
                // Changed here, before any page reads it. InitGoalsOnce then tags and enables RAM
                // cleaning, and may preselect it if the quiz default agrees.
                _advice.RecommendRamBackground = true;
            }
            // Runs whether or not the check succeeded. It always stops the spinner.
            RenderCheck();
        }

        // Step 1 - PC check results: status icon + label + what it helps with.
        private void RenderCheck()
        {
            // Swaps the spinner for the done icon and clears any earlier rows before rebuilding.
            CheckRing.IsActive = false;
            CheckRing.Visibility = Visibility.Collapsed;
            CheckDoneIcon.Visibility = Visibility.Visible;
            ChecksHost.Children.Clear();

            // With no check result or no items, the page shows the plain hardware report and no
            // rows.
            if (_check == null || _check.Items.Count == 0)
            {
                HwBody.Text = ProHardwareAdvisor.FormatHardwareReport(_advice);
                return;
            }

            int helps = _check.HelpsCount;
            int tips = _check.TipCount;
            // Three summaries: nothing to do, only things LanneRen can handle, or both kinds. For
            // example, helps 2 and tips 1 picks the last one, filled with 2 and 1.
            HwBody.Text = helps + tips == 0
                ? lanneren.Core.LangExtension.Get("pcchk_sum_clean", "Checked. Your PC is in good shape - PRO will mostly keep the background quiet while you play.")
                : tips == 0
                    ? string.Format(lanneren.Core.LangExtension.Get("pcchk_sum_helps_only", "Checked. LanneRen can help with {0} things - nothing else to fix by hand. Details below; the next steps are already set up from this."), helps)
                    : string.Format(lanneren.Core.LangExtension.Get("pcchk_sum", "Checked. LanneRen can help with {0}, and {1} more you can fix yourself. Details below - the next steps are already set up from this."), helps, tips);

            // LanneRen-actionable things first (accent), then simple IT tips,
            // then confirmations and plain info.
            foreach (var item in _check.Items.OrderBy(i => i.Status switch
            {
                PcCheckStatus.Helps => 0,
                PcCheckStatus.Tip => 1,
                PcCheckStatus.Good => 2,
                _ => 3,
            }))
                ChecksHost.Children.Add(BuildCheckRow(item));
        }

        /// <summary>
        /// Builds one check-result row: an icon tile, then the title with a status tag, the detail
        /// text and an optional "Helps:" pill. The status decides the glyph, the colour brush and
        /// the tag text.
        /// </summary>
        private static Border BuildCheckRow(PcCheckItem item)
        {
            var res = Application.Current.Resources;
            Brush B(string key) => (Brush)res[key];
            string glyph, accent, tag;
            switch (item.Status)
            {
                case PcCheckStatus.Good:
                    (glyph, accent, tag) = ("\uE73E", "SwAccHiBrush", lanneren.Core.LangExtension.Get("pcchk_st_good", "OK"));
                    break;
                case PcCheckStatus.Helps:
                    (glyph, accent, tag) = ("\uE945", "SwAccHiBrush", lanneren.Core.LangExtension.Get("pcchk_st_helps", "LanneRen helps"));
                    break;
                case PcCheckStatus.Tip:
                    (glyph, accent, tag) = ("\uE7BA", "SwWarnBrush", lanneren.Core.LangExtension.Get("pcchk_st_tip", "Do it yourself"));
                    break;
                // Every status other than Good, Helps and Tip is shown as muted information.
                default:
                    (glyph, accent, tag) = ("\uE946", "SwMutedBrush", lanneren.Core.LangExtension.Get("pcchk_st_info", "Info"));
                    break;
            }

            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var iconWell = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
                Background = B("SwCardHiBrush"),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = B(accent) },
            };
            grid.Children.Add(iconWell);

            var col = new StackPanel { Spacing = 3 };
            Grid.SetColumn(col, 1);
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            titleRow.Children.Add(new TextBlock { Text = item.Title, Foreground = B("SwFgBrush"), FontFamily = (FontFamily)res["SwFontSemiBold"], FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            titleRow.Children.Add(new TextBlock { Text = tag, Foreground = B(accent), FontFamily = (FontFamily)res["SwFont"], FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            col.Children.Add(titleRow);
            col.Children.Add(new TextBlock { Text = item.Detail, Foreground = B("SwMutedBrush"), FontFamily = (FontFamily)res["SwFont"], FontSize = 12, TextWrapping = TextWrapping.Wrap });
            // The pill appears only when the item names what it helps with.
            if (!string.IsNullOrEmpty(item.HelpsWith))
            {
                col.Children.Add(new Border
                {
                    Background = B("SwAccSoftBrush"), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 2, 8, 3), Margin = new Thickness(0, 3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock { Text = string.Format(lanneren.Core.LangExtension.Get("pcchk_helps_with", "Helps: {0}"), item.HelpsWith), FontFamily = (FontFamily)res["SwFontSemiBold"], Foreground = B("SwAccHiBrush"), FontSize = 11 },
                });
            }
            grid.Children.Add(col);

            return new Border
            {
                Background = B("SwCardBrush"), BorderBrush = B("SwTileBorderBrush"), BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)res["SwRadius"], Padding = new Thickness(12, 10, 12, 10),
                Child = grid,
            };
        }

        private void Exit_func(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closes without applying, so Applied stays false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Game checkboxes call this so the shell-restart option reacts at once to anti-cheat games
        /// being ticked or unticked.
        /// </summary>
        private void GameCheck_Click(object sender, RoutedEventArgs e)
        {
            UpdateExplorerEnabled();
        }

        // Shell restart and the platform services it stops (Start menu, taskbar,
        // UWP clock/volume) would cut a live match, so it is blocked while an
        // anti-cheat game is selected.
        private void UpdateExplorerEnabled()
        {
            // Only the FACEIT and Valorant checkboxes count as anti-cheat here.
            bool ac = ChkFaceit.IsChecked == true || ChkValorant.IsChecked == true;
            ChkWantExplorer.IsEnabled = !ac;
            // The box is also unticked, not just disabled, so a choice made earlier cannot slip
            // through. ReadAnswers checks CompetitiveAc again as well.
            if (ac) ChkWantExplorer.IsChecked = false;
            ExplorerRow.Opacity = ac ? 0.45 : 1;
        }

        /// <summary>
        /// Moves forward one page until the summary page. Pressing it on the summary page applies
        /// the answers.
        /// </summary>
        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (_step < LastStep)
            {
                _step++;
                ShowStep();
                // The freeze list probes every top-level window (UWP round trips),
                // so it loads lazily - when this page is shown.
                if (_step == 4)
                {
                    // The freeze candidates load only once the freeze page is on screen.
                    await EnsureFreezeLoadedAsync();
                }
                return;
            }

            _busy = true;
            BtnNext.IsEnabled = false;
            BtnSkip.IsEnabled = false;
            StepTitle.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_applying_title;
            SummaryBody.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_applying_body;
            // Shows the progress bar as complete during apply. For example, with _firstStep 1 this
            // is 5 / 5.
            int lastNum = LastStep - _firstStep + 1;
            StepProgress.Value = lastNum;
            StepPercentText.Text = lastNum + " / " + lastNum;

            // The answers and the UseMeasured state are read here on the UI thread. Only plain
            // values are captured into the worker-thread lambda.
            var quiz = ReadAnswers();
            var advice = _advice ?? ProHardwareAdvisor.Analyze();
            var measured = UseMeasured ? _measured : null;
            try
            {
                ProRecommendedSeedResult created = await Task.Run(() =>
                {
                    // When measured results are in use, a callback is passed so that each profile
                    // snapshot is also tuned from the measurement. Otherwise the callback is null
                    // and only advice and answers are used.
                    return ProRecommendedProfilesBootstrap.Apply(advice, quiz,
                        measured != null ? new Action<lanneren.Engine.Management.ProSettingsSnapshot>(t => lanneren.Engine.Tune.ConfiguratorTune.TuneSnapshot(measured, quiz, t)) : null);
                }).ConfigureAwait(true);
                List<string> extras;
                // Extra settings from the measurement are applied on the UI thread after the
                // profiles are written. Their names are listed in the done message.
                if (measured != null && Application.Current is App wizApp)
                    extras = lanneren.Engine.Tune.ConfiguratorTune.ApplyExtras(measured, quiz, wizApp);
                else extras = new List<string>();
                Applied = true;
                StepTitle.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_done_title;
                SummaryBody.Text = string.Format(
                        lanneren.Properties.Langs.lang.pro_hw_wizard_done_body,
                        created.Total, created.Created, created.Updated, created.Advice?.LogicalProcessors ?? Environment.ProcessorCount, created.FreezeCount)
                    + (extras.Count == 0 ? "" : Environment.NewLine + Environment.NewLine +
                       string.Format(lanneren.Core.LangExtension.Get("pro_hw_wizard_cfg_done", "Also from the Configurator test: {0}."), string.Join(", ", extras)));
                BtnNext.Content = lanneren.Properties.Langs.lang.pro_hw_wizard_close;
                BtnNext.IsEnabled = true;
                // Next is now rewired to just close the window, so a later click cannot apply a
                // second time.
                BtnNext.Click -= Next_Click;
                BtnNext.Click += (_, _) => Close();
            }
            catch (Exception ex)
            {
                // The failure message is shown in the summary area and both buttons are
                // re-enabled. _step stays on the last page, so pressing Next again retries the
                // apply.
                StepTitle.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_error_title;
                SummaryBody.Text = ex.Message;
                BtnNext.IsEnabled = true;
                BtnSkip.IsEnabled = true;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Turns the current checkbox states into quiz answers. The summary page and the final
        /// apply both call this.
        /// </summary>
        private ProQuizAnswers ReadAnswers()
        {
            var q = new ProQuizAnswers();
            if (ChkCs2.IsChecked == true) q.SelectedSeedIds.Add("rec_cs2");
            if (ChkValorant.IsChecked == true) q.SelectedSeedIds.Add("rec_valorant");
            if (ChkFortnite.IsChecked == true) q.SelectedSeedIds.Add("rec_fortnite");
            if (ChkLol.IsChecked == true) q.SelectedSeedIds.Add("rec_lol");
            if (ChkDota2.IsChecked == true) q.SelectedSeedIds.Add("rec_dota2");
            q.PlaysFaceit = ChkFaceit.IsChecked == true;
            q.WantSuspend = ChkWantSuspend.IsChecked == true;
            q.WantAffinity = ChkWantAffinity.IsChecked == true;
            q.WantKernelTimer = ChkWantKernel.IsChecked == true;
            q.WantRam = ChkWantRam.IsChecked == true;
            q.WantGamePriority = ChkWantPriority.IsChecked == true;
            q.WantMmcss = ChkWantMmcss.IsChecked == true;
            q.WantFocusAssist = ChkWantFocus.IsChecked == true;
            // Shell restart is requested only when its box is ticked and CompetitiveAc on the
            // answers is false.
            q.WantExplorerKill = ChkWantExplorer.IsChecked == true && !q.CompetitiveAc;
            // Null means the freeze page never built any rows. It is kept distinct from an empty
            // list, which means the rows were shown and all left unticked.
            q.FreezeProcesses = _freezeBoxes.Count == 0 ? null
                : _freezeBoxes
                    .Where(b => b.IsChecked == true && b.Tag is string)
                    .Select(b => (string)b.Tag)
                    .ToList();
            return q;
        }

        /// <summary>
        /// Updates the counter, the Next button caption, which panel is visible and the title for
        /// the current _step. Pages 2 and 3 get their one-time setup, and the summary is rebuilt
        /// from the current answers each time.
        /// </summary>
        private void ShowStep()
        {
            int shown = LastStep - _firstStep + 1;
            // Converts the internal index to the number the user sees. For example, _firstStep 1
            // and _step 3 give step 3 of 5, while _firstStep 0 and _step 3 give step 4 of 6.
            int shownStep = _step - _firstStep + 1;
            StepProgress.Maximum = shown;
            StepProgress.Value = shownStep;
            StepPercentText.Text = shownStep + " / " + shown;
            StepLabel.Text = string.Format(lanneren.Core.LangExtension.Get("pro_hw_wizard_step_label", "Step {0} / {1}"), shownStep, shown);
            BtnNext.Content = _step >= LastStep
                ? lanneren.Properties.Langs.lang.pro_hw_wizard_apply
                : lanneren.Properties.Langs.lang.pro_hw_wizard_next;

            ConfigPanel.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
            CheckPanel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
            GamesPanel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
            GoalsPanel.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
            FreezePanel.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;
            // The summary text only appears on the last page. Step 1 uses CheckPanel, which is
            // filled asynchronously by RenderCheck.
            SummaryBody.Visibility = _step == LastStep ? Visibility.Visible : Visibility.Collapsed;

            switch (_step)
            {
                case 0:
                    StepTitle.Text = ConfigStepTitle();
                    break;
                case 1:
                    StepTitle.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_step1_title;
                    break;
                case 2:
                    StepTitle.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_step2_title;
                    InitGamesOnce();
                    break;
                case 3:
                    StepTitle.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_step3_title;
                    InitGoalsOnce();
                    // Runs after InitGoalsOnce so the shell-restart box reflects the chosen games
                    // even after defaults or measurements have set it.
                    UpdateExplorerEnabled();
                    break;
                case 4:
                    StepTitle.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_step4_title;
                    break;
                default:
                    StepTitle.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_step5_title;
                    // Rebuilt every time the page appears, so it always matches the current
                    // checkboxes.
                    SummaryBody.Text = BuildSummary(ReadAnswers()) + MeasuredSummaryLine();
                    break;
            }
        }

        /// <summary>
        /// Preselects the games that are running right now and FACEIT when the PC check found it
        /// installed. The flag is set before the try, so a failure is not retried and leaves the
        /// boxes unchanged.
        /// </summary>
        private void InitGamesOnce()
        {
            if (_gamesInited) return;
            _gamesInited = true;
            try
            {
                // Seed ids are matched case-insensitively.
                var running = new HashSet<string>(ProRecommendedProfilesBootstrap.DetectRunningSeedIds(),
                    StringComparer.OrdinalIgnoreCase);
                ChkCs2.IsChecked = running.Contains("rec_cs2");
                ChkValorant.IsChecked = running.Contains("rec_valorant");
                ChkFortnite.IsChecked = running.Contains("rec_fortnite");
                ChkLol.IsChecked = running.Contains("rec_lol");
                ChkDota2.IsChecked = running.Contains("rec_dota2");
                if (_check?.FaceitInstalled == true) ChkFaceit.IsChecked = true;
                UpdateExplorerEnabled();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Labels and hardware badges are rebuilt on every visit. Checkbox defaults are set only on
        /// the first visit, and later visits only refresh the measurement tags.
        /// </summary>
        private void InitGoalsOnce()
        {
            var advice = _advice ?? ProHardwareAdvisor.Analyze();
            // The recommended tag is added to some options unconditionally and to the others only
            // when the advice recommends them.
            string tag = " " + lanneren.Properties.Langs.lang.pro_hw_wizard_rec_tag;
            LblWantSuspend.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_want_suspend + tag;
            LblWantAffinity.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_want_affinity + (advice.RecommendAffinity ? tag : string.Empty);
            LblWantKernel.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_want_kernel + (advice.RecommendKernelTimer ? tag : string.Empty);
            LblWantRam.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_want_ram + (advice.RecommendRamBackground ? tag : string.Empty);
            LblWantPriority.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_want_priority + tag;
            LblWantMmcss.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_want_mmcss + (advice.RecommendMmcss ? tag : string.Empty);
            LblWantFocus.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_want_focus + tag;
            LblWantExplorer.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_want_explorer + (advice.RecommendExplorerKill ? tag : string.Empty);

            // Each badge is switched on when the hardware evaluation rules the option out, and
            // shows the reason given.
            var hw = HwOptionAdvisor.Evaluate();
            HwOptionUi.SetBadge(HwBadge_Affinity, !hw.Affinity, hw.AffinityOffReason);
            HwOptionUi.SetBadge(HwBadge_Kernel, !hw.Kernel, hw.KernelOffReason);
            HwOptionUi.SetBadge(HwBadge_Ram, !hw.RamClean, hw.RamCleanOffReason);
            HwOptionUi.SetBadge(HwBadge_Mmcss, !hw.Mmcss, hw.MmcssOffReason);
            HwOptionUi.SetBadge(HwBadge_Explorer, !hw.Explorer, hw.ExplorerOffReason);

            if (_goalsInited)
            {
                ApplyMeasuredToGoals(preset: false);
                return;
            }
            _goalsInited = true;

            // A box starts ticked only when the quiz default wants it and, for hardware-dependent
            // options, the advice recommends it too.
            var d = new ProQuizAnswers();
            ProHardwareAdvisor.ApplyQuizDefaults(d, advice);
            ChkWantSuspend.IsChecked = d.WantSuspend;
            ChkWantAffinity.IsChecked = d.WantAffinity && advice.RecommendAffinity;
            ChkWantKernel.IsChecked = d.WantKernelTimer && advice.RecommendKernelTimer;
            ChkWantRam.IsChecked = d.WantRam && advice.RecommendRamBackground;
            ChkWantPriority.IsChecked = d.WantGamePriority;
            ChkWantMmcss.IsChecked = d.WantMmcss && advice.RecommendMmcss;
            ChkWantFocus.IsChecked = d.WantFocusAssist;
            ChkWantExplorer.IsChecked = d.WantExplorerKill && advice.RecommendExplorerKill;

            // Keep the checkbox aligned with helper copy: non-recommended options
            // are off by default.
            ChkWantAffinity.IsEnabled = advice.RecommendAffinity;
            ChkWantKernel.IsEnabled = advice.RecommendKernelTimer;
            ChkWantRam.IsEnabled = advice.RecommendRamBackground;
            ChkWantMmcss.IsEnabled = advice.RecommendMmcss;

            // Configurator-measured options, when there are results to use.
            ApplyMeasuredToGoals(preset: true);
        }

        /// <summary>
        /// Builds one row per freeze candidate. On failure, or when there are no candidates, it
        /// shows the empty message. In both cases the page is marked loaded so it is not rebuilt.
        /// </summary>
        private async Task EnsureFreezeLoadedAsync()
        {
            if (_freezeLoaded) return;
            FreezeLoading.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_freeze_loading;
            FreezeHost.Children.Clear();
            _freezeBoxes.Clear();

            // A failure while building candidates is treated as an empty list.
            try { _freezeCandidates = await ProFreezeCatalog.BuildCandidatesAsync().ConfigureAwait(true); }
            catch { _freezeCandidates = new List<ProFreezeCandidate>(); }

            // The host and the box list are cleared again after the await, before rows are added.
            FreezeHost.Children.Clear();
            _freezeBoxes.Clear();
            if (_freezeCandidates.Count == 0)
            {
                FreezeLoading.Text = lanneren.Properties.Langs.lang.pro_hw_wizard_freeze_empty;
                _freezeLoaded = true;
                return;
            }
            FreezeLoading.Text = string.Empty;
            foreach (var c in _freezeCandidates)
                AddFreezeRow(c, c.Recommended || IsHeavyNow(c.ProcessName));
            _freezeLoaded = true;
        }

        /// <summary>
        /// Adds one row: the process name with its tags on the left and a checkbox in the right
        /// column, tagged with the process name.
        /// </summary>
        private void AddFreezeRow(ProFreezeCandidate c, bool check)
        {
            string tag = string.Empty;
            if (c.Recommended) tag += " " + lanneren.Properties.Langs.lang.pro_hw_wizard_rec_tag;
            if (c.Running) tag += " " + lanneren.Properties.Langs.lang.pro_hw_wizard_running_tag;
            // Marks candidates that the PC check found loading the machine now. This matches the
            // extra preselection in EnsureFreezeLoadedAsync.
            if (IsHeavyNow(c.ProcessName)) tag += " " + lanneren.Core.LangExtension.Get("pcchk_tag_heavy", "(loads the PC now)");

            // Name on the left and the toggle on its own far-right column, so
            // every checkbox lines up on one edge. The checkbox itself is the
            // control - the row is not clickable as a button.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock
            {
                Text = c.ProcessName + tag,
                Foreground = Application.Current.Resources["SwFgBrush"] as Brush,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            };
            Grid.SetColumn(name, 0);

            var box = new CheckBox
            {
                IsChecked = check,
                Tag = c.ProcessName,
                Style = Application.Current.Resources["SwChk"] as Style,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(box, 1);

            row.Children.Add(name);
            row.Children.Add(box);
            FreezeHost.Children.Add(row);
            _freezeBoxes.Add(box);
        }

        /// <summary>
        /// The check lists names without ".exe", so one trailing ".exe" is removed in any case
        /// before a case-insensitive comparison. For example "Foo.EXE" becomes "Foo". It returns
        /// false when the check is missing or the name is blank.
        /// </summary>
        private bool IsHeavyNow(string process)
        {
            if (_check == null || string.IsNullOrWhiteSpace(process)) return false;
            string name = process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? process[..^4] : process;
            return _check.HeavyBackground.Any(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private void FreezePickRecommended_Click(object sender, RoutedEventArgs e)
        {
            // Resets every box to exactly its candidate's Recommended flag, so boxes ticked only
            // because the process was heavy are unticked.
            foreach (var parent in _freezeBoxes)
            {
                // Boxes are matched to candidates by their Tag, ignoring case. A box with no
                // matching candidate is unticked.
                bool rec = (_freezeCandidates.FirstOrDefault(c => string.Equals(c.ProcessName, parent.Tag as string, StringComparison.OrdinalIgnoreCase))?.Recommended) == true;
                parent.IsChecked = rec;
            }
        }

        /// <summary>
        /// Builds the summary text: the games, a comma list of the enabled options, the number of
        /// processes to freeze, and a closing note. Not every goal option appears in the options
        /// list.
        /// </summary>
        private static string BuildSummary(ProQuizAnswers quiz)
        {
            var games = new List<string>();
            if (quiz.SelectedSeedIds.Contains("rec_cs2")) games.Add("CS2");
            if (quiz.SelectedSeedIds.Contains("rec_valorant")) games.Add("Valorant");
            if (quiz.SelectedSeedIds.Contains("rec_fortnite")) games.Add("Fortnite");
            if (quiz.SelectedSeedIds.Contains("rec_lol")) games.Add("LoL");
            if (quiz.SelectedSeedIds.Contains("rec_dota2")) games.Add("Dota 2");
            if (quiz.PlaysFaceit) games.Add("FACEIT");

            string gamesLabel = string.Format(PcCheckI18n("pcchk_sum_games", "Games: {0}"),
                games.Count == 0 ? PcCheckI18n("pcchk_sum_games_none", "default profile only") : string.Join(", ", games));

            var features = new List<string>();
            if (quiz.WantSuspend) features.Add(PcCheckI18n("pcchk_opt_freeze", "Freeze background apps"));
            if (quiz.WantAffinity) features.Add(PcCheckI18n("pcchk_opt_affinity", "Core split"));
            if (quiz.WantKernelTimer) features.Add(PcCheckI18n("pcchk_sum_timer", "precise timer"));
            if (quiz.WantRam) features.Add(PcCheckI18n("pcchk_opt_ram", "Background RAM cleaning"));
            if (quiz.WantGamePriority) features.Add(PcCheckI18n("pcchk_sum_priority", "game priority"));
            // Applies the same anti-cheat rule as ReadAnswers, so the summary never lists closing
            // Explorer when CompetitiveAc is set.
            if (quiz.WantExplorerKill && !quiz.CompetitiveAc) features.Add(PcCheckI18n("pcchk_sum_explorer", "closing Explorer"));

            string featuresLabel = string.Join(", ", features.Where(s => s != null));
            // A null freeze list, meaning the page was never loaded, counts as 0 programs.
            int freeze = quiz.FreezeProcesses?.Count ?? 0;

            return gamesLabel + Environment.NewLine + Environment.NewLine +
                   string.Format(PcCheckI18n("pcchk_sum_options", "Options: {0}"),
                       string.IsNullOrEmpty(featuresLabel) ? PcCheckI18n("pcchk_sum_none", "none") : featuresLabel) + Environment.NewLine +
                   string.Format(PcCheckI18n("pcchk_sum_freeze", "Frozen while playing: {0} programs from the list"), freeze) +
                   Environment.NewLine + Environment.NewLine +
                   PcCheckI18n("pcchk_sum_writes", "Writes these settings and lists into the selected profiles. Your own profiles stay as they are.");
        }

        /// <summary>
        /// Looks up a translated string by key, with the given English fallback.
        /// </summary>
        internal static string PcCheckI18n(string key, string fallback) => lanneren.Core.LangExtension.Get(key, fallback);
    }
}
