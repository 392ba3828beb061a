/*
 * Runs one shader-cache clean with a progress window. The target set comes from the caller or from
 * saved preferences, and an empty set returns before any window appears. The window is built on
 * the UI thread. The cleaner runs on the thread pool and reports percent, status and log lines
 * back into the window. On success a summary is shown and the health stamp is recorded.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.Management;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using lanneren.Properties.Langs;

namespace lanneren.Services;

public static class ShaderCacheSession
{
    public static async Task RunAsync(Window owner = null, ShaderCacheCleaner.ShaderCacheTarget? targets = null)
    {
        // Explicit targets win; otherwise the saved preferences apply.
        var selected = targets ?? ShaderCachePrefs.Load();
        // None means nothing to clean, so no window is created and nothing is stamped.
        if (selected == ShaderCacheCleaner.ShaderCacheTarget.None) return;

        var window = UiDispatcher.Invoke(() =>
        {
            var w = new TempCleanProgressWindow();
            if (owner != null) w.AttachOwner(owner);
            w.SetWindowTitle(lang.ShaderCache_WindowTitle);
            w.SetStatus(lang.ShaderCache_Working);
            // Local application data is the only folder handed to the window as the scope being
            // cleaned.
            w.ShowReady(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) });
            return w;
        });

        window.SetProgress(2);
        window.AddLog(lang.ShaderCache_Working, TempCleanLogKind.Info);

        try
        {
            var result = await Task.Run(() => ShaderCacheCleaner.CleanSessionCaches(
                (percent, status) =>
                {
                    window.SetProgress(percent);
                    if (!string.IsNullOrWhiteSpace(status)) window.SetStatus(status);
                },
                (text, kind) =>
                {
                    // Translates the cleaner's log kinds into the window's; any kind other than
                    // Ok, Skip or Warn is shown as Info.
                    var mapped = kind switch
                    {
                        ShaderCacheCleaner.LogKind.Ok => TempCleanLogKind.Ok,
                        ShaderCacheCleaner.LogKind.Skip => TempCleanLogKind.Skip,
                        ShaderCacheCleaner.LogKind.Warn => TempCleanLogKind.Warn,
                        _ => TempCleanLogKind.Info,
                    };
                    window.AddLog(text, mapped);
                },
                selected)).ConfigureAwait(true);

            var freed = FormatBytes(result.BytesFreed);
            var summary = string.Format(lang.ShaderCache_DoneSummary,
                result.FilesDeleted, freed, result.FoldersProcessed,
                result.FoldersMissing, result.FilesSkipped);

            window.SetProgress(100);
            window.AddLog(summary, TempCleanLogKind.Ok);
            window.MarkFinished(summary, lang.ShaderCache_Done);
            // Reached only when cleaning completed without throwing; the catch below shows the
            // failure text and records no stamp.
            CockpitHealthService.StampShaderCleaned();
        }
        catch (Exception ex)
        {
            window.AddLog(ex.Message, TempCleanLogKind.Warn);
            window.MarkFinished(lang.ShaderCache_Failed, lang.ShaderCache_Done);
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Scales by 1024 per unit, with one decimal up to MB and two for GB; for example 1536
        // gives 1.5 KB and 1023 stays 1023 B.
        if (bytes < 1024) return bytes + " B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return kb.ToString("0.0") + " KB";
        double mb = kb / 1024.0;
        if (mb < 1024) return mb.ToString("0.0") + " MB";
        return (mb / 1024.0).ToString("0.00") + " GB";
    }
}
