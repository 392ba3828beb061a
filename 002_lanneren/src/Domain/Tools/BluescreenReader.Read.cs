using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace lanneren.Domain.Tools;

/// <summary>
/// The reading half: the bug check and unexpected power-loss events of the System log, each with
/// its dump, and the dumps no event names.
/// </summary>
internal static partial class BluescreenReader
{
    private const string BugCheckProvider = "Microsoft-Windows-WER-SystemErrorReporting";
    private const string PowerProvider = "Microsoft-Windows-Kernel-Power";

    /// <summary>Events this reader turns into hits, so the System log pass skips them.</summary>
    internal static bool IsOwnEvent(string provider, int id) =>
        (id == 1001 && (string.Equals(provider, BugCheckProvider, StringComparison.OrdinalIgnoreCase) || string.Equals(provider, "BugCheck", StringComparison.OrdinalIgnoreCase)))
        || (id == 41 && string.Equals(provider, PowerProvider, StringComparison.OrdinalIgnoreCase));

    internal static IReadOnlyList<CrashHit> Read(Action<double> progress)
    {
        progress(0);
        var dumps = new List<(string Path, DateTime When)>();
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var cutoff = DateTime.Now.AddDays(-CrashLogReader.Days);
        if (windir.Length > 0)
        {
            var mini = Path.Combine(windir, "Minidump");
            if (Directory.Exists(mini))
                foreach (var file in Directory.EnumerateFiles(mini, "*.dmp"))
                    if (TryStamp(file, out var when) && when >= cutoff) dumps.Add((file, when));
            var full = Path.Combine(windir, "MEMORY.DMP");
            if (TryStamp(full, out var fullWhen) && fullWhen >= cutoff) dumps.Add((full, fullWhen));
        }
        progress(0.3);
        var hits = new List<CrashHit>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var xpath = "*[System[((Provider[@Name='" + BugCheckProvider + "'] or Provider[@Name='BugCheck']) and EventID=1001) or (Provider[@Name='"
            + PowerProvider + "'] and EventID=41)] and System[TimeCreated[timediff(@SystemTime) <= 3888000000]]]";
        var query = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };
        using (var reader = new EventLogReader(query))
        {
            while (hits.Count < MaxHits)
            {
                using var ev = reader.ReadEvent();
                if (ev is null) break;
                var when = ev.TimeCreated?.ToLocalTime() ?? DateTime.MinValue;
                var props = ev.Properties;
                string Prop(int i) => props is not null && props.Count > i ? props[i].Value?.ToString()?.Trim() ?? "" : "";
                if (ev.Id == 41)
                {
                    // Kernel-Power 41: the first property is the bug check code in decimal (0 for a plain power loss).
                    uint.TryParse(Prop(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stop);
                    hits.Add(new CrashHit
                    {
                        Id = ev.RecordId ?? when.Ticks, When = when, Kind = "power", Source = ev.ProviderName ?? "", EventId = ev.Id,
                        Code = stop == 0 ? "" : "0x" + stop.ToString("X8"), Message = CrashLogReader.SafeDescription(ev),
                    });
                    continue;
                }
                var code = StopCode(Prop(0));
                if (code == 0) code = StopCode(CrashLogReader.SafeDescription(ev));
                var dump = Prop(1);
                if (dump.Length == 0 || !File.Exists(dump))
                    dump = dumps.Where(d => !used.Contains(d.Path) && Math.Abs((d.When - when).TotalMinutes) <= 15).Select(d => d.Path).FirstOrDefault() ?? "";
                if (dump.Length > 0) used.Add(dump);
                hits.Add(new CrashHit
                {
                    Id = ev.RecordId ?? when.Ticks, When = when, AppName = "Bluescreen", ExePath = dump, Kind = "bsod",
                    Code = code == 0 ? "" : "0x" + code.ToString("X8"), Source = ev.ProviderName ?? "", EventId = ev.Id,
                    Parameters = Prop(0), Message = StopName(code),
                });
            }
        }
        progress(0.8);
        foreach (var (path, when) in dumps)
        {
            if (hits.Count >= MaxHits) break;
            if (used.Contains(path)) continue;
            hits.Add(new CrashHit { Id = when.Ticks, When = when, AppName = "Bluescreen", ExePath = path, Kind = "bsod" });
        }
        progress(1);
        return hits;
    }

    /// <summary>The eight hex digits after the first "0x" of a bug check text, or 0.</summary>
    private static uint StopCode(string text)
    {
        var i = text.IndexOf("0x", StringComparison.OrdinalIgnoreCase);
        if (i < 0 || i + 10 > text.Length) return 0;
        return uint.TryParse(text.AsSpan(i + 2, 8), NumberStyles.HexNumber, null, out var code) ? code : 0;
    }
}
