using System.Diagnostics;
using Microsoft.UI.Xaml;

namespace lanneren.Core;

/// <summary>The restore point the Tools page makes before driver or system changes (PowerShell Checkpoint-Computer).</summary>
internal static class DriverUpdate
{
    /// <summary>Creates a restore point with the given description; returns the message to show (Polish or English).</summary>
    public static async Task<string> CreateRestorePointAsync(string description)
    {
        bool pl = (Application.Current as App)?.language == "pl-PL";
        // The description goes in as a single-quoted PowerShell string ('' is a literal quote).
        string script = "Checkpoint-Computer -Description '" + description.Replace("'", "''") + "' -RestorePointType 'MODIFY_SETTINGS'";
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true,
        };
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return pl ? "Nie udało się utworzyć punktu przywracania." : "Could not create a restore point.";
            string err = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode == 0 && string.IsNullOrWhiteSpace(err))
                return pl ? "Punkt przywracania utworzony." : "Restore point created.";
            return (pl ? "Nie udało się utworzyć punktu przywracania. " : "Could not create a restore point. ") + err.Trim();
        }
        catch (Exception ex)
        {
            return (pl ? "Nie udało się utworzyć punktu przywracania. " : "Could not create a restore point. ") + ex.Message;
        }
    }
}
