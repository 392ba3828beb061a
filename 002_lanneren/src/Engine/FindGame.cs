using lanneren.Core;

namespace lanneren.Engine;

/// <summary>Finds a catalogue app's exe on this PC (the apps page's "found on this PC" list).</summary>
public static class FindGame
{
    private static readonly Lazy<optimizeGames> Games = new(() => new optimizeGames());

    /// <summary>
    /// The full path of the app's exe (app list line: id|name|image|exe|...) in its kept install folder or
    /// the folder the installed-apps scan reports; "" when it is not found. Blocks.
    /// </summary>
    public static string FindGameExeByAppId(string id)
    {
        var lines = (Microsoft.UI.Xaml.Application.Current as App)?.appslist;
        if (lines is null || string.IsNullOrWhiteSpace(id)) return "";
        var p = lines.Select(l => (l ?? "").Split('|'))
            .FirstOrDefault(x => x.Length > 3 && string.Equals(x[0].Trim().Trim('"'), id.Trim(), StringComparison.OrdinalIgnoreCase));
        if (p is null) return "";
        var name = p[1].Trim().Trim('"');
        var exe = Path.GetFileName(p[3].Trim().Trim('"'));
        if (exe.Length == 0) return "";

        var kept = Games.Value.GetInstallFolder(id, "getcustom", "app", name);
        var installed = InstalledAppScanner.GetInstalledApplications().FirstOrDefault(a =>
            string.Equals((a?.DisplayName ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))?.InstallLocation;
        foreach (var folder in new[] { kept, installed })
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
            var path = Path.Combine(folder, exe);
            if (File.Exists(path)) return path;
        }
        return "";
    }
}
