using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Services.Bench;

/// <summary>
/// Wiring between the bench page and the ranking: mark runs, send them, and
/// load preferences/rankings from the server.
/// </summary>
public static class BenchRanking
{
    private static BenchRankPref _pref = new();

    /// <summary>The user's upload preferences (loaded once after login; empty until then).</summary>
    public static BenchRankPref Pref => _pref;
    private static bool _prefLoaded;

    /// <summary>Local upload toggles (Auto = send without asking).</summary>
    public static BenchRankLocal Local { get; } = BenchRankLocal.Load();

    /// <summary>True when the app has a signed-in user.</summary>
    public static bool LoggedIn => Microsoft.UI.Xaml.Application.Current is App app && app.IsLoggedIn;

    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static System.Threading.Timer? _retry;

    /// <summary>Fired when a run's upload state changes (the page refreshes its badge).</summary>
    public static event Action? Changed;

    /// <summary>
    /// Marks a just-finished run for upload: "pending" when Auto is on, "manual"
    /// otherwise. Runs that are not <see cref="Eligible"/>, runs of a signed-out
    /// user and modes that are not enabled locally get no upload state.
    /// </summary>
    public static void Mark(BenchHistoryRow row)
    {
        // Only logged-in users send runs: anonymous runs keep the plain manual
        // button and must never enter the pending queue (the queue is account).
        row.Upload = !Eligible(row) || !LoggedIn || !Local.Modes.Contains(row.Mode)
            ? ""
            : Local.Auto ? "pending" : "manual";
    }

    /// <summary>
    /// Sends one run right away (the button in the history dialog), regardless
    /// of the "Auto" toggle: forces it to the pending queue, notifies, and
    /// flushes.
    /// </summary>
    public static Task SendNowAsync(string id)
    {
        // Only eligible rows in a not-yet-sent state move to pending; "sent", "pending" and
        // "error:" rows are left unchanged, so pressing the button twice does not queue a
        // duplicate.
        BenchVault.Update(id, r => { if (Eligible(r) && r.Upload is "manual" or "" or "off" or "deleted") r.Upload = "pending"; });
        UiDispatcher.Enqueue(() => Changed?.Invoke());
        return FlushAsync();
    }

    /// <summary>True when the row was measured clean and may be uploaded.</summary>
    public static bool Eligible(BenchHistoryRow r) =>
        r.Kind == "bench" && r.Untrusted.Length == 0 && string.IsNullOrEmpty(r.Stopped)
        && r.Mode is "quick" or "cpu" or "ram" or "gpu" && r.Cpu.Length > 0
        // Quick runs qualify only with a total score.
        && (r.Mode != "quick" || r.Overall.HasValue);

    private static void ScheduleRetry(int seconds)
    {
        // Only one retry timer exists: a new schedule replaces the old one, so the latest server
        // hint wins. The delay is clamped to 10 seconds up to 3600 seconds, and the timer fires
        // once.
        _retry?.Dispose();
        _retry = new System.Threading.Timer(
            static _ => _ = FlushAsync(),
            null,
            TimeSpan.FromSeconds(Math.Clamp(seconds, 10, 3600)),
            Timeout.InfiniteTimeSpan);
    }

    // ---- Preferences (server) --------------------------------------------

    public static async Task<string?> LoadPrefAsync()
    {
        if (!LoggedIn) return "auth";
        var res = await FriendsApi.CallAsync("bench_pref").ConfigureAwait(false);
        if (!res.Ok) return res.Error;
        ReadPref(res.Root);
        return null;
    }

    public static async Task<string?> SavePrefAsync(BenchRankPref p)
    {
        if (!LoggedIn) return "auth";
        var res = await FriendsApi.CallAsync("bench_pref", new Dictionary<string, string>
        {
            ["set"] = "1",
            ["submit"] = p.Submit ? "1" : "0",
            ["show_nick"] = p.ShowNick ? "1" : "0",
            ["show_bios"] = p.ShowBios ? "1" : "0",
            ["show_spec"] = p.ShowSpec ? "1" : "0",
            ["show_avatar"] = p.ShowAvatar ? "1" : "0",
            ["show_board"] = p.ShowBoard ? "1" : "0",
            ["show_raw"] = p.ShowRaw ? "1" : "0",
        }).ConfigureAwait(false);
        if (!res.Ok) return res.Error;
        ReadPref(res.Root);
        return null;
    }

    private static void ReadPref(JsonElement root)
    {
        if (!root.TryGetProperty("pref", out var p)) return;
        // A flag counts only as the number 1; a missing key, a string or a bool reads as false.
        bool Flag(string k) => p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.GetInt32() == 1;
        string Text(string k) => p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // The record is replaced as a whole, so readers of Pref never see a mix of old and new
        // flags.
        _pref = new BenchRankPref
        {
            Submit = Flag("submit"),
            ShowNick = Flag("show_nick"),
            ShowBios = Flag("show_bios"),
            ShowSpec = Flag("show_spec"),
            ShowAvatar = !p.TryGetProperty("show_avatar", out _) || Flag("show_avatar"),
            ShowBoard = !p.TryGetProperty("show_board", out _) || Flag("show_board"),
            ShowRaw = !p.TryGetProperty("show_raw", out _) || Flag("show_raw"),
            Nick = Text("nick"), Anon = Text("anon"),
        };
        // This is set only when a "pref" object was present, so a reply without one leaves the
        // lazy load in FlushAsync armed.
        _prefLoaded = true;
    }

    // ---- Sending ---------------------------------------------------------

    /// <summary>
    /// Uploads pending runs (background; safe to call anytime). Respects the
    /// consent and spec-sharing prefs, logs only. SINGLE FLIGHT: the Gate
    /// serializes calls so a run is never uploaded twice (SendNow and the
    /// retry timer overlap).
    /// </summary>
    public static async Task FlushAsync()
    {
        if (!LoggedIn) return;
        // WaitAsync(0) never blocks: a second caller returns at once instead of queuing, so a run
        // is never submitted twice; the running flush picks up anything marked pending before it
        // reads the vault.
        if (!await Gate.WaitAsync(0).ConfigureAwait(false)) return; // already flushing
        try
        {
            // Preferences are fetched lazily on the first flush after login; on failure
            // _prefLoaded stays false and pending runs stay queued, so a later flush tries again.
            if (!_prefLoaded) await LoadPrefAsync().ConfigureAwait(false);
            if (!_prefLoaded) return;
            var pending = BenchVault.All()
                .Where(r => r.Upload == "pending")
                .OrderBy(r => r.AtUtc).ToList();
            if (pending.Count == 0) return;

            // RAM kit: owned by the PC, read once and shared with every run of
            // the batch. One pending run usually means the run that just
            // finished, so the reader runs off the UI thread.
            var kit = Pref.Submit && Pref.ShowSpec
                ? await Task.Run(RamKit).ConfigureAwait(false)
                : ("", "");
            foreach (var r in pending)
            {
                if (!Pref.Submit)
                {
                    // With consent off, runs are consumed as "off" rather than left pending, so
                    // they are not re-evaluated on every flush; SendNowAsync can put them back in
                    // the queue.
                    BenchVault.Update(r.Id, x => x.Upload = "off"); // saved, logged as declined
                    continue;
                }
                var fields = new Dictionary<string, string> { ["run"] = RunJson(r, kit) };
                if (Pref.ShowBios && r.HwJson.Length > 0) fields["bios"] = r.HwJson;
                var res = await FriendsApi.CallAsync("bench_submit", fields).ConfigureAwait(false);
                if (res.Ok)
                {
                    // Rank and total default to 0 when the reply omits them or sends a non-number.
                    int rank = res.Root.TryGetProperty("rank", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : 0;
                    int total = res.Root.TryGetProperty("total", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt32() : 0;
                    BenchVault.Update(r.Id, x => { x.Upload = "sent"; x.UploadRank = rank; x.UploadTotal = total; });
                    continue;
                }
                if (res.Error == "limit")
                {
                    // A "limit" reply may carry a retry delay in seconds; without one, 120 is
                    // assumed. The extra 5 seconds keeps the timer from firing just before the
                    // server's window reopens, so 120 becomes a 125-second wait.
                    int retry = res.Root.ValueKind == JsonValueKind.Object && res.Root.TryGetProperty("retry", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetInt32() : 120;
                    ScheduleRetry(retry + 5);
                    // The loop stops at the first rate-limit so the remaining runs stay pending in
                    // AtUtc order and are sent oldest first by the scheduled flush.
                    break;
                }
                // not_deployed / unavailable / limit_day are not this row's fault: stay pending
                // and retry later.
                if (res.Error is "unavailable" or "not_deployed" or "limit_day")
                {
                    // A daily limit waits the full hour allowed by ScheduleRetry; service outages
                    // retry after five minutes.
                    ScheduleRetry(res.Error == "limit_day" ? 3600 : 300);
                    break;
                }
                // Any other error is final for this row: it leaves "pending" so later flushes skip
                // it instead of resending the same rejected payload forever. A server "off" is
                // kept as "off" like a declined run.
                BenchVault.Update(r.Id, x => x.Upload = res.Error == "off" ? "off" : "error:" + res.Error); // do not retry in a loop
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"[BenchRanking] flush: {e.Message}");
        }
        finally
        {
            // Release must stay in finally and only be reached after a successful WaitAsync(0);
            // the early return above exits before the try, so it never releases a gate it does not
            // hold.
            Gate.Release();
            // Always refresh subscribers: a flush that changed nothing must still
            // clear a stale "Sending" indicator.
            UiDispatcher.Enqueue(() => Changed?.Invoke());
        }
    }

    /// <summary>The run payload: scores, hardware and raw part values.</summary>
    private static string RunJson(BenchHistoryRow r, (string kit, string ic) kit) =>
        new System.Text.Json.Nodes.JsonObject
        {
            ["run_id"] = r.Id,
            ["mode"] = r.Mode,
            ["suite"] = r.Suite,
            ["ver"] = r.Version,
            ["provisional"] = r.Provisional,
            ["score"] = new System.Text.Json.Nodes.JsonObject
            {
                ["overall"] = r.Overall, ["gaming"] = r.Gaming, ["tasks"] = r.Tasks,
                ["gpu3d"] = r.Gpu3d, ["cpu1t"] = r.Cpu1t, ["cpuall"] = r.Cpuall, ["ram"] = r.Ram,
                ["browser"] = r.Browser, ["esport"] = r.Esport, ["aaa"] = r.Aaa,
                ["gamecpu"] = r.Gamecpu, ["arena"] = r.Arena,
            },
            ["hw"] = new System.Text.Json.Nodes.JsonObject
            {
                ["cpu"] = r.Cpu, ["gpu"] = r.Gpu,
                ["ram"] = _pref.ShowSpec ? RamDesc(r) : "",
                ["board"] = _pref.ShowBoard ? r.Board : "",
                ["ram_kit"] = _pref.ShowSpec ? kit.kit : "",
                ["ram_ic"] = _pref.ShowSpec ? kit.ic : "",
            },
            ["raw"] = new System.Text.Json.Nodes.JsonObject
            {
                // Main and Second are sent independently; either may be null.
                ["gpu_fps"] = PartVal(r, "gpu3d", p => p.Main),
                ["gpu_low1"] = PartVal(r, "gpu3d", p => p.Second),
                ["ram_gbs"] = PartVal(r, "ram", p => p.Main),
                ["ram_ns"] = PartVal(r, "ram", p => p.Second),
                ["cpu_scaling"] = PartVal(r, "cpuall", p => p.Main),
                ["web_fps"] = PartVal(r, "browser", p => p.Main),
                // Arena part: mean + 1% low.
                ["arena_fps"] = PartVal(r, "arena", p => p.Main),
                ["arena_low1"] = PartVal(r, "arena", p => p.Second),
                ["game48_1t"] = PartVal(r, "gamecpu", p => p.Second),
                ["game48_8t"] = PartVal(r, "gamecpu", p => p.Main),
            },
        }.ToJsonString();

    /// <summary>"DDR5-6000 CL30" from the saved hardware JSON; empty when absent.</summary>
    public static string RamDesc(BenchHistoryRow r)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(r.HwJson)) return "";
            // A parse failure or a missing "ram" object yields an empty description instead of
            // throwing. Example: ddr 5, mt 6000 and cl 30 give "DDR5-6000 CL30"; without ddr the
            // speed stands alone as "6000 CL30".
            if (JsonNode.Parse(r.HwJson)?["ram"] is not JsonObject ram) return "";
            string s = ram["ddr"] != null ? "DDR" + ram["ddr"] : "";
            if (ram["mt"] != null) s += (s.Length > 0 ? "-" : "") + ram["mt"];
            if (ram["cl"] != null) s += " CL" + ram["cl"];
            return s.Trim();
        }
        catch { return ""; }
    }

    /// <summary>
    /// The installed RAM kit (maker + part number, with the module count when
    /// all modules match) and its DRAM chips (maker + die); placeholder values
    /// are skipped.
    /// </summary>
    public static (string kit, string ic) RamKit()
    {
        try
        {
            string miss = "ram_id_not_found".Get();
            var mods = RamIdentityReader.GetCached().Modules
                .Where(m => m != null).ToList();
            if (mods.Count == 0) return ("", "");
            var m0 = mods[0];
            // Blank values, the localized "not found" text, its English form and anything
            // containing '?' are treated as unknown and dropped.
            string N(string? s) => string.IsNullOrWhiteSpace(s) || s == miss || s == "Not found" || s.Contains('?') ? "" : s.Trim();

            string kit = (N(m0.ModuleMaker) + " " + N(m0.PartNumber)).Trim();
            // The module count is appended only when every module reports the same part number, so
            // mixed kits are shown without "×N".
            if (kit.Length > 0 && mods.Count > 1 && mods.All(m => N(m.PartNumber) == N(m0.PartNumber)))
                kit += " ×" + mods.Count;
            // Die text without its trailing parenthesis.
            string die = System.Text.RegularExpressions.Regex.Replace(
                N(m0.Die), @"\s*\([^)]*\)\s*$", "").Trim();
            string ic = (N(m0.DramMaker) + " " + die).Trim();
            // Results are cut to 96 and 64 characters.
            return (kit.Length > 96 ? kit[..96] : kit, ic.Length > 64 ? ic[..64] : ic);
        }
        catch { return ("", ""); }
    }

    // ---- Rankings ---------------------------------------------------------

    /// <summary>One ranking page + the user's own rank.</summary>
    public static async Task<BenchRankPage> TopAsync(string mode, string board, string suite, string query,
        string mineCpu, string mineGpu, string page = "1")
    {
        if (!LoggedIn) return new BenchRankPage(false, "auth", Array.Empty<BenchRankRow>(), 0, null, null, "", Array.Empty<string>());
        var q = new Dictionary<string, string>
        {
            ["mode"] = mode, ["board"] = board, ["suite"] = suite, ["q"] = query, ["page"] = page,
        };
        if (!string.IsNullOrEmpty(mineCpu)) q["mine_cpu"] = mineCpu;
        if (!string.IsNullOrEmpty(mineGpu)) q["mine_gpu"] = mineGpu;
        var res = await FriendsApi.CallAsync("bench_top", q).ConfigureAwait(false);
        if (!res.Ok) return new BenchRankPage(false, res.Error, Array.Empty<BenchRankRow>(), 0, null, null, "", Array.Empty<string>());

        int Num(string key, int def) =>
            res.Root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : def;

        var rows = new List<BenchRankRow>();
        if (res.Root.TryGetProperty("rows", out var rs) && rs.ValueKind == JsonValueKind.Array)
            foreach (var e in rs.EnumerateArray()) rows.Add(ParseRow(e));

        // When the server omits total, the number of rows on this page is used.
        int total = res.Root.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : rows.Count;
        int? myRank = null, myScore = null, myPage = null;
        BenchRankRow? me = null;
        if (res.Root.TryGetProperty("me", out var mEl) && mEl.ValueKind == JsonValueKind.Object)
        {
            myRank = mEl.TryGetProperty("rank", out var rr) && rr.ValueKind == JsonValueKind.Number ? rr.GetInt32() : null;
            myScore = mEl.TryGetProperty("score", out var ss) && ss.ValueKind == JsonValueKind.Number ? ss.GetInt32() : null;
            myPage = mEl.TryGetProperty("page", out var pp) && pp.ValueKind == JsonValueKind.Number ? pp.GetInt32() : null;
            me = mEl.TryGetProperty("row", out var rw) && rw.ValueKind == JsonValueKind.Object ? ParseRow(rw) : null;
        }
        string suiteOut = res.Root.TryGetProperty("suite", out var so) && so.ValueKind == JsonValueKind.String ? so.GetString() ?? "" : "";
        var suites = res.Root.TryGetProperty("suites", out var su) && su.ValueKind == JsonValueKind.Array
            ? su.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
            : new List<string>();
        return new BenchRankPage(true, "", rows, total, myRank, myScore, suiteOut, suites)
        {
            Page = Math.Max(1, Num("page", 1)),
            Pages = Math.Max(1, Num("pages", 1)),
            MyPage = myPage,
            MeRow = me,
        };
    }

    /// <summary>Part value from the run's saved parts; null when the part is absent.</summary>
    private static double? PartVal(BenchHistoryRow r, string id, Func<BenchPartRow, double?> f)
    {
        var p = r.Parts.FirstOrDefault(x => x.Id == id);
        return p is null ? null : f(p);
    }
    private static BenchRankRow ParseRow(JsonElement e)
    {
        string S(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int I(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

        return new BenchRankRow
        {
            Rank = I("rank"), Name = S("name"), Av = S("av"),
            Anon = I("anon") == 1, Me = I("me") == 1, Tie = I("tie") == 1, Score = I("score"),
            Cpu = S("cpu"), Gpu = S("gpu"), Ram = S("ram_desc"), Board = S("board"),
            RamKit = S("ram_kit"), RamIc = S("ram_ic"), Ver = S("ver"), Prov = I("prov") == 1,
            Parts = new[] { "overall", "gaming", "esport", "aaa", "tasks", "gpu3d", "cpu1t", "cpuall", "ram", "browser", "gamecpu", "arena" }
                .Where(k => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number)
                .ToDictionary(k => k, I),
            At = DateTimeOffset.FromUnixTimeSeconds(I("at")).UtcDateTime,
            Bios = e.TryGetProperty("bios", out var bi) && bi.ValueKind == JsonValueKind.Object ? bi.Clone() : null,
            Raw = e.TryGetProperty("raw", out var rw2) && rw2.ValueKind == JsonValueKind.Object ? rw2.Clone() : null,
        };
    }

    // ---- Avatars ----------------------------------------------------------

    private static string AvatarDir => Path.Combine(AppPaths.Data, "bench", "avatars");
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<string?>> AvatarDownloads = new();

    /// <summary>
    /// Local file of a ranked user's avatar (24-char hash), downloading it on
    /// first use. Returns null when the user has no avatar or it cannot be
    /// fetched. Files persist across sessions.
    /// </summary>
    public static Task<string?> AvatarFileAsync(string hash)
    {
        // The hash becomes part of a file name, so only exactly 24 hex digits are accepted;
        // anything else returns null without a request.
        if (hash.Length != 24 || !hash.All(Uri.IsHexDigit)) return Task.FromResult<string?>(null);
        var cached = FriendsProfiles.CachedAvatar(hash, false); // friends downloaded the same file
        if (cached is not null) return Task.FromResult<string?>(cached);
        string path = Path.Combine(AvatarDir, hash + "_sm.jpg");
        if (File.Exists(path)) return Task.FromResult<string?>(path);
        // Concurrent callers for the same file share one download task; the entry is removed when
        // the task ends, so a failed download can be tried again later.
        return AvatarDownloads.GetOrAdd(path, _ => DownloadAvatarAsync(hash, path));
    }

    private static async Task<string?> DownloadAvatarAsync(string hash, string path)
    {
        try
        {
            var res = await FriendsApi.CallAsync("bench_avatar", new Dictionary<string, string> { ["hash"] = hash }).ConfigureAwait(false);
            string b64 = res.Ok && res.Root.TryGetProperty("img", out var img) && img.ValueKind == JsonValueKind.String ? img.GetString() ?? "" : "";
            if (b64.Length == 0) return null;
            var bytes = Convert.FromBase64String(b64);
            // Only data starting with the JPEG marker FF D8 is written, since the file is saved
            // under a .jpg name.
            if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8) return null;
            Directory.CreateDirectory(AvatarDir);
            var tmp = path + ".tmp";
            // Writing to a temp file first and then moving it means a reader never sees a
            // half-written avatar at the final path.
            await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
            File.Move(tmp, path, true);
            return path;
        }
        catch { return null; }
        finally { AvatarDownloads.TryRemove(path, out _); }
    }

    // ---- Own uploads -------------------------------------------------------

    /// <summary>
    /// "Delete all my uploads": the server removes every one of this user's board rows, then the
    /// local vault marks all previously-sent runs deleted. Returns (ok, removedCount, errorKey).
    /// </summary>
    public static async Task<(bool ok, int removed, string error)> DeleteAllAsync()
    {
        var res = await FriendsApi.CallAsync("bench_delete").ConfigureAwait(false);
        if (!res.Ok) return (false, 0, res.Error);
        // Only "sent" rows become "deleted", and only after the server confirms; pending and error
        // rows keep their state.
        foreach (var row in BenchVault.All().Where(x => x.Upload == "sent"))
            BenchVault.Update(row.Id, x => x.Upload = "deleted");
        int removed = res.Root.TryGetProperty("deleted", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0;
        return (true, removed, "");
    }
}
