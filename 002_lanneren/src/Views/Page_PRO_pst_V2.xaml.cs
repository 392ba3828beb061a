/*
 * This control is the code-behind for the Pro optimization settings panel. It keeps its own fields
 * in step with the App object: state is first pulled from the App into fields, then pushed into
 * the switches while `_syncingProToggles` is set, so the switches' own handlers do not write it
 * back. The constructor subscribes to App events and queues each one onto this control's
 * dispatcher. The Loaded handler pulls state, applies the license gate, fills the switches and the
 * profile combo, and only then sets `_proSettingsReady`; from that point `PersistProBool` starts
 * saving user changes into the App and the active edit profile. The rest covers category
 * navigation, profile switching and hardware confirmation dialogs.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;
using System.Timers;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;
using Windows.Storage;
using Microsoft.UI.Xaml.Controls.Primitives;
using ItemsSourceControl = System.Text.RegularExpressions.Group;
using Page = Microsoft.UI.Xaml.Controls.Page;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Window = Microsoft.UI.Xaml.Window;
using Microsoft.UI.Xaml.Documents;
using System.Text.Json;
using QRCoder;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI.WebUI;
using lanneren.Engine.Management;

namespace lanneren.Views
{
    public sealed partial class OptimizeProV : UserControl
    {
        /// <summary>
        /// These are starting values in milliseconds. They are not read directly here;
        /// `Delay_load_time_from_option` and `DelayIdle_load_from_option` run at the end of each
        /// push to the switches.
        /// </summary>
        private int _delayTimeMs = 2000;
        private int _delayIdleMs = 5000;
        private bool _killRelaunchAskToast = true;

        /// <summary>
        /// `ApplyPulledStateToToggles` copies these three flags into the Api suspend, kill and
        /// exclude list switches. Until they are changed, all three switches show on.
        /// </summary>
        private bool _apiSuspendListOnOff = true;
        private bool _apiKillListOnOff = true;
        private bool _apiExcludeListOnOff = true;

        /// <summary>
        /// These strings are the starting selections for the game priority and MMCSS level
        /// settings. `LoadGamePriorityLevelCombo` and `LoadMmcssLevelCombo` fill those combos on
        /// each push.
        /// </summary>
        private string _gamePriorityLevel = "AboveNormal";
        private string _mmcssLevel = "Balanced";

        public OptimizeProV()
        {
            // `InitializeComponent` must run first so that the named XAML elements,
            // `PaywallOptionsPreview` among them, exist before they are configured below.
            this.InitializeComponent();
            // Both paywall actions reuse this control's click handlers and pass a null sender and
            // null args. Neither handler reads those arguments.
            PaywallOptionsPreview.ConfigureHandlers(
                onUpgrade: () => upgradeLicensce_click(null, null),
                onTrial: () => test_pro_click(null, null));
            PaywallOptionsPreview.SetKind(PaywallOptionsPreviewKind.Pro);
            // The events below are subscribed only when `Application.Current` is the concrete
            // `App` type. Otherwise the control still loads but never refreshes on its own.
            if (Application.Current is App app)
            {
                // App events are queued onto this control's `DispatcherQueue` so that all UI work
                // runs on the UI thread. On a license change, state is pulled before the gate is
                // applied, because the gate reads the license flag that the pull refreshes.
                app.LicenseUiChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    PullFromApp();
                    ApplyLicenseGateUi();
                });
                // When an optimization step changes, the handler updates the session progress,
                // shows the loading overlay (passing true, unlike the false used on load) and
                // reconciles the main optimize switch with the App.
                app.OptimizeStepUiChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    ApplySessionProgress();
                    ApplyLoadingOverlay(true);
                    SyncOptimizeToggleFromApp();
                });
                // Autostart state must refresh whenever startup migration or another page changes it.
                app.AutostartUiChanged += (_, _) => DispatcherQueue.TryEnqueue(SyncAutostartFromApp);
                // When Pro settings change, the handler re-pulls and re-pushes every switch, then
                // refreshes the hardware mismatch banner so it matches the new flags.
                app.ProSettingsUiChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    PullFromApp();
                    ApplyPulledStateToToggles();
                    RefreshHwMismatchBanner();
                });
            }
        }

        private void RefreshHwMismatchBanner()
        {
            // The null-conditional operator skips the refresh when the banner host element is
            // null.
            ProHwMismatchBannerHost?.Refresh();
        }

        /// <summary>
        /// This is static and touches no UI. It tells the mismatch service that the flags changed,
        /// so its listeners, including the banner refreshed above, can re-evaluate.
        /// </summary>
        private static void NotifyHwMismatchChanged() =>
            lanneren.Engine.ProHwMismatchService.NotifyFlagsChanged();

        /// <summary>
        /// On every resize the new width goes to the layout helper, which rearranges the hero grid
        /// and its action area to fit.
        /// </summary>
        private void PaywallHero_SizeChanged(object sender, SizeChangedEventArgs e) =>
            PaywallHeroLayout.Apply(
                PaywallHeroGrid,
                PaywallHeroActions,
                e.NewSize.Width);

        private void upgradeLicensce_click(object sender, RoutedEventArgs e)
        {
            // The `"pro_view"` source tag and the `true` flag are passed through unchanged to the
            // purchase flow.
            TrialUpsellService.OpenPurchase("pro_view", true);
        }

        //test_pro
        private async void test_pro_click(object sender, RoutedEventArgs e)
        {
            // The trial is the server's to grant (as the login window's trial button): unless it
            // answers "OK", nothing is stamped and no trial message is shown.
            if (await Task.Run(() => new lanneren.Engine.Functions().StartTrialFunc()) != "OK") return;
            // The key is opened writable. If `Software\lanneren` does not exist, `OpenSubKey`
            // returns null and the trial is not stamped locally, even though the server accepted
            // it.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\lanneren", true))
            {
                if (key != null)
                {
                    key.SetValue("license", ProPlanIds.Trial, RegistryValueKind.String);
                    // The expiry is seven days from now in UTC, stored as a round-trip `"o"`
                    // format string.
                    key.SetValue("license_expire_time", DateTime.UtcNow.AddDays(7).ToString("o"), RegistryValueKind.String);
                }
            }

            // The license is detected again right after stamping the registry, so the subscription
            // state picks up the trial value just written.
            BasicSubscription.Instance.DetectLicense();

            // The confirmation window appears only when all three localized lines exist. If any
            // one is missing, the trial is still granted but nothing is shown.
            if (lanneren.Core.LangExtension.IsAvaliable("pro_view_test_pro_ok1") &&
                lanneren.Core.LangExtension.IsAvaliable("pro_view_test_pro_ok2") &&
                lanneren.Core.LangExtension.IsAvaliable("pro_view_test_pro_ok3"))
            {
                var label = new TextBlock
                {
                    Text =
                        lanneren.Core.LangExtension.Get("pro_view_test_pro_ok1") + "\n" +
                        lanneren.Core.LangExtension.Get("pro_view_test_pro_ok2") + "\n" +
                        lanneren.Core.LangExtension.Get("pro_view_test_pro_ok3"),
                    Margin = new Thickness(16),
                };
                // The three lines are shown in a separate top-level window whose content is a
                // single text block with a 16-pixel margin.
                var hostWord = new Window { Content = label };
                try
                {
                    // This is a hard cast. If the current application is not `App`, it throws, and
                    // the catch below still shows the window, only unowned and not centered.
                    var app = (App)Microsoft.UI.Xaml.Application.Current;
                    if (app != null && Microsoft.UI.Xaml.Window.Current != null)
                        WindowOwnership.SetOwner(hostWord, Microsoft.UI.Xaml.Window.Current);
                    // The window is centered at 400 by 200.
                    WindowOwnership.PositionCenter(hostWord, 400, 200);
                    hostWord.Activate();
                }
                catch
                {
                    // This fallback shows the window whenever ownership or positioning fails, so
                    // the user still sees the trial message.
                    hostWord.Activate();
                }
            }
        }

        /// <summary>
        /// Index 1 selects the System panel in `SelectProCategory`'s mapping. Because the field is
        /// stored, a later load reopens the last selected category.
        /// </summary>
        private int _proCategoryIndex = 1;

        /// <summary>
        /// This is the Loaded handler. State is pulled first because the license gate and the
        /// switches read the pulled fields. The two ready flags are set last, so any switch events
        /// raised while the UI is filled in do not save anything.
        /// </summary>
        private void CheckLicenseType_load(object sender, RoutedEventArgs e)
        {
            PullFromApp();
            loading_anim.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            loading_anim.Opacity = 0;

            ApplyLicenseGateUi();
            ApplyPulledStateToToggles();
            SelectProCategory(_proCategoryIndex);
            ReloadProProfilesCombo();
            ApplyLoadingOverlay(false);

            ApplySessionProgress();

            _overlaysReady = true;
            _proSettingsReady = true;
            PlayEnter();
        }

        /// <summary>
        /// `_entered` limits the entrance animation to one run per instance. It is skipped entirely
        /// when either target element is null.
        /// </summary>
        private void PlayEnter()
        {
            if (_entered || pro_content_root == null || ContentShift == null) return;
            _entered = true;
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, pro_content_root);
            Storyboard.SetTargetProperty(fade, "Opacity");

            // The content slides up 18 units to its resting place over 460 ms, slightly longer
            // than the 420 ms fade, so it settles just after becoming fully opaque.
            var shift = new DoubleAnimation
            {
                From = 18,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(460)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(shift, ContentShift);
            Storyboard.SetTargetProperty(shift, "Y");

            // The storyboard is kept in a field rather than a local variable, and both animations
            // start together with it.
            _enterStoryboard = new Storyboard();
            _enterStoryboard.Children.Add(fade);
            _enterStoryboard.Children.Add(shift);
            _enterStoryboard.Begin();
        }

        #region Pro category navigation

        /// <summary>
        /// Sidebar-driven category switch: the panel matching the radio button's Tag becomes
        /// Visibility.Visible and the others are Collapsed.
        /// </summary>
        private void ProCategoryNav_Checked(object sender, RoutedEventArgs e)
        {
            // The sender's Tag must parse as an integer. For example, Tag "2" opens the Lists
            // panel, while a missing or non-numeric Tag changes nothing.
            if (sender is not RadioButton rb) return;
            if (rb.Tag == null) return;
            if (!int.TryParse(rb.Tag.ToString(), out int idx)) return;
            SelectProCategory(idx);
        }

        /// <summary>
        /// Indexes map as 0 Basic, 1 System, 2 Lists, 3 Beta and 4 Notify. The index is stored even
        /// when it is out of range, and any index outside 0 to 4 collapses all five panels.
        /// </summary>
        private void SelectProCategory(int index)
        {
            _proCategoryIndex = index;
            if (ProCat_Basic  != null) ProCat_Basic.Visibility  = (index == 0) ? Visibility.Visible : Visibility.Collapsed;
            if (ProCat_System != null) ProCat_System.Visibility = (index == 1) ? Visibility.Visible : Visibility.Collapsed;
            if (ProCat_Lists  != null) ProCat_Lists.Visibility  = (index == 2) ? Visibility.Visible : Visibility.Collapsed;
            if (ProCat_Beta   != null) ProCat_Beta.Visibility   = (index == 3) ? Visibility.Visible : Visibility.Collapsed;
            if (ProCat_Notify != null) ProCat_Notify.Visibility = (index == 4) ? Visibility.Visible : Visibility.Collapsed;

            // Opening Lists starts a delayed refresh of the catalog edit buttons. It is
            // fire-and-forget, so the panel switch does not wait for it.
            if (index == 2)
                _ = RefreshCatalogEditButtonsAsync();
        }

        // Listes category pivot: "Votre listes" / "SW list"
        private void ProListsTab_Checked(object sender, RoutedEventArgs e)
        {
            // Tag 0 shows the user's lists and Tag 1 shows the SW list; any other number hides
            // both. Only the SW tab triggers the catalog button refresh.
            if (sender is not RadioButton rb || rb.Tag == null) return;
            if (!int.TryParse(rb.Tag.ToString(), out int idx)) return;
            if (ProLists_Yours != null) ProLists_Yours.Visibility = (idx == 0) ? Visibility.Visible : Visibility.Collapsed;
            if (ProLists_Sw    != null) ProLists_Sw.Visibility    = (idx == 1) ? Visibility.Visible : Visibility.Collapsed;
            if (idx == 1)
                _ = RefreshCatalogEditButtonsAsync();
        }

        private async Task RefreshCatalogEditButtonsAsync()
        {
            // The refresh waits 350 ms and then runs. The await resumes on the captured UI
            // context, so the refresh below still touches controls on the UI thread.
            await Task.Delay(350);
            RefreshCatalogEditButtons();
        }

        private void RefreshCatalogEditButtons()
        {
            // If the App or its `optimizeProApp` is null, a fresh `optimizePRO` instance answers
            // the catalog queries instead.
            var opt = AppCurrent?.optimizeProApp ?? new lanneren.Engine.optimizePRO();
            bool proLicense = _isProLicense;

            // Each edit button is visible only when the user has a Pro license and the matching
            // API catalog exists, and it changes without animation.
            SetOptionSubPanelVisible(ApiSuspendList_EditBtn, proLicense && opt.HasApiCatalogSuspend(), animate: false);
            SetOptionSubPanelVisible(ApiKillList_EditBtn, proLicense && opt.HasApiCatalogKill(), animate: false);
            SetOptionSubPanelVisible(ApiRamSkipList_EditBtn, proLicense && opt.HasApiCatalogRam(), animate: false);
            SyncRamCatalogLinkVisibility();
        }

        private void SyncRamCatalogLinkVisibility()
        {
            if (RamCleanCatalogLinkBtn == null) return;
            // The RAM catalog link follows the license alone: visible for Pro, collapsed
            // otherwise.
            RamCleanCatalogLinkBtn.Visibility = _isProLicense ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ReloadProProfilesCombo()
        {
            if (ComboProProfiles == null) return;
            // The suppress flag stays set while the combo is rebuilt. That way the
            // `SelectionChanged` events raised by `Clear`, `Add` and the selection below return
            // early instead of applying a profile to the App.
            _proProfileComboSuppress = true;
            ComboProProfiles.Items.Clear();
            string activeId = ProSettingsProfileStore.GetActiveEditProfileId();
            ComboBoxItem selected = null;
            foreach (ProSettingsProfile profile in ProSettingsProfileStore.GetAll())
            {
                var item = new ComboBoxItem
                {
                    Content = profile.IsDefault ? LangExtension.Get("pro_profiles_default_title") : profile.Name,
                    Tag = profile.Id
                };
                ComboProProfiles.Items.Add(item);
                // Ids are matched without regard to case.
                if (string.Equals(profile.Id, activeId, StringComparison.OrdinalIgnoreCase))
                    selected = item;
            }
            // If no item matches the active Id, the first profile is selected instead, or nothing
            // when the store is empty.
            ComboProProfiles.SelectedItem = selected ?? (ComboProProfiles.Items.Count > 0 ? ComboProProfiles.Items[0] : null);
            _proProfileComboSuppress = false;
            UpdateProProfileHint();
        }

        private void UpdateProProfileHint()
        {
            if (ProActiveProfileHint == null) return;
            var profile = ProSettingsProfileStore.FindById(ProSettingsProfileStore.GetActiveEditProfileId());
            if (profile.IsDefault)
            {
                ProActiveProfileHint.Text = LangExtension.Get("pro_profile_bar_default");
                return;
            }
            // A custom profile's hint lists at most three process names. For example, with names
            // a, b, c and d it shows "a, b, c"; with no names it shows the localized no-games
            // text.
            string games = profile.ProcessNames != null && profile.ProcessNames.Count > 0
                ? string.Join(", ", profile.ProcessNames.Take(3))
                : LangExtension.Get("pro_profiles_sub_nogames");
            ProActiveProfileHint.Text = string.Format(LangExtension.Get("pro_profile_bar_custom"), profile.Name, games);
        }

        /// <summary>
        /// This copies the App's current settings into the active edit profile and saves it. For
        /// the default profile it also runs the store's default sync. Any exception is swallowed,
        /// so callers such as switch handlers go on even if saving fails.
        /// </summary>
        private void SyncActiveEditProfileFromApp()
        {
            try
            {
                if (AppCurrent == null) return;
                var profile = ProSettingsProfileStore.FindById(ProSettingsProfileStore.GetActiveEditProfileId());
                profile.Settings = ProSettingsSnapshot.CaptureFromApp(AppCurrent);
                ProSettingsProfileStore.Upsert(profile);
                if (profile.IsDefault)
                    ProSettingsProfileStore.SyncDefaultFromApp(AppCurrent);
                UpdateProProfileHint();
            }
            catch (Exception)
            {
            }
        }

        private void PersistProBool(string key, bool value)
        {
            // Nothing is saved during a programmatic sync or before Loaded has finished, so only a
            // user's own change reaches the App and the profile.
            if (_syncingProToggles || !_proSettingsReady) return;
            AppCurrent?.SettingUse(key, value);
            SyncActiveEditProfileFromApp();
        }

        private void OpenProEditorAndSync(AppWindowBase window)
        {
            // The close handler is attached before the window opens. Whatever the editor changed
            // is saved into the active profile and reflected in the switches once the window
            // closes.
            window.Closed += (_, _) =>
            {
                SyncActiveEditProfileFromApp();
                PullFromApp();
                ApplyPulledStateToToggles();
            };
            window.ActivatePainted();
        }

        private void ComboProProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This returns early while `ReloadProProfilesCombo` is rebuilding the list, and also
            // when the selection is not a `ComboBoxItem` with a string Tag.
            if (_proProfileComboSuppress) return;
            if (ComboProProfiles?.SelectedItem is not ComboBoxItem item || item.Tag is not string id) return;

            // The outgoing profile must capture the App state before the active Id changes. If
            // this ran after `SetActiveEditProfileId`, the old settings would overwrite the newly
            // chosen profile.
            SyncActiveEditProfileFromApp();
            var profile = ProSettingsProfileStore.FindById(id);
            ProSettingsProfileStore.SetActiveEditProfileId(profile.Id);
            if (AppCurrent != null)
            {
                // The chosen profile's settings are applied to the App, told whether the profile
                // is the default, and then the step UI is notified so other views refresh.
                profile.Settings.ApplyToApp(AppCurrent, profile.IsDefault);
                AppCurrent.NotifyOptimizeStepUiChanged();
            }
            PullFromApp();
            ApplyPulledStateToToggles();
            UpdateProProfileHint();
            NotifyHwMismatchChanged();
        }

        /// <summary>
        /// License gating: Basic users see the upgrade banner, Pro users the Pro panel.
        /// </summary>
        private void ApplyLicenseGateUi()
        {
            // Exactly one of the two panels is visible: the Pro panel for Pro users and the
            // upgrade banner for everyone else.
            if (_isProLicense)
            {
                LicensePro.Visibility = Visibility.Visible;
                NotInLicenseBasic.Visibility = Visibility.Collapsed;
            }
            else
            {
                LicensePro.Visibility = Visibility.Collapsed;
                NotInLicenseBasic.Visibility = Visibility.Visible;
            }
            // The trial button follows `TrialUiHelper.CanOfferTrial` regardless of the license
            // state.
            if (test_pro != null) test_pro.Visibility = TrialUiHelper.CanOfferTrial(AppCurrent) ? Visibility.Visible : Visibility.Collapsed;
            // CPU core buttons are created only for Pro users.
            if (_isProLicense)
                EnsureCpuCoreButtons();
            SyncRamCatalogLinkVisibility();
        }

        private void RefreshProUiFromStore()
        {
            // This is the full refresh after the profile store changes. It notifies the App first,
            // then rebuilds the combo, re-pulls and re-pushes the switches, updates the hint and
            // flags the hardware mismatch.
            AppCurrent?.NotifyOptimizeStepUiChanged();
            ReloadProProfilesCombo();
            PullFromApp();
            ApplyPulledStateToToggles();
            UpdateProProfileHint();
            NotifyHwMismatchChanged();
        }

        /// <summary>Reapply pulled state to toggle switches (called after Pull).</summary>
        private void ApplyPulledStateToToggles()
        {
            // The guard covers the whole push and is cleared in `finally` even if a step throws.
            // Switch handlers that check it neither save nor ask for confirmation.
            _syncingProToggles = true;
            try
            {
            if (AutostartOptimize_New != null) AutostartOptimize_New.IsOn = _autostartOptimizePro;
            // Setting the main optimize switch also applies the running locks for that state.
            if (BtnOptimizePro_New != null) { BtnOptimizePro_New.IsOn = _optimizePro; ApplyProRunningLocks(_optimizePro); }
            // Other UI toggles
            if (BtnExplorer_exe_new != null) BtnExplorer_exe_new.IsOn = _explorerExe;
            // The Explorer mask row is shown only while the Explorer option itself is on.
            if (BtnExplorer_exe_mask_new_stackpanel != null) BtnExplorer_exe_mask_new_stackpanel.Visibility = _explorerExe ? Visibility.Visible : Visibility.Collapsed;
            if (BtnExplorer_exe_mask_new != null) BtnExplorer_exe_mask_new.IsOn = _explorerMaskOnOff;
            if (Delay10s_new != null) Delay10s_new.IsOn = _delay10Sec;
            if (SuspendProcessLIST_new != null) SuspendProcessLIST_new.IsOn = _suspendListOnOff;
            if (KillProcessLIST_new != null) KillProcessLIST_new.IsOn = _killListOnOff;
            if (KillRelaunchAskToast_new != null) KillRelaunchAskToast_new.IsOn = _killRelaunchAskToast;
            if (ApiSuspendList_new != null) ApiSuspendList_new.IsOn = _apiSuspendListOnOff;
            if (ApiKillList_new != null) ApiKillList_new.IsOn = _apiKillListOnOff;
            if (ApiExcludeList_new != null) ApiExcludeList_new.IsOn = _apiExcludeListOnOff;
            if (CustomNoFullscreenList_new != null) CustomNoFullscreenList_new.IsOn = _customDetectListPro;
            if (ExcludesLIST_new != null) ExcludesLIST_new.IsOn = _excludesListOnOff;
            if (CriticalButton_new != null) CriticalButton_new.IsOn = _criticalButtonOnOff;
            if (Afinity_pro_new != null) Afinity_pro_new.IsOn = _affinityProOnOff;
            // The core selection control is visible only while affinity is on.
            if (OptimizeCoreControl != null) OptimizeCoreControl.Visibility = _affinityProOnOff ? Visibility.Visible : Visibility.Collapsed;
            // Show Test Optimize Pro button
            if (BtnTest_pro_new != null) BtnTest_pro_new.IsOn = _testOptimizeProBtnShow;
            if (BtnProSessionStatsToast_new != null) BtnProSessionStatsToast_new.IsOn = _proSessionStatsToast;
            // Pro detect voice prompt
            if (ProDetectVoice_new != null) ProDetectVoice_new.IsOn = AppCurrent?.ProDetectVoice ?? false;
            if (ProVoiceVolSlider != null && AppCurrent != null)
            {
                // The label shows the same volume with a percent sign; for example, a volume of 80
                // reads "80%".
                ProVoiceVolSlider.Value = AppCurrent.ProVoiceVolume;
                if (ProVoiceVolLabel != null) ProVoiceVolLabel.Text = AppCurrent.ProVoiceVolume + "%";
            }
            if (TestOptimizePro != null) TestOptimizePro.Visibility = _testOptimizeProBtnShow ? Visibility.Visible : Visibility.Collapsed;

            if (Ram_ussage_background_new != null) Ram_ussage_background_new.IsOn = _ramUsageBackground;
            if (KernelTimer_High_Freq != null) KernelTimer_High_Freq.IsOn = _kernelTimerHighFreqOnOff;
            if (FocusAssist_pro_new != null) FocusAssist_pro_new.IsOn = _focusAssistProOnOff;
            if (GamePriority_pro_new != null) GamePriority_pro_new.IsOn = _gamePriorityProOnOff;
            if (MmcssGames_pro_new != null) MmcssGames_pro_new.IsOn = _mmcssGamesProOnOff;
            if (CpuMinState_pro_new != null) CpuMinState_pro_new.IsOn = _cpuMinProOnOff;
            if (StandbyPurge_pro_new != null) StandbyPurge_pro_new.IsOn = _standbyProOnOff;
            if (KernelTimer_SkipList_new != null) KernelTimer_SkipList_new.IsOn = _kernelTimerSkipListOnOff;

            // Dropdown comboboxes
            LoadGamePriorityLevelCombo();
            // The combo loaders, delay loaders and visibility refreshes run inside the guard too,
            // so any switch they change is not saved again.
            LoadMmcssLevelCombo();
            Delay_load_time_from_option(null, null);
            DelayIdle_load_from_option();
            RefreshBasicOptionVisibility();
            RefreshProOptionSubPanels();
            ApplyHwBadges();
            RefreshHwMismatchBanner();
            }
            finally { _syncingProToggles = false; }
        }

        private void ApplyHwBadges()
        {
            // Hardware is evaluated once per call. A badge is shown for each option the advisor
            // does not recommend, together with its reason.
            var hw = lanneren.Engine.HwOptionAdvisor.Evaluate();
            lanneren.Engine.HwOptionUi.SetBadge(HwBadge_Affinity, !hw.Affinity, hw.AffinityOffReason);
            lanneren.Engine.HwOptionUi.SetBadge(HwBadge_Kernel, !hw.Kernel, hw.KernelOffReason);
            lanneren.Engine.HwOptionUi.SetBadge(HwBadge_Explorer, !hw.Explorer, hw.ExplorerOffReason);
            lanneren.Engine.HwOptionUi.SetBadge(HwBadge_Mmcss, !hw.Mmcss, hw.MmcssOffReason);
            lanneren.Engine.HwOptionUi.SetBadge(HwBadge_Ram, !hw.RamClean, hw.RamCleanOffReason);
        }

        private void RevertProCheck(ToggleSwitch? box)
        {
            // The switch is forced off under the guard so its Toggled handler ignores this change.
            _syncingProToggles = true;
            try
            {
                if (box != null)
                    box.IsOn = false;
            }
            finally
            {
                _syncingProToggles = false;
            }
        }

        private async Task<bool> ConfirmHwEnableAsync(ToggleSwitch box, bool recommended, string titleKey, string titleFallback, string reason)
        {
            // No dialog appears during a programmatic sync or when the hardware recommends the
            // option, and the switch stays on in both cases.
            if (_syncingProToggles) return true;
            if (recommended) return true;

            LogTree.Log("PST pro GameZone", titleKey);
            // Each text falls back to its literal when `LangExtension.Get` returns null. The
            // default button is No, so pressing Enter declines.
            var dialog = new ContentDialog
            {
                Title = LangExtension.Get(titleKey) ?? titleFallback,
                PrimaryButtonText = LangExtension.Get("pro_options_hw_enable_anyway") ?? "Enable anyway",
                SecondaryButtonText = LangExtension.Get("pro_options_hw_tooltips_page") ?? "Help",
                CloseButtonText = LangExtension.Get("pst_global_No") ?? "No",
                DefaultButton = ContentDialogButton.Close,
                Content = reason
            };

            // This awaits the theme dispatcher's dialog helper, which returns the button the user
            // chose.
            var result = await ThemesDispatcher.ShowContentDialogReliableAsync(dialog);
            // Help opens the hardware guidance page and counts as refusal.
            if (result == ContentDialogResult.Secondary)
                _ = MainWindow.Instance?.NavigateToDeepLinkPublic("pro_gamezone");
            // Only the primary button enables the option; Help, Close or dismissing the dialog
            // declines, and the switch goes back off without running its handler.
            if (result == ContentDialogResult.Primary) return true;
            RevertProCheck(box);
            return false;
        }

        private void ProProfilesManage_Click(object sender, RoutedEventArgs e)
        {
            // Closing the profiles window runs `OnRelatedWindowClosed`.
            var w = new lanneren.Engine.Windows.ProProfilesWindow();
            w.Closed += OnRelatedWindowClosed;
            w.ActivatePainted();
        }

        private void ProHardwareRecommended_Click(object sender, RoutedEventArgs e)
        {
            // The hardware wizard reports its close through `OnRelatedWindowEvent`.
            var w = new lanneren.Engine.Windows.ProHardwareRecommendedWizard();
            w.Closed += OnRelatedWindowEvent;
            w.ActivatePainted();
        }

        private void SyncOptimizeToggleFromApp()
        {
            if (AppCurrent == null || BtnOptimizePro_New == null) return;
            // The App's value is copied into the field first. The switch is then set under the
            // guard so its handler does not restart or stop optimization, and the locks are
            // applied after the guard is cleared.
            _optimizePro = AppCurrent.optimizePro;
            _syncingProToggles = true;
            try
            {
                BtnOptimizePro_New.IsOn = _optimizePro;
            }
            finally
            {
                _syncingProToggles = false;
            }
            ApplyProRunningLocks(_optimizePro);
        }

        private void SyncAutostartFromApp()
        {
            if (AppCurrent == null || AutostartOptimize_New == null) return;
            _autostartOptimizePro = AppCurrent.autostartoptimizepro;
            // If the switch already matches, it is left alone. Otherwise it is set under the guard
            // so the Toggled handler does not write the value back to the App.
            if (AutostartOptimize_New.IsOn == _autostartOptimizePro) return;
            _syncingProToggles = true;
            try
            {
                AutostartOptimize_New.IsOn = _autostartOptimizePro;
            }
            finally
            {
                _syncingProToggles = false;
            }
        }
        #endregion
    }
}
