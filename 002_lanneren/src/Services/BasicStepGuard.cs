using System;
using System.Collections.Generic;
using System.Linq;
using lanneren.Core;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// The system guardian's record of Basic optimization steps: which steps are quarantined (kept
/// out of the next runs, a line of the user data vault's settings) and which disruption the app
/// causes on purpose (an Explorer restart), so that it is not blamed on a step.
/// </summary>
internal static class BasicStepGuard
{
    private const string QuarantineKey = "basic_step_quarantine";
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DateTime> Expected = new(StringComparer.Ordinal);

    /// <summary>The app is about to cause this disruption itself (e.g. "explorer-kill") within the next ms.</summary>
    public static void ExpectDisruption(string kind, int withinMs)
    {
        lock (Gate)
            Expected[kind] = DateTime.UtcNow.AddMilliseconds(Math.Max(0, withinMs));
        LiveTraceLog.Log("guardian", "expect " + kind + " " + withinMs + "ms");
    }

    /// <summary>The quarantined step ids, in the order they were quarantined.</summary>
    public static IReadOnlyList<string> Quarantined() =>
        (UserDataVault.GetSettingValue(QuarantineKey) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>Lets every quarantined step run again.</summary>
    public static void ClearQuarantine()
    {
        UserDataVault.UpsertSettingValue(QuarantineKey, "");
        LiveTraceLog.Log("guardian", "quarantine cleared");
    }
}
