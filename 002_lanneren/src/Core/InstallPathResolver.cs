using lanneren.Engine;

namespace lanneren.Core;

/// <summary>How the apps page starts an app: its start command, else its exe in the kept or installed folder.</summary>
public static class InstallPathResolver
{
    /// <summary>
    /// The inventory's start command for <paramref name="appName"/>; else <paramref name="exe"/> inside the
    /// app's install folder; else the scanned app's launch command; "" when none is found. Blocks.
    /// </summary>
    public static string ResolveStartExecutableOrCommand(string exe, string appName, string functions)
    {
        var name = (appName ?? "").Trim();
        if (name.Length == 0) return "";

        var command = InstalledAppScanner.GetStartCommand(name);
        if (!string.IsNullOrWhiteSpace(command)) return command;

        var app = InstalledAppScanner.GetInstalledApplications().FirstOrDefault(a =>
            string.Equals((a?.DisplayName ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
        var folder = (app?.InstallLocation ?? "").Trim();
        var exeName = Path.GetFileName((exe ?? "").Trim().Trim('"'));
        if (exeName.Length > 0 && folder.Length > 0 && Directory.Exists(folder))
        {
            var direct = Path.Combine(folder, exeName);
            if (File.Exists(direct)) return direct;
        }
        return app is null ? "" : InstalledAppScanner.ResolveLaunchCommand(app);
    }
}
