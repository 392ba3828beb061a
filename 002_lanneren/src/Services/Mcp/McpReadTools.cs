using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using lanneren.Services.Bench;

namespace lanneren.Services.Mcp;

/// <summary>
/// Read-only tools. They never change anything: no settings, no downloads,
/// no activation. Every one of them delegates to the same code the GUI uses; the
/// MCP layer adds nothing and takes nothing away.
/// </summary>
internal static class McpReadTools
{
    /// <summary>
    /// Everything the app knows about this PC, in one small object. Meant as the
    /// agent's first call of a conversation: "how fast does my machine go" is
    /// answered from here.
    /// </summary>
    public static Task<JObject> GetPcAsync() => McpMonitorSet.OnUi(() =>
    {
        try
        {
            // The card builder runs inside OnUi, so this part is on the UI thread; the thumbnail
            // is skipped because only the JSON fields are copied out.
            var card = FriendsCardBuilder.BuildJson(withThumbnail: false);
            var doc = JObject.Parse(card);

            var result = new JObject
            {
                ["ok"] = true,
                ["hardware"] = doc["hw"],
                ["recent_games"] = doc["fps"],
                ["app"] = doc["app"],
                ["note"] = "recent_games: last FPS sessions measured by LanneRen (avg, 1% low, 95th percentile frame time ms, seconds). " +
                           "Monitors in detail: get_monitors. Temperatures, drivers and RAM slots are on the About page (highlight About)."
            };

            // The UI callback returns a Task, so the finished object is wrapped in a completed
            // one.
            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            // Any failure yields ok false with the message instead of throwing, so the agent
            // always gets an object back.
            return Task.FromResult(new JObject
            {
                ["ok"] = false,
                ["error"] = "Could not read the PC: " + ex.Message
            });
        }
    });

    /// <summary>
    /// Details the card does not carry: live sensor readings, RAM slots, devices
    /// with a problem and the main drivers. Everything in this tool runs off the UI thread.
    /// </summary>
    public static Task<JObject> GetPcDetailsAsync() => Task.Run(() =>
    {
        var result = new JObject { ["ok"] = true };

        // Each section has its own try, so one failing reader replaces only its own key with an
        // "unreadable" string and ok stays true.
        try
        {
            var sample = BenchHostSensors.Read();
            result["sensors"] = new JObject
            {
                ["cpu_temp_c"] = Reading(sample.CpuTemp, 1),
                ["cpu_clock_mhz"] = Reading(sample.CpuMhz),
                ["cpu_power_w"] = Reading(sample.CpuW, 1),
                ["cpu_load_pct"] = Reading(sample.CpuLoad),
                ["gpu_temp_c"] = Reading(sample.GpuTemp, 1),
                ["gpu_hotspot_c"] = Reading(sample.GpuHot, 1),
                ["gpu_clock_mhz"] = Reading(sample.GpuMhz),
                ["gpu_power_w"] = Reading(sample.GpuW, 1),
                ["gpu_load_pct"] = Reading(sample.GpuLoad),
                ["ram_module_temps_c"] = new JArray(lanneren.Services.BiosTune.BiosTuneMeter.DimmTemps().Select(t => Math.Round(t, 1))),
                ["note"] = "Live values from the app's sensor reader; null = no sensor or the reader is not running yet (open the About page once)."
            };
        }
        catch (Exception ex) { result["sensors"] = "unreadable: " + ex.Message; }

        try
        {
            var layout = lanneren.Services.Config.ConfigRamSlots.Read();
            // A null layout leaves ram_slots out of the result entirely, unlike a read error,
            // which stores a message string.
            if (layout != null)
            {
                result["ram_slots"] = new JObject
                {
                    ["slots"] = new JArray(layout.Slots.Select(x => new JObject
                    {
                        ["slot"] = x.Name,
                        ["channel"] = x.Channel,
                        ["filled"] = x.Filled,
                        ["gb"] = x.Gb,
                        ["maker"] = x.Maker,
                        ["part"] = x.Part,
                        ["mhz"] = x.Mhz,
                        ["kind"] = x.Info?.Kind ?? "",
                        ["rated_mhz"] = x.Info?.RatedMhz ?? 0,
                        ["mv"] = x.Info?.Mv ?? 0
                    })),
                    ["layout"] = layout.Level.ToString().ToLowerInvariant(),
                    ["layout_tip"] = layout.Key.Length > 0 ? string.Format(Core.LangExtension.Get(layout.Key, "{0}"), layout.Args) : "",
                    ["mixed_modules"] = layout.Mixed
                };
            }
        }
        catch (Exception ex) { result["ram_slots"] = "unreadable: " + ex.Message; }

        try
        {
            var devices = lanneren.Services.Hardware.DeviceInventory.ReadDevices().Items;
            // Only the first 20 problem devices are listed, to keep the reply small; a machine
            // with more shows no sign that the list was cut.
            result["devices_with_problem"] = new JArray(devices
                .Where(d => d.HasProblem || d.MissingDriver)
                .Take(20)
                .Select(d => new JObject
                {
                    ["name"] = d.Name,
                    ["class"] = d.ClassName,
                    ["problem_code"] = d.Problem,
                    ["missing_driver"] = d.MissingDriver,
                    ["hardware_id"] = d.MainHardwareId
                }));
        }
        catch (Exception ex) { result["devices_with_problem"] = "unreadable: " + ex.Message; }

        // All drivers across every class can overflow the agent's context. Show the
        // classes that matter (graphics, network, sound, display) and cap the list at 25;
        // Device Manager has the full list.
        try
        {
            var drivers = lanneren.Services.Hardware.DeviceInventory.ReadDrivers().Items;
            // Distinct on device plus version keeps one row per driver that appears under several
            // instances; the filter runs before the cap so the 25 slots go only to the listed
            // classes.
            var pick = drivers.Where(d => DriverClasses.Contains(d.ClassKey)).GroupBy(d => d.Device + "|" + d.Version).Select(g => g.First())
                .OrderBy(d => d.ClassKey)
                .Take(25);
            result["drivers"] = new JArray(pick.Select(d => new JObject
            {
                ["device"] = d.Device,
                ["class"] = d.ClassKey,
                ["provider"] = d.Provider,
                ["version"] = d.Version,
                ["date"] = d.Date?.ToString("yyyy-MM-dd") ?? "",
                ["signed"] = d.Signed
            }));
        }
        catch (Exception ex) { result["drivers"] = "unreadable: " + ex.Message; }

        result["note"] = "Read only. Driver updates and device fixes are done by the user (About page, highlight About).";
        return result;
    });

    // Classes an agent can act on: driver-version questions are about the display,
    // network and audio stack.
    private static readonly System.Collections.Generic.HashSet<string> DriverClasses =
        new(StringComparer.OrdinalIgnoreCase) { "Display", "Net", "MEDIA", "AudioEndpoint" };

    /// <summary>
    /// Recent benchmark and stability test results, read from the same vault the app
    /// exports. Stress rows carry the verdict.
    /// </summary>
    public static Task<JObject> GetBenchmarkResultsAsync(int count) => Task.Run(() =>
    {
        try
        {
            // Zero or a negative count means the default of 5; anything else is clamped to 1..20,
            // so 50 returns 20 rows and -3 returns 5.
            var rows = BenchVault.All().Take(Math.Clamp(count <= 0 ? 5 : count, 1, 20));

            var arr = new JArray();
            foreach (var r in rows)
            {
                var o = new JObject
                {
                    ["at_utc"] = r.AtUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["kind"] = r.Kind,
                    ["mode"] = r.Mode,
                    ["pro_session"] = r.Pro
                };

                // Scores the row lacks are left out rather than written as null, so each row
                // carries only the tests that ran.
                void AddScore(string name, int? v)
                {
                    if (v.HasValue) o[name] = v.Value;
                }

                AddScore("overall", r.Overall); AddScore("gaming", r.Gaming); AddScore("esport", r.Esport);
                AddScore("aaa", r.Aaa); AddScore("game_cpu", r.Gamecpu); AddScore("arena", r.Arena);
                AddScore("tasks", r.Tasks); AddScore("gpu3d", r.Gpu3d); AddScore("cpu_1t", r.Cpu1t);
                AddScore("cpu_all", r.Cpuall); AddScore("ram", r.Ram); AddScore("browser", r.Browser);

                // Verdict, errors and minutes are added only for stress rows; bench rows never
                // carry them.
                if (r.Kind == "stress")
                {
                    o["verdict"] = r.Verdict;      // pass / fail / stopped
                    o["errors"] = r.Errors;
                    o["minutes"] = Math.Round(r.Minutes, 1);
                }
                if (r.Profile.Length > 0) o["ram_profile"] = r.Profile;
                if (r.Untrusted.Length > 0) o["untrusted"] = r.Untrusted;
                // The ranking appears only after an upload gave a rank above zero, written as
                // "rank/total", e.g. "12/340".
                if (r.UploadRank > 0) o["ranking"] = r.UploadRank + "/" + r.UploadTotal;
                if (r.Cpu.Length > 0) o["cpu"] = r.Cpu;
                if (r.Gpu.Length > 0) o["gpu"] = r.Gpu;
                // At most six summary lines are kept to limit the reply size.
                if (r.Lines.Count > 0) o["summary"] = new JArray(r.Lines.Take(6));

                arr.Add(o);
            }

            return new JObject
            {
                ["ok"] = true,
                ["results"] = arr,
                ["note"] = "Newest first. kind bench = score test, stress = stability test (verdict pass / fail / stopped). " +
                           "Tests are started by the user on the Benchmark page, never by an agent."
            };
        }
        catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = "Could not read benchmark history: " + ex.Message }; }
    });

    /// <summary>
    /// Zero, negative, NaN and infinite readings all become JSON null, so a missing sensor that
    /// reports 0 is never shown as a real 0 °C or 0 W. Example: 64.37f with digits 1 gives 64.4.
    /// </summary>
    internal static JToken Reading(float v, int digits = 0) =>
        v > 0f && float.IsFinite(v) ? (JToken)Math.Round(v, digits) : JValue.CreateNull();
}
