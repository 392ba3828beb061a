/*
 * Runs one RAM cleaning pass at a time, started by hand, from the tray or by a schedule, and only
 * when the current application is an App with Pro catalog access. A shared _running flag is
 * claimed with a compare-exchange and released in a finally, so any call made while a pass is
 * running returns at once. A hand-started pass shows a progress window and waits for the user to
 * close it. A tray pass shows a toast that closes itself after a delay, and a scheduled pass shows
 * nothing. The scheduled pass asks RamCleaner to skip the exe names of running games.
 */
using lanneren.Core.Compat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Engine.ApiCrypto;
using lanneren.Properties.Langs;

namespace lanneren.Services;

/// <summary>
/// Ручная очистка RAM: одна сессия за раз, неблокирующее окно с прогрессом
/// либо уведомление у трея.
/// </summary>
public static class RamCleanSession
{
    /// <summary>
    /// 0 means idle and 1 means a session holds the slot; it is only read and written through
    /// Interlocked.
    /// </summary>
    private static int _running;

    public static async Task RunAsync(bool fromTray, Window? owner = null)
    {
        if (Application.Current is not App app || !LicenseAccessGate.HasProCatalog(app))
            return;

        // Claims the slot atomically; a call made while another session runs is dropped, not
        // queued.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return;

        try
        {
            if (fromTray)
                await RunTrayAsync().ConfigureAwait(true);
            else
                await RunFullAsync(owner).ConfigureAwait(true);
        }
        finally
        {
            // Released in finally, so an exception from the clean or the UI cannot leave the slot
            // stuck at 1.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>Тихая очистка из расписания: без окон, пока предыдущая сессия не идёт.</summary>
    public static Task RunScheduledAsync()
    {
        if (Application.Current is not App app || !LicenseAccessGate.HasProCatalog(app))
            return Task.CompletedTask;

        // The slot is claimed here, before the task exists, so RunScheduledCoreAsync's finally is
        // what releases it.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return Task.CompletedTask;

        return RunScheduledCoreAsync();
    }

    private static async Task RunScheduledCoreAsync()
    {
        try
        {
            try
            {
                // Errors are swallowed so the scheduler always gets a completed task;
                // ConfigureAwait(false) is fine because no UI is touched.
                await RamCleaner.Clean(CollectLiveGameSkipNames()).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>Имена .exe запущенных игр, которые очистка пропускает.</summary>
    private static string[] CollectLiveGameSkipNames()
    {
        var names = new List<string>(4);
        try
        {
            // FullScreenApp is parsed as a process id; ids 4 and below are rejected, which
            // excludes the Windows idle and System processes.
            if (Application.Current is App app && app.optimizeProApp != null
                && int.TryParse(app.optimizeProApp.FullScreenApp, out var menuPid)
                && menuPid > 4)
                AddResolvedGameName(names, menuPid);
        }
        catch
        {
        }

        try
        {
            // Names from this probe are appended without de-duplication, so the menu game may
            // appear twice.
            foreach (var pid in FpsGameProbe.PidsKnownGames())
            {
                var name = FpsGameProbe.TrySnapshotExeName(pid);
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name);
            }
        }
        catch
        {
        }

        return names.ToArray();
    }

    private static void AddResolvedGameName(List<string> names, int pid)
    {
        try
        {
            using var proc = Process.GetProcessById(pid);
            using var game = ProGameProcessResolver.ResolveSessionTarget(proc) ?? proc;
            if (!string.IsNullOrWhiteSpace(game.ProcessName))
                names.Add(game.ProcessName);
        }
        catch
        {
            // Reached when the process has exited or cannot be opened; it falls back to the
            // probe's snapshot of the exe name.
            var name = FpsGameProbe.TrySnapshotExeName(pid);
            if (!string.IsNullOrWhiteSpace(name))
                names.Add(name);
        }
    }

    private static async Task RunFullAsync(Window? owner)
    {
        // The window is built and shown on the UI thread; the returned instance is then used from
        // this continuation.
        var window = UiDispatcher.Invoke(() =>
        {
            var w = new RamCleanProgressWindow();
            if (owner != null) w.AttachOwner(owner);
            w.ShowReady();
            return w;
        });

        // Progress<T> posts each update to the context captured when RunCleanAsync creates it, so
        // the window updates run on the caller's context.
        var result = await RunCleanAsync(update =>
        {
            window.SetLiveRam(update);
            if (!string.IsNullOrWhiteSpace(update.ProcessName))
                window.SetStatus(string.Format(lang.RamClean_Process, update.ProcessName));
        }).ConfigureAwait(true);

        window.MarkFinished(result.FreedBytes);
        await window.WaitUntilDismissedAsync().ConfigureAwait(true);
    }

    private static async Task RunTrayAsync()
    {
        var toast = UiDispatcher.Invoke(() =>
        {
            var t = new RamCleanTrayToast();
            t.ShowNearTray();
            return t;
        });

        var result = await RunCleanAsync(update =>
        {
            var status = string.IsNullOrWhiteSpace(update.ProcessName)
                ? lang.RamClean_Working
                : string.Format(lang.RamClean_Process, update.ProcessName);

            toast.SetProgress(0, status);
            toast.SetLiveRam(update);
        }).ConfigureAwait(true);

        toast.MarkFinished(result.FreedBytes);
        // Keeps the toast up for 4.5 s if more than 512 KiB was freed (for example 1 MiB),
        // otherwise for 2.8 s, which also covers a failed clean reporting 0.
        await Task.Delay(result.FreedBytes > 512 * 1024 ? 4500 : 2800).ConfigureAwait(true);
        UiDispatcher.Invoke(() => toast.SafeDismiss());
    }

    private static async Task<RamCleanResult> RunCleanAsync(Action<RamCleanProgress> onProgress)
    {
        var progress = new Progress<RamCleanProgress>(onProgress);
        try
        {
            return await RamCleaner.CleanWithProgress(progress: progress).ConfigureAwait(true);
        }
        catch
        {
            // A failed clean is reported as zero bytes freed, so both UIs still reach their
            // finished state.
            return new RamCleanResult { FreedBytes = 0, Trimmed = 0 };
        }
    }
}
