/*
 * Loads the newest finished tuning run from the history file and exposes its before and after
 * averages and lows, the settings it changed and the groups it tested. Latest parses the history
 * array and keeps the entries whose Phase is "done". It converts each with Read, which parses a
 * nested ViewJson string, and then picks one by date. Derived properties compute gain percentages
 * and age, and check whether the stored hardware matches this machine. Any parse or I/O failure
 * yields null instead of an exception.
 */
using System.IO;
using lanneren.Core;
using System.Text.Json;

namespace lanneren.Engine.Tune;

/// <summary>A changed setting in the last measured run.</summary>
public sealed record MeasuredChange(string Group, string Id, string Title, double Gain)
{
    // Internal ids are stable API; friendly labels resolve at runtime.
    static readonly Dictionary<string, string> StepKeys = new(StringComparer.Ordinal)
    {
        ["plan"] = "seek_step_plan",
        ["svc-all-off"] = "seek_step_svc_all_off",
        ["svc-all-on"] = "seek_step_svc_all_on",
        ["sys-gamemode-off"] = "seek_step_gamemode_off",
        ["sys-gamemode-on"] = "seek_step_gamemode_on",
        ["prio-normal"] = "seek_step_normal",
        ["prio-above"] = "seek_step_above",
        ["prio-high"] = "seek_step_high",
        ["timer-off"] = "seek_step_timer_off",
        ["timer-on"] = "seek_step_timer_on",
        ["focus-off"] = "seek_step_focus_off",
        ["focus-on"] = "seek_step_focus_on",
        ["cores-off"] = "seek_step_cores_off",
        ["cores-saved"] = "seek_step_cores_saved",
        ["cores-reserve"] = "seek_step_cores_reserve",
        ["cores-reserve2"] = "seek_step_cores_reserve2",
        ["shell-off"] = "seek_step_shell_off",
        ["shell-on"] = "seek_step_shell_on",
        ["cpumin-off"] = "seek_step_cpumin_off",
        ["cpumin-on"] = "seek_step_cpumin_on",
        ["standby-off"] = "seek_step_standby_off",
        ["standby-on"] = "seek_step_standby_on"
    };

    /// <summary>Localized label for UI; stable ids stay in code.</summary>
    public string Label => StepKeys.TryGetValue(Id, out var key) ? key.Get(Title) : Title;

    /// <summary>Plan, service and system changes.</summary>
    public bool IsBasic => Group is "plan" or "svc" or "sys";
}

/// <summary>The result of the last finished run.</summary>
public sealed class ConfiguratorMeasured
{
    /// <summary>Pro rows that can be measured.</summary>
    public static readonly string[] ProGroups =
        ["prio", "timer", "focus", "cores", "shell", "cpumin", "standby"];

    /// <summary>
    /// Read from the entry's AtUtc and forced to UTC kind; when it is missing or unparsable it is
    /// DateTime.MinValue, which sorts last.
    /// </summary>
    public DateTime AtUtc { get; private init; }
    public bool Pro { get; private init; }
    public string Cpu { get; private init; } = "";
    public string Gpu { get; private init; } = "";
    /// <summary>
    /// Read from the nested view JSON; a missing or non-numeric value reads as 0, and the gain
    /// percentages treat 0 as unknown.
    /// </summary>
    public double BeforeAvg { get; private init; }
    public double AfterAvg { get; private init; }
    public double BeforeLow { get; private init; }
    public double AfterLow { get; private init; }
    public bool PlanWins { get; private init; }
    /// <summary>Changed settings; empty when unknown.</summary>
    public IReadOnlyList<MeasuredChange> Changes { get; private init; } = [];

    /// <summary>Groups the last run measured; an empty set means unknown.</summary>
    public IReadOnlySet<string> MeasuredGroups { get; private init; } = new HashSet<string>();

    /// <summary>
    /// Gain is relative to the before value: BeforeAvg 80 and AfterAvg 92 give (92-80)/80*100 = 15.
    /// If either side is 0 or below, the result is 0 and no division happens.
    /// </summary>
    public double AvgGainPct => BeforeAvg > 0 && AfterAvg > 0 ? (AfterAvg - BeforeAvg) / BeforeAvg * 100 : 0;
    public double LowGainPct => BeforeLow > 0 && AfterLow > 0 ? (AfterLow - BeforeLow) / BeforeLow * 100 : 0;
    /// <summary>
    /// Whole days, truncated, and clamped at 0 so that a future timestamp never gives a negative
    /// age.
    /// </summary>
    public int AgeDays => (int)Math.Max(0, (DateTime.UtcNow - AtUtc).TotalDays);
    /// <summary>At least one measurable Pro group was actually tested.</summary>
    public bool AnyProMeasured => ProGroups.Any(MeasuredGroups.Contains);
    /// <summary>The basic group was measured.</summary>
    public bool PlanMeasured => MeasuredGroups.Contains("basic");

    /// <summary>Same CPU and same GPU as this machine.</summary>
    public bool SameHardware
    {
        get
        {
            var hw = HwProfile.Current;
            return Same(Cpu, hw.CpuName) && Same(Gpu, hw.GpuName);
        }
    }

    /// <summary>
    /// Returns the first change in the group, or null if there is none.
    /// </summary>
    public MeasuredChange? ChangeIn(string group) => Changes.FirstOrDefault(c => c.Group == group);

    public static string HistoryPath => Path.Combine(AppPaths.Data, "config", "history.json");

    /// <summary>The newest finished measurement; prefers a Pro run that measured an item.</summary>
    public static ConfiguratorMeasured? Latest()
    {
        try
        {
            if (!File.Exists(HistoryPath)) return null;
            // Reads and parses the whole file at once; a root that is not an array counts as no
            // history.
            using var doc = JsonDocument.Parse(File.ReadAllText(HistoryPath));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

            // Entries that fail to read are dropped, and the rest are ordered newest first.
            var done = doc.RootElement.EnumerateArray()
                .Where(e => Str(e, "Phase") == "done")
                .Select(Read)
                .Where(m => m is not null)
                .Cast<ConfiguratorMeasured>()
                .OrderByDescending(m => m.AtUtc)
                .ToList();
            // A Pro run wins only if it actually tested a Pro group; otherwise the newest finished
            // run of any kind is returned, or null when there is none.
            return done.FirstOrDefault(m => m.Pro && m.AnyProMeasured)
                   ?? done.FirstOrDefault();
        }
        catch { return null; }
    }

    static ConfiguratorMeasured? Read(JsonElement e)
    {
        try
        {
            // The run's details sit in a JSON string inside the entry and are parsed as a second
            // document; an empty or missing string skips the entry.
            var vj = Str(e, "ViewJson");
            if (vj.Length == 0) return null;
            using var view = JsonDocument.Parse(vj);
            var root = view.RootElement;

            var picks = new List<MeasuredChange>();
            if (root.TryGetProperty("Picks", out var p) && p.ValueKind == JsonValueKind.Array)
                foreach (var pk in p.EnumerateArray())
                    picks.Add(new MeasuredChange(Str(pk, "Group"), Str(pk, "Id"), Str(pk, "Title"), Num(pk, "Gain")));

            var measured = new HashSet<string>(StringComparer.Ordinal);
            // Only rows with State equal to 2 count as measured; rows without a Group are ignored,
            // and duplicates collapse in the set.
            if (root.TryGetProperty("Rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                foreach (var r in rows.EnumerateArray())
                    if (Num(r, "State") == 2)
                    {
                        var g = Str(r, "Group");
                        if (g.Length > 0) measured.Add(g);
                    }

            var at = e.TryGetProperty("AtUtc", out var atEl) && atEl.TryGetDateTime(out var dt)
                ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                : DateTime.MinValue;

            // Pro and PlanWins are true only for a literal JSON true; any other value reads as
            // false.
            return new ConfiguratorMeasured
            {
                AtUtc = at,
                Pro = e.TryGetProperty("Pro", out var pro) && pro.ValueKind == JsonValueKind.True,
                Cpu = Str(e, "Cpu"),
                Gpu = Str(e, "Gpu"),
                BeforeAvg = Num(root, "BeforeAvg"),
                AfterAvg = Num(root, "AfterAvg"),
                BeforeLow = Num(root, "BeforeLow"),
                AfterLow = Num(root, "AfterLow"),
                PlanWins = root.TryGetProperty("PlanWins", out var pw) && pw.ValueKind == JsonValueKind.True,
                Changes = picks,
                MeasuredGroups = measured
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns "" for a missing property or a non-string value, so callers never get null.
    /// </summary>
    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    /// <summary>
    /// A blank name on either side counts as a match, so a run with no recorded CPU or GPU never
    /// marks the hardware as different; otherwise names are trimmed and compared
    /// case-insensitively.
    /// </summary>
    static bool Same(string a, string b) =>
        string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)
        || string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
