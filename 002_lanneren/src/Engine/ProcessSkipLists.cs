/*
 * Holds fixed lowercase process-name lists grouped by how the engine treats them (core,
 * GPU-adjacent, launcher, anti-cheat, user tools), plus a cache field for a combined skip set that
 * stays null until something assigns it. The rest is one-line wrappers around string, HashSet and
 * enumerator calls. They are grouped by the check that uses them (trimming, set building, copying,
 * protection, voice chat, kill checks, normalization) and forward to NormalizeName, AddNames,
 * NewNameSet, CoreSkip, IsNeverSuspend and NameEqualsAny. Names repeat across lists, such as
 * "discord" in both the core and user-tool lists, so any set merged from several lists must absorb
 * duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace lanneren.Engine;

/// <summary>
/// Named skip-lists used by many engine systems to avoid touching wrong processes.
/// Values are lowercase without file extension for easy comparison.
/// </summary>
public static partial class ProcessSkipLists
{
    // ══════════════════════════════════════════════════════════
    // CORE PROCESSES — never modify these under any circumstance
    // ══════════════════════════════════════════════════════════
    static readonly string[] _coreProcesses =
    {
        "discord", "discordcanary", "discordptb", "spotify",
        "chrome", "msedge", "firefox", "steam", "steamwebhelper",
        "nvidia", "nvcontainer", "nvdisplay", "nvidiaapp",
        "obs64", "obs32", "streamlabs", "vlcmediaplayer",
        "teamsredemption", "teams", "slack", "zoom",
        "epicgameslauncher", "riotclient", "vgclient",
        "system", "idle", "registry", "smss", "csrss", "wininit",
        "services", "lsass", "svchost", "dwm", "explorer",
        "fontdrvhost", "sihost", "ctfmon", "runtimebroker",
    };

    // ══════════════════════════════════════════════════════════
    // GPU-ADJACENT BACKGROUND — NVIDIA/AMD overlay + capture services.
    // NEVER kill these — anti-cheat flags unexpected GPU process disconnects.
    // ══════════════════════════════════════════════════════════
    static readonly string[] _gpuAdjacent =
    {
        "nvcontainer", "nvdisplay.container", "nvdisplay", "nvsphelper64",
        "nvoawrappercache", "nvoawrapper", "nvsphelper", "amdow",
        "nvbackend", "nvtelemetrycontainer",
    };

    // ══════════════════════════════════════════════════════════
    // LAUNCHER AS BACKGROUND — we never KILL these, but we SKIP them
    // when demoting/moving, so the launcher stays responsive while the
    // game it spawned is the target.
    // ══════════════════════════════════════════════════════════
    static readonly string[] _launchers =
    {
        "epicgameslauncher", "riotclient", "battlenet", "bethesdanet",
        "playnite", "ea", "eadesktop", "origin",
        "ubisoftconnect", "upc", "uplay",
    };

    // ══════════════════════════════════════════════════════════
    // ANTI-CHEAT — NEVER kill, throttle, or interact with these
    // ══════════════════════════════════════════════════════════
    static readonly string[] _antiCheat =
    {
        "vgc", "vgtray", "vguard",          // Riot Valorant
        "eac", "easyanticheat", "eosanticheat", // Easy AntiCheat
        "battleye", "beclient",             // BattlEye
        "mhyprot2", "genshinimpact",        // miHoYo
        "ace-base64", "ace-reload64",       // Tencent ACE
        "naprotect", "naprotectupdatesvc",  // NexonPlayer
        "wallpaperengineservice",
        "pubg", "pubgteamsdevice", "neoxservice",
    };

    // Cached set built from the system, anti-cheat and input lists.
    static HashSet<string> _coreSkip;

    /// <summary>
    /// Several entries are short stems such as "obs", "vlc" or "corsair", which equal no full name
    /// like "obs64" under an exact comparison.
    /// </summary>
    static readonly string[] _userTools =
    {
        "discord", "spotify", "chrome", "msedge", "firefox",
        "nvidia", "obs", "vlc", "steam", "speedfan",
        "cpu-z", "gpu-z", "hwinfo64", "hwmonitor",
        "corsair", "razer", "logitech", "lghub",
        "msiafterburner", "rtivans", "rtcore64",
    };

    // ──────────────── list accessors ────────────────

    static string[] GetCoreProcesses() => _coreProcesses;

    /// <summary>
    /// Each accessor returns the backing array itself, not a copy; readonly only fixes the field
    /// reference, so writing into the returned array changes it for every later reader.
    /// </summary>
    static string[] GetGpuAdjacent() => _gpuAdjacent;

    static string[] GetLaunchers() => _launchers;

    static string[] GetAntiCheat() => _antiCheat;

    static string[] GetUserTools() => _userTools;

    // ──────────────── name trimming helpers ────────────────

    static bool TrimIsBlank(string value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Trim is an instance call, so a null value throws NullReferenceException; checking
    /// TrimIsBlank first, which is true for null, empty or whitespace-only input, avoids that.
    /// </summary>
    static string TrimWhitespace(string value) => value.Trim();

    /// <summary>
    /// With OrdinalIgnoreCase, TrimEndsWith("Game.EXE", ".exe", ...) is true; with Ordinal it is
    /// false.
    /// </summary>
    static bool TrimEndsWith(string value, string ending, StringComparison comparison) =>
        value.EndsWith(ending, comparison);

    static int TrimLength(string value) => value.Length;

    /// <summary>
    /// Substring throws ArgumentOutOfRangeException when start plus length exceeds the string
    /// length; ("game.exe", 0, 4) yields "game".
    /// </summary>
    static string TrimSubstring(string value, int start, int length) => value.Substring(start, length);

    // ──────────────── set creation helpers ────────────────

    static StringComparer CreateComparer() => StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Equality in the set comes from the comparer passed in; with CreateComparer's
    /// OrdinalIgnoreCase, "Steam" and "steam" count as one entry.
    /// </summary>
    static HashSet<string> CreateSet(IEqualityComparer<string> comparer) =>
        new HashSet<string>(comparer);

    // ──────────────── AddNames helpers ────────────────

    static IEnumerator<string> AddNamesGetEnumerator(IEnumerable<string> names) => names.GetEnumerator();

    /// <summary>
    /// Current is only meaningful after MoveNext has returned true; before the first MoveNext or
    /// past the end its value is undefined.
    /// </summary>
    static string AddNamesCurrent(IEnumerator<string> enumerator) => enumerator.Current;

    static string AddNamesNormalize(string name) => NormalizeName(name);

    static int AddNamesLength(string name) => name.Length;

    /// <summary>
    /// HashSet.Add returns false and leaves the set unchanged when an equal name is already
    /// present, so names repeated across lists end up stored once.
    /// </summary>
    static bool AddNamesAdd(HashSet<string> set, string name) => set.Add(name);

    /// <summary>
    /// Takes the non-generic IEnumerator; the IEnumerator&lt;string&gt; from AddNamesGetEnumerator
    /// fits because the generic interface extends it.
    /// </summary>
    static bool AddNamesMoveNext(IEnumerator enumerator) => enumerator.MoveNext();

    /// <summary>
    /// IEnumerator&lt;T&gt; also extends IDisposable, so the enumerator from AddNamesGetEnumerator
    /// can be released here once iteration ends.
    /// </summary>
    static void AddNamesDispose(IDisposable disposable) => disposable.Dispose();

    // ──────────────── core skip set helpers ────────────────

    static HashSet<string> CoreSkipCached() => _coreSkip;

    /// <summary>
    /// Each call yields a fresh set from NewNameSet, unlike CoreSkipCached, which hands back the
    /// shared _coreSkip field.
    /// </summary>
    static HashSet<string> CoreSkipNewSet() => NewNameSet();

    static string[] CoreSkipSystem() => System;

    static void CoreSkipAddNames(HashSet<string> set, IEnumerable<string> names) => AddNames(set, names);

    static string[] CoreSkipAntyCheat() => AntyCheat;

    static string[] CoreSkipInput() => Input;

    static bool CoreSkipAdd(HashSet<string> set, string name) => set.Add(name);

    // ──────────────── core skip copy helpers ────────────────

    static HashSet<string> CopyNewSet() => NewNameSet();

    /// <summary>
    /// Names from CoreSkip's set can be poured through CopyAddNames into a fresh CopyNewSet set, so
    /// later additions to the copy leave the source set untouched.
    /// </summary>
    static HashSet<string> CopyCoreSkip() => CoreSkip();

    static void CopyAddNames(HashSet<string> set, IEnumerable<string> names) => AddNames(set, names);

    // ──────────────── protection check helpers ────────────────

    static string ProtectedNormalize(string name) => NormalizeName(name);

    static int ProtectedLength(string name) => name.Length;

    static bool ProtectedIsNeverSuspend(string name) => IsNeverSuspend(name);

    static string[] ProtectedSystem() => System;

    static bool ProtectedNameEqualsAny(string[] names, string name) => NameEqualsAny(names, name);

    static string[] ProtectedInput() => Input;

    static string[] ProtectedAntyCheat() => AntyCheat;

    // ──────────────── voice chat helpers ────────────────

    static string VoiceChatNormalize(string name) => NormalizeName(name);

    static int VoiceChatLength(string name) => name.Length;

    /// <summary>
    /// Passing OrdinalIgnoreCase makes "Discord" equal "discord"; Ordinal keeps them different.
    /// </summary>
    static bool VoiceChatEquals(string value, string other, StringComparison comparison) =>
        value.Equals(other, comparison);

    static string[] VoiceChatList() => VoiceChat;

    static bool VoiceChatNameEqualsAny(string[] names, string name) => NameEqualsAny(names, name);

    // ──────────────── comparison helpers ────────────────

    static string CompareNormalize(string name) => NormalizeName(name);

    static bool CompareEquals(string value, string other, StringComparison comparison) =>
        value.Equals(other, comparison);

    static string ContainsNormalize(string name) => NormalizeName(name);

    static int ContainsLength(string name) => name.Length;

    /// <summary>
    /// Contains uses the set's own comparer, so whether the lookup ignores case depends only on how
    /// the set was created.
    /// </summary>
    static bool ContainsCheck(HashSet<string> set, string name) => set.Contains(name);

    static bool NeverSuspendCheck(string name) => IsNeverSuspend(name);

    // ──────────────── kill check helpers ────────────────

    static string KillNormalize(string name) => NormalizeName(name);

    static int KillLength(string name) => name.Length;

    static bool KillIsNeverSuspend(string name) => IsNeverSuspend(name);

    static string[] KillInput() => Input;

    static bool KillNameEqualsAny(string[] names, string name) => NameEqualsAny(names, name);

    static string[] KillAntyCheat() => AntyCheat;

    static string[] KillSystem() => System;

    /// <summary>
    /// KillerExtra is read only by the kill-check and kill-set helpers in this group.
    /// </summary>
    static string[] KillKillerExtra() => KillerExtra;

    // ──────────────── name normalization helpers ────────────────

    static bool NameIsBlank(string value) => string.IsNullOrWhiteSpace(value);

    static string NameTrim(string value) => value.Trim();

    /// <summary>
    /// ToLowerInvariant ignores the current culture, so "EXPLORER" becomes "explorer" on every
    /// machine, including locales with special casing rules for I.
    /// </summary>
    static string NameToLower(string value) => value.ToLowerInvariant();

    static int NameLength(string value) => value.Length;

    /// <summary>
    /// Indexing at or beyond NameLength, or below zero, throws IndexOutOfRangeException.
    /// </summary>
    static char NameCharAt(string value, int index) => value[index];

    /// <summary>
    /// String == is ordinal and case-sensitive, so "Steam" and "steam" differ unless both were
    /// lowercased first.
    /// </summary>
    static bool NameEquals(string value, string other) => value == other;

    // ──────────────── kill set helpers ────────────────

    static HashSet<string> KillSetNew() => NewNameSet();

    static string[] KillSetSystem() => System;

    static void KillSetAddNames(HashSet<string> set, IEnumerable<string> names) => AddNames(set, names);

    static string[] KillSetInput() => Input;

    static string[] KillSetAntyCheat() => AntyCheat;

    static string[] KillSetKillerExtra() => KillerExtra;

    static bool KillSetAdd(HashSet<string> set, string name) => set.Add(name);

    /// <summary>
    /// Remove returns false and changes nothing when the name is absent; on a set from KillSetNew
    /// it never touches _coreSkip.
    /// </summary>
    static bool KillSetRemove(HashSet<string> set, string name) => set.Remove(name);
}
