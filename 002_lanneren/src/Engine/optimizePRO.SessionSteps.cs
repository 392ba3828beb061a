/*
 * Runs the per-session steps of a game optimization pass: pinning process CPU affinity to
 * configured core sets, running a cleaner loop until cancelled, switching a high-precision timer
 * on or off, freeing RAM, and undoing affinity changes and suspensions. The affinity step reads
 * core lists from stored JSON, turns them into bitmasks and walks every process outside a skip
 * set, passing each to ApplyAffinityToProcess, which records hard-masked pids in shared fields.
 * _affinityTouchedThisSession links the apply and restore paths: when both masks cover all cores,
 * an earlier apply is undone rather than repeated. Errors are swallowed throughout, so a failing
 * step does not stop the session.
 */
#nullable disable

using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine.Elements;
using lanneren.Engine.Management;
using lanneren.Services;
namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>
        /// Applies CPU affinity masks to the running processes.
        /// </summary>
        private async Task InitializeProOptimizationsAsync(string activeProcessId)
        {
            try
            {
                int cores = Environment.ProcessorCount;
                // A non-numeric id returns before any process is touched.
                if (!int.TryParse(activeProcessId, out var currentPid)) return;
                // For 8 cores this gives (1 << 8) - 1 = 255. At 64 or more cores a shift by the
                // core count would not give all bits, so -1 (every bit set) is used instead.
                long fullMask = cores >= 64 ? -1L : ((1L << cores) - 1);

                // Load user-configured core assignments; fall back to sane defaults.
                string coreSettingsJson = UserDataVault.ReadCpuCoresJson();
                // Both lists default to every core, so missing or unusable settings produce full
                // masks and take the early-return path below.
                var backgroundCores = Enumerable.Range(0, cores).ToList();
                var gameCores       = Enumerable.Range(0, cores).ToList();

                if (!string.IsNullOrWhiteSpace(coreSettingsJson))
                {
                    try
                    {
                        var settings = System.Text.Json.JsonSerializer.Deserialize<CpuCoreSettings>(coreSettingsJson);
                        if (settings != null)
                        {
                            // Each list falls back to its default on its own when it is null or
                            // empty.
                            if (settings.BackgroundCores?.Count > 0) backgroundCores = settings.BackgroundCores;
                            if (settings.GameCores?.Count > 0)       gameCores      = settings.GameCores;
                        }
                    }
                    catch { /* corrupted settings — use defaults */ }
                }

                // Each core number sets one bit: cores {0, 2, 3} give 1 | 4 | 8 = 13.
                nint backgroundMask = (nint)backgroundCores.Aggregate(0L, (mask, core) => mask | (1L << core));
                nint gameMask       = (nint)gameCores.Aggregate(0L, (mask, core) => mask | (1L << core));
                bool backgroundIsFullMask = backgroundMask == fullMask;
                bool gameIsFullMask       = gameMask == fullMask;

                // When both masks cover all cores there is nothing to pin.
                if (backgroundIsFullMask && gameIsFullMask)
                {
                    // If Affinity was previously applied using Hard masks, we must restore them
                    // because turning off Pro Mode just now shouldn't leave the OS crippled.
                    if (_affinityTouchedThisSession)
                    {
                        await RestoreAffinityMasksAsync().ConfigureAwait(false);
                    }
                    return;
                }

                _testMetrics.AffinityApplied = true;
                _testMetrics.GameCores = gameCores.OrderBy(c => c).ToList();
                _testMetrics.BackgroundCores = backgroundCores.OrderBy(c => c).ToList();

                var processesToOptimize = BuildAffinityApplySkipSet();

                Process[] allProcesses;
                try { allProcesses = Process.GetProcesses(); }
                catch { return; }

                bool cpuSetsSupported = ProCpuSets.Supported;
                int appliedCount = 0;

                foreach (var process in allProcesses)
                {
                    try
                    {
                        // This skips the lowest pids, which on Windows include the Idle (0) and
                        // System (4) processes.
                        if (process.Id <= 4) continue;
                        string procName;
                        // ProcessName can throw, for example when the process has exited, so such
                        // entries are skipped.
                        try { procName = process.ProcessName.ToLowerInvariant(); }
                        catch { continue; }

                        if (ProcessSkipLists.IsSkipped(processesToOptimize, procName)) continue;

                        // The process whose id matches currentPid is treated as the game. The
                        // shared pid fields are updated so a later restore knows which processes
                        // got hard masks.
                        if (ApplyAffinityToProcess(
                                process.Id, process.Id == currentPid,
                                gameIsFullMask, backgroundIsFullMask,
                                gameMask, backgroundMask, (nint)fullMask,
                                backgroundCores, cpuSetsSupported,
                                _affinityBgHardPids, ref _affinityGameHardPid))
                        {
                            _affinityTouchedThisSession = true;
                            appliedCount++;
                            _testMetrics.AffinityProcessesTouched = appliedCount;
                            // After every AffinityBatchSize successful applies, the loop pauses
                            // for AffinityYieldMs.
                            if (appliedCount % AffinityBatchSize == 0)
                                await Task.Delay(AffinityYieldMs).ConfigureAwait(false);
                        }
                    }
                    catch { }
                    finally
                    {
                        // Every Process handle from GetProcesses is disposed, whether it was
                        // skipped, applied or failed.
                        process.Dispose();
                    }
                }
            }
            catch { }
        }

        private async Task RunAggressiveCleanerLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Other exceptions are ignored and the loop continues. Cancellation during the
                    // delay throws OperationCanceledException, which ends the loop.
                    AgresiveProcessCleaner(token);
                    await Task.Delay(CurrentLoopDelayMs(), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                }
            }
            // This is cleared only once the loop has exited.
            isTaskRunning = false;
        }

        private static async Task DisableKernelTimerAsync()
        {
            try
            {
                ((App)Application.Current)._timerService.DisableHighPrecision();
            }
            catch (Exception)
            {
            }
            // The method has no asynchronous work and completes synchronously.
            await Task.CompletedTask;
        }

        private async Task EnableKernelTimerAsync()
        {
            // The timer is enabled only when ShouldEnableKernelTimerForProcess accepts the
            // session's game name.
            if (!ShouldEnableKernelTimerForProcess(SessionGameName)) return;
            try
            {
                ((App)Application.Current)._timerService.EnableHighPrecision();
                // The session stats' Timer tile when high precision went on.
                _testMetrics.KernelTimer = ((App)Application.Current)._timerService.IsActive;
            }
            catch (Exception)
            {
            }
            await Task.CompletedTask;
        }

        private async Task CleanRamAsync(string[] userProcesses)
        {
            // The skip list built from userProcesses is what RamCleaner.Clean is given.
            await RamCleaner.Clean(BuildRamCleanSkipList(userProcesses)).ConfigureAwait(false);
        }

        private async Task RestoreAffinityAsync()
        {
            await RestoreAffinityMasksAsync().ConfigureAwait(false);
        }

        private async Task ResumeSuspendedProcessesAsync()
        {
            // Resuming runs on the thread pool. The session's suspended list is cleared only after
            // ResumeAllTracked returns.
            await Task.Run(() => ProcessSuspender.ResumeAllTracked()).ConfigureAwait(false);
            _suspendedThisSession.Clear();
        }
    }
}
