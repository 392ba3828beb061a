/*
 * Runs the page's "optimize all" batch, warms the view on load, and keeps the auto-heal checkbox
 * and recommendation lines in step with stored state. RunOptimizeAllAsync copies the active
 * profile onto the switches under the _syncingToggles guard and snapshots them with
 * CaptureUiDesired. It then runs each step off the UI thread through OptimizeAllBatch and queues
 * the UI repair for failed steps back onto the dispatcher. The bool it returns is the intent
 * passed to PersistDesiredFromUi, which writes the snapshot to SystemOptiVault. SetControlsEnabled
 * and SetExtrasEnabled gate the switches and their sub-options, and the Click handlers hand single
 * switches to RunToggle.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren;
using lanneren.Engine;
using lanneren.Scripts.SystemOpt;
using lanneren.Engine.Management;
using lanneren.Properties;
using lanneren.Services;
namespace lanneren.Views
{
    public sealed partial class OptimizeSystem : UserControl
    {
        // ── Auto-Heal checkbox (top of page) ──
        private void AutoHealAfterWindowsLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // Returns without persisting when the checkbox part is not there, so a label tap
            // cannot write a value that no control shows.
            if (AutoHealAfterWindowsCheckBox == null) return;
            // IsChecked is a bool?, so both false and null become true, and only true becomes
            // false. For example, an indeterminate (null) box turns checked.
            AutoHealAfterWindowsCheckBox.IsChecked = AutoHealAfterWindowsCheckBox.IsChecked != true;
            // Setting IsChecked from code does not raise the checkbox's Click, so the label path
            // has to persist the new value itself.
            PersistAutoHeal();
        }

        /// <summary>
        /// The checkbox has already flipped its own IsChecked by the time Click fires, so only the
        /// save is left to do.
        /// </summary>
        private void AutoHealAfterWindows_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => PersistAutoHeal();

        private void PersistAutoHeal()
        {
            // _autoHealReady stays false until BindAutoHealCheckbox has loaded the stored value.
            // Without this check, a click before binding would overwrite the vault with the
            // checkbox's default state.
            if (!_autoHealReady || !SystemOptiVault.IsInitialized || AutoHealAfterWindowsCheckBox == null) return;
            SystemOptiVault.SetAutoHeal(AutoHealAfterWindowsCheckBox.IsChecked == true);
        }

        private void BindAutoHealCheckbox()
        {
            // Neither a missing checkbox nor an uninitialised vault sets the ready flag, so
            // PersistAutoHeal keeps ignoring clicks in those cases.
            if (AutoHealAfterWindowsCheckBox == null || !SystemOptiVault.IsInitialized) return;
            AutoHealAfterWindowsCheckBox.IsChecked = SystemOptiVault.AutoHeal;
            // The flag is raised only after the stored value is shown, so the first save always
            // starts from the vault's own value.
            _autoHealReady = true;
        }

        /// <summary>Snapshot current UI toggles into the SystemOpti vault.</summary>
        private SystemOptiVault.SystemOptiDesired CaptureUiDesired()
        {
            // The current system mouse and Explorer settings are read here only as fallbacks for
            // when a sub-option control is absent.
            var mouse = MouseOptimization.Read();
            var explorer = ExplorerOptimization.ReadOptions();
            // Optional switches that are null count as off through ?.IsOn == true, and
            // HighPerfPower is always saved as false. Telemetry sub-options behave differently
            // from mouse and Explorer: a missing checkbox counts as true (a null
            // TelemetryPolicyCheck gives TelemetryPolicy = true), while a missing mouse or
            // Explorer control falls back to the value just read from the system.
            return new SystemOptiVault.SystemOptiDesired
            {
                Privacy = FixPrivacySettings.IsOn,
                Telemetry = BlockTelemetryandSomeAdds.IsOn,
                UserInterface = UserInterface.IsOn,
                WindowsUpdate = WindowsUpdate.IsOn,
                LowerRam = LowerRamUsage.IsOn,
                BlockAutoDrivers = AutomaticDriversFinder.IsOn,
                FastStartup = FastStartup.IsOn,
                GameMode = OptimizeGameMode.IsOn,
                GameDvrOff = OptimizeGameDVR.IsOn,
                HighPerfPower = false,
                RecallOff = OptimizeRecall?.IsOn == true,
                WidgetsOff = OptimizeWidgets?.IsOn == true,
                CopilotButtonOff = OptimizeCopilotButton?.IsOn == true,
                SearchHighlightsOff = OptimizeSearchHighlights?.IsOn == true,
                DeliveryOptOff = OptimizeDeliveryOpt?.IsOn == true,
                RemoveTransferLimit = OptimizeTransferInternet.IsOn,
                MouseOptimize = OptimizeMouse?.IsOn == true,
                KeyboardOptimize = OptimizeKeyboard?.IsOn == true,
                ExplorerOptimize = OptimizeExplorer?.IsOn == true,
                Hags = OptimizeHags?.IsOn == true,
                UsbSelectiveSuspend = OptimizeUsbSuspend?.IsOn == true,
                VbsDisable = OptimizeVbs?.IsOn == true,
                MouseExtrasSaved = true,
                MouseCurve = (MouseCurveCombo != null ? ReadMouseCurveFromUi() : mouse.Profile).ToString(),
                MouseSpeed = MouseSpeedSlider != null ? ReadMouseSpeedFromUi() : mouse.Sensitivity,
                MousePrecision = MousePrecisionCheck != null ? MousePrecisionCheck.IsChecked == true : mouse.PrecisionOn,
                ExplorerExtrasSaved = true,
                ExplorerCompact = ExplorerCompactCheck != null ? ExplorerCompactCheck.IsChecked == true : explorer.CompactView,
                ExplorerFullPath = ExplorerFullPathCheck != null ? ExplorerFullPathCheck.IsChecked == true : explorer.FullPath,
                ExplorerQuickAccess = ExplorerQuickAccessCheck != null ? ExplorerQuickAccessCheck.IsChecked == true : explorer.HideQuickAccessRecent,
                ExplorerAltTab = ExplorerAltTabCheck != null ? ExplorerAltTabCheck.IsChecked == true : explorer.AltTabWindowsOnly,
                TelemetryExtrasSaved = true,
                TelemetryPolicy = TelemetryPolicyCheck == null || TelemetryPolicyCheck.IsChecked == true,
                TelemetryHosts = TelemetryHostsCheck == null || TelemetryHostsCheck.IsChecked == true,
                TelemetryTasks = TelemetryTasksCheck == null || TelemetryTasksCheck.IsChecked == true,
            };
        }

        /// <summary>
        /// Capture current toggles as SystemOpti desired state. When
        /// <paramref name="hasIntent"/> is true, Engine watchdog re-applies these toggles
        /// after Windows Update / driver changes revert them.
        /// </summary>
        private void PersistDesiredFromUi(bool hasIntent)
        {
            // Before the vault is initialised nothing is saved, and the intent from the run is
            // dropped.
            if (!SystemOptiVault.IsInitialized) return;
            var desired = CaptureUiDesired();
            // The current Windows build id is stored with the snapshot, so the saved state is tied
            // to the build it was captured on.
            SystemOptiVault.SaveDesired(desired, hasIntent, Services.SystemOptiHealService.ReadWindowsBuildId());
        }

        private async void OptimizeButton_click(object sender, RoutedEventArgs e)
        {
            // The toggles are captured only after the run's await returns, so the saved snapshot
            // reflects the switches as they stand at that moment.
            var intent = await RunOptimizeAllAsync();
            PersistDesiredFromUi(intent);
        }

        /// <summary>Run optimize all from Hub boot; its result is saved as the Optimize all button saves it.</summary>
        public static async Task<bool> RunFromCockpitAsync()
        {
            // A fresh page instance supplies the controls, so the boot path runs the same code as
            // the button without an existing page on screen.
            var page = new OptimizeSystem();
            var intent = await page.RunOptimizeAllAsync();
            page.PersistDesiredFromUi(intent);
            return intent;
        }

        public async Task<bool> RunOptimizeAllAsync()
        {
            // p is the profile whose Id equals ActiveProfileId, and every step below reads its
            // flags rather than the switches.
            var s = Settings.Read();
            var p = s.Profiles.Find(x => x.Id == s.ActiveProfileId);

            // The switches are disabled before the first await so the user cannot toggle them
            // mid-run. They are re-enabled in the dispatcher callback once the steps have
            // finished.
            SetControlsEnabled(false);
            // The "create a restore point before optimizing" box; a failed point does not stop the tweaks.
            if (CreateRestorePointOnOptimizeCheckBox?.IsChecked == true)
                await Task.Run(() => RestorePointManager.CreateRestorePointDetailed());

            // Apply selections from profile safely on UI, under the guard so Toggled does not run
            // RunToggle for a step beside the batch.
            _syncingToggles = true;
            // While _syncingToggles is true, setting IsOn here does not start a per-switch
            // RunToggle. Switches that can be missing are null-checked, and the rest are set
            // directly.
            FixPrivacySettings.IsOn = p.OptimizePrivacySettingsBool;
            BlockTelemetryandSomeAdds.IsOn = p.OptimizeTelemetryBool;
            UserInterface.IsOn = p.OptimizeUserInterfaceBool;
            WindowsUpdate.IsOn = p.OptimizeWindowsUpdateBool;
            LowerRamUsage.IsOn = p.OptimizeLowerRamUsageBool;
            AutomaticDriversFinder.IsOn = p.OptimizeAutomaticDriversFinderBool;
            FastStartup.IsOn = p.OptimizeFastStartupBool;
            OptimizeGameMode.IsOn = p.OptimizeOptimizeGameModeBool;
            OptimizeGameDVR.IsOn = p.OptimizeOptimizeGameDVRBool;
            if (OptimizeRecall != null) OptimizeRecall.IsOn = p.OptimizeRecallBool;
            if (OptimizeWidgets != null) OptimizeWidgets.IsOn = p.OptimizeWidgetsBool;
            if (OptimizeCopilotButton != null) OptimizeCopilotButton.IsOn = p.OptimizeCopilotButtonBool;
            if (OptimizeSearchHighlights != null) OptimizeSearchHighlights.IsOn = p.OptimizeSearchHighlightsBool;
            if (OptimizeMenuDelay != null) OptimizeMenuDelay.IsOn = p.OptimizeMenuDelayBool;
            if (OptimizeStartRec != null) OptimizeStartRec.IsOn = p.OptimizeStartRecBool;
            if (OptimizeDeliveryOpt != null) OptimizeDeliveryOpt.IsOn = p.OptimizeDeliveryOptBool;
            OptimizeTransferInternet.IsOn = p.OptimizeTransferInternetBool;
            if (OptimizeMouse != null) OptimizeMouse.IsOn = p.OptimizeMouseBool;
            if (OptimizeKeyboard != null) OptimizeKeyboard.IsOn = p.OptimizeKeyboardBool;
            if (OptimizeExplorer != null) OptimizeExplorer.IsOn = p.OptimizeExplorerBool;
            if (OptimizeHags != null) OptimizeHags.IsOn = p.OptimizeHagsBool;
            if (OptimizeUsbSuspend != null) OptimizeUsbSuspend.IsOn = p.OptimizeUsbSuspendBool;
            if (OptimizeVbs != null) OptimizeVbs.IsOn = p.OptimizeVbsBool;
            // The guard is lowered before the extras are applied, so only the main switches above
            // are covered by it.
            _syncingToggles = false;
            // Sub-option values from the profile go onto the UI before CaptureUiDesired, so the
            // snapshot holds the profile's mouse, Explorer and telemetry extras.
            ApplyMouseExtrasFromSettings(p);
            ApplyExplorerExtrasFromSettings(p);
            ApplyTelemetryExtrasFromSettings(p);

            // The snapshot is taken on the UI thread because the worker-thread steps below must
            // not read controls; Telemetry, Mouse and Explorer steps take their extras from it.
            var desired = CaptureUiDesired();
            // intentApplied is written inside Task.Run and read only after that task has been
            // awaited.
            bool intentApplied = false;

            // The steps run off the UI thread, so only the captured profile p and the snapshot desired
            // are read as input; toggle values set above are not read back, the optional toggles are
            // only checked for null here. Each step runs on its own: one that throws (Windows blocks
            // it) is logged and reported on its switch, as RunToggle does, and the rest still run.
            var steps = new List<(ToggleSwitch? Control, Action Work)>
            {
                (FixPrivacySettings, () => OptimizePrivacySettings(p.OptimizePrivacySettingsBool)),
                (BlockTelemetryandSomeAdds, () => OptimizeTelemetry(p.OptimizeTelemetryBool, desired)),
                (UserInterface, () => OptimizeUserInterface(p.OptimizeUserInterfaceBool)),
                (WindowsUpdate, () => OptimizeWindowsUpdate(p.OptimizeWindowsUpdateBool)),
                (LowerRamUsage, () => OptimizeLowerRam(p.OptimizeLowerRamUsageBool)),
                (AutomaticDriversFinder, () => OptimizeDrivers(p.OptimizeAutomaticDriversFinderBool)),
                (FastStartup, () => OptimizeFastStartup(p.OptimizeFastStartupBool)),
                (OptimizeGameMode, () => OptimizeGameModeWork(p.OptimizeOptimizeGameModeBool)),
                (null, OptimizeGamingRespectDgpu),
                (OptimizeGameDVR, () => OptimizeGameDvrWork(p.OptimizeOptimizeGameDVRBool)),
                (OptimizeRecall, () => OptimizeRecallWork(p.OptimizeRecallBool)),
                (OptimizeWidgets, () => OptimizeWidgetsWork(p.OptimizeWidgetsBool)),
                (OptimizeCopilotButton, () => OptimizeCopilotButtonWork(p.OptimizeCopilotButtonBool)),
                (OptimizeSearchHighlights, () => OptimizeSearchHighlightsWork(p.OptimizeSearchHighlightsBool)),
                (OptimizeMenuDelay, () => OptimizeMenuDelayWork(p.OptimizeMenuDelayBool)),
                (OptimizeStartRec, () => OptimizeStartRecWork(p.OptimizeStartRecBool)),
                (OptimizeDeliveryOpt, () => OptimizeDeliveryOptWork(p.OptimizeDeliveryOptBool)),
                (OptimizeTransferInternet, () => OptimizeTransferPrivacySettings(p.OptimizeTransferInternetBool)),
            };
            // These optional steps are added only when their switch exists. In contrast, steps in
            // the list above such as Recall or Widgets run even with a null switch; their failure
            // is then only logged, because there is no switch to revert.
            if (OptimizeMouse != null)
                steps.Add((OptimizeMouse, () => OptimizeMouseWork(p.OptimizeMouseBool, desired.MouseSpeed, desired.MousePrecision)));
            if (OptimizeKeyboard != null)
                steps.Add((OptimizeKeyboard, () => OptimizeKeyboardWork(p.OptimizeKeyboardBool)));
            if (OptimizeExplorer != null)
                steps.Add((OptimizeExplorer, () => OptimizeExplorerWork(p.OptimizeExplorerBool, new ExplorerOptimizeOptions
                {
                    CompactView = desired.ExplorerCompact, FullPath = desired.ExplorerFullPath,
                    HideQuickAccessRecent = desired.ExplorerQuickAccess, AltTabWindowsOnly = desired.ExplorerAltTab,
                })));
            if (OptimizeHags != null)
                steps.Add((OptimizeHags, () => OptimizeHagsWork(p.OptimizeHagsBool)));
            if (OptimizeUsbSuspend != null)
                steps.Add((OptimizeUsbSuspend, () => OptimizeUsbSuspendWork(p.OptimizeUsbSuspendBool)));
            if (OptimizeVbs != null)
                steps.Add((OptimizeVbs, () => OptimizeVbsWork(p.OptimizeVbsBool)));
            // The display-privacy step runs last and always with true. Having no switch, its
            // failure is only logged.
            steps.Add((null, () => OptimizeDispPrivacySettings(true)));

            await Task.Run(delegate
            {
                // Apply the chosen toggles, but never create a SystemOpti intent
                // if the watchdog is already paused for a manual restore.
                intentApplied = !SystemOptiVault.IsWatchdogPaused && SystemOptiVault.AutoHeal;
                // Every step runs synchronously on this worker thread, and the failures come back
                // in step order.
                var failed = OptimizeAllBatch.Run(steps);

                // ui
                this.DispatcherQueue.TryEnqueue(delegate
                {
                SetControlsEnabled(true);
                foreach (var (control, error) in failed)
                {
                    // As RunToggle: the switch goes back under the sync guard, so the UI matches
                    // the unchanged system, and its recommendation line tells why.
                    if (control == null) continue;
                    _syncingToggles = true;
                    // The switch is flipped back from its current state. For example, a switch the
                    // profile set to on whose step threw returns to off, matching the untouched
                    // system.
                    control.IsOn = !control.IsOn;
                    _syncingToggles = false;
                    // RecForToggle picks the switch's recommendation line, and the exception
                    // message is shown there.
                    ShowApplyFailure(RecForToggle(control), error.Message);
                }
                });
            });
            // Overlay block reasons on Rec_* (Win10 blocked panels).
            ApplyHardwareRecommendationsUi(_cachedHardwareAdvice ?? LanneRenService.GetCachedSystemOptimizeAdvice());
            // The refresh runs without being awaited, so the notification shows without waiting
            // for fresh advice.
            _ = RefreshHardwareRecommendationsAsync();
            NotificationWindow.Show(Properties.Langs.lang.optimize_msg, NotificationWindowTypes.green);

            // Callers persist the snapshot with this value, so a paused watchdog or auto-heal
            // being off means no re-apply intent is stored.
            return intentApplied;
        }

        /// <summary>Optimize-all's steps, each run on its own.</summary>
        internal static class OptimizeAllBatch
        {
            /// <summary>
            /// Runs every step in order; a step that throws is logged (CrashProbe, as RunToggle logs a
            /// toggle) and returned with its key, and the next step still runs.
            /// </summary>
            internal static List<(T Key, Exception Error)> Run<T>(IEnumerable<(T Key, Action Work)> steps)
            {
                // Each entry pairs a step's key (its switch, or null) with the exception it threw.
                var failed = new List<(T, Exception)>();
                foreach (var (key, work) in steps)
                {
                    // Each step has its own try, so one step that throws does not stop the ones
                    // after it.
                    try { work(); }
                    catch (Exception ex)
                    {
                        CrashProbe.Fail("OptimizeSystem optimize-all", ex);
                        failed.Add((key, ex));
                    }
                }
                // An empty list means every step completed without throwing.
                return failed;
            }
        }

        private async void UpdateView_loaded(object sender, RoutedEventArgs e)
        {
            // WarmSystemViewAsync catches its own exceptions, so this async void handler has none
            // to surface.
            await WarmSystemViewAsync();
        }

        private async Task WarmSystemViewAsync()
        {
            // Any exception ends the warm-up silently, and the steps after the throwing one are
            // skipped.
            try
            {
                // The disk toggles are hidden when the system disk count calls for it; otherwise
                // their visibility is left unchanged.
                if (OptimizeDiskToggleController.ShouldHideForSystemDiskCount(DiskCount.Count()))
                    OptimizeDiskToggleController.ApplyVisibility(HideDiskOptimizeToggles: true);

                await LoadDisplayGpuCardsAsync();
                // The dGPU switch is set from AppCurrent only after the GPU cards have been built.
                DispDgpuSwitch.IsOn = AppCurrent.GamesOnDgpu;

                // The toggles are loaded first, then the extra panels are shown for them, and the
                // auto-heal box is bound last so clicks are ignored until the stored value is on
                // screen.
                await LoadOptimizeSystemTogglesAsync();
                UpdateExtraPanelsVisibility();
                BindAutoHealCheckbox();

                // Cached advice is applied at once; only when there is none is a background
                // refresh started.
                var cached = LanneRenService.GetCachedSystemOptimizeAdvice();
                if (cached != null)
                    ApplyHardwareRecommendationsUi(cached);
                else
                    _ = RefreshHardwareRecommendationsAsync();

                if (TxtHwProfile != null)
                    TxtHwProfile.Text = HardwareReader.ProfileLabel();

                // The system data update is started without being awaited, so the warm-up returns
                // while it is still running.
                _ = UpdateAllDataFromSystem();
            }
            catch { }
        }

        /// <summary>Build one card per display adapter.</summary>
        private Task LoadDisplayGpuCardsAsync()
        {
            // The work is passed on to HardwareConfigOperator, and its task is returned for the
            // caller to await.
            return HardwareConfigOperator.BuildDisplayGpuCardsAsync();
        }

        /// <summary>Show or hide the new badge on the display cards.</summary>
        private void SyncDispNew()
        {
            // All three badges share the key "sysopt-display", so marking it seen hides every one
            // of them together.
            Visibility vis = SeenNew.Has("sysopt-display")
                ? Visibility.Collapsed : Visibility.Visible;
            DispNew2.Visibility = vis;
            DispNew3.Visibility = vis;
            DispNew4.Visibility = vis;
        }

        /// <summary>First hover over the display cards dismisses the "new" badge.</summary>
        private void DispCard_PointerEntered(
            object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Only the first hover marks the key and refreshes the badges; later hovers return at
            // once.
            if (SeenNew.Has("sysopt-display")) return;
            SeenNew.Mark("sysopt-display");
            SyncDispNew();
        }

        /// <summary>Persist the dGPU-preference switch.</summary>
        private void DispDgpuSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // _dispSyncing suppresses the write while code is setting the switch, and nothing is
            // saved when AppCurrent is null.
            if (_dispSyncing || AppCurrent == null) return;
            AppCurrent.GamesOnDgpu = DispDgpuSwitch.IsOn;
            // The value is set on AppCurrent in memory and also passed to SettingUse under the key
            // "GamesOnDgpu".
            AppCurrent.SettingUse("GamesOnDgpu", DispDgpuSwitch.IsOn);
        }

        private void ApplyHardwareRecommendationsUi(SystemOptimizeAdvice advice)
        {
            // Null advice leaves every recommendation line as it was.
            if (advice == null) return;

            // A summary that is empty or only whitespace hides the chip and blanks the summary
            // text.
            bool noSummary = string.IsNullOrWhiteSpace(advice.Summary);
            if (HwAdviceChip != null)
                HwAdviceChip.Visibility = noSummary ? Visibility.Collapsed : Visibility.Visible;
            if (HwAdviceSummary != null)
                HwAdviceSummary.Text = noSummary ? string.Empty : advice.Summary;

            // Each line gets the advice value for its switch and the reason text, in the order the
            // lines appear below.
            SetRecommendation(Rec_Telemetry, advice.Telemetry, advice.ReasonTelemetry);
            SetRecommendation(Rec_TelemetryPolicy, advice.TelemetryPolicy, advice.ReasonTelemetryPolicy);
            SetRecommendation(Rec_TelemetryHosts, advice.TelemetryHosts, advice.ReasonTelemetryHosts);
            SetRecommendation(Rec_TelemetryTasks, advice.TelemetryTasks, advice.ReasonTelemetryTasks);
            SetRecommendation(Rec_Privacy, advice.Privacy, advice.ReasonPrivacy);
            SetRecommendation(Rec_UserInterface, advice.UserInterface, advice.ReasonUserInterface);
            SetRecommendation(Rec_WindowsUpdate, advice.WindowsUpdate, advice.ReasonWindowsUpdate);
            SetRecommendation(Rec_LowerRam, advice.LowerRamUsage, advice.ReasonLowerRam);
            SetRecommendation(Rec_Drivers, advice.BlockAutoDrivers, advice.ReasonDrivers);
            SetRecommendation(Rec_FastStartup, advice.FastStartupEnabled, advice.ReasonFastStartup);
            SetRecommendation(Rec_GameDVR, advice.OptimizeGameDvr, advice.ReasonGameDvr);
            SetRecommendation(Rec_GameMode, advice.GameMode, advice.ReasonGameMode);
            SetRecommendation(Rec_Recall, advice.RecallOff, advice.ReasonRecall);
            SetRecommendation(Rec_Widgets, advice.WidgetsOff, advice.ReasonWidgets);
            SetRecommendation(Rec_CopilotButton, advice.CopilotButtonOff, advice.ReasonCopilotButton);
            SetRecommendation(Rec_SearchHighlights, advice.SearchHighlightsOff, advice.ReasonSearchHighlights);
            SetRecommendation(Rec_DeliveryOpt, advice.DeliveryOptOff, advice.ReasonDeliveryOpt);
            SetRecommendation(Rec_TransferInternet, advice.RemoveTransferLimit, advice.ReasonTransfer);
            SetRecommendation(Rec_MouseOptimize, advice.MouseOptimize, advice.ReasonMouseOptimize);
            SetRecommendation(Rec_MousePrecision, advice.MousePrecision, advice.ReasonMousePrecision);
            SetRecommendation(Rec_KeyboardOptimize, advice.KeyboardOptimize, advice.ReasonKeyboardOptimize);
            SetRecommendation(Rec_ExplorerOptimize, advice.ExplorerOptimize, advice.ReasonExplorerOptimize);
            SetRecommendation(Rec_ExplorerCompact, advice.ExplorerCompact, advice.ReasonExplorerCompact);
            SetRecommendation(Rec_ExplorerFullPath, advice.ExplorerFullPath, advice.ReasonExplorerFullPath);
            SetRecommendation(Rec_ExplorerQuickAccess, advice.ExplorerQuickAccess, advice.ReasonExplorerQuickAccess);
            SetRecommendation(Rec_ExplorerAltTab, advice.ExplorerAltTab, advice.ReasonExplorerAltTab);

            // Compact view and Alt+Tab options only exist on Windows 11.
            if (ExplorerCompactCheck != null)
                ExplorerCompactCheck.IsEnabled = advice.IsWindows11 && OptimizeExplorer?.IsOn == true;
            // Alt+Tab follows the same rule as compact view: it is enabled only on Windows 11
            // while the Explorer switch is on.
            if (ExplorerAltTabCheck != null)
                ExplorerAltTabCheck.IsEnabled = advice.IsWindows11 && OptimizeExplorer?.IsOn == true;

            // The block overlays come after every SetRecommendation call, so a block reason
            // overwrites the normal recommendation text on its line.
            SetRecommendation(Rec_Hags, advice.Hags, advice.ReasonHags);
            SetRecommendation(Rec_UsbSuspend, advice.UsbSelectiveSuspend, advice.ReasonUsb);
            SetRecommendation(Rec_Vbs, advice.VbsDisable, advice.ReasonVbs);
            ApplyRegistryAvailabilityUi();
            // The relayout is queued at low priority, so it runs after the text and visibility
            // changes above have been handled.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, RelayoutOptSysCards);
        }

        private void ApplyRegistryAvailabilityUi()
        {
            // HAGS locks its switch only when the reason matches the "unsupported" message
            // exactly; other HAGS reasons are shown but leave the switch usable. VBS is never
            // locked, while Recall and Copilot are always locked when blocked.
            string hagsReason = SystemOptiApplyGuard.HagsBlockReason();
            OverlayRegistryBlock(Rec_Hags, OptimizeHags, hagsReason,
                string.Equals(hagsReason, Properties.Langs.lang.sysopt_reg_hags_unsupported, StringComparison.Ordinal));
            OverlayRegistryBlock(Rec_Vbs, OptimizeVbs, SystemOptiApplyGuard.VbsBlockReason(), false);
            OverlayRegistryBlock(Rec_Recall, OptimizeRecall, SystemOptiApplyGuard.RecallBlockReason(), true);
            OverlayRegistryBlock(Rec_CopilotButton, OptimizeCopilotButton, SystemOptiApplyGuard.CopilotButtonBlockReason(), true);

            // The Start recommendations card is shown only when IsPresent reports the feature.
            if (StartRecCard != null)
                StartRecCard.Visibility = StartRecommendationsOptimization.IsPresent()
                    ? Visibility.Visible : Visibility.Collapsed;

            SyncSystemNew();
            OverlayWifiTransferSkip();
            SyncRecHints();
        }

        /// <summary>
        /// The brush is looked up in the application resources on each access.
        /// </summary>
        private static SolidColorBrush RegistryBlockedBrush =>
            (SolidColorBrush)Application.Current.Resources["SwWarnBrush"];

        /// <summary>Show a block reason on a recommendation line and optionally lock its toggle.</summary>
        private void OverlayRegistryBlock(TextBlock rec, ToggleSwitch toggle, string reason, bool lockToggle)
        {
            // A null, empty or whitespace reason means not blocked, and nothing changes.
            bool blocked = !string.IsNullOrWhiteSpace(reason);
            // The lock is applied even when there is no recommendation line. This method only ever
            // disables a switch and never re-enables one.
            if (toggle != null && blocked && lockToggle)
                toggle.IsEnabled = false;
            if (rec == null || !blocked) return;

            // Any existing inline runs are cleared, and the reason then becomes the line's only
            // text.
            rec.Inlines.Clear();
            rec.Text = reason;
            rec.Foreground = RegistryBlockedBrush;
            rec.Visibility = Visibility.Visible;
            // The line is recorded as blocked through MarkRecBlocked.
            MarkRecBlocked(rec);
        }

        private void OverlayWifiTransferSkip()
        {
            // When the network allows the LAN-only tweak, no overlay is added and the transfer
            // line keeps its normal text.
            if (NetworkPathKind.AllowLanOnlyNetTweak()) return;
            // The second argument is the text used when the language key
            // "sysopt_transfer_wifi_skip" yields nothing.
            string reason = LangExtension.Get("sysopt_transfer_wifi_skip",
                "Skipped on Wi-Fi-only. Connect Ethernet to apply this QoS tweak.");
            // The switch is locked only when it is off. For example, if it is already on,
            // lockToggle is false, so the user can still turn it off.
            bool isOn = OptimizeTransferInternet?.IsOn ?? false;
            OverlayRegistryBlock(Rec_TransferInternet, OptimizeTransferInternet, reason, !isOn);
        }

        // The page's enabled state as SetControlsEnabled last set it (a finished switch's sub-options follow it).
        private bool _controlsEnabled = true;

        private void SetControlsEnabled(bool isEnabled)
        {
            _controlsEnabled = isEnabled;
            FixPrivacySettings.IsEnabled = isEnabled;
            BlockTelemetryandSomeAdds.IsEnabled = isEnabled;
            UserInterface.IsEnabled = isEnabled;
            WindowsUpdate.IsEnabled = isEnabled;
            LowerRamUsage.IsEnabled = isEnabled;
            AutomaticDriversFinder.IsEnabled = isEnabled;
            FastStartup.IsEnabled = isEnabled;
            OptimizeGameDVR.IsEnabled = isEnabled;
            OptimizeGameMode.IsEnabled = isEnabled;
            if (OptimizeRecall != null) OptimizeRecall.IsEnabled = isEnabled;
            if (OptimizeWidgets != null) OptimizeWidgets.IsEnabled = isEnabled;
            if (OptimizeCopilotButton != null) OptimizeCopilotButton.IsEnabled = isEnabled;
            if (OptimizeSearchHighlights != null) OptimizeSearchHighlights.IsEnabled = isEnabled;
            if (OptimizeMenuDelay != null) OptimizeMenuDelay.IsEnabled = isEnabled;
            if (OptimizeStartRec != null) OptimizeStartRec.IsEnabled = isEnabled;
            if (OptimizeDeliveryOpt != null) OptimizeDeliveryOpt.IsEnabled = isEnabled;
            OptimizeTransferInternet.IsEnabled = isEnabled;
            if (OptimizeMouse != null) OptimizeMouse.IsEnabled = isEnabled;
            if (OptimizeKeyboard != null) OptimizeKeyboard.IsEnabled = isEnabled;
            if (OptimizeExplorer != null) OptimizeExplorer.IsEnabled = isEnabled;
            if (OptimizeHags != null) OptimizeHags.IsEnabled = isEnabled;
            if (OptimizeUsbSuspend != null) OptimizeUsbSuspend.IsEnabled = isEnabled;
            if (OptimizeVbs != null) OptimizeVbs.IsEnabled = isEnabled;
            // Sub-options are recomputed from the new state, so disabling the page also disables
            // every extra.
            SetExtrasEnabled(isEnabled);
        }

        /// <summary>
        /// Sub-options follow both the global enabled state and their master toggle; the mouse
        /// speed and precision also need their own edit checks. RunToggle calls it when a switch
        /// is done, so the boxes of a switch just turned on can be used.
        /// </summary>
        private void SetExtrasEnabled(bool isEnabled)
        {
            // Mouse extras need the page enabled and the mouse switch on. The slider and checkbox
            // also need their own edit checks; for example, with the mouse switch off, all three
            // are disabled.
            bool mouseOn = isEnabled && OptimizeMouse?.IsOn == true;
            if (MouseCurveCombo != null) MouseCurveCombo.IsEnabled = mouseOn;
            if (MouseSpeedSlider != null) MouseSpeedSlider.IsEnabled = mouseOn && CanEditMouseSpeed();
            if (MousePrecisionCheck != null) MousePrecisionCheck.IsEnabled = mouseOn && CanEditMousePrecision();

            bool explorerOn = isEnabled && OptimizeExplorer?.IsOn == true;
            // Without cached advice the page assumes Windows 11, so compact view and Alt+Tab stay
            // available until advice says otherwise.
            bool isWindows11 = _cachedHardwareAdvice?.IsWindows11 ?? true;
            if (ExplorerCompactCheck != null) ExplorerCompactCheck.IsEnabled = explorerOn && isWindows11;
            if (ExplorerFullPathCheck != null) ExplorerFullPathCheck.IsEnabled = explorerOn;
            if (ExplorerQuickAccessCheck != null) ExplorerQuickAccessCheck.IsEnabled = explorerOn;
            if (ExplorerAltTabCheck != null) ExplorerAltTabCheck.IsEnabled = explorerOn && isWindows11;

            // Telemetry sub-options follow only the page state and the telemetry switch.
            bool telemetryOn = isEnabled && BlockTelemetryandSomeAdds?.IsOn == true;
            if (TelemetryPolicyCheck != null) TelemetryPolicyCheck.IsEnabled = telemetryOn;
            if (TelemetryHostsCheck != null) TelemetryHostsCheck.IsEnabled = telemetryOn;
            if (TelemetryTasksCheck != null) TelemetryTasksCheck.IsEnabled = telemetryOn;
        }

        /// <summary>
        /// The last argument to RunToggle is false for every handler here except Game DVR.
        /// </summary>
        private void FixPrivacySettings_Click(object sender, RoutedEventArgs e) =>
            RunToggle(FixPrivacySettings, OptimizePrivacySettings, v => OptimizePrivacySettingsBool = v, false);

        private void BlockTelemetryandSomeAdds_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is taken at click time, before RunToggle runs, so the work delegate
            // gets the telemetry sub-options as they were when clicked.
            var desired = CaptureUiDesired();
            // The extra panels are updated and the cards re-laid out at once, before the toggle
            // work starts.
            UpdateExtraPanelsVisibility();
            RelayoutOptSysCards();
            RunToggle(BlockTelemetryandSomeAdds, v => OptimizeTelemetry(v, desired), v => OptimizeBlockTelemetryandSomeAddsBool = v, false);
        }

        private void UserInterface_Click(object sender, RoutedEventArgs e) =>
            RunToggle(UserInterface, OptimizeUserInterface, v => OptimizeUserInterfaceBool = v, false);

        private void WindowsUpdate_Click(object sender, RoutedEventArgs e) =>
            RunToggle(WindowsUpdate, OptimizeWindowsUpdate, v => OptimizeWindowsUpdateBool = v, false);

        private void LowerRamUsage_Click(object sender, RoutedEventArgs e) =>
            RunToggle(LowerRamUsage, OptimizeLowerRam, v => OptimizeLowerRamUsageBool = v, false);

        private void AutomaticDriversFinder_Click(object sender, RoutedEventArgs e) =>
            RunToggle(AutomaticDriversFinder, OptimizeDrivers, v => OptimizeAutomaticDriversFinderBool = v, false);

        private void FastStartup_Click(object sender, RoutedEventArgs e) =>
            RunToggle(FastStartup, OptimizeFastStartup, v => OptimizeFastStartupBool = v, false);

        private void OptimizeGameMode_Click(object sender, RoutedEventArgs e) =>
            RunToggle(OptimizeGameMode, OptimizeGameModeWork, v => OptimizeOptimizeGameModeBool = v, false);

        /// <summary>
        /// This is the only handler in this part of the class that passes true as RunToggle's final
        /// argument.
        /// </summary>
        private void OptimizeGameDVR_Click(object sender, RoutedEventArgs e) =>
            RunToggle(OptimizeGameDVR, OptimizeGameDvrWork, v => OptimizeOptimizeGameDVRBool = v, true);

        private void OptimizeRecall_Click(object sender, RoutedEventArgs e) =>
            RunToggle(OptimizeRecall, OptimizeRecallWork, v => OptimizeRecallBool = v, false);

        private void OptimizeWidgets_Click(object sender, RoutedEventArgs e) =>
            RunToggle(OptimizeWidgets, OptimizeWidgetsWork, v => OptimizeWidgetsBool = v, false);

        private void OptimizeCopilotButton_Click(object sender, RoutedEventArgs e) =>
            RunToggle(OptimizeCopilotButton, OptimizeCopilotButtonWork, v => OptimizeCopilotButtonBool = v, false);
    }
}
