using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt;

/// <summary>"Czyste Windows" — zestaw przełączników wyglądu Eksploratora i paska zadań.
/// Każdy to wartość w rejestrze: odczyt = IsOn, zapis = Set.</summary>
public static class CleanWindowsPack
{
    /// <summary>
    /// Shared by the task view, animation and snap pop-up switches, all as DWORDs under HKCU.
    /// </summary>
    private const string Adv = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string HomeClsid = @"Software\Classes\CLSID\{f874310e-b6b7-47dc-bc84-b9e6b38f5903}";
    private const string GalleryClsid = @"Software\Classes\CLSID\{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}";
    private const string Pinned = "System.IsPinnedToNameSpaceTree";

    /// <summary>Przełącznik: identyfikator, opis PL i EN, czy tylko Windows 11, odczyt i zapis.</summary>
    public sealed record Item(string Id, string Pl, string En, bool Win11Only,
                              Func<bool> IsOn, Action<bool> Set);

    // Odczyt wartości DWORD z rejestru.
    private static int Dw(RegistryKey hive, string path, string name)
        => SysOptReg.ReadDword(hive, path, name);

    // Przypięcie w lewej kolumnie Eksploratora: schowanie zapisuje Pinned=0;
    // pokazanie usuwa tę wartość, a klucz, który został pusty, kasuje.
    private static void NavPin(string path, bool hide)
    {
        // Hiding writes Pinned=0 and leaves the key; IsOn reads that 0 back as "hidden".
        if (hide)
        {
            SysOptReg.WriteDword(Registry.CurrentUser, path, Pinned, 0);
            return;
        }
        SysOptReg.DeleteValue(Registry.CurrentUser, path, Pinned);
        using var k = Registry.CurrentUser.OpenSubKey(path, false);
        // The key is removed only when it holds no values and no subkeys, so a key that also
        // carries other data is left in place.
        bool bezSladu = k is not null && k.ValueCount == 0 && k.SubKeyCount == 0;
        // Disposed by hand before the delete so the open handle is released first; the later
        // using-dispose is then a repeat call.
        k?.Dispose();
        // throwOnMissingSubKey is false, so a key already gone does not raise.
        if (bezSladu) Registry.CurrentUser.DeleteSubKey(path, false);
    }

    private static void SetOrDelete(string path, string name, string? value)
    {
        // Creates the key when absent, so deleting a value works on a fresh profile too.
        using var k = Registry.CurrentUser.CreateSubKey(path, true);
        // The false argument makes deleting a missing value a no-op rather than an error.
        if (value is null) k.DeleteValue(name, false);
        else k.SetValue(name, value, RegistryValueKind.String);
    }

    /// <summary>
    /// Order here fixes the order of the snapshot string.
    /// </summary>
    public static readonly Item[] Items =
    {
        // Strona główna w lewej kolumnie Eksploratora — Pinned=0 ją chowa.
        new("home",
            "Bez „Strony głównej” w Eksploratorze",
            "No Home in File Explorer",
            true,
            () => Dw(Registry.CurrentUser, HomeClsid, Pinned) == 0,
            on => NavPin(HomeClsid, on)),

        // Galeria w lewej kolumnie Eksploratora — tak samo jak wyżej.
        new("gallery",
            "Bez „Galerii” w Eksploratorze",
            "No Gallery in File Explorer",
            true,
            () => Dw(Registry.CurrentUser, GalleryClsid, Pinned) == 0,
            on => NavPin(GalleryClsid, on)),

        // Przycisk widoku zadań ("przełącznik okien") na pasku.
        new("taskview",
            "Bez przycisku Widok zadań na pasku",
            "No Task View button on the taskbar",
            false,
            () => Dw(Registry.CurrentUser, Adv, "ShowTaskViewButton") == 0,
            on => SysOptReg.WriteDword(Registry.CurrentUser, Adv, "ShowTaskViewButton", on ? 0 : 1)),

        // Wyszukiwanie na pasku to samotna ikona zamiast pudełka z napisem.
        new("searchicon",
            "Wyszukiwanie na pasku jako sama ikona",
            "Taskbar search as an icon only",
            false,
            () => Dw(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Search", "SearchboxTaskbarMode") is 0 or 1,
            on => SysOptReg.WriteDword(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Search", "SearchboxTaskbarMode", on ? 1 : 2)),

        // Przezroczystość okien i paska (akryl).
        new("transparency",
            "Bez przezroczystości okien i paska",
            "No transparency in windows and taskbar",
            false,
            () => Dw(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "EnableTransparency") == 0,
            on => SysOptReg.WriteDword(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "EnableTransparency", on ? 0 : 1)),

        // Animacje paska zadań: otwieranie/przewijanie/zaznaczanie okien.
        new("taskbaranim",
            "Bez animacji paska zadań",
            "No taskbar animations",
            false,
            () => Dw(Registry.CurrentUser, Adv, "TaskbarAnimations") == 0,
            on => SysOptReg.WriteDword(Registry.CurrentUser, Adv, "TaskbarAnimations", on ? 0 : 1)),

        // Okienko wyboru układów przy najechaniu na "Maksymalizuj" (Win11).
        new("snapflyout",
            "Bez okienka układów przy przycisku Maksymalizuj",
            "No layout pop-up on the Maximize button",
            true,
            () => Dw(Registry.CurrentUser, Adv, "EnableSnapAssistFlyout") == 0,
            on => SysOptReg.WriteDword(Registry.CurrentUser, Adv, "EnableSnapAssistFlyout", on ? 0 : 1)),

        // Nowe skróty bez dopisku "- skrót".
        new("shortcut",
            "Nowe skróty bez dopisku „- skrót”",
            "New shortcuts without the \"- Shortcut\" suffix",
            false,
            () => Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\NamingTemplates", "ShortcutNameTemplate", null) as string == "%s.lnk",
            on => SetOrDelete(@"Software\Microsoft\Windows\CurrentVersion\Explorer\NamingTemplates", "ShortcutNameTemplate", on ? "%s.lnk" : null)),

        // Ekran blokady wyłączony zasadą NoLockScreen.
        new("lockscreen",
            "Bez ekranu blokady (od razu logowanie)",
            "No lock screen (straight to sign-in)",
            false,
            () => Dw(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Personalization", "NoLockScreen") == 1,
            on => { if (on) SysOptReg.WriteDword(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Personalization", "NoLockScreen", 1);
                    else SysOptReg.DeleteValue(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Personalization", "NoLockScreen"); }),

        // Alt+Shift / Ctrl+Shift przestawiające język przy przypadkowym trafieniu.
        new("langhotkey",
            "Bez przełączania języka skrótem Alt+Shift / Ctrl+Shift",
            "No language switching with Alt+Shift / Ctrl+Shift",
            false,
            () => Registry.GetValue(@"HKEY_CURRENT_USER\Keyboard Layout\Toggle", "Language Hotkey", null) as string == "3"
               && Registry.GetValue(@"HKEY_CURRENT_USER\Keyboard Layout\Toggle", "Layout Hotkey", null) as string == "3",
            on => { SetOrDelete(@"Keyboard Layout\Toggle", "Hotkey", on ? "3" : "1");
                    // The read side checks only these two values; "Hotkey" is written alongside
                    // them but is not part of IsOn.
                    SetOrDelete(@"Keyboard Layout\Toggle", "Language Hotkey", on ? "3" : "1");
                    // When switching off, the two values get different defaults: "1" here above,
                    // "2" for this one.
                    SetOrDelete(@"Keyboard Layout\Toggle", "Layout Hotkey", on ? "3" : "2"); }),
    };

    public static bool IsOnSafe(Item item)
    {
        // A read that throws counts as "off"; in Apply that means a request to turn it on is still
        // attempted.
        try { return item.IsOn(); } catch { return false; }
    }

    /// <summary>Pozycje Win11Only są dostępne od kompilacji 22000 albo gdy numeru
    /// kompilacji nie udało się odczytać.</summary>
    public static bool Available(Item item)
        => !item.Win11Only || SysOptReg.NtBuild() is <= 0 or >= 22000;

    /// <summary>Stosuje wybrane przełączniki (tylko dostępne) i zwraca liczbę zmian.
    /// 0 = nic nie zmieniono, migawki nie zapisujemy.
    /// </summary>
    public static int Apply(IReadOnlyDictionary<string, bool> wanted)
    {
        // Taken before any write, so the recorded before/after pair shows exactly what this call
        // changed.
        string przed = Snapshot();
        int zrobione = 0;
        foreach (var i in Items.Where(Available))
        {
            // Items absent from the request, or already in the wanted state, are skipped, so an
            // unchanged switch is never rewritten and is not counted.
            if (!wanted.TryGetValue(i.Id, out bool on) || IsOnSafe(i) == on) continue;
            // A failing Set (for example, no rights to write HKLM for the lock screen) is
            // swallowed; only successful writes add to the count that decides whether a snapshot
            // is recorded and Explorer restarted.
            try { i.Set(on); zrobione++; } catch { }
        }
        // With no successful change, nothing is recorded and Explorer keeps running.
        if (zrobione == 0) return 0;
        TweakSnapshot.Record("CleanWindows", przed, Snapshot());
        // Eksplorator czyta te ustawienia przy starcie — zrestartuj go.
        foreach (var p in Process.GetProcessesByName("explorer"))
        {
            // Kill can throw if the process has already exited or access is denied; each process
            // is still disposed.
            try { p.Kill(); p.WaitForExit(3000); } catch { }
            p.Dispose();
        }
        // Wait up to 20 × 200 ms = 4 s for Windows to relaunch the shell on its own; only if no
        // explorer process appears by then is one started here, so a second shell is not spawned.
        for (int i = 0; i < 20 && !ExplorerRunning(); i++) Thread.Sleep(200);
        if (!ExplorerRunning())
        {
            try { Process.Start("explorer.exe"); } catch { }
        }
        return zrobione;
    }

    private static bool ExplorerRunning()
    {
        // Disposed at once because only the count is needed; Length stays valid after disposal.
        var p = Process.GetProcessesByName("explorer");
        foreach (var x in p) x.Dispose();
        return p.Length > 0;
    }

    /// <summary>
    /// Format is "id=1,id=0,..." in the order of Items, for available items only, e.g.
    /// "home=1,gallery=0,taskview=1".
    /// </summary>
    public static string Snapshot()
        => string.Join(",", Items.Where(Available).Select(i => i.Id + "=" + (IsOnSafe(i) ? 1 : 0)));
}
