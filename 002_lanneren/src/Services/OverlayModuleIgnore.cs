/*
 * Keeps per-game overrides for overlay modules: a switched-off list, a forced-on list and a set of
 * remembered game names, each stored as one setting string in UserDataVault. Each public method
 * normalizes the game and module, takes Gate, works on lazily loaded caches, saves any list that
 * changed, and then raises Changed outside the lock. OnFor decides a module by checking forced-on
 * first, then switched-off, then the global switch. Blocks and Live apply the same lookups to the
 * game whose process the overlay is tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanneren.Engine.Management;
namespace lanneren.Services;
internal static class OverlayModuleIgnore
{
    /// <summary>
    /// Only these module ids are accepted. NormModule turns any other id into an empty string, so
    /// unknown modules are ignored as input and dropped when stored lists are parsed.
    /// </summary>
    public static readonly string[] Ids = ["fps", "oc", "xh", "seek", "mixer", "music", "input", "thermal", "pins", "sens", "mpro", "friends", "pad", "prostatus", "web"];
    private const string Key = "OverlayModGameOff";
    private const string OnKey = "OverlayModGameOn";
    private const string NamesKey = "OverlayModGameNames";
    /// <summary>
    /// Guards the three caches and every read-modify-save sequence. Changed is always invoked after
    /// the lock has been released.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// These stay null until first loaded. Game keys are compared ignoring case, and module ids are
    /// compared ordinally because NormModule has already lowercased them.
    /// </summary>
    private static Dictionary<string, HashSet<string>>? _map, _on;
    private static HashSet<string>? _names;
    public static event Action? Changed;
    public static bool Blocks(string module)
    {
        // True only when a game is detected and its off list contains the module. Unlike Live,
        // this does not consult the forced-on list.
        return CurrentGame() is { Length: > 0 } g && Has(g, module);
    }

    public static bool Has(string game, string module)
    {
        var g = FpsDetectList.Normalize(game);
        var m = NormModule(module);
        if (g.Length == 0 || m.Length == 0) return false;
        lock (Gate) return Map().TryGetValue(g, out var s) && s.Contains(m);
    }

    public static void Set(string game, string module, bool off)
    {
        var g = FpsDetectList.Normalize(game);
        var m = NormModule(module);
        if (g.Length == 0 || m.Length == 0) return;
        var write = false;
        lock (Gate)
        {
            var map = Map();
            if (!map.TryGetValue(g, out var s))
            {
                // Turning a module back on for a game with no off entry changes nothing, so no
                // empty set is created or saved.
                if (!off) return;
                s = new HashSet<string>(StringComparer.Ordinal);
                map[g] = s;
            }
            // Add and Remove report whether the set changed, so repeating the same call writes
            // nothing and raises no event.
            write = off ? s.Add(m) : s.Remove(m);
            // Empty sets are dropped so that a game with no switched-off modules leaves the off
            // map.
            if (s.Count == 0) map.Remove(g);
            // Switching a module off also clears its forced-on entry, so the two lists never
            // disagree. Switching it on leaves the forced-on list untouched.
            if (off) write |= Assign(OnMap(), g, m, false);
            if (write) { Save(map); SaveOn(); }
        }
        if (write)
            Changed?.Invoke();
    }

    // Game executables we remember, so a game that is being edited but keeps every module on still
    // appears in the picker — otherwise it only exists in map/onMap once something is stored for it
    // and vanishes the moment you re-enable everything.
    public static IReadOnlyList<string> Profiles()
    {
        lock (Gate)
        {
            // Names compare ignoring case, so the same exe in different casing appears only once.
            var all = new HashSet<string>(Names(), StringComparer.OrdinalIgnoreCase);
            foreach (var k in Map().Keys) all.Add(k);
            foreach (var k in OnMap().Keys) all.Add(k);
            return all.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public static void Remember(string game)
    {
        var g = FpsDetectList.Normalize(game);
        if (g.Length == 0) return;
        bool added;
        // Only a newly added name is saved and announced.
        lock (Gate) { added = Names().Add(g); if (added) SaveNames(); }
        if (added) Changed?.Invoke();
    }

    /// Whether an overlay module should be switched on for the given game: your per-game "forced on"
    /// list, then your per-game "forced off" list, then the global switch.
    public static bool OnFor(string game, string module, bool globalOn)
    {
        var g = FpsDetectList.Normalize(game);
        var m = NormModule(module);
        if (g.Length == 0 || m.Length == 0) return globalOn;
        lock (Gate)
        {
            // Forced-on wins over switched-off. With globalOn false, a forced-on "fps" returns
            // true even if "fps" is also in the off list.
            if (OnMap().TryGetValue(g, out var a) && a.Contains(m)) return true;
            if (Map().TryGetValue(g, out var b) && b.Contains(m)) return false;
            return globalOn;
        }
    }
    public static bool Live(string module, bool globalOn)
    {
        return OnFor(CurrentGame(), module, globalOn);
    }
    /// Whether `game` overrides `module` at all, in either direction.
    public static bool Overrides(string game, string module)
    {
        var g = FpsDetectList.Normalize(game);
        var m = NormModule(module);
        if (g.Length == 0 || m.Length == 0) return false;
        lock (Gate) return (Map().TryGetValue(g, out var a) && a.Contains(m)) | (OnMap().TryGetValue(g, out var b) && b.Contains(m));
    }

    /// Make `module` be on/off for `game`, no matter what the global switch is.
    public static void SetListed(string game, string module, bool wantOn, bool globalOn)
    {
        var g = FpsDetectList.Normalize(game);
        var m = NormModule(module);
        if (g.Length == 0 || m.Length == 0) return;
        bool write;
        lock (Gate)
        {
            // The game is remembered even when no override ends up stored, so it stays listed in
            // Profiles.
            write = Names().Add(g);
            // Only a deviation from the global switch is stored. wantOn true with globalOn true
            // removes both entries, so the game follows the global switch. wantOn false with
            // globalOn true adds an off entry. wantOn true with globalOn false adds a forced-on
            // entry.
            var offEntry = !wantOn && globalOn;
            var onEntry = wantOn && !globalOn;
            write |= Assign(Map(), g, m, offEntry);
            write |= Assign(OnMap(), g, m, onEntry);
            // All three lists are saved together whenever any one of them changed.
            if (write) { Save(Map()); SaveOn(); SaveNames(); }
        }
        if (write)
            Changed?.Invoke();
    }

    /// Wipe one game out of all three lists.
    public static void Clear(string game)
    {
        var g = FpsDetectList.Normalize(game);
        if (g.Length == 0) return;
        bool write;
        // Every Remove runs whatever the earlier results were, and a single save covers all three
        // lists.
        lock (Gate) { write = Map().Remove(g); write |= OnMap().Remove(g); write |= Names().Remove(g); if (write) { Save(Map()); SaveOn(); SaveNames(); } }
        if (write) Changed?.Invoke();
    }
    public static string CurrentGame()
    {
        var pid = OverlayHudService.GamePid();
        // Process ids of 4 or less give an empty name, which Blocks treats as no game running.
        return pid > 4 ? FpsDetectList.Normalize(FpsGameProbe.TrySnapshotExeName(pid)) : "";
    }
    private static string NormModule(string module)
    {
        // For example, " FPS " becomes "fps", while "abc" or null becomes an empty string.
        var m = (module ?? "").Trim().ToLowerInvariant();
        return Ids.Contains(m) ? m : "";
    }
    // game -> modules switched off while it runs. Storage is "exe=mod+mod,exe=mod".
    private static Dictionary<string, HashSet<string>> Map() => _map ?? (UserDataVault.IsInitialized ? _map = Load() : Load());
    private static Dictionary<string, HashSet<string>> Load()
    {
        var d = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // A read failure or an uninitialized vault is treated as an empty setting.
        string raw; try { raw = UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(Key) ?? "" : ""; }
        catch { raw = ""; }
        // Example: "a.exe=fps+bogus,=oc,b.exe" keeps the normalized a.exe with {fps}. It skips
        // "=oc" because the '=' is at index 0, and skips "b.exe" because it has no '='. A game
        // that appears again later replaces the earlier set.
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var cut = part.IndexOf('=');
            if (cut <= 0) continue;
            var game = FpsDetectList.Normalize(part[..cut]);
            if (game.Length == 0) continue;
            var mods = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in part[(cut + 1)..].Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            { var id = NormModule(m); if (id.Length > 0) mods.Add(id); }
            // Games left with no known modules are dropped.
            if (mods.Count > 0) d[game] = mods;
        }
        return d;
    }
    private static void Save(Dictionary<string, HashSet<string>> map)
    {
        var parts = new List<string>();
        // Games and modules are sorted so the same contents always produce the same string. Write
        // failures are swallowed, and the cache keeps the change.
        foreach (var kv in map.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            if (kv.Value.Count > 0) parts.Add(kv.Key + "=" + string.Join("+", kv.Value.OrderBy(x => x, StringComparer.Ordinal)));
        try { UserDataVault.UpsertSettingValue(Key, string.Join(",", parts)); } catch { }
    }

    // game -> modules to force ON while that game runs.
    private static Dictionary<string, HashSet<string>> OnMap() => _on ?? (UserDataVault.IsInitialized ? _on = LoadKey(OnKey) : LoadKey(OnKey));
    private static HashSet<string> Names()
    {
        if (_names != null) return _names;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The empty set is cached before parsing, and only when the vault is initialized, so later
        // Adds on it are persisted by SaveNames.
        if (UserDataVault.IsInitialized) _names = names;
        string raw; try { raw = UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(NamesKey) ?? "" : ""; }
        catch { raw = ""; }
        foreach (var n in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        { var g = FpsDetectList.Normalize(n); if (g.Length > 0) names.Add(g); }
        return names;
    }
    private static Dictionary<string, HashSet<string>> LoadKey(string key)
    {
        var d = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        string raw; try { raw = UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
        catch { raw = ""; }
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var cut = part.IndexOf('=');
            if (cut <= 0) continue;
            var game = FpsDetectList.Normalize(part[..cut]);
            if (game.Length == 0) continue;
            var mods = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in part[(cut + 1)..].Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            { var id = NormModule(m); if (id.Length > 0) mods.Add(id); }
            if (mods.Count > 0) d[game] = mods;
        }
        return d;
    }
    private static bool Assign(Dictionary<string, HashSet<string>> map, string game, string module, bool present)
    {
        map.TryGetValue(game, out var s);
        var had = s != null && s.Contains(module);
        if (present == had) return false;
        if (!present) { s!.Remove(module); if (s.Count == 0) map.Remove(game); return true; }
        s ??= new HashSet<string>(StringComparer.Ordinal);
        s.Add(module); map[game] = s; return true;
    }
    private static void SaveOn() => SaveMap(OnKey, OnMap());
    /// <summary>
    /// Names are written comma-joined in case-insensitive order, and errors are ignored.
    /// </summary>
    private static void SaveNames() { try { UserDataVault.UpsertSettingValue(NamesKey, string.Join(",", Names().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))); } catch { } }
    private static void SaveMap(string key, Dictionary<string, HashSet<string>> map)
    {
        var parts = new List<string>();
        foreach (var kv in map.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            if (kv.Value.Count > 0) parts.Add(kv.Key + "=" + string.Join("+", kv.Value.OrderBy(x => x, StringComparer.Ordinal)));
        try { UserDataVault.UpsertSettingValue(key, string.Join(",", parts)); } catch { }
    }
}
