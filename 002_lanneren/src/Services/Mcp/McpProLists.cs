/*
 * Exposes the PRO process lists to MCP tool calls: reading them, changing them once the user
 * confirms, and sampling per-process CPU and RAM. The Lists table maps each public id to its
 * storage key and a description. GetAsync and SetAsync both resolve the caller's id through Canon
 * and read saved names through Saved. SetAsync writes through MobileOptApi.WriteList and then
 * reads the list back. UsageAsync takes two process snapshots a short delay apart, sums the
 * CPU-time delta and memory per process name, and tags each name with its lists via OnLists. Every
 * public method returns a JObject carrying an "ok" flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren.Services.Mcp
{
    // PRO lists over MCP: the suspend / kill / detect / exclude lists that PRO game mode
    // acts on, plus one short CPU + RAM measurement so the AI can add heavy background
    // apps and answer "Discord is using 12% CPU". Protected system and anti-cheat
    // processes are never added to the suspend or kill list.
    internal static class McpProLists
    {
        // id, where stored, what it does (for get_* and error messages)
        private static readonly (string Id, string Key, string What)[] Lists =
        {
            ("suspend",           ProDataVault.ListKeys.AddonSuspendProcessList,    "Frozen (suspended) while a PRO game session runs, resumed when it ends. Background apps that eat CPU or disk."),
            ("kill",              ProDataVault.ListKeys.AddonKillProcessList,       "Closed when a PRO game session starts (the app can start them again afterwards). Only things the user does not need while gaming."),
            ("detect",            ProDataVault.ListKeys.ProNotFullscreenProcessList,     "Programs PRO treats as a game even in a window (not fullscreen). A name ending in |1 is matched by its folder (games with ghost windows); keep that suffix."),
            ("exclude",           ProDataVault.ListKeys.ExcludesFullscreenProcessList,    "Fullscreen programs PRO must ignore (not a game: video player, browser fullscreen...)."),
            ("kernelSkip",        ProDataVault.ListKeys.KernelTimerSkipList,             "Skipped by the high-frequency kernel timer."),
            ("ramCleanSkip",      ProDataVault.ListKeys.RamCleanSkipList,   "Never trimmed by RAM cleaning."),
            ("gamePriorityExclude", ProDataVault.ListKeys.GamePriorityExcludeList, "Games or processes whose priority PRO must not raise."),
            ("affinityExclude",   ProDataVault.ListKeys.AffinityExcludes, "Not moved off the game's CPU cores by the core (affinity) option."),
        };

        /// <summary>
        /// Finds the storage key with First, so an id missing from Lists would throw; every caller
        /// passes an id taken from Lists itself or returned non-empty by Canon.
        /// </summary>
        private static List<string> Saved(string id) =>
            ProProcessListUi.ParseNames(ProDataVault.GetList(Lists.First(l => l.Id == id).Key));

        /// <summary>
        /// False when Application.Current is not the App type, so the entry points return an error
        /// instead of failing on the later cast to App.
        /// </summary>
        private static bool HasPro() =>
            Application.Current is App app && app.HasProCatalogAccess();

        /// <summary>
        /// Shared failure shape: "ok" false plus a readable "error" text the AI can relay.
        /// </summary>
        private static JObject Error(string message) =>
            new() {["ok"] = false, ["error"] = message};

        /// <summary>The saved names and candidates of one list, or the saved names of all lists with no name.</summary>
        public static Task<JObject> GetAsync(string list)
        {
            // Runs on the thread pool, so reading list storage does not block the caller.
            return Task.Run(() =>
            {
                if (!HasPro()) return Error("PRO lists are a PRO feature (get_app_state.pro).");
                var app = (App)Application.Current;
                var id = Canon(list);
                // Separates a blank argument from an unknown one: "  " gives id "" with trimmed
                // length 0 and falls through to the all-lists answer, while "foo" gives id "" with
                // length 3 and is rejected.
                if ((list ?? "").Trim().Length > 0 && id.Length == 0)
                    return Error("Unknown list. Use one of: " + string.Join(", ", Lists.Select(l => l.Id)));
                var json = new JObject
                {
                    ["ok"] = true,
                    ["pro_session_running"] = app.optimizePro,
                };
                if (id.Length == 0)
                {
                    // Without a list id only the saved names are returned; candidates are produced
                    // per list through ListBundle below.
                    json["lists"] = new JArray(Lists.Select(l => new JObject
                    {
                        ["id"] = l.Id, ["what"] = l.What, ["names"] = new JArray(Saved(l.Id)),
                    }));
                    json["note"] = "Pass list to also get candidates (processes that can be added). Change with set_pro_list. Check what a process costs first with get_process_usage.";
                    return json;
                }
                // Missing "saved" or "candidates" entries in the bundle fall back to empty arrays,
                // so the reply always has both fields.
                var bundle = MobileOptApi.ListBundle(id);
                json["id"] = id;
                json["what"] = Lists.First(l => l.Id == id).What;
                json["names"] = bundle["saved"] ?? new JArray();
                json["candidates"] = bundle["candidates"] ?? new JArray();
                json["note"] = "candidates: running or recently detected processes not on the list yet (system and anti-cheat processes are left out).";
                return json;
            });
        }

        /// <summary>Adds and/or removes names and stores the list once the user agrees. The suspend and kill lists refuse protected system / anti-cheat processes.</summary>
        public static Task<JObject> SetAsync(string list, JToken? add, JToken? remove)
        {
            // The awaits below use ConfigureAwait(true), so every step after an await resumes on
            // the context this lambda started on.
            return McpMonitorSet.OnUi(async () =>
            {
                if (!HasPro()) return Error("PRO lists are a PRO feature (get_app_state.pro).");
                var id = Canon(list);
                // Unlike GetAsync, a blank list is an error here, because a write needs exactly
                // one target list.
                if (id.Length == 0)
                    return Error("Unknown list. Use one of: " + string.Join(", ", Lists.Select(l => l.Id)));
                var addNames = Names(add);
                var removeNames = Names(remove);
                if (addNames.Count == 0 && removeNames.Count == 0)
                    return Error("Nothing to change: pass add and/or remove (process names, e.g. Discord.exe or discord).");
                // Protection: the freeze/close lists drop protected processes. detect and
                // exclude change PRO's game detection, never a process, so they take any name.
                var refused = new List<string>();
                if (id is "suspend" or "kill")
                {
                    // refused keeps names as the caller typed them; the case-insensitive Except
                    // then drops exactly those from the add set.
                    refused = addNames.Where(ProcessSkipLists.IsProtectedProcess).ToList();
                    addNames = addNames.Except(refused, StringComparer.OrdinalIgnoreCase).ToList();
                }
                // Reads storage on the thread pool and resumes on the captured context afterwards.
                var current = await Task.Run(() => Saved(id)).ConfigureAwait(true);
                // All matching goes through Key, so two spellings that normalise to the same key
                // count as one entry.
                var removeSet = new HashSet<string>(removeNames.Select(Key), StringComparer.OrdinalIgnoreCase);
                // Surviving entries keep their stored spelling, while newly added entries are
                // stored in normalised form.
                var next = current.Where(n => !removeSet.Contains(Key(n))).ToList();
                var have = new HashSet<string>(next.Select(Key), StringComparer.OrdinalIgnoreCase);
                // have.Add returns false for a key already on the list or repeated in add, and
                // empty keys are dropped. Example: 3 stored names, one removed, add of two names
                // where one is already stored gives removed 1, added 1 and 3 names in next.
                var added = addNames.Select(Key).Where(n => n.Length > 0 && have.Add(n)).ToList();
                // Counts every stored entry whose key was removed, including several entries
                // sharing one key.
                var removed = current.Count - current.Count(n => !removeSet.Contains(Key(n)));
                next.AddRange(added);
                // A request that changes nothing returns changed false without asking the user or
                // writing; refused names are still reported.
                if (added.Count == 0 && removed == 0)
                {
                    var same = new JObject
                    {
                        ["ok"] = true, ["id"] = id, ["changed"] = false,
                        ["names"] = new JArray(current),
                    };
                    if (refused.Count > 0) same["refused_protected"] = new JArray(refused);
                    return same;
                }
                // Picks the prompt language. The change summary shows added names in normalised
                // form and removed names in their stored spelling.
                var pol = SupportGuide.Polish();
                var removedNames = current.Where(n => removeSet.Contains(Key(n)));
                var changes = string.Join(", ", added.Select(n => "+" + n).Concat(removedNames.Select(n => "-" + n)));
                // Execution waits here for the user's answer; nothing has been written yet.
                var approved = await McpConfirm.AskAsync(
                    (pol ? "AI chce zmienić listę PRO „" : "AI wants to change the PRO list \"") + id + (pol ? "”: " : "\": ")
                    + changes,
                    always: false).ConfigureAwait(true);
                // On refusal the stored list stays as it was.
                if (!approved)
                {
                    return Error("The user declined the change.");
                }
                // A non-null message from WriteList is treated as a failed save; its out value is
                // discarded.
                var msg = await Task.Run(() => MobileOptApi.WriteList(id, next, out _)).ConfigureAwait(true);
                if (msg != null) return Error("Could not save the list: " + msg);
                // Reads the list back so "names" reports what storage now holds rather than the
                // locally built list.
                var stored = await Task.Run(() => Saved(id)).ConfigureAwait(true);
                // "applies" tells the AI whether the change takes effect in the current PRO
                // session or the next one.
                var json = new JObject
                {
                    ["ok"] = true, ["id"] = id, ["changed"] = true,
                    ["added"] = new JArray(added), ["removed"] = removed,
                    ["names"] = new JArray(stored),
                    ["applies"] = ((App)Application.Current).optimizePro ? "now (PRO session is running)" : "next time PRO starts",
                };
                if (refused.Count > 0) json["refused_protected"] = new JArray(refused);
                return json;
            });
        }

        // One list id as the user sees it, whatever the AI typed.
        private static string Canon(string list)
        {
            var s = (list ?? "").Trim();
            // FirstOrDefault on a tuple array yields a default tuple whose Id is null, so an
            // unknown or blank id becomes "".
            return Lists.FirstOrDefault(l => l.Id.Equals(s, System.StringComparison.OrdinalIgnoreCase)).Id ?? "";
        }

        // Normalised form the lists are matched by.
        private static string Key(string name) => ProcessSkipLists.NormalizeName(name);

        // add/remove arrive as an array, or comma / semicolon separated text.
        private static List<string> Names(JToken? tok)
        {
            // Array elements are converted with ToString; a missing or JSON null token gives an
            // empty list.
            var raw = new List<string>();
            if (tok is JArray arr) raw.AddRange(arr.Select(t => t.ToString()));
            else if (tok is not null && tok.Type != JTokenType.Null)
                raw.AddRange(tok.ToString().Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries));
            // Trims, drops empty names and names of 120 or more characters, removes
            // case-insensitive duplicates and keeps at most the first 50.
            return raw.Select(s => s.Trim()).Where(s => s.Length > 0 && s.Length < 120).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();
        }

        /// <summary>
        /// Mutable accumulator for one process name; Count, CPU and memory are summed across every
        /// process sharing that name.
        /// </summary>
        private sealed class Row
        {
            public Row(string name) => Name = name;
            public string Name { get; }
            public int Count;
            public double CpuMs;
            public double PrivateMb;
            public double WorkingMb;
        }

        /// <summary>
        /// One process at one instant: CPU as cumulative processor milliseconds, memory in MB.
        /// </summary>
        private readonly record struct Sample(string Name, double CpuMs, double PrivateMb, double WorkingMb);

        /// <summary>
        /// CPU + RAM of one short sample, grouped by process name, with the PRO lists an
        /// entry belongs to. CPU is measured from the TotalProcessorTime delta over the
        /// sample, so it is directly comparable to Task Manager's per-process CPU share:
        /// 100 % means the whole CPU was busy during that moment.
        /// </summary>
        public static Task<JObject> UsageAsync(string query, int limit, int sampleMs, string sort)
        {
            return Task.Run(async () =>
            {
                // A value of 0 or less selects the default before clamping: sampleMs 0 gives 500,
                // 5000 gives 2000 and 100 gives 250; limit 0 gives 25 and 200 gives 80.
                sampleMs = System.Math.Clamp(sampleMs <= 0 ? 500 : sampleMs, 250, 2000);
                limit = System.Math.Clamp(limit <= 0 ? 25 : limit, 1, 80);
                var q = (query ?? "").Trim();
                var before = Snapshot();
                // The measured elapsed time is used instead of sampleMs, because the delay and the
                // second snapshot can take longer than requested.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                await Task.Delay(sampleMs).ConfigureAwait(false);
                var after = Snapshot();
                var seconds = watch.Elapsed.TotalSeconds;
                var cpus = System.Environment.ProcessorCount;
                var groups = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
                foreach (var (pid, s) in after)
                {
                    // Processes started during the sample have no "before" entry, and a lower CPU
                    // total means the pid was reused; both count 0 CPU. Grouping is by
                    // ProcessName, ignoring case.
                    var dt = before.TryGetValue(pid, out var b) && s.CpuMs >= b.CpuMs ? s.CpuMs - b.CpuMs : 0;
                    if (!groups.TryGetValue(s.Name, out var r)) groups[s.Name] = r = new Row(s.Name);
                    r.Count++;
                    r.CpuMs += dt;
                    r.PrivateMb += s.PrivateMb;
                    r.WorkingMb += s.WorkingMb;
                }
                var onLists = OnLists();
                IEnumerable<Row> rows = groups.Values;
                if (q.Length > 0)
                    rows = rows.Where(r => r.Name.Contains(q.Replace(".exe", "", System.StringComparison.OrdinalIgnoreCase), System.StringComparison.OrdinalIgnoreCase));
                // "ram" sorts by private memory; any other value sorts by CPU, then private
                // memory.
                rows = (sort ?? "").Trim().ToLowerInvariant() == "ram"
                    ? rows.OrderByDescending(r => r.PrivateMb)
                    : rows.OrderByDescending(r => r.CpuMs).ThenByDescending(r => r.PrivateMb);
                var arr = new JArray();
                foreach (var r in rows.Take(limit))
                {
                    // ProcessName has no extension, hence the appended ".exe". cpu_pct example:
                    // 600 ms over 0.5 s on 8 CPUs gives 600/1000/0.5/8*100 = 15.0; Max keeps the
                    // divisor above zero.
                    var entry = new JObject
                    {
                        ["name"] = r.Name + ".exe",
                        ["processes"] = r.Count,
                        ["cpu_pct"] = System.Math.Round(r.CpuMs / 1000.0 / System.Math.Max(0.001, seconds) / cpus * 100.0, 1),
                        ["ram_private_mb"] = System.Math.Round(r.PrivateMb),
                        ["ram_working_set_mb"] = System.Math.Round(r.WorkingMb),
                    };
                    if (ProcessSkipLists.IsProtectedProcess(r.Name)) entry["protected"] = true;
                    // The lookup ignores case, and the list ids appear in Lists order.
                    if (onLists.TryGetValue(r.Name, out var ids)) entry["on_pro_lists"] = new JArray(ids);
                    arr.Add(entry);
                }
                // total_processes counts every sampled process, before the query filter and the
                // limit.
                return new JObject
                {
                    ["ok"] = true,
                    ["sample_ms"] = (int)System.Math.Round(seconds * 1000),
                    ["logical_cpus"] = cpus,
                    ["total_processes"] = after.Count,
                    ["processes"] = arr,
                    ["note"] = "One short sample: cpu_pct is the share of the whole CPU (100 = all cores busy) during that moment. Same-name processes are summed. protected = system, input or anti-cheat process: never freeze or close it. Add heavy background apps to the PRO lists with set_pro_list (suspend or kill)."
                };
            });
        }

        private static Dictionary<int, Sample> Snapshot()
        {
            var d = new Dictionary<int, Sample>();
            // Starts empty so the finally block has an array to iterate even if GetProcesses
            // throws.
            var procs = System.Array.Empty<System.Diagnostics.Process>();
            try
            {
                procs = System.Diagnostics.Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        if (p.Id == 0 || p.Id == 4) continue; // Idle / System carry no measurable work
                        var cpu = 0.0;
                        // TotalProcessorTime can throw for processes the app may not query; CPU
                        // then stays 0 but memory is still recorded. A failure reading the name or
                        // memory skips the process through the outer catch.
                        try { cpu = p.TotalProcessorTime.TotalMilliseconds; } catch { }
                        d[p.Id] = new Sample(p.ProcessName, cpu, p.PrivateMemorySize64 / 1048576.0, p.WorkingSet64 / 1048576.0);
                    }
                    catch { }
                }
            }
            finally
            {
                // Each Process object is disposed in its own try, so one failure does not stop the
                // rest.
                foreach (var p in procs) { try { p.Dispose(); } catch { } }
            }
            return d;
        }

        // normalized process name -> the lists it is on
        private static Dictionary<string, List<string>> OnLists()
        {
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Without PRO the map is empty, so no usage entry gets on_pro_lists.
            if (!HasPro()) return map;
            foreach (var l in Lists)
                try
                {
                    // A list that fails to read is skipped; a name on several lists collects each
                    // list's id.
                    foreach (var n in Saved(l.Id))
                    {
                        var key = Key(n);
                        if (!map.TryGetValue(key, out var ids)) map[key] = ids = new List<string>();
                        ids.Add(l.Id);
                    }
                }
                catch { }
            return map;
        }
    }
}
