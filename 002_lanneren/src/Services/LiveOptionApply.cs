/*
 * Applies a changed setting at once while optimization is running, rather than at the next run.
 * OnSetting is the entry point: it ignores the change while ProSeekRunner is running. If
 * app.optimize is on, it sends a Basic key to a background task that handles one change at a time.
 * If app.optimizePro is on, it hands a Pro key to the running Pro optimizer under the engine label
 * for that key. The Basic path waits for Basic loading, then runs ApplyKeyAsync inside an
 * OptimizeRunner step titled by Describe. Exceptions are swallowed on both paths, so a setting
 * change never throws to its caller.
 */
using lanneren.Engine;
using lanneren.Scripts.Basic;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

internal static class LiveOptionApply
{
    /// <summary>
    /// Single slot, so only one Basic change runs at a time and a quick on/off toggle can't start
    /// and stop the same services concurrently.
    /// </summary>
    private static readonly SemaphoreSlim BasicGate = new(1, 1);

    /// <summary>
    /// Maps each service toggle to the BasicOptiCatalog group it stops or starts. BasicSvcSearch is
    /// left out because ApplyKeyAsync handles it before this lookup.
    /// </summary>
    private static readonly Dictionary<string, string> ServiceGroups = new(StringComparer.Ordinal)
    {
        ["BasicSvcTelemetry"] = "telemetry",
        ["BasicSvcLocation"] = "location",
        ["BasicSvcRemote"] = "remote",
        ["BasicSvcNetwork"] = "network",
    };

    /// <summary>
    /// Basic keys that ApplyKeyAsync acts on. OnSetting ignores any key outside this set and
    /// ProKeys.
    /// </summary>
    private static readonly HashSet<string> BasicKeys = new(StringComparer.Ordinal)
    {
        "BasicSvcTelemetry", "BasicSvcLocation", "BasicSvcRemote", "BasicSvcNetwork", "BasicSvcSearch",
        "xboxServiceOff", "ChangePowerPlan", "FlipOptimizeEnabled", "FlipOptimizeMode",
        "BasicNetBoost", "BasicNetIntModOff", "BasicNetGamePriority",
        "BasicNvidiaFloor", "BasicNvidiaVsyncOff", "CleanTempOnBasic", "MemoryCompression",
    };

    /// <summary>
    /// Keys forwarded to the Pro optimizer. A key without a ProLabels entry is passed under its own
    /// name.
    /// </summary>
    private static readonly HashSet<string> ProKeys = new(StringComparer.Ordinal)
    {
        "explorer_exe", "optimize_pro_explorer_mask", "Afinity_pro", "cpu_cores",
        "KernelTimer_High_Freq", "KernelTimer_SkipList",
        "ram_ussage_background", "suspendprocesslist", "ApiSuspendList", "killprocesslist", "ApiKillList",
        "FocusAssist_pro", "GamePriority_pro", "GamePriority_pro_level", "MmcssGames_pro", "MmcssGames_pro_level",
        "CpuMinState_pro", "StandbyPurge_pro", "delay_10_sec", "delay_time", "CustomDetectListPro",
        "excludeslist", "ApiExcludeList", "KillRelaunchAskToast",
    };

    // The engine's live switch knows the options by its own labels: a setting key goes in under the label
    // of the same option. A key no label names reaches no case and applies at the next run.
    private static readonly Dictionary<string, string> ProLabels = new(StringComparer.Ordinal)
    {
        ["Afinity_pro"] = "AfinityProOnOff", ["cpu_cores"] = "AfinityProOnOff", ["ram_ussage_background"] = "api_delimited_BAckground",
        ["suspendprocesslist"] = "api_suspend_onpro", ["ApiSuspendList"] = "api_suspend_onpro",
        ["killprocesslist"] = "api_killonpro", ["ApiKillList"] = "api_killonpro",
        ["excludeslist"] = "onlyapi_exclude", ["ApiExcludeList"] = "onlyapi_exclude",
    };

    public static void OnSetting(string key)
    {
        try
        {
            // Without a running App instance there is no state to read, so the change is dropped.
            if (string.IsNullOrEmpty(key) || Microsoft.UI.Xaml.Application.Current is not App app)
                return;
            // Changes made while ProSeekRunner runs are dropped, not queued.
            if (ProSeekRunner.IsRunning)
                return;

            // The task is not awaited. BasicAsync catches its own exceptions and releases the gate
            // in its finally block.
            if (BasicKeys.Contains(key) && app.optimize)
                _ = BasicAsync(app, key);

            if (ProKeys.Contains(key) && app.optimizePro)
                app.optimizeProApp?.ApplyOptionLive(ProLabels.GetValueOrDefault(key, key));
        }
        catch
        {
        }
    }

    private static async Task BasicAsync(App app, string key)
    {
        // Waits for the gate with no timeout, so changes queue behind one another.
        await BasicGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Waits at most 300 × 200 ms, about 60 seconds, for Basic loading to end. After that
            // the change is applied even if loading is still running.
            for (int i = 0; i < 300 && app.loadingBASIC; i++)
                await Task.Delay(200).ConfigureAwait(false);

            // Checked again because Basic may have been switched off while this call waited for
            // the gate or for loading.
            if (!app.optimize)
                return;

            var (title, statusName, enabled) = Describe(app, key);
            // Describe only supplies the display title, status name and state; the actual change
            // runs in the ApplyKeyAsync callback.
            await OptimizeRunner.RunBasicOptionStepAsync(title, statusName, enabled, () => ApplyKeyAsync(app, key)).ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            BasicGate.Release();
        }
    }

    internal static async Task ApplyKeyAsync(App app, string key)
    {
        // A fresh OptimizePC per call, used only by the Xbox, power plan and temp cleanup cases.
        var pc = new OptimizePC();

        if (key == "BasicSvcSearch")
        {
            // Off also starts again the Windows Search that Basic on stopped, as Basic off does.
            if (app.BasicSvcSearch) SearchIndexerTweak.Apply();
            else { SearchIndexerTweak.Restore(); await ServiceTweaks.StartStoppedAsync(BasicOptiCatalog.Group("search")).ConfigureAwait(false); }
            return;
        }

        // For the four service keys, a true setting stops the group's services and false starts
        // the ones that were stopped.
        if (ServiceGroups.TryGetValue(key, out string? group))
        {
            // The default arm can only be BasicSvcNetwork, the one group key left.
            bool svcOn = key switch
            {
                "BasicSvcTelemetry" => app.BasicSvcTelemetry,
                "BasicSvcLocation" => app.BasicSvcLocation,
                "BasicSvcRemote" => app.BasicSvcRemote,
                _ => app.BasicSvcNetwork,
            };
            var ids = BasicOptiCatalog.Group(group);
            if (svcOn) await ServiceTweaks.StopSelectedAsync(ids).ConfigureAwait(false);
            else await ServiceTweaks.StartStoppedAsync(ids).ConfigureAwait(false);
            return;
        }

        switch (key)
        {
            case "xboxServiceOff":
                // Turning Xbox off runs the service tweak; switching the option off puts the Xbox
                // services back as Basic off does. The floor handler is told about the new value in
                // both directions.
                if (app.TurnOfXbox) await pc.XboxOptimizeServices(true).ConfigureAwait(false);
                else await pc.XboxOptimizeServices(false).ConfigureAwait(false);
                await FpsGainFloor.OnXboxOptionChangedAsync(app.TurnOfXbox).ConfigureAwait(false);
                break;

            case "ChangePowerPlan":
                // Switching the option off reverts only while the smooth plan is active, so any
                // other active plan is left alone.
                if (app.PowerPlanChange) await pc.PowerPlanChange(true).ConfigureAwait(false);
                else if (OptimizePC.IsSmoothPlanActive()) await pc.PowerPlanChange(false).ConfigureAwait(false);
                break;

            case "FlipOptimizeEnabled":
            case "FlipOptimizeMode":
                // Both keys re-apply the whole flip setting, so a mode change takes effect only
                // while the option is enabled. Any mode other than "independent" in any case,
                // including null, gives BitBlt.
                if (app.FlipOptimizeEnabled)
                {
                    var mode = string.Equals(app.FlipOptimizeMode, "independent", StringComparison.OrdinalIgnoreCase)
                        ? FullscreenFlipMode.IndependentFlip
                        : FullscreenFlipMode.BitBlt;
                    await Task.Run(() => FullscreenFlipOptimization.Apply(mode)).ConfigureAwait(false);
                }
                else if (FullscreenFlipOptimization.IsApplied())
                {
                    await Task.Run(FullscreenFlipOptimization.RestoreWindows).ConfigureAwait(false);
                }
                break;

            case "BasicNetBoost":
            case "BasicNetIntModOff":
            case "BasicNetGamePriority":
                // Any of the three keys rebuilds the options from the current values and applies
                // them again. While the boost is off, the sub-options only trigger a restore, and
                // only if a snapshot exists.
                if (app.BasicNetBoost)
                {
                    var opt = new BasicNetworkBoost.Options
                    {
                        InterruptModerationOff = app.BasicNetIntModOff,
                        GamePriority = app.BasicNetGamePriority,
                    };
                    await Task.Run(() => BasicNetworkBoost.Apply(opt)).ConfigureAwait(false);
                }
                else if (BasicNetworkBoost.HasSnapshot())
                {
                    await Task.Run(BasicNetworkBoost.Restore).ConfigureAwait(false);
                }
                break;

            case "BasicNvidiaFloor":
            case "BasicNvidiaVsyncOff":
                // Switching the floor off, or changing VSync while the floor is off, has no live
                // effect.
                if (!app.BasicNvidiaFloor)
                    break;
                // The attempt state is reset before EnsureAppliedAsync runs, and notifyOnFailure
                // is false for this live apply.
                NvidiaFpsFloor.ResetAttempt();
                await FpsGainFloor.EnsureAppliedAsync(notifyOnFailure: false).ConfigureAwait(false);
                break;

            case "CleanTempOnBasic":
                // Only enabling triggers a cleanup; disabling has nothing to undo.
                if (app.CleanTempOnBasic)
                    await Task.Run(() => pc.OptimizeTempFiles()).ConfigureAwait(false);
                break;

            case "MemoryCompression":
                // Only enabling is applied live; switching compression off does nothing here.
                if (app.MemoryCompression)
                    await MemoryCompressionGuard.ApplyAsync(true).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Returns a Polish title, an English status name and the parent option's current on/off value.
    /// Sub-option keys report their parent switch, so BasicNetIntModOff reports BasicNetBoost. An
    /// unknown key uses itself as both names and reports Enabled as true.
    /// </summary>
    internal static (string Title, string StatusName, bool Enabled) Describe(App app, string key)
    {
        switch (key)
        {
            case "BasicSvcTelemetry": return ("Usługi telemetrii", "Telemetry services", app.BasicSvcTelemetry);
            case "BasicSvcLocation": return ("Usługi lokalizacji", "Location services", app.BasicSvcLocation);
            case "BasicSvcRemote": return ("Usługi zdalne", "Remote services", app.BasicSvcRemote);
            case "BasicSvcNetwork": return ("Usługi sieciowe", "Network services", app.BasicSvcNetwork);
            case "BasicSvcSearch": return ("Indeksowanie wyszukiwarki", "Search indexing", app.BasicSvcSearch);
            case "xboxServiceOff": return ("Usługi Xbox", "Xbox services", app.TurnOfXbox);
            case "ChangePowerPlan": return ("Plan zasilania", "Power plan", app.PowerPlanChange);
            case "FlipOptimizeEnabled":
            // A mode change reports the enable flag, not the mode chosen.
            case "FlipOptimizeMode": return ("Tryb flip (FSO)", "Flip mode (FSO)", app.FlipOptimizeEnabled);
            case "BasicNetBoost":
            case "BasicNetIntModOff":
            case "BasicNetGamePriority": return ("Poprawa działania internetu", "Internet tweaks", app.BasicNetBoost);
            case "BasicNvidiaFloor":
            case "BasicNvidiaVsyncOff": return ("Profil NVIDIA", "NVIDIA profile", app.BasicNvidiaFloor);
            case "CleanTempOnBasic": return ("Czyszczenie plików tymczasowych", "Temp cleanup", app.CleanTempOnBasic);
            case "MemoryCompression": return ("Kompresja pamięci RAM", "RAM compression", app.MemoryCompression);
            default: return (key, key, true);
        }
    }
}
