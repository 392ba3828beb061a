/*
 * Loads and saves a tree of tray groups, shortcuts and delays as JSON held by TrayDataVault, and
 * keeps a deep copy of the last saved tree in memory. Save writes a tagged lean JSON form that
 * stores default values as nulls, caches a clone and raises TreeChanged. Load returns a clone of
 * that cache when there is one; otherwise it parses the vault's JSON. Deserialize reads either the
 * tagged lean object through private DTO classes or an untagged form directly into ITrayItem. Load
 * and CloneTree then re-link each item to the collection that holds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Models;
using lanneren.Engine.Management;

namespace lanneren.Core
{
    /// <summary>
    /// Persistence layer for the Layered Hotbar trees.
    /// All save/load operations delegate to TrayDataVault.
    /// </summary>
    public static class TrayConfigManager
    {
        /// <summary>
        /// Written as the Format tag by SerializeLean. Deserialize takes the DTO path for any tag
        /// value of 2 or more.
        /// </summary>
        public const int CurrentFormat = 2;

        /// <summary>
        /// Raised with a null sender after every successful Save and after every InvalidateCache.
        /// </summary>
        public static event EventHandler? TreeChanged;

        /// <summary>
        /// Guards every read and write of _cache, which Load, Save and InvalidateCache may reach
        /// from different threads.
        /// </summary>
        private static readonly object CacheSync = new();
        /// <summary>
        /// A private clone of the last saved tree, or null when nothing is cached. Callers never
        /// get this instance; Load hands out clones of it. Only Save fills it; Load never does.
        /// </summary>
        private static ObservableCollection<ITrayItem>? _cache;

        // Serialize settings do NOT ignore null - we use explicit null members for the lean format
        private static JsonSerializerSettings LeanJsonSettings() => new()
        {
            TypeNameHandling = TypeNameHandling.None,
            Formatting = Newtonsoft.Json.Formatting.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Used only by the fallback path in Deserialize, for JSON that is an array or lacks a
        /// format tag of 2 or more.
        /// </summary>
        private static JsonSerializerSettings LegacyJsonSettings() => new()
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Sets ParentCollection to the collection that directly holds the item, then recurses so
        /// each descendant points at its own group's Children. Placement bindings are refreshed
        /// once the parent is set. ToList iterates a snapshot, so a change to Children during the
        /// recursion cannot break the loop.
        /// </summary>
        private static void SetParentReferences(ITrayItem item, ObservableCollection<ITrayItem> parent)
        {
            item.ParentCollection = parent;

            if (item is TrayGroup group)
            {
                group.RefreshWindowPlacementBindings();
                foreach (var child in group.Children.ToList())
                    SetParentReferences(child, group.Children);
            }
            else if (item is TrayShortcut shortcut)
            {
                shortcut.RefreshWindowPlacementBindings();
            }
        }

        public static ObservableCollection<ITrayItem> Load()
        {
            // When the vault is not ready, an empty tree is returned and the cache is left
            // untouched.
            if (!TrayDataVault.IsInitialized)
                return new ObservableCollection<ITrayItem>();

            lock (CacheSync)
            {
                // A clone is returned so that callers can edit the tree without altering the
                // cached copy.
                if (_cache is not null)
                    return CloneTree(_cache);
            }

            // Returns TrayDataVault content only.
            var json = TrayDataVault.GetTrayConfigJson();
            // Without this check, empty text would reach JObject.Parse in Deserialize, which
            // throws on empty input.
            if (string.IsNullOrWhiteSpace(json))
                return new ObservableCollection<ITrayItem>();

            // Deserialize leaves ParentCollection unset, so the top-level items are linked to the
            // new root collection here, and their children recursively.
            var tree = Deserialize(json);
            foreach (var item in tree)
                SetParentReferences(item, tree);
            return tree;
        }

        public static void Save(ObservableCollection<ITrayItem> tree)
        {
            // Nothing happens when the vault is not ready: no write, no cache update and no event.
            if (!TrayDataVault.IsInitialized)
                return;

            // TrayDataVault is the only store.
            TrayDataVault.SetTrayConfigJson(SerializeLean(tree));
            // The cache is set only after the vault write returns. If SetTrayConfigJson throws,
            // the old cache stays and no event fires. Storing a clone keeps the caller's later
            // edits out of the cache.
            lock (CacheSync)
            {
                _cache = CloneTree(tree);
            }
            TreeChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Invalidates the in-memory cache.
        /// </summary>
        public static void InvalidateCache()
        {
            // The event fires even when the cache was already null.
            lock (CacheSync)
                _cache = null;
            TreeChanged?.Invoke(null, EventArgs.Empty);
        }

        public static ObservableCollection<ITrayItem> Deserialize(string json)
        {
            // Only leading whitespace is skipped to choose a path. For example, "  [ {...} ]" goes
            // straight to the fallback deserializer, while "{...}" is parsed as an object first.
            var trimmed = json.TrimStart();

            if (!trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                var jObj = JObject.Parse(json);
                // SerializeLean writes the tag as "Format", so it is matched in any case.
                var format = jObj.GetValue("format", StringComparison.OrdinalIgnoreCase)?.Value<int?>();
                // A missing tag gives null, and a null comparison is false. So an object with no
                // tag, or with format 1, falls through to the fallback deserializer with the full
                // original text.
                if (format >= 2)
                {
                    var dtoFile = jObj.ToObject<TrayConfigFile>(JsonSerializer.Create(LeanJsonSettings()));
                    // An "Items": null member in the JSON can leave Items null despite its
                    // initializer, so it is checked here.
                    return dtoFile?.Items is null
                        ? new ObservableCollection<ITrayItem>()
                        : FromDtoList(dtoFile.Items);
                }
            }

            // A JSON null literal deserializes to null, which becomes an empty tree.
            return JsonConvert.DeserializeObject<ObservableCollection<ITrayItem>>(json, LegacyJsonSettings())
                   ?? new ObservableCollection<ITrayItem>();
        }

        public static string SerializeLean(ObservableCollection<ITrayItem> tree)
        {
            // The wrapper carries the version tag, so later reads pick the DTO path. Children are
            // converted recursively through ToDtoList.
            var file = new TrayConfigFile
            {
                Format = CurrentFormat,
                Items = ToDtoList(tree)
            };
            return JsonConvert.SerializeObject(file, LeanJsonSettings());
        }

        // ── Conversion: lean DTO <-> ITrayItem ────────────────────────────────────

        private static List<TrayNodeDto> ToDtoList(IEnumerable<ITrayItem> tree)
        {
            var list = new List<TrayNodeDto>();
            foreach (var item in tree)
                list.Add(ToDto(item));
            return list;
        }

        /// <summary>
        /// Values equal to their reading defaults are written as null, and FromDto maps them back.
        /// For example, a group with FavoritesAndCommands gets MenuBehavior null, and a shortcut
        /// with RunAsAdmin false gets null. UrlBrowserMode is stored as 1 for App and as null for
        /// every other mode.
        /// </summary>
        private static TrayNodeDto ToDto(ITrayItem item)
        {
            if (item is TrayGroup g)
                return new TrayNodeDto
                {
                    Kind = "group",
                    Id = g.Id,
                    Name = g.Name,
                    IconPath = g.IconPath,
                    MenuBehavior = g.MenuBehavior == TrayGroupMenuBehavior.FavoritesAndCommands ? null : (int)g.MenuBehavior,
                    LaunchDelayMs = g.LaunchDelayMs,
                    Children = ToDtoList(g.Children)
                };

            if (item is TrayShortcut s)
                return new TrayNodeDto
                {
                    Kind = "shortcut",
                    Id = s.Id,
                    Name = s.Name,
                    Command = s.Command,
                    Arguments = string.IsNullOrEmpty(s.Arguments) ? null : s.Arguments,
                    SourceType = string.IsNullOrEmpty(s.SourceType) ? null : s.SourceType,
                    RunAsAdmin = s.RunAsAdmin ? true : null,
                    UrlBrowserMode = s.UrlBrowserMode == TrayUrlBrowserMode.App ? 1 : null,
                    UrlBrowserExecutable = string.IsNullOrEmpty(s.UrlBrowserExecutable) ? null : s.UrlBrowserExecutable,
                    WindowPlacement = ToPlacementDto(s.WindowPlacement),
                    IconPath = s.IconPath
                };

            if (item is TrayDelay d)
                return new TrayNodeDto { Kind = "delay", Id = d.Id, Name = d.Name, DelayMs = d.DelayMs };

            // Any other ITrayItem type keeps only its kind. On reading, "unknown" falls to the
            // default arm in FromDto and comes back as a shortcut with an empty name and command.
            return new TrayNodeDto { Kind = "unknown", Id = null, Name = null };
        }

        private static ObservableCollection<ITrayItem> FromDtoList(IEnumerable<TrayNodeDto> items)
        {
            var list = new ObservableCollection<ITrayItem>();
            foreach (var dto in items)
                list.Add(FromDto(dto));
            return list;
        }

        private static ITrayItem FromDto(TrayNodeDto d)
        {
            // Kind is trimmed and lowercased, so " Group" matches "group". Anything else,
            // including "shortcut", "unknown" or a null Kind, builds a shortcut. A delay without
            // DelayMs gets 1000 ms.
            ITrayItem item = d.Kind?.Trim().ToLowerInvariant() switch
            {
                "group" => CreateGroup(d),
                "delay" => new TrayDelay { Name = d.Name ?? string.Empty, DelayMs = d.DelayMs ?? 1000 },
                _ => CreateShortcut(d)
            };

            // A persisted id is applied only when it is non-blank and the item derives from
            // TrayItemBase.
            if (!string.IsNullOrWhiteSpace(d.Id) && item is TrayItemBase itemBase)
                itemBase.AssignPersistedId(d.Id);

            // IconPath is applied for every kind. ToDto never writes one for delays, so a delay
            // keeps its default icon path.
            if (d.IconPath is not null)
                item.IconPath = d.IconPath;

            return item;
        }

        private static TrayGroup CreateGroup(TrayNodeDto d)
        {
            var group = new TrayGroup
            {
                Name = d.Name ?? string.Empty,
                MenuBehavior = d.MenuBehavior.HasValue ? (TrayGroupMenuBehavior)d.MenuBehavior.Value : TrayGroupMenuBehavior.FavoritesAndCommands,
                LaunchDelayMs = d.LaunchDelayMs ?? 0
            };

            // Children are converted recursively but not linked to their parent here. Load does
            // that afterwards through SetParentReferences.
            if (d.Children is { } children)
            {
                foreach (var child in FromDtoList(children))
                    group.Children.Add(child);
            }

            return group;
        }

        /// <summary>
        /// A null SourceType becomes "app". Because ToDto writes an empty SourceType as null, an
        /// empty value reads back as "app". Any UrlBrowserMode other than 1 reads back as Browser.
        /// </summary>
        private static TrayShortcut CreateShortcut(TrayNodeDto d) => new()
        {
            Name = d.Name ?? string.Empty,
            Command = d.Command ?? string.Empty,
            Arguments = d.Arguments ?? string.Empty,
            SourceType = d.SourceType ?? "app",
            RunAsAdmin = d.RunAsAdmin == true,
            UrlBrowserMode = d.UrlBrowserMode == 1 ? TrayUrlBrowserMode.App : TrayUrlBrowserMode.Browser,
            UrlBrowserExecutable = d.UrlBrowserExecutable ?? string.Empty,
            WindowPlacement = FromPlacementDto(d.WindowPlacement)
        };

        // ── Placement DTO conversion ──────────────────────────────────────────────

        private static TrayPlacementDto? ToPlacementDto(TrayGroupWindowPlacement p)
        {
            // A disabled placement is not written at all, so its zone, monitor and delay values
            // are dropped. On reading, FromPlacementDto returns a fresh default placement instead.
            if (p is null || !p.Enabled) return null;
            return new TrayPlacementDto
            {
                Enabled = p.Enabled ? true : null,
                MonitorIndex = p.MonitorIndex != 0 ? p.MonitorIndex : null,
                UseAppDefaultSize = p.UseAppDefaultSize ? true : null,
                UseCustomZone = p.UseCustomZone ? true : null,
                ZoneX = p.ZoneX != 0 ? p.ZoneX : null,
                ZoneY = p.ZoneY != 0 ? p.ZoneY : null,
                ZoneWidth = p.ZoneWidth != 0 ? p.ZoneWidth : null,
                ZoneHeight = p.ZoneHeight != 0 ? p.ZoneHeight : null,
                PlacementDelayMs = p.PlacementDelayMs != 0 ? p.PlacementDelayMs : null,
                ExcludeTaskbar = p.ExcludeTaskbar ? true : null
            };
        }

        private static TrayGroupWindowPlacement FromPlacementDto(TrayPlacementDto? d)
        {
            // A missing placement yields a new default instance, never null.
            if (d is null) return new TrayGroupWindowPlacement();
            return new TrayGroupWindowPlacement
            {
                Enabled = d.Enabled == true,
                MonitorIndex = d.MonitorIndex ?? 0,
                UseAppDefaultSize = d.UseAppDefaultSize == true,
                UseCustomZone = d.UseCustomZone == true,
                ZoneX = d.ZoneX ?? 0,
                ZoneY = d.ZoneY ?? 0,
                ZoneWidth = d.ZoneWidth ?? 0,
                ZoneHeight = d.ZoneHeight ?? 0,
                PlacementDelayMs = d.PlacementDelayMs ?? 0,
                ExcludeTaskbar = d.ExcludeTaskbar == true
            };
        }

        // ── Cloning ───────────────────────────────────────────────────────────────

        public static ObservableCollection<ITrayItem> CloneTree(ObservableCollection<ITrayItem> tree)
        {
            // Each top-level copy is linked to the new collection, and SetParentReferences
            // recurses into group children that CloneGroup left unlinked.
            var clone = new ObservableCollection<ITrayItem>();
            foreach (var item in tree)
            {
                var copy = CloneItem(item);
                clone.Add(copy);
                SetParentReferences(copy, clone);
            }
            return clone;
        }

        /// <summary>
        /// Types outside these three arms are not copied. The same instance goes into the clone, so
        /// it is shared between the two trees.
        /// </summary>
        private static ITrayItem CloneItem(ITrayItem item) => item switch
        {
            TrayShortcut s => CloneShortcut(s),
            TrayDelay d => CloneDelay(d),
            TrayGroup g => CloneGroup(g),
            _ => item
        };

        private static TrayShortcut CloneShortcut(TrayShortcut source)
        {
            // The placement is copied through Clone(), and a null source placement becomes a new
            // default.
            var clone = new TrayShortcut
            {
                Name = source.Name,
                IconPath = source.IconPath,
                Command = source.Command,
                Arguments = source.Arguments,
                SourceType = source.SourceType,
                RunAsAdmin = source.RunAsAdmin,
                UrlBrowserMode = source.UrlBrowserMode,
                UrlBrowserExecutable = source.UrlBrowserExecutable,
                WindowPlacement = source.WindowPlacement?.Clone() ?? new TrayGroupWindowPlacement()
            };
            // The source id is kept, so a cached clone and the saved tree have matching ids.
            clone.AssignPersistedId(source.Id);
            return clone;
        }

        private static TrayDelay CloneDelay(TrayDelay source)
        {
            var clone = new TrayDelay
            {
                Name = source.Name,
                DelayMs = source.DelayMs
            };
            clone.AssignPersistedId(source.Id);
            return clone;
        }

        private static TrayGroup CloneGroup(TrayGroup source)
        {
            var clone = new TrayGroup
            {
                Name = source.Name,
                IconPath = source.IconPath,
                MenuBehavior = source.MenuBehavior,
                LaunchDelayMs = source.LaunchDelayMs
            };
            clone.AssignPersistedId(source.Id);
            // Children are cloned recursively. CloneTree sets their parent collections afterwards.
            foreach (var child in source.Children)
                clone.Children.Add(CloneItem(child));
            return clone;
        }

        /// <summary>Lean DTO — no type discriminator, minimal property names/values on disk.</summary>
        private sealed class TrayNodeDto
        {
            /// <summary>
            /// ToDto writes "group", "shortcut", "delay" or "unknown" here. FromDto matches it
            /// without regard to case or surrounding spaces.
            /// </summary>
            public string? Kind { get; set; }
            public string? Id { get; set; }
            public string? Name { get; set; }
            public string? Command { get; set; }
            public string? Arguments { get; set; }
            public string? SourceType { get; set; }
            public string? IconPath { get; set; }
            public bool? RunAsAdmin { get; set; }
            /// <summary>
            /// The integer value of TrayGroupMenuBehavior, or null for FavoritesAndCommands.
            /// </summary>
            public int? MenuBehavior { get; set; }
            /// <summary>
            /// Delay items only. A null value reads back as 1000 ms.
            /// </summary>
            public int? DelayMs { get; set; }
            public string? UrlBrowserExecutable { get; set; }
            public int? UrlBrowserMode { get; set; } // 0=Browser (default), 1=App
            public TrayPlacementDto? WindowPlacement { get; set; }
            /// <summary>
            /// Group items only. A null value reads back as 0.
            /// </summary>
            public int? LaunchDelayMs { get; set; }
            /// <summary>
            /// Group items only. It holds nested nodes of any kind.
            /// </summary>
            public List<TrayNodeDto>? Children { get; set; }
        }

        /// <summary>Lean placement DTO — defaults omitted.</summary>
        private sealed class TrayPlacementDto
        {
            public bool? Enabled { get; set; }
            public int? MonitorIndex { get; set; }
            public bool? UseAppDefaultSize { get; set; }
            public bool? UseCustomZone { get; set; }
            public int? ZoneX { get; set; }
            public int? ZoneY { get; set; }
            public int? ZoneWidth { get; set; }
            public int? ZoneHeight { get; set; }
            public int? PlacementDelayMs { get; set; }
            public bool? ExcludeTaskbar { get; set; }
        }

        /// <summary>Wrapper for lean format with version tag.</summary>
        private sealed class TrayConfigFile
        {
            /// <summary>
            /// CurrentFormat when written. A value below 2 sends reading to the fallback path.
            /// </summary>
            public int Format { get; set; }
            /// <summary>
            /// The top-level nodes in order. Deserialize treats a null here as an empty tree.
            /// </summary>
            public List<TrayNodeDto> Items { get; set; } = new();
        }
    }
}
