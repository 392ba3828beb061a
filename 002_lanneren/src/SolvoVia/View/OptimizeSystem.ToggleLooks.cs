/*
 * Keeps a set of system tweak switches in step with the machine and applies user clicks to it
 * through optimizePRO. Each switch has a refresh method that waits on the shared semaphore and
 * cancellation token, asks optimizePRO for the current state on a worker thread, and stores the
 * answer in a cached bool. It then hands the switch to UpdateUI on the UI thread. Click handlers
 * disable the switch and pass its IsChecked value to an apply method. That method skips the
 * optimizePRO call when the value equals the cached bool, otherwise sends an "enable" or "disable"
 * call, then re-enables the switch.
 */
using System;
using System.Threading.Tasks;
using System.Management;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using Newtonsoft.Json;
using lanneren.Core;
using lanneren.Engine;
using lanneren.BaseIV.ViewModel.Settings;
using lanneren.UserPayload;
using lanneren.User;
using System.Windows.Controls.Primitives;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeSystem : UserControl, IDisposable, ITabUiCancellable
    {
        /// <summary>
        /// Refreshes the game mode switch. UpdateOptimizeOptimizeGameModeLook further down does the
        /// same check and writes the same field and UpdateUI key; this one is the refresh
        /// EnableDisableOptimizeGameMode starts after writing.
        /// </summary>
        private async Task UpdateOptimizeGameModeLook()
        {
            // The wait sits outside the try, so a wait ended by cancellationToken throws before
            // the finally is entered. Release then runs only after a slot was actually taken, and
            // the count is never raised by a release with no matching wait.
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                // Checked again after the slot is taken, since the token may have been cancelled
                // while this call waited behind another refresh that held the semaphore.
                cancellationToken.ThrowIfCancellationRequested();
                // The optimizePRO check runs off the UI thread. Because the Task.Run is awaited
                // inside the try, the semaphore stays held until the lambda ends, including its
                // Dispatcher.Invoke calls. The token passed here only prevents a task that has not
                // yet started.
                await Task.Run(async () =>
                {
                    optimizePRO optpro = new optimizePRO();
                    // The switch reads as checked when the current state reported by "check"
                    // equals "disabled", the answer a "disable" call leaves; anything else reads
                    // as unchecked. Only "check" is called, so a refresh writes nothing.
                    if (optpro.RedEdit_GameMode("check") == "disabled")
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            // The cached bool is set before UpdateUI, so later clicks compare
                            // against the state read here rather than against whatever IsChecked
                            // shows.
                            OptimizeOptimizeGameModeBool = true;
                            // UpdateUI gets the settings key, a setter that turns a string into
                            // IsChecked with bool.Parse, and the switch itself. bool.Parse accepts
                            // "True" or "False" in any case and throws on anything else. Wait
                            // blocks the UI thread inside Invoke until the returned task finishes.
                            UpdateUI("optimize_optimize_game_mode", (value) => OptimizeGameMode.IsChecked = bool.Parse(value), OptimizeGameMode).Wait();
                        });
                    }
                    else
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            // Any answer other than "disabled", including an unexpected string,
                            // lands here and caches false.
                            OptimizeOptimizeGameModeBool = false;
                            UpdateUI("optimize_optimize_game_mode", (value) => OptimizeGameMode.IsChecked = bool.Parse(value), OptimizeGameMode).Wait();
                        });
                    }
                }, cancellationToken);
            }
            finally
            {
                // Runs whether the check succeeded, threw or was cancelled after the slot was
                // taken, so one failing refresh does not lock out the others that share the
                // semaphore.
                semaphore.Release();
            }
        }
        /// <summary>
        /// Both branches flip WindowsUpdate.IsEnabled, put the same waiting text in
        /// AllowWindowsUpd.Tag and start a Windows Update refresh without awaiting it. Only the
        /// branch taken while the control is enabled disposes wuUpdater first.
        /// </summary>
        private void HandleClickManageWindowsUpdate(object context, RoutedEventArgs rea)
        {
            if (WindowsUpdate.IsEnabled)
            {
                // wuUpdater may not exist yet, so Dispose is only called on an instance that is
                // there.
                if (wuUpdater != null)
                {
                    wuUpdater.Dispose();
                }
                WindowsUpdate.IsEnabled = false;
                AllowWindowsUpd.Tag = "Checking Windows Update Status...";
                // Not awaited, so the handler returns while the refresh is still pending, and the
                // waiting text stays until that refresh replaces it.
                UpdateOptimizeWindowsUpdLook();
            }
            else
            {
                WindowsUpdate.IsEnabled = true;
                AllowWindowsUpd.Tag = "Checking Windows Update Status...";
                UpdateOptimizeWindowsUpdLook();
            }
        }
        /// <summary>
        /// Unlike the other click handlers, this one holds the shared semaphore across the write.
        /// It takes a slot with a blocking Wait on the UI thread and gives it back in the
        /// continuation. A click while the switch is disabled does nothing.
        /// </summary>
        private void HandleClickOptimizeGameDVRMouseDown(object context, RoutedEventArgs rea)
        {
            if (OptimizeGameDVR.IsEnabled)
            {
                OptimizeGameDVR.IsEnabled = false;
                semaphore.Wait();
                // Started before the write and not awaited. If the semaphore admits one holder,
                // this refresh stays parked at WaitAsync until the continuation releases the slot,
                // so its check reads the state after the write.
                UpdateOptimizeGameDVRLook();
                // IsChecked.Value throws InvalidOperationException when IsChecked is null, where
                // the other handlers use == true and treat null as false. DisableOptimizeGameDVR
                // has no await, so it returns an already finished task. With ExecuteSynchronously
                // the continuation then runs right here on the UI thread, which is the thread the
                // IsEnabled writes need.
                DisableOptimizeGameDVR(OptimizeGameDVR.IsChecked.Value).ContinueWith(task =>
                {
                    // Released before anything else, so the parked refresh can go on however the
                    // write ended.
                    semaphore.Release();
                    if (task.IsCompleted)
                    {
                        OptimizeGameDVR.IsEnabled = true;
                    }
                    else if (task.IsFaulted)
                    {
                        Console.WriteLine($"Error: {task.Exception}");
                        OptimizeGameDVR.IsEnabled = true;
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
            }
            else
            {
            }
        }
        /// <summary>
        /// Writes the game DVR state only when the requested value differs from the cached one.
        /// True maps to a "disable" call and false to "enable", matching the refresh, where checked
        /// means the reported state is "disabled". The method has no await, so the write runs to
        /// the end on the calling thread.
        /// </summary>
        private async Task DisableOptimizeGameDVR(bool TurnONorOFF)
        {
            // Example: the cached value is false and the user checks the switch. TurnONorOFF is
            // true, the values differ, and RedEdit_GameDVR("disable") runs. Had the cache already
            // been true, only the re-enable would happen.
            if (TurnONorOFF == OptimizeOptimizeGameDVRBool)
            {
                // Called from the UI thread here, so Dispatcher.Invoke runs the assignment inline.
                Dispatcher.Invoke(() => OptimizeGameDVR.IsEnabled = true);
            }
            else
            {
                if (TurnONorOFF == true)
                {
                    new optimizePRO().RedEdit_GameDVR("disable");
                }
                else
                {
                    new optimizePRO().RedEdit_GameDVR("enable");
                }

                Dispatcher.Invoke(() =>
                {
                    OptimizeGameDVR.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// Refreshes the game DVR switch with the same semaphore, cancellation and cache pattern as
        /// the game mode refresh. It is the refresh the game DVR click handler starts.
        /// </summary>
        private async Task UpdateOptimizeGameDVRLook()
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    optimizePRO optpro = new optimizePRO();
                    // Checked means the reported state is "disabled", what the "disable" call answers.
                    if (optpro.RedEdit_GameDVR("check") == "disabled")
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeOptimizeGameDVRBool = true;
                            UpdateUI("optimize_optimize_game_dvr", (value) => OptimizeGameDVR.IsChecked = bool.Parse(value), OptimizeGameDVR).Wait();
                        });
                    }
                    else
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeOptimizeGameDVRBool = false;
                            UpdateUI("optimize_optimize_game_dvr", (value) => OptimizeGameDVR.IsChecked = bool.Parse(value), OptimizeGameDVR).Wait();
                        });
                    }
                }, cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Refreshes the fast startup switch, caching the answer in OptimizeFastStartupBool for
        /// EnableDisableFastStartup to compare against.
        /// </summary>
        private async Task UpdateOptimizeFastStartupLook()
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    optimizePRO optpro = new optimizePRO();
                    // Checked means the reported state is "disabled", what the "disable" call answers.
                    if (optpro.RedEdit_FastStartup("check") == "disabled")
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeFastStartupBool = true;
                            UpdateUI("optimize_fast_startup", (value) => FastStartup.IsChecked = bool.Parse(value), FastStartup).Wait();
                        });
                    }
                    else
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeFastStartupBool = false;
                            UpdateUI("optimize_fast_startup", (value) => FastStartup.IsChecked = bool.Parse(value), FastStartup).Wait();
                        });
                    }
                }, cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// IsChecked == true turns a null IsChecked into false. The returned task is not awaited,
        /// so an exception from the write stays on that task, and the switch stays disabled until
        /// the apply method re-enables it.
        /// </summary>
        private void HandleClickManageFastStartup(object context, RoutedEventArgs rea)
        {
            if (FastStartup.IsEnabled)
            {
                FastStartup.IsEnabled = false;
                EnableDisableFastStartup(FastStartup.IsChecked == true);
            }
            else
            {
            }
        }
        /// <summary>
        /// Here true sends "enable" and false sends "disable". No await is used, so the registry
        /// call runs on the calling thread before the task is returned.
        /// </summary>
        private async Task EnableDisableFastStartup(bool TurnONorOFF)
        {
            // Example: OptimizeFastStartupBool is true and the click leaves IsChecked true.
            // Nothing is written and the switch is simply re-enabled.
            if (TurnONorOFF == OptimizeFastStartupBool)
            {
                Dispatcher.Invoke(() => FastStartup.IsEnabled = true);
            }
            else
            {
                if (TurnONorOFF == true)
                {
                    new optimizePRO().RedEdit_FastStartup("enable");
                }
                else
                {
                    new optimizePRO().RedEdit_FastStartup("disable");
                }

                Dispatcher.Invoke(() =>
                {
                    FastStartup.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// Refreshes the automatic drivers switch. The answer of a "check" call decides
        /// OptimizeAutomaticDriversFinderBool and, through UpdateUI, the switch.
        /// </summary>
        private async Task UpdateOptimizeAutomaticDriversFinderLook()
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    optimizePRO optpro = new optimizePRO();
                    // Checked means the reported state is "disabled", what the "disable" call answers.
                    if (optpro.Regedit_AutomaticDrivers("check") == "disabled")
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeAutomaticDriversFinderBool = true;
                            UpdateUI("optimize_automatic_drivers_finder", (value) => AutomaticDriversFinder.IsChecked = bool.Parse(value), AutomaticDriversFinder).Wait();
                        });
                    }
                    else
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeAutomaticDriversFinderBool = false;
                            UpdateUI("optimize_automatic_drivers_finder", (value) => AutomaticDriversFinder.IsChecked = bool.Parse(value), AutomaticDriversFinder).Wait();
                        });
                    }
                }, cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Same skip-if-unchanged rule as the other apply methods. True sends "enable", false sends
        /// "disable", and AutomaticDriversFinder is re-enabled on either path.
        /// </summary>
        private async Task EnableDisableAutomaticDriversFinder(bool TurnONorOFF)
        {
            if (TurnONorOFF == OptimizeAutomaticDriversFinderBool)
            {
                Dispatcher.Invoke(() => AutomaticDriversFinder.IsEnabled = true);
            }
            else
            {
                if (TurnONorOFF == true)
                {
                    new optimizePRO().Regedit_AutomaticDrivers("enable");
                }
                else
                {
                    new optimizePRO().Regedit_AutomaticDrivers("disable");
                }

                Dispatcher.Invoke(() =>
                {
                    AutomaticDriversFinder.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// Refreshes the lower RAM usage switch. It caches the answer in OptimizeLowerRamUsageBool
        /// under the shared semaphore.
        /// </summary>
        private async Task UpdateOptimizeLowerRamUsageLook()
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    optimizePRO optpro = new optimizePRO();
                    // Unlike the other switches, this one compares against the "enable" answer, so
                    // checked means the reported state is "enabled".
                    if (optpro.Regedit_LowerRamUsage("check") == "enabled")
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeLowerRamUsageBool = true;
                            UpdateUI("optimize_lower_ram_usage", (value) => LowerRamUsage.IsChecked = bool.Parse(value), LowerRamUsage).Wait();
                        });
                    }
                    else
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeLowerRamUsageBool = false;
                            UpdateUI("optimize_lower_ram_usage", (value) => LowerRamUsage.IsChecked = bool.Parse(value), LowerRamUsage).Wait();
                        });
                    }
                }, cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Ignores clicks while the switch is disabled, which is the state it stays in from here
        /// until EnableDisableLowerRamUsage finishes.
        /// </summary>
        private void HandleClickManageLowerRamUsage(object context, RoutedEventArgs rea)
        {
            if (LowerRamUsage.IsEnabled)
            {
                LowerRamUsage.IsEnabled = false;
                EnableDisableLowerRamUsage(LowerRamUsage.IsChecked == true);
            }
            else
            {
            }
        }
        /// <summary>
        /// Example: the refresh read "enabled", so the cache is true, and the user unchecks. False
        /// differs from true, so Regedit_LowerRamUsage("disable") runs, then the switch is
        /// re-enabled. The cache keeps true until the next refresh.
        /// </summary>
        private async Task EnableDisableLowerRamUsage(bool TurnONorOFF)
        {
            if (TurnONorOFF == OptimizeLowerRamUsageBool)
            {
                Dispatcher.Invoke(() => LowerRamUsage.IsEnabled = true);
            }
            else
            {
                if (TurnONorOFF == true)
                {
                    new optimizePRO().Regedit_LowerRamUsage("enable");
                }
                else
                {
                    new optimizePRO().Regedit_LowerRamUsage("disable");
                }

                Dispatcher.Invoke(() =>
                {
                    LowerRamUsage.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// Refreshes the telemetry blocking switch. Every optimizePRO call in this group passes 1
        /// as the second argument.
        /// </summary>
        private async Task UpdateOptimizeBlockTelemetryandSomeAddsLook()
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    optimizePRO optpro = new optimizePRO();
                    // The switch reads as checked when the answer of a "check" call equals the
                    // answer returned by a "disable" call. Both calls run on every refresh, on the
                    // worker thread.
                    if (optpro.BlockTelemetryHosts("check",1) == optpro.BlockTelemetryHosts("disable",1))
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeBlockTelemetryandSomeAddsBool = true;
                            UpdateUI("optimize_block_telemetry_and_some_adds", (value) => BlockTelemetryandSomeAdds.IsChecked = bool.Parse(value), BlockTelemetryandSomeAdds).Wait();
                        });
                    }
                    else
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeBlockTelemetryandSomeAddsBool = false;
                            UpdateUI("optimize_block_telemetry_and_some_adds", (value) => BlockTelemetryandSomeAdds.IsChecked = bool.Parse(value), BlockTelemetryandSomeAdds).Wait();
                        });
                    }
                }, cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Same pattern as the other handlers: disable the switch, then start the write without
        /// awaiting it.
        /// </summary>
        private void HandleClickManageBlockTelemetryandSomeAdds(object context, RoutedEventArgs rea)
        {
            if (BlockTelemetryandSomeAdds.IsEnabled)
            {
                BlockTelemetryandSomeAdds.IsEnabled = false;
                EnableDisableBlockTelemetryandSomeAdds(BlockTelemetryandSomeAdds.IsChecked == true);
            }
            else
            {
            }
        }
        /// <summary>
        /// Compares against OptimizeBlockTelemetryandSomeAddsBool as set by the last refresh. True
        /// sends BlockTelemetryHosts("enable", 1) and false sends ("disable", 1).
        /// </summary>
        private async Task EnableDisableBlockTelemetryandSomeAdds(bool TurnONorOFF)
        {
            if (TurnONorOFF == OptimizeBlockTelemetryandSomeAddsBool)
            {
                Dispatcher.Invoke(() => BlockTelemetryandSomeAdds.IsEnabled = true);
            }
            else
            {
                if (TurnONorOFF == true)
                {
                    new optimizePRO().BlockTelemetryHosts("enable", 1);
                }
                else
                {
                    new optimizePRO().BlockTelemetryHosts("disable", 1);
                }

                Dispatcher.Invoke(() =>
                {
                    BlockTelemetryandSomeAdds.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// Refreshes the energy switch from the power limit state. OptimizeOptimizeEnergyBool holds
        /// the result.
        /// </summary>
        private async Task UpdateOptimizeOptimizeEnergyLook()
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    optimizePRO optpro = new optimizePRO();
                    // Checked means the reported power limit state is "disabled", what the
                    // "disable" call answers.
                    if (optpro.RedEdit_PowerLimit("check") == "disabled")
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeOptimizeEnergyBool = true;
                            UpdateUI("optimize_optimize_energy", (value) => OptimizeEnergy.IsChecked = bool.Parse(value), OptimizeEnergy).Wait();
                        });
                    }
                    else
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeOptimizeEnergyBool = false;
                            UpdateUI("optimize_optimize_energy", (value) => OptimizeEnergy.IsChecked = bool.Parse(value), OptimizeEnergy).Wait();
                        });
                    }
                }, cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// A null IsChecked counts as false. The write is started without awaiting it.
        /// </summary>
        private void HandleClickManageOptimizeEnergy(object context, RoutedEventArgs rea)
        {
            if (OptimizeEnergy.IsEnabled)
            {
                OptimizeEnergy.IsEnabled = false;
                EnableDisableOptimizeEnergy(OptimizeEnergy.IsChecked == true);
            }
            else
            {
            }
        }
        /// <summary>
        /// True sends RedEdit_PowerLimit("enable") and false sends "disable". This runs only when
        /// the value differs from the cached state; either path ends with OptimizeEnergy
        /// re-enabled.
        /// </summary>
        private async Task EnableDisableOptimizeEnergy(bool TurnONorOFF)
        {
            if (TurnONorOFF == OptimizeOptimizeEnergyBool)
            {
                Dispatcher.Invoke(() => OptimizeEnergy.IsEnabled = true);
            }
            else
            {
                if (TurnONorOFF == true)
                {
                    new optimizePRO().RedEdit_PowerLimit("enable");
                }
                else
                {
                    new optimizePRO().RedEdit_PowerLimit("disable");
                }

                Dispatcher.Invoke(() =>
                {
                    OptimizeEnergy.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// Same check, cached field and UpdateUI key as UpdateOptimizeGameModeLook, so whichever of
        /// the two finishes last sets the switch.
        /// </summary>
        private async Task UpdateOptimizeOptimizeGameModeLook()
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    optimizePRO optpro = new optimizePRO();
                    // Checked means the reported state is "disabled", what the "disable" call answers.
                    if (optpro.RedEdit_GameMode("check") == "disabled")
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeOptimizeGameModeBool = true;
                            UpdateUI("optimize_optimize_game_mode", (value) => OptimizeGameMode.IsChecked = bool.Parse(value), OptimizeGameMode).Wait();
                        });
                    }
                    else
                    {
                        // Update UI on main thread
                        Dispatcher.Invoke(() =>
                        {
                            OptimizeOptimizeGameModeBool = false;
                            UpdateUI("optimize_optimize_game_mode", (value) => OptimizeGameMode.IsChecked = bool.Parse(value), OptimizeGameMode).Wait();
                        });
                    }
                }, cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Disables the switch and starts EnableDisableOptimizeGameMode without awaiting it.
        /// </summary>
        private void HandleClickManageOptimizeGameMode(object context, RoutedEventArgs rea)
        {
            if (OptimizeGameMode.IsEnabled)
            {
                OptimizeGameMode.IsEnabled = false;
                EnableDisableOptimizeGameMode(OptimizeGameMode.IsChecked == true);
            }
            else
            {
            }
        }
        /// <summary>
        /// Unlike the other apply methods, this one has no comparison with the cached bool and
        /// always writes. The write runs on a worker thread, after which a refresh is started. True
        /// sends "enable" and false sends "disable".
        /// </summary>
        private async Task EnableDisableOptimizeGameMode(bool TurnONorOFF)
        {
            optimizePRO optpro = new optimizePRO();
            // The handler has already disabled the switch. Repeating it here keeps the switch
            // disabled for any caller that goes straight to this method; from the UI thread,
            // Invoke runs it inline.
            Dispatcher.Invoke(() => OptimizeGameMode.IsEnabled = false);

            if (TurnONorOFF == true)
            {
                await Task.Run(() => optpro.RedEdit_GameMode("enable"));
            }
            else
            {
                await Task.Run(() => optpro.RedEdit_GameMode("disable"));
            }

            Dispatcher.Invoke(() =>
            {
                // The refresh is not awaited, so IsEnabled becomes true before the refreshed state
                // and cache are written. The refresh still waits its turn on the semaphore.
                UpdateOptimizeGameModeLook();
                OptimizeGameMode.IsEnabled = true;
            });
        }
    }
}
