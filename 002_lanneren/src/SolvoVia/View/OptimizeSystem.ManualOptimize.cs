/*
 * Applies system tweaks through the optimizePRO engine and drives two click handlers that run a
 * computed optimization plan behind a progress window and a backdrop. Each Optimize* helper
 * creates a fresh optimizePRO and calls the apply variant when its flag is true and the restore
 * variant otherwise; most of them swallow exceptions, but the game mode, energy and transfer
 * helpers let them propagate. ApplyRecommendations_Click may create a restore point first and then
 * runs three plan steps. OptimizeButton_Click runs a longer sequence gated by checkboxes. Both
 * push the plan back into the UI on the dispatcher and close the backdrop on every path that
 * created it. RunSystemViewLoopAsync loads system data, marks the view warmed and re-enables the
 * controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System;
using System.Linq;
using lanneren.Engine;
using lanneren.Properties.Langs;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeSystem : UserControl, IDisposable, lanneren.Core.ITabUiCancellable
    {
        /// <summary>
        /// Shared plan source for ApplyRecommendations_Click; OptimizeButton_Click builds its own
        /// Hardware instance instead.
        /// </summary>
        private readonly Hardware _hardware = new Hardware();

        // Manual Optimization
        private async Task OptimizeOptimizeGameMode(bool active)
        {
            // No try/catch here, so an engine exception reaches the calling click handler, which
            // jumps to its error box and skips every later step.
            if (active)
            {
                lanneren.Engine.optimizePRO optpro = new lanneren.Engine.optimizePRO();
                // Set Game Mode
                await optpro.OptimizeOptimizeGameMode(true);
                
            }
            else {
                
                lanneren.Engine.optimizePRO optpro = new lanneren.Engine.optimizePRO();
                  // Restore Game Mode                    
                await optpro.OptimizeOptimizeGameMode(false);
            }
        }

        /// <summary>
        /// True selects the high-performance plan and false the balanced one; exceptions propagate
        /// to the caller just as in the game mode helper.
        /// </summary>
        private async Task OptimizeOptimizeEnergy(bool active) {
             if (active)
            {
                lanneren.Engine.optimizePRO optpro = new lanneren.Engine.optimizePRO();
                // High Performance
                await optpro.OptimizeOptimizeEnergy(true);
                               
            }
            else {
                
                lanneren.Engine.optimizePRO optpro = new lanneren.Engine.optimizePRO();
                   // Balanced
                await optpro.OptimizeOptimizeEnergy(false);
                
            }
        }

        /// <summary>
        /// True removes the transfer limit and false restores the default; exceptions propagate to
        /// the caller unhandled.
        /// </summary>
        private async Task OptimizeOptimizeTransferInternet(bool active)
        {
            if (active)
            {
                lanneren.Engine.optimizePRO optpro = new lanneren.Engine.optimizePRO();
                // Remove transfer Limit
                await optpro.OptimizeOptimizeTransferInternet(true);
            }
            else
            {
                lanneren.Engine.optimizePRO optpro = new lanneren.Engine.optimizePRO();
                // Default
                await optpro.OptimizeOptimizeTransferInternet(false);

            }
        }

        /// <summary>
        /// The warmed flag is set only after the data load finishes without cancellation, so
        /// OptimizeButton_Click sees ready-but-not-warmed until then and copies its plan into the
        /// checkboxes.
        /// </summary>
        private async Task RunSystemViewLoopAsync(CancellationToken token)
        {
            try
            {
                // Cancellation is silent, and an AggregateException is swallowed only when every
                // inner exception is a cancellation or disposal; any other exception leaves the
                // method once the finally block has run.
                try
                {
                    await UpdateAllDataFromSystem(token);
                    // Returning here leaves the view unwarmed, but the finally block still
                    // re-enables the controls.
                    if (token.IsCancellationRequested)
                        return;

                    _systemViewWarmed = true;
                    // ConfigureAwait(false) lets the rest continue off the UI thread, which is why
                    // the finally block goes through the Dispatcher to touch controls.
                    await RefreshHardwareRecommendationsAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (AggregateException ex) when (ex.InnerExceptions.All(e =>
                                                       e is OperationCanceledException || e is ObjectDisposedException))
                {
                }
            }
            finally
            {
                try
                {
                    // Runs on every exit, including cancellation, so the controls are never left
                    // disabled after the load.
                    await Dispatcher.InvokeAsync(() => SetControlsEnabled(true));
                }
                catch
                {
                    /* диспетчер уже остановлен */
                }
            }
        }

        /// <summary>
        /// True applies the interface tweaks and false restores them; swallowing errors lets the
        /// calling sequence go on to its next step.
        /// </summary>
        private async Task OptimizeUserInterface(bool active)
        {
            try
            {
                var optimize = new lanneren.Engine.optimizePRO();
                if (active)
                    await optimize.UserInterface();
                else
                    await optimize.RestoreUserInterface();
            }
            catch 
            {
                // Ошибки уже обработаны в optimizePRO, здесь не дублируем сообщения
            }
        }

        /// <summary>
        /// True blocks automatic driver installation and false restores it; errors are swallowed so
        /// the caller's progress continues.
        /// </summary>
        private async Task OptimizeAutomaticDriversFinder(bool active)
        {
            try
            {
                var optimize = new lanneren.Engine.optimizePRO();
                if (active)
                    await optimize.BlockAutoDrivers();
                else
                    await optimize.RestoreAutoDrivers();
            }
            catch
            {
                // Ошибки уже обработаны в optimizePRO, здесь не дублируем сообщения
            }
        }

        /// <summary>
        /// True calls FastStartupEnabled and false FastStartupdisabled; any exception is swallowed.
        /// </summary>
        private async Task OptimizeFastStartup(bool active)
        {
            try
            {
                bool result;
                var optimize = new lanneren.Engine.optimizePRO();
                if (active)
                    result = await optimize.FastStartupEnabled();
                else
                    result = await optimize.FastStartupdisabled();
                
                             
            }
            catch 
            {
                // Ошибки уже обработаны в optimizePRO, здесь не дублируем сообщения
            }
        }

        private async void ApplyRecommendations_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stops before any backdrop or progress window exists, so this early return has
            // nothing to clean up.
            if (CreateRestorePointOnOptimizeCheckBox == null)
            {
                BalancedDownrendMessageBox.Show.ASYNC(
                    Properties.Langs.lang.GlobalStrings.optimization,
                    Properties.Langs.lang.Opt_create_restore_checkbox_unavailable);
                return;
            }

            // An indeterminate (null) checkbox state counts as unchecked.
            var createRestorePoint = CreateRestorePointOnOptimizeCheckBox.IsChecked == true;

            // From here on, every exit must close the backdrop: the early return below does it
            // explicitly and the finally block covers the rest.
            var backdrop = EnsureHeavyAnalysisBackdrop();
            bool restoreOk = true;
            if (createRestorePoint)
            {
                try
                {
                    // Runs on the thread pool so the UI stays responsive. A result with Success
                    // false only changes the message; restoreOk stays true and the catch below is
                    // not entered.
                    var sp = await Task.Run(() => new SystemOptimizationService().RestorePointCreate());
                    // Settings.IsMinor() suppresses every dialog and the progress window in this
                    // handler.
                    if (!Settings.IsMinor())
                    {
                        var msg = sp.Success
                            ? lang.restore_point_created
                            : string.Format(lang.Restore_point_failed_fmt, sp.Message);
                        ModernUiMessageBoxWindow.Show(
                            msg,
                            lang.GlobalStrings.optimization,
                            ModernUiMessageBoxKind.Info,
                            this);
                    }
                }
                catch (Exception ex)
                {
                    // Only a thrown exception marks the restore point as failed, which feeds into
                    // the plan computation below.
                    restoreOk = false;
                    // In minor mode the user is not asked, so the optimization continues without a
                    // restore point.
                    if (!Settings.IsMinor())
                    {
                        var go = ModernUiMessageBoxWindow.Show(
                            string.Format(lang.Restore_point_failed_fmt, ex.Message),
                            lang.GlobalStrings.optimization,
                            ModernUiMessageBoxKind.YesNo,
                            this);
                        // Any answer but Yes aborts; this return lies outside the try/finally, so
                        // the backdrop is closed by hand.
                        if (go != ModernUiMessageBoxResult.Yes)
                        {
                            TryCloseHeavyAnalysisBackdrop(backdrop);
                            return;
                        }
                    }
                }
            }

            // The plan takes both whether a restore point was wanted and whether its creation
            // threw.
            var advice = _hardware.ComputeOptimizePlan(createRestorePoint, restoreOk);
            OptimizeWindowProgress progressWindow = null;
            // The progress window exists only outside minor mode; UpdateProgress uses a
            // null-conditional call, so all progress calls are no-ops otherwise.
            if (!Settings.IsMinor())
            {
                progressWindow = new OptimizeWindowProgress();
                progressWindow.Owner = Window.GetWindow(this);
                progressWindow.Show();
            }

            void UpdateProgress(int progress, string message)
            {
                progressWindow?.UpdateProgress(progress, message);
            }

            try
            {
                UpdateProgress(0, lang.Opt_progress_apply_start);
                await Task.Delay(100);

                // This 30% message is replaced at once by the next 30% message for the game mode
                // step.
                if (createRestorePoint && !restoreOk)
                    UpdateProgress(30, lang.Restore_point_skipped_continue);

                UpdateProgress(30, lang.Hardware____GameMode);
                // If this or the next two helpers throw, control goes to the catch below and the
                // UI refresh at the end is skipped.
                await OptimizeOptimizeGameMode(advice.GameMode);
                UpdateProgress(42, lang.Hardware__created);

                UpdateProgress(45, lang.Hardware____energy + (advice.HighPerformancePower ? lang.High : lang.Balanced));
                await OptimizeOptimizeEnergy(advice.HighPerformancePower);
                UpdateProgress(57, lang.Hardware__created);

                UpdateProgress(60, advice.RemoveTransferLimit
                    ? lang.Hardware____internet_Remove_transfer_Limit
                    : lang.Hardware____internet_Default);
                await OptimizeOptimizeTransferInternet(advice.RemoveTransferLimit);
                UpdateProgress(90, lang.Hardware__created);

                UpdateProgress(90, lang.Opt_progress_apply_done);
                // The two-second pause keeps the final message visible before the UI refresh and
                // the closing of the window.
                await Task.Delay(2000);

                try
                {
                    // Failures of ApplyHardwareRecommendationsUi are caught both inside the lambda
                    // and around the invoke, so they never reach the outer catch and its error
                    // box.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            ApplyHardwareRecommendationsUi(advice);
                        }
                        catch
                        {
                        }
                    });
                }
                catch { }
            }
            catch
            {
                BalancedDownrendMessageBox.Show.ASYNC(
                    Properties.Langs.lang.GlobalStrings.optimization,
                    Properties.Langs.lang.Opt_could_not_connect_skills_to_settings);
            }
            finally
            {
                // Closing the window has its own catch so that the backdrop close below still runs
                // if it fails.
                try
                {
                    progressWindow?.CloseWindow();
                }
                catch { }
                TryCloseHeavyAnalysisBackdrop(backdrop);
            }
        }

        private async void OptimizeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Returns silently when any of the three checkboxes is missing or indeterminate,
            // before the backdrop is created.
            if (FixPrivacySettings == null || FixPrivacySettings.IsChecked == null ||
                BlockTelemetryandSomeAdds == null || BlockTelemetryandSomeAdds.IsChecked == null || 
                UserInterface == null || UserInterface.IsChecked == null)
            {
                return;
            }

            // Get current checkbox values
            var blockTelemetry = BlockTelemetryandSomeAdds.IsChecked == true;
            var fixPrivacy = FixPrivacySettings.IsChecked == true;
            var setupUI = UserInterface.IsChecked == true;
            // True while the system view is ready but RunSystemViewLoopAsync has not yet marked it
            // warmed; in that case the plan is written into the checkboxes below.
            var cancellableOnly = _systemViewReady && !_systemViewWarmed;

            var backdrop = EnsureHeavyAnalysisBackdrop();
            OptimizeWindowProgress progressWindow = null;
            try
            {

                // SHOW PROGRESS window
            if (!Settings.IsMinor())
            {
                progressWindow = new OptimizeWindowProgress();
                progressWindow.Owner = Window.GetWindow(this);
                progressWindow.Show();
            }
            
            void UpdateProgress(int progress, string message)
            {
                // SHOW LIVE PROGRESS
                progressWindow?.UpdateProgress(progress, message);
                                             
            }

            UpdateProgress(0, lang.Opt_progress_recommend_start);
            await Task.Delay(200);
            
            var hw = new Hardware();
            // A fresh Hardware computes the plan without a restore point; the click never offers
            // one.
            var advice = hw.ComputeOptimizePlan(createRestorePoint: false);
            // A checked UserInterface box forces the Windows Update step off; for example with
            // plan WindowsUpdate true and setupUI true, the flag becomes false and the later step,
            // if it runs at all, calls the restore path.
            if (setupUI && advice.WindowsUpdate)
                advice.WindowsUpdate = false;
            // Copies each plan value into its checkbox, skipping any control that is null.
            if (cancellableOnly)
            {
                if (FixPrivacySettings != null)
                    FixPrivacySettings.IsChecked = advice.Privacy;
                if (BlockTelemetryandSomeAdds != null)
                    BlockTelemetryandSomeAdds.IsChecked = advice.Telemetry;
                if (UserInterface != null)
                    UserInterface.IsChecked = advice.UserInterface;
                if (WindowsUpdate != null)
                    WindowsUpdate.IsChecked = advice.WindowsUpdate;
                if (LowerRamUsage != null)
                    LowerRamUsage.IsChecked = advice.LowerRamUsage;
                if (BlockAutoDrivers != null)
                    BlockAutoDrivers.IsChecked = advice.BlockAutoDrivers;
                if (FastStartupEnabled != null)
                    FastStartupEnabled.IsChecked = advice.FastStartupEnabled;
                if (HighPerformancePower != null)
                    HighPerformancePower.IsChecked = advice.HighPerformancePower;
                if (OptimizeGameDvr != null)
                    OptimizeGameDvr.IsChecked = advice.OptimizeGameDvr;
                if (GameMode != null)
                    GameMode.IsChecked = advice.GameMode;
                if (RemoveTransferLimit != null)
                    RemoveTransferLimit.IsChecked = advice.RemoveTransferLimit;
            }

            // The call uses only advice.Privacy; a checked FixPrivacySettings box with
            // advice.Privacy false still runs the restore path.
            if (FixPrivacySettings != null)
            {
                UpdateProgress(15, lang.Opt_progress_processing_privacy);
                await OptimizePrivacySettings(advice.Privacy);
                UpdateProgress(20, advice.Privacy
                    ? lang.Opt_progress_priv_on
                    : lang.Opt_progress_priv_off);
            }
            
            // The step runs only when the checkbox or the plan asks for it and then always passes
            // true; for example blockTelemetry false with advice.Telemetry true calls
            // BlockTelemetry, and RestoreTelemetry is never reached from here.
            if (BlockTelemetryandSomeAdds != null && (blockTelemetry || advice.Telemetry))
            {
                UpdateProgress(25, lang.Opt_progress_processing_telemetry);
                await OptimizeBlockTelemetryandSomeAdds(blockTelemetry || advice.Telemetry);
                UpdateProgress(40, lang.Opt_progress_processing_telemetry);
            }
            
            // Same OR rule as telemetry: the call always passes true, so this handler never
            // restores the interface.
            if (UserInterface != null && (setupUI || advice.UserInterface))
            {
                UpdateProgress(45, lang.Opt_progress_processing_user_interface);
                await OptimizeUserInterface(setupUI || advice.UserInterface);
                UpdateProgress(50, lang.Opt_progress_processing_user_interface);
            }
            
            // The gate uses fixPrivacy OR the plan, but the call passes only the plan value; with
            // fixPrivacy true and advice.WindowsUpdate false, the restore path runs and the
            // skipped message is shown.
            if (WindowsUpdate != null && FixPrivacySettings != null && (fixPrivacy || advice.WindowsUpdate))
            {
                UpdateProgress(55, lang.Opt_progress_windows_update_disable);
                await OptimizeWindowsUpdate(advice.WindowsUpdate);
                UpdateProgress(60, advice.WindowsUpdate
                    ? lang.Windows_Update_Disabled
                    : lang.Windows_Update_Disable_Skipped);
            }
            
            // Runs only when the plan asks for it and always passes true, so RAM settings are
            // never restored here.
            if (LowerRamUsage != null && (advice.LowerRamUsage))
            {
                UpdateProgress(65, lang.Opt_progress_processing_ram);
                await OptimizeLowerRamUsage(true);
            }
            
            // This step and the ones after it run whenever their checkbox exists and pass the plan
            // value directly, so a false value calls the restore variant.
            if (BlockAutoDrivers != null)
            {
                UpdateProgress(70, lang.Hardware____driver);
                await OptimizeAutomaticDriversFinder(advice.BlockAutoDrivers);
                UpdateProgress(75, advice.BlockAutoDrivers
                    ? lang.Hardware____blocked
                    : lang.Hardware____Restore_Drivers_UpDate);
            }
            
            if (FastStartupEnabled != null)
            {
                UpdateProgress(80, lang.Power_optimization);
                await OptimizeFastStartup(advice.FastStartupEnabled);
                UpdateProgress(85, lang.Hardware____Power + (advice.FastStartupEnabled ? lang.Green : lang.Yellow));
            }
            
            if (HighPerformancePower != null)
            {
                UpdateProgress(90, lang.Hardware____energy + (advice.HighPerformancePower ? lang.High : lang.Balanced));
                await OptimizeOptimizeEnergy(advice.HighPerformancePower);
                UpdateProgress(95, lang.Hardware__created);
            }
            
            if (OptimizeGameDvr != null)
            {
                UpdateProgress(92, lang.Opt_progress_game_dvr_start);
                await OptimizeOptimizeGameDVR(advice.OptimizeGameDvr);
                UpdateProgress(95, advice.OptimizeGameDvr
                    ? lang.Opt_progress_game_dvr_pro
                    : lang.Opt_progress_game_dvr_off);
            }
            
            if (GameMode != null)
            {
                UpdateProgress(96, lang.Hardware____GameMode);
                // The game mode and transfer helpers do not catch, so a failure here skips the
                // remaining steps and the UI refresh and goes to the catch below.
                await OptimizeOptimizeGameMode(advice.GameMode);
                UpdateProgress(97, lang.Hardware__created);
            }
            
            if (RemoveTransferLimit != null)
            {
                UpdateProgress(97, lang.Hardware____internet_Remove_transfer_Limit);
                await OptimizeOptimizeTransferInternet(advice.RemoveTransferLimit);
                UpdateProgress(99, lang.Hardware__created);
            }
            
            // The pause keeps the final message visible before the window closes.
            UpdateProgress(100, lang.Opt_progress_done_reopen);
            await Task.Delay(1500);
                
                // CLOSE progress window
                try { progressWindow?.CloseWindow(); } catch { }
                
                // Refreshes the controls from the plan after the progress window has closed;
                // errors are swallowed at both levels.
                try { await Dispatcher.InvokeAsync(() => { try { ApplyHardwareRecommendationsUi(advice); } catch { } }); } catch { }
            }
            catch
            {
                // The success path closes the progress window inside the try, so a failure closes
                // it here; there is no finally for it.
                try { progressWindow?.CloseWindow(); } catch { }
                BalancedDownrendMessageBox.Show.ASYNC(
                    Properties.Langs.lang.GlobalStrings.optimization,
                    Properties.Langs.lang.Opt_could_not_connect_skills_to_settings);
            }
            finally
            {
                // Closes the backdrop on every path, including a failure from one of the
                // steps.
                TryCloseHeavyAnalysisBackdrop(backdrop);
            }
        }

        /// <summary>
        /// The result and any error go only to Debug output; nothing is shown to the user.
        /// </summary>
        private async Task OptimizeWindowsUpdate(bool active)
        {
            try
            {
                var opt = new lanneren.Engine.optimizePRO();
                bool result = active
                    ? await opt.WindowsUpdateOptimization_block()
                    : await opt.WindowsUpdateOptimization_restore();
                System.Diagnostics.Debug.WriteLine($"Windows Update optimization {(active ? "blocked" : "restored")} with result: {result}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in OptimizeWindowsUpdate: {ex.Message}");
            }
        }

        /// <summary>
        /// True calls the block variant and false the restore variant; errors are swallowed.
        /// </summary>
        private async Task OptimizeLowerRamUsage(bool active)
        {
            try
            {
                bool result;
                var optimize = new lanneren.Engine.optimizePRO();
                if (active)
                    result = await optimize.LowerRamUsagesOptimization_block();
                else
                    result = await optimize.LowerRamUsagesOptimization_restore();
                         
            }
            catch 
            {
                // Ошибки уже обработаны в optimizePRO, здесь не дублируем сообщения
            }
        }

        /// <summary>
        /// True blocks telemetry and false restores it; the empty catch swallows every error.
        /// </summary>
        private async Task OptimizeBlockTelemetryandSomeAdds(bool active)
        {
            try
            {
                var optimize = new lanneren.Engine.optimizePRO();
                if (active) await optimize.BlockTelemetry();
                else await optimize.RestoreTelemetry();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends fixed status texts through UpdateUI for each eligible checkbox, then fixes or
        /// restores privacy settings using a configuration path.
        /// </summary>
        private async Task OptimizePrivacySettings(bool active)
        {
            // The path is fetched once and passed to both the fix and the restore call.
            var ip = CommandInjectionPrevention.PrivacyConfigurationPath();
            // Five fixed status texts, each sent in order to UpdateUI.
            const string m1 = "Сканирую скрытые процессы...\n";
            const string m2 = "Сканирую фоновые задачи...\n";
            const string m3 = "Сканирую план электропитания...\n";
            const string m4 = "Сканирую сетевые настройки...\n";
            const string m5 = "Сканирую обнаружение устройств...\n";


            // Each checkbox that exists with a definite state gets all five texts, so up to ten
            // UpdateUI calls run before the engine call, each with a MessageBox.Show callback.
            if (BlockTelemetryandSomeAdds != null && BlockTelemetryandSomeAdds.IsChecked != null)
            {
                await UpdateUI(m1, str => MessageBox.Show(str), BlockTelemetryandSomeAdds);
                await UpdateUI(m2, str => MessageBox.Show(str), BlockTelemetryandSomeAdds);
                await UpdateUI(m3, str => MessageBox.Show(str), BlockTelemetryandSomeAdds);
                await UpdateUI(m4, str => MessageBox.Show(str), BlockTelemetryandSomeAdds);
                await UpdateUI(m5, str => MessageBox.Show(str), BlockTelemetryandSomeAdds);
            }

            if (FixPrivacySettings != null && FixPrivacySettings.IsChecked != null)
            {
                await UpdateUI(m1, str => MessageBox.Show(str), FixPrivacySettings);
                await UpdateUI(m2, str => MessageBox.Show(str), FixPrivacySettings);
                await UpdateUI(m3, str => MessageBox.Show(str), FixPrivacySettings);
                await UpdateUI(m4, str => MessageBox.Show(str), FixPrivacySettings);
                await UpdateUI(m5, str => MessageBox.Show(str), FixPrivacySettings);
            }
            
            // The engine call runs only after every status update has been awaited; its errors are
            // swallowed.
            try
            {
                var optimize = new lanneren.Engine.optimizePRO();
                if (active)
                {
                    await optimize.FixPrivacySettings(ip);
                }
                else 
                {
                    await optimize.RestorePrivacySettings(ip);
                }
            }
            catch 
            {
                // Ошибки уже обработаны в optimizePRO, здесь не дублируем сообщения
            }
        }
    }
}
