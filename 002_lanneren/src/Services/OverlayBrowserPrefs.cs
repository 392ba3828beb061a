/*
 * Holds the browser-overlay settings and persists them through UserDataVault: a global on switch,
 * a port, and two per-module sets, one for modules fed by the source and one for modules shown
 * only in the browser. Getters and setters first call a lazy Load that fills the cached flags once
 * the vault is initialized. Setters then update the cache, write the vault and raise Changed.
 * ModuleOf maps surface ids to module keys, and Serves and HidesInGame combine the global switch
 * with the per-module sets to decide where a module appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Ustawienia trybu przeglądarkowego overlayu. Trzymane w UserDataVault.
///
/// DWA NIEZALEŻNE PRZEŁĄCZNIKI NA KAŻDY MODUŁ:
///   - zasilanie źródłem (przeglądarka obsługuje moduł),
///   - „Tylko przeglądarka" — moduł obsługiwany przez przeglądarkę nie jest pokazywany w grze.
/// </summary>
internal static class OverlayBrowserPrefs
{
    public const int DefaultPort = 47820;

    /// <summary>Moduły overlayu dostępne w przeglądarce. Kolejność = pokaz.</summary>
    public static readonly (string Key, string Pl, string En)[] Modules =
    {
        ("fps",       "Wydajność (FPS)",   "Performance (FPS)"),
        ("crosshair", "Celownik",          "Crosshair"),
        ("input",     "Klawiatura i mysz", "Keyboard and mouse"),
        ("pad",       "Gamepad",           "Gamepad"),
        ("music",     "Muzyka",            "Music"),
        ("thermal",   "Temperatury",       "Temperatures"),
        ("friends",   "Znajomi",           "Friends"),
        ("pins",      "Przypięte",         "Pins"),
        ("manualpro", "Manual PRO",        "Manual PRO"),
    };

    /// <summary>surfaceId → moduł.</summary>
    public static string? ModuleOf(string surfaceId)
    {
        if (surfaceId.StartsWith("pin.", StringComparison.Ordinal)) return "pins";
        // mpro-desk nie należy do modułu pro.
        if (surfaceId.StartsWith("mpro-desk", StringComparison.Ordinal)) return null;
        // Runs after the mpro-desk check, so ids starting with mpro-desk give null while any other
        // id starting with mpro, such as "mpro.tab", maps to manualpro.
        if (surfaceId.StartsWith("mpro", StringComparison.Ordinal)) return "manualpro";
        return surfaceId switch
        {
            "hud" => "fps",
            "xh" => "crosshair",
            "inputdisp" or "inputmouse" => "input",
            "inputpad" => "pad",
            "music" => "music",
            "thermal" => "thermal",
            "friends" => "friends",
            _ => null,
        };
    }

    public static bool IsModule(string key) => Modules.Any(m => m.Key == key);
    /// <summary>
    /// When nothing matches, FirstOrDefault yields a default tuple whose Key is null, so an unknown
    /// key such as "radar" is returned unchanged as its own name.
    /// </summary>
    public static string NameOf(string key, bool pl) => Modules.FirstOrDefault(m => m.Key == key) is { Key: not null } m ? (pl ? m.Pl : m.En) : key;

    public static event Action? Changed;

    private static volatile bool _enabled;
    /// <summary>
    /// These sets are never changed in place; writers build a copy and swap the reference, so a
    /// reader sees either the whole old set or the whole new one.
    /// </summary>
    private static volatile HashSet<string> _only = new(StringComparer.Ordinal);    // tylko przeglądarka per moduł
    private static volatile HashSet<string> _sources = new(StringComparer.Ordinal); // zasilanie źródłem per moduł
    private static bool _loaded;

    private static void Load()
    {
        // Nothing is marked loaded until the vault is initialized, so later calls retry, and
        // getters meanwhile see the defaults of off and empty sets.
        if (_loaded || !UserDataVault.IsInitialized) return;
        _loaded = true;
        string v = Read("OverlayBrowserEnabled");
        // Only "1", "true" or "True" count as on; an empty string or any other text means off.
        _enabled = v == "1" || v == "true" || v == "True";
        var only = new HashSet<string>(StringComparer.Ordinal);
        var src = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in Modules)
        {
            v = Read("OverlayBrowserOnly." + m.Key);
            if (v == "1" || v == "true" || v == "True") only.Add(m.Key);
            v = Read("OverlayBrowserSource." + m.Key);
            if (v == "1" || v == "true" || v == "True") src.Add(m.Key);
        }
        _only = only;
        _sources = src;
    }

    private static string Read(string key)
    {
        try
        {
            // A failed read or a missing value becomes an empty string, which callers treat as off
            // or as unparsable.
            return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Włączenie przeglądarkowej strony overlayu. Zmiana → <see cref="Changed"/>.</summary>
    public static bool Enabled
    {
        get { Load(); return _enabled; }
        set
        {
            Load();
            if (_enabled == value) return;
            _enabled = value;
            UserDataVault.UpsertSettingBool("OverlayBrowserEnabled", value);
            Changed?.Invoke();
        }
    }

    /// <summary>Port overlay browser. Zmiana → <see cref="Changed"/>.</summary>
    public static int Port
    {
        // Read from the vault on every access rather than cached; "80" clamps to 1024, and empty
        // or non-numeric text gives 47820.
        get => Math.Clamp(int.TryParse(Read("OverlayBrowserPort"), out var p) ? p : DefaultPort, 1024, 65535);
        set
        {
            int p = Math.Clamp(value, 1024, 65535);
            // The comparison is made after clamping, so setting 70000 while 65535 is stored writes
            // nothing and raises no event.
            if (p == Port) return;
            UserDataVault.UpsertSettingValue("OverlayBrowserPort", p.ToString());
            Changed?.Invoke();
        }
    }

    /// <summary>Czy DANY MODUŁ ma włączone zasilanie źródłem.</summary>
    public static bool SourceOn(string module)
    {
        Load();
        return _sources.Contains(module);
    }

    public static void SetSourceOn(string module, bool value)
    {
        Load();
        // Unknown module keys and requests that would change nothing return before any write.
        if (!IsModule(module) || _sources.Contains(module) == value) return;
        var s = new HashSet<string>(_sources, StringComparer.Ordinal);
        if (value) s.Add(module);
        else s.Remove(module);
        _sources = s;
        UserDataVault.UpsertSettingBool("OverlayBrowserSource." + module, value);
        Changed?.Invoke();
    }

    public static bool AnySourceOn
    {
        get { Load(); return _sources.Count > 0; }
    }

    /// <summary>Przeglądarka obsługuje moduł: tryb przeglądarkowy włączony i moduł zasilany źródłem.</summary>
    public static bool Serves(string? module)
    {
        Load();
        // Both the global switch and the module's source flag must be on; the browser-only flag
        // plays no part here.
        return module is not null && _enabled && _sources.Contains(module);
    }

    public static bool BrowserOnly(string module)
    {
        Load();
        return _only.Contains(module);
    }

    public static void SetBrowserOnly(string module, bool value)
    {
        Load();
        // Unlike SetSourceOn, this does not check the key against Modules, so any string can be
        // stored.
        if (_only.Contains(module) == value) return;
        var s = new HashSet<string>(_only, StringComparer.Ordinal);
        if (value) s.Add(module);
        else s.Remove(module);
        _only = s;
        UserDataVault.UpsertSettingBool("OverlayBrowserOnly." + module, value);
        Changed?.Invoke();
    }

    /// <summary>Moduł obsługiwany przez przeglądarkę w trybie „Tylko przeglądarka" — ukryty w grze.</summary>
    public static bool HidesInGame(string? module) => Serves(module) && _only.Contains(module!);

    /// <summary>
    /// Raises Changed without changing any setting.
    /// </summary>
    internal static void RaiseChanged() => Changed?.Invoke();

    public static string Url(string? module = null) => "http://127.0.0.1:" + Port + "/overlay" + (module is null ? "" : "/" + module);
}
