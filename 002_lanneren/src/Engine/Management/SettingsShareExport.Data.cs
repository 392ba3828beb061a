using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Engine.ApiCrypto;
using lanneren.Services;
using lanneren.Services.Zones;

namespace lanneren.Engine.Management
{
    // The other half of the settings share: the section and key lists, building the document
    // (Build), reading it back (Import) and the friends' one-setting / one-list / checklist applies.
    // Settings travel as the settings-store lines ("key=value") of whitelisted keys only, grouped
    // per section as { "settings": { key: value } }; a friend's flattened key reads
    // "section.group.Key" (FriendsDiff.ShortName gives the store key back).
    public static partial class SettingsShareExport
    {
        private static readonly string[] ProAddonKeys;
        private const int MaxValueLength = 4096;

        static SettingsShareExport()
        {
            SealPrefix = Kind + "|" + Magic + "|" + Schema + "|";
            SectionApp = "app";
            SectionBasic = "basic";
            SectionSystem = "system";
            SectionPro = "pro";
            SectionTray = "tray";
            SectionLook = "look";
            SectionOverlay = "overlay";
            SectionCrosshair = "crosshair";
            SectionZones = "zones";
            // The order SettingsProfileStore and the share dialog list the sections in.
            AllSections = new[] { SectionBasic, SectionSystem, SectionPro, SectionOverlay, SectionCrosshair, SectionLook, SectionApp, SectionTray, SectionZones };
            // The sections whose import can add to what is here instead of replacing it.
            MergeableSections = new[] { SectionPro, SectionCrosshair, SectionZones };
            ProSections = new[] { SectionSystem, SectionPro, SectionOverlay, SectionCrosshair };

            AppSettingKeys = new[]
            {
                "language", "startMinimized", "TrayOptimizeProgressPopup", "HardwareMonitorPreload", "HideHwMismatchNotices",
                "AutostartMobileServer", "MobileShotEnabled", "MobileShotNotify", "McpServerEnabled", "McpShowChanges",
            };
            LookSettingKeys = new[] { "UiTheme", "UiThemeCustomBg", "UiThemeCustomCard", "UiThemeCustomAcc", "UiThemeCustomFg", "UiThemeCustomIcon", "UiWindowGlass", "NavCollapsed" };
            // The monitor the overlay follows belongs to this machine.
            OverlayMachineKeys = new[] { "OverlayAlwaysScreen", "OverlayAlwaysScreenIndex" };
            CrosshairFileKeys = new[] { "OverlayCrosshair", "OverlayXh" };
            BasicSettingKeys = new[]
            {
                "optimizeautostart", "xboxServiceOff", "MemoryCompression", "ChangePowerPlan", "FlipOptimizeEnabled", "FlipOptimizeMode",
                "CleanTempOnBasic", "BasicSvcTelemetry", "BasicSvcLocation", "BasicSvcRemote", "BasicSvcNetwork", "BasicSvcSearch",
                "BasicNetBoost", "BasicNetIntModOff", "BasicNetGamePriority", "BasicNvidiaFloor", "BasicNvidiaVsyncOff", "GamesOnDgpu",
            };
            SystemSettingKeys = new[] { "SystemGuardian" };
            ProSettingKeys = new[]
            {
                "optimizeproautostart", "explorer_exe", "optimize_pro_explorer_mask", "delay_10_sec", "suspendprocesslist", "killprocesslist",
                "KillRelaunchAskToast", "ApiSuspendList", "ApiKillList", "ApiExcludeList", "CriticalButton", "Afinity_pro", "CustomDetectListPro",
                "excludeslist", "ram_ussage_background", "KernelTimer_High_Freq", "KernelTimer_SkipList", "FocusAssist_pro", "GamePriority_pro",
                "GamePriority_AutoOnLaunch", "MmcssGames_pro", "CpuMinState_pro", "StandbyPurge_pro", "RamCleanStandby", "ProSessionStatsToast",
                "ProDetectVoice",
            };
            ProAddonKeys = new[] { "delay_time", "delay_idle_time", "GamePriority_pro_level", "MmcssGames_pro_level" };
            // The Pro vault lists (ProSettingsSnapshot's names), items joined by ';'.
            ProListKeys = new[]
            {
                "suspend", "kill", "Windowed", "exclude_processes", "kernel_timer_skip_processes", "ram_clean_skip_processes",
                "game_priority_exclude_processes", "affinity_exclude_processes", "catalog_suspend_skip_processes",
                "catalog_kill_skip_processes", "catalog_exclude_skip_processes", "catalog_ram_skip_processes",
            };
            // A key that contains any of these is never exported and makes an import fail.
            SecretNeedles = new[] { "password", "passwd", "token", "secret", "apikey", "api_key", "credential", "pincode", "mobilepin", "licen", "hwid", "cookie" };
            JsonSettings = new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double,
                NullValueHandling = NullValueHandling.Ignore,
                MaxDepth = 64,
                // the document's keys as its readers name them (SettingsProfileStore.SameState reads "seal")
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            };
        }

        // ---- shared helpers ---------------------------------------------------

        /// <summary>The known sections in AllSections order; case is ignored, unknown names and duplicates go.</summary>
        public static List<string> NormalizeSections(IEnumerable<string> sections)
            => AllSections.Where(s => sections != null && sections.Any(x => string.Equals(x?.Trim(), s, StringComparison.OrdinalIgnoreCase))).ToList();

        /// <summary>Lower-case hex SHA-256 over the seal prefix, the section list and the compact payload.</summary>
        public static string ComputeSeal(IEnumerable<string> sections, JObject payload)
        {
            var text = SealPrefix + string.Join(",", NormalizeSections(sections)) + "\n"
                + (payload ?? new JObject()).ToString(Formatting.None);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        private static bool IsSecretKey(string key)
            => !string.IsNullOrEmpty(key) && SecretNeedles.Any(n => key.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>True when any property name anywhere in the token is secret-shaped.</summary>
        private static bool ContainsSecrets(JToken token)
        {
            if (token is JObject obj)
                return obj.Properties().Any(p => IsSecretKey(p.Name) || ContainsSecrets(p.Value));
            if (token is JArray arr)
                return arr.Any(ContainsSecrets);
            return false;
        }

        /// <summary>Settings lines as a key → value map (case-insensitive keys, the last line wins).</summary>
        private static Dictionary<string, string> LinesToMap(IEnumerable<string> lines)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines ?? Enumerable.Empty<string>())
            {
                int sep = line?.IndexOf('=') ?? -1;
                if (sep <= 0) continue;
                map[line.Substring(0, sep).Trim()] = line.Substring(sep + 1).Trim();
            }
            return map;
        }

        /// <summary>Writes each map entry over the stored line of the same key (or adds it); other lines stay.</summary>
        private static void MergeSettingMap(Dictionary<string, string> map, Func<List<string>> getLines, Action<List<string>> setLines)
        {
            if (map == null || map.Count == 0) return;
            var lines = getLines() ?? new List<string>();
            lines.RemoveAll(l =>
            {
                int sep = l?.IndexOf('=') ?? -1;
                return sep > 0 && map.ContainsKey(l.Substring(0, sep).Trim());
            });
            lines.AddRange(map.Select(kv => kv.Key + "=" + kv.Value));
            setLines(lines);
        }

        private static bool IsCrosshairKey(string key)
            => CrosshairFileKeys.Any(k => key.StartsWith(k, StringComparison.OrdinalIgnoreCase));

        private static bool IsOverlayKey(string key)
            => key.StartsWith("Overlay", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Fps", StringComparison.OrdinalIgnoreCase);

        private static bool IsMachineKey(string key)
            => OverlayMachineKeys.Contains(key, StringComparer.OrdinalIgnoreCase);

        /// <summary>The overlay keys of a settings object (crosshair keys included); the monitor keys only with includeMachine.</summary>
        private static Dictionary<string, string> FilterOverlayMap(JObject settings, bool includeMachine)
            => CleanMap(settings, k => IsOverlayKey(k) && (includeMachine || !IsMachineKey(k)));

        /// <summary>A settings object reduced to allowed, non-secret keys with one-line text values.</summary>
        private static Dictionary<string, string> CleanMap(JObject settings, Func<string, bool> allowed)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (settings == null) return map;
            foreach (var p in settings.Properties())
            {
                var key = p.Name.Trim();
                if (key.Length == 0 || key.Contains('=') || IsSecretKey(key) || !allowed(key)) continue;
                if (p.Value.Type is JTokenType.Object or JTokenType.Array or JTokenType.Null) continue;
                var value = CleanValue(p.Value.Type == JTokenType.Boolean ? (p.Value.Value<bool>() ? "true" : "false") : p.Value.ToString());
                if (value != null) map[key] = value;
            }
            return map;
        }

        private static string CleanValue(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length > MaxValueLength || value.IndexOfAny(new[] { '\r', '\n' }) >= 0) return null;
            return value;
        }

        /// <summary>Puts the crosshair keys of the machine back exactly as captured and reloads the overlay.</summary>
        private static void RestoreCrosshairKeys(Dictionary<string, string> machine)
        {
            var lines = UserDataVault.GetSettingsLines();
            lines.RemoveAll(l =>
            {
                int sep = l?.IndexOf('=') ?? -1;
                return sep > 0 && IsCrosshairKey(l.Substring(0, sep).Trim());
            });
            lines.AddRange(machine.Select(kv => kv.Key + "=" + kv.Value));
            UserDataVault.SetSettingsLines(lines);
            if (Microsoft.UI.Xaml.Application.Current is App app) OverlayPrefs.Load(app);
        }

        private static JObject SettingsObject(Func<string, bool> allowed)
        {
            var obj = new JObject();
            foreach (var kv in LinesToMap(UserDataVault.GetSettingsLines()))
                if (allowed(kv.Key) && !IsSecretKey(kv.Key)) obj[kv.Key] = kv.Value;
            return obj;
        }

        private static Func<string, bool> OneOf(string[] keys) => k => keys.Contains(k, StringComparer.OrdinalIgnoreCase);

        private static List<string> ReadList(string key)
            => (ProDataVault.GetList(ProSettingsSnapshot.VaultKeys[key]) ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        private static List<string> CleanItems(IEnumerable<string> items)
            => (items ?? Enumerable.Empty<string>()).Select(i => (i ?? "").Trim())
                .Where(i => i.Length > 0 && i.Length <= 260 && i.IndexOfAny(new[] { ';', '\r', '\n' }) < 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        private static void WriteList(string key, IEnumerable<string> items, bool merge)
        {
            var list = merge ? ReadList(key) : new List<string>();
            foreach (var item in CleanItems(items))
                if (!list.Contains(item, StringComparer.OrdinalIgnoreCase)) list.Add(item);
            ProDataVault.SetList(ProSettingsSnapshot.VaultKeys[key], string.Join(";", list));
        }

        private static App CurrentApp => Microsoft.UI.Xaml.Application.Current as App;

        private static bool Unlocked(App app) => app != null && LicenseAccessGate.HasProCatalog(app);

        // ---- export -----------------------------------------------------------

        public static ExportDocument Build(IEnumerable<string> sections)
        {
            var wanted = NormalizeSections(sections);
            var payload = new JObject();
            foreach (var section in wanted)
            {
                var part = BuildSection(section);
                if (part != null) payload[section] = part;
            }
            var doc = new ExportDocument
            {
                Kind = Kind,
                Magic = Magic,
                Schema = Schema,
                App = "lanneren",
                Version = typeof(SettingsShareExport).Assembly.GetName().Version?.ToString() ?? "",
                ExportedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Sections = wanted,
                Payload = payload,
            };
            doc.Seal = ComputeSeal(doc.Sections, doc.Payload);
            return doc;
        }

        private static JObject BuildSection(string section)
        {
            switch (section)
            {
                case "basic": return new JObject { ["settings"] = SettingsObject(OneOf(BasicSettingKeys)) };
                case "app": return new JObject { ["settings"] = SettingsObject(OneOf(AppSettingKeys)) };
                case "look": return new JObject { ["settings"] = SettingsObject(OneOf(LookSettingKeys)) };
                case "overlay": return new JObject { ["settings"] = SettingsObject(k => IsOverlayKey(k) && !IsCrosshairKey(k) && !IsMachineKey(k)) };
                case "system":
                    var system = new JObject { ["settings"] = SettingsObject(OneOf(SystemSettingKeys)) };
                    if (SystemOptiVault.IsInitialized)
                    {
                        system["tweaks"] = SystemOptiVault.HasIntent;
                        system["desired"] = JObject.FromObject(SystemOptiVault.GetDesired());
                    }
                    return system;
                case "pro":
                    var lists = new JObject();
                    if (ProDataVault.IsInitialized)
                        foreach (var key in ProListKeys) lists[key] = new JArray(ReadList(key));
                    return new JObject
                    {
                        ["settings"] = SettingsObject(OneOf(ProSettingKeys)),
                        ["addon"] = SettingsObject(OneOf(ProAddonKeys)),
                        ["lists"] = lists,
                        ["profiles"] = ProDataVault.IsInitialized ? JArray.FromObject(ProDataVault.GetSettingsProfiles()) : new JArray(),
                    };
                case "crosshair":
                    var xh = new JObject { ["settings"] = SettingsObject(IsCrosshairKey) };
                    if (CurrentApp is App app && OverlayXhCode.TryExport(app, out var current)) xh["current"] = current;
                    var saved = new JArray();
                    foreach (var preset in OverlayXhPresetStore.All())
                        if (OverlayXhCode.TryExport(preset, out var code)) saved.Add(new JObject { ["name"] = preset.Name, ["code"] = code });
                    xh["saved"] = saved;
                    return xh;
                case "tray":
                    return new JObject { ["config"] = TrayDataVault.GetTrayConfigJson(), ["pins"] = TrayDataVault.GetCockpitTrayPinsJson() };
                case "zones":
                    return new JObject { ["json"] = ZoneSettings.ExportJson() };
                default: return null;
            }
        }

        public static string ToReadableJson(ExportDocument doc)
            => JsonConvert.SerializeObject(doc, Formatting.Indented, JsonSettings);

        // ---- import -----------------------------------------------------------

        /// <summary>
        /// Applies the chosen sections of a verified document. Paid sections without the Pro
        /// catalog are listed as locked and not touched. A section named in addNew keeps what is
        /// here and adds the file's entries (pro lists and profiles, crosshairs, zone layouts).
        /// </summary>
        public static ImportResult Import(string json, IEnumerable<string> sections, IEnumerable<string> addNew = null)
        {
            var result = new ImportResult();
            if (!TryParseAndVerify(json, out var doc, out var error)) { result.Error = error; return result; }
            var present = NormalizeSections(doc.Sections);
            var wanted = NormalizeSections(sections).Where(present.Contains).ToList();
            var adding = NormalizeSections(addNew);
            var app = CurrentApp;
            bool unlocked = Unlocked(app);
            string langBefore = UserDataVault.GetSettingValue("language") ?? "";

            foreach (var section in wanted)
            {
                if (ProSections.Contains(section) && !unlocked) { result.LockedSections.Add(section); continue; }
                if (doc.Payload[section] is not JObject part) continue;
                try
                {
                    ImportSection(app, section, part, adding.Contains(section), result);
                    result.AppliedSections.Add(section);
                }
                catch (Exception ex)
                {
                    result.Error ??= ex.Message;
                }
            }

            if (result.AppliedSections.Count > 0)
            {
                result.LanguageChanged = !string.Equals(langBefore, UserDataVault.GetSettingValue("language") ?? "", StringComparison.OrdinalIgnoreCase);
                app?.ReadSettings();
            }
            result.Ok = result.AppliedSections.Count > 0;
            if (!result.Ok && string.IsNullOrEmpty(result.Error))
                result.Error = result.LockedSections.Count > 0 ? "requires_pro" : "no_sections";
            return result;
        }

        private static void MergeIntoStore(Dictionary<string, string> map)
            => MergeSettingMap(map, () => UserDataVault.GetSettingsLines(), lines => UserDataVault.SetSettingsLines(lines));

        private static void ImportSection(App app, string section, JObject part, bool addAsNew, ImportResult result)
        {
            var settings = part["settings"] as JObject;
            switch (section)
            {
                case "basic": MergeIntoStore(CleanMap(settings, OneOf(BasicSettingKeys))); break;
                case "app": MergeIntoStore(CleanMap(settings, OneOf(AppSettingKeys))); break;
                case "look": MergeIntoStore(CleanMap(settings, OneOf(LookSettingKeys))); break;
                case "overlay":
                    MergeIntoStore(CleanMap(settings, k => IsOverlayKey(k) && !IsCrosshairKey(k) && !IsMachineKey(k)));
                    if (app != null) OverlayPrefs.Load(app);
                    break;
                case "system":
                    MergeIntoStore(CleanMap(settings, OneOf(SystemSettingKeys)));
                    // The saved system steps come along only when the sender kept them as intent.
                    if (part.Value<bool?>("tweaks") == true && part["desired"] is JObject desired && SystemOptiVault.IsInitialized)
                    {
                        var want = desired.ToObject<SystemOptiVault.SystemOptiDesired>();
                        if (want != null)
                        {
                            SystemOptiVault.SaveDesired(want, !SystemOptiVault.IsWatchdogPaused, SystemOptiHealService.ReadWindowsBuildId());
                            _ = Task.Run(SystemOptiHealService.TryHealOnStartup);
                        }
                    }
                    break;
                case "pro":
                    MergeIntoStore(CleanMap(settings, OneOf(ProSettingKeys)));
                    MergeIntoStore(CleanMap(part["addon"] as JObject, OneOf(ProAddonKeys)));
                    if (ProDataVault.IsInitialized)
                    {
                        if (part["lists"] is JObject lists)
                            foreach (var key in ProListKeys)
                                if (lists[key] is JArray items)
                                    WriteList(key, items.Select(t => t.Type == JTokenType.String ? t.Value<string>() : null), addAsNew);
                        if (part["profiles"] is JArray profiles)
                            result.ProfilesAdded = ImportProfiles(profiles, addAsNew);
                    }
                    break;
                case "crosshair":
                    ApplyCrosshairPayload(app, part, addAsNew, result);
                    break;
                case "tray":
                    if (part.Value<string>("config") is string config) TrayDataVault.SetTrayConfigJson(config);
                    if (part.Value<string>("pins") is string pins) TrayDataVault.SetCockpitTrayPinsJson(pins);
                    // The tray layout and the cockpit pins are read again from the store they were just written to.
                    Core.TrayConfigManager.InvalidateCache();
                    Core.CockpitTrayPinManager.ReconcileDefaultizedPins();
                    break;
                case "zones":
                    if (part.Value<string>("json") is string zones && !ZoneSettings.ImportJson(zones, addAsNew))
                        throw new InvalidOperationException("zones");
                    break;
            }
        }

        /// <summary>Replace: the file's profiles become the list. Add: profiles not here by id come in under a new id.</summary>
        private static int ImportProfiles(JArray profiles, bool addAsNew)
        {
            var incoming = new List<ProSettingsProfile>();
            foreach (var token in profiles.OfType<JObject>())
            {
                try
                {
                    var p = token.ToObject<ProSettingsProfile>();
                    if (p != null && !string.IsNullOrWhiteSpace(p.Id)) incoming.Add(p);
                }
                catch (JsonException) { }
            }
            if (!addAsNew)
            {
                ProDataVault.SetSettingsProfiles(incoming);
                return incoming.Count;
            }
            var mine = ProDataVault.GetSettingsProfiles();
            int added = 0;
            foreach (var p in incoming.Where(p => !p.IsDefault))
            {
                if (mine.Any(m => m.Id == p.Id)) p.Id = Guid.NewGuid().ToString("N");
                mine.Add(p);
                added++;
            }
            ProDataVault.SetSettingsProfiles(mine);
            return added;
        }

        // ---- friends: one setting, one list, a checklist ---------------------

        /// <summary>The section a store key is shared under, or null when it is not shareable.</summary>
        private static string SectionOfKey(string key)
        {
            if (BasicSettingKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) return SectionBasic;
            if (ProSettingKeys.Contains(key, StringComparer.OrdinalIgnoreCase) || ProAddonKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) return SectionPro;
            if (AppSettingKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) return SectionApp;
            if (LookSettingKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) return SectionLook;
            if (SystemSettingKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) return SectionSystem;
            if (IsCrosshairKey(key)) return SectionCrosshair;
            if (IsOverlayKey(key) && !IsMachineKey(key)) return SectionOverlay;
            return null;
        }

        /// <summary>
        /// Applies one shared setting ("section.group.Key" or the bare store key). False when the key
        /// is not shareable, is secret-shaped, belongs to a paid section without the Pro catalog, or
        /// the value is not one line of text.
        /// </summary>
        public static bool ApplyOne(string key, string value)
        {
            var name = FriendsDiff.ShortName((key ?? "").Trim());
            if (name.Length == 0 || IsSecretKey(name) || name.Contains('=')) return false;
            var section = SectionOfKey(name);
            if (section == null) return false;
            var app = CurrentApp;
            if (ProSections.Contains(section) && !Unlocked(app)) return false;
            var clean = CleanValue(value);
            if (clean == null) return false;
            if (TryParseSwitch(clean, out var on)) clean = on ? "true" : "false";
            UserDataVault.UpsertSettingValue(name, clean);
            app?.ReadSettings();
            return true;
        }

        /// <summary>Applies one shared Pro list (replace, or add to what is here with merge).</summary>
        public static bool ApplyList(string key, IEnumerable<string> items, bool merge)
        {
            var name = FriendsDiff.ShortName((key ?? "").Trim());
            var listKey = ProListKeys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (listKey == null || !ProDataVault.IsInitialized || !Unlocked(CurrentApp)) return false;
            WriteList(listKey, items, merge);
            return true;
        }

        public sealed class ChecklistResult
        {
            public int Applied { get; set; }
            public List<string> Skipped { get; } = new List<string>();
        }

        /// <summary>
        /// A friends' checklist: a JSON object of key → value (text, switch, number) or key → list
        /// of items. Each entry goes through ApplyOne / ApplyList (replace); keys that cannot be
        /// applied are listed as skipped. Runs on the calling thread (ApplyOne reloads the app's
        /// settings, which belongs to the UI thread).
        /// </summary>
        public static Task<ChecklistResult> ApplyAsync(string json)
        {
            var result = new ChecklistResult();
            JObject root;
            try { root = JsonConvert.DeserializeObject<JObject>(json ?? "", JsonSettings); }
            catch (JsonException) { return Task.FromResult(result); }
            if (root == null) return Task.FromResult(result);
            foreach (var p in root.Properties())
            {
                bool ok = p.Value is JArray arr
                    ? ApplyList(p.Name, arr.Select(t => t.Type == JTokenType.String ? t.Value<string>() : null), false)
                    : p.Value.Type is not (JTokenType.Object or JTokenType.Null)
                        && ApplyOne(p.Name, p.Value.Type == JTokenType.Boolean ? (p.Value.Value<bool>() ? "true" : "false") : p.Value.ToString());
                if (ok) result.Applied++;
                else result.Skipped.Add(p.Name);
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// Settings reset: the Basic, app and look lines leave the store (the language stays), so
        /// their defaults apply at the next start.
        /// </summary>
        public static void ResetBasicAppLook()
        {
            var drop = BasicSettingKeys.Concat(AppSettingKeys.Where(k => k != "language")).Concat(LookSettingKeys)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var lines = UserDataVault.GetSettingsLines();
            lines.RemoveAll(l =>
            {
                int sep = l?.IndexOf('=') ?? -1;
                return sep > 0 && drop.Contains(l.Substring(0, sep).Trim());
            });
            UserDataVault.SetSettingsLines(lines);
        }
    }
}
