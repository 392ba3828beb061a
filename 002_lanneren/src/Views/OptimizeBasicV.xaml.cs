/*
 * Binds the basic optimization panel's switches, drop-down and text boxes to the settings held on
 * the App object, and keeps them in step with it. On Loaded, LoadFromApp copies App values into
 * private fields and then into controls while _syncingBasicToggles is raised, so the change
 * handlers return without saving. After that, each handler writes a user change back through
 * SettingUse or SettingStringSave. App events for step progress, autostart, license and pro
 * settings are queued onto the control's dispatcher to refresh the progress text, the busy overlay
 * and the main switch. Flipping the main switch saves the power plan fields, awaits
 * OptimizeRunner.OptimizeBasic_Run and then re-reads App state, because the run can change it.
 */
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace lanneren.Views
{
    public sealed partial class OptimizeBasicV : Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// Changed(app, "") returns whether the license UI state differs from the last call.
        /// OnAppLicenseUiChanged reloads only on true, and LoadFromApp calls it and ignores the
        /// result.
        /// </summary>
        private readonly lanneren.Services.LicenseUiStamp _licenseStamp = new();
        public OptimizeBasicV()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Mirrors app.optimize. It drives the main switch, the options lock overlay and the status
        /// chip.
        /// </summary>
        private bool _optimizeOn;
        private bool _turnOfXbox;
        private bool _memoryCompression;
        /// <summary>
        /// These defaults only apply until LoadFromApp overwrites them. Without an App object, the
        /// else branch of the Loaded handler uses them as they are.
        /// </summary>
        private bool _cleanTempOnBasic = true;
        private bool _basicSvcTelemetry = true;
        private bool _basicSvcLocation = true;
        private bool _basicSvcRemote = true;
        private bool _basicSvcNetwork = true;
        private bool _basicSvcSearch = true;
        private bool _basicNetBoost = true;
        private bool _autostartOptimize;
        private bool _powerPlanChange;
        private bool _flipOptimizeEnabled;
        /// <summary>
        /// Either "legacy" or "independent". LoadFlipModeCombo maps any value other than
        /// "independent" (ignoring case) to index 0.
        /// </summary>
        private string _flipOptimizeMode = "legacy";
        /// <summary>
        /// Power plan timeouts are in minutes. Values read back from the boxes pass through
        /// ParseTimeoutMinutes, so they are never negative.
        /// </summary>
        private int _ppBasicMonitorMin = 10;
        private int _ppBasicSleepMin = 30;
        private int _ppBasicDiskMin = 20;
        /// <summary>
        /// The fast plan timeouts start at 0 until LoadFromApp or a live powercfg read fills them.
        /// </summary>
        private int _ppFastMonitorMin;
        private int _ppFastSleepMin;
        private int _ppFastDiskMin;
        private string _ppFastName = "LanneRen";
        private string _ppFastDesc = "Total control over hardware";
        private string _ppBasicName = "Normal power plan";
        /// <summary>
        /// Raised while LoadFlipModeCombo sets SelectedIndex, so FlipModeCombo_SelectionChanged
        /// does not save a value that only came from the settings.
        /// </summary>
        private bool _flipComboSuppress;
        /// <summary>
        /// 0 is Windows, 1 is Services, 2 is Display and 3 is Power. The index is kept in the
        /// field, so a reload shows the same category again.
        /// </summary>
        private int _basicCategoryIndex;
        /// <summary>
        /// Raised around every programmatic IsOn assignment, and always cleared in a finally block.
        /// While it is true, the Toggled handlers return early, either directly or through
        /// CanPersistBasicOption.
        /// </summary>
        private bool _syncingBasicToggles;
        // Bez tego toggle z XAML odpala handler przed ustawieniem _optimizeOn z ustawien
        private bool _basicSettingsReady;
        /// <summary>
        /// False during the first Loaded pass, so SetOptionsLockOverlay shows or hides the lock
        /// overlay without animation on first paint. It becomes true once loading is done.
        /// </summary>
        private bool _overlaysReady;
        /// <summary>
        /// True only while this view's own OptimizeBasic_Run is awaited. IsBasicRunBusy also counts
        /// app.loadingBASIC, so a run started elsewhere locks the view too.
        /// </summary>
        private bool _basicRunBusy;

        /// <summary>
        /// Links the header toggle to show and hide PowerNamesBody, together with its title and
        /// chevron. The two string keys are passed through unchanged.
        /// </summary>
        private void PowerNamesToggle_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
            Core.CollapsibleSection.Attach(PowerNamesToggle, PowerNamesBody, PowerNamesTitle,
                                          PowerNamesChevron, "pp_names_show", "pp_names_hide");

        /// <summary>
        /// There are two paths. With an App object, state comes from the App and the handlers
        /// subscribe to its events. Without one, the controls take the field defaults and nothing
        /// is subscribed. In that case _basicSettingsReady stays false, so no handler saves
        /// anything.
        /// </summary>
        private void OptimizePCView_loaded(object sender, RoutedEventArgs e)
        {
            // Hides the loading overlay at once, so it cannot flash before ApplyLoadingOverlay
            // decides whether a run is in progress.
            loading_anim.Visibility = Visibility.Collapsed;
            loading_anim.Opacity = 0;
            if (Application.Current is App app)
            {
                LoadFromApp(app);
                // animate is false so the overlay's first state appears at once. A run already in
                // progress, such as one started by autostart, shows as busy straight away.
                ApplyLoadingOverlay(animate: false);
                ApplySessionProgress();
                // Each event is unsubscribed before subscribing. When Loaded fires again after the
                // control re-enters the tree, every event still has exactly one handler.
                app.OptimizeStepUiChanged -= OnAppOptimizeStepUiChanged;
                app.OptimizeStepUiChanged += OnAppOptimizeStepUiChanged;
                app.AutostartUiChanged -= OnAppAutostartUiChanged;
                app.AutostartUiChanged += OnAppAutostartUiChanged;
                app.LicenseUiChanged -= OnAppLicenseUiChanged;
                app.LicenseUiChanged += OnAppLicenseUiChanged;
                // Pro settings changes use the license handler, so they also reload the view only
                // when the license stamp reports a change.
                app.ProSettingsUiChanged -= OnAppLicenseUiChanged;
                app.ProSettingsUiChanged += OnAppLicenseUiChanged;
                // Set only after LoadFromApp has already called SetOptionsLockOverlay. Those first
                // calls therefore ran with animation turned off.
                _overlaysReady = true;
            }
            else
            {
                // No App object here: the switch and panels reflect the field defaults. The power
                // plan boxes are filled from those defaults as well.
                BtnOptimize_New.IsOn = _optimizeOn;
                SetOptionsLockOverlay(_optimizeOn);
                LoadFlipModeCombo();
                UpdateFlipModeOptionsVisibility();
                _ = LoadPowerPlanAdvancedUiAsync(_powerPlanChange);
                SelectBasicCategory(_basicCategoryIndex);
                _overlaysReady = true;
            }

            // Runs only once per instance, because PlayEnter sets _entered. Later Loaded events do
            // not replay the entrance.
            PlayEnter();
            UiCursor.ApplyClickableDefaults(this);
        }

        private Storyboard? _enterStoryboard;
        private bool _entered;

        /// <summary>Lagodny wjazd komponentu (samodzielny widok, nie podokno: animacja przy Loaded).</summary>
        private void PlayEnter()
        {
            // Returns when the named elements do not exist yet, without setting _entered, so a
            // later Loaded can still play the entrance.
            if (_entered || basic_content_root is null || ContentShift is null) return;
            _entered = true;
            // The fade goes from 0 to 1 opacity over 420 ms, and the slide moves Y from 18 to 0
            // over 460 ms. Both ease out, so the content reaches full opacity 40 ms before it
            // stops moving.
            var fade = new DoubleAnimation { From = 0, To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(fade, basic_content_root);
            Storyboard.SetTargetProperty(fade, "Opacity");
            var slide = new DoubleAnimation { From = 18, To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(460)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(slide, ContentShift);
            Storyboard.SetTargetProperty(slide, "Y");
            _enterStoryboard = new Storyboard();
            _enterStoryboard.Children.Add(fade);
            _enterStoryboard.Children.Add(slide);
            _enterStoryboard.Begin();
        }

        /// <summary>
        /// Called on Loaded and again whenever the license stamp changes. It copies every App value
        /// into its field first, then pushes the fields into the controls.
        /// </summary>
        private void LoadFromApp(App app)
        {
            // Records the current license state, so the next license or pro-settings event
            // compares against the state just loaded.
            _licenseStamp.Changed(app, ""); // znacznik licencji
            _optimizeOn = app.optimize;
            _turnOfXbox = app.TurnOfXbox;
            _memoryCompression = app.MemoryCompression;
            _autostartOptimize = app.AutostartOptimize;
            _powerPlanChange = app.PowerPlanChange;
            _flipOptimizeEnabled = app.FlipOptimizeEnabled;
            _cleanTempOnBasic = app.CleanTempOnBasic;
            _basicSvcTelemetry = app.BasicSvcTelemetry;
            _basicSvcLocation = app.BasicSvcLocation;
            _basicSvcRemote = app.BasicSvcRemote;
            _basicSvcNetwork = app.BasicSvcNetwork;
            _basicSvcSearch = app.BasicSvcSearch;
            _basicNetBoost = app.BasicNetBoost;
            _flipOptimizeMode = app.FlipOptimizeMode;
            _ppFastMonitorMin = app.PowerPlanFastMonitorTimeoutMin;
            _ppFastSleepMin = app.PowerPlanFastSleepTimeoutMin;
            _ppFastDiskMin = app.PowerPlanFastDiskTimeoutMin;
            _ppBasicMonitorMin = app.PowerPlanBasicMonitorTimeoutMin;
            _ppBasicSleepMin = app.PowerPlanBasicSleepTimeoutMin;
            _ppBasicDiskMin = app.PowerPlanBasicDiskTimeoutMin;
            _ppFastName = app.PowerPlanFastName;
            _ppFastDesc = app.PowerPlanFastDesc;
            _ppBasicName = app.PowerPlanBasicName;

            // Programatyczna zmiana IsOn nie odpala handlerów — inaczej Apply odpaliłby Optimize i blokadę w środku.
            _syncingBasicToggles = true;
            // The finally clears the flag even if a control assignment throws. Otherwise every
            // handler in the view would stay silenced.
            try
            {
                BtnOptimize_New.IsOn = _optimizeOn;
                SetOptionsLockOverlay(_optimizeOn);
                AutostartOptimize_New.IsOn = _autostartOptimize;
                xboxServiceOff_new.IsOn = _turnOfXbox;
                MemComprServiceOff_new.IsOn = _memoryCompression;
                PowerPlanChangeOpt_new.IsOn = _powerPlanChange;
                FlipOptimize_new.IsOn = _flipOptimizeEnabled;
                CleanTempOnBasic_new.IsOn = _cleanTempOnBasic;
                // Sets the two clean-temp target switches inside the guarded block. On a reload,
                // when _basicSettingsReady is already true, CleanTempTarget_Toggled would
                // otherwise rewrite the saved target list.
                BuildCleanTempTargets(app);
                BasicSvcTelemetry_new.IsOn = _basicSvcTelemetry;
                BasicSvcLocation_new.IsOn = _basicSvcLocation;
                BasicSvcRemote_new.IsOn = _basicSvcRemote;
                BasicSvcNetwork_new.IsOn = _basicSvcNetwork;
                BasicSvcSearch_new.IsOn = _basicSvcSearch;
                BasicNetBoost_new.IsOn = _basicNetBoost;
                // These four sub-options have no field here and are read straight from App
                // properties.
                BasicNvidiaFloor_new.IsOn = app.BasicNvidiaFloor;
                BasicNetIntModOff_new.IsOn = app.BasicNetIntModOff;
                BasicNetGamePriority_new.IsOn = app.BasicNetGamePriority;
                BasicNvidiaVsyncOff_new.IsOn = app.BasicNvidiaVsyncOff;
            }
            finally
            {
                _syncingBasicToggles = false;
            }

            // The sub-panel visibility is derived from the switch states just assigned, so it must
            // run after the guarded block.
            UpdateBasicSubOptionsVisibility();
            ApplyHwBadges();
            SyncBasicNetNew();    // kropka "NEW" NET BOOST do nie-dotknięcia
            // Fire-and-forget: NVIDIA detection runs on a worker thread, and the FPS floor row
            // appears or hides when it finishes.
            _ = SyncNvidiaFloorRowAsync(); // tylko na GeForce

            LoadFlipModeCombo();
            UpdateFlipModeOptionsVisibility();
            _ = LoadPowerPlanAdvancedUiAsync(_powerPlanChange);
            SelectBasicCategory(_basicCategoryIndex);
            // Raised last, so handlers that fire while the controls are being filled on the first
            // load do not save anything. It stays true for later reloads.
            _basicSettingsReady = true;
        }

        /// <summary>
        /// App events can arrive off the UI thread, so the work is queued on the control's
        /// dispatcher. The progress text is updated first, then the overlay, then the main switch,
        /// which is re-read from App.
        /// </summary>
        private void OnAppOptimizeStepUiChanged(object? sender, EventArgs e)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplySessionProgress();
                ApplyLoadingOverlay(animate: true);
                SyncOptimizeToggleFromApp();
            });
        }

        private void OnAppAutostartUiChanged(object? sender, EventArgs e)
        {
            // Queued on the dispatcher for the same reason: the autostart switch may only be
            // touched on the UI thread.
            DispatcherQueue.TryEnqueue(SyncAutostartFromApp);
        }

        /// <summary>
        /// Handles both LicenseUiChanged and ProSettingsUiChanged. The full reload runs only when
        /// the stamp reports a change, not on every event.
        /// </summary>
        private void OnAppLicenseUiChanged(object? sender, EventArgs _)
        {
            if (Application.Current is not App app) return;
            DispatcherQueue.TryEnqueue(() => { if (_licenseStamp.Changed(app, "")) { LoadFromApp(app); } });
        }

        /// <summary>
        /// Re-reads app.optimize and sets the main switch silently. It then refreshes the lock
        /// overlay and the nested options that a run may have changed.
        /// </summary>
        private void SyncOptimizeToggleFromApp()
        {
            if (Application.Current is not App app) return;
            _optimizeOn = app.optimize;
            _syncingBasicToggles = true;
            try
            {
                BtnOptimize_New.IsOn = _optimizeOn;
            }
            finally
            {
                _syncingBasicToggles = false;
            }

            SetOptionsLockOverlay(_optimizeOn);
            if (Application.Current is App appForOpts)
                SyncNestedBasicOptionsFromApp(appForOpts);
        }

        /// <summary>
        /// Run może zmienić opcje zagnieżdżone (Flip, PowerPlanChange) i czasy planów zasilania —
        /// bez tej synchronizacji kontrolki rozjeżdżają się z ustawieniami.
        /// </summary>
        private void SyncNestedBasicOptionsFromApp(App app)
        {
            // Only the flip, power-plan and timeout values are refreshed here. The power plan
            // names and description keep their current field values.
            _flipOptimizeEnabled = app.FlipOptimizeEnabled;
            _flipOptimizeMode = app.FlipOptimizeMode;
            _powerPlanChange = app.PowerPlanChange;
            _ppFastMonitorMin = app.PowerPlanFastMonitorTimeoutMin;
            _ppFastSleepMin = app.PowerPlanFastSleepTimeoutMin;
            _ppFastDiskMin = app.PowerPlanFastDiskTimeoutMin;
            _ppBasicMonitorMin = app.PowerPlanBasicMonitorTimeoutMin;
            _ppBasicSleepMin = app.PowerPlanBasicSleepTimeoutMin;
            _ppBasicDiskMin = app.PowerPlanBasicDiskTimeoutMin;

            _syncingBasicToggles = true;
            try
            {
                // Null checks cover a call that arrives before the named controls exist.
                if (FlipOptimize_new != null) FlipOptimize_new.IsOn = _flipOptimizeEnabled;
                if (PowerPlanChangeOpt_new != null) PowerPlanChangeOpt_new.IsOn = _powerPlanChange;
            }
            finally
            {
                _syncingBasicToggles = false;
            }

            // The combo and boxes are rewritten from the fields just copied. No live powercfg read
            // happens on this path.
            LoadFlipModeCombo();
            UpdateFlipModeOptionsVisibility();
            ApplyPowerPlanBoxes();
            UpdatePowerPlanAdvancedVisibility();
        }

        /// <summary>
        /// Returns early when the switch already matches the App value, which avoids a needless
        /// silent assignment.
        /// </summary>
        private void SyncAutostartFromApp()
        {
            if (Application.Current is not App app || AutostartOptimize_New == null) return;
            _autostartOptimize = app.AutostartOptimize;
            if (AutostartOptimize_New.IsOn == _autostartOptimize) return;
            _syncingBasicToggles = true;
            try
            {
                AutostartOptimize_New.IsOn = _autostartOptimize;
            }
            finally
            {
                _syncingBasicToggles = false;
            }
        }

        /// <summary>
        /// The status chip is updated even when the overlay element is missing. The overlay
        /// animates only after the first load (_overlaysReady).
        /// </summary>
        private void SetOptionsLockOverlay(bool locked)
        {
            UpdateStatusChip(locked);
            if (BLOCK_OPTIONS_WHEN_OPT_IS_ON == null) return;
            Core.OptimizeToggleAnim.SetVisible(BLOCK_OPTIONS_WHEN_OPT_IS_ON, locked,
                                               _overlaysReady);
        }

        /// <summary>
        /// On state uses the accent brushes, off state uses the dim or muted brushes. Every key
        /// must exist in Application.Current.Resources and resolve to a Brush, or the indexer or
        /// the cast throws.
        /// </summary>
        private void UpdateStatusChip(bool on)
        {
            if (StatusChip == null || StatusChipDot == null || StatusChipText == null) return;
            ResourceDictionary r = Application.Current.Resources;
            StatusChip.Background = (Brush)r[on ? "SwAccSoftBrush" : "SwCardHiBrush"];
            StatusChipDot.Fill = (Brush)r[on ? "SwAccBrush" : "SwDimBrush"];
            StatusChipText.Foreground = (Brush)r[on ? "SwAccHiBrush" : "SwMutedBrush"];
            StatusChipText.Text = on ? Core.LangExtension.Get("account_status_active", "Active") : Core.LangExtension.Get("Disabled", "Disabled");
        }

        /// <summary>Zajęte: własny przebieg Run albo loadingBASIC w aplikacji.</summary>
        private bool IsBasicRunBusy => _basicRunBusy || (Application.Current is App app && app.loadingBASIC);

        /// <summary>
        /// While busy, both the main switch and the overlay's call-to-action button are disabled.
        /// Neither path can then start a second run.
        /// </summary>
        private void ApplyLoadingOverlay(bool animate)
        {
            // Przełącznik i nakładka zablokowane, dopóki trwa przebieg optymalizacji.
            bool busy = IsBasicRunBusy;
            Core.OptimizeToggleAnim.SetVisible(loading_anim, busy, animate);
            // The spinner runs exactly while the overlay is shown for busy.
            Core.OptimizeToggleAnim.SetSpinning(loadingImage, busy);
            if (BtnOptimize_New is not null)
                BtnOptimize_New.IsEnabled = !busy;
            if (BlockOptionsCta is not null)
                BlockOptionsCta.IsEnabled = !busy;
        }

        /// <summary>
        /// Returns quietly until the progress controls exist and the App object is available.
        /// </summary>
        private void ApplySessionProgress()
        {
            if (SessionStatusText is null || SessionProgressBar is null)
                return;
            if (Application.Current is not App app)
                return;

            // A null step text becomes an empty string.
            string text = app.optimizeBasicStepText ?? "";
            // Clamped to 0–100: a reported 130 shows as 100, and -1 shows as 0.
            int pct = Math.Clamp(app.optimizeBasicStepPercent, 0, 100);
            // Pusty tekst kroku w trakcie przebiegu — pokaż ogólny komunikat.
            bool running = IsBasicRunBusy;
            // The fallback language is chosen by comparing app.language with "pl-PL", ignoring
            // case. Any other language gets the English text.
            if (string.IsNullOrWhiteSpace(text) && running)
                text = string.Equals(app.language, "pl-PL", StringComparison.OrdinalIgnoreCase)
                    ? "Przetwarzanie optymalizacji podstawowej…"
                    : "Processing basic optimization…";
            SessionStatusText.Text = text;
            SessionProgressBar.Value = pct;
            // Basic's steps report no percent (the runner marks them indeterminate, its toast gets
            // -1): the bar runs without a figure instead of standing at 0%.
            bool indeterminate = running && app.OptimizeStepsIndeterminate;
            // Example: running with a determinate step at 45 sets Value to 45 and shows "45%".
            // When idle, the bar is not indeterminate and the percent text is empty.
            SessionProgressBar.IsIndeterminate = indeterminate;
            if (SessionPercentText is not null)
                SessionPercentText.Text = running && !indeterminate ? $"{pct}%" : "";
        }

        /// <summary>
        /// Toggled handler for the main switch. It returns when the change came from code, and
        /// marks the view busy before any await, so the overlay disables the switch for the whole
        /// run.
        /// </summary>
        private async void BtnOptimize_Optimize_Yes_Not(object sender, RoutedEventArgs e)
        {
            if (_syncingBasicToggles) return;
            _optimizeOn = BtnOptimize_New.IsOn;
            // Set before ApplyLoadingOverlay, so IsBasicRunBusy is already true even if App has
            // not yet set loadingBASIC.
            _basicRunBusy = true;
            SetOptionsLockOverlay(_optimizeOn);
            ApplyLoadingOverlay(animate: true);
            ApplySessionProgress();

            try
            {
                // Zapis ustawień planu zasilania musi nastąpić przed Run().
                if (_powerPlanChange)
                    PersistPowerPlanAdvancedSettings();
                // ConfigureAwait(true) resumes on the UI thread. The code after the await and the
                // finally block both touch controls.
                await OptimizeRunner.OptimizeBasic_Run(_optimizeOn).ConfigureAwait(true);
                // The mobile app is sent app.optimize as it stands after the run, which can differ
                // from the state the switch asked for.
                if (Application.Current is App appOpt)
                    appOpt._mobileServer?.SendOptionChangeONOFF("OptimizeBasic", appOpt.optimize);
            }
            finally
            {
                // Busy is cleared in finally, so the overlay and switch come back even if the run
                // throws.
                _basicRunBusy = false;
                ApplyLoadingOverlay(animate: true);
                ApplySessionProgress();
                // Run mógł wyłączyć opcję znacznikiem (PP/Flip) — toggle musi zgodzić się z prawdą
                SyncOptimizeToggleFromApp();
            }
        }

        /// <summary>
        /// The overlay's button flips the main switch, and that fires the same Toggled handler as a
        /// click on the switch. It is ignored while a run is in progress.
        /// </summary>
        private void BLOCK_OPTIONS_WHEN_OPT_IS_ON_Click(object sender, RoutedEventArgs e)
        {
            if (IsBasicRunBusy) return;
            BtnOptimize_New.IsOn = !BtnOptimize_New.IsOn;
        }

        /// <summary>
        /// False until the first LoadFromApp finishes, and during any silent sync. Every option
        /// handler uses it to tell user changes from programmatic ones.
        /// </summary>
        private bool CanPersistBasicOption()
        {
            if (!_basicSettingsReady || _syncingBasicToggles) return false;
            return true;
        }

        /// <summary>
        /// For each option, passes the negated advice flag and its reason to SetBadge. For example,
        /// MemComprOff false passes true together with MemComprOffReason.
        /// </summary>
        private void ApplyHwBadges()
        {
            var a = Engine.HwOptionAdvisor.Evaluate();
            Engine.HwOptionUi.SetBadge(HwBadge_MemCompr, !a.MemComprOff, a.MemComprOffReason);
            Engine.HwOptionUi.SetBadge(HwBadge_Flip, !a.Flip, a.FlipOffReason);
            Engine.HwOptionUi.SetBadge(HwBadge_Search, !a.SearchOff, a.SearchOffReason);
            Engine.HwOptionUi.SetBadge(HwBadge_Power, !a.PowerPlan, a.PowerPlanOffReason);
        }

        /// <summary>
        /// Turns the switch off under the sync flag, so its own handler does not run again for the
        /// revert. A null switch is ignored.
        /// </summary>
        private void RevertBasicCheck(ToggleSwitch? box)
        {
            _syncingBasicToggles = true;
            try { if (box != null) box.IsOn = false; }
            finally { _syncingBasicToggles = false; }
        }

        /// <summary>
        /// Opcja niezalecana dla tego sprzętu wymaga potwierdzenia; przy odmowie przełącznik wraca na OFF.
        /// </summary>
        private async Task<bool> ConfirmHwEnableAsync(ToggleSwitch? box,
                                                      bool recommended,
                                                      string titleKey,
                                                      string titleFallback,
                                                      string reason)
        {
            // A recommended option needs no dialog. Otherwise the dialog result decides, and a
            // refusal reverts the switch before false is returned.
            if (recommended) return true;
            bool ok = await Engine.HwOptionUi.ConfirmEnableAsync(
                Core.LangExtension.Get(titleKey, titleFallback), reason).ConfigureAwait(true);
            if (ok) return true;
            RevertBasicCheck(box);
            return false;
        }

        /// <summary>
        /// Saved under the "optimizeautostart" key. The field mirrors the switch, and
        /// SyncAutostartFromApp later re-reads app.AutostartOptimize.
        /// </summary>
        private void BtnAutoStartOptimize_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            _autostartOptimize = AutostartOptimize_New.IsOn;
            if (Application.Current is App app)
                app.SettingUse("optimizeautostart", _autostartOptimize);
        }

        /// <summary>
        /// The decision is logged before the setting, the mobile notification and the FPS floor
        /// call. A synchronous exception from any of them is caught and logged with
        /// CrashProbe.Fail.
        /// </summary>
        private void BtnXboxOptimize_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            _turnOfXbox = xboxServiceOff_new.IsOn;

            /* Logujemy decyzję użytkownika ZANIM cokolwiek się zadzieje. */
            Core.CrashProbe.Line($"BASIC-TOGGLE xbox on={_turnOfXbox}");

            if (Application.Current is App appA)
            {
                try
                {
                    appA.SettingUse("xboxServiceOff", _turnOfXbox);
                    /* Powiadomienie aplikacji mobilnej o zmianie opcji. */
                    appA._mobileServer?.SendOptionChangeONOFF("OptimizeBasic_xbox", _turnOfXbox);
                    _ = Services.FpsGainFloor.OnXboxOptionChangedAsync(_turnOfXbox);
                }
                catch (Exception ex)
                {
                    Core.CrashProbe.Fail("BASIC-TOGGLE xbox", ex);
                }
            }
        }

        /// <summary>
        /// Only turning the option on checks the hardware advice. Example: switched on, MemComprOff
        /// false, the user declines; the switch reverts silently, on becomes false, and false is
        /// saved and sent.
        /// </summary>
        private async void BtnMemoryCompr_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            Engine.HwOptionAdvice hw = Engine.HwOptionAdvisor.Evaluate();
            bool on = MemComprServiceOff_new.IsOn;
            if (on && !await ConfirmHwEnableAsync(MemComprServiceOff_new,
                                                  hw.MemComprOff,
                                                  "TurnOffMemoryComp", "Memory compression",
                                                  hw.MemComprOffReason).ConfigureAwait(true))
                on = false;
            _memoryCompression = on;
            if (Application.Current is App app)
            {
                app.SettingUse("MemoryCompression", _memoryCompression);
                /* Powiadomienie aplikacji mobilnej o zmianie opcji. */
                app._mobileServer?.SendOptionChangeONOFF("OptimizeBasic_ram", _memoryCompression);
            }
        }

        /// <summary>
        /// Same confirmation pattern as memory compression. Turning the option on also reloads the
        /// advanced panel with live plan values read from Windows, while turning it off only hides
        /// the panel.
        /// </summary>
        private async void BtnChangePowerPlan_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            Engine.HwOptionAdvice hw = Engine.HwOptionAdvisor.Evaluate();
            bool on = PowerPlanChangeOpt_new.IsOn;
            if (on && !await ConfirmHwEnableAsync(PowerPlanChangeOpt_new,
                                                  hw.PowerPlan,
                                                  "ChangePowerPlan", "Power plan",
                                                  hw.PowerPlanOffReason).ConfigureAwait(true))
                on = false;
            _powerPlanChange = on;
            if (Application.Current is App app)
            {
                app.SettingUse("ChangePowerPlan", _powerPlanChange);
                app._mobileServer?.SendOptionChangeONOFF("OptimizeBasic_power", _powerPlanChange);
            }
            if (_powerPlanChange)
                _ = LoadPowerPlanAdvancedUiAsync(fromWindows: true);
            else
                UpdatePowerPlanAdvancedVisibility();
        }

        /// <summary>
        /// Lista celów "user,windows" z ustawień → dwa przełączniki czyszczenia temp.
        /// </summary>
        private void BuildCleanTempTargets(App app)
        {
            // Falls back to "user,windows" when no setting is stored, so both switches start on.
            // Each switch turns on only if its exact token is in the parsed list.
            var targets = Engine.Management.BasicTempTargets.Parse(app.SettingStringRead("CleanTempTargets", "user,windows"));
            CleanTempUser_new.IsOn = targets.Contains("user");
            CleanTempWindows_new.IsOn = targets.Contains("windows");
            // The targets sub-panel follows the main clean-temp flag, not the target switches.
            CleanTempSubPanel.Visibility = _cleanTempOnBasic ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the saved list from the Tag strings of the switches that are on, in array
        /// order: user first, then windows. Each Tag must be a string.
        /// </summary>
        private void CleanTempTarget_Toggled(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            if (Application.Current is not App app) return;
            string list = Engine.Management.BasicTempTargets.Join(
                new[] { CleanTempUser_new, CleanTempWindows_new }
                    .Where(t => t.IsOn).Select(t => (string)t.Tag));
            app.SettingStringSave("CleanTempTargets", list);
        }

        /// <summary>
        /// Unlike the service switches, this one also sets app.CleanTempOnBasic, besides saving the
        /// setting and toggling the sub-panel.
        /// </summary>
        private void BtnCleanTempOnBasic_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            _cleanTempOnBasic = CleanTempOnBasic_new.IsOn;
            CleanTempSubPanel.Visibility = _cleanTempOnBasic ? Visibility.Visible : Visibility.Collapsed;
            if (Application.Current is App app)
            {
                app.CleanTempOnBasic = _cleanTempOnBasic;
                app.SettingUse("CleanTempOnBasic", _cleanTempOnBasic);
            }
        }

        /// <summary>
        /// The four service switches share one pattern: guard, copy the switch into its field, then
        /// save it under its own key. None of them sets an App property here.
        /// </summary>
        private void BtnBasicSvcTelemetry_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            _basicSvcTelemetry = BasicSvcTelemetry_new.IsOn;
            if (Application.Current is App app) app.SettingUse("BasicSvcTelemetry", _basicSvcTelemetry);
        }

        private void BtnBasicSvcLocation_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            _basicSvcLocation = BasicSvcLocation_new.IsOn;
            if (Application.Current is App app) app.SettingUse("BasicSvcLocation", _basicSvcLocation);
        }

        private void BtnBasicSvcRemote_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            _basicSvcRemote = BasicSvcRemote_new.IsOn;
            if (Application.Current is App app) app.SettingUse("BasicSvcRemote", _basicSvcRemote);
        }

        private void BtnBasicSvcNetwork_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            _basicSvcNetwork = BasicSvcNetwork_new.IsOn;
            if (Application.Current is App app) app.SettingUse("BasicSvcNetwork", _basicSvcNetwork);
        }

        /// <summary>
        /// Kropki "NEW" zależne od tego, czy użytkownik już je obejrzał (SeenNew).
        /// </summary>
        private void SyncBasicNetNew()
        {
            // Each NEW dot stays visible until SeenNew has its id.
            if (BasicNewNetBoost is not null)
                BasicNewNetBoost.Visibility = Core.SeenNew.Has("basic-net")
                    ? Visibility.Collapsed : Visibility.Visible;
            Visibility fpsDotVis = Core.SeenNew.Has("basic-fps") ? Visibility.Collapsed : Visibility.Visible;
            if (BasicNewNvidiaFloor is not null) BasicNewNvidiaFloor.Visibility = fpsDotVis;
            // Registers both ids under the "basic" group name on every call.
            Core.SeenNew.SetGroup("basic", "basic-net", "basic-fps");
        }

        /// <summary>
        /// Marks the FPS floor dot as seen on the first hover only. Later hovers return at once.
        /// </summary>
        private void BasicFpsFloor_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (Core.SeenNew.Has("basic-fps")) return;
            Core.SeenNew.Mark("basic-fps");
            SyncBasicNetNew();
        }

        /// <summary>
        /// Used by the FPS floor switch. It also clears that row's NEW dot, then runs the App
        /// property setter and saves the setting.
        /// </summary>
        private void SaveFpsFloorOption(string key, bool on, Action<App> set)
        {
            if (_syncingBasicToggles || !CanPersistBasicOption()) return;
            if (Application.Current is not App app) return;
            // Called directly with null arguments. The pointer handler does not read its
            // arguments.
            BasicFpsFloor_PointerEntered(this, null);
            set(app);
            app.SettingUse(key, on);
        }

        /// <summary>
        /// Visibility is updated before the save guard, so the sub-panel follows the switch even
        /// during a silent sync.
        /// </summary>
        private void BtnBasicNvidiaFloor_Click(object sender, RoutedEventArgs e)
        {
            UpdateBasicSubOptionsVisibility();
            SaveFpsFloorOption("BasicNvidiaFloor", BasicNvidiaFloor_new.IsOn, a => a.BasicNvidiaFloor = BasicNvidiaFloor_new.IsOn);
        }

        /// <summary>
        /// Both sub-panels are shown or hidden straight from their parent switches' IsOn.
        /// </summary>
        private void UpdateBasicSubOptionsVisibility()
        {
            if (BasicNetBoostSubPanel is not null)
                BasicNetBoostSubPanel.Visibility = BasicNetBoost_new.IsOn ? Visibility.Visible : Visibility.Collapsed;
            if (BasicNvidiaFloorSubPanel is not null)
                BasicNvidiaFloorSubPanel.Visibility = BasicNvidiaFloor_new.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The same guard-set-save sequence as SaveFpsFloorOption, without touching any NEW dot.
        /// </summary>
        private void SaveBasicSubOption(string key, bool on, Action<App> set)
        {
            if (_syncingBasicToggles || !CanPersistBasicOption()) return;
            if (Application.Current is not App app) return;
            set(app);
            app.SettingUse(key, on);
        }

        private void BtnBasicNetIntModOff_Click(object sender, RoutedEventArgs e)
            => SaveBasicSubOption("BasicNetIntModOff", BasicNetIntModOff_new.IsOn, a => a.BasicNetIntModOff = BasicNetIntModOff_new.IsOn);

        private void BtnBasicNetGamePriority_Click(object sender, RoutedEventArgs e)
            => SaveBasicSubOption("BasicNetGamePriority", BasicNetGamePriority_new.IsOn, a => a.BasicNetGamePriority = BasicNetGamePriority_new.IsOn);

        /// <summary>
        /// After storing the value, calls NvidiaFpsFloor.ResetAttempt inside the same setter, so
        /// that call only happens when the save goes through.
        /// </summary>
        private void BtnBasicNvidiaVsyncOff_Click(object sender, RoutedEventArgs e)
            => SaveBasicSubOption("BasicNvidiaVsyncOff", BasicNvidiaVsyncOff_new.IsOn,
                a => { a.BasicNvidiaVsyncOff = BasicNvidiaVsyncOff_new.IsOn; NvidiaFpsFloor.ResetAttempt(); });

        /// <summary>Wiersz FPS floor widoczny tylko na kartach NVIDIA.</summary>
        private async Task SyncNvidiaFloorRowAsync()
        {
            // Detection runs on the thread pool. ConfigureAwait(true) resumes on the UI thread,
            // where the row's Visibility is set.
            bool nv = await Task.Run(Engine.NvidiaControlPanel.IsNvidiaGpu).ConfigureAwait(true);
            if (BasicNvidiaFloorRow is not null) BasicNvidiaFloorRow.Visibility = nv ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BasicNetBoost_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) => AcknowledgeBasicNetNew();

        /// <summary>
        /// Marks the NET BOOST dot as seen once and refreshes both dots.
        /// </summary>
        private void AcknowledgeBasicNetNew()
        {
            if (Core.SeenNew.Has("basic-net")) return;
            Core.SeenNew.Mark("basic-net");
            SyncBasicNetNew();
        }

        /// <summary>
        /// Clicking the switch also clears the NEW dot, so toggling it without hovering still marks
        /// it seen. The value goes to app.BasicNetBoost and to settings.
        /// </summary>
        private void BtnBasicNetBoost_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            AcknowledgeBasicNetNew();
            _basicNetBoost = BasicNetBoost_new.IsOn;
            UpdateBasicSubOptionsVisibility();
            if (Application.Current is App app)
            {
                app.BasicNetBoost = _basicNetBoost;
                app.SettingUse("BasicNetBoost", _basicNetBoost);
            }
        }

        /// <summary>
        /// Same confirmation pattern, based on the SearchOff advice. Only the setting is saved,
        /// with no mobile notification.
        /// </summary>
        private async void BtnBasicSvcSearch_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            Engine.HwOptionAdvice hw = Engine.HwOptionAdvisor.Evaluate();
            bool on = BasicSvcSearch_new.IsOn;
            if (on && !await ConfirmHwEnableAsync(BasicSvcSearch_new, hw.SearchOff,
                                                  "basic_svc_search", "Windows Search",
                                                  hw.SearchOffReason).ConfigureAwait(true))
                on = false;
            _basicSvcSearch = on;
            if (Application.Current is App app) app.SettingUse("BasicSvcSearch", _basicSvcSearch);
        }

        /// <summary>
        /// The flip mode panel reads FlipOptimize_new.IsOn, which was already reverted if the user
        /// declined, so it hides in that case.
        /// </summary>
        private async void BtnFlipOptimize_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            Engine.HwOptionAdvice hw = Engine.HwOptionAdvisor.Evaluate();
            bool on = FlipOptimize_new.IsOn;
            if (on && !await ConfirmHwEnableAsync(FlipOptimize_new, hw.Flip,
                                                  "FlipOptimize", "Flip optimize",
                                                  hw.FlipOffReason).ConfigureAwait(true))
                on = false;
            _flipOptimizeEnabled = on;
            UpdateFlipModeOptionsVisibility();
            if (Application.Current is App app)
            {
                app.SettingUse("FlipOptimizeEnabled", _flipOptimizeEnabled);
                app._mobileServer?.SendOptionChangeONOFF("OptimizeBasic_flip", _flipOptimizeEnabled);
            }
        }

        /// <summary>
        /// The RadioButton's Tag must parse as an integer: Tag "2" shows Display. A missing or
        /// non-numeric Tag leaves the category unchanged.
        /// </summary>
        private void BasicCategoryNav_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb || rb.Tag == null) return;
            if (!int.TryParse(rb.Tag.ToString(), out int index)) return;
            SelectBasicCategory(index);
        }

        /// <summary>
        /// Any index outside 0–3 is still stored, and it hides all four category panels.
        /// </summary>
        private void SelectBasicCategory(int index)
        {
            _basicCategoryIndex = index;

            if (BasicCat_Windows != null)
                BasicCat_Windows.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (BasicCat_Services != null)
                BasicCat_Services.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            if (BasicCat_Display != null)
                BasicCat_Display.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
            if (BasicCat_Power != null)
                BasicCat_Power.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Follows the switch's IsOn rather than _flipOptimizeEnabled. After a silent revert the
        /// two agree.
        /// </summary>
        private void UpdateFlipModeOptionsVisibility()
        {
            FlipModeOptionsPanel.Visibility = FlipOptimize_new.IsOn
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>Indeks 0=legacy, 1=independent — musi pasować do ComboBox w XAML.</summary>
        private void LoadFlipModeCombo()
        {
            // SelectedIndex is set only when the combo has enough items. The suppress flag keeps
            // the selection change from being saved.
            _flipComboSuppress = true;
            int idx = string.Equals(_flipOptimizeMode, "independent", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            if (FlipModeCombo.Items.Count > idx)
                FlipModeCombo.SelectedIndex = idx;
            _flipComboSuppress = false;
        }

        /// <summary>
        /// The mode is the selected ComboBoxItem's Tag string. A missing or blank Tag saves
        /// nothing.
        /// </summary>
        private void FlipModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_flipComboSuppress || !CanPersistBasicOption()) return;
            string? mode = (FlipModeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrWhiteSpace(mode)) return;

            _flipOptimizeMode = mode;
            if (Application.Current is App app)
            {
                app.FlipOptimizeMode = _flipOptimizeMode;
                app.SettingStringSave("FlipOptimizeMode", _flipOptimizeMode);
            }
        }

        /// <summary>
        /// Opens the credits target through the shell's default handler. Any failure to start it is
        /// swallowed.
        /// </summary>
        private void FlipOptimizeCredits_Click(Hyperlink sender, HyperlinkClickEventArgs args)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.youtube.com/watch?v=c0SiLMNy3v4") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// The advanced power plan panel is shown exactly while the power-plan switch is on.
        /// </summary>
        private void UpdatePowerPlanAdvancedVisibility() =>
            PowerPlanAdvancedPanel.Visibility = PowerPlanChangeOpt_new.IsOn
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Shows or hides the panel, yields, then fills the boxes from stored values. When
        /// fromWindows is true, it also reads the live plans on the thread pool and fills the boxes
        /// again.
        /// </summary>
        private async Task LoadPowerPlanAdvancedUiAsync(bool fromWindows = false)
        {
            UpdatePowerPlanAdvancedVisibility();
            // Task.Yield returns control to fire-and-forget callers before the boxes are filled.
            await Task.Yield();
            ApplyPowerPlanBoxes();

            if (fromWindows)
            {
                // Fields are written on a worker thread. The second fill is queued on the
                // dispatcher, so the boxes are only touched on the UI thread.
                await Task.Run(MergeLivePowerPlanValues);
                DispatcherQueue.TryEnqueue(ApplyPowerPlanBoxes);
            }
        }

        private void ApplyPowerPlanBoxes()
        {
            // Only the first box is null-checked; the others are assumed to exist alongside it.
            if (FastMonitorTimeoutBox == null) return;
            FastMonitorTimeoutBox.Text = _ppFastMonitorMin.ToString();
            FastSleepTimeoutBox.Text = _ppFastSleepMin.ToString();
            FastDiskTimeoutBox.Text = _ppFastDiskMin.ToString();
            BasicMonitorTimeoutBox.Text = _ppBasicMonitorMin.ToString();
            BasicSleepTimeoutBox.Text = _ppBasicSleepMin.ToString();
            BasicDiskTimeoutBox.Text = _ppBasicDiskMin.ToString();
            PowerPlanFastNameBox.Text = _ppFastName;
            PowerPlanFastDescBox.Text = _ppFastDesc;
            PowerPlanBasicNameBox.Text = _ppBasicName;
        }

        /// <summary>
        /// Only values that the live read returned overwrite the stored ones. Found false, a
        /// missing number or a blank name keeps the current field value.
        /// </summary>
        private void MergeLivePowerPlanValues()
        {
            try
            {
                var fast = Engine.OptimizePC.ReadFastPlanLive();
                if (fast.Found)
                {
                    if (fast.MonitorMin.HasValue) _ppFastMonitorMin = fast.MonitorMin.Value;
                    if (fast.SleepMin.HasValue) _ppFastSleepMin = fast.SleepMin.Value;
                    if (fast.DiskMin.HasValue) _ppFastDiskMin = fast.DiskMin.Value;
                    if (!string.IsNullOrWhiteSpace(fast.Name)) _ppFastName = fast.Name;
                    if (!string.IsNullOrWhiteSpace(fast.Description)) _ppFastDesc = fast.Description;
                }

                // The basic plan's description is not read; only its timeouts and name are.
                var basic = Engine.OptimizePC.ReadBasicPlanLive();
                if (basic.Found)
                {
                    if (basic.MonitorMin.HasValue) _ppBasicMonitorMin = basic.MonitorMin.Value;
                    if (basic.SleepMin.HasValue) _ppBasicSleepMin = basic.SleepMin.Value;
                    if (basic.DiskMin.HasValue) _ppBasicDiskMin = basic.DiskMin.Value;
                    if (!string.IsNullOrWhiteSpace(basic.Name)) _ppBasicName = basic.Name;
                }
            }
            catch
            {
                // powercfg read best-effort
            }
        }

        /// <summary>
        /// Reads all six boxes and the three names, stores them on App and in settings, then writes
        /// the normalized numbers back into the boxes. For example, " 15 " becomes "15" and "abc"
        /// becomes "0".
        /// </summary>
        private void PersistPowerPlanAdvancedSettings()
        {
            _ppFastMonitorMin = ParseTimeoutMinutes(FastMonitorTimeoutBox.Text);
            _ppFastSleepMin = ParseTimeoutMinutes(FastSleepTimeoutBox.Text);
            _ppFastDiskMin = ParseTimeoutMinutes(FastDiskTimeoutBox.Text);
            _ppBasicMonitorMin = ParseTimeoutMinutes(BasicMonitorTimeoutBox.Text);
            _ppBasicSleepMin = ParseTimeoutMinutes(BasicSleepTimeoutBox.Text);
            _ppBasicDiskMin = ParseTimeoutMinutes(BasicDiskTimeoutBox.Text);
            // A blank name falls back to a fixed string, and other names are trimmed. The name
            // boxes are not rewritten afterwards.
            _ppFastName = string.IsNullOrWhiteSpace(PowerPlanFastNameBox.Text)
                ? "LanneRen"
                : PowerPlanFastNameBox.Text.Trim();
            _ppFastDesc = string.IsNullOrWhiteSpace(PowerPlanFastDescBox.Text)
                ? "Total control over hardware"
                : PowerPlanFastDescBox.Text.Trim();
            _ppBasicName = string.IsNullOrWhiteSpace(PowerPlanBasicNameBox.Text)
                ? "Balanced"
                : PowerPlanBasicNameBox.Text.Trim();

            if (Application.Current is App app)
            {
                app.PowerPlanFastMonitorTimeoutMin = _ppFastMonitorMin;
                app.PowerPlanFastSleepTimeoutMin = _ppFastSleepMin;
                app.PowerPlanFastDiskTimeoutMin = _ppFastDiskMin;
                app.PowerPlanBasicMonitorTimeoutMin = _ppBasicMonitorMin;
                app.PowerPlanBasicSleepTimeoutMin = _ppBasicSleepMin;
                app.PowerPlanBasicDiskTimeoutMin = _ppBasicDiskMin;
                app.PowerPlanFastName = _ppFastName;
                app.PowerPlanFastDesc = _ppFastDesc;
                app.PowerPlanBasicName = _ppBasicName;

                app.SettingStringSave("PowerPlanFastMonitorTimeout", _ppFastMonitorMin.ToString());
                app.SettingStringSave("PowerPlanFastSleepTimeout", _ppFastSleepMin.ToString());
                app.SettingStringSave("PowerPlanFastDiskTimeout", _ppFastDiskMin.ToString());
                app.SettingStringSave("PowerPlanBasicMonitorTimeout", _ppBasicMonitorMin.ToString());
                app.SettingStringSave("PowerPlanBasicSleepTimeout", _ppBasicSleepMin.ToString());
                app.SettingStringSave("PowerPlanBasicDiskTimeout", _ppBasicDiskMin.ToString());
                app.SettingStringSave("PowerPlanFastName", _ppFastName);
                app.SettingStringSave("PowerPlanFastDesc", _ppFastDesc);
                app.SettingStringSave("PowerPlanBasicName", _ppBasicName);
            }

            FastMonitorTimeoutBox.Text = _ppFastMonitorMin.ToString();
            FastSleepTimeoutBox.Text = _ppFastSleepMin.ToString();
            FastDiskTimeoutBox.Text = _ppFastDiskMin.ToString();
            BasicMonitorTimeoutBox.Text = _ppBasicMonitorMin.ToString();
            BasicSleepTimeoutBox.Text = _ppBasicSleepMin.ToString();
            BasicDiskTimeoutBox.Text = _ppBasicDiskMin.ToString();
        }

        /// <summary>
        /// Anything that is not a non-negative integer becomes 0. For example, null gives 0, "-5"
        /// gives 0, and " 7 " gives 7.
        /// </summary>
        private static int ParseTimeoutMinutes(string? text)
        {
            if (int.TryParse((text ?? string.Empty).Trim(), out int value) && value >= 0)
                return value;
            return 0;
        }

        /// <summary>
        /// Losing focus in any advanced box saves all of them, but only once loading is done and no
        /// sync is running.
        /// </summary>
        private void PowerPlanAdvanced_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!CanPersistBasicOption()) return;
            PersistPowerPlanAdvancedSettings();
        }

        /// <summary>
        /// Saves without the CanPersistBasicOption guard, then applies the power plan options
        /// synchronously through a new OptimizePC instance.
        /// </summary>
        private void PowerPlanApply_Click(object sender, RoutedEventArgs e)
        {
            PersistPowerPlanAdvancedSettings();
            new Engine.OptimizePC().ApplyPowerPlanOptions();
        }

        private void OptimizeOutput_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
