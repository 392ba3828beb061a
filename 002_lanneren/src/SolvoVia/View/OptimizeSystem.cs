/*
 * Toggles optimization groups on and off and runs a full, ordered system-optimization pass while
 * keeping the UI informed. Each toggle method compares the requested state with a stored flag: if
 * they match it only posts an unchanged notice, otherwise it calls optimizePRO routines and then
 * posts a changed notice through the Dispatcher. InvokeAllOptimizer locks the UI and optionally
 * creates a restore point. It then fetches hardware advice with a timeout and caches it in
 * _cachedHardwareAdvice, runs a fixed sequence of steps with rising progress values, and finishes
 * with app removal. Cancellation ends the run early, and the UI is always finalized in a finally
 * block.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BlurryControls;
using lanneren.Core;
using lanneren.Views;
using lanneren.Engine;

#nullable disable
namespace lanneren.SolvoVia.View;

public partial class OptimizeSystem : global::System.Windows.Controls.UserControl, global::System.IDisposable, global::System.Windows.Markup.IComponentConnector, global::lanneren.Core.ITabUiCancellable
{
    /// <summary>
    /// When TurnONorOFF already equals OptimizeOptimizeGameModeBool nothing is applied. Otherwise
    /// the ON or OFF routine runs on a thread-pool thread through Task.Run, and its string result
    /// is discarded.
    /// </summary>
    public async Task OptimizeOptimizeGameMode(bool TurnONorOFF)
    {
        if (TurnONorOFF == this.OptimizeOptimizeGameModeBool)
        {
            this.Dispatcher.Invoke<bool>(() => this.GameModeUnchanged());
        }
        else
        {
            optimizePRO optpro = new optimizePRO();
            if (TurnONorOFF)
                await global::System.Threading.Tasks.Task.Run<string>(() => optpro.OptimizeGameModeON());
            else
                await global::System.Threading.Tasks.Task.Run<string>(() => optpro.OptimizeGameModeOFF());
            // The await above may resume off the UI thread, so the changed notice is marshalled
            // through the Dispatcher.
            this.Dispatcher.Invoke(() => this.GameModeChanged());
        }
    }

    /// <summary>
    /// Same compare-then-apply pattern as game mode, but RedEdit_TransferLimit is called directly
    /// with "enable" or "disable", so the work runs on the caller's thread before the returned task
    /// completes.
    /// </summary>
    public async Task OptimizeOptimizeTransferInternet(bool TurnONorOFF)
    {
        if (TurnONorOFF == this.OptimizeOptimizeTransferInternetBool)
        {
            this.Dispatcher.Invoke<bool>(() => this.TransferInternetUnchanged());
        }
        else
        {
            if (TurnONorOFF)
                new optimizePRO().RedEdit_TransferLimit("enable");
            else
                new optimizePRO().RedEdit_TransferLimit("disable");
            this.Dispatcher.Invoke(() => this.TransferInternetChanged());
        }
    }

    public async Task OptimizeOptimizePrivacySettings(bool TurnONorOFF)
    {
        if (this.OptimizePrivacySettingsBool == TurnONorOFF)
        {
            this.Dispatcher.Invoke<bool>(() => this.PrivacySettingsUnchanged());
        }
        else
        {
            optimizePRO optimizePro = new optimizePRO();
            // Enabling calls FixPrivacySettings for indexes 1 through 4, while disabling calls
            // only indexes 1 and 2.
            if (TurnONorOFF)
            {
                optimizePro.FixPrivacySettings("enable", 1);
                optimizePro.FixPrivacySettings("enable", 2);
                optimizePro.FixPrivacySettings("enable", 3);
                optimizePro.FixPrivacySettings("enable", 4);
            }
            else
            {
                optimizePro.FixPrivacySettings("disable", 1);
                optimizePro.FixPrivacySettings("disable", 2);
            }
            this.Dispatcher.Invoke(() => this.PrivacySettingsChanged());
        }
    }

    public async Task OptimizeUserInterface(bool TurnONorOFF)
    {
        if (this.OptimizeUserInterfaceBool == TurnONorOFF)
        {
            this.Dispatcher.Invoke<bool>(() => this.UserInterfaceUnchanged());
        }
        else
        {
            // Both branches call UserInterface for indexes 1 and 2, differing only in the "enable"
            // or "disable" argument.
            if (TurnONorOFF)
            {
                optimizePRO optimizePro = new optimizePRO();
                optimizePro.UserInterface("enable", 1);
                optimizePro.UserInterface("enable", 2);
            }
            else
            {
                optimizePRO optimizePro = new optimizePRO();
                optimizePro.UserInterface("disable", 1);
                optimizePro.UserInterface("disable", 2);
            }
            this.Dispatcher.Invoke(() => this.UserInterfaceChanged());
        }
    }

    private async Task InvokeAllOptimizer(CancellationToken cancellationToken)
    {
        // The steps below read entries by position, so the English and Polish tables must keep the
        // same order and a length of 15.
        string[] msg = new string[15];
        msg[0] = "Starting to optimize of the system";
        msg[1] = "Blocking clicking in the app";
        msg[2] = "Creating a system restore point";
        msg[3] = "Analyzing hardware for recommended options";
        msg[4] = "Optimizing Telemetry settings";
        msg[5] = "Optimizing Privacy settings";
        msg[6] = "Optimizing User Interface";
        msg[7] = "Optimizing Windows Update";
        msg[8] = "Optimizing RAM usage";
        msg[9] = "Optimizing Drivers search";
        msg[10] = "Changing Fast Startup options";
        msg[11] = "Optimizing GAMEDVR";
        msg[12] = "Checking Game Mode / power / network";
        msg[13] = "Performing Basic System Debloat";
        msg[14] = "Hardware profile";
        // Only "pl-PL" replaces the English defaults; any other language value keeps English.
        var lang = (Application.Current as App).language;
        if (lang == "pl-PL")
        {
            msg[0] = "Rozpoczynanie optymalizacji systemu";
            msg[1] = "Blokuje klikanie w aplikacji";
            msg[2] = "Tworzę punkt przywracania systemu";
            msg[3] = "Analizuję sprzęt pod zalecane opcje";
            msg[4] = "Optymalizuję ustawienia Telemetrii";
            msg[5] = "Optymalizuję ustawienia Prywatności";
            msg[6] = "Optymalizuję Interfejs użytkownika";
            msg[7] = "Optymalizuję Windows Update";
            msg[8] = "Optymalizuję zużycie RAM";
            msg[9] = "Optymalizuję wyszukiwanie sterowników";
            msg[10] = "Zmieniam opcje Fast Startup";
            msg[11] = "Optymalizuję Game DVR";
            msg[12] = "Ustawiam Game Mode / zasilanie / sieć";
            msg[13] = "Wykonuję podstawowy debloat systemu";
            msg[14] = "Profil sprzętu";
        }
        // The cancelled flag is set only by the catch blocks, and the finally block runs whatever
        // its value.
        bool anyStepDone = false;
        int lastPercent = 0;
        bool cancelled = false;
        OwnedWindow progressWindow = null;
        try
        {
            await this.Dispatcher.InvokeAsync(() => this.ShowOptimizeStarted());
            // ConfigureAwait(false) lets the rest of the method continue on a pool thread, which
            // is why every UI call after this goes through the Dispatcher. The token also makes
            // the delay throw if cancellation arrives while it waits.
            await global::System.Threading.Tasks.Task.Delay(150, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await this.Dispatcher.InvokeAsync(() => this.BlockAppClicks());
            // Invoke is synchronous, so the panel is shown, progress reset and buttons disabled in
            // that order before the next delay starts.
            this.Dispatcher.Invoke<global::System.Windows.Visibility>(() => this.ShowProgressPanel());
            this.Dispatcher.Invoke(() => this.ResetProgress());
            this.Dispatcher.Invoke<bool>(() => this.DisableOptimizeButtons());
            await global::System.Threading.Tasks.Task.Delay(50, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            bool createRestorePoint = true;
            // The initial true is overwritten by the option read on the UI thread.
            createRestorePoint = await this.Dispatcher.InvokeAsync(() => this.ReadRestorePointOption());
            bool restoreOk = true;
            if (createRestorePoint)
            {
                await this.Dispatcher.InvokeAsync(() => this.ShowCreatingRestorePoint());
                // Checking here means a cancellation that arrives while the status is shown stops
                // the run before a restore point is created.
                cancellationToken.ThrowIfCancellationRequested();
                restoreOk = await this.RestorePoint_create_for_async();
                anyStepDone = true;
            }
            else
            {
                await this.Dispatcher.InvokeAsync(() => this.ShowRestorePointSkipped());
            }
            cancellationToken.ThrowIfCancellationRequested();
            await this.Dispatcher.InvokeAsync(() => this.ShowAnalyzingHardware());
            // HardwareAdviceTimeoutMs bounds how long the run waits for advice. The result is
            // stored in the field before the UI-thread calls that follow.
            lanneren.Engine.SystemOptimizeAdvice advice = await OptimizeSystem.ResolveSystemOptimizeAdviceAsync(HardwareAdviceTimeoutMs).ConfigureAwait(continueOnCapturedContext: false);
            this._cachedHardwareAdvice = advice;
            await this.Dispatcher.InvokeAsync(() => this.ApplyHardwareAdvice());
            await this.Dispatcher.InvokeAsync(() => this.ShowHardwareProfile());
            // Progress values rise by 4 from 14 to 46, and each step is paired with the message at
            // the matching index. For example, the third step passes 22 with msg[6]. Steps run
            // strictly one after another in this order.
            int hwBar = 14;
            string hwLog = msg[4];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.OptimizeTelemetryStepAsync());
            hwBar = 18;
            hwLog = msg[5];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.OptimizePrivacyStepAsync());
            hwBar = 22;
            hwLog = msg[6];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.OptimizeUserInterfaceStepAsync());
            hwBar = 26;
            hwLog = msg[7];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.OptimizeWindowsUpdateStepAsync());
            hwBar = 30;
            hwLog = msg[8];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.OptimizeRamStepAsync());
            hwBar = 34;
            hwLog = msg[9];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.OptimizeDriversSearchStepAsync());
            hwBar = 38;
            hwLog = msg[10];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.ChangeFastStartupStepAsync());
            hwBar = 42;
            hwLog = msg[11];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.OptimizeGameDvrStepAsync());
            hwBar = 46;
            hwLog = msg[12];
            await this.RunOptimizeStepAsync(hwBar, hwLog, () => this.ApplyGameModePowerNetworkStepAsync());
            // A last cancellation check before debloat, since RemoveUnnecessaryapps is the final
            // and separate phase.
            cancellationToken.ThrowIfCancellationRequested();
            await this.Dispatcher.InvokeAsync(() => this.ShowDebloatStarted());
            // progressWindow is still null at this point and is passed together with the false and
            // true flags.
            await this.RemoveUnnecessaryapps(false, progressWindow, true);
            anyStepDone = true;
            if (anyStepDone)
                (Application.Current as App).RestartIsNeeded = true;
        }
        catch (OperationCanceledException)
        {
            // Reached when the token cancels a delay or a ThrowIfCancellationRequested check, or
            // when any awaited step throws a cancellation exception.
            cancelled = true;
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(delegate (Exception e)
        {
            // The filter catches an AggregateException only if every inner exception is a
            // cancellation; any other mix propagates to the caller after the finally block runs.
            return e is TaskCanceledException || e is OperationCanceledException;
        }))
        {
            cancelled = true;
        }
        finally
        {
            // Runs on success, on cancellation and on any other exception. Errors from
            // FinishOptimizeUi are swallowed so they cannot replace the exception already in
            // flight.
            try
            {
                this.Dispatcher.Invoke(() => this.FinishOptimizeUi());
            }
            catch
            {
                /* görmezden gel */
            }
        }
    }
}
