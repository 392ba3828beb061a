using System.Text;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Telemetry hosts (PRO "TelemetryHosts"): the Windows diagnostic-data endpoints point at
/// 0.0.0.0 in the hosts file; lines already there are not added twice.
/// </summary>
public static partial class TelemetryHostsBlocker
{
    private static readonly string[] Hosts =
    {
        "vortex.data.microsoft.com",
        "vortex-win.data.microsoft.com",
        "settings-win.data.microsoft.com",
        "watson.telemetry.microsoft.com",
        "telecommand.telemetry.microsoft.com",
        "oca.telemetry.microsoft.com",
    };

    private static string HostsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    /// <summary>Adds the missing entries; the number added (0 when the file cannot be written).</summary>
    public static int BlockAll()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        try
        {
            string path = HostsPath;
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            var missing = Missing(text);
            if (missing.Count == 0) return 0;
            var add = new StringBuilder();
            if (text.Length > 0 && !text.EndsWith('\n')) add.Append("\r\n");
            foreach (var host in missing) add.Append("0.0.0.0 ").Append(host).Append("\r\n");
            File.AppendAllText(path, add.ToString());
            TweakSnapshot.Record("TelemetryHosts", "missing=" + missing.Count, "missing=" + Missing(File.ReadAllText(path)).Count);
            return missing.Count;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static bool IsFullyBlocked()
    {
        try { return OperatingSystem.IsWindows() && File.Exists(HostsPath) && Missing(File.ReadAllText(HostsPath)).Count == 0; }
        catch (Exception) { return false; }
    }

    /// <summary>The endpoints no active (uncommented) hosts line maps yet.</summary>
    internal static List<string> Missing(string hostsText)
    {
        var mapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in (hostsText ?? "").Split('\n'))
        {
            var line = raw.Trim();
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < parts.Length; i++) mapped.Add(parts[i]);
        }
        return Hosts.Where(h => !mapped.Contains(h)).ToList();
    }
}
