using System.Text;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

// The off half of the telemetry switch: the lines BlockAll added (0.0.0.0 <host>) leave HOSTS again;
// every other line stays as it was.
public static partial class TelemetryHostsBlocker
{
    public static int UnblockAll()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        try
        {
            string path = HostsPath;
            if (!File.Exists(path)) return 0;
            var kept = new StringBuilder();
            int removed = 0;
            foreach (var line in File.ReadAllLines(path))
            {
                if (IsOwnLine(line)) { removed++; continue; }
                kept.Append(line).Append("\r\n");
            }
            if (removed == 0) return 0;
            File.WriteAllText(path, kept.ToString());
            TweakSnapshot.Record("TelemetryHosts.restore", "removed=" + removed, "missing=" + Missing(kept.ToString()).Count);
            return removed;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    internal static bool IsOwnLine(string line)
    {
        var parts = (line ?? "").Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && parts[0] == "0.0.0.0" && Hosts.Contains(parts[1], StringComparer.OrdinalIgnoreCase);
    }
}
