/*
 * Stops the Explorer shell in the current session and restores it later. TurnOff writes a flag
 * file and kills Explorer, then a background loop repeats the kill if Explorer returns;
 * RecoverIfLeftOff restarts Explorer and deletes the flag. A shared generation counter lets later
 * calls cancel pending loops and re-disables. Exit handlers and a hidden PowerShell watcher
 * restart Explorer if the app ends while the flag remains.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>
/// Opcje &gt; Agresywne: wyłącza powłokę Eksploratora w bieżącej sesji; wraca po Powrót, awarii lub zamknięciu apki.
/// BorrowAsync uruchamia chwilowy Eksplorator na czas pracy przeglądarki i potem znów go wyłącza.
/// </summary>
internal static class ExplorerShell
{
    /// <summary>
    /// Access rights passed to OpenProcess: terminate, plus synchronize so that WaitForSingleObject
    /// can wait on the handle.
    /// </summary>
    private const uint ProcessTerminate = 0x0001u;
    private const uint Synchronize = 0x00100000u;
    /// <summary>
    /// Generation counter bumped by TurnOff, Restoring and BorrowAsync; work started under an older
    /// value stops or skips its re-disable.
    /// </summary>
    private static int _gen;
    private static int _hooked;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr handle, uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    /// <summary>
    /// Marks the shell as deliberately off; RecoverIfLeftOff and the outside watcher both act only
    /// while this file exists.
    /// </summary>
    private static string FlagPath =>
        Path.Combine(AppPaths.Data, "pro", "shell-off.flag");

    public static void TurnOff()
    {
        BasicStepGuard.ExpectDisruption("explorer-kill", 20000);
        HookCrashRestore();
        var gen = Interlocked.Increment(ref _gen);
        // The flag is written before any kill, so a crash right afterwards still leaves it behind
        // for recovery.
        WriteFlag();
        var sessionCount = Count();
        // True when nothing was running or at least one process was ended; false makes the
        // background loop start with taskkill at once.
        var firstOk = sessionCount == 0 || Terminate() > 0;
        _ = Task.Run(() => KeepOffAsync(gen, firstOk));
    }

    /// <summary>
    /// Only invalidates pending KeepOffAsync loops and BorrowAsync re-disables; it does not start
    /// Explorer itself.
    /// </summary>
    public static void Restoring() => Interlocked.Increment(ref _gen);

    public static void RecoverIfLeftOff(string reason)
    {
        try
        {
            if (!File.Exists(FlagPath)) return;
            // Explorer is started only if none runs in this session, but the flag is deleted
            // either way.
            if (Count() == 0)
            {
                Restoring();
                CrashProbe.Line("PRO shell-off: przywracam Eksplorator po " + reason);
                Process.Start(new ProcessStartInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
                { UseShellExecute = false })?.Dispose();
            }
            File.Delete(FlagPath);
        }
        catch { }
    }

    public static async Task<bool> BorrowAsync(Func<Task> work)
    {
        // There is nothing to borrow when Explorer already runs or the shell was not turned off,
        // so the work runs directly and false is returned.
        if (Count() > 0 || !File.Exists(FlagPath))
        {
            await work();
            return false;
        }
        var gen = Interlocked.Increment(ref _gen);
        CrashProbe.Line("PRO shell-off: chwilowy Eksplorator dla przeglądarki");
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            { UseShellExecute = false })?.Dispose();
            // Waits at most 50 × 200 ms = 10 s for a shell window, then runs the work regardless.
            for (var i = 0; i < 50 && GetShellWindow() == IntPtr.Zero; i++)
                await Task.Delay(200);
            await work();
        }
        finally
        {
            // Re-disables only if no other call bumped the generation meanwhile, for example
            // Restoring during the work; this also runs when the work throws.
            if (Volatile.Read(ref _gen) == gen) TurnOff();
        }
        return true;
    }

    public static int Count()
    {
        var session = CurrentSession();
        var n = 0;
        foreach (var proc in Process.GetProcessesByName("explorer"))
        {
            try { if (proc.SessionId == session) n++; } catch { }
            finally { proc.Dispose(); }
        }
        return n;
    }

    private static int Terminate()
    {
        var session = CurrentSession();
        var n = 0;
        foreach (var proc in Process.GetProcessesByName("explorer"))
        {
            try
            {
                if (proc.SessionId != session) continue;
                var handle = OpenProcess(ProcessTerminate | Synchronize, false, proc.Id);
                if (handle == IntPtr.Zero) continue;
                try
                {
                    // Only successful terminations are counted, and each one waits up to 3 s for
                    // the process to exit.
                    if (TerminateProcess(handle, 1u))
                    {
                        n++;
                        WaitForSingleObject(handle, 3000);
                    }
                }
                finally { CloseHandle(handle); }
            }
            catch { }
            finally { proc.Dispose(); }
        }
        return n;
    }

    private static void Taskkill()
    {
        try
        {
            // Filters by this session so that Explorer in other sessions is untouched; taskkill
            // itself is killed if it runs longer than 5 s.
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                "/F /IM explorer.exe /FI \"SESSION eq " + CurrentSession() + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
            if (p is not null && !p.WaitForExit(5000))
            {
                try { p.Kill(); } catch { }
            }
        }
        catch { }
    }

    private static async Task KeepOffAsync(int gen, bool firstOk)
    {
        // Traced with firstOk true: Terminate at 2 s, then taskkill at 4 s and 6 s if Explorer
        // came back; with firstOk false: taskkill at 0, 2 and 4 s.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await Task.Delay(attempt == 0 && !firstOk ? 0 : 2000).ConfigureAwait(false);
            if (Volatile.Read(ref _gen) != gen) return;
            if (Count() == 0) continue;
            BasicStepGuard.ExpectDisruption("explorer-kill", 20000);
            if (attempt == 0 && firstOk) Terminate(); else Taskkill();
        }
        await Task.Delay(1500).ConfigureAwait(false);
        if (Volatile.Read(ref _gen) == gen && Count() > 0)
            CrashProbe.Line("PRO shell-off: Eksplorator dalej działa po 3 próbach zamknięcia");
    }

    private static void HookCrashRestore()
    {
        if (Interlocked.Exchange(ref _hooked, 1) != 0) return;
        AppDomain.CurrentDomain.UnhandledException += (_, _) => RecoverIfLeftOff("awarii apki");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RecoverIfLeftOff("zamknięciu apki");
        // Twardy crash/zamknięcie apki nie odpala żadnego zdarzenia wewnątrz procesu.
        // Niezależny watcher poza apką czeka aż PID zniknie, daje 2 s na normalny Exit
        // i dopiero wtedy restartuje Eksplorator, jeśli flag-guard nadal został.
        StartOutsideGuard();
    }

    private static void StartOutsideGuard()
    {
        try
        {
            var pid = Environment.ProcessId;
            // Single quotes are doubled for PowerShell single-quoted literals; double quotes are
            // escaped below for the command-line argument.
            var flag = FlagPath.Replace("'", "''");
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")
                .Replace("'", "''");
            // The watcher checks for any explorer process without a session filter, unlike Count.
            var command =
                $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; Start-Sleep -Seconds 2; " +
                $"if ((Test-Path -LiteralPath '{flag}') -and -not (Get-Process explorer -ErrorAction SilentlyContinue)) {{ Start-Process '{explorer}' }}";
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + command.Replace("\"", "\\\"") + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            })?.Dispose();
        }
        catch (Exception ex)
        {
            CrashProbe.Line("PRO shell-off: strażnik poza apką nie wystartował: " + ex.Message);
        }
    }

    private static void WriteFlag()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FlagPath)!);
            // The content is a UTC round-trip timestamp; failures are swallowed, so TurnOff
            // continues without a flag.
            File.WriteAllText(FlagPath, DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }

    private static int CurrentSession()
    {
        using var current = Process.GetCurrentProcess();
        return current.SessionId;
    }
}
