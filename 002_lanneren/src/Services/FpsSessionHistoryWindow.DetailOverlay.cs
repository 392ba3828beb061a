/*
 * Turns one stored FPS session row into localized plain text. Build produces a summary sentence, a
 * background-process block, advice lines and per-second sample lines, and ToFile stacks these
 * under a title, process name and local time span. All wording comes from LangExtension lookups
 * formatted with the current culture. Describe and RamLabel word each background process, and At
 * adds optional per-second labels. Build passes the row and its previous session to
 * FpsSessionRead, and that verdict decides which fallback advice appears.
 */
using lanneren.Core;
using lanneren.Engine.Management;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace lanneren.Services;

/// <summary>
/// What a session report says: the figures, the advice, the per-second lines,
/// as plain text with no UI in it.
/// </summary>
internal static class FpsSessionReport
{
    /// <summary>
    /// Summary, Background and Advice are single strings, and Lines holds one entry per kept sample
    /// second.
    /// </summary>
    public readonly record struct Text(string Summary, string Background, string Advice, IReadOnlyList<string> Lines);

    public static Text Build(FpsSessionVault.FpsSessionRow row)
    {
        var ci = CultureInfo.CurrentCulture;
        var summary = string.Format(ci, LangExtension.Get("fps_detail_numbers", "Average {0} FPS, 1% low {1}, 95% of frames within {2} ms, {3} s, {4} frames."),
            row.AvgFps.ToString("0", ci), row.OnePercentLowFps.ToString("0", ci),
            row.P95FrameMs.ToString("0.0", ci), row.DurationSec.ToString("0", ci), row.FrameCount);
        // The 0.1% low is added only above 0.5, so a zero or near-zero value is left out.
        if (row.PointOneLowFps > 0.5)
            summary += " " + string.Format(ci, LangExtension.Get("fps_detail_low01", "0.1% low {0}."), row.PointOneLowFps.ToString("0", ci));
        // A null background list counts as empty and gives the no-background message.
        var hits = row.Background ?? Array.Empty<FpsSessionVault.FpsBgUse>();
        string background;
        if (hits.Length == 0) background = LangExtension.Get("fps_advice_no_bg", null);
        else
        {
            var sb = new StringBuilder();
            foreach (var hit in hits) sb.AppendLine(hit.Name + "    " + Describe(hit, ci));
            background = sb.ToString().TrimEnd();
        }
        var advice = new StringBuilder();
        // FpsSessionRead's verdict wins when it has text. Otherwise there is a stutter note when
        // the 1% low is under three quarters of the average (60 average, 40 low, 40 < 45), or an
        // ok note from 30 FPS up.
        var span = FpsSessionRead.Build(row, FpsSessionRead.Previous(row));
        if (span.Text.Length > 0) advice.AppendLine(span.Text);
        else if (row.AvgFps > 1 && row.OnePercentLowFps > 0 && row.OnePercentLowFps < row.AvgFps * 0.75)
            advice.AppendLine(LangExtension.Get("fps_advice_stutter", null));
        else if (row.AvgFps >= 30) advice.AppendLine(LangExtension.Get("fps_advice_ok", null));
        // The low-average hint only speaks when there is no change behind it - with
        // one, the verdict already says what went wrong.
        if (span.Text.Length == 0 && row.AvgFps > 0 && row.AvgFps < 45)
            advice.AppendLine(LangExtension.Get("fps_advice_low", null));
        foreach (var hit in hits)
        {
            // Processes under 8% CPU get no advice line, but they still appear in the background
            // block.
            if (hit.CpuPercent < 8) continue;
            advice.AppendLine(string.Format(ci, LangExtension.Get("fps_advice_bg", null), hit.Name, hit.CpuPercent.ToString("0", ci)));
        }
        // Keeps advice from being empty, for example with an average of zero and no busy process.
        if (advice.Length == 0) advice.Append(LangExtension.Get("fps_advice_ok", null));
        var lines = new List<string>();
        var fps = row.SamplesFps1Hz ?? Array.Empty<float>();
        var low = FpsSparkPath.LowSeries(fps, row.SamplesLow1Hz);
        // Long sessions are thinned to about 200 lines. With 600 samples the stride is 3, and with
        // 241 it is 1. Up to 240 samples, every second is kept.
        var stride = fps.Length > 240 ? Math.Max(1, fps.Length / 200) : 1;
        var start = row.StartedUtc.ToLocalTime();
        for (var i = 0; i < fps.Length; i += stride)
        {
            // The 1% low is shown only when the low series reaches this index and the value there
            // exceeds 0.5.
            var low01 = i < low.Length && low[i] > 0.5f ? "    1% " + low[i].ToString("0", ci) : "";
            // The time is the start plus i seconds, so lines skipped by the stride still carry
            // their true offset.
            lines.Add(start.AddSeconds(i).ToString("HH:mm:ss", ci)
                + "    " + fps[i].ToString("0", ci) + " FPS" + low01
                + At(row.Background1Hz, i) + At(row.Limit1Hz, i));
        }
        return new Text(summary, background, advice.ToString().Trim(), lines);
    }

    /// <summary>Says what the process was doing with its time, rather than leaving
    /// a bare number: a CPU spike over its average, CPU, RAM and GPU use.</summary>
    private static string Describe(FpsSessionVault.FpsBgUse hit, CultureInfo ci)
    {
        var parts = new List<string>();
        var cpu = hit.CpuPercent;
        var cpuAvg = hit.CpuAvg;
        // A spike means the current CPU is at least 8% and at least 5 points over the process
        // average, for example 20 against 12. Otherwise the larger of the two is shown once either
        // reaches 2%.
        if (cpu >= 8 && cpuAvg > 0 && cpu >= cpuAvg + 5)
            parts.Add(string.Format(ci, LangExtension.Get("fps_bg_cpu_spike", null), cpu.ToString("0", ci), cpuAvg.ToString("0", ci)));
        else if (cpu >= 2 || cpuAvg >= 2)
            parts.Add(string.Format(ci, LangExtension.Get("fps_bg_cpu", null), Math.Max(cpu, cpuAvg).ToString("0", ci)));
        if (hit.RamMb >= 250) parts.Add(string.Format(ci, LangExtension.Get("fps_bg_ram", null), RamLabel(hit.RamMb, ci)));
        if (hit.GpuPercent >= 3) parts.Add(string.Format(ci, LangExtension.Get("fps_bg_gpu", null), hit.GpuPercent.ToString("0", ci)));
        // When nothing passes a threshold, the CPU figure is still shown so the line is never
        // bare.
        if (parts.Count == 0) parts.Add(string.Format(ci, LangExtension.Get("fps_bg_cpu", null), cpu.ToString("0", ci)));
        return string.Join("    ", parts);
    }

    /// <summary>
    /// 1536 MB gives "1.5 G" and 800 gives "800 M".
    /// </summary>
    private static string RamLabel(float mb, CultureInfo ci) =>
        mb >= 1024 ? (mb / 1024f).ToString("0.0", ci) + " G" : mb.ToString("0", ci) + " M";

    /// <summary>The entry of a per-second series at that second, indented, or an
    /// empty string when there is none.</summary>
    private static string At(string[]? series, int index)
    {
        // A missing series or an index past its end gives an empty string, so series shorter than
        // the FPS samples do not throw.
        if (series == null || index < 0 || index >= series.Length) return "";
        var bin = series[index];
        if (string.IsNullOrWhiteSpace(bin)) return "";
        return "    " + bin.Trim();
    }

    /// <summary>The whole session as one text: title, process, time span, summary,
    /// background use, advice and the per-second lines.</summary>
    public static string ToFile(FpsSessionVault.FpsSessionRow row)
    {
        var report = Build(row);
        var sb = new StringBuilder();
        // A blank title falls back to the process name.
        sb.AppendLine(string.IsNullOrWhiteSpace(row.Title) ? row.ProcessName : row.Title);
        sb.AppendLine(row.ProcessName);
        // The "g" format uses the current culture's short date and time.
        sb.AppendLine(row.StartedUtc.ToLocalTime().ToString("g") + " - " + row.EndedUtc.ToLocalTime().ToString("g"));
        sb.AppendLine(report.Summary);
        sb.AppendLine();
        sb.AppendLine(LangExtension.Get("fps_detail_bg", null));
        sb.AppendLine(report.Background);
        sb.AppendLine();
        sb.AppendLine(LangExtension.Get("fps_detail_advice", null));
        sb.AppendLine(report.Advice);
        sb.AppendLine();
        sb.AppendLine(LangExtension.Get("fps_detail_samples", null));
        foreach (var line in report.Lines) sb.AppendLine(line);
        return sb.ToString();
    }
}
