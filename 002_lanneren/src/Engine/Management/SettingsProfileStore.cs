using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine.ApiCrypto;
using lanneren.Services;

namespace lanneren.Engine.Management
{
    // One-click full-setup profiles. A profile freezes the customer's chosen
    // sections — the same settings the share code moves (basic, system, pro,
    // games, gpu, overlay, crosshair, look, app, tray) — so one button swaps the
    // whole Settings surface to any preset: Office, Work, Game, Backup, whatever
    // they call it. Applying writes the EXACT same values importing that share
    // code would write, so it is identical to pasting a code, just with local
    // profiles instead of clipboard strings.
    public static partial class SettingsProfileStore
    {
        // ============================================================================
        //  STORAGE — JSON in LocalAppData, same discipline as the rest of the app.
        // ============================================================================

        // settings-profiles.json in the app's data folder. Single user-wide file on purpose:
        // an atomic temp-file + Move on save can never be observed half-written.
        static string FilePath => Path.Combine(AppPaths.Data, "settings-profiles.json");

        public sealed class Profile
        {
            [JsonProperty("id")]         public string Id { get; set; } = "";
            [JsonProperty("name")]       public string Name { get; set; } = "";
            [JsonProperty("createdUtc")] public string CreatedUtc { get; set; } = "";
            [JsonProperty("updatedUtc")] public string UpdatedUtc { get; set; } = "";
            // Which UI sections this profile carries, in AllSections order.
            [JsonProperty("sections")]   public List<string> Sections { get; set; } = new();
            // The settings-share document (SettingsShareExport.ExportDocument JSON)
            // for basic/system/pro/overlay/crosshair/look/app/tray — applied through
            // the very same SettingsShareExport.Import the customer would use.
            // Empty when the profile carries none of those sections.
            [JsonProperty("export")]     public string Export { get; set; } = "";
            // Sections share codes deliberately don't carry:
            //  "system" → { engine intent, see SaveDesired }
            //  "games"  → { monitors, steamvr }     Settings ▸ Stellar Games startup lines
            //  "gpu"    → { on, gpu, power, core, mem, clock } or { none: true }  (GpuBootTune startup overclock)
            [JsonProperty("extras")]     public JObject Extras { get; set; } = new();
        }

        // The profile file on disk. Sizes stay tiny so the whole file loads and
        // saves on every mutation with no measurable cost.
        private sealed class Blob
        {
            [JsonProperty("version")]   public int Version { get; set; } = 1;
            [JsonProperty("activeId")]  public string ActiveId { get; set; } = "";
            [JsonProperty("profiles")]  public List<Profile> Profiles { get; set; } = new();
        }

        static readonly object Sync = new object();
        static Blob _blob;

        static Blob Load()
        {
            // The first successful call caches the blob for the process lifetime. Later edits to
            // the file on disk are not re-read.
            if (_blob is not null) return _blob;
            try
            {
                if (File.Exists(FilePath))
                    _blob = JsonConvert.DeserializeObject<Blob>(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            // An unreadable file is left untouched: nothing is cached, the next call reads again,
            // and Save never writes this stand-in over it.
            catch (Exception) { _blob = null; return new Blob(); }
            if (_blob is null) _blob = new Blob();
            _blob.Profiles ??= new List<Profile>();
            // Profiles without an id are dropped on load, because every lookup, rename and delete
            // is keyed by Id.
            _blob.Profiles.RemoveAll(p => p is null || string.IsNullOrWhiteSpace(p.Id));
            foreach (var p in _blob.Profiles)
            {
                p.Sections = NormalizeSections(p.Sections);
                p.Extras ??= new JObject();
                p.Export ??= "";
            }
            return _blob;
        }

        static void Save(Blob blob)
        {
            if (!ReferenceEquals(blob, _blob)) return;
            try
            {
                AppPaths.EnsureDirectories();
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(blob, Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
                // The temp file is written completely and then moved over the real file, so a
                // crash leaves either the old file or the new one. Save failures are swallowed, so
                // the in-memory blob can be ahead of the disk.
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception) { }
        }

        // ============================================================================
        //  QUERY / CRUD
        // ============================================================================

        public static string FileKind = "lanneren.settings.profile";
        public const int FileSchema = 1;
        public static readonly string[] AllSections = { "basic", "system", "pro", "games", "gpu", "overlay", "crosshair", "look", "app", "tray" };
        public static readonly string[] DefaultSections = { "basic", "system", "pro", "games", "gpu" };
        // Paid-only sections.
        public static readonly string[] ProSections = { "system", "pro", "gpu", "overlay", "crosshair" };

        public static string SectionGames = "games";
        public static string SectionGpu = "gpu";

        // Most profiles a customer can keep. Forty already covers every real need
        // (default setup, work, game, laptop-on-battery, partner view, demo...)
        // and keeps "Update" from becoming a browsing problem.
        const int MaxProfiles = 40;
        // Name length cap — enough for "Movie night (quiet overlay)", short enough
        // not to break the pill layout next to the Save button.
        const int MaxNameLength = 48;
        // Import file cap. A profile document is well under 20 KB; 8 MB is generous
        // headroom that still refuses to load a runaway file.
        const int MaxImportBytes = 8 * 1024 * 1024;
        const int MaxGameLines = 2000;

        // Raised after the saved-profile list changes, so an odd page that is not
        // listening simply re-reads on its next visit.
        public static event Action Changed;

        // ---- AUTOMATIC snapshots --------------------------------------------
        // The app takes these ITSELF under names that state their reason, so one
        // tap puts back the moment the app last PROVED a good state. They are
        // flagged Extras["auto"] and kept apart from every customer-saved profile:
        // their own small rolling list (Auto backups in the drawer), never counted
        // against the 40-slot cap, and never able to crowd one out.
        const int MaxAuto = 5;

        // Oldest first — the shape every caller that appends in order expects.
        public static IReadOnlyList<Profile> GetAll()
        {
            // Customer-saved profiles only. The automatic backups are listed by GetAuto.
            lock (Sync) return Load().Profiles.Where(p => !IsAuto(p)).ToList();
        }

        /// <summary>
        /// The flag must be a JSON true. A missing flag, false or a non-boolean means a customer
        /// profile.
        /// </summary>
        public static bool IsAuto(Profile p) => p.Extras.Value<bool?>("auto") == true;

        // Newest first — what the drawer shows.
        public static IReadOnlyList<Profile> GetAuto()
        {
            // Storage order is oldest first, so reversing gives newest first.
            lock (Sync) return Load().Profiles.Where(IsAuto).Reverse().ToList();
        }

        // Records the CURRENT state as a backup named by its REASON. With
        // skipIfSame it writes nothing when the newest backup is already
        // identical, so the small rolling list is never a run of copies of the
        // same state. Returns the new backup, or null when skipped.
        public static Profile AutoSnapshot(bool skipIfSame, string reason)
        {
            var snap = Capture(AllSections);
            if (snap is null) return null;
            snap.Name = reason;
            snap.Extras["auto"] = true;

            // The "reset" point is a keepsake, not a history entry: it survives the
            // rolling cap so there is always one clean version to go back to,
            // however long the customer has used the app.
            Profile keep;
            List<Profile> autos;
            lock (Sync)
            {
                var blob = Load();
                autos = blob.Profiles.Where(IsAuto).Reverse().ToList(); // newest first
                // Compares against the newest backup only. An identical state further back in the
                // list does not stop a new entry.
                if (skipIfSame && autos.Count > 0 && SameState(autos[0], snap)) return null;

                blob.Profiles.Add(snap);
                autos.Insert(0, snap);
                // Only the newest auto named exactly "reset" is spared by this. Any older "reset"
                // entries count as ordinary autos and can roll off.
                keep = autos.FirstOrDefault(p => p.Name == "reset");
                // Autos are walked newest first and the "reset" keepsake is set aside, so only the
                // others age out. With no keepsake the newest 5 survive. With one, the newest 4
                // survive plus the keepsake, so the list stays at 5 either way. For example, 6
                // plain autos lose the oldest one.
                foreach (var p in autos.Where(p => p != keep).Skip(keep is null ? MaxAuto : MaxAuto - 1))
                    blob.Profiles.Remove(p);
                Save(blob);
            }
            return snap;
        }

        // Same customer-visible state as another profile. The share codes carry a
        // random per-export nonce, so their text always differs — the SEAL is the
        // document's content hash and is what actually answers "same state?".
        static bool SameState(Profile a, Profile b)
        {
            try
            {
                // Share text differs on every export because of its nonce, so the seal plus a deep
                // compare of Extras decides sameness. An Export that is empty or does not parse
                // throws here, and that counts as "not the same".
                return JObject.Parse(a.Export).GetValue("seal", StringComparison.OrdinalIgnoreCase)?.ToString()
                    == JObject.Parse(b.Export).GetValue("seal", StringComparison.OrdinalIgnoreCase)?.ToString()
                    && JToken.DeepEquals(a.Extras, b.Extras);
            }
            catch { return false; }
        }

        public static Profile FindById(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            lock (Sync) return Load().Profiles.FirstOrDefault(p => p.Id == id);
        }

        // Id of the most recently applied profile ("" when none) — drives the
        // "current" label. Purely informational; nothing enforces it afterwards.
        public static string ActiveId
        {
            get { lock (Sync) return Load().ActiveId ?? ""; }
        }

        public static bool IsFull
        {
            get { lock (Sync) return Load().Profiles.Count(p => !IsAuto(p)) >= MaxProfiles; }
        }

        // Captures the customer's CURRENT settings for the chosen sections into a
        // new profile. Returns null when nothing could be captured or the profile
        // cap is reached — the caller shows the matching calm message.
        public static Profile Create(string name, IEnumerable<string> sections)
        {
            // Capture reads live app state and runs before the lock is taken, so slow reads never
            // hold Sync.
            var snapshot = Capture(sections);
            if (snapshot is null) return null;
            lock (Sync)
            {
                var blob = Load();
                // Rechecked under the lock because Capture runs outside it. Automatic backups are
                // not counted.
                if (blob.Profiles.Count(p => !IsAuto(p)) >= MaxProfiles) return null;
                snapshot.Name = UniqueName(blob, name, exceptId: null);
                blob.Profiles.Add(snapshot);
                blob.ActiveId = snapshot.Id;
                Save(blob);
            }
            RaiseChanged();
            return snapshot;
        }

        // Recaptures id's profile IN PLACE from the CURRENT state — its name and
        // position are kept, its sections re-captured under the sections IT carries.
        // Returns true when updated.
        public static bool UpdateFromCurrent(string id)
        {
            var existing = FindById(id);
            if (existing is null) return false;
            // Uses the sections the profile already carries. Only the captured content, timestamp
            // and active id change, while Id, Name, CreatedUtc and list position stay.
            var snapshot = Capture(existing.Sections);
            if (snapshot is null) return false;
            lock (Sync)
            {
                var blob = Load();
                var target = blob.Profiles.FirstOrDefault(p => p.Id == id);
                // The profile may have been deleted between FindById and taking the lock.
                if (target is null) return false;
                target.Export = snapshot.Export;
                target.Extras = snapshot.Extras;
                target.Sections = snapshot.Sections;
                target.UpdatedUtc = snapshot.UpdatedUtc;
                blob.ActiveId = id;
                Save(blob);
            }
            RaiseChanged();
            return true;
        }

        public static bool Rename(string id, string name)
        {
            var clean = CleanName(name);
            if (clean.Length == 0) return false;
            lock (Sync)
            {
                var blob = Load();
                var target = blob.Profiles.FirstOrDefault(p => p.Id == id);
                if (target is null) return false;
                target.Name = UniqueName(blob, clean, exceptId: id);
                Save(blob);
            }
            RaiseChanged();
            return true;
        }

        public static bool Delete(string id)
        {
            lock (Sync)
            {
                var blob = Load();
                if (blob.Profiles.RemoveAll(p => p.Id == id) == 0) return false;
                // Clears the "current" label when the applied profile disappears.
                if (blob.ActiveId == id) blob.ActiveId = "";
                Save(blob);
            }
            RaiseChanged();
            return true;
        }

        // Human-readable section list, e.g. "Systemoptimierung, Umgebung (HEAL), KI, GPU".
        public static string SectionList(Profile profile, Func<string, string> title)
        {
            return string.Join(", ", NormalizeSections(profile.Sections).Select(title));
        }

        // The profile's sections, reduced to the known ones in canonical order.
        public static List<string> NormalizeSections(IEnumerable<string> sections)
        {
            // The output follows AllSections order and case, whatever the input's. For example,
            // ["GPU","basic","x"] becomes ["basic","gpu"]. Null input gives an empty list.
            return AllSections.Where(s => sections is not null
                && sections.Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        // ============================================================================
        //  CAPTURE — translates the current live app state into a profile.
        // ============================================================================

        // For one profile the exact JSON the share text carries: basic + system +
        // pro sections ride together as ONE settings-share document (so applying
        // reuses the exact, tier-gated code path), everything else is a small
        // opaque blob the profile hands back on apply.
        static Profile Capture(IEnumerable<string> sections)
        {
            var wanted = NormalizeSections(sections);
            if (wanted.Count == 0) return null;

            // Only the sections SettingsShareExport knows go into the share document. Games, gpu
            // and system intent are captured as extras below.
            var exportDoc = SettingsShareExport.Build(wanted.Where(s => SettingsShareExport.AllSections.Contains(s)).ToList());

            // A profile is a PRESET of settings, never a promise of intent: the
            // system section's "tweaks" switch is dropped from the snapshot, so
            // applying a profile never enrolls a machine in tweaking. System
            // optimization stays opt-in; the document is resealed after the removal.
            if (exportDoc.Payload["system"] is JObject prof && prof.Remove("tweaks"))
            {
                // The seal covers the payload, so removing "tweaks" without resealing would leave
                // a document whose seal no longer matches its content.
                exportDoc.Seal = SettingsShareExport.ComputeSeal(exportDoc.Sections, exportDoc.Payload);
            }

            var extras = new JObject();
            if (wanted.Contains("system") && SystemOptiVault.IsInitialized && SystemOptiVault.HasIntent)
                extras["system"] = JObject.FromObject(SystemOptiVault.GetDesired());
            if (wanted.Contains("games") && UserDataVault.IsInitialized)
                extras["games"] = new JObject
                {
                    ["monitors"] = new JArray(UserDataVault.GetStartMonitorLines().Cast<object>().ToArray()),
                    ["steamvr"]  = new JArray(UserDataVault.GetStartSteamVRLines().Cast<object>().ToArray())
                };
            if (wanted.Contains("gpu"))
            {
                var saved = GpuBootTune.Read();
                // A missing boot tune is stored as { none: true }, so applying the profile later
                // can turn an active tune off.
                extras["gpu"] = saved.HasValue
                    ? new JObject { ["on"] = saved.Value.On, ["gpu"] = saved.Value.Gpu, ["power"] = saved.Value.Power, ["core"] = saved.Value.Core, ["mem"] = saved.Value.Mem, ["clock"] = saved.Value.Clock }
                    : new JObject { ["none"] = true };
            }

            // Second-precision UTC with a literal Z. The format is fixed so stored stamps sort as
            // text.
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            return new Profile
            {
                Id = Guid.NewGuid().ToString("N"),
                CreatedUtc = now,
                UpdatedUtc = now,
                Sections = wanted,
                Export = JsonConvert.SerializeObject(exportDoc, Newtonsoft.Json.Formatting.None),
                Extras = extras
            };
        }

        // ============================================================================
        //  APPLY — one click, no confirmation dialog (the customer chose this button).
        // ============================================================================

        // Section names are the profile's section keys verbatim ("pro", "look", ...);
        // basic/system/pro ride in ONE share document.
        public sealed class ApplyResult
        {
            public bool Ok { get; set; }
            public bool LanguageChanged { get; set; }
            public bool NeedsRestart { get; set; }
            public bool GpuNextStart { get; set; }
            public int CrosshairsSkipped { get; set; }
            public string Error { get; set; } = "";
            public List<string> Applied { get; } = new();
            public List<string> Locked { get; } = new();
        }

        /// <summary>
        /// The label is not used, and every exception from the work is swallowed. One failing
        /// setting does not stop the rest.
        /// </summary>
        internal static void TryApply(string what, Action work) { try { work(); } catch (Exception) { } }

        public static async Task<ApplyResult> ApplyAsync(string id, IEnumerable<string> onlySections = null)
        {
            var result = new ApplyResult();
            var profile = FindById(id);
            if (profile is null) { result.Error = "missing"; return result; }

            // A partial apply takes exactly the listed sections the profile carries;
            // without a list the whole profile is applied.
            var wanted = NormalizeSections(onlySections ?? profile.Sections)
                .Where(s => profile.Sections.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();

            // Paid sections are only applied when the caller's license unlocks them.
            bool unlocked = Application.Current is App cat && LicenseAccessGate.HasProCatalog(cat);

            var gateSections = wanted.Where(s => SettingsShareExport.AllSections.Contains(s)).ToList();
            // A profile with share sections but an empty Export applies none of them and adds no
            // error from this step.
            if (gateSections.Count > 0 && !string.IsNullOrWhiteSpace(profile.Export))
            {
                var imp = SettingsShareExport.Import(profile.Export, gateSections);
                result.Applied.AddRange(imp.AppliedSections);
                result.Locked.AddRange(imp.LockedSections);
                result.LanguageChanged = imp.LanguageChanged;
                result.CrosshairsSkipped = imp.CrosshairsSkipped;
                // The share import's error is surfaced only when it neither applied nor locked
                // anything. A partial success keeps Error empty.
                if (imp.AppliedSections.Count == 0 && imp.LockedSections.Count == 0 && !string.IsNullOrEmpty(imp.Error))
                    result.Error = imp.Error;
            }

            // The system intent needs the paid unlock, an initialized vault and an intent that
            // deserializes. If any of these fails, the section is silently skipped here rather
            // than listed as locked.
            if (wanted.Contains("system") && unlocked
                && profile.Extras["system"] is JObject sysObj && SystemOptiVault.IsInitialized
                && ReadDesired(sysObj) is { } want)
            {
                // The whole system diff is long synchronous registry/WMI work; on the
                // UI thread that would freeze the app, so the writes run off it.
                var was = SystemOptiVault.GetDesired();
                var hadIntent = SystemOptiVault.HasIntent;
                // With no prior intent, null is passed so every setting is written. Otherwise only
                // the settings that differ are written. ConfigureAwait(true) returns to the
                // calling thread before SaveDesired and the result updates.
                var needsRestart = await Task.Run(() => ApplySystemDiff(hadIntent ? was : null, want)).ConfigureAwait(true);
                result.NeedsRestart = needsRestart;
                // The intent is stored only after the writes have run. A failing individual write
                // is swallowed inside TryApply, so it does not stop this save.
                SystemOptiVault.SaveDesired(want, true, SystemOptiVault.WindowsBuild);
                if (!result.Applied.Contains("system")) result.Applied.Add("system");
            }

            if (wanted.Contains("games") && profile.Extras["games"] is JObject gamesObj && UserDataVault.IsInitialized)
            {
                UserDataVault.SetStartMonitorLines(CleanLines(gamesObj["monitors"]));
                UserDataVault.SetStartSteamVRLines(CleanLines(gamesObj["steamvr"]));
                result.Applied.Add("games");
            }

            if (wanted.Contains("gpu") && profile.Extras["gpu"] is JObject gpuObj)
            {
                // GPU is reported as locked rather than dropped silently, so the caller can show
                // the paid-tier message.
                if (!unlocked) result.Locked.Add("gpu");
                else
                {
                    result.GpuNextStart = ApplyGpu(gpuObj);
                    result.Applied.Add("gpu");
                }
            }

            result.Ok = result.Applied.Count > 0;
            if (!result.Ok && string.IsNullOrEmpty(result.Error))
                result.Error = result.Locked.Count > 0 ? "requires_pro" : "no_sections";
            if (result.Ok)
            {
                lock (Sync)
                {
                    var blob = Load();
                    // Only a successful apply marks the profile as current, including a partial
                    // one.
                    blob.ActiveId = profile.Id;
                    Save(blob);
                }
                RaiseChanged();
            }
            return result;
        }

        // Reads a captured SystemOptiDesired intent; null when it does not deserialize.
        static SystemOptiVault.SystemOptiDesired ReadDesired(JObject obj)
        {
            try { return obj.ToObject<SystemOptiVault.SystemOptiDesired>(); }
            catch (Exception) { return null; }
        }

        // RUNS ON A BACKGROUND THREAD (ApplyAsync awaits it off the UI thread).
        //   Every Apply* below is synchronous WMI/registry work. Only settings that
        // differ from the previous intent are written (all of them when there was
        // none). Returns whether a restart is needed.
        static bool ApplySystemDiff(SystemOptiVault.SystemOptiDesired was, SystemOptiVault.SystemOptiDesired want)
        {
            bool needsRestart = false;
            bool diff(Func<SystemOptiVault.SystemOptiDesired, object> pick) =>
                was is null || !Equals(pick(was), pick(want));

            if (diff(d => d.Privacy)) TryApply("privacy", () => SystemOptiHealService.ApplyPrivacy(want.Privacy));
            if (diff(d => d.Telemetry) || diff(d => d.TelemetryExtrasSaved)
                || diff(d => d.TelemetryPolicy) || diff(d => d.TelemetryHosts) || diff(d => d.TelemetryTasks))
                TryApply("telemetry", () => SystemOptiHealService.ApplyTelemetryDesired(want));
            if (diff(d => d.UserInterface)) TryApply("ui", () => SystemOptiHealService.ApplyUserInterface(want.UserInterface));
            if (diff(d => d.WindowsUpdate)) TryApply("wu", () => SystemOptiHealService.ApplyWindowsUpdate(want.WindowsUpdate));
            if (diff(d => d.LowerRam)) TryApply("ram", () => SystemOptiHealService.ApplyLowerRam(want.LowerRam));
            if (diff(d => d.BlockAutoDrivers)) TryApply("drivers", () => SystemOptiHealService.ApplyDrivers(want.BlockAutoDrivers));
            if (diff(d => d.FastStartup)) TryApply("faststartup", () => SystemOptiHealService.ApplyFastStartup(want.FastStartup));
            if (diff(d => d.GameMode)) TryApply("gamemode", () => SystemOptiHealService.ApplyGameMode(want.GameMode));
            if (diff(d => d.GameDvrOff)) TryApply("gamedvr", () => SystemOptiHealService.ApplyGameDvr(want.GameDvrOff));
            if (diff(d => d.RecallOff)) TryApply("recall", () => SystemOptiHealService.ApplyRecall(want.RecallOff));
            if (diff(d => d.WidgetsOff)) TryApply("widgets", () => SystemOptiHealService.ApplyWidgets(want.WidgetsOff));
            if (diff(d => d.CopilotButtonOff)) TryApply("copilot", () => SystemOptiHealService.ApplyCopilotButton(want.CopilotButtonOff));
            if (diff(d => d.SearchHighlightsOff)) TryApply("search", () => SystemOptiHealService.ApplySearchHighlights(want.SearchHighlightsOff));
            if (diff(d => d.DeliveryOptOff)) TryApply("delivery", () => SystemOptiHealService.ApplyDeliveryOpt(want.DeliveryOptOff));
            if (diff(d => d.RemoveTransferLimit)) TryApply("transfer", () => SystemOptiHealService.ApplyTransfer(want.RemoveTransferLimit));
            if (diff(d => d.MouseOptimize) || diff(d => d.MouseExtrasSaved) || diff(d => d.MouseCurve)
                || diff(d => d.MouseSpeed) || diff(d => d.MousePrecision))
                TryApply("mouse", () =>
                {
                    // A mouse speed of 0 or less falls back to 10. Without saved extras, or with a
                    // curve name that does not parse, the plain optimization is applied.
                    if (!want.MouseOptimize) { SystemOptiHealService.ApplyMouse(false); return; }
                    if (want.MouseExtrasSaved && Enum.TryParse<Scripts.SystemOpt.MouseCurveProfile>(want.MouseCurve, out var mp))
                        Scripts.SystemOpt.MouseOptimization.Apply(mp, want.MouseSpeed > 0 ? want.MouseSpeed : 10, want.MousePrecision);
                    else
                        SystemOptiHealService.ApplyMouse(true);
                });
            if (diff(d => d.KeyboardOptimize)) TryApply("keyboard", () => SystemOptiHealService.ApplyKeyboard(want.KeyboardOptimize));
            if (diff(d => d.ExplorerOptimize) || diff(d => d.ExplorerExtrasSaved) || diff(d => d.ExplorerCompact)
                || diff(d => d.ExplorerFullPath) || diff(d => d.ExplorerQuickAccess) || diff(d => d.ExplorerAltTab))
                TryApply("explorer", () =>
                {
                    if (!want.ExplorerOptimize) { SystemOptiHealService.ApplyExplorer(false); return; }
                    if (want.ExplorerExtrasSaved)
                    {
                        Scripts.SystemOpt.ExplorerOptimization.Apply(new Scripts.SystemOpt.ExplorerOptimizeOptions
                        {
                            CompactView = want.ExplorerCompact,
                            FullPath = want.ExplorerFullPath,
                            HideQuickAccessRecent = want.ExplorerQuickAccess,
                            AltTabWindowsOnly = want.ExplorerAltTab
                        });
                    }
                    else SystemOptiHealService.ApplyExplorer(true);
                });
            if (diff(d => d.UsbSelectiveSuspend)) TryApply("usb", () => SystemOptiHealService.ApplyUsb(want.UsbSelectiveSuspend));

            // HAGS and VBS change only when a previous intent exists, it differs, and the guard
            // reports no block reason. On a first apply with no intent they are never touched. The
            // restart flag is set whenever a write was attempted, even if TryApply swallowed a
            // failure.
            if (was is not null && was.Hags != want.Hags && SystemOptiApplyGuard.HagsBlockReason() is null)
            { TryApply("hags", () => SystemOptiHealService.ApplyHags(want.Hags)); needsRestart = true; }
            if (was is not null && was.VbsDisable != want.VbsDisable && SystemOptiApplyGuard.VbsBlockReason() is null)
            { TryApply("vbs", () => SystemOptiHealService.ApplyVbs(want.VbsDisable)); needsRestart = true; }
            return needsRestart;
        }

        // Returns whether the GPU boot-tune line actually changed.
        static bool ApplyGpu(JObject gpu)
        {
            var saved = GpuBootTune.Read();
            if (gpu.Value<bool?>("none") == true)
            {
                // "none" means the profile was captured with no boot tune. It only switches an
                // active line off and never erases the stored values.
                if (saved.HasValue && saved.Value.On) { GpuBootTune.SetOn(false); return true; }
                return false;
            }
            var gpuName = gpu.Value<string>("gpu") ?? "";
            // Missing numbers fall back to -1 for power and 0 for the rest, the same defaults
            // ImportJson writes.
            var power = gpu.Value<int?>("power") ?? -1;
            var core = gpu.Value<int?>("core") ?? 0;
            var mem = gpu.Value<int?>("mem") ?? 0;
            var clock = gpu.Value<int?>("clock") ?? 0;
            var on = gpu.Value<bool?>("on") == true;
            // Reports no change when every field already matches, with the GPU name compared
            // case-insensitively, so GpuNextStart stays false.
            if (saved.HasValue && saved.Value.On == on && saved.Value.Power == power
                && saved.Value.Core == core && saved.Value.Mem == mem && saved.Value.Clock == clock
                && string.Equals(saved.Value.Gpu, gpuName, StringComparison.OrdinalIgnoreCase)) return false;
            // Stores the values as enabled first, then turns them off when the profile says off.
            // An "off" profile therefore still keeps its values stored.
            GpuBootTune.Remember(gpuName, power, core, mem, true, clock);
            if (!on) GpuBootTune.SetOn(false);
            return true;
        }

        // ============================================================================
        //  PORTABLE FILES — a profile as its own tiny JSON file, so a customer can
        //  take it to another machine than the one that holds the profile store.
        // ============================================================================

        public static string ExportJson(Profile profile)
        {
            JToken settings;
            // A null Export becomes an empty object. Text that does not parse is exported as an
            // empty object instead of failing the export.
            try { settings = JToken.Parse(profile.Export ?? "{}"); }
            catch { settings = new JObject(); }
            var doc = new JObject
            {
                ["kind"] = "lanneren.settings.profile",
                ["schema"] = 1,
                ["app"] = "LanneRen",
                ["name"] = profile.Name,
                ["exportedAtUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["sections"] = new JArray(NormalizeSections(profile.Sections).Cast<object>().ToArray()),
                ["settings"] = settings,
                ["extras"] = profile.Extras ?? new JObject()
            };
            return doc.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        // Adds the profile to the saved list. Returns a calm error marker:
        // "invalid" | "not_sw_profile" | "bad_seal" | "full" | null.
        public static string ImportJson(string json, out Profile added)
        {
            added = null;
            // The size check counts UTF-8 bytes, not chars, so multibyte text cannot slip past the
            // 8 MB cap.
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaxImportBytes) return "invalid";
            JObject doc;
            // Dates stay strings and floats stay decimal, so the settings text is reserialized
            // without reformatting values the seal was computed over.
            try { doc = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal }) ?? new JObject(); }
            catch { return "invalid"; }
            if (doc.Value<string>("kind") != "lanneren.settings.profile" || doc.Value<int?>("schema") != 1)
                return "not_sw_profile";

            var sections = NormalizeSections((doc["sections"] as JArray)?.Values<string>().Where(s => s is not null).Select(s => s));
            if (sections.Count == 0) return "invalid";

            var export = "";
            if (doc["settings"] is JObject s)
            {
                export = s.ToString(Newtonsoft.Json.Formatting.None);
                // The seal is verified only when the file claims at least one share section. Any
                // failure other than "bad_seal" is reported as "invalid".
                if (sections.Where(x => SettingsShareExport.AllSections.Contains(x)).ToList() is var share && share.Count > 0
                    && !SettingsShareExport.TryParseAndVerify(export, out _, out var reason))
                    return reason == "bad_seal" ? "bad_seal" : "invalid";
            }

            // Re-bind the extras to the known keys with known value shapes.
            var extras = new JObject();
            if (doc["extras"] is JObject ex)
            {
                // Only the known extras keys are rebuilt from typed values. Unknown keys and
                // shapes in the file are dropped.
                if (ex["system"] is JObject systemObj && ReadDesired(systemObj) is { } want)
                    extras["system"] = JObject.FromObject(want);
                if (ex["games"] is JObject gamesObj)
                    extras["games"] = new JObject
                    {
                        ["monitors"] = new JArray(CleanLines(gamesObj["monitors"]).Cast<object>().ToArray()),
                        ["steamvr"]  = new JArray(CleanLines(gamesObj["steamvr"]).Cast<object>().ToArray())
                    };
                if (ex["gpu"] is JObject gpuObj)
                {
                    var none = gpuObj.Value<bool?>("none") == true;
                    // The GPU name is capped at 128 characters. Missing numbers get the same
                    // defaults that ApplyGpu uses.
                    extras["gpu"] = none
                        ? new JObject { ["none"] = true }
                        : new JObject { ["on"] = gpuObj.Value<bool?>("on") == true, ["gpu"] = CleanName(gpuObj.Value<string>("gpu") ?? "", 128), ["power"] = gpuObj.Value<int?>("power") ?? -1, ["core"] = gpuObj.Value<int?>("core") ?? 0, ["mem"] = gpuObj.Value<int?>("mem") ?? 0, ["clock"] = gpuObj.Value<int?>("clock") ?? 0 };
                }
            }

            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            var created = new Profile
            {
                Id = Guid.NewGuid().ToString("N"),
                CreatedUtc = now,
                UpdatedUtc = now,
                Sections = sections,
                Export = export,
                Extras = extras
            };
            lock (Sync)
            {
                var blob = Load();
                // The cap counts customer profiles only, so automatic backups never block an
                // import.
                if (blob.Profiles.Count(p => !IsAuto(p)) >= MaxProfiles) return "full";
                var rawName = CleanName(doc.Value<string>("name") ?? "");
                // An imported file never becomes the active profile. An empty name falls back to
                // "Profil" before the uniqueness pass.
                created.Name = UniqueName(blob, rawName.Length == 0 ? "Profil" : rawName, null);
                blob.Profiles.Add(created);
                Save(blob);
            }
            RaiseChanged();
            added = created;
            return null;
        }

        public static string FileNameFor(Profile profile)
        {
            var sb = new StringBuilder();
            foreach (var c in profile.Name ?? "")
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-');
            // Every char except letters, digits, '-' and '_' becomes '-', and the ends are
            // trimmed. For example, "Movie night" gives "lanneren-profile-Movie-night.json".
            var baseName = sb.ToString().Trim('-');
            return "lanneren-profile-" + (baseName.Length == 0 ? "profile" : baseName) + ".json";
        }

        // ============================================================================
        // 10) PRIVATE HELPERS
        // ============================================================================

        public static string CleanName(string name, int max = MaxNameLength)
        {
            var clean = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            // Control characters are stripped before trimming. The cut is made at max chars and
            // then any trailing spaces are trimmed, so a result can be shorter than max.
            return clean.Length > max ? clean.Substring(0, max).TrimEnd() : clean;
        }

        // Display-name uniqueness, case-insensitive ("Office" and "office" are the
        // same profile to a customer). A collision takes the smallest free " 2",
        // " 3"... suffix so a re-import is a visible duplicate rather than a
        // silent overwrite.
        static string UniqueName(Blob blob, string name, string exceptId)
        {
            // The name is cleaned a second time here, so callers may pass raw text.
            var clean = CleanName(name);
            if (clean.Length == 0) clean = "Profil";
            // Names of automatic backups count as taken too. A customer profile called after a
            // backup reason therefore gets a suffix.
            HashSet<string> taken = new(blob.Profiles.Where(p => p.Id != exceptId).Select(p => p.Name ?? ""), StringComparer.OrdinalIgnoreCase);
            string candidate = clean;
            // For example, with "Office" and "Office 2" taken, "office" becomes "office 3".
            for (int i = 2; taken.Contains(candidate); i++) candidate = clean + " " + i;
            return candidate;
        }

        // Clean text lines out of a (possibly large) games JArray — inert strings
        // written to a startup-lines file, but still bounded against a crafted file.
        static List<string> CleanLines(JToken token)
        {
            var lines = new List<string>();
            if (token is not JArray arr) return lines;
            foreach (var t in arr)
            {
                var s = t?.Type == JTokenType.String ? t.Value<string>() ?? "" : "";
                // Empty lines, lines over 1024 chars and lines containing CR or LF are skipped, so
                // one entry always stays one line in the startup file. Non-string tokens count as
                // empty.
                if (s.Length == 0 || s.Length > 1024 || s.IndexOfAny(new[] { '\r', '\n' }) >= 0) continue;
                lines.Add(s);
                // Stops at 2000 kept lines, however long the array is.
                if (lines.Count >= MaxGameLines) break;
            }
            return lines;
        }

        static void RaiseChanged()
        {
            // A throwing handler is swallowed so a store mutation never fails after it has been
            // saved. Later handlers in the list are skipped once one throws.
            try { Changed?.Invoke(); } catch { }
        }
    }
}
