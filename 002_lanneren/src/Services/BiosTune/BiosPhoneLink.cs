using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Services.BiosTune
{
    /// <summary>
    /// Link between this PC and the phone page of a tuning session: builds the packages the
    /// phone shows, opens, updates and closes the server room, keeps it alive with a heartbeat
    /// and reads the phone's events back.
    /// </summary>
    internal static partial class BiosPhoneLink
    {
        /// <summary>Raw JSON goes over gzip Base64.</summary>
        public static string Pack(object pkg)
        {
            var raw = JsonSerializer.SerializeToUtf8Bytes(pkg);
            using var ms = new MemoryStream();
            // leaveOpen is true, and the gzip stream has to be disposed before ToArray. Disposing
            // flushes the final compressed block; without it the Base64 would hold a truncated
            // stream.
            using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, true))
                gz.Write(raw, 0, raw.Length);
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// The object that goes to the phone: the stage, the current micro-step with its changes,
        /// the steps to follow and, when present, the verify rows, test results, the rest of the plan
        /// and the reset path.
        /// </summary>
        public static Dictionary<string, object> Pkg(BiosTuneStepPlan plan, BiosTuneMicroStep micro,
            BiosTuneDiagnosis d, string screen, IEnumerable<string> steps,
            List<Dictionary<string, object>> verify = null,
            Dictionary<string, object> test = null,
            List<Dictionary<string, object>> rest = null, object reset = null,
            string pos = "", int attempt = 1)
        {
            // A blank board, or the "?" placeholder, falls back to the vendor name.
            var board = string.IsNullOrWhiteSpace(d.Board) || d.Board == "?" ? d.Vendor : d.Board;
            return new Dictionary<string, object>
            {
                ["v"] = 1,
                ["lang"] = FriendsApi.Lang(),
                ["board"] = board,
                ["screen"] = screen,
                ["stage"] = new { n = plan.Number, count = 11, title = plan.Title, why = plan.Why,
                                  risk = plan.Risk, testMin = micro.TestMinutes },
                ["micro"] = new { n = micro.Index + 1, count = micro.Count,
                                  title = BiosTuneMicro.Title(micro.Group),
                                  simple = BiosTuneMicro.Simple(micro.Group) },
                ["changes"] = micro.Changes.Where(c => !c.Same).Select(c => new
                {
                    sh = c.Short, to = c.Option, from = c.Now, tg = c.Target,
                    path = c.Path, sure = c.Sure, why = c.Note, menu = c.Menu,
                }).ToList(),
                ["searchHint"] = micro.HasChanges ? BiosMenuMap.SearchHint(d.Vendor) : "",
                ["steps"] = steps.Where(s => !string.IsNullOrWhiteSpace(s)).ToList(),
                ["verify"] = verify, ["test"] = test,
                ["pos"] = pos, ["attempt"] = attempt,
                ["plan"] = rest,                 // Rest of plan
                ["reset"] = reset                // Reset path
            };
        }

        /// <summary>One entry of the plan overview shown on the phone.</summary>
        public static Dictionary<string, object> PlanItem(BiosTuneStepPlan plan, BiosTuneMicroStep micro) => new()
        {
            ["n"] = plan.Number, ["sub"] = micro.Index, ["count"] = micro.Count,
            ["stage"] = plan.Title, ["risk"] = plan.Risk, ["testMin"] = micro.TestMinutes,
            ["title"] = BiosTuneMicro.Title(micro.Group), ["simple"] = BiosTuneMicro.Simple(micro.Group),
            ["changes"] = micro.Changes.Where(c => !c.Same).Select(c => new
            {
                sh = c.Short, to = c.Option, from = c.Now, tg = c.Target, path = c.Path, sure = c.Sure, why = c.Note, menu = c.Menu,
            }).ToList(),
            ["ladder"] = micro.Ladder, ["rung"] = micro.Rung
        };

        /// <summary>
        /// "Did your changes stick?" - The PC is the source of truth: it reads every change from the computer,
        /// never parses what the human typed, and sends facts (what was asked / what it is now / does it match).
        /// </summary>
        public static List<Dictionary<string, object>> VerifyRows(BiosTuneMicroStep micro, BiosTuneDiagnosis d) =>
            micro.Changes.Select(c =>
            {
                // Changes without a key are never read. Their row has read = null and ok = null,
                // which means unknown, not failed.
                var now = string.IsNullOrEmpty(c.Key) ? null : BiosTuneRules.ReadValue(c.Key, d);
                // ok compares the value read with the target, ignoring case. For example,
                // "Enabled" against "enabled" gives true.
                return new Dictionary<string, object>
                {
                    ["option"] = c.Option, ["target"] = c.Target, ["read"] = now,
                    ["ok"] = now == null ? null : (object)string.Equals(now, c.Target, StringComparison.OrdinalIgnoreCase),
                };
            }).ToList();

        // -------- online: heartbeat and reading back from phone --------
        static Timer _beat;
        static DateTime _beatUntil;
        static string _beatSession = "";

        public static void StartHeartbeat(string sessionId, DateTime untilUtc)
        {
            // A deadline already past starts nothing and leaves the current session and timer as
            // they are.
            if (untilUtc <= DateTime.UtcNow) return;
            _beatSession = sessionId; _beatUntil = untilUtc;
            // The timer is created only once. A second start with the timer still running just
            // swaps the session and deadline, and the next beat uses the new ones. The first ping
            // comes after 5 seconds, then one every 2 minutes.
            if (_beat == null) _beat = new Timer(state => _ = BeatAsync(), null,
                TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(2));
        }

        public static void StopHeartbeat()
        {
            // Clearing the session also stops any beat that is already queued, through the
            // empty-session check in BeatAsync.
            _beat?.Dispose(); _beat = null; _beatSession = "";
        }

        /// <summary>
        /// Looks the session up in the server's log: true when it has ended, false when it is
        /// still open or not listed, null when the call fails.
        /// </summary>
        public static async Task<bool?> EndedOnServerAsync(string sessionId)
        {
            var r = await FriendsApi.CallAsync("biostune_log_list", null);
            if (!r.Ok || !r.Root.TryGetProperty("sessions", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
            foreach (var item in arr.EnumerateArray())
                if (item.TryGetProperty("session", out var sn) && sn.GetString() == sessionId)
                    return item.TryGetProperty("ended", out var e) && e.ValueKind == JsonValueKind.Number && e.GetInt32() == 1;
            // A session missing from the log counts as not ended (false), not as a failure (null).
            return false; // Not recorded = keep waiting
        }

        /// <summary>Opens the phone room. On failure, Ok = false and Error says why.</summary>
        public static async Task<OpenResult> OpenAsync(string sessionId, object pkg)
        {
            var r = await FriendsApi.CallAsync("biosphone_open",
                new Dictionary<string, string> { ["session"] = sessionId, ["pkg"] = Pack(pkg) });
            if (!r.Ok) return new OpenResult(false, "", default, r.Error);
            var url = r.Root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            long exp = r.Root.TryGetProperty("expires", out var e) && e.TryGetInt64(out var v) ? v : 0;
            // A URL that is not https, or a missing or non-positive expiry, is reported as a
            // failure with error "server", even when the call itself worked.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || exp <= 0)
                return new OpenResult(false, "", default, "server");
            // expires is in Unix seconds. For example, 1700000000 becomes a UTC DateTime.
            return new OpenResult(true, url, DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime, "");
        }

        public static async Task UpdateAsync(string sessionId, object pkg)
        {
            try
            {
                // This is fire-and-forget. Thrown errors are swallowed and a non-OK result is
                // ignored, so a failed update leaves the phone on the previous package.
                await FriendsApi.CallAsync("biosphone_update",
                    new Dictionary<string, string> { ["session"] = sessionId, ["pkg"] = Pack(pkg) });
            }
            catch { }
        }

        public static async Task<List<BiosPhoneEvent>> PullAsync(string sessionId, int after)
        {
            var r = await FriendsApi.CallAsync("biosphone_pull",
                new Dictionary<string, string> { ["session"] = sessionId, ["after"] = after.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            // Callers must tell a failed call (null) from a poll with no new events (empty list).
            if (!r.Ok) return null;                  // The call failed: null, not an empty list
            var list = new List<BiosPhoneEvent>();
            if (r.Root.TryGetProperty("events", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                {
                    // An event without a readable integer id gets 0, so the check below drops it
                    // whenever after >= 0.
                    int id = e.TryGetProperty("id", out var i) && i.TryGetInt32(out var n) ? n : 0;
                    // Events at or below the cursor are skipped even if the server returns them.
                    // Callers can pass the highest id they have seen without getting duplicates.
                    if (id <= after) continue;
                    list.Add(new BiosPhoneEvent(id,
                        e.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "",
                        e.TryGetProperty("key", out var kk) ? kk.GetString() ?? "" : "",
                        e.TryGetProperty("text", out var t) ? t.GetString() ?? "" : ""));
                }
            return list;
        }

        public static async Task CloseAsync(string sessionId)
        {
            // Thrown errors are swallowed, so closing never throws, even when the room is already
            // gone.
            try { await FriendsApi.CallAsync("biosphone_close", new Dictionary<string, string> { ["session"] = sessionId }); }
            catch { }
        }

        /// <summary>
        /// Pings the server while the session lasts; stops once the deadline has passed or the
        /// server reports the room as closed.
        /// </summary>
        static async Task BeatAsync()
        {
            // Runs on a timer thread. The deadline is checked before any call, so a beat that
            // fires after the deadline stops the timer without pinging. An empty session means the
            // heartbeat was stopped while this beat was queued.
            if (_beatSession.Length == 0 || DateTime.UtcNow > _beatUntil) { StopHeartbeat(); return; }
            try
            {
                var r = await FriendsApi.CallAsync("biosphone_ping",
                    new Dictionary<string, string> { ["session"] = _beatSession }).ConfigureAwait(false);
                // Only an explicit numeric open = 0 stops the beat. A failed call, a missing field
                // or a thrown error keeps it running until the deadline.
                if (r.Ok && r.Root.TryGetProperty("open", out var o) &&
                    o.ValueKind == JsonValueKind.Number && o.GetInt32() == 0) StopHeartbeat();
            }
            catch { }
        }

        /// <summary>
        /// What happened in this session, from the events alone, without grading (grading is the PC's job).
        /// "Undone" cancels "done": if they undid it, the effect is gone even if it was recorded once.
        /// </summary>
        public static (List<string> Done, List<string> Notes, bool NoBoot, bool Finished) Summarize(
            IEnumerable<BiosPhoneEvent> events)
        {
            var done = new List<string>();
            var notes = new List<string>();
            bool noBoot = false, finished = false;
            foreach (var e in events)
                switch (e.Kind)
                {
                    // Keys stay in first-done order and are never listed twice. Done twice, then
                    // undone once, removes the key completely.
                    case "change_done": if (!done.Contains(e.Key)) done.Add(e.Key); break;
                    // An undo for a key that was never done does nothing.
                    case "change_undo": done.Remove(e.Key); break;
                    case "note": if (!string.IsNullOrWhiteSpace(e.Text)) notes.Add(e.Text.Trim()); break;
                    case "no_boot": noBoot = true; break;
                    case "done": finished = true; break;
                }
            return (done, notes, noBoot, finished);
        }

        internal readonly record struct OpenResult(bool Ok, string Url, DateTime UntilUtc, string Error);
    }
}
