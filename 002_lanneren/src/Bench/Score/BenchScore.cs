/*
 * Turns raw benchmark samples into integer scores for each category, then combines them into
 * Esport, Aaa, Gaming, Tasks and Overall scores. Each category takes the median of each sample
 * list and compares it with a reference value, then takes a geometric mean of those ratios times
 * 1000, so a result equal to the reference scores 1000. Aggregate sets the category scores first,
 * then the composites built from them, and calls RecomputePlatformScores last. Missing or empty
 * inputs give null rather than zero, and composites fall back to whichever parts exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanneRen.Bench.Common;
using LanneRen.Bench.Shared;
using static System.Math;

namespace LanneRen.Bench.Score;

public static class BenchScore
{
    /// <summary>
    /// Weighted geometric mean of median-to-reference ratios over the kernels in CpuWeights. A
    /// kernel with no samples is skipped and its weight dropped, so the other weights renormalize.
    /// For example, equal-weight ratios of 2 and 0.5 give exp(0) × 1000 = 1000.
    /// </summary>
    private static int? Cpu(CpuPart result, Dictionary<string, double> refs)
    {
        if (result?.Kernels is not { } kernels)
            return null;

        double logSum = 0, weightSum = 0;
        foreach (var (name, weight) in BenchSuite.CpuWeights)
        {
            if (!kernels.TryGetValue(name, out var samples) || samples.Count == 0)
                continue;

            var ratio = Stats.Median(samples) / refs[name];
            // The floor keeps Log defined when a median is zero or negative.
            logSum += weight * Log(Max(ratio, 1e-9));
            weightSum += weight;
        }

        if (weightSum <= 0)
            return null;

        return (int)Round(1000.0 * Exp(logSum / weightSum));
    }
    /// <summary>
    /// Returns the raw median latency in nanoseconds, not a score.
    /// </summary>
    private static int? RamLat(RamPart stats)
    {
        if (stats?.LatNs is not { Count: > 0 } latencies)
            return null;

        return (int)Round(Stats.Median(latencies));
    }
    /// <summary>
    /// Read bandwidth is required. Write, copy and latency are optional, and each counts equally in
    /// the mean.
    /// </summary>
    private static int? Ram(RamPart stats)
    {
        if (stats?.ReadGbs is not { Count: > 0 } reads)
            return null;

        var logSum = Log(Stats.Median(reads) / 20.0);
        var count = 1;

        if (stats.WriteGbs is { Count: > 0 } writes)
        {
            logSum += Log(Stats.Median(writes) / 20.0);
            count++;
        }

        if (stats.CopyGbs is { Count: > 0 } copies)
        {
            logSum += Log(Stats.Median(copies) / 20.0);
            count++;
        }

        if (stats.LatNs is { Count: > 0 } latencies)
        {
            // Latency is inverted because lower is better, so 40 ns gives a ratio of 2.
            logSum += Log(80.0 / Max(Stats.Median(latencies), 1.0));
            count++;
        }

        return (int)Round(1000.0 * Exp(logSum / count));
    }
    /// <summary>
    /// Needs 3D frame rates. The compute rate, if present, is averaged in equally, so 120 fps alone
    /// scores 2000.
    /// </summary>
    private static int? Gpu(Gpu3dPart? stats, GpuComputePart? compute)
    {
        if (stats?.AvgFps is not { Count: > 0 } fpsList)
            return null;

        var logSum = Log(Stats.Median(fpsList) / 60.0);
        var count = 1;

        if (compute?.Rate is { Count: > 0 } rates)
        {
            logSum += Log(Stats.Median(rates) / 20.0);
            count++;
        }

        return (int)Round(1000.0 * Exp(logSum / count));
    }
    private static int? Web(BrowserResult p)
    {
        // Only a run whose status is exactly "ok" is scored.
        if (p == null || p.Status != "ok" || p.AvgFps is not { Count: > 0 } fpsList)
            return null;

        var logSum = Log(Stats.Median(fpsList) / 60.0);
        var count = 1;

        foreach (var (times, reference) in new[] { (p.JsMs, 50.0), (p.DomBuildMs, 30.0), (p.StyleMs, 20.0) })
        {
            if (times is not { Count: > 0 })
                continue;

            // Times are inverted because lower is better. The 1e-3 floor avoids dividing by zero.
            logSum += Log(reference / Max(Stats.Median(times), 1e-3));
            count++;
        }

        return (int)Round(1000.0 * Exp(logSum / count));
    }
    /// <summary>
    /// The single-thread ratio is required. A missing multi-thread ratio falls back to the
    /// single-thread one, and the two are blended 70/30.
    /// </summary>
    private static int? GameCpu(GameCpuPart stats)
    {
        var single = RatioMean(stats?.T1, BenchSuite.GameRef1T);
        if (!single.HasValue)
            return null;

        var multi = RatioMean(stats.T8, BenchSuite.GameRef8T) ?? single.GetValueOrDefault();
        return Geometric(new (double, double)[] { (0.7, single.GetValueOrDefault() * 1000), (0.3, multi * 1000) });
    }
    private static int? Arena(ArenaPart result)
    {
        if (result == null || result.GpuBound)
            return null;

        if (result.AvgFps <= 0 || result.Low1 <= 0)
            return null;

        // Geometric mean of AvgFps and Low1, times 4. For example, 100 and 64 give 80 × 4 = 320.
        return (int)Round(Sqrt(result.AvgFps * result.Low1) * 4);
    }
    private static double? RatioMean(Dictionary<string, List<double>> results, Dictionary<string, double> refs)
    {
        if (results == null)
            return null;

        double logSum = 0;
        var count = 0;
        foreach (var (name, reference) in refs)
        {
            if (!results.TryGetValue(name, out var samples) || samples.Count == 0)
                continue;

            logSum += Log(Max(Stats.Median(samples) / reference, 1e-9));
            count++;
        }

        // Null when no referenced entry had samples.
        return count > 0 ? Exp(logSum / count) : null;
    }
    /// <summary>
    /// Weighted harmonic mean. Weights are normalized, and values are floored at 1. For example,
    /// (0.6, 1000) and (0.3, 500) give 1 / (0.667/1000 + 0.333/500) = 750.
    /// </summary>
    private static int Harmonic((double, double)[] values)
    {
        var weightSum = values.Sum(x => x.Item1);
        var inverse = values.Sum(x => x.Item1 / weightSum / Max(x.Item2, 1d));
        return (int)Round(1 / inverse);
    }
    /// <summary>
    /// Weighted geometric mean with normalized weights and values floored at 1. An empty array
    /// would return 1, so callers pass at least one entry.
    /// </summary>
    private static int Geometric((double, double)[] values)
    {
        var weightSum = values.Sum(x => x.Item1);
        var logSum = values.Sum(x => x.Item1 / weightSum * Log(Max(x.Item2, 1d)));
        return (int)Round(Exp(logSum));
    }

    public static ScoreInfo Compute(BenchParts r) => Aggregate(r);

    public static ScoreInfo Aggregate(BenchParts r)
    {
        var inf = new ScoreInfo();

        inf.Cpu1t = Cpu(r.Cpu1t, BenchSuite.CpuRef1T);
        inf.Cpuall = Cpu(r.Cpuall, BenchSuite.CpuRefAll);
        inf.Ram = Ram(r.Ram);
        inf.Gpu3d = Gpu(r.Gpu3d, r.Gpucompute);
        inf.Browser = Web(r.Browser);
        inf.Gamecpu = GameCpu(r.Gamecpu);
        inf.Arena = Arena(r.Arena);

        if (inf.Gamecpu is { } gameCpu)
        {
            var esport = new List<(double, double)> { (0.6, gameCpu) };
            if (RamLat(r.Ram) is { } latNs)
                esport.Add((0.1, 1000.0 * 80 / Max(latNs, 1)));
            if (inf.Arena is { } arena)
                esport.Add((0.3, arena));
            // With a harmonic mean, a weak part pulls Esport down more than a geometric mean
            // would.
            inf.Esport = Harmonic(esport.ToArray());
        }

        if (inf.Gpu3d is { } gpu && inf.Gamecpu is { } cpu)
            inf.Aaa = Geometric(new (double, double)[] { (0.7, gpu), (0.3, cpu) });

        // The composites read only fields set above, so this call must come last.
        RecomputePlatformScores(inf);
        return inf;
    }
    public static void RecomputePlatformScores(ScoreInfo info)
    {
        // If both scores exist they are averaged equally. Otherwise the one that exists is used,
        // or null.
        if (info.Esport is { } esport && info.Aaa is { } aaa)
            info.Gaming = Geometric(new (double, double)[] { (0.5, esport), (0.5, aaa) });
        else
            info.Gaming = info.Esport ?? info.Aaa;

        var tasks = new List<(double, double)>();
        if (info.Cpu1t is { } cpu1t)
            tasks.Add((0.3, cpu1t));
        if (info.Cpuall is { } cpuAll)
            tasks.Add((0.3, cpuAll));
        if (info.Ram is { } ram)
            tasks.Add((0.2, ram));
        if (info.Browser is { } browser)
            tasks.Add((0.2, browser));

        info.Tasks = tasks.Count > 0 ? Geometric(tasks.ToArray()) : null;
        // True when some, but not all four, task parts were present.
        info.TasksPartial = tasks.Count is > 0 and < 4;

        if (info.Gaming is { } gaming && info.Tasks is { } taskScore)
            info.Overall = Geometric(new (double, double)[] { (0.5, gaming), (0.5, taskScore) });
        else
            info.Overall = info.Gaming ?? info.Tasks;
    }
}
