/*
 * Cleans up to three temporary folders one after another under a single progress window. The flags
 * pick which folders join the target list, each with its own time budget, and the window is
 * created on the UI thread with all target paths. Each folder is then cleaned on the thread pool
 * while a Progress handler maps item counts into that target's share of the bar. Per-target
 * results are logged and summed into totals for the final summary, and the health stamp is
 * recorded only when the whole loop finishes without throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.Management;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using lanneren.Properties.Langs;

namespace lanneren.Services;

public static class TempCleanSession
{
    public static async Task RunAsync(
        bool cleanAppData,
        bool cleanWindows,
        bool cleanPrefetch,
        Window owner = null)
    {
        // With no folder selected there is no window and no stamp.
        if (!cleanAppData && !cleanWindows && !cleanPrefetch) return;

        var targets = new List<(string Name, string Path, TimeSpan Budget)>();
        if (cleanAppData) targets.Add((lang.Temp_clean_1, Path.GetTempPath(), TimeSpan.FromSeconds(20)));
        // If SystemRoot is not set, C:\Windows is used as the base for both Windows folders.
        if (cleanWindows) targets.Add((lang.Temp_clean_2,
            Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "Temp"),
            TimeSpan.FromSeconds(20)));
        // Prefetch gets an 8 second budget, against 20 seconds for each temp folder.
        if (cleanPrefetch) targets.Add((lang.Temp_clean_3,
            Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "Prefetch"),
            TimeSpan.FromSeconds(8)));

        var window = UiDispatcher.Invoke(() =>
        {
            var w = new TempCleanProgressWindow();
            if (owner != null) w.AttachOwner(owner);
            w.ShowReady(targets.ConvertAll(t => t.Path));
            return w;
        });

        int totalFilesDeleted = 0;
        int totalDirsDeleted = 0;
        int totalSkipped = 0;

        try
        {
            for (int ti = 0; ti < targets.Count; ti++)
            {
                var (name, path, budget) = targets[ti];
                // Each target owns an equal share of the whole run and advances
                // within it by the number of items processed.
                int basePct = (int)(ti * (100.0 / targets.Count));
                // With three targets basePct is 0, 33 and 66 and span is 33; with one target span
                // is 100.
                int span = Math.Max(1, 100 / targets.Count);
                window.SetProgress(basePct);
                window.AddLog(string.Format(lang.TempClean_TargetStart, name + " · " + path),
                    TempCleanLogKind.Info);
                window.SetStatus(string.Format(lang.TempClean_TargetStart, name));

                // Per-target skip logging is capped; the totals still count
                // every skipped item.
                int skipLogBudget = 60;
                var progress = new Progress<TempFolderCleaner.ProgressUpdate>(update =>
                {
                    var snap = update.Snapshot;
                    int processed = snap.FilesAttempted + snap.DirsAttempted;
                    // The bar moves one step per eight processed items and stays below the next
                    // target's start. With three targets, 100 items on the second target give a
                    // local of 12, so the bar shows 45 percent. It stays at 99 or less until the
                    // loop ends.
                    int local = Math.Min(span - 1, processed / 8);
                    window.SetProgress(Math.Min(99, basePct + local));

                    // Updates without a path only move the bar.
                    if (string.IsNullOrWhiteSpace(update.CurrentPath)) return;
                    var shown = Shorten(update.CurrentPath);
                    if (update.WasDeleted)
                    {
                        window.SetStatus(string.Format(lang.TempClean_Current, shown));
                    }
                    else
                    {
                        window.SetStatus(string.Format(lang.TempClean_Skipped, shown));
                        if (skipLogBudget > 0)
                        {
                            skipLogBudget--;
                            window.AddLog(string.Format(lang.TempClean_Skipped, shown),
                                TempCleanLogKind.Skip);
                        }
                    }
                });

                var result = await Task.Run(() =>
                    TempFolderCleaner.Clean(path, budget, progress)).ConfigureAwait(true);

                // A missing folder is logged as a warning and adds nothing to the totals or the
                // per-target done line.
                if (result.FolderMissing)
                {
                    window.AddLog(string.Format(lang.TempClean_Missing, path), TempCleanLogKind.Warn);
                    continue;
                }

                int skipped = result.FilesSkipped + result.DirsSkipped;
                // Logged as Ok only when something was deleted, otherwise as Info.
                window.AddLog(string.Format(lang.TempClean_TargetDone,
                        name, result.FilesDeleted, result.DirsDeleted, skipped),
                    result.FilesDeleted + result.DirsDeleted > 0 ? TempCleanLogKind.Ok : TempCleanLogKind.Info);

                totalFilesDeleted += result.FilesDeleted;
                totalDirsDeleted += result.DirsDeleted;
                totalSkipped += skipped;
            }

            window.SetProgress(100);
            var summary = string.Format(lang.TempClean_Summary,
                totalFilesDeleted, totalDirsDeleted, totalSkipped);
            window.AddLog(summary, TempCleanLogKind.Ok);
            window.MarkFinished(summary);
            CockpitHealthService.StampTempCleaned();
        }
        catch (Exception ex)
        {
            // Any exception ends the run at the current target: remaining targets are not cleaned,
            // the totals are not shown and no stamp is recorded.
            window.AddLog(ex.Message, TempCleanLogKind.Warn);
            window.MarkFinished(lang.done);
        }
    }

    private static string Shorten(string path)
    {
        // Paths over 72 characters keep their last 68 characters behind an ellipsis, so the shown
        // text is at most 69 characters.
        if (string.IsNullOrEmpty(path) || path.Length <= 72) return path;
        return "…" + path[^68..];
    }
}
