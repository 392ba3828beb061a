/*
 * Exposes the app's optimization settings as JSON and applies changes sent back as keys and
 * values, keeping the active PRO settings profile in step. Snapshot gathers flags, delays,
 * power-plan timeouts, profiles, process lists, CPU core sets and P/n marks into one object. The
 * Set*, SelectProfile and WriteList methods each fetch the current App, validate or clamp their
 * input, store it, and return null or a short error code such as "no_app", "bad_key" or "error".
 * Most writers then copy the whole app state into the active profile through
 * SyncActiveProfileFromApp and call NotifyOptimizeStepUiChanged, so the App must hold the new
 * value before that capture. ListBundle and its helpers build candidate process names and icon
 * data for list editing, and exceptions are logged through CrashProbe rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Services;
using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren.Core
{
    /// <summary>WinUI Optimize PRO basic/pro toggles + delay + process lists (Mobile iframe bridge).</summary>
    public static class MobileOptApi
    {
        /// <summary>
        /// Keys SetFlag refuses with "hidden" before touching the App; the set compares ordinally
        /// and case-sensitively, so only the exact spelling is blocked.
        /// </summary>
        private static readonly HashSet<string> HiddenFromMobile =
            new(StringComparer.Ordinal) { "DefenderServiceOff" };

        private static readonly HashSet<string> BasicLockedKeys = new(StringComparer.Ordinal)
        {
            "CleanTempOnBasic", "MemoryCompression", "xboxServiceOff",
            "BasicSvcTelemetry", "BasicSvcLocation", "BasicSvcRemote", "BasicSvcNetwork", "BasicSvcSearch",
            "BasicNetBoost", "BasicNvidiaFloor", "FlipOptimizeEnabled", "ChangePowerPlan", "FlipOptimizeMode",
            "PowerPlanFastMonitorTimeout", "PowerPlanFastSleepTimeout", "PowerPlanFastDiskTimeout",
            "PowerPlanBasicMonitorTimeout", "PowerPlanBasicSleepTimeout", "PowerPlanBasicDiskTimeout"
        };

        private static readonly HashSet<string> ProLockedKeys = new(StringComparer.Ordinal)
        {
            "delay_10_sec", "delay_time", "delay_idle_time", "CriticalButton",
            "explorer_exe", "optimize_pro_explorer_mask", "Afinity_pro", "KernelTimer_High_Freq"
        };

        private static readonly HashSet<string> ProLockedLists = new(StringComparer.Ordinal)
        {
            "affinityExclude"
        };

        /// <summary>
        /// Maps the short list ids used in requests to ProDataVault list keys. WriteList rejects
        /// and ListBundle returns empty for any id not found here, and ReadLists emits one array
        /// per entry, so a new list needs an entry here.
        /// </summary>
        private static readonly Dictionary<string, string> ListIds = new(StringComparer.Ordinal)
        {
            ["suspend"] = ProDataVault.ListKeys.AddonSuspendProcessList,
            ["kill"] = ProDataVault.ListKeys.AddonKillProcessList,
            ["detect"] = ProDataVault.ListKeys.ProNotFullscreenProcessList,
            ["exclude"] = ProDataVault.ListKeys.ExcludesFullscreenProcessList,
            ["kernelSkip"] = ProDataVault.ListKeys.KernelTimerSkipList,
            ["ramCleanSkip"] = ProDataVault.ListKeys.RamCleanSkipList,
            ["gamePriorityExclude"] = ProDataVault.ListKeys.GamePriorityExcludeList,
            ["affinityExclude"] = ProDataVault.ListKeys.AffinityExcludes
        };

        /// <summary>
        /// Keys that BuildMarks tags with "p"; a key listed here gets a P mark even when the
        /// hardware check marks nothing.
        /// </summary>
        private static readonly HashSet<string> PerProfileKeys = new(StringComparer.Ordinal)
        {
            "delay_10_sec", "explorer_exe", "optimize_pro_explorer_mask",
            "Afinity_pro", "KernelTimer_High_Freq", "ram_ussage_background",
            "KernelTimer_SkipList", "suspendprocesslist", "killprocesslist",
            "CustomDetectListPro", "excludeslist",
            "ApiSuspendList", "ApiKillList", "ApiExcludeList",
            "FocusAssist_pro", "GamePriority_pro", "MmcssGames_pro"
        };

        /// <summary>
        /// When Application.Current is not the App, an empty object comes back with no keys at all,
        /// so callers must tolerate missing fields.
        /// </summary>
        public static JObject Snapshot()
        {
            var app = Application.Current as App;
            var o = new JObject();
            if (app == null) return o;

            // A null license type reads as "basic"; only "pro" in any letter case sets
            // proAvailable.
            string lic = app.license_type ?? "basic";
            bool proLic = string.Equals(lic, "pro", StringComparison.OrdinalIgnoreCase);

            o["license"] = lic;
            o["basicOn"] = app.optimize;
            o["proOn"] = app.optimizePro;
            o["basicLocked"] = false;
            o["proLocked"] = false;

            // These JSON names differ from several App property names, for example
            // "xboxServiceOff" reads TurnOfXbox and "ChangePowerPlan" reads PowerPlanChange.
            var flags = new JObject
            {
                ["optimizeautostart"] = app.AutostartOptimize,
                ["CleanTempOnBasic"] = app.CleanTempOnBasic,
                ["MemoryCompression"] = app.MemoryCompression,
                ["xboxServiceOff"] = app.TurnOfXbox,
                ["BasicSvcTelemetry"] = app.BasicSvcTelemetry,
                ["BasicSvcLocation"] = app.BasicSvcLocation,
                ["BasicSvcRemote"] = app.BasicSvcRemote,
                ["BasicSvcNetwork"] = app.BasicSvcNetwork,
                ["BasicSvcSearch"] = app.BasicSvcSearch,
                ["BasicNetBoost"] = app.BasicNetBoost,
                ["BasicNvidiaFloor"] = app.BasicNvidiaFloor,
                ["FlipOptimizeEnabled"] = app.FlipOptimizeEnabled,
                ["ChangePowerPlan"] = app.PowerPlanChange,
                ["optimizeproautostart"] = app.autostartoptimizepro,
                ["CriticalButton"] = app.CriticalButtonOnOff,
                ["Test_Optimize_Probtn_show"] = app.Test_Optimize_Probtn_show,
                ["ProSessionStatsToast"] = app.ProSessionStatsToast,
                ["explorer_exe"] = app.explorer_exe,
                ["optimize_pro_explorer_mask"] = app.optimize_pro_explorer_mask,
                ["delay_10_sec"] = app.delay_10_sec,
                ["suspendprocesslist"] = app.suspend_list_onoff,
                ["killprocesslist"] = app.kill_list_onoff,
                ["ApiSuspendList"] = app.ApiSuspendListOnOff,
                ["ApiKillList"] = app.ApiKillListOnOff,
                ["ApiExcludeList"] = app.ApiExcludeListOnOff,
                ["CustomDetectListPro"] = app.CustomDetectListPro,
                ["excludeslist"] = app.excludes_list_onoff,
                ["Afinity_pro"] = app.AfinityProOnOff,
                ["ram_ussage_background"] = app.Ram_ussage_background_pro,
                ["KernelTimer_High_Freq"] = app.KernelTimer_High_Freq_onoff,
                ["KernelTimer_SkipList"] = app.KernelTimer_SkipList_onoff,
                ["FocusAssist_pro"] = app.FocusAssist_pro_onoff,
                ["GamePriority_pro"] = app.GamePriority_pro_onoff,
                ["MmcssGames_pro"] = app.MmcssGames_pro_onoff,
                ["GamePriority_AutoOnLaunch"] = app.GamePriority_AutoOnLaunch
            };
            o["flags"] = flags;
            // Non-positive stored delays are reported as defaults without writing them back: 0
            // becomes 2000 ms for delayMs and 5000 ms for delayIdleMs.
            o["delayMs"] = app.delay_time_ms > 0 ? app.delay_time_ms : 2000;
            o["delayIdleMs"] = app.delay_idle_time_ms > 0 ? app.delay_idle_time_ms : 5000;
            // Any mode other than "independent" in any letter case, including null, is reported as
            // "legacy", the same rule SetString uses when saving.
            o["flipMode"] = string.Equals(app.FlipOptimizeMode, "independent", StringComparison.OrdinalIgnoreCase)
                ? "independent" : "legacy";
            // Negative timeout minutes are shown as 0; values are not capped here, while
            // TrySetPowerPlanTimeout caps saved values at 999.
            o["powerPlan"] = new JObject
            {
                ["fastMonitor"] = Math.Max(0, app.PowerPlanFastMonitorTimeoutMin),
                ["fastSleep"] = Math.Max(0, app.PowerPlanFastSleepTimeoutMin),
                ["fastDisk"] = Math.Max(0, app.PowerPlanFastDiskTimeoutMin),
                ["basicMonitor"] = Math.Max(0, app.PowerPlanBasicMonitorTimeoutMin),
                ["basicSleep"] = Math.Max(0, app.PowerPlanBasicSleepTimeoutMin),
                ["basicDisk"] = Math.Max(0, app.PowerPlanBasicDiskTimeoutMin)
            };
            // Blank levels are shown as their defaults, the same defaults SetString substitutes
            // for unknown values.
            o["gamePriorityLevel"] = string.IsNullOrWhiteSpace(app.GamePriority_pro_level)
                ? "AboveNormal" : app.GamePriority_pro_level;
            o["mmcssLevel"] = string.IsNullOrWhiteSpace(app.MmcssGames_pro_level)
                ? "Balanced" : app.MmcssGames_pro_level;

            // Defaults kept if the profile store throws; a failure partway through the loop leaves
            // profilesArr with only the profiles added so far.
            string activeProfileId = "default";
            JArray profilesArr = new JArray();
            try
            {
                activeProfileId = ProSettingsProfileStore.GetActiveEditProfileId();
                foreach (var prof in ProSettingsProfileStore.GetAll())
                {
                    profilesArr.Add(new JObject
                    {
                        ["id"] = prof.Id,
                        ["name"] = prof.Name ?? "",
                        ["isDefault"] = prof.IsDefault
                    });
                }
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi profiles", ex);
            }
            o["profileId"] = activeProfileId;
            o["profiles"] = profilesArr;

            o["lists"] = ReadLists();
            o["proAvailable"] = proLic;
            o["affinity"] = AffinityState();
            o["profileTip"] = LangExtension.Get("pro_profile_option_tooltip",
                "Per-profile option (P). Each PRO settings profile can have different values, including advanced process lists.");
            // Marks are rebuilt on every snapshot, which runs a fresh HwOptionAdvisor evaluation
            // each time.
            o["marks"] = BuildMarks();

            return o;
        }

        /// <summary>Build P/n marks: P = loaded profile preference, n = current HW blocks enable.</summary>
        private static JObject BuildMarks()
        {
            // Each entry is keyed by option name and holds "p", or "n" with "reason", or both;
            // Mark merges, so "explorer_exe" gets p from the loop below and also n when
            // hw.Explorer is false.
            var marks = new JObject();
            // P = per-profile preference (LanneRen-PRO profiles).
            foreach (var k in PerProfileKeys) Mark(marks, k, true, false, null);

            // n = hardware conflicts.
            var hw = HwOptionAdvisor.Evaluate();
            // The advisor reports whether each option is allowed, and the negation turns that into
            // n meaning blocked, so n appears only when hardware rules the option out, together
            // with its reason text.
            Mark(marks, "MemoryCompression", false, !hw.MemComprOff, hw.MemComprOffReason);
            Mark(marks, "FlipOptimizeEnabled", false, !hw.Flip, hw.FlipOffReason);
            Mark(marks, "BasicSvcSearch", false, !hw.SearchOff, hw.SearchOffReason);
            Mark(marks, "ChangePowerPlan", false, !hw.PowerPlan, hw.PowerPlanOffReason);
            // Passing p again does not change an existing P mark because Mark only ever sets flags
            // to true and never clears them.
            Mark(marks, "Afinity_pro", PerProfileKeys.Contains("Afinity_pro"), !hw.Affinity, hw.AffinityOffReason);
            Mark(marks, "KernelTimer_High_Freq", true, !hw.Kernel, hw.KernelOffReason);
            Mark(marks, "explorer_exe", true, !hw.Explorer, hw.ExplorerOffReason);
            Mark(marks, "MmcssGames_pro", true, !hw.Mmcss, hw.MmcssOffReason);
            Mark(marks, "ram_ussage_background", true, !hw.RamClean, hw.RamCleanOffReason);

            return marks;
        }

        /// <summary>Returns null on success or an error code.</summary>
        public static string SetFlag(string key, bool on, out string error)
        {
            // Validation order decides which error wins: no App, then blank key, then hidden key;
            // none of these paths change any setting.
            error = null;
            var app = Application.Current as App;
            if (app == null) { error = "no_app"; return error; }
            if (string.IsNullOrWhiteSpace(key)) { error = "bad_key"; return error; }
            if (HiddenFromMobile.Contains(key)) { error = "hidden"; return error; }

            try
            {
                // The App must hold the new value before SyncActiveProfileFromApp captures it, or
                // the profile would save the old state; a profile sync failure is logged inside
                // that helper and this still returns success.
                app.SettingUse(key, on);
                SyncActiveProfileFromApp(app);
                app.NotifyOptimizeStepUiChanged();
                return null;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.SetFlag " + key, ex);
                error = "error";
                return error;
            }
        }

        public static string SetDelayMs(int ms, out string error)
        {
            error = null;
            var app = Application.Current as App;
            if (app == null) { error = "no_app"; return error; }

            // Rounds up to the next allowed step of 500, 1000, 2000, 5000, 10000 or 15000 ms: 700
            // becomes 1000, 5000 stays 5000, anything above 10000 such as 20000 becomes 15000, and
            // zero or negative values become 500.
            int clamped = ms <= 500 ? 500 : ms <= 1000 ? 1000 : ms <= 2000 ? 2000 : ms <= 5000 ? 5000 : ms <= 10000 ? 10000 : 15000;
            try
            {
                // Both the in-memory value and the stored "delay_time" string are updated, so the
                // next Snapshot shows the new delay.
                app.delay_time_ms = clamped;
                app.SettingStringSave("delay_time", clamped.ToString());
                SyncActiveProfileFromApp(app);
                app.NotifyOptimizeStepUiChanged();
                return null;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.SetDelayMs", ex);
                error = "error";
                return error;
            }
        }

        /// <summary>Save string settings pushed from the iframe (GamePriority / MMCSS tab2 levels).</summary>
        public static string SetString(string key, string value, out string error)
        {
            error = null;
            var app = Application.Current as App;
            if (app == null) { error = "no_app"; return error; }
            try
            {
                // Each level key accepts only its three listed values with exact case; anything
                // else, including null or "high", is replaced by the default before saving.
                if (key == "GamePriority_pro_level")
                {
                    if (value != "AboveNormal" && value != "High" && value != "Normal") value = "AboveNormal";
                    app.GamePriority_pro_level = value;
                    app.SettingStringSave(key, value);
                }
                else if (key == "MmcssGames_pro_level")
                {
                    if (value != "Balanced" && value != "Mild" && value != "Aggressive") value = "Balanced";
                    app.MmcssGames_pro_level = value;
                    app.SettingStringSave(key, value);
                }
                else if (key == "FlipOptimizeMode")
                {
                    string m = string.Equals(value, "independent", StringComparison.OrdinalIgnoreCase)
                        ? "independent" : "legacy";
                    app.FlipOptimizeMode = m;
                    app.SettingStringSave("FlipOptimizeMode", m);
                }
                else if (TrySetPowerPlanTimeout(app, key, value, out error))
                {
                    if (error != null) return error;
                }
                else { error = "bad_key"; return error; }

                // Reached only after a value was stored, so the active profile captures it and the
                // UI is told to refresh.
                SyncActiveProfileFromApp(app);
                app.NotifyOptimizeStepUiChanged();
                return null;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.SetString " + key, ex);
                error = "error";
                return error;
            }
        }

        /// <summary>
        /// Returns false without touching anything when the key is not one of the six timeout keys;
        /// otherwise it stores a value and returns true.
        /// </summary>
        private static bool TrySetPowerPlanTimeout(App app, string key, string value, out string error)
        {
            error = null;
            if (key != "PowerPlanFastMonitorTimeout" && key != "PowerPlanFastSleepTimeout"
                && key != "PowerPlanFastDiskTimeout" && key != "PowerPlanBasicMonitorTimeout"
                && key != "PowerPlanBasicSleepTimeout" && key != "PowerPlanBasicDiskTimeout") return false;

            int v;
            // Unparseable or negative text becomes 0 and large values cap at 999: "abc" or "-5"
            // store 0, "1500" stores 999, "30" stores 30.
            if (!int.TryParse(value, out v) || v < 0) v = 0;
            if (v > 999) v = 999;
            switch (key)
            {
                case "PowerPlanFastMonitorTimeout": app.PowerPlanFastMonitorTimeoutMin = v; break;
                case "PowerPlanFastSleepTimeout": app.PowerPlanFastSleepTimeoutMin = v; break;
                case "PowerPlanFastDiskTimeout": app.PowerPlanFastDiskTimeoutMin = v; break;
                case "PowerPlanBasicMonitorTimeout": app.PowerPlanBasicMonitorTimeoutMin = v; break;
                case "PowerPlanBasicSleepTimeout": app.PowerPlanBasicSleepTimeoutMin = v; break;
                // The default branch can only be PowerPlanBasicDiskTimeout because the guard above
                // already rejected every other key.
                default: app.PowerPlanBasicDiskTimeoutMin = v; break;
            }
            app.SettingStringSave(key, v.ToString());
            return true;
        }

        /// <summary>
        /// Lists exactly the keys SetString stores; any other key sent to SetString gets "bad_key".
        /// </summary>
        public static bool IsStringOptKey(string key)
        {
            return key == "GamePriority_pro_level" || key == "MmcssGames_pro_level" || key == "FlipOptimizeMode"
                || key == "PowerPlanFastMonitorTimeout" || key == "PowerPlanFastSleepTimeout"
                || key == "PowerPlanFastDiskTimeout" || key == "PowerPlanBasicMonitorTimeout"
                || key == "PowerPlanBasicSleepTimeout" || key == "PowerPlanBasicDiskTimeout";
        }

        /// <summary>
        /// ReadStoredAffinity already clamps the lists to the current core count, so "count" and
        /// the lists agree; on 8 cores with nothing stored this gives background 0..7 and game
        /// 1..7.
        /// </summary>
        public static JObject AffinityState()
        {
            ReadStoredAffinity(out var bg, out var game);
            return new JObject
            {
                ["count"] = Environment.ProcessorCount,
                ["background"] = new JArray(bg),
                ["game"] = new JArray(game)
            };
        }

        /// <summary>
        /// Input is normalized before saving, so the stored JSON always uses the BackgroundCores
        /// and GameCores names with valid, sorted core indexes, and LiveOptionApply is then told
        /// "cpu_cores" changed; unlike the other setters this does not sync the active profile.
        /// </summary>
        public static string SetAffinityCores(IList<int> background, IList<int> game, out string error)
        {
            error = null;
            var app = Application.Current as App;
            if (app == null) { error = "no_app"; return error; }
            try
            {
                NormalizeAffinity(background, game, Environment.ProcessorCount, out var bg, out var gm);
                var json = new JObject
                {
                    ["BackgroundCores"] = new JArray(bg),
                    ["GameCores"] = new JArray(gm)
                }.ToString(Formatting.None);
                UserDataVault.WriteCpuCoresJson(json);
                LiveOptionApply.OnSetting("cpu_cores");
                app.NotifyOptimizeStepUiChanged();
                return null;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.SetAffinityCores", ex);
                error = "error";
                return error;
            }
        }

        /// <summary>
        /// The all-cores list goes in as background and cores 1..n-1 as game, since the parameter
        /// order is background then game, matching the defaults in ReadStoredAffinity: with 4 cores
        /// background is [0,1,2,3] and game [1,2,3]; with one core both are [0].
        /// </summary>
        public static string RecommendAffinityCores(out string error)
        {
            int n = Environment.ProcessorCount;
            var game = Enumerable.Range(0, n).ToList();
            var bg = n > 1 ? Enumerable.Range(1, n - 1).ToList() : (n == 1 ? new List<int> { 0 } : new List<int>());
            return SetAffinityCores(game, bg, out error);
        }

        /// <summary>
        /// Anything but a JSON array gives an empty list; integer tokens are read directly and
        /// other tokens are kept only if their text parses as an int, so ["2", 3, "x", null] gives
        /// [2, 3].
        /// </summary>
        public static List<int> ParseCoreList(JToken tok)
        {
            var list = new List<int>();
            if (!(tok is JArray arr)) return list;
            foreach (var t in arr)
            {
                if (t == null || t.Type == JTokenType.Null) continue;
                if (t.Type == JTokenType.Integer) list.Add(t.Value<int>());
                else if (int.TryParse(t.ToString(), out var n)) list.Add(n);
            }
            return list;
        }

        private static void ReadStoredAffinity(out List<int> background, out List<int> game)
        {
            // Defaults: background covers every core and game every core except 0, or just [0] on
            // a single-core machine.
            var defBg = Enumerable.Range(0, Math.Max(0, Environment.ProcessorCount)).ToList();
            var defGame = Environment.ProcessorCount > 1
                ? Enumerable.Range(1, Math.Max(0, Environment.ProcessorCount - 1)).ToList()
                : (Environment.ProcessorCount == 1 ? new List<int> { 0 } : new List<int>());
            background = defBg;
            game = defGame;

            // Missing or blank stored JSON keeps the defaults unchanged.
            string raw = UserDataVault.ReadCpuCoresJson();
            if (string.IsNullOrWhiteSpace(raw)) return;
            try
            {
                var jo = JObject.Parse(raw);
                // Three spellings of each property are tried in order; an empty or missing list
                // keeps the matching default rather than clearing it.
                var bg = ParseCoreList(jo["BackgroundCores"] ?? jo["backgroundCores"] ?? jo["background"]);
                var gm = ParseCoreList(jo["GameCores"] ?? jo["gameCores"] ?? jo["game"]);
                if (bg.Count > 0) background = bg;
                if (gm.Count > 0) game = gm;
                // Normalizing after parsing drops indexes beyond the current core count, so stored
                // [0, 12] on 8 cores becomes [0]; a parse error is logged and the defaults stay.
                NormalizeAffinity(background, game, Environment.ProcessorCount, out background, out game);
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.ReadStoredAffinity", ex);
            }
        }

        /// <summary>
        /// With n of zero or less both lists come back as the clamped empty lists and no defaults
        /// are filled in.
        /// </summary>
        private static void NormalizeAffinity(IList<int> background, IList<int> game, int n, out List<int> bg, out List<int> gm)
        {
            bg = ClampCores(background, n);
            gm = ClampCores(game, n);
            if (n <= 0) return;
            // Background is never left empty and always contains core 0: with n = 4, input [3, 3,
            // 9] clamps to [3] and then becomes [0, 3]; an empty game list becomes cores 1..n-1,
            // or [0] on one core.
            if (bg.Count == 0) bg = Enumerable.Range(0, n).ToList();
            if (!bg.Contains(0)) { bg.Add(0); bg.Sort(); }
            if (gm.Count == 0) gm = n > 1 ? Enumerable.Range(1, n - 1).ToList() : new List<int> { 0 };
        }

        private static List<int> ClampCores(IList<int> raw, int n)
        {
            // Null input or no cores gives an empty list; otherwise out-of-range and duplicate
            // indexes are dropped and the rest sorted ascending.
            if (raw == null || n <= 0) return new List<int>();
            return raw.Where(i => i >= 0 && i < n).Distinct().OrderBy(i => i).ToList();
        }

        /// <summary>
        /// Loads the chosen profile into the App rather than the reverse, so no
        /// SyncActiveProfileFromApp follows; setting the active id first means later setters save
        /// into this profile.
        /// </summary>
        public static string SelectProfile(string id, out string error)
        {
            error = null;
            var app = Application.Current as App;
            if (app == null) { error = "no_app"; return error; }
            try
            {
                // The blank-id check sits inside the try but before any store access, so it
                // returns "bad_key" without querying the store.
                if (string.IsNullOrWhiteSpace(id)) { error = "bad_key"; return error; }
                var prof = ProSettingsProfileStore.FindById(id);
                ProSettingsProfileStore.SetActiveEditProfileId(prof.Id);
                prof.Settings.ApplyToApp(app, prof.IsDefault);
                app.NotifyOptimizeStepUiChanged();
                return null;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.SelectProfile", ex);
                error = "error";
                return error;
            }
        }

        /// <summary>Replace one PRO process list (suspend/kill/detect/exclude).</summary>
        public static string WriteList(string listId, IEnumerable<string> names, out string error)
        {
            error = null;
            var app = Application.Current as App;
            if (app == null) { error = "no_app"; return error; }
            // A null id is looked up as "", which no entry uses, so it yields "bad_list".
            if (!ListIds.TryGetValue(listId ?? "", out var key)) { error = "bad_list"; return error; }

            try
            {
                // Names pass through StripProfileSuffix, blanks are dropped, and duplicates are
                // removed ignoring case, keeping the first spelling seen.
                var normalized = (names ?? Array.Empty<string>())
                    .Select(s => ProProcessListUi.StripProfileSuffix(s))
                    .Where(s => s.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Only the suspend list filters out protected processes; every other list keeps
                // whatever names the caller sent.
                if (string.Equals(listId, "suspend", StringComparison.Ordinal))
                    normalized = normalized.Where(n => !ProcessSkipLists.IsProtectedProcess(n)).ToList();

                // Stored as semicolon-joined names with a trailing semicolon, so ["game.exe",
                // "tool.exe"] becomes "game.exe;tool.exe;", and an empty list stores an empty
                // string.
                string raw = normalized.Count == 0 ? "" : string.Join(";", normalized) + ";";
                ProDataVault.SetList(key, raw);
                // An icon is cached from a running process for each saved name, which later lets
                // HasCachedPng succeed for it in BuildIconMap.
                foreach (var name in normalized)
                    ProcessListIconHelper.CacheIconFromRunningProcess(name);
                // The list is written to the vault before the profile capture so the active
                // profile includes it.
                SyncActiveProfileFromApp(app);

                // Only some list ids trigger a live reapply; "detect", "exclude" and
                // "ramCleanSkip" are saved without notifying LiveOptionApply.
                if (listId == "suspend") LiveOptionApply.OnSetting("suspendprocesslist");
                else if (listId == "kill") LiveOptionApply.OnSetting("killprocesslist");
                else if (listId == "affinityExclude") LiveOptionApply.OnSetting("cpu_cores");
                else if (listId == "kernelSkip") LiveOptionApply.OnSetting("KernelTimer_SkipList");
                else if (listId == "gamePriorityExclude") LiveOptionApply.OnSetting("GamePriority_pro");
                app.NotifyOptimizeStepUiChanged();
                return null;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.WriteList " + listId, ex);
                error = "error";
                return error;
            }
        }

        /// <summary>
        /// Copies the complete current App state into whichever profile is active for editing and
        /// saves it; errors are logged and swallowed, so callers report success even if the profile
        /// was not updated.
        /// </summary>
        private static void SyncActiveProfileFromApp(App app)
        {
            try
            {
                var prof = ProSettingsProfileStore.FindById(ProSettingsProfileStore.GetActiveEditProfileId());
                prof.Settings = ProSettingsSnapshot.CaptureFromApp(app);
                ProSettingsProfileStore.Upsert(prof);
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.SyncActiveProfileFromApp", ex);
            }
        }

        /// <summary>
        /// Saved list (for the active profile) + candidate names. Candidates auto-exclude
        /// anything already saved.
        /// </summary>
        public static JObject ListBundle(string listId)
        {
            // The response echoes the requested id, and unknown ids get empty saved, candidates
            // and icons rather than an error.
            var o = new JObject { ["list"] = listId ?? "" };
            if (!ListIds.TryGetValue(listId ?? "", out var key))
            {
                o["saved"] = new JArray();
                o["candidates"] = new JArray();
                o["icons"] = new JObject();
                return o;
            }
            // Saved names are read first so GetCandidates can exclude them, and the icon map is
            // then built from both lists.
            var saved = ProProcessListUi.ParseNames(ProDataVault.GetList(key));
            var candidates = GetCandidates(listId, saved);
            o["saved"] = new JArray(saved);
            o["candidates"] = new JArray(candidates);
            o["icons"] = BuildIconMap(saved, candidates);
            return o;
        }

        /// <summary>
        /// Builds a name-to-data-URI map with an extraction budget of 20: saved names may always
        /// read a running process, candidates only when no cached PNG exists and budget remains;
        /// adding candidates stops once the map holds 48 entries, saved names included.
        /// </summary>
        private static JObject BuildIconMap(List<string> saved, List<string> candidates)
        {
            var map = new JObject();
            int extracts = 20;
            foreach (var n in saved ?? new List<string>()) PutIcon(map, n, true, ref extracts);
            foreach (var n in candidates ?? new List<string>())
            {
                bool had = ProcessListIconHelper.HasCachedPng(n);
                PutIcon(map, n, !had && extracts > 0, ref extracts);
                if (map.Count >= 48) break;
            }
            return map;
        }

        private static void PutIcon(JObject map, string name, bool tryRunning, ref int extracts)
        {
            // Keys are normalized lower-case names, so two spellings of one process share one
            // entry and the first one wins.
            var key = ProcessSkipLists.NormalizeName(name).ToLowerInvariant();
            if (string.IsNullOrEmpty(key) || map[key] != null) return;
            bool cached = ProcessListIconHelper.HasCachedPng(name);
            // Only an uncached lookup that may read a running process spends budget; saved names
            // can push the count below zero, which then stops extraction for every candidate.
            if (!cached && tryRunning) extracts--;
            // A lookup is allowed when extraction is permitted or a cached PNG exists; a null or
            // empty result leaves the name without an icon.
            string uri = ProcessListIconHelper.TryGetPngDataUri(name, tryRunning || cached);
            if (string.IsNullOrEmpty(uri)) return;
            map[key] = uri;
        }

        private static List<string> GetCandidates(string listId, List<string> saved)
        {
            // Saved names go through ProcessSkipLists so the later IsSkipped check applies the
            // same name handling to candidates.
            var savedSet = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(savedSet, saved);

            IEnumerable<string> raw;
            try
            {
                // The candidate source depends on the list: detect uses the last active
                // non-fullscreen detection, three lists share the last detected process list,
                // suspend and affinityExclude scan running processes, and any other id has none;
                // an exception yields an empty list.
                var pro = new optimizePRO();
                switch (listId)
                {
                    case "detect":
                        raw = ProProcessListUi.ParseNames(pro.GetLastDetectedProcessListNoFullscreenJustActive());
                        break;
                    case "exclude":
                    case "kernelSkip":
                    case "gamePriorityExclude":
                        raw = ProProcessListUi.ParseNames(pro.GetLastDetectedProcessList());
                        break;
                    case "suspend":
                        raw = RunningProcessNames(savedSet);
                        break;
                    case "affinityExclude":
                        raw = RunningProcessNames(AffinityExtraSkip(savedSet));
                        break;
                    default:
                        raw = new List<string>();
                        break;
                }
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileOptApi.GetCandidates " + listId, ex);
                raw = new List<string>();
            }

            // Drops blanks and saved names, de-duplicates ignoring case, sorts alphabetically and
            // keeps at most 80 names.
            return raw
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Where(n => !ProcessSkipLists.IsSkipped(savedSet, n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Take(80)
                .ToList();
        }

        /// <summary>
        /// For affinity exclusions, names in the App's skipthisSystem list and the addon suspend
        /// list are hidden along with saved names; a failure reading the suspend list is logged and
        /// the rest of the set is still used.
        /// </summary>
        private static HashSet<string> AffinityExtraSkip(HashSet<string> saved)
        {
            var skip = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(skip, saved);
            var app = Application.Current as App;
            if (app?.skipthisSystem != null) ProcessSkipLists.AddNames(skip, app.skipthisSystem);
            try { ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(new optimizePRO().GetAddonProcessListToSuspend())); }
            catch (Exception ex) { CrashProbe.Fail("MobileOptApi.AffinityExtraSkip", ex); }
            return skip;
        }

        /// <summary>Running processes not already excluded.</summary>
        private static List<string> RunningProcessNames(HashSet<string> extraSkip)
        {
            // The skip set combines CoreSkip, KillerExtra and the caller's extras, and the check
            // below compares it against each process's normalized name.
            var skip = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(skip, ProcessSkipLists.CoreSkip());
            ProcessSkipLists.AddNames(skip, ProcessSkipLists.KillerExtra);
            ProcessSkipLists.AddNames(skip, extraSkip);
            Process[] procs = null;
            var seenNorm = ProcessSkipLists.NewNameSet();
            var names = new List<string>();
            try
            {
                procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        // Reading a process name can fail once the process has exited; such
                        // entries fall into the empty catch and the scan continues.
                        string pname = p.ProcessName;
                        string norm = ProcessSkipLists.NormalizeName(pname);
                        if (norm.Length == 0 || skip.Contains(norm)) continue;
                        // Deduplicates by normalized name but keeps the original ProcessName
                        // spelling of the first match.
                        if (!seenNorm.Add(norm)) continue;
                        names.Add(pname);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { CrashProbe.Fail("MobileOptApi.RunningProcessNames", ex); }
            finally
            {
                // Every Process object from GetProcesses is disposed, even after a failure partway
                // through the scan.
                if (procs != null) foreach (var pp in procs) { try { pp.Dispose(); } catch { } }
            }
            // Sorted ignoring case; GetCandidates sorts again after its own filtering.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// One array per list id, read from the vault by its mapped key; the JSON property names
        /// are the short ids, not the vault keys.
        /// </summary>
        private static JObject ReadLists()
        {
            var o = new JObject();
            foreach (var kv in ListIds)
            {
                o[kv.Key] = new JArray(ProProcessListUi.ParseNames(ProDataVault.GetList(kv.Value)));
            }
            return o;
        }

        /// <summary>
        /// Does nothing when neither flag is set, so unmarked keys are absent; otherwise it merges
        /// into any existing entry without clearing earlier flags and stores a null reason as "".
        /// </summary>
        private static void Mark(JObject marks, string key, bool p, bool n, string reason)
        {
            if (!p && !n) return;
            var obj = marks[key] as JObject ?? new JObject();
            if (p) obj["p"] = true;
            if (n) { obj["n"] = true; obj["reason"] = reason ?? ""; }
            marks[key] = obj;
        }
    }
}
