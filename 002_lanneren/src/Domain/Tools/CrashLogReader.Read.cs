using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;

namespace lanneren.Domain.Tools;

/// <summary>
/// The reading half of the crash log reader: the event-log queries, the parsers of the three
/// program events, the System log pass, the merge of duplicates and the report-folder lookup.
/// </summary>
internal static partial class CrashLogReader
{
    static CrashLogReader()
    {
        // 45 days in milliseconds, the look-back of both queries.
        const string since = "TimeCreated[timediff(@SystemTime) <= 3888000000]";
        ApplicationXPath = "*[System[(Provider[@Name='Application Error'] or Provider[@Name='Application Hang'] or Provider[@Name='.NET Runtime'] or Provider[@Name='Windows Error Reporting']) and " + since + "]]";
        SystemXPath = "*[System[(Level=1 or Level=2) and " + since + "]]";
        WerCrash = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "APPCRASH", "BEX", "BEX64", "MoAppCrash", "CLR20r3", "AppHangB1", "MoAppHang" };
        MergeGap = TimeSpan.FromMinutes(2);
        Readers.ProgramLog = ReadProgram;
        Readers.SystemLog = ReadSystem;
        Lambdas.BluescreenRead = BluescreenReader.Read;
        Lambdas.ByWhen = (a, b) => b.When.CompareTo(a.When);
        Lambdas.ByWhenDescending = (a, b) => b.When.CompareTo(a.When);
        Lambdas.NotBlank = s => s is not null && s.Trim().Length > 0;
        Lambdas.PropertyText = p => p.Value?.ToString() ?? "";
        SetupReadAllCalls(); SetupInspectCalls(); SetupDescribeCalls(); SetupReadProgramCalls(); SetupParseProgramCalls();
        SetupParseFaultCalls(); SetupParseDotnetCalls(); SetupParseWerCalls(); SetupMergeCalls(); SetupSortCalls();
        SetupReadSystemCalls(); SetupPropertyKeyCalls(); SetupLineValueCalls(); SetupSafeDescriptionCalls(); SetupSplitLinesCalls();
        SetupLastExePathCalls(); SetupNormalizeCodeCalls(); SetupClipCalls(); SetupWhenCalls(); SetupHitKeyCalls();
        SetupReadDataCalls(); SetupCleanPathCalls(); SetupFileNameCalls(); SetupDisplayCalls(); SetupCodeCalls();
        SetupFolderCalls(); SetupFindFolderCalls(); SetupNewestWerCalls(); SetupReportFolderCalls(); SetupLocalFolderCalls();
        SetupProgramDataCalls();
    }

    /// <summary>
    /// Reads the program crashes, the Blue Screens and the System errors of the last days. Each
    /// of the three steps may fail alone; the batch fails only when nothing could be read.
    /// </summary>
    internal static CrashLogBatch Read(Action<double> progress)
    {
        if (!IsAllowed()) return new CrashLogBatch(NoHits(), true, "");
        var state = new ReadState { all = NewHitList(), errors = NewErrorList(), progress = progress };
        state.Run("Application: ", 0.0, 0.45, Readers.ProgramLog);
        state.Run("Bluescreen: ", 0.45, 0.7, Lambdas.BluescreenRead);
        state.Run("System: ", 0.7, 1.0, Readers.SystemLog);
        progress?.Invoke(1.0);
        state.all.Sort(Lambdas.ByWhen);
        var failed = state.failed > 0 && state.all.Count == 0;
        return new CrashLogBatch(state.all, failed, string.Join("\n", state.errors.Distinct()));
    }

    /// <summary>
    /// The folder, the report lines and (for a Blue Screen) the dump facts of one hit.
    /// </summary>
    internal static CrashInspect Inspect(CrashHit hit)
    {
        if (hit is null || !InspectAllowed()) return CrashInspect.Empty;
        if (hit.IsBluescreen)
        {
            var facts = BluescreenDumpReader.Read(hit.ExePath);
            return new CrashInspect(DumpFolder(hit.ExePath), NoWerLines(), facts);
        }
        if (!hit.IsProgram) return CrashInspect.Empty;
        var folder = FindFolder(hit);
        return new CrashInspect(folder, folder is null ? NoWerLines() : ReadWer(folder), null!);
    }

    /// <summary>The message of an error, or its type name when the message is blank.</summary>
    internal static string Describe(Exception ex)
    {
        var message = ex.Message;
        return IsBlank(message) ? ex.GetType().Name : message.Trim();
    }

    /// <summary>The provider name without the "Microsoft-Windows-" prefix most providers carry.</summary>
    internal static string FriendlySource(string provider)
    {
        if (string.IsNullOrWhiteSpace(provider)) return "";
        const string prefix = "Microsoft-Windows-";
        var s = provider.Trim();
        return s.Length > prefix.Length && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? s.Substring(prefix.Length) : s;
    }

    /// <summary>The event's formatted message, or "" when the provider's message file is missing.</summary>
    internal static string SafeDescription(EventRecord ev)
    {
        try
        {
            var text = ev.FormatDescription();
            return DescriptionBlank(text) ? "" : text.Trim();
        }
        catch
        {
            return "";
        }
    }

    private static IReadOnlyList<CrashHit> ReadProgram(Action<double> progress)
    {
        progress(0);
        var query = new EventLogQuery("Application", PathType.LogName, ApplicationXPath) { ReverseDirection = true };
        var hits = new List<CrashHit>();
        using (var reader = new EventLogReader(query))
        {
            for (var scanned = 0; scanned < MaxProgramScan; scanned++)
            {
                using var ev = reader.ReadEvent();
                if (ev is null) break;
                var hit = ParseProgram(ev);
                if (hit is not null) hits.Add(hit);
                if (scanned % 50 == 0) progress(scanned / (double)MaxProgramScan);
            }
        }
        var merged = Merge(hits);
        if (merged.Count > MaxProgramHits) merged.RemoveRange(MaxProgramHits, merged.Count - MaxProgramHits);
        progress(1);
        return merged;
    }

    private static CrashHit ParseProgram(EventRecord ev)
    {
        var provider = ev.ProviderName ?? "";
        var id = ev.Id;
        var data = ReadData(ev);
        if (data.Count == 0) return null;
        if (provider.Equals("Application Error", StringComparison.OrdinalIgnoreCase) && id == 1000) return ParseFault(ev, data, false);
        if (provider.Equals("Application Hang", StringComparison.OrdinalIgnoreCase) && id == 1002) return ParseFault(ev, data, true);
        if (provider.Equals(".NET Runtime", StringComparison.OrdinalIgnoreCase) && id == 1026) return ParseDotnet(ev, data[0]);
        if (provider.Equals("Windows Error Reporting", StringComparison.OrdinalIgnoreCase) && id == 1001) return ParseWer(ev, data);
        return null;
    }

    /// <summary>
    /// Application Error 1000 (app, version, stamp, module, version, stamp, code, offset, pid,
    /// start, path, module path) and Application Hang 1002 (app, version, pid, start, end, path).
    /// </summary>
    private static CrashHit ParseFault(EventRecord ev, List<string> data, bool hang)
    {
        string At(int i) => data.Count > i ? data[i].Trim() : "";
        var exe = FileName(At(0));
        var path = CleanPath(At(hang ? 5 : 10));
        if (path.Length == 0) path = LastExePath(data);
        var hit = NewHit(ev, exe);
        hit.ExePath = path;
        hit.Version = At(1);
        hit.Kind = hang ? "hang" : "fault";
        if (!hang)
        {
            hit.Code = NormalizeCode(At(6));
            hit.Module = FileName(At(3));
            hit.Offset = At(7);
        }
        hit.Pid = At(hang ? 2 : 8);
        hit.IsGame = LooksLikeGame(path);
        return hit;
    }

    /// <summary>.NET Runtime 1026: one text with "Application:" and "Exception Info:" lines.</summary>
    private static CrashHit ParseDotnet(EventRecord ev, string text)
    {
        var exe = FileName(LineValue(text, "Application:"));
        if (exe.Length == 0) return null;
        var path = CleanPath(LineValue(text, "Application Path:"));
        var info = LineValue(text, "Exception Info:");
        var colon = info.IndexOf(':');
        var code = colon > 0 ? info.Substring(0, colon).Trim() : info.Trim();
        var hit = NewHit(ev, exe);
        hit.ExePath = path;
        hit.Kind = "dotnet";
        hit.Code = code.Contains(' ') ? "" : code;
        hit.Message = Clip(text);
        hit.IsGame = LooksLikeGame(path);
        return hit;
    }

    /// <summary>
    /// Windows Error Reporting 1001: bucket, type, event name, response, cab, then P1..P10
    /// (DataAt(1) is P1, the application).
    /// </summary>
    private static CrashHit ParseWer(EventRecord ev, List<string> data)
    {
        if (data.Count < 6) return null;
        var name = data[2].Trim();
        if (name.Length == 0 || !WerCrash.Contains(name)) return null;
        var d = new EventData { data = data };
        var exe = FileName(DataAt(1, ref d));
        if (exe.Length == 0) return null;
        var clr = name.Equals("CLR20r3", StringComparison.OrdinalIgnoreCase);
        var hit = NewHit(ev, exe);
        hit.Kind = name.Contains("Hang", StringComparison.OrdinalIgnoreCase) ? "hang" : clr ? "dotnet" : "fault";
        var code = DataAt(clr ? 9 : 7, ref d);
        hit.Code = code.Length == 0 || clr ? code : NormalizeCode(code);
        hit.Message = Clip(SafeDescription(ev));
        hit.Version = DataAt(2, ref d);
        hit.Module = FileName(DataAt(4, ref d));
        return hit;
    }

    /// <summary>A program hit of the event: its id, time, program name and source.</summary>
    private static CrashHit NewHit(EventRecord ev, string exe)
    {
        var hit = new CrashHit();
        var rid = ev.RecordId;
        hit.Id = rid.HasValue ? rid.GetValueOrDefault() : HitKey(exe, ev.TimeCreated);
        hit.When = When(ev);
        hit.AppName = Display(exe);
        hit.ExeName = exe;
        hit.Source = ev.ProviderName ?? "";
        hit.EventId = ev.Id;
        return hit;
    }

    /// <summary>
    /// Folds each error-report hit into the fault, hang or .NET hit of the same crash (same kind,
    /// same program, within MergeGap); a report with no partner stays as its own hit. Newest first.
    /// </summary>
    internal static List<CrashHit> Merge(List<CrashHit> hits)
    {
        var merged = new List<CrashHit>(hits.Count);
        foreach (var hit in hits)
            if (IsOwnEventHit(hit)) merged.Add(hit);
        foreach (var hit in hits)
        {
            if (IsOwnEventHit(hit)) continue;
            var match = new MatchState { extra = hit };
            var i = merged.FindIndex(match.Matches);
            if (i < 0) { merged.Add(hit); continue; }
            var copy = merged[i] with { };
            if (copy.Message.Length == 0) copy.Message = hit.Message;
            if (copy.ExePath.Length == 0 && hit.ExePath.Length > 0) copy.ExePath = hit.ExePath;
            merged[i] = copy;
        }
        merged.Sort(Lambdas.ByWhenDescending);
        return merged;
    }

    /// <summary>A hit read from the crash's own event (not an error-report echo of it).</summary>
    private static bool IsOwnEventHit(CrashHit hit) => !hit.Source.Equals("Windows Error Reporting", StringComparison.OrdinalIgnoreCase);

    /// <summary>Two hits from different sources about the same program, minutes apart at most.</summary>
    internal static bool SameCrash(CrashHit a, CrashHit b)
    {
        if (a.Kind != b.Kind || a.Source == b.Source) return false;
        if (!a.ExeName.Equals(b.ExeName, StringComparison.OrdinalIgnoreCase)) return false;
        if (a.When == DateTime.MinValue || b.When == DateTime.MinValue) return true;
        return Math.Abs((a.When - b.When).TotalMinutes) <= MergeGap.TotalMinutes;
    }

    /// <summary>
    /// Errors and critical events of the System log, one hit per provider, id and data; repeats
    /// raise the first hit's Repeat. Blue Screen events are left to BluescreenReader.
    /// </summary>
    private static IReadOnlyList<CrashHit> ReadSystem(Action<double> progress)
    {
        progress(0);
        var query = new EventLogQuery("System", PathType.LogName, SystemXPath) { ReverseDirection = true };
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var hits = new List<CrashHit>();
        using (var reader = new EventLogReader(query))
        {
            for (var scanned = 0; scanned < MaxSystemScan; scanned++)
            {
                using var ev = reader.ReadEvent();
                if (ev is null) break;
                if (scanned % 50 == 0) progress(scanned / (double)MaxSystemScan);
                var provider = ev.ProviderName ?? "";
                var id = ev.Id;
                if (BluescreenReader.IsOwnEvent(provider, id)) continue;
                var key = string.Concat(new[] { provider, "|", id.ToString(), "|", PropertyKey(ev) });
                if (seen.TryGetValue(key, out var at))
                {
                    var copy = hits[at] with { };
                    copy.Repeat = hits[at].Repeat + 1;
                    hits[at] = copy;
                    continue;
                }
                if (hits.Count >= MaxSystemHits) continue;
                var text = SafeDescription(ev);
                if (text.Length == 0) text = string.Join(" ", ReadData(ev).Where(Lambdas.NotBlank));
                seen[key] = hits.Count;
                var hit = new CrashHit();
                var rid = ev.RecordId;
                hit.Id = rid.HasValue ? rid.GetValueOrDefault() : HitKey(key, ev.TimeCreated);
                hit.When = When(ev);
                hit.AppName = FriendlySource(provider);
                hit.Kind = "system";
                hit.Source = provider;
                hit.EventId = id;
                hit.Message = Clip(text);
                var level = ev.Level;
                if (level.HasValue) hit.IsCritical = level.GetValueOrDefault() == 1;
                hits.Add(hit);
            }
        }
        progress(1);
        return hits;
    }

    private static string PropertyKey(EventRecord ev)
    {
        var props = ev.Properties;
        if (props is null || props.Count == 0) return "";
        return string.Join("|", props.Select(Lambdas.PropertyText));
    }

    /// <summary>The text after "key" on the first line that starts with it, or "".</summary>
    private static string LineValue(string text, string key)
    {
        if (string.IsNullOrEmpty(text)) return "";
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.StartsWith(key, StringComparison.OrdinalIgnoreCase) && line.Length > key.Length)
                return line.Substring(key.Length).Trim();
        }
        return "";
    }

    /// <summary>The last data item that is a path to an .exe.</summary>
    private static string LastExePath(List<string> data)
    {
        for (var i = data.Count - 1; i >= 0; i--)
        {
            var path = CleanPath(data[i]);
            if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return path;
        }
        return "";
    }

    /// <summary>An exception code as 0x and eight upper-case hex digits.</summary>
    private static string NormalizeCode(string code)
    {
        var s = (code ?? "").Replace("0x", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (s.Length == 0) return "";
        if (s.Length > 8) s = s.Substring(s.Length - 8, 8);
        return "0x" + s.ToUpperInvariant();
    }

    private static string Clip(string text)
    {
        var s = (text ?? "").Trim();
        return s.Length <= MaxMessage ? s : s.Substring(0, MaxMessage);
    }

    private static DateTime When(EventRecord ev)
    {
        var created = ev.TimeCreated;
        if (!created.HasValue) return DateTime.MinValue;
        var value = created.GetValueOrDefault();
        return value.ToLocalTime();
    }

    /// <summary>A stand-in id for an event without a record id: the text and the time.</summary>
    private static long HitKey(string text, DateTime? created)
    {
        long key = (text ?? "").ToLowerInvariant().GetHashCode();
        if (created.HasValue) key = (key << 32) ^ created.GetValueOrDefault().Ticks;
        return key;
    }

    /// <summary>The values of the event's Data elements, in order.</summary>
    private static List<string> ReadData(EventRecord ev)
    {
        var list = new List<string>();
        var xml = ev.ToXml();
        if (string.IsNullOrWhiteSpace(xml)) return list;
        foreach (var element in XDocument.Parse(xml).Descendants())
            if (element.Name.LocalName == "Data") list.Add(element.Value);
        return list;
    }

    /// <summary>A full path taken from event data, or "" when the text is no path.</summary>
    private static string CleanPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var s = path.Trim().Trim('"').Replace('/', '\\');
        return s.Contains(":\\", StringComparison.Ordinal) || s.StartsWith("\\\\", StringComparison.Ordinal) ? s : "";
    }

    private static string FileName(string path)
    {
        var s = (path ?? "").Trim().Trim('"');
        return s.Length == 0 ? "" : Path.GetFileName(s);
    }

    /// <summary>"game.exe" shown as "Game".</summary>
    private static string Display(string exe)
    {
        var s = (exe ?? "").Trim().Trim('"');
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
        if (s.Length == 0) return "";
        return char.IsLower(s[0]) ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
    }

    private static readonly string[] GameFolders =
        { "steamapps", "Epic Games", "Riot Games", "GOG Games", "XboxGames", "Ubisoft Game Launcher", "EA Games", "Battle.net", "\\Games\\" };

    private static bool LooksLikeGame(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        foreach (var folder in GameFolders)
            if (path.Contains(folder, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>The folder of a dump file that exists, else null.</summary>
    private static string DumpFolder(string dump)
    {
        if (string.IsNullOrEmpty(dump) || !File.Exists(dump)) return null;
        var dir = Path.GetDirectoryName(dump);
        return dir is not null && Directory.Exists(dir) ? dir : null;
    }

    /// <summary>
    /// The folder that holds the crash's dumps or report: the user's CrashDumps folder when it has
    /// a dump of the program, a CrashDumps folder beside the program, else the newest report folder.
    /// </summary>
    private static string FindFolder(CrashHit hit)
    {
        var exe = hit.ExeName;
        if (exe.Length > 0)
        {
            var local = Local("CrashDumps");
            if (HasDump(local, exe)) return local;
        }
        var path = hit.ExePath;
        var dir = path.Length > 0 ? Path.GetDirectoryName(path) : null;
        if (!string.IsNullOrWhiteSpace(dir))
        {
            var beside = Path.Combine(dir, "CrashDumps");
            if (Directory.Exists(beside)) return beside;
        }
        return exe.Length > 0 ? NewestWer(exe) : null;
    }

    private static bool HasDump(string folder, string exe)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
        return Directory.EnumerateFiles(folder, exe + "*.dmp").Any();
    }

    private static readonly string[] WerRoots =
        { "Microsoft\\Windows\\WER\\ReportArchive", "Microsoft\\Windows\\WER\\ReportQueue" };

    /// <summary>The newest error-report folder whose name holds the program's name, or null.</summary>
    private static string NewestWer(string exe)
    {
        var name = Path.GetFileNameWithoutExtension(exe);
        string best = null;
        var newest = DateTime.MinValue;
        foreach (var sub in WerRoots)
        {
            foreach (var root in new[] { Local(sub), ProgramData(sub) })
            {
                if (root.Length == 0 || !Directory.Exists(root)) continue;
                foreach (var folder in Directory.EnumerateDirectories(root))
                {
                    if (!Path.GetFileName(folder).Contains(name, StringComparison.OrdinalIgnoreCase)) continue;
                    var time = Directory.GetLastWriteTime(folder);
                    if (time >= newest) { newest = time; best = folder; }
                }
            }
        }
        return best;
    }

    private static string Local(string part)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return root.Length == 0 ? "" : Path.Combine(root, part);
    }

    private static string ProgramData(string part)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return root.Length == 0 ? "" : Path.Combine(root, part);
    }

    /// <summary>
    /// The signature lines of the newest .wer report in the folder, as (name, value) pairs:
    /// Sig[n].Name/Sig[n].Value and DynamicSig[n].Name/.Value, then FriendlyEventName and AppPath.
    /// A name seen twice keeps its first value.
    /// </summary>
    internal static IReadOnlyList<(string, string)> ReadWer(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return NoWerLines();
        var file = new DirectoryInfo(folder).EnumerateFiles("*.wer").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (file is null) return NoWerLines();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(file.FullName))
        {
            var eq = line.IndexOf('=');
            if (eq > 0) values.TryAdd(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
        }
        var lines = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var prefix in new[] { "Sig", "DynamicSig" })
        {
            for (var i = 0; values.TryGetValue(prefix + "[" + i + "].Name", out var name); i++)
                if (values.TryGetValue(prefix + "[" + i + "].Value", out var value) && name.Length > 0 && value.Length > 0)
                    lines.TryAdd(name, (name, value));
        }
        foreach (var key in new[] { "FriendlyEventName", "AppPath" })
            if (values.TryGetValue(key, out var value) && value.Length > 0)
                lines.TryAdd(key, (key, value));
        return lines.Values.ToList();
    }

    private static unsafe void InitParseFaultCalls()
    {
        ParseFaultCalls = new nint[]
        {
            (nint)(delegate*<List<string>, int, string>)(&FaultItem),
            (nint)(delegate*<string, string>)(&FaultFileName),
            (nint)(delegate*<string, int>)(&FaultLength),
            (nint)(delegate*<List<string>, int>)(&FaultDataCount),
            (nint)(delegate*<string, string>)(&FaultTrim),
            (nint)(delegate*<string, string>)(&FaultCode),
            (nint)(delegate*<string, string>)(&FaultCleanPath),
            (nint)(delegate*<List<string>, string>)(&FaultLastExePath),
            (nint)(delegate*<CrashHit>)(&NewFaultHit),
            (nint)(delegate*<EventRecord, long?>)(&FaultRecordIdOf),
            (nint)(delegate*<ref long?, bool>)(&FaultHasRecordId),
            (nint)(delegate*<EventRecord, DateTime?>)(&FaultCreated),
            (nint)(delegate*<string, DateTime?, long>)(&FaultKey),
            (nint)(delegate*<ref long?, long>)(&FaultRecordValue),
            (nint)(delegate*<CrashHit, long, void>)(&SetFaultId),
            (nint)(delegate*<EventRecord, DateTime>)(&FaultWhen),
            (nint)(delegate*<CrashHit, DateTime, void>)(&SetFaultWhen),
            (nint)(delegate*<string, string>)(&FaultDisplay),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultAppName),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultExeName),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultExePath),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultVersion),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultKind),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultCode),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultModule),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultOffset),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultPid),
            (nint)(delegate*<EventRecord, string>)(&FaultProvider),
            (nint)(delegate*<CrashHit, string, void>)(&SetFaultSource),
            (nint)(delegate*<EventRecord, int>)(&FaultEventId),
            (nint)(delegate*<CrashHit, int, void>)(&SetFaultEventId),
            (nint)(delegate*<string, bool>)(&FaultLooksLikeGame),
            (nint)(delegate*<CrashHit, bool, void>)(&SetFaultIsGame),
        };
    }

    private static unsafe void InitParseDotnetCalls()
    {
        ParseDotnetCalls = new nint[]
        {
            (nint)(delegate*<string, string, string>)(&DotnetLineValue),
            (nint)(delegate*<string, string>)(&DotnetFileName),
            (nint)(delegate*<string, int>)(&DotnetLength),
            (nint)(delegate*<string, string>)(&DotnetCleanPath),
            (nint)(delegate*<string, char, int>)(&DotnetIndexOf),
            (nint)(delegate*<string, int, int, string>)(&DotnetSubstring),
            (nint)(delegate*<string, char, bool>)(&DotnetContains),
            (nint)(delegate*<string, string>)(&DotnetTrim),
            (nint)(delegate*<CrashHit>)(&NewDotnetHit),
            (nint)(delegate*<EventRecord, long?>)(&DotnetRecordIdOf),
            (nint)(delegate*<ref long?, bool>)(&DotnetHasRecordId),
            (nint)(delegate*<EventRecord, DateTime?>)(&DotnetCreated),
            (nint)(delegate*<string, DateTime?, long>)(&DotnetKey),
            (nint)(delegate*<ref long?, long>)(&DotnetRecordValue),
            (nint)(delegate*<CrashHit, long, void>)(&SetDotnetId),
            (nint)(delegate*<EventRecord, DateTime>)(&DotnetWhen),
            (nint)(delegate*<CrashHit, DateTime, void>)(&SetDotnetWhen),
            (nint)(delegate*<string, string>)(&DotnetDisplay),
            (nint)(delegate*<CrashHit, string, void>)(&SetDotnetAppName),
            (nint)(delegate*<CrashHit, string, void>)(&SetDotnetExeName),
            (nint)(delegate*<CrashHit, string, void>)(&SetDotnetExePath),
            (nint)(delegate*<CrashHit, string, void>)(&SetDotnetKind),
            (nint)(delegate*<CrashHit, string, void>)(&SetDotnetCode),
            (nint)(delegate*<EventRecord, string>)(&DotnetProvider),
            (nint)(delegate*<CrashHit, string, void>)(&SetDotnetSource),
            (nint)(delegate*<EventRecord, int>)(&DotnetEventId),
            (nint)(delegate*<CrashHit, int, void>)(&SetDotnetEventId),
            (nint)(delegate*<string, string>)(&DotnetClip),
            (nint)(delegate*<CrashHit, string, void>)(&SetDotnetMessage),
            (nint)(delegate*<string, bool>)(&DotnetLooksLikeGame),
            (nint)(delegate*<CrashHit, bool, void>)(&SetDotnetIsGame),
        };
    }

    private static unsafe void InitParseWerCalls()
    {
        ParseWerCalls = new nint[]
        {
            (nint)(delegate*<EventData, List<string>>)(&WerDataOf),
            (nint)(delegate*<List<string>, int>)(&WerDataCount),
            (nint)(delegate*<List<string>, int, string>)(&WerItem),
            (nint)(delegate*<string, string>)(&WerTrim),
            (nint)(delegate*<string, int>)(&WerLength),
            (nint)(delegate*<string, string, StringComparison, bool>)(&WerEquals),
            (nint)(delegate*<int, ref EventData, string>)(&WerDataAt),
            (nint)(delegate*<CrashHit>)(&NewWerHit),
            (nint)(delegate*<EventRecord, long?>)(&WerRecordIdOf),
            (nint)(delegate*<ref long?, bool>)(&WerHasRecordId),
            (nint)(delegate*<EventRecord, DateTime?>)(&WerCreated),
            (nint)(delegate*<string, DateTime?, long>)(&WerKey),
            (nint)(delegate*<ref long?, long>)(&WerRecordValue),
            (nint)(delegate*<CrashHit, long, void>)(&SetWerId),
            (nint)(delegate*<EventRecord, DateTime>)(&WerWhen),
            (nint)(delegate*<CrashHit, DateTime, void>)(&SetWerWhen),
            (nint)(delegate*<CrashHit, string, void>)(&SetWerAppName),
            (nint)(delegate*<CrashHit, string, void>)(&SetWerKind),
            (nint)(delegate*<string, int>)(&WerCodeLength),
            (nint)(delegate*<string, string>)(&WerCode),
            (nint)(delegate*<CrashHit, string, void>)(&SetWerCode),
            (nint)(delegate*<EventRecord, string>)(&WerProvider),
            (nint)(delegate*<CrashHit, string, void>)(&SetWerSource),
            (nint)(delegate*<EventRecord, int>)(&WerEventId),
            (nint)(delegate*<CrashHit, int, void>)(&SetWerEventId),
            (nint)(delegate*<EventRecord, string>)(&WerDescription),
            (nint)(delegate*<string, string>)(&WerClip),
            (nint)(delegate*<CrashHit, string, void>)(&SetWerMessage),
            (nint)(delegate*<HashSet<string>>)(&WerCrashSet),
            (nint)(delegate*<HashSet<string>, string, bool>)(&IsWerCrash),
            (nint)(delegate*<string, string>)(&WerFileName),
            (nint)(delegate*<string, string, StringComparison, bool>)(&WerContains),
            (nint)(delegate*<string, string, StringComparison, bool>)(&WerStartsWith),
            (nint)(delegate*<string, string>)(&WerDisplay),
            (nint)(delegate*<CrashHit, string, void>)(&SetWerExeName),
            (nint)(delegate*<int, ref EventData, string>)(&WerVersionAt),
            (nint)(delegate*<CrashHit, string, void>)(&SetWerVersion),
            (nint)(delegate*<string, string>)(&WerModuleName),
            (nint)(delegate*<CrashHit, string, void>)(&SetWerModule),
        };
    }

    private static unsafe void InitMergeCalls()
    {
        MergeCalls = new nint[]
        {
            (nint)(delegate*<List<CrashHit>, int>)(&MergeInputCount),
            (nint)(delegate*<int, List<CrashHit>>)(&NewMergeList),
            (nint)(delegate*<List<CrashHit>, List<CrashHit>.Enumerator>)(&MergeEnumerator),
            (nint)(delegate*<ref List<CrashHit>.Enumerator, CrashHit>)(&MergeCurrent),
            (nint)(delegate*<CrashHit, bool>)(&KeepInMerge),
            (nint)(delegate*<List<CrashHit>, CrashHit, void>)(&AddMerged),
            (nint)(delegate*<ref List<CrashHit>.Enumerator, bool>)(&MergeMoveNext),
            (nint)(delegate*<ref List<CrashHit>.Enumerator, void>)(&MergeDispose),
            (nint)(delegate*<MatchState>)(&NewMatchState),
            (nint)(delegate*<ref List<CrashHit>.Enumerator, CrashHit>)(&MergeCurrentHit),
            (nint)(delegate*<MatchState, CrashHit>)(&ExtraOf),
            (nint)(delegate*<CrashHit, string>)(&MergeKindOf),
            (nint)(delegate*<string, string, bool>)(&KindIs),
            (nint)(delegate*<List<CrashHit>, Predicate<CrashHit>, int>)(&FindMatch),
            (nint)(delegate*<List<CrashHit>, int, CrashHit>)(&MergedAt),
            (nint)(delegate*<CrashHit, CrashHit>)(&CopyHit),
            (nint)(delegate*<CrashHit, string, void>)(&SetMergedKind),
            (nint)(delegate*<CrashHit, string>)(&MergedMessage),
            (nint)(delegate*<CrashHit, string, void>)(&SetMergedMessage),
            (nint)(delegate*<CrashHit, string>)(&MergedExePath),
            (nint)(delegate*<string, int>)(&MergedPathLength),
            (nint)(delegate*<CrashHit, string, void>)(&SetMergedExePath),
            (nint)(delegate*<List<CrashHit>, int, CrashHit, void>)(&ReplaceMerged),
        };
    }

    private static unsafe void InitSortCalls()
    {
        SortCalls = new nint[]
        {
            (nint)(delegate*<Comparison<CrashHit>>)(&CachedByWhenDescending),
            (nint)(delegate*<Lambdas>)(&MergeLambdaInstance),
            (nint)(delegate*<List<CrashHit>, Comparison<CrashHit>, void>)(&SortMerged),
            (nint)(delegate*<CrashHit, string>)(&MergedExeName),
            (nint)(delegate*<CrashHit, string>)(&PreviousExeName),
            (nint)(delegate*<string, string, StringComparison, bool>)(&SameName),
            (nint)(delegate*<CrashHit, DateTime>)(&MergedWhen),
            (nint)(delegate*<DateTime>)(&NoTime),
            (nint)(delegate*<DateTime, DateTime, bool>)(&TimeDiffers),
            (nint)(delegate*<CrashHit, DateTime>)(&PreviousWhen),
            (nint)(delegate*<DateTime, DateTime, TimeSpan>)(&TimeBetween),
            (nint)(delegate*<ref TimeSpan, double>)(&MinutesOf),
            (nint)(delegate*<double, double>)(&AbsMinutes),
        };
    }

    private static unsafe void InitReadSystemCalls()
    {
        ReadSystemCalls = new nint[]
        {
            (nint)(delegate*<Action<double>, double, void>)(&ReportSystem),
            (nint)(delegate*<string, PathType, string, EventLogQuery>)(&NewSystemQuery),
            (nint)(delegate*<EventLogQuery, bool, void>)(&SetSystemReverse),
            (nint)(delegate*<StringComparer>)(&OrdinalComparer),
            (nint)(delegate*<IEqualityComparer<string>, Dictionary<string, int>>)(&NewSeenCounts),
            (nint)(delegate*<List<CrashHit>>)(&NewSystemHits),
            (nint)(delegate*<EventLogQuery, EventLogReader>)(&OpenSystemLog),
            (nint)(delegate*<EventLogReader, EventRecord>)(&NextSystemEvent),
            (nint)(delegate*<EventRecord, string>)(&SystemProvider),
            (nint)(delegate*<EventRecord, int>)(&SystemEventId),
            (nint)(delegate*<string, int, bool>)(&IsBluescreenEvent),
            (nint)(delegate*<EventRecord, int>)(&SystemEventIdForKey),
            (nint)(delegate*<ref int, string>)(&IdText),
            (nint)(delegate*<EventRecord, string>)(&SystemPropertyKey),
            (nint)(delegate*<string[], string>)(&ConcatKey),
            (nint)(delegate*<Dictionary<string, int>, string, ref int, bool>)(&TryGetSeen),
            (nint)(delegate*<List<CrashHit>, int, CrashHit>)(&SystemHitAt),
            (nint)(delegate*<CrashHit, CrashHit>)(&CopySystemHit),
            (nint)(delegate*<List<CrashHit>, int, CrashHit>)(&RepeatedHitAt),
            (nint)(delegate*<CrashHit, int>)(&RepeatOf),
            (nint)(delegate*<CrashHit, int, void>)(&SetRepeat),
            (nint)(delegate*<List<CrashHit>, int, CrashHit, void>)(&ReplaceSystemHit),
            (nint)(delegate*<List<CrashHit>, int>)(&SystemHitCount),
            (nint)(delegate*<EventRecord, string>)(&SystemDescription),
            (nint)(delegate*<string, int>)(&SystemDescriptionLength),
            (nint)(delegate*<EventRecord, List<string>>)(&SystemDataOf),
            (nint)(delegate*<Func<string, bool>>)(&CachedNotBlank),
            (nint)(delegate*<Lambdas>)(&SystemLambdaInstance),
            (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&WhereLines),
            (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinSystemLines),
            (nint)(delegate*<List<CrashHit>, int>)(&SystemHitTotal),
            (nint)(delegate*<Dictionary<string, int>, string, int, void>)(&SetSeen),
            (nint)(delegate*<CrashHit>)(&NewSystemHit),
            (nint)(delegate*<EventRecord, long?>)(&SystemRecordIdOf),
            (nint)(delegate*<ref long?, bool>)(&SystemHasRecordId),
            (nint)(delegate*<EventRecord, DateTime?>)(&SystemCreated),
            (nint)(delegate*<string, DateTime?, long>)(&SystemKey),
            (nint)(delegate*<ref long?, long>)(&SystemRecordValue),
            (nint)(delegate*<CrashHit, long, void>)(&SetSystemId),
            (nint)(delegate*<EventRecord, DateTime>)(&SystemWhen),
            (nint)(delegate*<CrashHit, DateTime, void>)(&SetSystemWhen),
            (nint)(delegate*<string, string>)(&SystemFriendlySource),
            (nint)(delegate*<CrashHit, string, void>)(&SetSystemAppName),
            (nint)(delegate*<CrashHit, string, void>)(&SetSystemKind),
            (nint)(delegate*<CrashHit, string, void>)(&SetSystemSource),
            (nint)(delegate*<EventRecord, int>)(&SystemHitEventId),
            (nint)(delegate*<CrashHit, int, void>)(&SetSystemEventId),
            (nint)(delegate*<string, string>)(&SystemClip),
            (nint)(delegate*<CrashHit, string, void>)(&SetSystemMessage),
            (nint)(delegate*<EventRecord, byte?>)(&LevelOf),
            (nint)(delegate*<ref byte?, bool>)(&HasLevel),
            (nint)(delegate*<ref byte?, byte>)(&LevelValue),
            (nint)(delegate*<int, object>)(&WrapLevel),
            (nint)(delegate*<ref int?, int>)(&LevelNumber),
            (nint)(delegate*<CrashHit, bool, void>)(&SetSystemCritical),
            (nint)(delegate*<List<CrashHit>, CrashHit, void>)(&AddSystemHit),
            (nint)(delegate*<IDisposable, void>)(&DisposeSystemEvent),
            (nint)(delegate*<IDisposable, void>)(&DisposeSystemReader),
        };
    }

    private static unsafe void InitHitKeyCalls()
    {
        HitKeyCalls = new nint[]
        {
            (nint)(delegate*<string, string>)(&LowerKey),
            (nint)(delegate*<object, int>)(&HashOf),
            (nint)(delegate*<ref DateTime?, bool>)(&KeyHasTime),
            (nint)(delegate*<ref DateTime?, DateTime>)(&KeyTimeValue),
            (nint)(delegate*<ref DateTime, long>)(&TicksOf),
        };
    }

    private static unsafe void InitWhenCalls()
    {
        WhenCalls = new nint[]
        {
            (nint)(delegate*<EventRecord, DateTime?>)(&CreatedOf),
            (nint)(delegate*<ref DateTime?, bool>)(&HasCreated),
            (nint)(delegate*<DateTime>)(&MinTime),
            (nint)(delegate*<ref DateTime?, DateTime>)(&CreatedValue),
            (nint)(delegate*<ref DateTime, DateTime>)(&ToLocal),
        };
    }

    private static unsafe void InitCodeCalls()
    {
        CodeCalls = new nint[]
        {
            (nint)(delegate*<string, string>)(&TrimHex),
            (nint)(delegate*<string, int>)(&HexLength),
            (nint)(delegate*<string, string, StringComparison, bool>)(&HexStartsWith),
            (nint)(delegate*<string, int>)(&HexPrefixLength),
            (nint)(delegate*<string, int, int, string>)(&HexSubstring),
            (nint)(delegate*<string, System.Globalization.NumberStyles, IFormatProvider, ref uint, bool>)(&TryParseHex),
            (nint)(delegate*<ref uint, string, string>)(&FormatHex),
            (nint)(delegate*<string, string, string>)(&JoinHex),
        };
    }

    private sealed partial class Lambdas
    {
        private static void NoOp(object a) { }
    }

    private sealed partial class MatchState
    {
        private static void NoOp(object a) { }

        /// <summary>The kept hit this state's report hit folds into.</summary>
        public bool Matches(CrashHit hit) => hit.Kind == extra.Kind && CrashLogReader.SameCrash(hit, extra);
    }

    private sealed partial class ReadState
    {
        private static void NoOp(object a) { }

        /// <summary>Runs one reader over its share of the progress bar; a failure is counted and described.</summary>
        public void Run(string name, double from, double to, Func<Action<double>, IReadOnlyList<CrashHit>> reader)
        {
            var range = new ProgressRange { from = from, to = to, state = this };
            try
            {
                all.AddRange(reader(range.Report));
            }
            catch (Exception ex)
            {
                failed++;
                errors.Add(name + Describe(ex) + "");
            }
        }
    }

    private sealed partial class ProgressRange
    {
        private static void NoOp(object a) { }

        public void Report(double value) => state.progress?.Invoke(from + (to - from) * Math.Clamp(value, 0, 1));
    }
}
