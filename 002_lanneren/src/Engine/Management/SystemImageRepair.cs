/*
 * Runs the Windows system image repair chain: sfc /scannow, then DISM CheckHealth, then DISM
 * RestoreHealth only when the check output does not report a healthy store. When the process is
 * already elevated, each step runs in its own visible console window and blocks until that window
 * closes. A timer pulse drives the progress callback while a step runs. After the check step, its
 * output is read back from a temp file and matched against English and Polish phrases. Without
 * elevation the whole chain is handed to SystemWindowsFixer.RunCommandAsAdmin as one command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Engine.Management;

internal static class SystemImageRepair
{
    public static bool Run(Action<int, string, string>? progress, Action<string, bool>? log)
    {
        // The step-by-step path is chosen only when already elevated, so its console windows open
        // without a UAC prompt.
        if (Core.AdminElevationHelper.IsRunningAsAdmin())
            return RunElevatedSteps(progress, log);

        return RunElevatedCmdFallback(progress, log);
    }

    private static bool RunElevatedSteps(Action<int, string, string>? progress, Action<string, bool>? log)
    {
        Report(progress, 8, Properties.Langs.lang.SystemFix_Sfc, Properties.Langs.lang.SystemFix_CmdOpen);
        log?.Invoke(Properties.Langs.lang.SystemFix_Sfc, true);
        log?.Invoke(Properties.Langs.lang.SystemFix_CmdOpen, true);

        var sfcExit = RunVisibleCmd(
            "LanneRen - SFC",
            "echo [1/3] sfc /scannow && sfc /scannow && echo. && echo LanneRen: SFC finished.",
            tick =>
            {
                // Pulses arrive every 2 seconds, so the bar climbs from 8 and stops at 38: tick 5
                // gives 13, and from tick 30 onward (about a minute) it stays at 38.
                var pct = Math.Min(38, 8 + tick);
                Report(progress, pct, Properties.Langs.lang.SystemFix_Sfc, Properties.Langs.lang.SystemFix_CmdOpen);
            });

        log?.Invoke($"SFC exit {sfcExit}", sfcExit == 0);

        Report(progress, 42, Properties.Langs.lang.SystemFix_DismCheck, Properties.Langs.lang.SystemFix_DismCheckDetail);
        log?.Invoke(Properties.Langs.lang.SystemFix_DismCheck, true);

        const string checkFile = "sw_dism_check.txt";
        var checkPath = Path.Combine(Path.GetTempPath(), checkFile);
        // Removing the previous output first keeps an old run's result from being parsed if DISM
        // writes nothing this time; failures to delete are ignored.
        try { File.Delete(checkPath); } catch { }

        // The C# side reads checkPath, so this step relies on %TEMP% in cmd naming the same folder
        // as Path.GetTempPath.
        var checkExit = RunVisibleCmd(
            "LanneRen - DISM CheckHealth",
            "echo [2/3] DISM CheckHealth && DISM /Online /Cleanup-Image /CheckHealth /English /NoRestart > \"%TEMP%\\sw_dism_check.txt\" 2>&1 && type \"%TEMP%\\sw_dism_check.txt\"");

        var checkText = string.Empty;
        try { if (File.Exists(checkPath)) checkText = File.ReadAllText(checkPath); } catch { }

        // ContainsAny matches case-insensitively, and the Polish phrases cover output that is not
        // in English.
        var storeHealthy = ContainsAny(checkText,
            "No component store corruption detected",
            "Nie wykryto uszkodzenia magazynu");

        var needsRepair = ContainsAny(checkText,
            "The component store is repairable",
            "component store is repairable",
            "Magazyn składników można naprawić",
            "magazyn składników można naprawić");

        log?.Invoke($"DISM CheckHealth exit {checkExit}", checkExit == 0);
        if (!string.IsNullOrWhiteSpace(checkText))
            log?.Invoke(TrimForLog(checkText), storeHealthy || checkExit == 0);

        // Both flags stay false when the file is missing or empty, so an unreadable check never
        // skips repair; a "repairable" hit also forces repair even next to a healthy phrase.
        if (storeHealthy && !needsRepair)
        {
            Report(progress, 100, Properties.Langs.lang.SystemFix_DismCheck, Properties.Langs.lang.SystemFix_DismSkip);
            log?.Invoke(Properties.Langs.lang.SystemFix_DismSkip, true);
            return true;
        }

        // DescribeRestoreHealth uses this time to switch the fallback status after 12 seconds.
        var restoreStartUtc = DateTime.UtcNow;
        Report(progress, 62, Properties.Langs.lang.SystemFix_DismRestore, Properties.Langs.lang.SystemFix_DismWu);
        log?.Invoke(Properties.Langs.lang.SystemFix_DismRestore, true);
        log?.Invoke(Properties.Langs.lang.SystemFix_DismWuHint, true);

        var restoreExit = RunVisibleCmd(
            "LanneRen - DISM RestoreHealth",
            "echo [3/3] DISM RestoreHealth && " +
            "echo RestoreHealth often stays at 62 percent - Windows Update downloading packages && " +
            "DISM /Online /Cleanup-Image /RestoreHealth /English /NoRestart && " +
            "echo. && echo LanneRen: RestoreHealth finished.",
            tick =>
            {
                // The tick value is ignored and the percent stays at 62; the detail comes from the
                // CBS log if it gives one, otherwise from elapsed time.
                var cbs = TryReadCbsActivity();
                var status = !string.IsNullOrWhiteSpace(cbs)
                    ? cbs!
                    : DescribeRestoreHealth(restoreStartUtc);
                Report(progress, 62, Properties.Langs.lang.SystemFix_DismRestore, status);
            });

        // Exit code 3010 means success with a restart required, so it counts as success.
        var ok = restoreExit == 0 || restoreExit == 3010;
        Report(progress, 100, Properties.Langs.lang.SystemFix_DismRestore,
            ok ? Properties.Langs.lang.SystemFix_DismApply : Properties.Langs.lang.SystemFix_DismRestore);
        log?.Invoke($"DISM RestoreHealth exit {restoreExit}", ok);
        return ok;
    }

    private static bool RunElevatedCmdFallback(Action<int, string, string>? progress, Action<string, bool>? log)
    {
        Report(progress, 0, Properties.Langs.lang.SystemFix_DismRestore, Properties.Langs.lang.SystemFix_UacHint);
        log?.Invoke(Properties.Langs.lang.SystemFix_UacHint, true);

        // The findstr group picks between the skip message and RestoreHealth, but unlike the
        // elevated path it tests only the English healthy phrase and ignores the repairable
        // phrases.
        return SystemWindowsFixer.RunCommandAsAdmin(
            "title LanneRen - SFC / DISM && " +
            "echo [1/3] sfc /scannow && sfc /scannow && " +
            "echo [2/3] DISM CheckHealth && DISM /Online /Cleanup-Image /CheckHealth /English /NoRestart > \"%TEMP%\\sw_dism_check.txt\" && type \"%TEMP%\\sw_dism_check.txt\" && " +
            "findstr /C:\"No component store corruption detected\" \"%TEMP%\\sw_dism_check.txt\" >nul && (echo Component store OK - skipping RestoreHealth) || (echo RestoreHealth often stays at 62 percent - Windows Update downloading packages && DISM /Online /Cleanup-Image /RestoreHealth /English /NoRestart) && " +
            "echo. && echo LanneRen: SFC/DISM finished.", true);
    }

    private static string DescribeRestoreHealth(DateTime startedUtc)
    {
        // Example: at 5 seconds the scan status is shown; from 12 seconds on, the Windows Update
        // status is shown.
        if (DateTime.UtcNow - startedUtc >= TimeSpan.FromSeconds(12))
            return Properties.Langs.lang.SystemFix_DismWu;
        return Properties.Langs.lang.SystemFix_DismScan;
    }

    private static bool LooksLikeWuDownload(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Returns false for blank text before matching, so an empty log tail is never read as a
        // download.
        return ContainsAny(text, "Downloading", "Download", "Doqe", "Windows Update", "extracting packages", "Extracting", "Pobier");
    }

    private static string? TryReadCbsActivity()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "CBS", "CBS.log");
            if (!File.Exists(path)) return null;

            // Only the last 12000 bytes are read, so the result reflects recent activity.
            var tail = TailFile(path, 12000);
            if (string.IsNullOrWhiteSpace(tail)) return null;

            // Order matters: "Extracting" is in the download list, so the repair branch's
            // "Extract" only matches forms like "Extracted" when no download word is present.
            if (LooksLikeWuDownload(tail))
                return Properties.Langs.lang.SystemFix_DismWu;
            if (ContainsAny(tail, "Extract", "expanded", "Unpacking"))
                return Properties.Langs.lang.SystemFix_DismRepair;
            if (ContainsAny(tail, "Verify", "Scan", "Checking"))
                return Properties.Langs.lang.SystemFix_DismScan;
        }
        catch
        {
            // CBS.log may be locked by DISM.
        }

        return null;
    }

    private static string TailFile(string path, int bytes)
    {
        // Sharing ReadWrite and Delete lets the log be opened while another process still writes
        // it.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var len = fs.Length;
        if (len <= 0) return string.Empty;

        // Example: a 50000-byte file is read from offset 38000, and a 5000-byte file from 0; the
        // first line read may be cut off partway.
        var skip = Math.Max(0, len - bytes);
        fs.Seek(skip, SeekOrigin.Begin);
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    /// <summary>Full console window visible on screen with live output.</summary>
    private static int RunVisibleCmd(string title, string innerCmd, Action<int>? pulse = null)
    {
        var cmdPath = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        var psi = new ProcessStartInfo
        {
            FileName = cmdPath,
            Arguments = $"/c \"title {title} && {innerCmd}\"",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Normal,
            ErrorDialog = true,
            WorkingDirectory = Environment.SystemDirectory
        };

        // The runas verb needs UseShellExecute set to true.
        if (!Core.AdminElevationHelper.IsRunningAsAdmin())
            psi.Verb = "runas";

        using var process = Process.Start(psi);
        // A null process counts as failure and returns -1.
        if (process == null)
            return -1;

        using var cts = new CancellationTokenSource();
        Task? pulseTask = null;

        if (pulse != null)
        {
            // The pulse runs on a thread-pool thread, so progress callbacks fire off the calling
            // thread.
            pulseTask = Task.Run(async () =>
            {
                var tick = 0;
                try
                {
                    while (!cts.Token.IsCancellationRequested)
                    {
                        await Task.Delay(2000, cts.Token).ConfigureAwait(false);
                        pulse(++tick);
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        // Blocks the caller until the console window exits, and only then stops the pulse.
        process.WaitForExit();
        cts.Cancel();
        // Waits up to 2 seconds for the pulse loop to end; an exception thrown by the callback
        // surfaces here and is ignored.
        try { pulseTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }

        return process.ExitCode;
    }

    private static void Report(Action<int, string, string?>? progress, int percent, string status, string? detail)
    {
        // Clamping keeps callers' values inside 0 to 100.
        percent = Math.Clamp(percent, 0, 100);
        progress?.Invoke(percent, status, detail);
    }

    private static string TrimForLog(string text)
    {
        var t = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces and the text is cut to 280 characters, so the log gets one
        // bounded line.
        return t.Length <= 280 ? t : t[..280];
    }

    private static bool ContainsAny(string? text, params string[] needles)
    {
        if (string.IsNullOrWhiteSpace(text) || needles == null || needles.Length == 0)
            return false;
        foreach (var needle in needles)
        {
            // Empty needles are skipped because IndexOf with an empty string returns 0, which
            // would match any text.
            if (!string.IsNullOrEmpty(needle) &&
                text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }
}
