/*
 * Picks one CPU temperature from a list of named samples, using a mode and an optional sensor
 * name. ReadModeFromApp gets both from the running App and falls back to Auto and an empty name on
 * any failure. TryResolve keeps samples whose name is not blank and that pass IsValidCelsius and
 * not IsExcludedName, then branches on the mode. Each branch falls back to TryResolveAuto when it
 * finds nothing, and so does any mode it does not handle. Results from that fallback always report
 * Mode Auto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace lanneren.Core;

/// <summary>
/// Resolves a single CPU temperature from an LHM snapshot according to settings mode
/// and optional preferred sensor name.
/// </summary>
public static partial class CpuTemperatureResolver
{
    public static string ModeSettingKey;
    public static string SensorSettingKey;
    public static string EffectiveMetricKey;
    private static string TempPrefix;

    /// <summary>
    /// Outputs are set to defaults first, so callers still get Auto and empty when no App exists or
    /// a read throws.
    /// </summary>
    public static void ReadModeFromApp(out CpuTempSourceMode mode, out string sensorName)
    {
        mode = CpuTempSourceMode.Auto;
        sensorName = string.Empty;
        try
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app) return;
            mode = ParseMode(app.CpuTempSourceMode);
            sensorName = app.CpuTempSourceSensor ?? string.Empty;
        }
        catch { /* defaults */ }
    }

    /// <summary>
    /// Returns false with a null result when samples are null or empty, when none are usable, or
    /// when the auto path finds no candidate.
    /// </summary>
    public static bool TryResolve(
        IReadOnlyList<CpuTempSample> samples,
        CpuTempSourceMode mode,
        string? preferredSensorName,
        out CpuTempResolveResult? result)
    {
        result = null;
        if (samples == null || samples.Count == 0)
            return false;

        var usable = samples.Where(s => !string.IsNullOrWhiteSpace(s.Name) && IsValidCelsius(s.Value) && !IsExcludedName(s.Name)).ToList();
        if (usable.Count == 0)
            return false;

        switch (mode)
        {
            case CpuTempSourceMode.MaxCores:
            {
                var cores = usable.Where(s => IsCoreLikeName(s.Name)).ToList();
                // With no core-like samples, the aggregate falls back to auto selection.
                if (cores.Count == 0)
                    return TryResolveAuto(usable, out result);
                var max = cores.Max(static s => s.Value);
                // SensorName carries a label here, not a real sensor name.
                result = new CpuTempResolveResult { Celsius = max, SensorName = "Max cores", Mode = mode };
                return true;
            }
            case CpuTempSourceMode.AvgCores:
            {
                var cores = usable.Where(s => IsCoreLikeName(s.Name)).ToList();
                if (cores.Count == 0)
                    return TryResolveAuto(usable, out result);
                // The average is taken in double, then cast: cores at 60, 61 and 62 give 61.
                var avg = cores.Average(static s => (double)s.Value);
                result = new CpuTempResolveResult { Celsius = (float)avg, SensorName = "Avg cores", Mode = mode };
                return true;
            }
            case CpuTempSourceMode.Sensor:
            {
                if (!string.IsNullOrWhiteSpace(preferredSensorName))
                {
                    // The match ignores case, and the first match in list order wins when names
                    // repeat.
                    var pick = usable.FirstOrDefault(s =>
                        string.Equals(s.Name, preferredSensorName, StringComparison.OrdinalIgnoreCase));
                    if (pick is not null)
                    {
                        result = new CpuTempResolveResult
                        {
                            Celsius = pick.Value,
                            SensorName = pick.Name,
                            Mode = mode,
                        };
                        return true;
                    }
                }
                // A blank preferred name or no match falls back to auto.
                return TryResolveAuto(usable, out result);
            }
            default:
                return TryResolveAuto(usable, out result);
        }
    }

    private static bool TryResolveAuto(IReadOnlyList<CpuTempSample> usable, out CpuTempResolveResult? result)
    {
        result = null;
        CpuTempSample? best = null;
        // Starting at int.MinValue lets the first non-negative score win.
        var bestScore = int.MinValue;

        foreach (var s in usable)
        {
            var score = ScoreAuto(s.Name);
            if (score < 0) continue;
            // On a tied score the hotter sample wins: scores 10 and 10 at 70 and 75 pick 75, and
            // equal values keep the earlier one.
            if (score > bestScore || (score == bestScore && best != null && s.Value > best.Value))
            {
                bestScore = score;
                best = s;
            }
        }

        if (best is null)
            return false;

        // A weak best score (5 or less) gives way to the hottest core-like sample, whatever that
        // sample's own score is. With cores at 55 and 68, the result is 68.
        if (bestScore <= 5)
        {
            var cores = usable.Where(s => IsCoreLikeName(s.Name)).ToList();
            if (cores.Count > 0)
            {
                var max = cores.Max(static s => s.Value);
                // The max comes from this same list, so a match within 0.01 always exists, and the
                // first one names the result.
                var pick = cores.First(s => Math.Abs(s.Value - max) < 0.01f);
                result = new CpuTempResolveResult
                {
                    Celsius = max,
                    SensorName = pick.Name,
                    Mode = CpuTempSourceMode.Auto,
                };
                return true;
            }
        }

        result = new CpuTempResolveResult
        {
            Celsius = best.Value,
            SensorName = best.Name,
            Mode = CpuTempSourceMode.Auto,
        };
        return true;
    }
}
