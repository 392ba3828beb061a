/*
 * Runs the system-optimization page's switches and their sub-options. RunToggle is the common path
 * for the switches handled here: it reads the switch state on the UI thread and locks the switch.
 * It then runs a work delegate on a background task and returns to the dispatcher to unlock the
 * switch, record the flag or revert the switch, and show a failure hint in the matching
 * recommendation text. Most work methods forward to SystemOptiHealService, while mouse, Explorer,
 * telemetry and transfer add their own preconditions or option sets. The mouse and Explorer
 * sub-option handlers re-apply settings in the background and then save the desired state. Shared
 * state includes _syncingToggles, the _toggleApplyBusy set and _cachedHardwareAdvice.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI;
using System.Collections.Generic;
using lanneren.Models;
using lanneren.Properties.Langs;
using lanneren.Services;
using lanneren.Core;

using lanneren.Engine;

namespace lanneren.Views
{
    public sealed partial class OptimizeSystem : UserControl
    {
        /// <summary>
        /// Reads the curve, speed and precision into locals on the UI thread before the background
        /// refresh, so the task never touches the controls.
        /// </summary>
        private void ApplyMouseExtrasFromUi()
        {
            var profile = ReadMouseCurveFromUi();
            // The slider value is truncated to int and then passed through ClampSensitivity; 10 is
            // used when the slider does not exist.
            var speed = MouseSpeedSlider != null
                ? lanneren.Scripts.SystemOpt.MouseOptimization.ClampSensitivity((int)MouseSpeedSlider.Value)
                : 10;
            var precision = MousePrecisionCheck?.IsChecked == true;

            // The precision checkbox's enabled state is recomputed on every change, through
            // CanEditMousePrecision.
            if (MousePrecisionCheck != null)
                MousePrecisionCheck.IsEnabled = CanEditMousePrecision();

            _ = System.Threading.Tasks.Task.Run(() =>
                lanneren.Scripts.SystemOpt.MouseOptimization.RefreshIfOptimized(profile, speed, precision));
            // Saved as a switch is (RunToggle), so the page's load does not put the old curve back.
            PersistDesiredFromUi(Engine.Management.SystemOptiVault.HasIntent);
        }

        /// <summary>
        /// A missing or unchecked checkbox counts as false, because of the ?.IsChecked == true
        /// pattern.
        /// </summary>
        private void ApplyExplorerExtrasFromUi()
        {
            var options = new lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions
            {
                CompactView = ExplorerCompactCheck?.IsChecked == true,
                FullPath = ExplorerFullPathCheck?.IsChecked == true,
                HideQuickAccessRecent = ExplorerQuickAccessCheck?.IsChecked == true,
                AltTabWindowsOnly = ExplorerAltTabCheck?.IsChecked == true
            };

            _ = System.Threading.Tasks.Task.Run(() =>
                lanneren.Scripts.SystemOpt.ExplorerOptimization.RefreshIfOptimized(options));
            // Saves the desired state at once, like the mouse handler, with the vault's current
            // intent kept.
            PersistDesiredFromUi(Engine.Management.SystemOptiVault.HasIntent);
        }

        /// <summary>
        /// Flips one switch. The work runs off the UI thread, and the result is handled back on the
        /// dispatcher. When inverted is true, the stored flag is the opposite of the switch; for
        /// example, on=true gives setFlag(false).
        /// </summary>
        private void RunToggle(ToggleSwitch control, Action<bool> work, Action<bool> setFlag, bool inverted = false)
        {
            // _syncingToggles is raised while this code sets IsOn itself (the revert below), so
            // that the re-fired toggle event does not start a second apply.
            if (_syncingToggles || control == null)
                return;

            // A switch whose work is still running is ignored; it stays in this set and disabled
            // until the dispatcher callback below.
            if (_toggleApplyBusy.Contains(control))
                return;

            // IsOn and Name are read here on the UI thread; the background task must use these
            // captured values, not the control.
            bool on = control.IsOn;
            string name = control.Name;
            string tag = $"SYS-TOGGLE {control.Name} on={on}";
            CrashProbe.Line(tag + " start");
            _toggleApplyBusy.Add(control);
            control.IsEnabled = false;

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                bool okWork = false;
                Exception? error = null;
                try
                {
                    work(on);
                    okWork = true;
                    CrashProbe.Line(tag + " work ok");
                }
                catch (Exception ex)
                {
                    error = ex;
                    CrashProbe.Line(tag + " work fail: " + ex.GetType().Name + " | " + ex.Message);
                    CrashProbe.Fail("OptimizeSystem " + name, ex);
                }

                // RecForToggle only compares references, so it is called here on the background
                // thread; the TextBlock it returns is touched only inside the dispatcher callback.
                var rec = RecForToggle(control);
                // Brings the app window forward before the result callback is queued.
                App.Dispatcher?.TryEnqueue(App.ActivateWindow);
                App.Dispatcher?.TryEnqueue(() =>
                {
                    _toggleApplyBusy.Remove(control);
                    control.IsEnabled = true;

                    bool ok = okWork;
                    string? detail = error?.Message;

                    // A success is recorded only when both setFlag and a recommendation TextBlock
                    // exist; switches with no mapped TextBlock skip this branch and the revert
                    // branch.
                    if (ok && setFlag != null && rec != null)
                    {
                        setFlag(inverted ? !on : on);
                        // Turning mouse off restores its recommendation hint, and turning Explorer
                        // off re-applies the recommended advice; turning either on leaves the text
                        // as it is.
                        if (control == OptimizeMouse && !on)
                            RestoreMouseRecHint();
                        else if (control == OptimizeExplorer && !on)
                            ApplyRecommendedAdvice();
                    }
                    else if (!ok)
                    {
                        // On failure the switch goes back to where it was (for example on→off),
                        // and the guard keeps that change from running the work again.
                        _syncingToggles = true;
                        control.IsOn = !on;
                        _syncingToggles = false;
                        ShowApplyFailure(rec, detail);
                        UpdateExtraPanelsVisibility();
                        RelayoutOptSysCards();
                    }
                    // The sub-options of the mouse, Explorer and telemetry switches follow the
                    // switch as it now stands (usable after turning on, locked after a revert), within the page's
                    // enabled state (a batch that locked the page keeps them locked).
                    SetExtrasEnabled(_controlsEnabled);
                    // The choice is saved per setting (intent kept as it is), so the start-up heal
                    // re-applies what the page now shows.
                    if (ok)
                        PersistDesiredFromUi(Engine.Management.SystemOptiVault.HasIntent);
                    // Marks the end of this switch's handling in the crash-probe trace, with the
                    // final ok result.
                    CrashProbe.Line(tag + " done ok=" + ok);
                });
            });
        }

        /// <summary>
        /// Maps a switch to its recommendation TextBlock. Any switch not listed gets null, which
        /// disables both flag recording and failure text in RunToggle.
        /// </summary>
        private TextBlock? RecForToggle(ToggleSwitch control)
        {
            if (control == BlockTelemetryandSomeAdds) return Rec_Telemetry;
            if (control == OptimizeHags) return Rec_Hags;
            if (control == OptimizeVbs) return Rec_Vbs;
            if (control == OptimizeMouse) return Rec_MouseOptimize;
            if (control == OptimizeExplorer) return Rec_ExplorerOptimize;
            if (control == OptimizeKeyboard) return Rec_KeyboardOptimize;
            if (control == OptimizeUsbSuspend) return Rec_UsbSuspend;
            if (control == OptimizeRecall) return Rec_Recall;
            if (control == OptimizeWidgets) return Rec_Widgets;
            if (control == OptimizeCopilotButton) return Rec_CopilotButton;
            if (control == OptimizeSearchHighlights) return Rec_SearchHighlights;
            if (control == OptimizeMenuDelay) return Rec_MenuDelay;
            if (control == OptimizeStartRec) return Rec_StartRec;
            if (control == OptimizeDeliveryOpt) return Rec_DeliveryOpt;
            if (control == OptimizeTransferInternet) return Rec_TransferInternet;
            return null;
        }

        /// <summary>
        /// Shows a failure in the recommendation text. Known messages, and messages with HKLM,
        /// Wi-Fi, Ethernet or block markers, are shown as they are. Any other message is wrapped in
        /// the sysopt_reg_denied format.
        /// </summary>
        private void ShowApplyFailure(TextBlock? rec, string? detail)
        {
            if (rec == null)
                return;

            var showDetail = !string.IsNullOrWhiteSpace(detail)
                && (detail == lang.sysopt_reg_hags_unsupported
                    || detail == lang.sysopt_reg_vbs_denied
                    || detail == lang.sysopt_reg_recall_unsupported
                    || detail == lang.sysopt_reg_copilot_unsupported
                    || detail == "Tej opcji nie udało się ustawić."
                    || detail == "This option could not be set."
                    || detail.IndexOf("HKLM", StringComparison.OrdinalIgnoreCase) >= 0
                    || detail.IndexOf("Windows blocked", StringComparison.OrdinalIgnoreCase) >= 0
                    || detail.IndexOf("zablokował", StringComparison.OrdinalIgnoreCase) >= 0
                    || detail.IndexOf("Wi-Fi", StringComparison.OrdinalIgnoreCase) >= 0
                    || detail.IndexOf("Ethernet", StringComparison.OrdinalIgnoreCase) >= 0);

            // With no detail, the mouse switch names its HKCU mouse key and the others say
            // "registry". An unmatched detail such as "Access denied" becomes the format argument
            // itself.
            var target = string.IsNullOrWhiteSpace(detail)
                ? rec == Rec_MouseOptimize ? @"HKCU\Control Panel\Mouse" : "registry"
                : detail;
            rec.Text = showDetail ? detail : string.Format(lang.sysopt_reg_denied, target);
            // This brush stays on the TextBlock until cleared; RestoreMouseRecHint clears it for
            // the mouse.
            rec.Foreground = RegistryBlockedBrush;
            rec.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// These wrappers pass the on/off value straight to SystemOptiHealService; any exception
        /// they throw reaches RunToggle as the failure detail.
        /// </summary>
        private static void OptimizePrivacySettings(bool on)
            => SystemOptiHealService.ApplyPrivacy(on);

        private static void OptimizeBlockTelemetry(bool on)
            => SystemOptiHealService.ApplyTelemetry(on);

        /// <summary>
        /// Turning telemetry off uses the plain ApplyTelemetry(false). Turning it on starts from
        /// the saved desired state when the vault is initialized, or a new default record
        /// otherwise. It then forces Telemetry to true, so the rest of that state goes with the
        /// call.
        /// </summary>
        private void OptimizeBlockTelemetryFromUi(bool on)
        {
            if (!on)
            {
                SystemOptiHealService.ApplyTelemetry(false);
                return;
            }

            var desired = Engine.Management.SystemOptiVault.IsInitialized
                ? Engine.Management.SystemOptiVault.GetDesired()
                : new Engine.Management.SystemOptiVault.SystemOptiDesired();
            desired.Telemetry = true;
            SystemOptiHealService.ApplyTelemetryDesired(desired);
        }

        private static void OptimizeUserInterface(bool on)
            => SystemOptiHealService.ApplyUserInterface(on);

        private static void OptimizeWindowsUpdate(bool on)
            => SystemOptiHealService.ApplyWindowsUpdate(on);

        private static void OptimizeLowerRam(bool on)
            => SystemOptiHealService.ApplyLowerRam(on);

        private static void OptimizeDrivers(bool on)
            => SystemOptiHealService.ApplyDrivers(on);

        private static void OptimizeFastStartup(bool on)
            => SystemOptiHealService.ApplyFastStartup(on);

        private static void OptimizeGameModeWork(bool on)
            => SystemOptiHealService.ApplyGameMode(on);

        private static void OptimizeGameDvrWork(bool on)
            => SystemOptiHealService.ApplyGameDvr(on);

        private static void OptimizeRecallWork(bool on)
            => SystemOptiHealService.ApplyRecall(on);

        private static void OptimizeWidgetsWork(bool on)
            => SystemOptiHealService.ApplyWidgets(on);

        private static void OptimizeCopilotButtonWork(bool on)
            => SystemOptiHealService.ApplyCopilotButton(on);

        private static void OptimizeSearchHighlightsWork(bool on)
            => SystemOptiHealService.ApplySearchHighlights(on);

        private static void OptimizeDeliveryOptWork(bool on)
            => SystemOptiHealService.ApplyDeliveryOpt(on);

        /// <summary>
        /// Turning on throws when AllowLanOnlyNetTweak refuses. The fallback text contains "Wi-Fi"
        /// and "Ethernet", so ShowApplyFailure shows it as it is rather than as a registry denial.
        /// Turning off always proceeds.
        /// </summary>
        private static void OptimizeTransferWork(bool on)
        {
            if (on && !NetworkPathKind.AllowLanOnlyNetTweak())
                throw new InvalidOperationException(Core.LangExtension.Get(
                    "sysopt_transfer_wifi_skip",
                    "Skipped on Wi-Fi-only. Connect Ethernet to apply this QoS tweak."));

            SystemOptiHealService.ApplyTransfer(on);
        }

        /// <summary>
        /// Uses the same fallback of 10 and the same clamp as ApplyMouseExtrasFromUi.
        /// </summary>
        private int ReadMouseSpeedFromUi()
        {
            if (MouseSpeedSlider == null)
                return 10;
            return lanneren.Scripts.SystemOpt.MouseOptimization.ClampSensitivity((int)MouseSpeedSlider.Value);
        }

        /// <summary>
        /// Does nothing until hardware advice has been cached. ClearValue removes the local failure
        /// brush, so the TextBlock's inherited or styled foreground comes back.
        /// </summary>
        private void RestoreMouseRecHint()
        {
            var advice = _cachedHardwareAdvice;
            if (Rec_MouseOptimize == null || advice == null)
                return;

            Rec_MouseOptimize.ClearValue(TextBlock.ForegroundProperty);
            Rec_MouseOptimize.Text = string.Format(
                advice.MouseOptimize ? lang.sysopt_rec_on : lang.sysopt_rec_off,
                advice.ReasonMouseOptimize ?? string.Empty);
            Rec_MouseOptimize.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Turning off goes through the heal service. Turning on applies the Raw curve profile with
        /// the given speed and precision, whatever curve the UI shows.
        /// </summary>
        private static void OptimizeMouseWork(bool on, int speed, bool precision)
        {
            if (!on)
            {
                SystemOptiHealService.ApplyMouse(false);
                return;
            }

            lanneren.Scripts.SystemOpt.MouseOptimization.Apply(
                lanneren.Scripts.SystemOpt.MouseCurveProfile.Raw,
                speed,
                precision);
        }

        private static void OptimizeKeyboardWork(bool on)
            => SystemOptiHealService.ApplyKeyboard(on);

        /// <summary>
        /// On applies the given sub-options (Optimize all: the ones the page shows and saves), else
        /// the recommended ones.
        /// </summary>
        private void OptimizeExplorerWork(bool on, lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions? chosen = null)
        {
            // Turning off resets Explorer through the heal service, and chosen is ignored.
            if (!on)
            {
                SystemOptiHealService.ApplyExplorer(false);
                return;
            }

            // Without explicit options, the hardware-based recommendation is used.
            var options = chosen ?? RecommendedExplorerOptions();
            lanneren.Scripts.SystemOpt.ExplorerOptimization.Apply(options);
        }

        /// <summary>
        /// Each sub-option falls back to true when no hardware advice has been cached yet, so all
        /// four are enabled by default.
        /// </summary>
        private lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions RecommendedExplorerOptions()
        {
            var advice = _cachedHardwareAdvice;
            return new lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions
            {
                CompactView = advice?.ExplorerCompact ?? true,
                FullPath = advice?.ExplorerFullPath ?? true,
                HideQuickAccessRecent = advice?.ExplorerQuickAccess ?? true,
                AltTabWindowsOnly = advice?.ExplorerAltTab ?? true
            };
        }

        /// <summary>
        /// HAGS, USB and VBS forward to the heal service too; their errors surface through
        /// RunToggle's revert and ShowApplyFailure.
        /// </summary>
        private static void OptimizeHagsWork(bool on)
            => SystemOptiHealService.ApplyHags(on);

        private static void OptimizeUsbWork(bool on)
            => SystemOptiHealService.ApplyUsb(on);

        private static void OptimizeVbsWork(bool on)
            => SystemOptiHealService.ApplyVbs(on);
    }
}
