using System.Text.Json.Nodes;

namespace ApiServer;

// Benchmark ranking (BenchRanking): preferences, submitted runs, the board, deletion, avatars.
public sealed partial class ApiServer
{
    private const int BenchPageSize = 50;

    private void AddBenchActions()
    {
        OnMember("bench_pref", (r, me) =>
        {
            if (r["set"] == "1")
                foreach (string key in me.BenchPref.Keys.ToList())
                    if (r[key] is "0" or "1") me.BenchPref[key] = r[key];
            var pref = new JsonObject { ["nick"] = me.Nick, ["anon"] = "#" + me.Pid };
            foreach (var (key, value) in me.BenchPref) pref[key] = int.Parse(value);
            return Ok(new JsonObject { ["pref"] = pref });
        });

        OnMember("bench_submit", (r, me) =>
        {
            if (JsonNode.Parse(r["run"]) is not JsonObject run || run["run_id"]?.ToString() is not { Length: > 0 } runId)
                return Fail("bad_run");
            State.Bench.RemoveAll(e => e.Pid == me.Pid && e.RunId == runId);
            var entry = new BenchEntry(me.Pid, runId, run["mode"]?.ToString() ?? "", run["suite"]?.ToString() ?? "",
                run["ver"]?.ToString() ?? "", run["score"] as JsonObject ?? new JsonObject(), run["hw"] as JsonObject ?? new JsonObject(), Now(),
                run["raw"] as JsonObject, r["bios"].Length > 0 ? JsonNode.Parse(r["bios"]) as JsonObject : null);
            State.Bench.Add(entry);
            // The run's rank on the board of its mode ("quick" ranks by overall).
            var board = Board(entry.Mode, entry.Suite, "");
            return Ok(new JsonObject { ["rank"] = board.IndexOf(entry) + 1, ["total"] = board.Count });
        });

        OnMember("bench_top", (r, me) =>
        {
            // The board the page names ("mode": its id in BenchmarkView.RankBoards). No suite asked (the page until the member
            // picks one): the suite of the newest run on that board, named in the reply.
            string suite = r["suite"].Length > 0 ? r["suite"]
                : State.Bench.Where(e => Score(e, r["mode"]) != null).OrderByDescending(e => e.At).Select(e => e.Suite).FirstOrDefault() ?? "";
            // "Mine" (mine_cpu/mine_gpu): only runs on the member's own processor and graphics card.
            var board = Board(r["mode"], suite, r["q"].Trim())
                .Where(e => (r["mine_cpu"].Length == 0 || e.Hardware["cpu"]?.ToString() == r["mine_cpu"])
                            && (r["mine_gpu"].Length == 0 || e.Hardware["gpu"]?.ToString() == r["mine_gpu"])).ToList();
            int pages = Math.Max(1, (board.Count + BenchPageSize - 1) / BenchPageSize);
            int mine = board.FindIndex(e => e.Pid == me.Pid);
            // Page "me" (the ranking's jump to my entry) is the page that holds the member's run.
            int page = r["page"] == "me" && mine >= 0 ? mine / BenchPageSize + 1
                : Math.Clamp(int.TryParse(r["page"], out int p) ? p : 1, 1, pages);
            var rows = new JsonArray(board.Skip((page - 1) * BenchPageSize).Take(BenchPageSize)
                .Select(e => (JsonNode)Row(e, board.IndexOf(e) + 1, me, r["mode"])).ToArray());
            var reply = new JsonObject
            {
                ["rows"] = rows, ["total"] = board.Count, ["page"] = page, ["pages"] = pages, ["suite"] = suite,
                ["suites"] = new JsonArray(State.Bench.Select(e => e.Suite).Where(s => s.Length > 0).Distinct().Select(s => (JsonNode)s).ToArray()),
            };
            if (mine >= 0)
                reply["me"] = new JsonObject
                {
                    ["rank"] = mine + 1, ["score"] = Score(board[mine], r["mode"]), ["page"] = mine / BenchPageSize + 1,
                    ["row"] = Row(board[mine], mine + 1, me, r["mode"]),
                };
            return Ok(reply);
        });

        OnMember("bench_delete", (_, me) => Ok(new JsonObject { ["deleted"] = State.Bench.RemoveAll(e => e.Pid == me.Pid) }));

        // The avatar picture of a board row's "av" hash, from a member who shows it on the board.
        OnMember("bench_avatar", (r, _) => State.Members.Values
            .FirstOrDefault(m => m.BenchPref["show_avatar"] == "1" && m.AvatarImages.ContainsKey(r["hash"])) is { } owner
            ? Ok(new JsonObject { ["img"] = Convert.ToBase64String(owner.AvatarImages[r["hash"]]) })
            : Fail("not_found"));
    }

    /// <summary>The runs of one suite that hold the board's score, best first, filtered by a query on the shown name and hardware.</summary>
    private List<BenchEntry> Board(string board, string suite, string query) =>
        State.Bench
            .Where(e => Score(e, board) != null && e.Suite == suite)
            .Where(e => query.Length == 0 || Nick(e.Pid).Contains(query, StringComparison.OrdinalIgnoreCase)
                        || e.Hardware.ToJsonString().Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => Score(e, board)).ThenBy(e => e.At).ToList();

    /// <summary>The score key a board ranks by: the page's boards (BenchmarkView.RankBoards) and a quick run's mode; any other name is a score key itself.</summary>
    private static readonly Dictionary<string, string> BoardScores = new()
    {
        ["quick"] = "overall", ["ram-hardware"] = "ram", ["memory-core"] = "ram", ["memory-arena"] = "esport", ["cpu-hardware"] = "cpuall",
        ["cpu"] = "cpu1t", ["cpu-arena"] = "gamecpu", ["gpu"] = "gpu3d", ["gpu-arena"] = "arena",
    };

    /// <summary>The run's score on the board; null when the run has none.</summary>
    private static int? Score(BenchEntry entry, string board) =>
        entry.Scores[BoardScores.GetValueOrDefault(board, board)] is JsonValue v && v.TryGetValue(out double d) ? (int)Math.Round(d) : null;

    private JsonObject Row(BenchEntry entry, int rank, Member me, string board)
    {
        string name = Nick(entry.Pid);
        var row = new JsonObject
        {
            ["rank"] = rank, ["name"] = name, ["anon"] = name == "#" + entry.Pid ? 1 : 0, ["me"] = entry.Pid == me.Pid ? 1 : 0, ["score"] = Score(entry, board),
            ["cpu"] = entry.Hardware["cpu"]?.ToString() ?? "", ["gpu"] = entry.Hardware["gpu"]?.ToString() ?? "",
            ["ram_desc"] = entry.Hardware["ram"]?.ToString() ?? "", ["board"] = entry.Hardware["board"]?.ToString() ?? "",
            ["ram_kit"] = entry.Hardware["ram_kit"]?.ToString() ?? "", ["ram_ic"] = entry.Hardware["ram_ic"]?.ToString() ?? "",
            ["ver"] = entry.Version, ["at"] = entry.At,
            ["av"] = State.ByPid(entry.Pid) is { } owner && owner.BenchPref["show_avatar"] == "1" ? owner.Avatar : "",
        };
        // The raw figures and the BIOS snapshot the run was sent with, as far as its owner shows them.
        if (entry.Raw is { } raw && State.ByPid(entry.Pid)?.BenchPref["show_raw"] == "1") row["raw"] = raw.DeepClone();
        if (entry.Bios is { } bios && State.ByPid(entry.Pid)?.BenchPref["show_bios"] == "1") row["bios"] = bios.DeepClone();
        foreach (var (part, value) in entry.Scores)
            if (value is JsonValue v && v.TryGetValue(out double d)) row[part] = (int)Math.Round(d);
        return row;
    }

    /// <summary>The name a board row shows: the nick of a member who shows it (bench_pref show_nick), else the anonymous name bench_pref names.</summary>
    private string Nick(string pid) => State.ByPid(pid) is { Nick.Length: > 0 } m && m.BenchPref["show_nick"] == "1" ? m.Nick : "#" + pid;
}
