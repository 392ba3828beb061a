using lanneren.Scripts.SystemOpt;

namespace lanneren.Services.Debloat;

/// <summary>
/// PRO "windows-debloat": removes built-in consumer AppX packages for the current user, AppX only
/// (nothing under Program Files). Off Windows it does nothing.
/// </summary>
public static class WindowsDebloatService
{
    private static readonly string[] Packages =
    {
        "Microsoft.BingNews", "Microsoft.BingWeather", "Microsoft.GetHelp", "Microsoft.Getstarted",
        "Microsoft.MicrosoftSolitaireCollection", "Microsoft.People", "Microsoft.WindowsFeedbackHub",
        "Microsoft.ZuneMusic", "Microsoft.ZuneVideo", "Microsoft.MicrosoftOfficeHub", "Microsoft.WindowsMaps",
    };

    /// <summary>Removes each package that is installed; <paramref name="removed"/> gets the install folder of each one.</summary>
    public static void ApplyWindowsOnlyDebloat(Action<string> removed = null)
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var name in Packages)
        {
            string script = "Get-AppxPackage -Name '" + name + "' | ForEach-Object { $_.InstallLocation; Remove-AppxPackage -Package $_.PackageFullName }";
            SysCmd.Run("powershell", "-NoProfile -NonInteractive -Command \"" + script + "\"", out string output, 60000);
            foreach (var line in (output ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                removed?.Invoke(line);
        }
    }
}
