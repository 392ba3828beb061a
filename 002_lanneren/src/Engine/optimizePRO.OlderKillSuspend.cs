/*
 * Manages process CPU affinity, priority, kills and suspension tracking for game-boost mode,
 * driven by the user's kill and suspend lists. TWEAKENGINEGame is the main pass. Under a semaphore
 * it detects a full-screen app, then either resets affinity to all cores, or applies a boosted
 * core list and lowers other processes to BelowNormal priority. Affinity passes first gather PIDs,
 * then reopen each one by PID in parallel waves of AffinityBatchSize tasks. Kills record the name
 * and PID before terminating, so relaunch checks see them. Suspended names go into a shared,
 * locked set that ReleaseTrackedSuspends drains and resumes.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using lanneren.Core.Compat;
using lanneren.Core.ProcessManagement;
using lanneren.Engine.Cpu;
using lanneren.Engine.Management;
using lanneren.Services;
using System.Diagnostics;

namespace lanneren.Engine;

public partial class optimizePRO
{
    // ========================================================================
    // METODI CLEANING, KILL E SUSPEND
    // ========================================================================
    public async Task RestoreAffinityMasksAsync()
    {
        // The skip set is built from the user's suspend and kill lists. explicitNames re-admits
        // those same names below, so user-listed processes get their masks reset as well.
        HashSet<string> skip = BuildProtectedProcessSkipSet();
        HashSet<string> explicitNames = new(processtokill ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (string n in processtosuspend ?? Array.Empty<string>())
            explicitNames.Add(n);

        // ProcessName and Id can throw for a process that exits during enumeration. Such entries
        // are dropped (false, or -1 filtered by id > 0), and duplicates are removed.
        List<int> pids = Process.GetProcesses()
            .Where(p =>
            {
                try
                {
                    return !skip.Contains(p.ProcessName) || explicitNames.Contains(p.ProcessName);
                }
                catch
                {
                    return false;
                }
            })
            .Select(p =>
            {
                try
                {
                    return p.Id;
                }
                catch
                {
                    return -1;
                }
            })
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        int cpuCount = Environment.ProcessorCount;
        // One bit per logical processor: with 8 processors, (1 << 8) - 1 = 0xFF, allowing cores 0
        // to 7.
        IntPtr fullMask = (IntPtr)((1L << cpuCount) - 1);

        // Each wave of up to AffinityBatchSize tasks is awaited before the next starts. N PIDs
        // therefore run in ceil(N / AffinityBatchSize) waves, and concurrency stays bounded.
        for (int i = 0; i < pids.Count; i += AffinityBatchSize)
        {
            List<Task> wave = pids.Skip(i).Take(AffinityBatchSize)
                .Select(pid => Task.Run(() =>
                {
                    try
                    {
                        // Reopened by PID because the enumerated objects are not kept; a PID that
                        // has exited throws and is skipped.
                        using var p = Process.GetProcessById(pid);
                        SetProcessAffinityMask(p.Handle, fullMask);
                    }
                    catch
                    {
                        // Ignore: process ended or access denied mid-pass.
                    }
                })).ToList();
            await Task.WhenAll(wave);
        }
    }

    public async Task ApplyAffinityMasksAsync(OptimizePC config, string allowedCoresStr = null)
    {
        IntPtr backgroundMask;
        IntPtr gameMask;

        // A non-blank core list overrides the config and gives games and background processes the
        // same mask.
        if (!string.IsNullOrWhiteSpace(allowedCoresStr))
        {
            backgroundMask = (IntPtr)BuildAffinityMaskFromCoreList(allowedCoresStr);
            gameMask = backgroundMask;
        }
        else
        {
            backgroundMask = (IntPtr)BuildAffinityMaskFromCoreList(config.GetBackgroundCoresString());
            gameMask = (IntPtr)BuildAffinityMaskFromCoreList(config.GetGameCoresString());
        }

        // Unlike the restore pass, nothing in the skip set is re-admitted, so protected and
        // user-listed processes keep their current masks.
        HashSet<string> skip = BuildProtectedProcessSkipSet();
        List<int> pids = Process.GetProcesses()
            .Where(p =>
            {
                try
                {
                    return !skip.Contains(p.ProcessName);
                }
                catch
                {
                    return false;
                }
            })
            .Select(p =>
            {
                try
                {
                    return p.Id;
                }
                catch
                {
                    return -1;
                }
            })
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        for (int i = 0; i < pids.Count; i += AffinityBatchSize)
        {
            List<Task> wave = pids.Skip(i).Take(AffinityBatchSize)
                .Select(pid => Task.Run(() =>
                {
                    try
                    {
                        using var p = Process.GetProcessById(pid);
                        string pName = p.ProcessName;

                        // The game mask applies only when GameBooster is on and the name is
                        // recognised as a game; everything else gets the background mask.
                        IntPtr chosen = config.GameBooster
                                        && config.IsGameProcessName(pName)
                            ? gameMask
                            : backgroundMask;

                        SetProcessAffinityMask(p.Handle, chosen);
                    }
                    catch
                    {
                        // Ignore: process ended or access denied mid-pass.
                    }
                })).ToList();
            await Task.WhenAll(wave);
        }
    }

    /// <summary>
    /// Serialises TWEAKENGINEGame runs so two passes never change affinity and priority at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _specialHandlerLock = new SemaphoreSlim(1, 1);

    public async Task TWEAKENGINEGame()
    {
        // Released in the finally below, including on the early return after a restore.
        await _specialHandlerLock.WaitAsync();
        try
        {
            // 1. ANALISI E CATEGORIZZAZIONE HARDWARE
            bool isExplorerActive = Process.GetProcessesByName("explorer").Length > 0;
            // With no explorer process the shell is treated as gone: detection is skipped,
            // FullScreenApp keeps its previous value, and the boosted masks are applied anyway.
            bool isEmergencyMode = !isExplorerActive;

            if (!isEmergencyMode)
            {
                FullScreenApp = FullScreenDetectionEngine.Detect();
                // Prevent a spurious `portal.exe`/`explorer.exe` report from being latched as the
                // "last known" game, which would cause the monitor to restore process limits after
                // the user has long since left the game.
                if (!string.IsNullOrWhiteSpace(FullScreenApp)
                    && !ProcessSkipLists.IsNeverSuspend(FullScreenApp))
                {
                    LastKnownFullScrenApp = FullScreenApp;
                }
            }

            // 2. VERIFICA E RIPRISTINO AFFINITÀ (FONDAMENTALE PER 13600K)
            if (isExplorerActive && string.IsNullOrWhiteSpace(FullScreenApp))
            {
                // Normal desktop with no full-screen app: every eligible process gets all cores
                // back, and the pass ends without touching priorities.
                await RestoreAffinityMasksAsync();
                return;
            }

            if (isEmergencyMode || !string.IsNullOrWhiteSpace(FullScreenApp))
            {
                // Reached only in emergency mode or with a full-screen app. If the boosted list is
                // blank, a fresh OptimizePC supplies the background and game core strings.
                await ApplyAffinityMasksAsync(new OptimizePC(), GetBoostedAffinityCoreList());
            }

            // 3. PRIORITY BOOST PROFESSIONALE
            Process[] allProcesses = Process.GetProcesses();
            // Every process other than the detected full-screen app and never-suspend names is
            // lowered to BelowNormal. Processes that exit or deny access are skipped, and each
            // Process is disposed.
            for (int i = 0; i < allProcesses.Length; i++)
            {
                Process process = allProcesses[i];
                try
                {
                    string procName = process.ProcessName;
                    bool isForeground = false;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(FullScreenApp)
                            && string.Equals(procName, FullScreenApp, StringComparison.OrdinalIgnoreCase))
                            isForeground = true;
                    }
                    catch { }

                    if (!isForeground && !ProcessSkipLists.IsNeverSuspend(procName))
                        process.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                catch { }
                finally { process.Dispose(); }
            }
        }
        finally
        {
            _specialHandlerLock.Release();
        }
    }

    public async Task RestoreAffinityMasks()
    {
        await RestoreAffinityMasksAsync();
    }

    // ========================================================================
    // API PER SuspendMonitorService (GAME BOOSTER DINAMICO)
    // ========================================================================
    public HashSet<string> BuildProtectedProcessSkipSet()
    {
        // Suspend entries come first, then kill entries; a null list counts as empty.
        return ProcessSkipLists.CreateComparer(
            (processtosuspend ?? Array.Empty<string>())
            .Concat(processtokill ?? Array.Empty<string>()));
    }

    public bool ApplyAffinityMasks(OptimizePC config, string allowedCoresStr = null)
    {
        // Blocks the calling thread until every wave finishes. Exceptions from the async pass
        // propagate; otherwise the result is always true.
        ApplyAffinityMasksAsync(config, allowedCoresStr).GetAwaiter().GetResult();
        return true;
    }

    public void TrackSuspended(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return;
        // Never-suspend names are not recorded here. The lock guards the set that
        // ReleaseTrackedSuspends also drains.
        if (!ProcessSkipLists.IsNeverSuspend(processName))
            lock (SuspendedBy.SuspendedPrograms)
                SuspendedBy.SuspendedPrograms.Add(processName);
    }

    public bool IsUserKilledThisSession(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return false;
        // Reads under _killRelaunchSync, the same lock KillNamedIfRunning holds while adding
        // names.
        lock (_killRelaunchSync)
            return _userKilledThisSession.Contains(processName);
    }

    public bool ShouldSkipAutomaticRelaunch(string processName, int processId)
    {
        // A relaunch is skipped if the user killed this name this session, or if CleanMem recorded
        // a recent manual kill for this name and PID.
        return IsUserKilledThisSession(processName) || CleanMem.WasKilledManuallyRecently(processName, processId);
    }

    public string[] SnapshotUserKillList()
    {
        // Copies the list under the lock, so callers get an array that later changes to the list
        // do not affect.
        lock (_killRelaunchSync)
            return processtokill?.ToArray() ?? Array.Empty<string>();
    }

    public string[] SnapshotUserSuspendList()
    {
        lock (_killRelaunchSync)
            return processtosuspend?.ToArray() ?? Array.Empty<string>();
    }

    public bool IsInUserSuspendList(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return false;
        lock (_killRelaunchSync)
        {
            if (processtosuspend == null)
                return false;
            foreach (string entry in processtosuspend)
            {
                if (string.IsNullOrWhiteSpace(entry))
                    continue;
                if (string.Equals(entry, processName, StringComparison.OrdinalIgnoreCase))
                    return true;
                // Falls back to comparing names without extensions: entry "Game.exe" and process
                // "game" reduce to "Game" and "game", which match ignoring case.
                string entryBase = Path.GetFileNameWithoutExtension(entry.Trim());
                string candidateBase = Path.GetFileNameWithoutExtension(processName);
                if (!string.IsNullOrWhiteSpace(entryBase)
                    && !string.IsNullOrWhiteSpace(candidateBase)
                    && string.Equals(entryBase, candidateBase, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    public bool KillNamedIfRunning(string rawEntry, HashSet<string> protectedSkip, OptimizePC config)
    {
        if (string.IsNullOrWhiteSpace(rawEntry))
            return false;
        // Looks up by the normalised name first. If nothing runs under it, every process is
        // scanned for that name or for the entry's file name without extension; for example,
        // "tools\foo.exe" yields "foo".
        string baseName = ProcessSkipLists.NormalizeName(rawEntry);
        Process[] targets = Process.GetProcessesByName(baseName);
        if (targets.Length == 0)
        {
            string want = Path.GetFileNameWithoutExtension(rawEntry.Trim());
            if (!string.IsNullOrWhiteSpace(want))
                targets = Process.GetProcesses()
                    .Where(p =>
                    {
                        try
                        {
                            string pname = p.ProcessName;
                            return !string.IsNullOrWhiteSpace(pname)
                                   && (string.Equals(pname, baseName, StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(pname, want, StringComparison.OrdinalIgnoreCase));
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .ToArray();
        }

        if (targets.Length == 0)
            return false;
        bool  killedAny       = false;
        int   killedExplorer  = 0;
        // Per-process failures such as an exited process or denied access are ignored. Each
        // Process is disposed in finally, including after continue.
        foreach (Process p in targets)
        {
            try
            {
                string pn = p.ProcessName;
                if (string.IsNullOrWhiteSpace(pn))
                    continue;
                // explorer is killed even when it is in protectedSkip. It is registered with
                // CleanMem but not added to _userKilledThisSession.
                if (string.Equals(pn, "explorer", StringComparison.OrdinalIgnoreCase))
                {
                    // Track the kill BEFORE Kill() so the ProcessTrackingService
                    // (which reads GetWorkspaceRestorePending) sees `userKilled=true`
                    // on the termination event and suppresses the auto-relaunch.
                    CleanMem.RegisterManualKill(p.Id, pn);
                    p.Kill();
                    killedAny = true;
                    killedExplorer++;
                    continue;
                }

                // Protected names are left running. Other targets are recorded for the session
                // under the lock before the kill, so relaunch checks see them at once.
                if (protectedSkip.Contains(pn))
                    continue;
                lock (_killRelaunchSync)
                    _userKilledThisSession.Add(pn);
                // Track the kill BEFORE Kill() so the relaunch gate engages immediately.
                CleanMem.RegisterManualKill(p.Id, pn);
                p.Kill();
                killedAny = true;
            }
            catch
            {
                // Ignore: process ended or access denied mid-pass.
            }
            finally
            {
                p.Dispose();
            }
        }

        // If the user killed any busy `explorer.exe` instance, cancel any pending workspace
        // restore: the shell is going away deliberately, so we must not reboot the taskbar.
        if (killedExplorer > 0)
        {
            ExplorerShell.CancelWorkspaceRestorePending();
        }

        // True if at least one matching process was sent Kill, explorer included.
        return killedAny;
    }

    public void ReleaseTrackedSuspends()
    {
        List<string> snapshot;
        // Swaps the set out under the lock, then resumes outside it so slow resumes do not block
        // TrackSuspended. Names tracked meanwhile wait for the next call.
        lock (SuspendedBy.SuspendedPrograms)
        {
            snapshot = SuspendedBy.SuspendedPrograms.ToList();
            SuspendedBy.SuspendedPrograms.Clear();
        }

        foreach (string name in snapshot)
        {
            try
            {
                // Names are already cleared, so a failed resume is not retried later.
                ProcessSuspender.ResumeProcess(name);
            }
            catch
            {
                // Ignore: process ended or access denied mid-pass.
            }
        }
    }

    public void CancelExplorerRestore()
    {
        CancelExplorerRestoreCore();
    }

    public bool KillNamedIfRunning(string rawEntry, HashSet<string> protectedSkip)
    {
        // Uses a new default OptimizePC as the config.
        return KillNamedIfRunning(rawEntry, protectedSkip, new OptimizePC());
    }
}
