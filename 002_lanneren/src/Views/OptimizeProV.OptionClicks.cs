/*
 * Backs the PRO optimization options panel. Most toggle and combo handlers copy a control's state
 * into a backing field, save it through PersistProBool or AppCurrent.SettingStringSave, and show
 * or hide a dependent sub-panel. Two shared flags gate many handlers: _syncingProToggles is set
 * while code changes a control, and _proSettingsReady must be true before edits are saved, so
 * values restored by code are not written back. Process-list editors open through
 * OpenProEditorAndSync, and some are gated first by RequireProCatalog. The lock overlays, loading
 * spinner and session progress all read run state from IsProRunBusy, which combines a local flag
 * with AppCurrent.loadingPRO.
 */
using Microsoft.Diagnostics.Tracing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Services;
using System;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Networking.PushNotifications;
using Windows.Storage;
using Windows.Storage.Streams;

namespace lanneren.Views
{
    public sealed partial class OptimizeProV : UserControl
    {
        /// <summary>
        /// Sets IsEnabled on the basic and system option toggles and the two core panels to the
        /// opposite of the final value of locked. It then sets the visibility of the three lock
        /// overlays and the hint from that value, and refreshes the status chip. Only the toggles
        /// and core panels are null-checked here.
        /// </summary>
        void ApplyProRunningLocks(Boolean locked)
        {
            locked = false;

            bool enabled = !locked;

            if (Delay10s_new != null)
                Delay10s_new.IsEnabled = enabled;
            if (ComboDelayTimePro != null)
                ComboDelayTimePro.IsEnabled = enabled;
            if (CriticalButton_new != null)
                CriticalButton_new.IsEnabled = enabled;
            if (BtnExplorer_exe_new != null)
                BtnExplorer_exe_new.IsEnabled = enabled;
            if (BtnExplorer_exe_mask_new != null)
                BtnExplorer_exe_mask_new.IsEnabled = enabled;
            if (Afinity_pro_new != null)
                Afinity_pro_new.IsEnabled = enabled;
            if (KernelTimer_High_Freq != null)
                KernelTimer_High_Freq.IsEnabled = enabled;

            // The core panels are switched through SetCorePanelEnabled instead of a direct
            // IsEnabled assignment.
            if (BackgroundCpuPanel != null)
                SetCorePanelEnabled(BackgroundCpuPanel, enabled);
            if (GameCpuPanel != null)
                SetCorePanelEnabled(GameCpuPanel, enabled);

            // _overlaysReady is passed as the animate flag, so overlay changes are applied without
            // animation until it becomes true.
            OptimizeToggleAnim.SetVisible(ProLockOverlay_Basic, locked, _overlaysReady);
            OptimizeToggleAnim.SetVisible(ProLockOverlay_System, locked, _overlaysReady);
            OptimizeToggleAnim.SetVisible(ProLockOverlay_Cores, locked, _overlaysReady);
            OptimizeToggleAnim.SetVisible(ProRunningLockHint, locked, _overlaysReady);
            // The chip follows _optimizePro, which is the optimization state, not the lock state.
            UpdateStatusChip(_optimizePro);

            if (locked)
            {
                BlurAcrylicRefreshHelper.ScheduleStartupRefresh(ProLockOverlay_Basic);
                BlurAcrylicRefreshHelper.ScheduleStartupRefresh(ProLockOverlay_System);
                BlurAcrylicRefreshHelper.ScheduleStartupRefresh(ProLockOverlay_Cores);
            }
        }

        /// <summary>
        /// Chooses three brushes from the application resources, plus a localized label, from a
        /// single flag. For example, on=true gives SwAccSoftBrush, SwAccBrush and SwAccHiBrush with
        /// the "Active" fallback text. If any of the three chip elements is null, nothing is
        /// changed.
        /// </summary>
        void UpdateStatusChip(bool on)
        {
            if (StatusChip == null || StatusChipDot == null || StatusChipText == null)
                return;
            var res = Application.Current.Resources;
            StatusChip.Background = (Brush)res[on ? "SwAccSoftBrush" : "SwCardHiBrush"];
            StatusChipDot.Fill = (Brush)res[on ? "SwAccBrush" : "SwDimBrush"];
            StatusChipText.Foreground = (Brush)res[on ? "SwAccHiBrush" : "SwMutedBrush"];
            StatusChipText.Text = on ? LangExtension.Get("account_status_active", "Active") : LangExtension.Get("Disabled", "Disabled");
        }

        /// <summary>
        /// Runs only while the main PRO toggle exists and is on. During a busy run it clears the
        /// app flags, asks the optimizer to leave full-screen mode, turns the toggle off quietly,
        /// and starts OptimizePro_Run(true, false) with the loading overlay shown. When no run is
        /// busy, it just switches the toggle off.
        /// </summary>
        void ProLockOverlay_Click(object sender, RoutedEventArgs e)
        {
            if (BtnOptimizePro_New == null || !BtnOptimizePro_New.IsOn)
                return;
            if (IsProRunBusy)
            {
                if (AppCurrent != null)
                {
                    AppCurrent.optimizePro = false;
                    AppCurrent.fsopt = false;
                    try
                    {
                        // Any exception from leaving full-screen mode is swallowed, so the
                        // shutdown steps below still run.
                        AppCurrent.optimizeProApp?.FullScreenOptimizer(false);
                    }
                    catch
                    {
                    }
                }
                // The flag is set so that handlers checking _syncingProToggles return early for
                // this code-driven change. The finally block clears it even if the assignment
                // throws.
                _syncingProToggles = true;
                try
                {
                    BtnOptimizePro_New.IsOn = false;
                }
                finally
                {
                    _syncingProToggles = false;
                }
                // The run call is placed after the toggle is off and before ApplyLoadingOverlay,
                // which reads IsProRunBusy to decide what to show.
                OptimizeRunner.OptimizePro_Run(true, false);
                ApplyProRunningLocks(false);
                ApplyLoadingOverlay(true);
                return;
            }
            // The sync flag is not set on this path, so the toggle's own handlers react as they
            // would to a user change.
            BtnOptimizePro_New.IsOn = false;
        }

        /// <summary>
        /// Returns early during code-driven syncs, so restoring the toggle does not save the
        /// setting again.
        /// </summary>
        private void BtnAutoStartOptimize_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingProToggles)
                return;
            _autostartOptimizePro = AutostartOptimize_New.IsOn;
            PersistProBool("optimizeproautostart", _autostartOptimizePro);
        }

        /// <summary>
        /// Sets the test button's visibility directly, then RefreshBasicOptionVisibility sets it
        /// again from the same field together with the delay panel.
        /// </summary>
        private void BtnTest_pro_new_Click(object sender, RoutedEventArgs e)
        {
            _testOptimizeProBtnShow = BtnTest_pro_new.IsOn;
            TestOptimizePro.Visibility = _testOptimizeProBtnShow ? Visibility.Visible : Visibility.Collapsed;
            PersistProBool("Test_Optimize_Probtn_show", _testOptimizeProBtnShow);
            RefreshBasicOptionVisibility();
        }

        private void BtnProSessionStatsToast_Click(object sender, RoutedEventArgs e)
        {
            _proSessionStatsToast = BtnProSessionStatsToast_new.IsOn;
            PersistProBool("ProSessionStatsToast", _proSessionStatsToast);
        }

        private void ProDetectVoice_Toggled(object sender, RoutedEventArgs e)
        {
            if (ProDetectVoice_new == null)
                return;
            PersistProBool("ProDetectVoice", ProDetectVoice_new.IsOn);
        }

        /// <summary>
        /// Plays the "pro-on" cue followed by the "pro-off" cue, so the user can hear both
        /// announcements.
        /// </summary>
        private void ProDetectVoicePreview_Click(object sender, RoutedEventArgs e) =>
            FpsMeasureVoice.ProCueSequence(new[] { "pro-on", "pro-off" });

        /// <summary>
        /// Ignored until settings are loaded and while a sync is running. The slider value is
        /// rounded and clamped to 0–100, so 42.6 becomes 43 and the label shows "43%".
        /// </summary>
        private void ProVoiceVol_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncingProToggles || !_proSettingsReady || AppCurrent == null || ProVoiceVolSlider == null)
                return;
            var volume = Math.Clamp((int)Math.Round(ProVoiceVolSlider.Value), 0, 100);
            if (ProVoiceVolLabel != null)
                ProVoiceVolLabel.Text = $"{volume}%";
            // The label is always updated, but saving stops when the rounded value equals the
            // stored one. For example, 42.6 and then 42.8 both give 43, so the second event saves
            // nothing.
            if (volume == AppCurrent.ProVoiceVolume)
                return;
            // The new volume is saved before ApplyVolume is called.
            OverlayPrefs.SaveInt(AppCurrent, "ProVoiceVolume", volume);
            FpsMeasureVoice.ApplyVolume();
        }

        /// <summary>
        /// Derives both panels only from the backing fields, so callers must update the fields
        /// before calling this.
        /// </summary>
        private void RefreshBasicOptionVisibility()
        {
            DelayOptimizePro.Visibility = _delay10Sec ? Visibility.Visible : Visibility.Collapsed;
            TestOptimizePro.Visibility = _testOptimizeProBtnShow ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Besides saving the setting, this reports the new value to the mobile server under
        /// "OptimizePro_delay". If there is no app or no server, the null-conditional call is
        /// skipped.
        /// </summary>
        private void Delay10s_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingProToggles || !_proSettingsReady)
                return;
            _delay10Sec = Delay10s_new.IsOn;
            PersistProBool("delay_10_sec", _delay10Sec);
            AppCurrent?._mobileServer?.SendOptionChangeONOFF("OptimizePro_delay", _delay10Sec);
            RefreshBasicOptionVisibility();
        }

        /// <summary>
        /// Maps the stored delay in milliseconds to a combo index; this table is the inverse of the
        /// one in ComboDelayTimePro_SelectionChanged. A value outside the table, such as 3000,
        /// selects index 2 (2000 ms).
        /// </summary>
        private void Delay_load_time_from_option(object sender, RoutedEventArgs e)
        {
            ComboDelayTimePro.SelectedIndex = _delayTimeMs switch
            {
                500 => 0,
                1000 => 1,
                2000 => 2,
                5000 => 3,
                10000 => 4,
                15000 => 5,
                _ => 2
            };
        }

        /// <summary>
        /// A change while optimization is on is saved for the next session: a session takes its
        /// delay at entry, so the delay of a live session does not change mid-run.
        /// </summary>
        private void ComboDelayTimePro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early during syncs and before settings are ready, so setting the index at
            // load time does not save it again.
            if (_syncingProToggles || !_proSettingsReady)
                return;
            if (ComboDelayTimePro.SelectedItem is not ComboBoxItem item)
                return;
            // Index to milliseconds, for example index 3 gives 5000, which is saved as the string
            // "5000" under "delay_time". An unknown index falls back to 2000, the same default the
            // loader uses.
            _delayTimeMs = ComboDelayTimePro.SelectedIndex switch
            {
                0 => 500,
                1 => 1000,
                2 => 2000,
                3 => 5000,
                4 => 10000,
                5 => 15000,
                _ => 2000
            };
            if (AppCurrent != null)
            {
                // The app field and the saved setting are both updated before
                // SyncActiveEditProfileFromApp is called.
                AppCurrent.delay_time_ms = _delayTimeMs;
                AppCurrent.SettingStringSave("delay_time", _delayTimeMs.ToString());
                SyncActiveEditProfileFromApp();
            }
        }

        /// <summary>
        /// Same mapping idea for the idle delay, with its own table. A value outside it, such as
        /// 4000, selects index 2 (5000 ms). Does nothing if the combo does not exist.
        /// </summary>
        private void DelayIdle_load_from_option()
        {
            if (ComboDelayIdlePro == null)
                return;
            ComboDelayIdlePro.SelectedIndex = _delayIdleMs switch
            {
                2000 => 0,
                3000 => 1,
                5000 => 2,
                8000 => 3,
                10000 => 4,
                _ => 2
            };
        }

        /// <summary>
        /// Mirrors ComboDelayTimePro_SelectionChanged for the idle delay: same guards, the same
        /// save order, and "delay_idle_time" as the key.
        /// </summary>
        private void ComboDelayIdlePro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingProToggles || !_proSettingsReady)
                return;
            if (ComboDelayIdlePro.SelectedItem is not ComboBoxItem)
                return;
            // An unknown index falls back to 5000, matching the loader's default for unknown
            // values.
            _delayIdleMs = ComboDelayIdlePro.SelectedIndex switch
            {
                0 => 2000,
                1 => 3000,
                2 => 5000,
                3 => 8000,
                4 => 10000,
                _ => 5000
            };
            if (AppCurrent != null)
            {
                AppCurrent.delay_idle_time_ms = _delayIdleMs;
                AppCurrent.SettingStringSave("delay_idle_time", _delayIdleMs.ToString());
                SyncActiveEditProfileFromApp();
            }
        }

        /// <summary>
        /// Saves the critical-button option and refreshes the basic panel visibility.
        /// </summary>
        private void CriticalButton_OFFON_CLICK(object sender, RoutedEventArgs e)
        {
            _criticalButtonOnOff = CriticalButton_new.IsOn;
            PersistProBool("CriticalButton", _criticalButtonOnOff);
            RefreshBasicOptionVisibility();
        }

        /// <summary>
        /// Saves the explorer-reload option. When it is turned on, shows a dialog whose secondary
        /// button opens the expertMode page on its ProExtras tab.
        /// </summary>
        private async void BtnExplorer_exe_Click(object sender, RoutedEventArgs e)
        {
            _explorerReloadOnOff = BtnExplorer_exe_new.IsOn;
            // The reload combo is enabled only while the reload toggle is off.
            if (ComboBoxReloadExplorerPRO != null)
                ComboBoxReloadExplorerPRO.IsEnabled = !_explorerReloadOnOff;
            PersistProBool("optimizepro_reload_explorer", _explorerReloadOnOff);
            if (_explorerReloadOnOff)
            {
                var dlg = new Views.ContentDialogs
                {
                    XamlRoot = this.XamlRoot,
                    ProAccessDialog = true,
                    Title = Core.LangExtension.Get("Just a moment..", "Just a moment.."),
                    Content = Core.LangExtension.Get("opro_extras_featured_info", "Featured in extras PRO features")!,
                    PrimaryButtonText = Core.LangExtension.Get("Close", "Close"),
                    SecondaryButtonText = Core.LangExtension.Get("Extras_PRO_feature", "Extras PRO feature"),
                    CloseButtonText = Core.LangExtension.Get("Close", "Close"),
                    DefaultButton = ContentDialogButton.Primary
                };

                // The handler awaits the dialog, so the navigation below runs only after the user
                // closes it.
                var result = await dlg.ShowAsync();
                if (result == ContentDialogResult.Secondary)
                {
                    AppCurrent.SelectPageByName("expertMode");
                    AppCurrent.selecttabBarPages("ProExtras");
                }
            }
        }

        private void BtnExplorer_exe_mask_Click(object sender, RoutedEventArgs e)
        {
            _explorerMaskOnOff = BtnExplorer_exe_mask_new.IsOn;
            PersistProBool("optimize_pro_explorer_mask", _explorerMaskOnOff);
        }

        /// <summary>
        /// Saves the affinity option and shows the core controls only while it is on. Turning it on
        /// shows a restart notice that closes on its own after 1800 ms.
        /// </summary>
        private async void Afinity_pro_Click(object sender, RoutedEventArgs e)
        {
            _affinityProOnOff = Afinity_pro_new.IsOn;
            OptimizeCoreControl.Visibility = _affinityProOnOff ? Visibility.Visible : Visibility.Collapsed;
            PersistProBool("Afinity_pro", _affinityProOnOff);

            if (_affinityProOnOff)
            {
                var _msg = new Views.ConfirmationDialog(
                           Core.LangExtension.Get("cpu_affinity_wait_restart", "Optimize CPU during next restart. Restart required.") + "\n\n" +
                           Core.LangExtension.Get("In powerseting (plan) \"Installed Software\" , \"Standard, Desktop, Work computer\" background cpu is disabled. Restart required to activate", "In powerseting (plan) \"Installed Software\" , \"Standard, Desktop, Work computer\" background cpu is disabled. Restart required to activate"),
                    Core.LangExtension.Get("Just a moment..", "Just a moment.."));
                _msg.AutoCloseMilliseconds = 1800;
                // The dialog task is not awaited, so the handler returns while the notice is still
                // open.
                _ = _msg.ShowAsync();
            }
        }

        /// <summary>
        /// Saves the high-frequency kernel timer option. Turning it on shows a notice, closing on
        /// its own after 1800 ms, that the change takes effect after a restart.
        /// </summary>
        private async void KernelTimer_High_Freq_Click(object sender, RoutedEventArgs e)
        {
            _kernelTImerOnOff = KernelTimer_High_Freq.IsOn;
            PersistProBool("KernelTimer_High_Freq", _kernelTImerOnOff);

            if (_kernelTImerOnOff)
            {
                var _msg = new Views.ConfirmationDialog(
                           Core.LangExtension.Get("Change will be visible after next restart", "Change will be visible after next restart") + "\n\n",
                    Core.LangExtension.Get("Just a moment..", "Just a moment.."));
                _msg.AutoCloseMilliseconds = 1800;
                _ = _msg.ShowAsync();
            }
        }

        /// <summary>
        /// Returns true only when HasProCatalogAccess returns true; a null AppCurrent counts as no
        /// access. On failure it calls upgradeLicensce_click with null arguments and returns false,
        /// and callers then return without opening an editor.
        /// </summary>
        private bool RequireProCatalog()
        {
            if (AppCurrent?.HasProCatalogAccess() != true)
            {
                upgradeLicensce_click(null, null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The field follows the toggle even during load or a sync. Only the sub-panel, the saving
        /// and the notice are skipped in those cases.
        /// </summary>
        private async void Ram_ussage_background_click(object sender, RoutedEventArgs e)
        {
            _ramUsageBackground = Ram_ussage_background_new.IsOn;
            if (!_proSettingsReady || _syncingProToggles)
                return;
            SetOptionSubPanelVisible(RamCleanSkipList_Panel, _ramUsageBackground, true);
            PersistProBool("ram_ussage_background", _ramUsageBackground);

            // The notice closes on its own after 1500 ms and is not awaited.
            if (_ramUsageBackground)
            {
                var _msg = new Views.ConfirmationDialog(
                Core.LangExtension.Get("Changes take an effect during next optimization activation \n\n ", "Changes take an effect during next optimization activation \n\n ") +
                 Core.LangExtension.Get("OFF by default. Directly frees up RAM in real time. In most cases, these functions are not required. Overrides the standard Windows Standby list. Should not cause crashes, but not recommended for novice users. Do not use if you experience random freezes after turning the feature on.", "OFF by default. Directly frees up RAM in real time. In most cases, these functions are not required. Overrides the standard Windows Standby list. Should not cause crashes, but not recommended for novice users. Do not use if you experience random freezes after turning the feature on."),
                Core.LangExtension.Get("Just a moment..", "Just a moment.."))
                {
                    AutoCloseMilliseconds = 1500
                };
                _ = _msg.ShowAsync();
            }
        }

        /// <summary>
        /// Gated by catalog access. Creates the engine object if it is missing and makes sure the
        /// RAM-skip defaults exist before the editor window is created.
        /// </summary>
        private void RamCleanSkipList_Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireProCatalog())
                return;
            if (AppCurrent != null)
            {
                AppCurrent.optimizeProApp ??= new lanneren.Engine.optimizePRO();
                AppCurrent.optimizeProApp.EnsureRamCleanSkipDefaults();
            }
            OpenProEditorAndSync(new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.RamCleanSkip));
        }

        /// <summary>
        /// Creates the engine object if needed but, unlike the RAM skip-list editor, does not apply
        /// defaults before opening the catalog RAM-skip editor.
        /// </summary>
        private void RamCleanCatalogLink_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireProCatalog())
                return;
            if (AppCurrent != null)
                AppCurrent.optimizeProApp ??= new lanneren.Engine.optimizePRO();
            OpenProEditorAndSync(new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.CatalogRamSkip));
        }

        /// <summary>
        /// Shows the edit button with the default animation, then saves the option.
        /// </summary>
        private void KernelTimer_SkipList_Click(object sender, RoutedEventArgs e)
        {
            _kernelTimerSkipListOnOff = KernelTimer_SkipList_new.IsOn;
            SetOptionSubPanelVisible(KernelTimerSkipList_EditBtn, _kernelTimerSkipListOnOff);
            PersistProBool("KernelTimer_SkipList", _kernelTimerSkipListOnOff);
        }

        /// <summary>
        /// Opens the kernel-timer skip-list editor without a catalog-access check, after making
        /// sure the engine object and its defaults exist.
        /// </summary>
        private void KernelTimerSkipList_Edit_Click(object sender, RoutedEventArgs e)
        {
            if (AppCurrent != null)
            {
                AppCurrent.optimizeProApp ??= new lanneren.Engine.optimizePRO();
                AppCurrent.optimizeProApp.EnsureKernelTimerSkipDefaults();
            }
            OpenProEditorAndSync(new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.KernelTimerSkip));
        }

        /// <summary>
        /// Applies all eight dependent sub-panels from their backing fields without animation, then
        /// refreshes the catalog edit buttons. This suits restoring a saved state in a single step.
        /// </summary>
        private void RefreshProOptionSubPanels()
        {
            SetOptionSubPanelVisible(GamePriority_OptionsPanel, _gamePriorityProOnOff, animate: false);
            SetOptionSubPanelVisible(MmcssGames_OptionsPanel, _mmcssGamesProOnOff, animate: false);
            SetOptionSubPanelVisible(KernelTimerSkipList_EditBtn, _kernelTimerSkipListOnOff, animate: false);
            SetOptionSubPanelVisible(RamCleanSkipList_Panel, _ramUsageBackground, animate: false);
            SetOptionSubPanelVisible(SuspendList_EditBtn, _suspendListOnOff, animate: false);
            SetOptionSubPanelVisible(KillList_Extras, _killListOnOff, animate: false);
            SetOptionSubPanelVisible(CustomDetectList_EditBtn, _customDetectListPro, animate: false);
            SetOptionSubPanelVisible(ExcludesList_EditBtn, _excludesListOnOff, animate: false);
            RefreshCatalogEditButtons();
        }

        /// <summary>
        /// A static wrapper whose element may be null; it passes animate through as the third
        /// argument of SetVisible.
        /// </summary>
        private static void SetOptionSubPanelVisible(UIElement? element, bool visible, bool animate = true) =>
            Core.OptimizeToggleAnim.SetVisible(element, visible, animate);

        /// <summary>
        /// True when the local _proRunBusy flag is set or when the app reports loadingPRO. With no
        /// app, only the local flag counts.
        /// </summary>
        bool IsProRunBusy
        {
            get
            {
                if (_proRunBusy) return true;
                return AppCurrent?.loadingPRO == true;
            }
        }

        /// <summary>
        /// Shows the spinner and starts it spinning while a run is busy. It also disables the main
        /// toggle and the three lock overlays, so clicks on them are ignored until the run ends.
        /// </summary>
        void ApplyLoadingOverlay(bool animate)
        {
            var busy = IsProRunBusy;
            OptimizeToggleAnim.SetVisible(loading_anim, busy, animate);
            OptimizeToggleAnim.SetSpinning(loadingImage, busy);
            if (BtnOptimizePro_New != null)
                BtnOptimizePro_New.IsEnabled = !busy;
            if (ProLockOverlay_Basic != null)
                ProLockOverlay_Basic.IsEnabled = !busy;
            if (ProLockOverlay_System != null)
                ProLockOverlay_System.IsEnabled = !busy;
            if (ProLockOverlay_Cores != null)
                ProLockOverlay_Cores.IsEnabled = !busy;
        }

        /// <summary>
        /// Copies the app's step text and percent into the session widgets, and returns early if
        /// any widget or the app is missing.
        /// </summary>
        void ApplySessionProgress()
        {
            if (SessionStatusText == null || SessionProgressBar == null || AppCurrent == null)
                return;
            var text = AppCurrent.optimizeProStepText ?? "";
            // The percent is clamped, so a reported 130 shows as 100 and −5 shows as 0.
            var pct = Math.Clamp(AppCurrent.optimizeProStepPercent, 0, 100);
            var busy = IsProRunBusy;
            // While busy with no step text, a fixed message is shown: Polish for the "pl-PL"
            // language setting, English otherwise.
            if (string.IsNullOrWhiteSpace(text) && busy)
            {
                text = string.Equals(AppCurrent.language, "pl-PL", StringComparison.OrdinalIgnoreCase)
                    ? "Przetwarzanie optymalizacji PRO…"
                    : "Processing PRO optimization…";
            }
            SessionStatusText.Text = text;
            SessionProgressBar.Value = pct;
            // When idle, the percent label is cleared, but the bar keeps whatever value it was
            // given.
            if (SessionPercentText != null)
                SessionPercentText.Text = busy ? $"{pct}%" : "";
        }

        /// <summary>
        /// Saves the API suspend-list option; unlike the local lists, it has no sub-panel to show.
        /// </summary>
        private void ApiSuspendList_OFFON_CLICK(object sender, RoutedEventArgs e)
        {
            _apiSuspendListOnOff = ApiSuspendList_new.IsOn;
            PersistProBool("ApiSuspendList", _apiSuspendListOnOff);
        }

        private void ApiKillList_OFFON_CLICK(object sender, RoutedEventArgs e)
        {
            _apiKillListOnOff = ApiKillList_new.IsOn;
            PersistProBool("ApiKillList", _apiKillListOnOff);
        }

        /// <summary>
        /// Catalog-based editors open only after RequireProCatalog passes.
        /// </summary>
        private void ApiSuspendList_Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireProCatalog())
                return;
            OpenProEditorAndSync(new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.CatalogSuspendSkip));
        }

        private void ApiKillList_Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireProCatalog())
                return;
            OpenProEditorAndSync(new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.CatalogKillSkip));
        }

        private void ApiExcludeList_OFFON_CLICK(object sender, RoutedEventArgs e)
        {
            _apiExcludeListOnOff = ApiExcludeList_new.IsOn;
            PersistProBool("ApiExcludeList", _apiExcludeListOnOff);
        }

        private void ApiExcludeList_Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireProCatalog())
                return;
            OpenProEditorAndSync(new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.CatalogExcludeSkip));
        }

        /// <summary>
        /// Makes sure the engine object exists before opening the same catalog RAM-skip editor that
        /// RamCleanCatalogLink_Click opens.
        /// </summary>
        private void ApiRamSkipList_Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireProCatalog())
                return;
            if (AppCurrent != null)
                AppCurrent.optimizeProApp ??= new lanneren.Engine.optimizePRO();
            OpenProEditorAndSync(new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.CatalogRamSkip));
        }

        /// <summary>
        /// The local list toggles each show their edit controls with animation, then save the
        /// option.
        /// </summary>
        private void SuspendProcessLIST_OFFON_CLICK(object sender, RoutedEventArgs e)
        {
            _suspendListOnOff = SuspendProcessLIST_new.IsOn;
            SetOptionSubPanelVisible(SuspendList_EditBtn, _suspendListOnOff, true);
            PersistProBool("suspendprocesslist", _suspendListOnOff);
        }

        private void KillProcessLIST_OFFON_CLICK(object sender, RoutedEventArgs e)
        {
            _killListOnOff = KillProcessLIST_new.IsOn;
            SetOptionSubPanelVisible(KillList_Extras, _killListOnOff, true);
            PersistProBool("killprocesslist", _killListOnOff);
        }

        /// <summary>
        /// Saves whether to ask, through a toast, before relaunching killed processes.
        /// </summary>
        private void KillRelaunchAskToast_Click(object sender, RoutedEventArgs e)
        {
            _killRelaunchAskToast = KillRelaunchAskToast_new.IsOn;
            PersistProBool("KillRelaunchAskToast", _killRelaunchAskToast);
        }

        private void CustomNoFullscreenList_OFFON_CLICK(object sender, RoutedEventArgs e)
        {
            _customDetectListPro = CustomNoFullscreenList_new.IsOn;
            SetOptionSubPanelVisible(CustomDetectList_EditBtn, _customDetectListPro, true);
            PersistProBool("CustomDetectListPro", _customDetectListPro);
        }

        private void ExcludesLIST_OFFON_CLICK(object sender, RoutedEventArgs e)
        {
            _excludesListOnOff = ExcludesLIST_new.IsOn;
            SetOptionSubPanelVisible(ExcludesList_EditBtn, _excludesListOnOff, true);
            PersistProBool("excludeslist", _excludesListOnOff);
        }

        /// <summary>
        /// The suspend and kill editors use the same window type and differ only in the list kind
        /// passed in.
        /// </summary>
        private void AddSuspend_Click(object sender, RoutedEventArgs e) =>
            OpenProEditorAndSync(new lanneren.Engine.Windows.SuspendListEdity(lanneren.Engine.Windows.ProcessAddonListKind.Freeze));

        private void AddKill_Click(object sender, RoutedEventArgs e) =>
            OpenProEditorAndSync(new lanneren.Engine.Windows.SuspendListEdity(lanneren.Engine.Windows.ProcessAddonListKind.Kill));

        private void AddCustomNotFullScreen_Click(object sender, RoutedEventArgs e) =>
            OpenProEditorAndSync(new lanneren.Engine.Windows.CustomDetectListPro());

        private void AddExcludes_Click(object sender, RoutedEventArgs e) =>
            OpenProEditorAndSync(new lanneren.Engine.Windows.ExcludesListPRO());

        private void FocusAssist_pro_Click(object sender, RoutedEventArgs e)
        {
            _focusAssistProOnOff = FocusAssist_pro_new.IsOn;
            PersistProBool("FocusAssist_pro", _focusAssistProOnOff);
        }

        private void GamePriority_pro_Click(object sender, RoutedEventArgs e)
        {
            _gamePriorityProOnOff = GamePriority_pro_new.IsOn;
            SetOptionSubPanelVisible(GamePriority_OptionsPanel, _gamePriorityProOnOff, true);
            PersistProBool("GamePriority_pro", _gamePriorityProOnOff);
        }

        /// <summary>
        /// Uses the selected item's string Tag as the priority level. Anything that is not a
        /// ComboBoxItem with a string Tag is ignored. After saving and syncing the profile,
        /// NotifyHwMismatchChanged is called.
        /// </summary>
        private void ComboGamePriorityLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingProToggles || !_proSettingsReady)
                return;
            if (ComboGamePriorityLevel?.SelectedItem is not ComboBoxItem item || item.Tag is not string level)
                return;
            _gamePriorityLevel = level;
            if (AppCurrent != null)
            {
                AppCurrent.GamePriority_pro_level = level;
                AppCurrent.SettingStringSave("GamePriority_pro_level", level);
                SyncActiveEditProfileFromApp();
                NotifyHwMismatchChanged();
            }
        }


        /// <summary>
        /// Selects the first item whose Tag matches the stored level, ignoring case, so a stored
        /// "high" would match a Tag of "High". If nothing matches, it selects index 0.
        /// </summary>
        private void LoadGamePriorityLevelCombo()
        {
            for (int i = 0; i < ComboGamePriorityLevel.Items.Count; i++)
            {
                if (ComboGamePriorityLevel.Items[i] is ComboBoxItem item
                    && item.Tag is string tag
                    && tag.Equals(_gamePriorityLevel, StringComparison.OrdinalIgnoreCase))
                {
                    ComboGamePriorityLevel.SelectedIndex = i;
                    return;
                }
            }
            ComboGamePriorityLevel.SelectedIndex = 0;
        }

        private void GamePriorityExcludes_Click(object sender, RoutedEventArgs e) =>
            OpenProEditorAndSync(new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.GamePriorityExclude));

        /// <summary>
        /// Unlike GamePriority_pro_Click, this one is guarded by both flags, so the field is left
        /// unchanged during syncs and before settings are ready.
        /// </summary>
        private void MmcssGames_pro_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingProToggles || !_proSettingsReady)
                return;
            _mmcssGamesProOnOff = MmcssGames_pro_new.IsOn;
            SetOptionSubPanelVisible(MmcssGames_OptionsPanel, _mmcssGamesProOnOff, true);
            PersistProBool("MmcssGames_pro", _mmcssGamesProOnOff);
        }

        /// <summary>
        /// Updates the app field directly as well as saving the setting, so the app sees the new
        /// value without reloading it.
        /// </summary>
        private void CpuMinState_pro_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingProToggles || !_proSettingsReady)
                return;
            _cpuMinProOnOff = CpuMinState_pro_new.IsOn;
            if (AppCurrent != null)
                AppCurrent.CpuMinState_pro_onoff = _cpuMinProOnOff;
            PersistProBool("CpuMinState_pro", _cpuMinProOnOff);
        }

        /// <summary>
        /// Follows the same pattern for standby purge: guarded, then the app field is updated
        /// before the setting is saved.
        /// </summary>
        private void StandbyPurge_pro_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingProToggles || !_proSettingsReady)
                return;
            _standbyProOnOff = StandbyPurge_pro_new.IsOn;
            if (AppCurrent != null)
                AppCurrent.StandbyPurge_pro_onoff = _standbyProOnOff;
            PersistProBool("StandbyPurge_pro", _standbyProOnOff);
        }
    }
}
