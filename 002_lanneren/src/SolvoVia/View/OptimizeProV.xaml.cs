/*
 * A WPF tab for pro optimization sessions that enables or locks its controls according to
 * OptimizeRunner.CanRunProSession, mirrors pro option flags from the App instance into toggle
 * controls, and lets the user pick the settings profile being edited from ProSettingsProfileStore.
 * InitializeAsync must run first: it syncs the default profile, fills the toggles and profile
 * combo, shows the first category and applies the license gate. Visibility changes, tab activation
 * and tray restore then re-apply the gate through dispatcher-queued calls. Profile edits flow from
 * App into the store, and only the default profile flows from the store back into App at once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using lanneren.Core.Dispose;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeProV : UserControl, IDisposable, Core.ITabUiCancellable, Core.ITrayRestorable
    {
        /// <summary>
        /// Queues UiCancellationGuard.TryCancel at Input priority rather than calling it inline; a
        /// disposed or hidden tab does nothing.
        /// </summary>
        void Core.ITabUiCancellable.CancelUi()
        {
            if (_disposed || !IsVisible)
                return;
            _ = Dispatcher.BeginInvoke(new Action(() => lanneren.Core.UiCancellationGuard.TryCancel(this)), DispatcherPriority.Input);
        }

        /// <summary>
        /// Re-evaluates the license gate at Background priority so it runs after pending layout and
        /// input work.
        /// </summary>
        void Core.ITabUiCancellable.OnTabBecameActive()
        {
            if (_disposed || !IsVisible)
                return;
            _ = Dispatcher.BeginInvoke(new Action(ApplyLicenseGateUi), DispatcherPriority.Background);
        }

        void Core.ITrayRestorable.OnTrayRestore()
        {
            if (_disposed || !IsVisible)
                return;
            _ = Dispatcher.BeginInvoke(new Action(ApplyLicenseGateUi), DispatcherPriority.Background);
        }

        /// <summary>
        /// With a pro session allowed, it enables the start button, restores the autostart box and
        /// then applies the running locks. Without one, it opens the purchase flow on every call,
        /// disables the button, clears autostart and resets the progress display.
        /// </summary>
        private void ApplyLicenseGateUi()
        {
            if (_disposed)
                return;
            if (App.Current is not App app)
                return;
            if (optimizePro)
            {
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    lanneren.Core.Dispose.ImageUnloadDebouncer.Cancel(this);
                    BtnOptimizePro_New!.IsEnabled = true;
                    AutostartOptimize_New!.IsChecked = autostartoptimizepro;
                    // When app.loadingPRO is true, this overrides the two lines above: the button
                    // stays checked but disabled and autostart is unchecked.
                    ApplyProRunningLocks(app.loadingPRO);
                }), DispatcherPriority.Background);
                return;
            }

            TrialUpsellService.OpenPurchase(app.language, true);

            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                lanneren.Core.Dispose.ImageUnloadDebouncer.Cancel(this);
                if (BtnOptimizePro_New != null)
                    BtnOptimizePro_New.IsEnabled = false;
                if (AutostartOptimize_New != null)
                    AutostartOptimize_New.IsChecked = false;
                ApplySessionProgressUi();
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Only collapses the loading animation; no other trial state is touched here.
        /// </summary>
        private void UpdateTrialBTNView()
        {
            if (loading_anim != null)
                loading_anim.Visibility = Visibility.Collapsed;
        }
        #region Declarations

        public bool setClearIgnore;

        /// <summary>
        /// Holds the four-character text "null", not a null reference.
        /// </summary>
        public string setClearIgnoreValue = "null";
        public bool loadingPRO;
        public string LOADINGTEXT {get; set; }
        public string LOADINGESULTTEXT {get; set; }
        public string ERRORTEXT {get; set; }

        #endregion

        public OptimizeProV()
        {
            InitializeComponent();
            this.Loaded += OptimizeProV_Loaded;
            // IsVisibleChanged fires on hide as well as show; only the transition to visible
            // re-applies the gate.
            this.IsVisibleChanged += (s, e) =>
            {
                if (this.IsVisible && !_disposed)
                    ApplyLicenseGateUi();
            };
        }

        /// <summary>
        /// When a pro session is allowed, it queues OptimizeRunner's license check so a running
        /// session can be stopped if the license no longer qualifies. Otherwise it locks the UI
        /// directly.
        /// </summary>
        private void OptimizeProV_Loaded(object sender, RoutedEventArgs e)
        {
            if (_disposed)
                return;
            if (optimizePro)
                _ = Dispatcher.BeginInvoke(new Action(() => StopIfLicenseNotProAsync()), DispatcherPriority.Background);
            else
                ApplyLicenseGateUi();
        }

        public bool autostartoptimizepro {  get; set; }


        private async System.Threading.Tasks.Task StopIfLicenseNotProAsync()
        {
            await OptimizeRunner.StopIfLicenseNotProAsync();
        }

        /// <summary>
        /// Resets the session display to the localized "ready" text, a zero bar and "0%", and
        /// unchecks the start toggle.
        /// </summary>
        private void ApplySessionProgressUi()
        {
            SessionStatusText.Text = LanguageManager.Instance["ready"];
            SessionProgressBar.Value = 0;
            SessionPercentText.Text = "0%";
            BtnOptimizePro_New.IsChecked = false;
        }

        /// <summary>
        /// For example, isRunning = true gives a checked, disabled start button and a disabled,
        /// unchecked autostart box. For false, the button is enabled and unchecked and autostart
        /// shows the stored preference.
        /// </summary>
        private void ApplyProRunningLocks(bool isRunning)
        {
            if (_disposed)
                return;
            lanneren.Core.Dispose.ImageUnloadDebouncer.Cancel(this);
            BtnOptimizePro_New.IsChecked = isRunning;
            BtnOptimizePro_New.IsEnabled = !isRunning;
            AutostartOptimize_New.IsEnabled = !isRunning;
            AutostartOptimize_New.IsChecked = !isRunning && autostartoptimizepro;
        }

        /// <summary>
        /// Expression-bodied, so every read asks OptimizeRunner again; the result can change
        /// between calls.
        /// </summary>
        bool optimizePro =>
            OptimizeRunner.CanRunProSession();

        /// <summary>
        /// Copies each pro flag from App into a field and then into its checkbox. The
        /// null-forgiving operators only silence warnings, so a missing control throws.
        /// </summary>
        private void RefreshProTogglesFromApp()
        {
            if (_disposed)
                return;
            lanneren.Core.Dispose.ImageUnloadDebouncer.Cancel(this);
            if (App.Current is not App app)
                return;

            explorer_exe = app.explorer_exe;
            Optimize_explorermask = app.optimize_pro_explorer_mask;
            delay_10_sec = app.delay_10_sec;
            suspend_list_onoff = app.suspend_list_onoff;
            CustomDetectListPro = app.CustomDetectListPro;
            excludes_list_onoff = app.excludes_list_onoff;
            Afinity_pro_onoff = app.AfinityProOnOff;
            ram_ussage_background = app.Ram_ussage_background_pro;
            KernelTimer_High_Freq_onoff = app.KernelTimer_High_Freq_onoff;
            FocusAssist_pro_onoff = app.FocusAssist_pro_onoff;
            GamePriority_pro_onoff = app.GamePriority_pro_onoff;
            MmcssGames_pro_onoff = app.MmcssGames_pro_onoff;
            KernelTimer_SkipList_onoff = app.KernelTimer_SkipList_onoff;

            BtnExplorer_exe_new!.IsChecked = explorer_exe;
            Delay10s_new!.IsChecked = delay_10_sec;
            SuspendProcessLIST_new!.IsChecked = suspend_list_onoff;
            CustomNoFullscreenList_new!.IsChecked = CustomDetectListPro;
            ExcludesLIST_new!.IsChecked = excludes_list_onoff;
            Afinity_pro_new!.IsChecked = Afinity_pro_onoff;
            Ram_ussage_background_new!.IsChecked = ram_ussage_background;
            KernelTimer_High_Freq!.IsChecked = KernelTimer_High_Freq_onoff;
            FocusAssist_pro_new!.IsChecked = FocusAssist_pro_onoff;
            GamePriority_pro_new!.IsChecked = GamePriority_pro_onoff;
            MmcssGames_pro_new!.IsChecked = MmcssGames_pro_onoff;
            KernelTimer_SkipList_new!.IsChecked = KernelTimer_SkipList_onoff;
            BtnExplorer_exe_mask_new!.IsChecked = Optimize_explorermask;
            LoadGamePriorityLevelCombo();

        }

        #region PRO category nav

        /// <summary>
        /// Stays -1 until SelectProCategory runs; InitializeAsync sets it to 0.
        /// </summary>
        private int _proCategoryIndex = -1;

        private void CategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Each category radio button carries its index in Tag; a missing or non-numeric Tag is
            // ignored.
            if (sender is RadioButton rb
                && int.TryParse(rb.Tag?.ToString(), out var idx))
            {
                SelectProCategory(idx);
            }
        }

        /// <summary>
        /// Keeps exactly one of the four nav buttons and panels active. For example, index 2 checks
        /// ProCatNav_Lists and shows only ProCat_Lists. An index outside 0–3 unchecks and hides all
        /// four.
        /// </summary>
        private void SelectProCategory(int index)
        {
            _proCategoryIndex = index;

            ProCatNav_Basic!.IsChecked = index == 0;
            ProCatNav_System!.IsChecked = index == 1;
            ProCatNav_Lists!.IsChecked = index == 2;
            ProCatNav_Beta!.IsChecked = index == 3;

            ProCat_Basic!.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            ProCat_System!.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            ProCat_Lists!.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
            ProCat_Beta!.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        /// <summary>
        /// Works synchronously and returns a completed task. Kernel timer skip defaults are ensured
        /// and the default profile is synced from App before the toggles are read, so the toggles
        /// reflect the synced values.
        /// </summary>
        public Task InitializeAsync()
        {
            if (_disposed)
                return Task.CompletedTask;
            new optimizePRO().EnsureKernelTimerSkipDefaults();
            if (App.Current is App app)
            {
                ProSettingsProfileStore.SyncDefaultFromApp(app);
                RefreshProTogglesFromApp();
            }

            this.Loaded += OptimizeProV_Loaded;
            if (SessionStatusText != null)
                SessionStatusText.Text = LanguageManager.Instance["ready"];
            ReloadProProfilesCombo();
            SelectProCategory(0);
            ApplyLicenseGateUi();
            UpdateTrialBTNView();
            return Task.CompletedTask;
        }

        #region Pro settings profiles

        /// <summary>
        /// Set while the combo is being repopulated so the resulting SelectionChanged events do not
        /// overwrite the active edit profile id.
        /// </summary>
        private bool _proProfileComboSuppress;

        /// <summary>
        /// Rebuilds the combo with each profile's Id in Tag and selects the item whose Id matches
        /// the active edit id by ordinal comparison. If no match exists, such as after a deletion,
        /// it falls back to index 0. The finally block clears the suppress flag even if the store
        /// throws.
        /// </summary>
        private void ReloadProProfilesCombo()
        {
            if (_disposed)
                return;
            _proProfileComboSuppress = true;
            try
            {
                var active = ProSettingsProfileStore.GetActiveEditProfileId();
                var profiles = ProSettingsProfileStore.GetAll();
                var items = profiles
                    .Select(p => new ComboBoxItem { Content = p.Name, Tag = p.Id })
                    .ToList();
                ComboProProfiles.Items.Clear();
                foreach (var item in items)
                    ComboProProfiles.Items.Add(item);
                var index = items.FindIndex(i => string.Equals(i.Tag as string, active, StringComparison.Ordinal));
                ComboProProfiles.SelectedIndex = index >= 0 ? index : 0;
                UpdateProProfileHint();
            }
            finally
            {
                _proProfileComboSuppress = false;
            }
        }

        /// <summary>
        /// Pushes the active edit profile's settings into App with false as the second argument and
        /// refreshes the toggles. The hint is updated even when no profile or settings are found.
        /// </summary>
        private void SyncActiveEditProfileFromApp()
        {
            if (_disposed)
                return;
            if (App.Current is not App app)
                return;
            var id = ProSettingsProfileStore.GetActiveEditProfileId();
            var p = ProSettingsProfileStore.FindById(id);
            if (p?.Settings != null)
            {
                p.Settings.ApplyToApp(app, false);
                RefreshProTogglesFromApp();
            }

            UpdateProProfileHint();
        }

        /// <summary>
        /// There are three outcomes: the default profile shows the default hint, any other found
        /// profile shows the "applies next" hint, and an unknown id shows an empty string.
        /// </summary>
        private void UpdateProProfileHint()
        {
            if (_disposed)
                return;
            var p = ProSettingsProfileStore.FindById(
                ProSettingsProfileStore.GetActiveEditProfileId());
            ProActiveProfileHint.Text = p?.IsDefault == true
                ? LanguageManager.Instance["pro_profile_default_hint"]
                : p != null
                    ? LanguageManager.Instance["pro_profile_applies_next_hint"]
                    : "";
        }

        /// <summary>
        /// Ignores programmatic repopulation and items without a string Tag. A selected profile
        /// always becomes the active edit target, but only the default profile is applied to App
        /// right away, with true as the second argument. Other profiles are just stored as the edit
        /// target, matching the "applies next" hint.
        /// </summary>
        private void ComboProProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_proProfileComboSuppress)
                return;
            if (_disposed)
                return;
            if (ComboProProfiles.SelectedItem is not ComboBoxItem { Tag: string id })
                return;
            ProSettingsProfileStore.SetActiveEditProfileId(id);
            var p = ProSettingsProfileStore.FindById(id);
            if (p != null && App.Current is App app && p.IsDefault)
            {
                p.Settings.ApplyToApp(app, true);
                RefreshProTogglesFromApp();
            }

            UpdateProProfileHint();
        }

        /// <summary>
        /// The explorer mask sub-panel is visible only when both App's mask flag and the mask
        /// checkbox are set. The mask checkbox is enabled only while the explorer toggle is
        /// checked, and is cleared when it is not. Preferences are always saved. Passing persist =
        /// false skips copying the App state into the edited profile.
        /// </summary>
        internal void RefreshProOptionSubPanels(bool persist = true)
        {
            if (_disposed)
                return;
            if (App.Current is not App app)
                return;
            if (BtnExplorer_exe_mask_new_stackpanel != null && BtnExplorer_exe_mask_new != null)
            {
                BtnExplorer_exe_mask_new_stackpanel.Visibility =
                    (app.optimize_pro_explorer_mask && BtnExplorer_exe_mask_new.IsChecked == true)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }

            if (BtnExplorer_exe_new != null && BtnExplorer_exe_mask_new != null)
            {
                BtnExplorer_exe_mask_new.IsEnabled = BtnExplorer_exe_new.IsChecked == true;
                if (BtnExplorer_exe_new.IsChecked != true)
                    BtnExplorer_exe_mask_new.IsChecked = false;
            }

            app.SavePreferences();
            if (persist)
                SaveEditProfileToStore();
        }

        /// <summary>
        /// Copies the current App settings into the active edit profile; an id that no longer
        /// resolves leaves the store untouched.
        /// </summary>
        private void SaveEditProfileToStore()
        {
            if (_disposed)
                return;
            if (App.Current is not App app)
                return;
            var id = ProSettingsProfileStore.GetActiveEditProfileId();
            var p = ProSettingsProfileStore.FindById(id);
            if (p == null)
                return;
            ProSettingsProfileStore.ApplyAppToProfile(p, app);
        }

        /// <summary>
        /// Forwards the event unchanged to Delay_load_time_from_option.
        /// </summary>
        internal void DelayLoadTimeOption_Changed(object sender, RoutedEventArgs e)
        {
            Delay_load_time_from_option(sender, e);
        }

        /// <summary>
        /// Opens the wizard modally; the profiles combo, toggles and hint are reloaded only if the
        /// wizard reports Applied.
        /// </summary>
        private void HardwareWizard_Click(object sender, RoutedEventArgs e)
        {
            var wizard = new ProHardwareRecommendedWizard
            {
                Owner = Window.GetWindow(this)
            };
            wizard.ShowDialog();
            if (!wizard.Applied)
                return;
            ReloadProProfilesCombo();
            RefreshProTogglesFromApp();
            UpdateProProfileHint();
        }

        /// <summary>
        /// Reloads the combo after the dialog closes regardless of outcome, since profiles may have
        /// been added, removed or renamed. The active profile is synced into App last, so the
        /// toggles show its settings.
        /// </summary>
        private void ManageProProfiles_Click(object sender, RoutedEventArgs e)
        {
            new ProProfilesWindow
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
            ReloadProProfilesCombo();
            UpdateProProfileHint();
            SyncActiveEditProfileFromApp();
        }

        #endregion
    }
}
