/*
 * Builds a read-only JSON report on BIOS tuning for an MCP caller: the platform diagnosis, the
 * active session with its current checklist, recent history, settings, values the user declared
 * and the stage titles. GetAsync passes its work to McpMonitorSet.OnUi and awaits with
 * ConfigureAwait(true), so its continuations resume on the captured context. The platform read and
 * the session load run in Task.Run, and the platform read is bounded by ReadTimeoutMs. Diagnosis,
 * Session and Log flatten model objects into JObjects, and Session reuses Log. Times go through
 * Utc. When asked, the method also opens the configurator page at a chosen view.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using lanneren.Models;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.BiosTune;
using lanneren.Views;

namespace lanneren.Services.Mcp;

/// <summary>
/// Holds no state of its own; every call reloads sessions, settings and declared values from
/// BiosTuneStore.
/// </summary>
internal static class McpBiosTools
{
    // Reading the platform can stall, so the wait is bounded and the
    // response reports whatever is available instead of hanging.
    private const int ReadTimeoutMs = 40000;

    /// <summary>
    /// open names a configurator view to show, or null to show none; historyCount sets how many log
    /// entries to include.
    /// </summary>
    public static Task<JObject> GetAsync(string? open, int historyCount) =>
        McpMonitorSet.OnUi(async () =>
        {
            var app = App.Current as App;
            // Without PRO access, or when App.Current is not an App, the reply is only ok=false
            // with an error and nothing is read.
            if (app is null || !app.HasProCatalogAccess())
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "BIOS Optimization is a PRO feature (get_app_state.pro).",
                };

            var o = new JObject
            {
                ["ok"] = true,
                ["disclaimer"] = Disclaimer,
            };

            // 1. the platform diagnosis, independent of the UI
            Task<BiosTuneDiagnosis> diagTask = Task.Run(() =>
            {
                BiosGuideReport report;
                // A failed capture falls back to UnreadFallback, so a diagnosis is still built
                // from whatever could be read.
                try { report = BiosGuideSnapshot.Capture(); }
                catch { report = BiosGuideSnapshot.UnreadFallback(); }
                return BiosTuneDiagnosis.From(report);
            });
            BiosTuneDiagnosis? diag = null;
            // If the 40000 ms delay wins, diagTask keeps running in the background, its result is
            // ignored, and diag stays null.
            if (await Task.WhenAny(diagTask, Task.Delay(ReadTimeoutMs)).ConfigureAwait(true) == diagTask)
            {
                // Awaiting a faulted task rethrows its exception; that case also leaves diag null.
                try { diag = await diagTask.ConfigureAwait(true); }
                catch { diag = null; }
            }

            if (diag is not null)
                o["diagnosis"] = Diagnosis(diag);
            else
                o["diagnosis"] = "Could not read the platform in time.";

            // 2. the session (and last session) recorded so far
            var sessions = (await Task.Run(BiosTuneStore.LoadSessions).ConfigureAwait(true))
                .Where(s => !s.Demo)
                .ToList();
            // Picks the first active or paused session in the order LoadSessions returns; demo
            // sessions were already filtered out.
            var active = sessions.FirstOrDefault(s => s.Status == "active" || s.Status == "paused");
            // Session accepts a null diagnosis; it then shows the checklist only if a frozen list
            // for the same stage exists.
            if (active is not null)
                o["session"] = Session(active, diag!, historyCount);
            else
                o["session"] = JValue.CreateNull();

            // Lists at most the first ten sessions. Failed counts both "fail" and "no_boot"
            // results. finished_utc is an empty string while a session is unfinished.
            o["history"] = new JArray(sessions.Take(10).Select(s => new JObject
            {
                ["id"] = s.Id,
                ["status"] = s.Status,
                ["started_utc"] = Utc(s.StartedUtc),
                ["finished_utc"] = s.FinishedUtc.HasValue ? Utc(s.FinishedUtc.Value) : string.Empty,
                ["last_stage"] = s.Step,
                ["steps_logged"] = s.Log.Count,
                ["passed"] = s.Log.Count(l => l.Result == "pass"),
                ["failed"] = s.Log.Count(l => l.Result is "fail" or "no_boot"),
            }));

            if (active is null)
            {
                var latest = sessions.FirstOrDefault();
                // The latest session's log is attached only when historyCount is above zero; Log
                // alone would turn zero into 6.
                if (latest is not null && historyCount > 0)
                    o["last_session_log"] = Log(latest, historyCount);
            }

            // 3. the user's configurator settings
            var settings = BiosTuneStore.LoadSettings();
            o["settings"] = new JObject
            {
                ["path"] = settings.Path,
                ["long_tests"] = settings.LongTests,
                ["photo_ai"] = settings.PhotoAi,
                ["quick_bench"] = settings.QuickBench,
                ["try_fclk_at_end"] = settings.TryFclk,
                ["session_log_upload_consent"] = settings.LogUpload,
            };

            var declared = BiosTuneStore.LoadDeclared();
            if (declared.Count > 0)
                o["declared_by_user"] = new JObject(declared.Select(kv =>
                    new JProperty(kv.Key, kv.Value.Value)));

            // Always lists stages 1 to 11; their titles may depend on diag, which can be null
            // here.
            o["stages"] = new JArray(Enumerable.Range(1, 11)
                .Select(n => $"{n}. {BiosTuneStage.TitleFor(n, diag)}"));

            // 4. optionally open the configurator where the user is
            string view = (open ?? string.Empty).Trim().ToLowerInvariant();
            // Only these four values navigate. Anything else, including empty, opens nothing and
            // leaves out the "opened" key.
            if (view is "guide" or "state" or "history" or "settings"
                && App.ResolveMainWindow()?.AppShell is { } shell)
            {
                if (await shell.McpOpenPageAsync("Menu_OptimizeBios").ConfigureAwait(true)
                        is OptimizeBiosV view2)
                {
                    // "guide" maps to "biostune" and the other views gain a prefix, e.g. "history"
                    // becomes "biostune_history".
                    view2.Guide(view == "guide" ? "biostune" : "biostune_" + view);
                    o["opened"] = view;
                }
            }

            o["note"] = "Read only. Values to enter come from the guide; the "
                      + "user changes the BIOS, restarts, confirms in the guide "
                      + "and runs the test. Use open=guide|state|history|settings "
                      + "to show the user the configurator.";
            return o;
        });

    private static JObject Diagnosis(BiosTuneDiagnosis d)
    {
        var o = new JObject
        {
            ["platform"] = d.Platform.ToString(),
            ["platform_text"] = d.PlatformText,
            ["supported"] = d.Supported,
            ["cpu"] = d.Cpu,
            ["board"] = d.Board,
            ["bios_vendor"] = d.Vendor,
            ["ram"] = d.Ram,
            ["clock"] = d.Clock,
            ["expo_xmp_on"] = d.ExpoOn,
            ["confidence_pct"] = d.Confidence,
            ["smu_read"] = d.HasPawnIo,
        };
        // Missing is written only when it has entries, so callers must treat an absent key as none
        // missing.
        if (d.Missing.Length > 0) o["missing"] = new JArray(d.Missing);

        // Tcb writes a key only when the value is present, rounded to its digits; e.g. Scalar 2.76
        // with digits 1 gives 2.8.
        Tcb("fclk_mhz", d.Fclk, digits: 0);
        Tcb("uclk_mhz", d.Uclk, digits: 0);
        Tcb("mclk_mhz", d.Mclk, digits: 0);
        Tcb("vsoc_v", d.Vsoc, digits: 3);
        Tcb("pbo_ppt_w", d.Ppt, digits: 0);
        Tcb("pbo_tdc_a", d.Tdc, digits: 0);
        Tcb("pbo_edc_a", d.Edc, digits: 0);
        Tcb("pbo_scalar", d.Scalar, digits: 1);
        Tcb("boost_clock_mhz", d.BoostMhz, digits: 0);
        Tcb("curve_optimizer_min", d.CoMin, digits: 0);
        Tcb("curve_optimizer_max", d.CoMax, digits: 0);

        try
        {
            // Any exception from Snapshot is swallowed and bios_values is left out; the rest of
            // the diagnosis is still returned.
            o["bios_values"] = new JObject(BiosTuneRules.Snapshot(d)
                .Select(kv => new JProperty(kv.Key, kv.Value)));
        }
        catch { /* snapshot is a best-effort summary */ }

        // Includes at most 20 findings, with the level enum name lowercased.
        o["findings"] = new JArray(d.Items.Take(20).Select(i => new JObject
        {
            ["title"] = i.Title,
            ["value"] = i.Value,
            ["level"] = i.Level.ToString().ToLowerInvariant(),
            ["detail"] = i.Detail,
        }));

        return o;

        void Tcb(string key, double? v, int digits = 0)
        {
            if (v.HasValue) o[key] = Math.Round(v.Value, digits);
        }
    }

    private static JObject Session(BiosTuneSessionData s, BiosTuneDiagnosis? d, int historyCount)
    {
        var o = new JObject
        {
            ["status"] = s.Status,
            ["started_utc"] = Utc(s.StartedUtc),
            ["stage"] = s.Step,
            ["stage_title"] = BiosTuneStage.TitleFor(s.Step, d),
            ["small_step"] = s.Sub + 1,
            ["screen"] = s.Screen,
            ["attempt"] = s.Attempt,
            ["baseline_test_passed"] = s.BaselineDone,
            ["test_mode"] = BiosTuneStage.TestMode(s.Step),
        };

        // The checklist for the current group, so the caller knows what
        // the user was asked to do without scraping the UI
        try
        {
            // A frozen list is reused only if it was saved for the current stage. Otherwise the
            // list is rebuilt from the rules and split, which needs a diagnosis. Any exception in
            // this block drops the checklist fields, but the rest of the session is still
            // returned.
            var steps = s.Frozen is not null && s.FrozenStep == s.Step
                ? s.Frozen
                : d is not null
                    ? BiosTuneMicro.Split(BiosTuneRules.ForStep(s.Step, d, s))
                    : null;
            if (steps is not null)
            {
                o["small_steps_in_stage"] = steps.Count;
                // Sub is zero-based and is reported plus one. If it is out of range, only the step
                // count is returned.
                if (s.Sub >= 0 && s.Sub < steps.Count)
                {
                    var cur = steps[s.Sub];
                    o["current_small_step"] = new JObject
                    {
                        ["title"] = BiosTuneMicro.Title(cur.Group),
                        ["test_minutes"] = cur.TestMinutes,
                        ["changes"] = new JArray(cur.Changes.Where(c => !c.Same).Select(c => new JObject
                        {
                            ["option"] = c.Option,
                            ["now"] = c.Now,
                            ["target"] = c.Target,
                            ["bios_menu"] = c.Path,
                            ["note"] = c.Note,
                        })),
                    };
                }
            }
        }
        catch { }

        o["log"] = Log(s, historyCount);
        return o;
    }

    private static JArray Log(BiosTuneSessionData s, int count)
    {
        // Zero or negative counts become 6, and the result is clamped to 1..30; e.g. 50 gives 30
        // and -2 gives 6.
        count = Math.Clamp(count <= 0 ? 6 : count, 1, 30);
        // TakeLast keeps the newest entries while keeping their stored order.
        return new JArray(s.Log.TakeLast(count).Select(l =>
        {
            var j = new JObject
            {
                ["stage"] = l.Number,
                ["small_step"] = l.Sub + 1,
                ["title"] = l.MicroTitle.Length > 0 ? l.MicroTitle : l.Title,
                ["result"] = l.Result,
                ["utc"] = Utc(l.Utc),
            };
            if (l.Changes is { Count: > 0 })
                j["changes"] = new JArray(l.Changes.Select(c => $"{c.Short} {c.From} -> {c.To}"));
            if (l.TestMinutes is { } m)
                j["test_minutes"] = Math.Round(m, 1);
            if (l.TestErrors is { } e)
                j["test_errors"] = e;
            if (l.Measure is { } meter)
                j["measure"] = BiosTuneMeter.Summary(meter);
            if (l.UserNote.Length > 0)
                j["user_note"] = l.UserNote;
            if (l.Detail.Length > 0)
                j["detail"] = l.Detail.Length > 200 ? l.Detail[..200] + "…" : l.Detail;
            return j;
        }));
    }

    private static string Utc(DateTime t) =>
        t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sent at the top of every successful reply, so the caller can pass the warning on to the
    /// user.
    /// </summary>
    private static readonly string Disclaimer =
        "Suggestions only: LanneRen never writes the BIOS. Tell the user "
        + "to consult someone who knows tuning, otherwise it is at their own "
        + "risk, and to take a phone photo of how to reset the BIOS (button "
        + "in the guide) and save a BIOS profile before the first change.";
}
