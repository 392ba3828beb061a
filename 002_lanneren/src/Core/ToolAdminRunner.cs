using System.Diagnostics;
using System.IO;

namespace lanneren.Core;

/// <summary>Runs a Tools page script (PowerShell) with administrator rights and waits for it.</summary>
internal static class ToolAdminRunner
{
    /// <summary>
    /// Runs <paramref name="script"/> with <paramref name="arguments"/>; true when it exits with 0. Every file the
    /// script needs (the script and <paramref name="needs"/>) must exist, else nothing runs. Not elevated, Windows asks
    /// for consent (runas); a refusal counts as a failure. The title names the action in the debug log.
    /// </summary>
    public static async Task<bool> RunAsync(string title, string script, string arguments, params string[] needs)
    {
        if (!File.Exists(script) || needs.Any(n => !File.Exists(n))) return false;
        var psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" " + arguments)
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Verb = AdminElevationHelper.IsRunningAsAdmin() ? "" : "runas",
        };
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return false;
            await p.WaitForExitAsync();
            lanneren.Services.Logging.DebugLogger.Log("ToolAdminRunner", title + " rc=" + p.ExitCode);
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The consent prompt was refused.
            return false;
        }
    }
}
