using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Engine;

public static partial class ProcessSkipLists
{
    /// <summary>Windows, shell and always-on apps.</summary>
    public static string[] System => _coreProcesses;

    public static string[] AntyCheat => _antiCheat;

    /// <summary>Keyboard, mouse, pad and touch input helpers: freezing them freezes input.</summary>
    public static readonly string[] Input =
    {
        "textinputhost", "tabtip", "tabtip32", "ctfmon", "lghub", "lghub_agent", "lghub_updater",
        "razer synapse", "razer synapse 3", "rzsynapse", "icue", "steelseriesgg", "steelseriesengine",
        "ds4windows", "x360ce", "joytokey", "wootility", "armourycrate.service",
    };

    /// <summary>Voice chat: a frozen client drops the call.</summary>
    public static readonly string[] VoiceChat =
    {
        "discord", "discordcanary", "discordptb", "teamspeak", "ts3client_win64", "ts3client_win32",
        "mumble", "skype", "teams", "ms-teams", "zoom", "slack", "element", "guilded",
    };

    public static readonly string[] StreamCapture =
    {
        "obs64", "obs32", "obs", "streamlabs", "streamlabs obs", "xsplit.core", "xsplit.gamecaster",
        "nvsphelper64", "nvcontainer", "medal", "action", "bandicam", "shadowplay",
    };

    public static readonly string[] ImageEdit =
    {
        "photoshop", "gimp-2.10", "gimp", "paintdotnet", "krita", "affinityphoto", "clipstudiopaint",
    };

    /// <summary>What the process killer also leaves alone: GPU services, launchers, user tools.</summary>
    public static string[] KillerExtra => _gpuAdjacent.Concat(_launchers).Concat(_userTools).ToArray();

    /// <summary>"C:\x\Game.EXE " gives "game": trimmed, no path, no ".exe", lower case; blank gives "".</summary>
    public static string NormalizeName(string name)
    {
        if (TrimIsBlank(name)) return string.Empty;
        string n = TrimWhitespace(name).Trim('"');
        int slash = n.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0) n = n.Substring(slash + 1);
        if (TrimEndsWith(n, ".exe", StringComparison.OrdinalIgnoreCase))
            n = TrimSubstring(n, 0, TrimLength(n) - 4);
        return NameToLower(n.Trim());
    }

    public static HashSet<string> NewNameSet() => CreateSet(CreateComparer());

    /// <summary>Adds each name normalised; blanks are dropped.</summary>
    public static void AddNames(HashSet<string> set, IEnumerable<string> names)
    {
        if (set == null || names == null) return;
        foreach (var raw in names)
        {
            string n = NormalizeName(raw);
            if (n.Length > 0) set.Add(n);
        }
    }

    private static bool NameEqualsAny(string[] names, string name)
    {
        string n = NormalizeName(name);
        if (n.Length == 0) return false;
        foreach (var x in names)
            if (NameEquals(NormalizeName(x), n)) return true;
        return false;
    }

    /// <summary>System, anti-cheat and input processes (built once).</summary>
    public static HashSet<string> CoreSkip()
    {
        var set = _coreSkip;
        if (set != null) return set;
        set = NewNameSet();
        AddNames(set, System);
        AddNames(set, AntyCheat);
        AddNames(set, Input);
        _coreSkip = set;
        return set;
    }

    /// <summary>A copy of CoreSkip the caller may add to.</summary>
    public static HashSet<string> CloneCoreSkip()
    {
        var set = NewNameSet();
        AddNames(set, CoreSkip());
        return set;
    }

    public static HashSet<string> KillerSkip()
    {
        var set = CloneCoreSkip();
        AddNames(set, KillerExtra);
        AddNames(set, VoiceChat);
        return set;
    }

    /// <summary>Voice chat clients and this app itself are never suspended.</summary>
    public static bool IsNeverSuspend(string name)
    {
        string n = NormalizeName(name);
        return n.Length > 0 && (n == "lanneren" || NameEqualsAny(VoiceChat, n));
    }

    /// <summary>Names no user list may add: never-suspend, system, input and anti-cheat.</summary>
    public static bool IsProtectedProcess(string name)
    {
        string n = NormalizeName(name);
        if (n.Length == 0) return false;
        return IsNeverSuspend(n) || NameEqualsAny(System, n) || NameEqualsAny(Input, n) || NameEqualsAny(AntyCheat, n);
    }

    /// <summary>True when the normalised name is in <paramref name="set"/> or must never be suspended.</summary>
    public static bool IsSkipped(HashSet<string> set, string name)
    {
        string n = NormalizeName(name);
        if (n.Length == 0) return false;
        return (set != null && set.Contains(n)) || IsNeverSuspend(n);
    }

    /// <summary>The built-in reason a process must not be frozen, None when it may be.</summary>
    public static ProcessSkipKind ClassifyFreezeSkip(string name)
    {
        string n = NormalizeName(name);
        if (n.Length == 0) return ProcessSkipKind.None;
        if (IsNeverSuspend(n)) return ProcessSkipKind.Never;
        if (NameEqualsAny(AntyCheat, n)) return ProcessSkipKind.AntyCheat;
        if (NameEqualsAny(System, n)) return ProcessSkipKind.System;
        if (NameEqualsAny(Input, n)) return ProcessSkipKind.Input;
        return ProcessSkipKind.None;
    }

    /// <summary>
    /// A server skip level ("never", "system"/"protected", "input", "anticheat", "notrecommended",
    /// "catalog"; case, spaces, '-' and '_' ignored); anything else is None.
    /// </summary>
    public static ProcessSkipKind ParseSkipLevel(string level)
    {
        string l = new string((level ?? string.Empty).Where(c => c != ' ' && c != '-' && c != '_').ToArray()).ToLowerInvariant();
        switch (l)
        {
            case "never": return ProcessSkipKind.Never;
            case "system":
            case "protected":
            case "protectedsystem": return ProcessSkipKind.ProtectedSystem;
            case "input": return ProcessSkipKind.Input;
            case "anticheat":
            case "antycheat": return ProcessSkipKind.AntiCheat;
            case "notrecommended": return ProcessSkipKind.NotRecommended;
            case "catalog": return ProcessSkipKind.Catalog;
            default: return ProcessSkipKind.None;
        }
    }
}
