using System.Globalization;
using System.Text;

namespace lanneren.Services.Config;

/// <summary>The copyable text of a configurator result: the run's header, then the seek's report.</summary>
internal static class ConfigResultWriter
{
    public static string Text(ConfigResult r, SeekView? view = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{r.AtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)} · {Configurator.ArenaName(r.Arena)} · {(r.Pro ? "PRO" : "free")} · {r.Phase}");
        if (r.Cpu.Length > 0 || r.Gpu.Length > 0) sb.AppendLine(r.Cpu + " / " + r.Gpu);
        sb.AppendLine();
        sb.Append(view != null ? ProSeekRunner.BuildReport(view) : r.Report);
        return sb.ToString();
    }
}
