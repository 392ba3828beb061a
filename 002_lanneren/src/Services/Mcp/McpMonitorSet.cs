/*
 * Turns a monitor request, given as an id such as "Monitors.Hz_2" or as a setting name plus a
 * value, into a planned change with a user-facing description and a deferred action, and then runs
 * it. SetAsync reads the monitors fresh and resolves the target with Find. Plan and ModePlan check
 * the value against the monitor's reported state and options. SetAsync then asks for confirmation
 * unless preConfirmed is set, runs the change's delegate, and maps the RefreshRateFlow.Result to a
 * JSON reply. Describe uses the same planning on a monitor list cached for 20 seconds, which
 * SetAsync refreshes on every call. Refresh rate, resolution, primary and mode changes run behind
 * a restoring countdown, while HDR and scale run directly on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using MonitorInfo = lanneren.Scripts.SystemOpt.DisplayMonitors.MonitorInfo;

namespace lanneren.Services.Mcp
{
    // Changes a monitor: refresh rate, resolution, HDR, scaling, primary, mode.
    internal static class McpMonitorSet
    {
        /// <summary>
        /// Canonical casing of the operation names. TryParseId and SetAsync map user input back to
        /// these exact strings, because Plan's switch compares them case-sensitively.
        /// </summary>
        private static readonly string[] Ops = new[] { "Hz", "Resolution", "Hdr", "Scale", "Primary", "Mode" };
        /// <summary>
        /// Matches ids such as "monitors.hz_2" ignoring case. The monitor part is one or two
        /// digits, so Find always treats it as a 1-based index.
        /// </summary>
        private static readonly Regex IdRx = new(@"^Monitors\.(Hz|Resolution|Hdr|Scale|Primary|Mode)_([0-9]{1,2})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Monitor list shared by Describe, which reads it through Cached, and SetAsync, which
        /// stores each fresh read. It stays null until first use.
        /// </summary>
        private static List<MonitorInfo> _cache;
        /// <summary>
        /// UTC time of the last Remember call, which Cached compares against its 20-second limit.
        /// </summary>
        private static DateTime _cacheUtc;

        /// <summary>
        /// On a match, op is the canonical Ops entry, so "monitors.HDR_1" gives op "Hdr" and
        /// monitor "1". On a miss, both outs are "" and the method returns false.
        /// </summary>
        public static bool TryParseId(string id, out string op, out string monitor)
        {
            var m = IdRx.Match((id ?? "").Trim());
            // First cannot fail here, because the regex alternatives are exactly the Ops names.
            op = m.Success ? Ops.First(o => o.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) : "";
            monitor = m.Success ? m.Groups[2].Value : "";
            return m.Success;
        }

        /// <summary>
        /// Produces the text shown for a pending id: the planned change's description, or the
        /// reason it cannot be planned. An unparsable id gives "".
        /// </summary>
        public static string Describe(string id, string value, bool pl)
        {
            if (!TryParseId(id, out var op, out var monitor)) return "";
            try
            {
                // Uses the cached list so repeated descriptions do not re-read the displays, at
                // the cost of data up to 20 seconds old.
                var all = Cached();
                var (m, _) = Find(all, monitor);
                if (m != null)
                {
                    var (change, why) = Plan(op, m, (value ?? "").Trim(), all);
                    // A request that already matches the current state plans to Same, whose
                    // Description is empty, so "" is returned for it.
                    if (change != null) return change.Description;
                    return why;
                }
            }
            catch
            {
            }
            // Fallback when the monitor is not found or when reading or planning throws. pl
            // selects the Polish wording.
            return pl ? "Czat chce zmienić monitor " + monitor + ": " + op + " → " + value + "." : "Chat wants to change monitor " + monitor + ": " + op + " → " + value + ".";
        }

        // NoChange marks a request that already matches the current state.
        private sealed record Change(string Description, bool NoChange,
            Func<Microsoft.UI.Xaml.XamlRoot, Microsoft.UI.Dispatching.DispatcherQueue, Task<RefreshRateFlow.Result>> Run);

        /// <summary>
        /// A property, so each access builds a new record. Its Run reports success without touching
        /// the display.
        /// </summary>
        private static Change Same => new Change("", true, (_, _) => Task.FromResult(new RefreshRateFlow.Result(true)));

        /// <summary>
        /// Returns either a Change with "" or null with a reason. value arrives trimmed and is
        /// lowercased here, so keyword checks ignore case. The description is localized through pl,
        /// but the reasons stay English.
        /// </summary>
        private static (Change, string) Plan(string op, MonitorInfo m, string value, List<MonitorInfo> all)
        {
            bool pl = SupportGuide.Polish();
            var v = value.ToLowerInvariant();

            switch (op)
            {
                case "Hz":
                    if (m.IsClone) return (null, "This monitor duplicates " + m.CloneOf + ": refresh rate is set on " + m.CloneOf + ".");
                    int hz;
                    // Polish and English keywords select MaxHz. Otherwise "144,0Hz" becomes
                    // "144,0", then "144.0", and rounds to 144. A value that fails to parse or
                    // rounds to 0 or below is rejected.
                    if (v is "max" or "highest" or "najwyższe" or "maks") hz = m.MaxHz;
                    else if (!double.TryParse(v.Replace("hz", "").Replace(',', '.').Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) || (hz = (int)Math.Round(d)) <= 0)
                        return (null, "Expected a refresh rate in Hz or \"max\".");
                    // When no Hz list is reported, only the current rate counts as available.
                    var modes = m.HzOptions.Count > 0 ? (IReadOnlyList<int>)m.HzOptions : new[] { m.CurrentHz };
                    // MaxHz is accepted even when the option list lacks it.
                    if (!modes.Contains(hz) && hz != m.MaxHz)
                        return (null, "Not available at this resolution. Options: " + string.Join(", ", modes) + " Hz.");
                    if (hz == m.CurrentHz) return (Same, "");
                    // The Hz branch passes 0 for width and height with the new rate, and the
                    // Resolution branch passes 0 for the rate.
                    return (new Change(pl
                            ? "Odświeżanie " + m.Name + ": " + m.CurrentHzText + " → " + hz + " Hz. Okno z odliczaniem 15 s, bez „Zostaw” wróci samo."
                            : m.Name + " refresh rate: " + m.CurrentHzText + " → " + hz + " Hz. 15 s countdown, reverts unless you click Keep.",
                        false, (root, q) => RefreshRateFlow.ApplyModeAsync(m, 0, 0, hz, root, q)), "");

                case "Resolution":
                    if (m.IsClone) return (null, "This monitor duplicates " + m.CloneOf + ": resolution is set on " + m.CloneOf + ".");
                    int w, h;
                    if (v is "native" or "natywna")
                    {
                        if (m.NativeWidth <= 0) return (null, "Native resolution of this monitor is unknown. Pick one from get_monitors.");
                        w = m.NativeWidth;
                        h = m.NativeHeight;
                    }
                    else
                    {
                        // Accepts x, × or * with optional spaces and 3–5 digits per side, e.g.
                        // "2560 x 1440". Because v is lowercased, "2560X1440" also matches.
                        var r = Regex.Match(v, @"^(\d{3,5})\s*[x×*]\s*(\d{3,5})$", RegexOptions.CultureInvariant);
                        if (!r.Success) return (null, "Expected WIDTHxHEIGHT (e.g. 2560x1440) or \"native\".");
                        w = int.Parse(r.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        h = int.Parse(r.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // An empty ResOptions list skips this check, so any parsed size is passed on.
                    // The error lists at most 12 options.
                    if (m.ResOptions.Count > 0 && !m.ResOptions.Contains((w, h)))
                        return (null, "Not available. Options: " + string.Join(", ", m.ResOptions.Take(12).Select(r => r.W + "x" + r.H)) + ".");
                    if (w == m.Width && h == m.Height) return (Same, "");
                    return (new Change(pl
                            ? "Rozdzielczość " + m.Name + ": " + m.Width + "×" + m.Height + " → " + w + "×" + h + ". Okno z odliczaniem 15 s, bez „Zostaw” wróci sama."
                            : m.Name + " resolution: " + m.Width + "×" + m.Height + " → " + w + "×" + h + ". 15 s countdown, reverts unless you click Keep.",
                        false, (root, q) => RefreshRateFlow.ApplyModeAsync(m, w, h, 0, root, q)), "");

                case "Hdr":
                    // Support is checked before the value is parsed, so a bad value on a monitor
                    // without HDR reports the missing support.
                    if (!m.HdrSupported) return (null, m.Name + " does not support HDR.");
                    if (!TryBool(v, out var on)) return (null, "Expected on or off.");
                    if (on == m.HdrOn) return (Same, "");
                    return (new Change(pl ? "HDR na " + m.Name + ": " + (on ? "włącz" : "wyłącz") + "."
                            : (on ? "Turn HDR on" : "Turn HDR off") + " on " + m.Name + ".",
                        false, (_, _) => Direct(() => DisplayMonitors.SetHdr(m, on))), "");

                case "Scale":
                    // With no reported steps, every scale request is refused.
                    if (m.ScaleOptions.Count == 0) return (null, "Windows does not expose scale steps for this monitor. Highlight the Monitors page instead.");
                    // "125%" and "125" both parse, and the number must equal one of the listed
                    // steps.
                    if (!int.TryParse(v.TrimEnd('%').Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) || !m.ScaleOptions.Contains(p))
                        return (null, "Options: " + string.Join(", ", m.ScaleOptions.Select(s => s + "%")) + ".");
                    if (p == m.ScalePercent) return (Same, "");
                    return (new Change(pl ? "Skalowanie " + m.Name + ": " + m.ScalePercent + "% → " + p + "%."
                            : m.Name + " scale: " + m.ScalePercent + "% → " + p + "%.",
                        false, (_, _) => Direct(() => DisplayMonitors.SetScale(m, p))), "");

                case "Primary":
                    // This check comes before the clone check, so a monitor that is already
                    // primary returns Same even if it is a clone.
                    if (m.Primary) return (Same, "");
                    if (m.IsClone) return (null, "This monitor duplicates " + m.CloneOf + ": make " + m.CloneOf + " primary instead.");
                    string text = pl ? "Ustaw " + m.Name + " jako główny monitor. Okno z odliczaniem 15 s, bez „Zostaw” wróci samo."
                        : "Make " + m.Name + " the primary monitor. 15 s countdown, reverts unless you click Keep.";
                    // The same text serves as the Change description and as the countdown text.
                    return (new Change(text, false, (root, q) => Layout(text, s =>
                    {
                        // Shifts every screen in the snapshot by the chosen monitor's position. If
                        // it sits at (1920,0), it moves to (0,0) and a screen at (0,0) moves to
                        // (-1920,0).
                        var screens = DisplayTopology.Screens(s);
                        var origin = screens.FirstOrDefault(x => x.Gdi.Equals(m.Device, StringComparison.OrdinalIgnoreCase));
                        // Error code returned when the monitor's GDI device is not in the captured
                        // snapshot.
                        if (origin == null) return -112;
                        return DisplayTopology.ApplyLayout(s, screens.ToDictionary(x => x.Gdi, x => (x.X - origin.X, x.Y - origin.Y),
                            StringComparer.OrdinalIgnoreCase), false);
                    }, root, q)), "");

                case "Mode":
                    return ModePlan(m, v, all, pl);
            }
            return (null, "Unknown setting.");
        }

        /// <summary>
        /// The order of the checks matters. Extend is allowed with a single monitor, the remaining
        /// modes need two or more, and only "only" and duplicate_N need this monitor's display
        /// path.
        /// </summary>
        private static (Change, string) ModePlan(MonitorInfo m, string v, List<MonitorInfo> all, bool pl)
        {
            if (v is "extend" or "rozszerz")
            {
                string t = pl ? "Rozszerz pulpit na wszystkie monitory. Okno z odliczaniem 15 s, bez „Zostaw” wróci samo."
                    : "Extend the desktop to all monitors. 15 s countdown, reverts unless you click Keep.";
                return (new Change(t, false, (root, q) => Layout(t, _ => DisplayTopology.ExtendAll(), root, q)), "");
            }
            if (all.Count < 2) return (null, "Only one monitor is connected.");
            if (v is "duplicate_all" or "clone_all")
            {
                string t = pl ? "Ten sam obraz na wszystkich monitorach. Okno z odliczaniem 15 s, bez „Zostaw” wróci samo."
                    : "Same picture on all monitors. 15 s countdown, reverts unless you click Keep.";
                return (new Change(t, false, (root, q) => Layout(t, _ => DisplayTopology.CloneAll(), root, q)), "");
            }
            if (m.Target is not { } target) return (null, "Windows did not report this monitor's display path.");
            if (v is "only" or "tylko")
            {
                string t = pl ? "Obraz tylko na " + m.Name + ", pozostałe monitory wyłączone. Okno z odliczaniem 15 s, bez „Zostaw” wróci samo."
                    : "Picture only on " + m.Name + ", other monitors off. 15 s countdown, reverts unless you click Keep.";
                return (new Change(t, false, (root, q) => Layout(t, s => DisplayTopology.OnlyTarget(s, target), root, q)), "");
            }
            // Accepts forms like "duplicate_2", "clone:2" or "duplikuj 2". The remainder goes
            // through Find, so it can also be a device or a name.
            var dup = Regex.Match(v, @"^(?:duplicate|duplikuj|clone)[_:\s]+(.+)$", RegexOptions.CultureInvariant);
            if (!dup.Success) return (null, "Expected extend, duplicate_all, only or duplicate_N (N = the monitor to copy).");
            var (leader, why) = Find(all, dup.Groups[1].Value);
            if (leader == null) return (null, why);
            // Copying a monitor onto itself is treated as already set.
            if (leader.Key == m.Key || leader.Device == m.Device) return (Same, "");
            // The leader must be a source rather than a clone, and it must report its own path.
            if (leader.IsClone || leader.Target is not { } leaderTarget)
                return (null, leader.Name + " already duplicates " + leader.CloneOf + ". Pick the monitor it copies.");
            // Both paths must pass SameAdapter before a clone is planned.
            if (!DisplayTopology.SameAdapter(target, leaderTarget))
                return (null, m.Name + " and " + leader.Name + " are on different graphics cards: Duplicate works only on one card. Connect both to the same graphics card (not the motherboard).");
            string dupText = pl ? m.Name + " pokaże ten sam obraz co " + leader.Name + ". Okno z odliczaniem 15 s, bez „Zostaw” wróci samo."
                : m.Name + " will duplicate " + leader.Name + ". 15 s countdown, reverts unless you click Keep.";
            return (new Change(dupText, false, (root, q) => Layout(dupText, s => DisplayTopology.CloneInto(s, target, leaderTarget), root, q)), "");
        }

        // Captures the current topology on a background thread, then applies the change behind
        // the confirmation countdown, restoring the captured topology if it is not kept.
        private static async Task<RefreshRateFlow.Result> Layout(string description, Func<DisplayTopology.Snapshot, int> apply,
            Microsoft.UI.Xaml.XamlRoot root, Microsoft.UI.Dispatching.DispatcherQueue queue)
        {
            // The snapshot is taken on a background thread before any change. The apply and
            // restore closures both use this same snapshot, and a null capture fails before the
            // countdown.
            var before = await Task.Run(DisplayTopology.Capture);
            if (before == null) return new RefreshRateFlow.Result(false, RefreshRateFlow.ErrorText(-111), true);
            // ConfirmChangeAsync receives the apply, save and restore delegates, with description
            // as the countdown text.
            return await RefreshRateFlow.ConfirmChangeAsync(description,
                () => apply(before), DisplayTopology.SaveCurrent, () => DisplayTopology.Restore(before), root, queue);
        }

        // Runs a change that needs no countdown on a background thread.
        private static async Task<RefreshRateFlow.Result> Direct(Func<int> action)
        {
            // ConfigureAwait(true) resumes on the caller's context, which is the window thread
            // when the call comes through OnUi.
            int code = await Task.Run(action).ConfigureAwait(true);
            CrashProbe.Line("DISP mcp direct code=" + code);
            // Code 0 counts as success, and any other code becomes error text through ErrorText.
            return code == 0 ? new RefreshRateFlow.Result(true)
                : new RefreshRateFlow.Result(false, RefreshRateFlow.ErrorText(code), true);
        }

        /// <summary>
        /// Resolves a monitor by number, then by device among non-clones, then by exact name, then
        /// by name substring. It returns either the monitor with "" or null with a reason.
        /// </summary>
        private static (MonitorInfo, string) Find(List<MonitorInfo> all, string what)
        {
            var w = (what ?? "").Trim();
            // "monitor_2" becomes "2".
            if (w.StartsWith("monitor_", StringComparison.OrdinalIgnoreCase)) w = w["monitor_".Length..];
            // The number get_monitors shows.
            if (int.TryParse(w, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
                return n >= 1 && n <= all.Count ? (all[n - 1], "") : (null, "No monitor " + n + ". There are " + all.Count + ".");
            // Removes the \\.\ prefix, so "DISPLAY2" and "\\.\DISPLAY2" both match. If no single
            // device matches, name matching follows.
            var device = w.Replace("\\\\.\\", "");
            var gdi = all.Where(m => !m.IsClone && m.Device.Replace("\\\\.\\", "").Equals(device, StringComparison.OrdinalIgnoreCase)).ToList();
            if (gdi.Count == 1) return (gdi[0], "");
            var named = all.Where(m => m.Name.Equals(w, StringComparison.OrdinalIgnoreCase)).ToList();
            // Substring matching runs only when no exact name matched, and only for input of 3 or
            // more characters.
            if (named.Count == 0) named = all.Where(m => w.Length >= 3 && m.Name.Contains(w, StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count == 1) return (named[0], "");
            // Several matches and no match get different messages.
            return (null, named.Count > 1
                ? "Several monitors match \"" + w + "\". Use the number from get_monitors (1-" + all.Count + ")."
                : "No monitor \"" + w + "\". Use the number (1-" + all.Count + "), device or name from get_monitors.");
        }

        private static void Remember(List<MonitorInfo> monitors)
        {
            _cache = monitors;
            _cacheUtc = DateTime.UtcNow;
        }

        private static List<MonitorInfo> Cached()
        {
            // The list is re-read when missing or older than 20 seconds.
            if (_cache == null || DateTime.UtcNow - _cacheUtc > TimeSpan.FromSeconds(20))
                Remember(DisplayMonitors.Read());
            return _cache;
        }

        private static bool TryBool(string s, out bool on)
        {
            // Plan has already lowercased s. Anything outside both keyword sets returns false with
            // on false.
            on = s is "true" or "on" or "1" or "yes" or "tak" or "włącz";
            if (!on) { return s is "false" or "off" or "0" or "no" or "nie" or "wyłącz"; }
            return true;
        }

        /// <summary>
        /// JSON shape of every failure reply.
        /// </summary>
        private static JObject Error(string message) => new() { ["ok"] = false, ["error"] = message };

        // Runs the work on the main window's thread.
        internal static Task<JObject> OnUi(Func<Task<JObject>> work)
        {
            // If there is no main window or dispatcher queue, the method returns an error without
            // running work.
            var target = App.ResolveMainWindow();
            var queue = target?.DispatcherQueue;
            if (queue == null) return Task.FromResult(Error("The LanneRen window is not ready."));
            // Already on the window thread, work runs inline. Exceptions are turned into Error
            // JSON only on the enqueued path.
            if (queue.HasThreadAccess) return work();
            // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside
            // SetResult on the UI thread.
            var done = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // If TryEnqueue refuses the item, the task completes with the busy error.
            if (!queue.TryEnqueue(async () =>
            {
                try { done.SetResult(await work().ConfigureAwait(true)); }
                catch (Exception ex) { done.SetResult(Error(ex.Message)); }
            }))
                done.SetResult(Error("The LanneRen window is busy."));
            return done.Task;
        }

        /// <summary>
        /// MCP entry point. preConfirmed is false, so the user is asked before anything changes.
        /// </summary>
        public static Task<JObject> SetFromMcpAsync(string monitor, string setting, string value) => OnUi(() => SetAsync(monitor, setting, value, false));

        /// <summary>
        /// Validates, plans, confirms and runs a single change, always answering with JSON that
        /// carries "ok".
        /// </summary>
        public static async Task<JObject> SetAsync(string monitor, string setting, string value, bool preConfirmed)
        {
            // The setting matches an Ops name ignoring case. Anything else is rejected before
            // monitors are read.
            string op = Ops.FirstOrDefault(o => o.Equals((setting ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
            if (op.Length == 0) return Error("Unknown setting. Use one of: hz, resolution, hdr, scale, primary, mode.");
            value = (value ?? "").Trim();
            // Refuses early while an earlier countdown is still waiting for the user.
            if (RefreshRateFlow.IsApplying) return Error("Another monitor change is waiting for the user's answer. Try again after it.");

            // Reading the monitors runs off the window thread.
            var all = await Task.Run(DisplayMonitors.Read).ConfigureAwait(true);
            // The fresh read also refreshes Describe's cache.
            Remember(all);
            var (m, why) = Find(all, monitor);
            if (m == null) return Error(why);
            var (change, problem) = Plan(op, m, value, all);
            if (change == null) return Error(problem);
            // A request that is already satisfied returns without a confirmation dialog or a
            // window.
            if (change.NoChange)
                return new JObject { ["ok"] = true, ["monitor"] = m.Name, ["changed"] = false, ["note"] = "Already set." };

            MainWindow win = App.ResolveMainWindow();
            var root = win?.Content?.XamlRoot;
            if (root == null) return Error("The LanneRen window is not ready.");

            // A declined dialog returns before anything changes. Pre-confirmed calls skip both the
            // dialog and the tray restore.
            if (!preConfirmed && !await McpConfirm.AskAsync(change.Description, countdown: true)) return Error("The user declined the change.");
            if (!preConfirmed) App.ShowMainWindowFromTray(win);

            // The Monitors page is highlighted before the change runs, and only when ShowChanges
            // is set.
            if (McpAppTools.ShowChanges) await McpAppTools.HighlightAsync("Monitors").ConfigureAwait(true);

            // The root and queue are read again after the dialog and tray restore, just before the
            // change runs.
            root = win.Content.XamlRoot;
            var queue = win.DispatcherQueue;
            RefreshRateFlow.Result result;
            // Exceptions from the change are logged through CrashProbe and returned as error text.
            try { result = await change.Run(root, queue).ConfigureAwait(true); }
            catch (Exception ex)
            {
                CrashProbe.Fail("MCP monitor " + op, ex);
                return Error(RefreshRateFlow.ExceptionText(ex));
            }
            // Saved means the change was applied and kept.
            if (result.Saved)
                return new JObject { ["ok"] = true, ["monitor"] = m.Name, ["changed"] = true, ["saved"] = change.Description };
            // Result.Busy is matched by equality and gets its own message.
            if (result == RefreshRateFlow.Result.Busy)
                return Error("Another monitor change is waiting for the user's answer.");
            // IsError separates a refused change from one the user did not keep. In the second
            // case the Result message is appended.
            return new JObject
            {
                ["ok"] = false,
                ["monitor"] = m.Name,
                ["changed"] = false,
                ["error"] = result.IsError
                    ? (result.Message ?? "Windows refused the change.")
                    : "The user did not click Keep, so the previous settings came back. " + result.Message
            };
        }
    }
}
