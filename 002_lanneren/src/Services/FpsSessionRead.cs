using System.Globalization;
using lanneren.Core;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>The verdict of a session against the one before it of the same game: empty Text
/// when there is no earlier session or the figures moved less than 10%.</summary>
internal static class FpsSessionRead
{
    public readonly record struct Verdict(string Text);

    /// <summary>The latest session of the same game that started before this one, or null.</summary>
    public static FpsSessionVault.FpsSessionRow? Previous(FpsSessionVault.FpsSessionRow row)
    {
        FpsSessionVault.FpsSessionRow? best = null;
        foreach (var r in FpsSessionVault.GetHistory(row.ProcessName))
            if (r.Id != row.Id && r.StartedUtc < row.StartedUtc && (best == null || r.StartedUtc > best.StartedUtc))
                best = r;
        return best;
    }

    public static Verdict Build(FpsSessionVault.FpsSessionRow row, FpsSessionVault.FpsSessionRow? previous)
    {
        if (previous == null || previous.AvgFps <= 1 || row.AvgFps <= 1) return new Verdict("");
        var ci = CultureInfo.CurrentCulture;
        double change = (row.AvgFps - previous.AvgFps) / previous.AvgFps;
        if (change <= -0.10)
            return new Verdict(string.Format(ci, LangExtension.Get("fps_read_down", "Average fell from {0} to {1} FPS against the previous session."),
                previous.AvgFps.ToString("0", ci), row.AvgFps.ToString("0", ci)));
        if (change >= 0.10)
            return new Verdict(string.Format(ci, LangExtension.Get("fps_read_up", "Average rose from {0} to {1} FPS against the previous session."),
                previous.AvgFps.ToString("0", ci), row.AvgFps.ToString("0", ci)));
        if (previous.OnePercentLowFps > 1 && row.OnePercentLowFps < previous.OnePercentLowFps * 0.9)
            return new Verdict(string.Format(ci, LangExtension.Get("fps_read_low_down", "1% low fell from {0} to {1} FPS against the previous session."),
                previous.OnePercentLowFps.ToString("0", ci), row.OnePercentLowFps.ToString("0", ci)));
        return new Verdict("");
    }
}
