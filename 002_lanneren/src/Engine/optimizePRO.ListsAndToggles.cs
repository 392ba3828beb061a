/*
 * Exposes the running PRO session's state to the UI, forwards session history and voice cues, and
 * sets up the optimizer's per-session collections. It also builds text reports of running
 * processes and runs the optimizer switches one at a time. ApplyOptionLive chains each switch key
 * onto a single task tail under a lock. ApplyOptionLiveCoreAsync then maps the key to a helper
 * call on the thread pool, skipping many keys while the app's fsopt flag is set. The process
 * reports take a snapshot of processes at Normal priority. Two of them may rewrite affinity and
 * priority in the snapshot rows, and they format the rows as comma-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using H.NotifyIcon.Core;
using H.NotifyIcon;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;
using lanneren.Services.Interface;
using lanneren.Services.Bench;

namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>True while a PRO session is running.</summary>
        public bool SessionActive => optimizeSTATUS;

        /// <summary>When <see cref="SessionActive"/> began (UTC). <see cref="DateTime.MinValue"/> when idle.</summary>
        public DateTime SessionSinceUtc => _sessionSinceUtc;

        /// <summary>Name of the currently-detected fullscreen game process, or empty. Used by the banner.</summary>
        public string SessionGameName {
            // Returns empty whenever no session is active, and also when the process lookup fails
            // for any reason.
            get {
                if (!optimizeSTATUS) return string.Empty;
                try
                {
                    // LastKnownFullScrenApp takes precedence whenever it is non-empty;
                    // FullScreenApp is read only as the fallback.
                    string pid = !string.IsNullOrEmpty(LastKnownFullScrenApp)
                        ? LastKnownFullScrenApp
                        : FullScreenApp;
                    // A null process from GetProcessById becomes an empty name, and the catch
                    // below turns any exception from the lookup into an empty name as well.
                    return GetProcessById(pid)?.ProcessName ?? string.Empty;
                }
                catch { return string.Empty; }
            }
        }

        // ── Pro session history (bridge → lanneren.Engine.Session.ProSessionHistory) ──

        private void ProHistoryRetarget()
        {
            // Passes the current game name, which is empty when no session is active. Every
            // exception is swallowed, so history bookkeeping cannot break the caller.
            try { lanneren.Engine.Session.ProSessionHistory.Retarget(SessionGameName); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns a Clone() of the current test metrics, or null when there are none or when any
        /// step throws.
        /// </summary>
        private ProSessionTestMetrics? ProHistorySnapshot()
        {
            try
            {
                // The capture runs first so that the metrics read on the next line include it.
                CaptureTestMetricsAfterEnter();
                var m = GetTestSessionMetrics();
                return m?.Clone();
            }
            catch { return null; }
        }

        /// <summary>
        /// Hands the snapshot to the history store as given, including null when ProHistorySnapshot
        /// failed; exceptions are swallowed.
        /// </summary>
        private static void ProHistoryEnd(ProSessionTestMetrics? metrics)
        {
            try { lanneren.Engine.Session.ProSessionHistory.End(metrics); }
            catch (Exception) { }
        }

        /// <summary>
        /// Speaks a cue only when the current application is App with ProDetectVoice enabled, and
        /// neither ProSeekRunner nor BenchController is running. Any exception is swallowed.
        /// </summary>
        private static void ProSessionVoice(string cue)
        {
            try
            {
                // The 'as' cast yields null when Application.Current is not App, which ends the
                // method on the next line.
                var host = Application.Current as App;
                if (host == null || !host.ProDetectVoice) return;
                if (ProSeekRunner.IsRunning || BenchController.Running) return;
                FpsMeasureVoice.ProCue(cue);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Queues ShowMinimizeMask on UiDispatcher and returns without waiting for it to run.
        /// </summary>
        private void ShowMinimizeMaskLive() => UiDispatcher.BeginInvoke(() => ShowMinimizeMask());

        /// <summary>
        /// Reads the folder and the delay settings from App, so Application.Current must already be
        /// an App; otherwise the casts throw InvalidCastException.
        /// </summary>
        public optimizePRO()
        {
            mainfolderofapp = ((App)Application.Current).mainfolderofapp;
            LastKnownFullScrenApp = string.Empty;
            FullScreenApp = string.Empty;
            // All four fullscreen-app switches start enabled.
            FullScreenAppONOFFkill_relaunch_ask = true;
            FullScreenAppONOFFapi_suspend = true;
            FullScreenAppONOFFapi_kill = true;
            FullScreenAppONOFFapi_exclude = true;
            // Fixed arrays of 100 slots each; every slot starts as null.
            excludespro = new string[100];
            processtokill = new string[100];
            processtokillreenable = new string[100];
            processtosuspend = new string[100];
            // The session sets and the relaunch dictionary compare names without regard to case,
            // so "Game.exe" and "game.exe" count as one entry.
            _suspendedThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _userKilledThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _killedThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _catalogRelaunchCommand = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _deferredRelaunch = new List<KillRelaunchPending>();
            // Lock objects are created once per instance here. The queue lock must exist before
            // the first ApplyOptionLive call.
            _killRelaunchSync = new object();
            _testMetrics = new ProSessionTestMetrics();
            delayInterval = ((App)Application.Current).delay_time_ms;
            idleInterval = ((App)Application.Current).delay_idle_time_ms;
            _proSessionQueueSync = new object();
            // The tail starts out completed, so the first queued switch runs at once.
            _proSessionQueueTail = Task.CompletedTask;
            lastActiveWindowHandle = IntPtr.Zero;
            _affinityBgHardPids = new HashSet<int>();
            // -1 stands for "no game process", since real process ids are never negative.
            _affinityGameHardPid = -1;
            _sessionSinceUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Spins on the calling thread, re-reading isTaskRunning, until it reads false. It returns
        /// at once if the flag is already false.
        /// </summary>
        private void WaitWhileTaskRunning()
        {
            do
            {
            } while (isTaskRunning);
        }

        /// <summary>
        /// Passes a snapshot of the user's suspend list to the list-taking overload of
        /// ReduceRAMUsageOfBackgroundProcesses.
        /// </summary>
        private Task ReduceRamUsageWithSuspendList() => ReduceRAMUsageOfBackgroundProcesses(SnapshotUserSuspendList());

        /// <summary>Snapshot of one process for the process list reports.</summary>
        private sealed class ProcessListRow
        {
            public string ProcessName { get; set; }
            public int Id { get; set; }
            public ProcessPriorityClass PriorityClass { get; set; }
            /// <summary>
            /// An affinity bit mask stored as IntPtr; the reports cast it to int when printing, so
            /// a mask of 1 prints as "1".
            /// </summary>
            public IntPtr ProcessorAffinity { get; set; }
            public string FileDescription { get; set; }
        }

        /// <summary>
        /// Builds a report with one line per kept process, in the form
        /// "name,affinity,/PRIORITY,description". Nothing is awaited, so the work runs
        /// synchronously before the task is returned. The affinity and priority changes below
        /// change only the snapshot rows, and no running process is altered here.
        /// </summary>
        public async Task<string> GetAllProcessListForAffinityOLDAsync()
        {
            Process[] runningProcesses = Process.GetProcesses();
            List<ProcessListRow> allProcessList = new List<ProcessListRow>();
            foreach (Process allProcess in runningProcesses)
            {
                // Reading PriorityClass or MainModule can throw, for example for processes the
                // caller may not open. Such processes are logged to the console and left out of
                // the report.
                try
                {
                    // Only processes at Normal priority are kept, so every row starts as Normal.
                    if (allProcess.PriorityClass != ProcessPriorityClass.Normal)
                        continue;

                    string filedescription = allProcess.MainModule.FileVersionInfo.FileDescription;
                    allProcessList.Add(new ProcessListRow()
                    {
                        ProcessName = allProcess.ProcessName,
                        Id = allProcess.Id,
                        PriorityClass = allProcess.PriorityClass,
                        ProcessorAffinity = allProcess.ProcessorAffinity,
                        FileDescription = filedescription
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("--------------------------" + ex.Message);
                }
            }

            // With 16 logical processors, count = (16 - 2) / 2 = 7. Since 7 >= 2 and (7 - 2) & 8 =
            // 0, the reassignment below runs. With 4 processors count = 1, and the rows keep their
            // read values.
            int count = (Environment.ProcessorCount - 2) / 2;
            // With 24 logical processors, count = 11 and (11 - 2) & 8 = 8, so the rewrite is
            // skipped. With 8 processors, count = 3 and 1 & 8 = 0, so it runs.
            if (count >= 2 && ((count - 2) & 8) == 0)
            {
                // The names are compared against the lower-cased process name, so the list's
                // entries are expected in lower case.
                var collection = ImportantProcesses.Names();
                foreach (ProcessListRow item in allProcessList)
                {
                    // string.Contains is ordinal and case-sensitive here. A row for msedge gets
                    // affinity 1 but keeps its priority.
                    if (item.ProcessName.Contains("msedge"))
                    {
                        item.ProcessorAffinity = (IntPtr)1;
                    }
                    else if (item.ProcessName.Contains("firefox") || item.ProcessName.Contains("thunder") ||
                             item.ProcessName.Contains("chrome"))
                    {
                        item.ProcessorAffinity = (IntPtr)1;
                        // Every row was filtered to Normal, so the priority test always passes
                        // here, and only the ImportantProcesses check decides whether the row
                        // drops to BelowNormal.
                        if ((item.PriorityClass == ProcessPriorityClass.Normal ||
                             item.PriorityClass == ProcessPriorityClass.AboveNormal ||
                             item.PriorityClass == ProcessPriorityClass.High ||
                             item.PriorityClass == ProcessPriorityClass.RealTime) && 
                             collection.Contains(item.ProcessName.ToLower()) == false)
                            item.PriorityClass = ProcessPriorityClass.BelowNormal;
                    }
                    else if ((item.PriorityClass == ProcessPriorityClass.Normal ||
                              item.PriorityClass == ProcessPriorityClass.AboveNormal ||
                              item.PriorityClass == ProcessPriorityClass.High ||
                              item.PriorityClass == ProcessPriorityClass.RealTime) &&
                              collection.Contains(item.ProcessName.ToLower()) == false)
                    {
                        // Rows outside the important list are pinned to mask 1, meaning CPU 0
                        // only, and lowered to BelowNormal.
                        item.ProcessorAffinity = (IntPtr)1;
                        item.PriorityClass = ProcessPriorityClass.BelowNormal;
                    }
                }
            }

            // rowIndex puts a newline in front of every row except the first, so the report has no
            // leading or trailing newline.
            int rowIndex = 0;
            string report = string.Empty;
            foreach (ProcessListRow row in allProcessList)
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(row.ProcessName);
                stringBuilder.Append(",");
                stringBuilder.Append((int)(row.ProcessorAffinity));
                stringBuilder.Append(",");
                switch (row.PriorityClass)
                {
                    case ProcessPriorityClass.High:
                        stringBuilder.Append("/HIGH");
                        break;
                    case ProcessPriorityClass.AboveNormal:
                        stringBuilder.Append("/ABOVENORMAL");
                        break;
                    case ProcessPriorityClass.Normal:
                        stringBuilder.Append("/NORMAL");
                        break;
                    case ProcessPriorityClass.BelowNormal:
                        stringBuilder.Append("/BELOWNORMAL");
                        break;
                    case ProcessPriorityClass.Idle:
                        stringBuilder.Append("/IDLE");
                        break;
                    case ProcessPriorityClass.RealTime:
                        stringBuilder.Append("/REALTIME");
                        break;
                    default:
                        // Every defined ProcessPriorityClass value has a case above, so this is
                        // reached only for an undefined value. The exception is not caught and
                        // ends in the returned task.
                        throw new ArgumentOutOfRangeException();
                }

                stringBuilder.Append(",");
                stringBuilder.Append(row.FileDescription);
                if (rowIndex > 0)
                {
                    stringBuilder.Insert(0, Environment.NewLine);
                }

                // Rows are joined by repeated string concatenation; an empty process list yields
                // an empty string.
                report += stringBuilder.ToString();
                rowIndex++;
            }

            return report;
        }

        /// <summary>
        /// Builds a name set from the last saved RAM catalog text; with an empty catalog the answer
        /// is always false.
        /// </summary>
        public bool IsOnRamCatalog(string processName)
        {
            HashSet<string> names = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(names, ProProcessListUi.ParseNames(GetApiCatalogRamLast()));
            // ProcessSkipLists.IsSkipped decides the match rules; this method only guards against
            // an empty set.
            if (names.Count > 0) return ProcessSkipLists.IsSkipped(names, processName);
            return false;
        }

        /// <summary>
        /// Checks run in order. Missing settings or KernelTimer off give false even in a forced
        /// test session. Past that, _testForceSession gives true before the skip list is consulted.
        /// </summary>
        public bool ShouldEnableKernelTimerForProcess(string processName)
        {
            ProSettingsSnapshot settings = ProSessionRuntime.CurrentOrApp();
            if (settings == null || !settings.KernelTimer) return false;
            if (_testForceSession) return true;
            if (settings.KernelTimerSkipList && IsProcessInKernelTimerSkipList(processName)) return false;
            return true;
        }

        /// <summary>
        /// Returns the names of Normal-priority processes in session 1, joined by single spaces,
        /// and prints each name to the console. No affinity or priority is changed.
        /// </summary>
        public async Task<string> GetAllProcessListAsync()
        {
            Process[] runningProcesses = Process.GetProcesses();
            List<ProcessListRow> allProcessList = new List<ProcessListRow>();
            foreach (Process allProcess in runningProcesses)
            {
                try
                {
                    // Processes in any session other than 1 are skipped along with those not at
                    // Normal priority, as are processes whose properties throw when read.
                    if (allProcess.PriorityClass != ProcessPriorityClass.Normal || allProcess.SessionId != 1)
                        continue;

                    string filedescription = allProcess.MainModule.FileVersionInfo.FileDescription;
                    allProcessList.Add(new ProcessListRow()
                    {
                        ProcessName = allProcess.ProcessName,
                        Id = allProcess.Id,
                        PriorityClass = allProcess.PriorityClass,
                        ProcessorAffinity = allProcess.ProcessorAffinity,
                        FileDescription = filedescription
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("--------------------------" + ex.Message);
                }
            }

            string text = string.Empty;

            try
            {
                var items = new List<string>();
                foreach (var item in allProcessList)
                {
                    items.Add(item.ProcessName);
                    Console.WriteLine(item.ProcessName);
                }

                // For rows "steam" and "discord" the result is "steam discord". Awaiting
                // Task.FromResult hands the value back at once.
                return await Task.FromResult<string>(string.Join(" ", items));
            }
            catch
            {
                // Any failure while joining the names yields the empty string held in text.
                return await Task.FromResult<string>(text);
            }
        }
        #region FunctionBlocks

        /// <summary>
        /// Retrive full processes list OLD VERSION
        /// </summary>
        /// <returns>All process list with process affinity kernel</returns>
        public async Task<string> GetAllProcessListOLDAsync()
        {
                Process[] runningProcesses = Process.GetProcesses();
                List<ProcessListRow> allProcessList = new List<ProcessListRow>();
                foreach (Process allProcess in runningProcesses)
                {
                    try
                    {
                        // Same filter as GetAllProcessListAsync: Normal priority and session 1
                        // only.
                        if (allProcess.PriorityClass != ProcessPriorityClass.Normal || allProcess.SessionId != 1)
                            continue;

                        string filedescription = allProcess.MainModule.FileVersionInfo.FileDescription;
                        allProcessList.Add(new ProcessListRow()
                        {
                            ProcessName = allProcess.ProcessName,
                            Id = allProcess.Id,
                            PriorityClass = allProcess.PriorityClass,
                            ProcessorAffinity = allProcess.ProcessorAffinity,
                            FileDescription = filedescription
                        });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("--------------------------" + ex.Message);
                    }
                }

                // Same processor-count gate as in GetAllProcessListForAffinityOLDAsync; with 16
                // processors the rewrite runs and with 4 it does not.
                int count = (Environment.ProcessorCount - 2) / 2;
                if (count >= 2 && ((count - 2) & 8) == 0)
                {
                    var collection = ImportantProcesses.Names();
                    foreach (ProcessListRow item in allProcessList)
                    {
                        if (item.ProcessName.Contains("msedge"))
                        {
                            item.ProcessorAffinity = (IntPtr)1;
                        }
                        else if (item.ProcessName.Contains("firefox") || item.ProcessName.Contains("thunder") ||
                                 item.ProcessName.Contains("chrome"))
                        {
                            item.ProcessorAffinity = (IntPtr)1;
                            // In this method, firefox, thunder and chrome rows outside the
                            // important list are set to High, not BelowNormal, so the two report
                            // methods differ for those rows.
                            if ((item.PriorityClass == ProcessPriorityClass.Normal ||
                                 item.PriorityClass == ProcessPriorityClass.AboveNormal ||
                                 item.PriorityClass == ProcessPriorityClass.High ||
                                 item.PriorityClass == ProcessPriorityClass.RealTime) && 
                                 collection.Contains(item.ProcessName.ToLower()) == false)
                                item.PriorityClass = ProcessPriorityClass.High;
                        }
                        else if ((item.PriorityClass == ProcessPriorityClass.Normal ||
                                  item.PriorityClass == ProcessPriorityClass.AboveNormal ||
                                  item.PriorityClass == ProcessPriorityClass.High ||
                                  item.PriorityClass == ProcessPriorityClass.RealTime) && 
                                  collection.Contains(item.ProcessName.ToLower()) == false)
                        {
                            item.ProcessorAffinity = (IntPtr)1;
                            item.PriorityClass = ProcessPriorityClass.BelowNormal;
                        }
                    }
                }

                // The report is formatted exactly as in GetAllProcessListForAffinityOLDAsync, with
                // a newline only between rows.
                int rowIndex = 0;
                string report = string.Empty;
                foreach (ProcessListRow row in allProcessList)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append(row.ProcessName);
                    stringBuilder.Append(",");
                    stringBuilder.Append((int)(row.ProcessorAffinity));
                    stringBuilder.Append(",");
                    switch (row.PriorityClass)
                    {
                        case ProcessPriorityClass.High:
                            stringBuilder.Append("/HIGH");
                            break;
                        case ProcessPriorityClass.AboveNormal:
                            stringBuilder.Append("/ABOVENORMAL");
                            break;
                        case ProcessPriorityClass.Normal:
                            stringBuilder.Append("/NORMAL");
                            break;
                        case ProcessPriorityClass.BelowNormal:
                            stringBuilder.Append("/BELOWNORMAL");
                            break;
                        case ProcessPriorityClass.Idle:
                            stringBuilder.Append("/IDLE");
                            break;
                        case ProcessPriorityClass.RealTime:
                            stringBuilder.Append("/REALTIME");
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    stringBuilder.Append(",");
                    stringBuilder.Append(row.FileDescription);
                    if (rowIndex > 0)
                    {
                        stringBuilder.Insert(0, Environment.NewLine);
                    }

                    report += stringBuilder.ToString();
                    rowIndex++;
                }
                
                
                return report;    
        }


        #endregion
        #region OPTIM_BLOCKS

        /// <summary>
        /// Logs the group number and the fsopt flag, then disables scheduler task group one and
        /// applies registry group one. It returns a fixed tag string. Nothing is awaited, so the
        /// whole body runs synchronously inside the call.
        /// </summary>
        public async Task<string> FixPrivacySettingsOLDAsync(string todo,int part)
        {
            bool auto = ((App)Application.Current).fsopt;

        lanneren.Core.LiveTraceLog.Log("FixPrivacySettingsOLD", "schtasks/reg group=" + part + " auto=" + auto);
        lanneren.Services.Privacy.PrivacySchedulerAndTelemetryTasks.DisableTaskGroupOne();
        lanneren.Services.Privacy.PrivacyOverwatchRegistryTweaks.ApplyGroupOne();

        return "PrivacytelematryApp";
        }

        /// <summary>
        /// DiagTrack / DCp telemetry endpoints in HOSTS (PRO optimize, group=blockhosts).
        /// </summary>
        public async Task<string> BlockTelemetryHostsOLDAsync(string todo,int part)
        {
        // BlockAll returns the count of hosts entries it added. The log pairs that count with a
        // fresh check of whether every entry is now blocked.
        var added = lanneren.Services.TelemetryHostsBlocker.BlockAll();
        lanneren.Core.LiveTraceLog.Log(
            "BlockTelemetryHosts",
            "hosts block group=blockhosts added=" + added + " complete=" + lanneren.Services.TelemetryHostsBlocker.IsFullyBlocked());
        return "TelemetryHosts";
        }

        /// <summary>
        /// Logs the part value and applies interface tweak group one synchronously; the returned
        /// tag is fixed.
        /// </summary>
        public async Task<string> UserInterfaceOLDAsync(string todo,int part)
        {
        lanneren.Core.LiveTraceLog.Log("UserInterfaceOLD", "win-optim tweaks=" + part);
        lanneren.Services.Interface.WindowsInterfaceTweaks.ApplyGroupOne();

        return "VisualfxTransparencyMotion";
        }

        public async Task<string> WindowsUpdateOptiOLDAsync(string todo)
        {
        lanneren.Core.LiveTraceLog.Log("WindowsUpdateOptiOLD", "upd services group=" + todo);
        lanneren.Services.WindowsUpdateOptimization.RunTaskGroup(todo);

        return "UpdService";
        }

        /// <summary>Debloat built-in AppX — packages only, never Program Files win32.</summary>
        public async Task<bool> RemoveUnnecessaryApps(Action<string, int> logAction = null)
        {
            // Progress is reported through the optional callback at level 2; a null callback means
            // nothing is reported.
            logAction?.Invoke("PRO windows-debloat — AppX only, Program Files stays", 2);
            lanneren.Core.LiveTraceLog.Log("RemoveUnnecessaryApps", "windows-debloat");
            lanneren.Services.Debloat.WindowsDebloatService.ApplyWindowsOnlyDebloat(p =>
            {
                // Blank paths are skipped, and only the file-name part of each reported path is
                // passed on.
                if (!string.IsNullOrWhiteSpace(p))
                    logAction?.Invoke(System.IO.Path.GetFileName(p)!, 2);
            });

            return await Task.FromResult(true);
        }

        /// <summary>
        /// Runs the same debloat without any progress callback and always returns true.
        /// </summary>
        public async Task<bool> RemoveUnnecessaryAppsOLDAsync( int part)
        {
            lanneren.Core.LiveTraceLog.Log("RemoveUnnecessaryAppsOLD", "legacy delegate to windows-debloat");
            lanneren.Services.Debloat.WindowsDebloatService.ApplyWindowsOnlyDebloat();

            return await Task.FromResult(true);

        }


        public async Task<string> Regedit_LowerRamUsageAsync(string todo)
        {
            return "";
        }

        #endregion



        #region LIVE_TOGGLES

        /// <summary>
        /// Apply one optimizer switch immediately. Runs on the same queue as
        /// Pre/Post session actions so the UI thread stays free and switches
        /// stay in click order.
        /// </summary>
        public void ApplyOptionLive(string key)
        {
            // Null or empty keys are dropped before anything is queued.
            if (string.IsNullOrEmpty(key)) return;

            // The lock makes reading and replacing the tail one step. Without it, two callers
            // could chain onto the same tail and run at the same time.
            lock (_proSessionQueueSync)
            {
                // ContinueWith with default options runs even when the previous step faulted or
                // was cancelled. Unwrap makes the new tail finish only when the async core
                // finishes, not when it starts.
                _proSessionQueueTail = _proSessionQueueTail
                    .ContinueWith(_ => ApplyOptionLiveCoreAsync(key), TaskScheduler.Default)
                    .Unwrap();
            }
        }

        /// <summary>
        /// Keys not listed in the switch do nothing. Exceptions are caught and reported, so the
        /// queued task still completes normally.
        /// </summary>
        private async Task ApplyOptionLiveCoreAsync(string key)
        {
            try
            {
                var app = (App)Application.Current;
                switch (key)
                {
                    case "PreProbesMain":
                        // Task.Run with a Task-returning lambda uses the unwrapping overload, so
                        // the await lasts until ProbesMain has returned.
                        await Task.Run(() =>
                        {
                            ProbesService.ProbesMain();
                            return Task.CompletedTask;
                        });
                        break;
                    case "PreCheckExeVauIm":
                        await Task.Run(() =>
                        {
                            ProbesService.CutTheCheck();
                            return Task.CompletedTask;
                        });
                        break;
                    case "HiddenApp":
                        await Task.Run(() => InvisibleApp());
                        break;
                    case "KillExplorer":
                        await Task.Run(async () => { await KillExplorerInstance_OLD(true); });
                        break;
                    case "ExpandPhysx":
                        // With fsopt set, this key and every key guarded the same way is skipped
                        // without doing anything.
                        if (app.fsopt) break;
                        await Task.Run(() => { PhysxGpuPinning.Normal(); return Task.CompletedTask; });
                        break;
                    case "ReBarResize":
                        if (app.fsopt) break;
                        await Task.Run(() => { ReBarHelper.Normal(); return Task.CompletedTask; });
                        break;
                    case "AGP":
                        if (app.fsopt) break;
                        await Task.Run(() => { AgpApertureHelper.Normal(); return Task.CompletedTask; });
                        break;
                    case "RAMPRO":
                        if (app.fsopt) break;
                        await Task.Run(() => { RamPerformanceHelper.Normal(); return Task.CompletedTask; });
                        break;
                    case "KernelSchedulerPRO":
                        if (app.fsopt) break;
                        await Task.Run(() => KernelSchedulerHelper.Normal());
                        break;
                    case "ExperimentalPRO":
                        if (app.fsopt) break;
                        await Task.Run(() => { ExperimentalFeaturesHelper.Normal(); return Task.CompletedTask; });
                        break;
                    case "DwmPro":
                        if (app.fsopt) break;
                        await Task.Run(() => DwmTweaks.Normal());
                        break;
                    case "MouseAndPerformancePRO":
                        if (app.fsopt) break;
                        await Task.Run(() => { MouseAndPerformanceHelper.Normal(); return Task.CompletedTask; });
                        break;
                    case "NetworkLatencyPro":
                        if (app.fsopt) break;
                        await Task.Run(() => NetworkLatencyTweaks.Normal());
                        break;
                    // Both keys run the same cleaner. optimize_pro_fc chooses
                    // AgresiveProcessCleanerFC; otherwise the no-argument
                    // ReduceRAMUsageOfBackgroundProcesses runs, not the suspend-list overload.
                    case "AfinityProOnOff":
                    case "api_delimited_BAckground":
                        if (app.optimize_pro_fc)
                            await Task.Run(async () => { await AgresiveProcessCleanerFC(); });
                        else
                            await Task.Run(async () => { await ReduceRAMUsageOfBackgroundProcesses(); });
                        break;
                    case "KernelTimerPROONOFF":
                        await Task.Run(() => TimerResolutionHelper.Normal());
                        break;
                    case "FRAMEWORK":
                        if (app.fsopt) break;
                        await Task.Run(() => NetFxOptimization.Normal());
                        break;
                    case "MMAGENT":
                        if (app.fsopt) break;
                        await Task.Run(() => { Debug.WriteLine(MemoryManagementTweaks.Normal()); return Task.CompletedTask; });
                        break;
                    case "SYSTIMER":
                        if (app.fsopt) break;
                        await Task.Run(() => SystemTimerTweaks.Normal());
                        break;
                    case "UserInterface":
                        if (app.fsopt) break;
                        // The key and the part value 2 appear only in UserInterfaceOLDAsync's
                        // trace log.
                        await Task.Run(() => UserInterfaceOLDAsync(key, 2));
                        break;
                    case "Visualfx":
                        if (app.fsopt) break;
                        await Task.Run(() => { WindowsInterfaceTweaks.RestoreBaseline(); return Task.CompletedTask; });
                        break;
                    // The four process-list switches share the cleaner choice used above for the
                    // affinity keys.
                    case "api_suspend_onpro":
                    case "api_killonpro":
                    case "onlyapi_exclude":
                    case "api_killandreenable":
                        if (app.optimize_pro_fc)
                            await Task.Run(async () => { await AgresiveProcessCleanerFC(); });
                        else
                            await Task.Run(async () => { await ReduceRAMUsageOfBackgroundProcesses(); });
                        break;
                    case "PrivacyTelemetryApp":
                        // The call is not awaited. FixPrivacySettingsOLDAsync has no awaits, so
                        // its work still completes inside the call before Task.Run finishes.
                        await Task.Run(async () => { FixPrivacySettingsOLDAsync("fakerecall", 1); });
                        break;
                    case "TelemetryHosts":
                        // As above, BlockTelemetryHostsOLDAsync runs its hosts update
                        // synchronously inside the call.
                        await Task.Run(async () => { BlockTelemetryHostsOLDAsync("blockhosts", 2); });
                        break;
                    case "RemoveUnnecessaryApps":
                        if (app.fsopt) break;
                        await Task.Run(async () => { await RemoveUnnecessaryApps(); });
                        break;
                    case "wingame":
                        if (!app.fsopt) await Task.Run(() => { });
                        break;
                    case "Updates":
                        await Task.Run(async () => { await WindowsUpdateOptiOLDAsync("updates"); });
                        break;
                    case "OfflineMediaOn":
                        await Task.Run(async () => OfflineMediaService.Normal());
                        break;
                    case "OptimizerDisabled":
                        await Task.Run(() =>
                        {
                            XboxOptimizationService.EnableForTests();
                            return Task.CompletedTask;
                        });
                        break;
                    case "bcdeditOnOff":
                        if (app.fsopt) break;
                        await Task.Run(() => BcdTweaks.ApplyGroupOne());
                        break;
                    // Both keys stop the same services; the silent flag is true only for
                    // "offlineservices_silent".
                    case "offlineservices":
                    case "offlineservices_silent":
                        if (app.fsopt) break;
                        await Task.Run(() =>
                            OfflineServicesInformation.StopRunningServices(
                                key == "offlineservices_silent"));
                        break;
                    case "cached_files_fixer":
                        // Unlike most keys, this one runs only when both fsopt and optimize_tab
                        // are set. PreCheckForTempFolders runs on the queue's thread before the
                        // fixer moves to the thread pool.
                        if (app.fsopt && app.optimize_tab)
                        {
                            PreCheckForTempFolders();
                            await Task.Run(() => { PowerfulTempFixerOLD(); });
                        }
                        break;
                    case "Regeditkeys":
                        if (app.fsopt) break;
                        await Task.Run(() => { Regedit_LowerRamUsageAsync("regeditkeys"); });
                        break;
                    case "Servicesoptim":
                        if (app.fsopt) break;
                        await Task.Run(() => WindowsServicesTweaks.ApplyGroupOne());
                        break;
                    case "AVXDisabler":
                        if (app.fsopt) break;
                        await Task.Run(() => { AvxInstructionTweaks.Normal(); return Task.CompletedTask; });
                        break;
                    case "XboxOptimize":
                        if (app.fsopt) break;
                        await Task.Run(() => XboxOptimizationService.Normal());
                        break;
                    case "SecurityListCheckerSelect":
                        if (app.fsopt) break;
                        await Task.Run(() => SecurityServices.Normal());
                        break;
                }
            }
            catch (Exception ex)
            {
                // The key goes into the failure message so the failing switch can be identified.
                lanneren.Core.CrashProbe.Fail("ApplySettingLive " + key, ex);
            }
        }

        #endregion
    }
}
