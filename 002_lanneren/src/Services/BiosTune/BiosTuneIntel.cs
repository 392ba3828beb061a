/*
 * Works out which Intel desktop memory-tuning plan applies to this machine and turns it into
 * status text, a step list, per-step BIOS change plans and diagnosis rows. Detect reads the CPU
 * identity, the microcode revision from the registry, the chipset from the board string and the
 * memory type and die from the timings or SPD report, then packs them into a BiosTuneIntelInfo.
 * TextOf, DetailOf, BuildSteps, ForStep and AddItems all take that info record together with the
 * current controller timings. Targets come from the shared rule data, and Tight keeps any value
 * the BIOS already has below a target. Voltage ceilings depend on the saved path setting and on
 * whether the user has declared a fan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.BiosTune.HwDump;

namespace lanneren.Services.BiosTune;

/// <summary>
/// Intel 12.-14. generacji na komputerach stacjonarnych.
/// Zasady z BiosTuneRuleData (intel). Procesor tylko przez profil Intel Default Settings.
/// </summary>
internal static class BiosTuneIntel
{
    /// <summary>
    /// Reads BiosTuneRuleData.Current again on every access, so the methods below always see the
    /// rule set that is current at the moment of the call.
    /// </summary>
    private static BiosTuneRuleData.IntelData R => BiosTuneRuleData.Current.Intel;

    /// <summary>
    /// Looks text up by key through the Get extension and passes the Polish text as the fallback;
    /// every user-facing string in this class goes through here.
    /// </summary>
    private static string T(string key, string fallback) => key.Get(fallback);

    /// <summary>
    /// Formats with the invariant culture so the numbers written into change rows are plain digits
    /// whatever the user's locale is.
    /// </summary>
    private static string I(uint v) => v.ToString(CultureInfo.InvariantCulture);

    private static string F(string format, params object[] args)
    {
        // Fills placeholders using the current culture, so decimals in voltages follow the user's
        // locale. If a looked-up template has malformed placeholders, the raw template comes back
        // instead of an exception.
        try { return string.Format(CultureInfo.CurrentCulture, format, args); }
        catch (FormatException) { return format; }
    }

    /// <summary>Cel, chyba że BIOS pokazuje już niższą wartość: wtedy ta zostaje.</summary>
    private static uint Tight(uint? now, uint goal) => !now.HasValue || now.Value <= 0 || now.Value >= goal ? goal : now.Value;

    /// <summary>
    /// Captures a chipset letter (Z, B, H, Q or W) followed by exactly three digits, with no fourth
    /// digit after them. For example, "B660M" gives "B660" and "Z7901" gives no match. With no
    /// match, Groups[1].Value is empty.
    /// </summary>
    private static readonly Regex ChipsetRx = new(@"\b([ZBHQW]\d{3})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an SPD profile description such as "XMP 5600 CL36" and captures the data rate and
    /// the CAS latency. The match is case-sensitive.
    /// </summary>
    private static readonly Regex XmpRx = new(@"XMP\s+(\d{4})\s+CL(\d+)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null for non-Intel CPUs. Otherwise it builds the info record, whose first field is a
    /// key such as "intel-&lt;generation&gt;-ddr5" that combines the detected generation with the
    /// memory type.
    /// </summary>
    public static BiosTuneIntelInfo? Detect(string? board, AmdUmcTimings? umc, RamIdentityReport? ram)
    {
        var cpu = HwDumpWhitelist.CpuId();
        var micro = Microcode();
        if (cpu.Vendor != HwVendor.Intel)
            return null;
        var generation = HwDumpWhitelist.Generation(cpu);
        // The controller's DDR5 flag wins when timings were read. Without timings, the result is
        // true if any module's profile text mentions DDR5, and false when neither source is
        // available.
        var ddr5 = umc?.IsDdr5 ?? ram?.Modules.Any(m => (m.Profiles ?? "").Contains("DDR5", StringComparison.OrdinalIgnoreCase)) ?? false;
        var chipset = ChipsetRx.Match(board ?? "").Groups[1].Value.ToUpperInvariant();
        // Chipsety bez strojenia pamięci (H610 i starsze bez Z).
        var desktop = chipset is "H610" or "H510" or "H410" or "H310" or "B460" or "B360" or "H470" or "H370" or "B365";
        // The chipset counts as usable unless it is one of the names listed above. A board string
        // with no recognisable chipset gives an empty string, which is therefore treated as
        // usable.
        bool chipsetOk = !desktop;
        var m5 = ram?.Modules.FirstOrDefault();
        var dieLine = m5?.DramMaker + " " + m5?.Die;
        bool hynix5 = ddr5 && dieLine.Contains("Hynix", StringComparison.OrdinalIgnoreCase);
        // Only the first module's DRAM maker and die feed the Hynix check and the die label, so
        // mixed kits are judged by module one. For DDR4, die5 stays empty, and the DDR4
        // classification is filled in instead.
        var die5 = !ddr5 ? "" : string.IsNullOrWhiteSpace(m5?.DramMaker) ? T("bt_am4_die_unknown", "nieznane") : (m5!.DramMaker + " " + m5.Die).Trim();
        return new BiosTuneIntelInfo(
            "intel-" + generation + "-" + (ddr5 ? "ddr5" : "ddr4"),
            generation,
            cpu.Model,
            ddr5,
            chipset,
            chipsetOk,
            micro,
            XmpOn(umc, ram),
            ddr5 ? null : BiosTuneDdr4.Classify(ram),
            hynix5,
            die5);
    }

    /// <summary>
    /// Reads the "Update Revision" value of CPU 0. If the key is missing, the value is not a byte
    /// array of at least 4 bytes, or any exception is thrown, the method returns 0, and callers
    /// treat 0 as "not read", not as an old revision.
    /// </summary>
    private static uint Microcode()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (key?.GetValue("Update Revision") is byte[] rev && rev.Length >= 4)
            {
                // With 8 or more bytes, the value is read as a little-endian 64-bit number and, if
                // it does not fit in 32 bits, its high half is kept. For example,
                // 0x0000004200000000 yields 0x42. With 4 to 7 bytes, only the first four bytes are
                // read.
                var v = rev.Length >= 8 ? BitConverter.ToUInt64(rev, 0) : BitConverter.ToUInt32(rev, 0);
                return (uint)(v > uint.MaxValue ? v >> 32 : v);
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Judges whether the memory profile is active from the read timings. Without timings, a zero
    /// frequency or a zero CL, the answer is always false.
    /// </summary>
    internal static bool XmpOn(AmdUmcTimings? u, RamIdentityReport? ram)
    {
        if (u == null || u.FrequencyMt <= 0 || u.CL == 0)
            return false;
        // Profil zadeklarowany w SPD, np. "XMP 5600 CL36"; bez niego ocena po częstotliwości albo CL.
        var m = XmpRx.Match(ram?.Modules.FirstOrDefault()?.Profiles ?? "");
        // When the SPD declares a profile, the memory must run no more than 60 MT/s below its rate
        // and at no higher CL. For example, a profile of "XMP 5600 CL36" at 5580 MT/s CL36 passes,
        // while 5520 MT/s fails.
        if (m.Success)
            return u.FrequencyMt >= int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 60
                && u.CL <= int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // Without a declared profile, either a high enough data rate or a low enough CL counts as
        // on. For example, DDR4 at 3200 MT/s CL14 passes through the CL test alone.
        return u.IsDdr5 ? u.FrequencyMt > 5650 || u.CL < 40 : u.FrequencyMt > 3250 || u.CL < 15;
    }

    /// <summary>
    /// Chooses the one-line platform status: supported DDR4 or DDR5, a locked chipset named in the
    /// text, or a generation that is not yet handled.
    /// </summary>
    public static string TextOf(BiosTuneIntelInfo i) => i.DesktopModel
        ? (i.ChipsetOk
            ? (i.Ddr5 ? T("bt_plat_intel_ddr5", "Intel 12.-14. gen + DDR5: obsługiwane (beta)") : T("bt_plat_intel_ddr4", "Intel 12.-14. gen + DDR4: obsługiwane (beta)"))
            : F(T("bt_plat_intel_locked", "Intel {0}: chipset bez strojenia pamięci"), i.Chipset))
        : T("bt_plat_intel_other", "Intel: ta generacja jeszcze w przygotowaniu");

    /// <summary>
    /// Gives the longer explanation for the same three cases. On a usable chipset, the text depends
    /// on whether the PawnIO driver is present, because timings cannot be read without it.
    /// </summary>
    public static string DetailOf(BiosTuneIntelInfo i, bool pawnIo)
    {
        if (i.DesktopModel)
        {
            if (i.ChipsetOk)
                return pawnIo ? (i.Ddr5
                    ? T("bt_plat_intel_d5", "XMP i Gear 2, tRFC, drugorzędne, tREFI według temperatury modułów, główne dla kości Hynix. Tylko RAM; na razie bez podnoszenia MHz ponad profil.")
                    : T("bt_plat_intel_d4", "XMP i Gear 1, Command Rate 1T, tRFC i timingi według kości, tREFI według temperatury modułów. Tylko RAM; na razie bez podnoszenia MHz ponad profil.")) + " " + T("bt_plat_intel_nolive", "Nowość: dekodowanie sprawdzone na zrzutach od użytkowników, jeszcze bez testu na żywym Intelu.")
                    : T("bt_plat_intel_nopawn", "Zainstaluj PawnIO, żebym mógł odczytać timingi z kontrolera pamięci.");
            return T("bt_plat_intel_locked_d", "Płyty H610 (i starsze bez Z) trzymają pamięć na prędkości według procesora i nie pozwalają zmieniać timingów, więc nie ma czego stroić. Diagnoza działa.");
        }
        return T("bt_plat_intel_other_d", "Prowadzimy Intel 12.-14. gen na komputerach stacjonarnych. Core Ultra i starsze generacje są następne w kolejce; możesz pomóc zrzutem w „Pomóż nam”.");
    }

    /// <summary>Jedna linia z sufitami napięć (wartości z zasad).</summary>
    private static string VoltLine(bool ddr5, bool fanOrMax)
    {
        var r = R;
        // The saved path setting "max" switches every ceiling to its Max variant; any other value
        // uses the Bal values.
        var max = BiosTuneStore.LoadSettings().Path == "max";
        if (!ddr5)
            return F(T("bt_intel_volt4", "Sufity napięć (nie przekraczaj): VCCSA {0:0.00} V, VCCIO / TX VDDQ {1:0.00} V, DRAM Voltage według kości (najwyżej {2:0.00} V). Na Auto płyta potrafi dać więcej: sprawdź w BIOS-ie."), max ? r.Ddr4SaMax : r.Ddr4SaBal, max ? r.Ddr4IoMax : r.Ddr4IoBal, BiosTuneRuleData.Current.Ddr4.Volt.VdimmMax);
        return F(T("bt_intel_volt5", "Sufity napięć (nie przekraczaj): SA {0:0.00} V, TX VDDQ {1:0.00} V, VDD2 {2:0.00} V, VDD i VDDQ modułu {3:0.00} V. Na Auto płyta potrafi dać więcej: sprawdź w BIOS-ie."), max ? r.SaMax : r.SaBal, max ? r.TxVddqMax : r.TxVddqBal, max ? r.Vdd2Max : r.Vdd2Bal, fanOrMax ? r.VddMaxFan : r.VddMax);
    }

    /// <summary>
    /// A fan counts as declared only when the user's "fan" answer is exactly "yes"; a missing entry
    /// counts as no fan.
    /// </summary>
    private static bool Fan(BiosTuneDiagnosis d) => d.Declared.TryGetValue("fan", out var f) && f.Value == "yes";

    /// <summary>
    /// For DDR5 the line shows the die label, for DDR4 it shows the classified die and its path,
    /// and it is empty when there is no DDR4 classification. Callers trim the joined text, so an
    /// empty line leaves no stray space.
    /// </summary>
    private static string DieLine(BiosTuneIntelInfo i) => i.Ddr5
        ? F(T("bt_intel_die5_line", "Kości: {0}."), i.Die5)
        : i.Ddr4 is { } d ? F(T("bt_am4_die_line", "Kość: {0} (ścieżka {1})."), d.Name, BiosTuneDdr4.PathText(d.Path)) : "";

    /// <summary>Docelowy Gear: DDR5 zawsze Gear 2; DDR4 Gear 1 do progu z zasad, inaczej obecny.</summary>
    private static uint GearTarget(BiosTuneIntelInfo i, AmdUmcTimings? u)
    {
        if (i.Ddr5)
            return 2;
        var mt = u?.FrequencyMt ?? 0;
        // DDR4 gets Gear 1 up to the rule threshold plus 50 MT/s. For example, with a threshold of
        // 3600, 3640 MT/s still targets Gear 1. Above the threshold, or with an unknown frequency,
        // the current gear is kept (at least 1), so this step never asks to change gear there.
        return mt > 0 && mt <= R.Ddr4Gear1UpToMt + 50 ? 1 : Math.Max(1u, u?.Gear ?? 1);
    }

    /// <summary>
    /// Builds the fixed eleven-step overview shown before any plan is opened. Each entry takes its
    /// test minutes from the rules, or 0 for steps marked done, and gets a state and a short note
    /// that mirror the choices ForStep makes.
    /// </summary>
    public static List<BiosTuneStep> BuildSteps(AmdUmcTimings? u, BiosTuneIntelInfo i)
    {
        var t = R.TestMin;
        var profileNote = T("bt_am4_from_profile", "z profilu");
        var confirm = T("bt_step_confirm", "do potwierdzenia testem");
        // True only for DDR4 classified as profile-only; this marks steps 3, 5 and 6 as done, and
        // step 4 as well unless the die allows a mild tRFC change.
        bool profileOnly = !i.Ddr5 && i.Ddr4?.Path == Ddr4Path.ProfileOnly;
        // A BIOS update is suggested only when the microcode was actually read (non-zero) and is
        // below the rule minimum on a chip flagged Raptor.
        var biosUpdate = i.Raptor && i.Microcode > 0 && i.Microcode < R.MicrocodeMin;
        // Null timings make gearOk false, so step 2 cannot be marked done without a readback.
        bool gearOk = u is { Gear: var g } && g == GearTarget(i, u);
        return new List<BiosTuneStep>
        {
            Step(1, t.Cpu, BiosTuneStepState.Todo, biosUpdate ? T("bt_intel_st_ucode", "zaktualizuj BIOS (mikrokod)") : "Intel Default Settings"),
            Step(2, t.Expo, i.XmpOn && gearOk ? BiosTuneStepState.Done : BiosTuneStepState.Todo,
                !i.XmpOn ? T("bt_step_1_off", "włącz profil") : gearOk ? T("bt_step_1_on", "włączone") : "Gear " + GearTarget(i, u)),
            i.Ddr5
                ? Done(3, T("bt_intel_st_cr5", "DDR5: 2T zostaje"))
                : profileOnly ? Done(3, profileNote)
                : Step(3, t.Cr, u?.Cmd2T == 0 ? BiosTuneStepState.Check : BiosTuneStepState.Todo,
                    u?.Cmd2T == 0 ? confirm : "1T"),
            (i.Ddr5 ? u is { RFC: not 0 } : i.Ddr4 is { } d4 && (d4.Path == Ddr4Path.Full || BiosTuneDdr4.MildRfc(d4)))
                ? Step(4, t.Rfc, BiosTuneStepState.Todo, "tRFC")
                : Done(4, profileNote),
            profileOnly ? Done(5, profileNote) : Step(5, t.Secondary, BiosTuneStepState.Todo, "tRRD, tWTR, tWR, tRTP"),
            (i.Ddr5 ? i.Hynix5 : i.Ddr4?.Path == Ddr4Path.Full)
                ? Step(6, t.Primary, BiosTuneStepState.Todo, "tRCD, tRP, tRAS")
                : Done(6, profileNote),
            Done(7, T("bt_intel_st_auto", "Auto")),
            Step(8, t.Refi, BiosTuneStepState.Todo, T("bt_st_refi_note", "według temperatury modułów")),
            Step(9, t.Validate, BiosTuneStepState.Todo, t.Validate + " min"),
            Done(10, T("bt_intel_st_ramonly", "tylko RAM")),
            Done(11, T("bt_intel_st_na", "nie dotyczy")),
        };
    }

    /// <summary>
    /// Step numbers double as title lookups, so numbering here must match the stage titles used
    /// elsewhere.
    /// </summary>
    internal static BiosTuneStep Step(int n, int min, BiosTuneStepState st, string note) => new() { Number = n, Title = TitleOf(n), TestMinutes = min, State = st, Note = note };
    internal static BiosTuneStep Done(int n, string note) => Step(n, 0, BiosTuneStepState.Done, note);
    public static string TitleOf(int step) => BiosTuneStage.Title(step, false, true);

    /// <summary>
    /// Shows "?" for values that are unread or zero, which is how change rows mark an unknown
    /// current value.
    /// </summary>
    internal static string Tus(uint? v) => v is null or 0 ? "?" : v.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Plan jednego kroku: zmiany do wpisania w BIOS-ie i uzasadnienie.</summary>
    public static BiosTuneStepPlan ForStep(int step, BiosTuneDiagnosis d, BiosTuneSessionData s, Func<string, string, string, string, string, int, BiosTuneChange> c)
    {
        var i = d.Intel;
        var u = d.Timings;
        var r = R;
        var t = r.TestMin;
        var d4 = BiosTuneRuleData.Current.Ddr4;
        var rd = BiosTuneRuleData.Current;
        // Falls back to 6000 for DDR5 or 3200 for DDR4 when no frequency was read, so the
        // ns-to-cycle conversions below still have a base.
        float mt = u is { FrequencyMt: > 0 } ? u.FrequencyMt : i.Ddr5 ? 6000 : 3200;
        var dieLine = DieLine(i);
        var die = i.Ddr4;

        /// Krok bez zmian w BIOS-ie.
        BiosTuneStepPlan Skip(int n, string why) =>
            new() { Number = n, Title = TitleOf(n), Risk = "low", TestMinutes = 0, Skip = true, Why = (why + " " + dieLine).Trim() };

        // Converts nanoseconds to memory clock cycles at the current data rate, rounding up. The
        // clock runs at half the MT/s figure, so one cycle is 2000/mt ns. For example, 350 ns at
        // 3200 MT/s is 560 cycles.
        uint Ns(double ns) => (uint)Math.Ceiling(ns * mt / 2000d);

        // DDR4 dies on the profile-only path skip every timing step from 3 to 6 before the switch,
        // so none of those cases has to handle this path.
        if (!i.Ddr5 && die?.Path == Ddr4Path.ProfileOnly && step is >= 3 and <= 6)
            return Skip(step, T("bt_am4_skip_profile", "Dla tej kości zostajemy przy profilu XMP: dalsze strojenie zwykle nic nie daje albo pogarsza stabilność."));

        switch (step)
        {
            case 1:
            {
                var changes = new List<BiosTuneChange>();
                // The current revision is shown in hex, or "?" when it was not read. The required
                // one always comes from the rule minimum.
                var have = i.Microcode > 0 ? "0x" + i.Microcode.ToString("X", CultureInfo.InvariantCulture) : "?";
                var need = "0x" + r.MicrocodeMin.ToString("X", CultureInfo.InvariantCulture);
                // Only a read revision below the minimum adds the BIOS change row. An unread
                // revision gets the "check it yourself" text below instead.
                var old = i.Raptor && i.Microcode > 0 && i.Microcode < r.MicrocodeMin;
                if (old)
                    changes.Add(c("bios", T("bt_intel_short_bios", "BIOS (mikrokod)"), have, "≥ " + need, "", 0));
                changes.Add(c("intelprofile", T("bt_intel_short_profile", "profil zasilania"), "?", "Intel Default Settings", "", 0));
                var why = T("bt_intel_rule_cpu", "Procesor najpierw na bazie Intela: profil Intel Default Settings (limity mocy i prądu według modelu), bez podkręcania rdzeni i bez obniżania napięcia. Wtedy błąd w teście pamięci to naprawdę pamięć, a nie procesor. Test CPU z fazą „1 rdzeń na raz”.");
                if (i.Raptor)
                    why = why + " " + (i.Microcode == 0
                        ? F(T("bt_intel_rule_ucode_unread", "13. i 14. gen: BIOS musi mieć mikrokod {0} albo nowszy (poprawka Vmin shift, Intel). Nie odczytałem mikrokodu: sprawdź wersję BIOS-u na stronie producenta płyty."), need)
                        : old ? F(T("bt_intel_rule_ucode_old", "13. i 14. gen: masz mikrokod {0}, a potrzebny jest {1} albo nowszy (poprawka Vmin shift, Intel). Najpierw zaktualizuj BIOS, potem wróć do tego kroku."), have, need)
                        : F(T("bt_intel_rule_ucode_ok", "13. i 14. gen: mikrokod {0} ma poprawkę Vmin shift (wymagany {1} albo nowszy)."), have, need))
                        + " " + T("bt_intel_rule_unstable", "Jeśli procesor był niestabilny już przed strojeniem, najpierw diagnoza procesora: aktualizacja BIOS-u nie naprawia uszkodzonego układu, a strojenie pamięci tylko by to ukryło.");
                return new BiosTuneStepPlan { Number = step, Title = TitleOf(step), Risk = "low", TestMinutes = t.Cpu, Why = why, Changes = changes };
            }
            case 2:
            {
                // The XMP row's "from" value comes from the XmpOn judgement, not from a register.
                // The gear row shows "?" when no gear was read.
                var gear = GearTarget(i, u);
                var changes = new List<BiosTuneChange>
                {
                    c("expo", "XMP", i.XmpOn ? "XMP I" : "Auto", "XMP I", "", 0),
                    c("gear", "Gear", u is { Gear: not 0 } ? "Gear " + u.Gear : "?", "Gear " + gear, "GEAR", 0),
                };
                var why = (i.Ddr5
                    ? T("bt_intel_rule_xmp5", "Profil XMP producenta pamięci to bezpieczny punkt startu. DDR5 na Intelu pracuje w Gear 2 (kontroler w połowie zegara pamięci); Gear 2 wymaga parzystego mnożnika.")
                    : F(T("bt_intel_rule_xmp4", "Profil XMP producenta pamięci to bezpieczny punkt startu. DDR4 do ok. DDR4-{0} chodzi w Gear 1 (kontroler 1:1, najniższe opóźnienie); wyżej zależy od egzemplarza procesora, wtedy zostaje obecny Gear."), r.Ddr4Gear1UpToMt))
                    + " " + T("bt_intel_rule_nomhz", "Na Intelu zysk daje głównie wyższa częstotliwość, ale w tej wersji zostajemy przy MHz z profilu i stroimy timingi.")
                    + " " + VoltLine(i.Ddr5, Fan(d)) + " " + dieLine;
                return new BiosTuneStepPlan { Number = step, Title = TitleOf(step), Risk = "low", TestMinutes = t.Expo, Why = why.Trim(), Changes = changes };
            }
            case 3:
                // DDR5 always skips the command-rate step; for DDR4, the change row shows "?" as
                // the current value when no timings were read.
                if (i.Ddr5)
                    return Skip(step, T("bt_intel_skip_cr5", "DDR5 na Intelu pracuje z Command Rate 2T (2N); 1T zwykle nie jest dostępne, więc ten krok pomijamy. Intel nie ma też Gear Down Mode ani Power Down jak AMD."));
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = t.Cr,
                    Why = T("bt_intel_rule_cr", "Command Rate 1T wysyła polecenia co takt zamiast co drugi: niższe opóźnienie. Na Intelu z Gear 1 zwykle działa przy dwóch modułach; przy czterech albo gdy test nie przejdzie, wróć do 2T (to normalne ustawienie). Intel nie ma Gear Down Mode ani Power Down jak AMD.") + " " + dieLine,
                    Changes = new[] { c("cmd2t", "CR", u == null ? "?" : u.Cmd2T != 0 ? "2T" : "1T", "1T", "CMD2T", 0) },
                };
            case 4:
            {
                var changes = new List<BiosTuneChange>();
                // Holds the "from" value of the next rung as a string, so consecutive rungs chain:
                // each rung starts where the previous one ended.
                var now = Tus(u?.RFC);
                var rung = 0;

                // Kolejny szczebel tRFC, tylko poniżej obecnej wartości.
                void Down(uint target)
                {
                    // Drops a rung whose target is zero, equals the last emitted value, or is not
                    // below the tRFC read from the controller. Each accepted rung gets the next
                    // rung index, starting at 0.
                    if (target == 0 || now == I(target) || (u != null && u.RFC != 0 && target >= u.RFC)) return;
                    changes.Add(c("trfc1", "tRFC", now, I(target), "RFC", rung++));
                    now = I(target);
                }

                string why;
                if (i.Ddr5)
                {
                    if (u is not { RFC: > 0 })
                        return Skip(step, T("bt_intel_skip_rfc_unread", "Nie odczytałem tRFC z kontrolera, więc zostaje z profilu."));
                    // Hynix DDR5 walks every configured ratio; other DDR5 dies use only the first.
                    // For example, with a read tRFC of 884 and a ratio of 0.85, the rung target is
                    // 751.
                    foreach (var ratio in i.Hynix5 ? r.Ddr5RfcRatios : r.Ddr5RfcRatios.Take(1).ToArray())
                        Down((uint)Math.Round(u.RFC * ratio));
                    why = F(T("bt_intel_rule_rfc5", "Pamięć co chwilę się odświeża i wtedy nie pracuje; krótsze tRFC to zysk bez dokładania napięcia. Schodzimy od obecnej wartości ({0}) o ok. 15%, a na kościach Hynix potem o 25%, z testem po każdym kroku. Pierwszy błąd kończy schodzenie na ostatniej dobrej wartości. Wpisuj liczby tak, jak pokazuje je BIOS."), I(u.RFC));
                }
                else
                {
                    if (die == null || (die.Path != Ddr4Path.Full && !BiosTuneDdr4.MildRfc(die)))
                        return Skip(step, T("bt_intel_skip_rfc4b", "tRFC zostaje z profilu XMP: kość nie jest pewnie rozpoznana albo jej tRFC schodzi niżej tylko z wyższym napięciem, a na tej ścieżce napięcia nie zmieniamy (zbyt niskie tRFC daje błędy dopiero w cieple)."));
                    // On the full path, each configured ns target becomes a rung, after Tight
                    // keeps the current value if it is already lower; Down then discards such
                    // non-lowering rungs. The mild path emits at most one rung, at the die's upper
                    // ns bound.
                    if (die.Path == Ddr4Path.Full)
                    {
                        foreach (var ns in d4.RfcNs)
                            Down(Tight(u?.RFC, Ns(ns)));
                    }
                    else
                        Down(Tight(u?.RFC, Ns(die.RfcNsHigh)));
                    // Converts the read tRFC back to nanoseconds for the explanation text. For
                    // example, 560 cycles at 3200 MT/s gives 350 ns. Missing data gives 0.
                    var nowNs = u is { RFC: not 0 } && u.FrequencyMt > 0 ? u.RFC * 2000d / u.FrequencyMt : 0d;
                    why = die.Path != Ddr4Path.Full
                        ? F(T("bt_intel_rule_rfc4_mild", "Profile XMP mają zwykle tRFC ok. 350 ns (teraz {0:0} ns). Dla tej kości typowo {1}-{2} ns, a jej tRFC nie zależy od napięcia (integralfx), więc ustawiamy górną granicę, {2} ns, bez zmiany napięcia."), nowNs, die.RfcNsLow, die.RfcNsHigh)
                        : F(T("bt_am4_rule_v2_4", "tRFC od {1} ns, potem w dół do {2} ns, z testem po każdym kroku (B-die zwykle schodzi do {0}-{2} ns, przy {3:0.00} V). B-die daje błędy powyżej ok. 45 °C: przy wysokim obciążeniu przyda się przepływ powietrza nad pamięcią."), die.RfcNsLow, d4.RfcNs[0], d4.RfcNs[^1], d4.Volt.VdimmMax);
                }
                return new BiosTuneStepPlan { Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = t.Rfc, Why = (why + " " + dieLine).Trim(), Changes = changes };
            }
            case 5:
            {
                // Every target is computed first and then emitted as a row. Targets that pass
                // through Tight never rise above a non-zero value that the BIOS already has.
                uint rrds, rrdl, faw, wtrs, wtrl, rtp, wr, rasMin;
                if (i.Ddr5)
                {
                    var sec = rd.Secondary;
                    rrds = Tight(u?.RRDS, sec.Rrds);
                    rrdl = Tight(u?.RRDL, sec.Rrdl);
                    wtrs = sec.Wtrs;
                    wtrl = sec.Wtrl;
                    rtp = Tight(u?.RTP, sec.Rtp);
                    wr = Tight(u?.WR, sec.Wr);
                    rasMin = sec.RasMin;
                    // tFAW is at least four times tRRD_S and at least the rule minimum. For
                    // example, with tRRD_S of 4 and a minimum of 16, the target is 16, unless the
                    // current value is already lower.
                    faw = Tight(u?.FAW, Math.Max(sec.FawMin, 4u * rrds));
                }
                else
                {
                    var sec = d4.Secondary;
                    // The full DDR4 path uses tighter tRRD and tRTP targets; every other DDR4 die
                    // uses the mild set.
                    var rrd = die != null && die.Path == Ddr4Path.Full ? sec.Full : sec.Mild;
                    rrds = Tight(u?.RRDS, rrd.Rrds);
                    rrdl = Tight(u?.RRDL, rrd.Rrdl);
                    wtrs = sec.Wtrs;
                    wtrl = sec.Wtrl;
                    rtp = Tight(u?.RTP, rrd.Rtp);
                    rasMin = d4.Primary.RasMin;
                    faw = Tight(u?.FAW, Math.Max(sec.FawMin, 4u * rrds));
                    // On DDR4, tWR is derived as twice tRTP. For example, a tRTP of 6 gives a tWR
                    // target of 12.
                    wr = Tight(u?.WR, 2u * rtp);
                }
                // tRAS needs a tRCD; when none was read, 40 for DDR5 or 20 for DDR4 is assumed.
                var rcd = u is { RCDRD: not 0 } ? u.RCDRD : i.Ddr5 ? 40u : 20u;
                var ras = Tight(u?.RAS, Math.Max(rasMin, rcd + rtp));
                // A tRAS row is added only for DDR5 or for the full DDR4 path, because mild DDR4
                // keeps its primary timings.
                var withRas = i.Ddr5 || die?.Path == Ddr4Path.Full;
                var changes = new List<BiosTuneChange>
                {
                    c("rrds", "tRRD_S", Tus(u?.RRDS), I(rrds), "RRDS", 0),
                    c("rrdl", "tRRD_L", Tus(u?.RRDL), I(rrdl), "RRDL", 0),
                    c("faw", "tFAW", Tus(u?.FAW), I(faw), "FAW", 0),
                    c("wtrs", "tWTR_S", "?", I(wtrs), "", 0),
                    c("wtrl", "tWTR_L", "?", I(wtrl), "", 0),
                    c("rtp", "tRTP", Tus(u?.RTP), I(rtp), "RTP", 0),
                    c("wr", "tWR", Tus(u?.WR), I(wr), i.Ddr5 ? "" : "WR", 0),
                };
                if (withRas)
                    changes.Add(c("ras", "tRAS", Tus(u?.RAS), I(ras), "RAS", 0));
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "low", TestMinutes = t.Secondary,
                    Why = (T("bt_intel_rule_sec", "Drugorzędne prawie nie zależą od napięcia, a profile XMP mają je luźne. Zmieniamy po jednym, wartości już niższe od celu zostają. tFAW = 4 × tRRD_S, tRAS = tRCD + tRTP. tWTR nie odczytuję na Intelu, więc po restarcie sprawdź je sam w BIOS-ie.")
                        + (i.Ddr5 ? " " + T("bt_intel_rule_sec_wr5", "tWR na DDR5 odczytuję z dokładnością do 1, więc go nie weryfikuję.") : "") + " " + dieLine).Trim(),
                    Changes = changes,
                };
            }
            case 6:
            {
                if (i.Ddr5)
                {
                    if (!i.Hynix5)
                        return Skip(step, T("bt_intel_skip_pri5", "Główne timingi zostają z profilu: na kościach innych niż Hynix (albo nierozpoznanych) prowadzimy ścieżką Bezpiecznie."));
                    var pri = rd.Primary;
                    // Above the rule's data-rate limit, the looser goal applies. mt here may be
                    // the 6000 fallback when no frequency was read.
                    var goal = mt <= pri.AboveMt ? pri.Goal : pri.GoalAbove;
                    var rcd = u is { RCDRD: not 0 } ? u.RCDRD : 40u;
                    var rp = u is { RP: not 0 } ? u.RP : 40u;
                    var rtp = u is { RTP: not 0 } ? u.RTP : 14u;
                    var rcdNow = Tus(u?.RCDRD);
                    var rpNow = Tus(u?.RP);
                    var rasNow = Tus(u?.RAS);
                    var changes = new List<BiosTuneChange>();
                    var rung = 0;
                    // Lowers the larger of tRCD and tRP one step per rung until it reaches the
                    // goal or the rung limit. For example, with both at 40, a step of 2 and a goal
                    // of 36, there are two rungs: 38 and then 36. tRCD and tRP never go above
                    // their own current values.
                    for (var top = Math.Max(rcd, rp); top > goal && rung < pri.Rungs; rung++)
                    {
                        top = Math.Max(goal, top - pri.Step);
                        var rcdTo = Math.Min(rcd, top);
                        var rpTo = Math.Min(rp, top);
                        // Each rung recomputes tRAS from the new tRCD plus tRTP, with the DDR5
                        // minimum as a floor. All three rows share the rung index, so they are
                        // applied and tested together.
                        var rasTo = Math.Max(rd.Secondary.RasMin, rcdTo + rtp);
                        changes.Add(c("rcd", "tRCD", rcdNow, I(rcdTo), "RCDRD", rung));
                        changes.Add(c("rp", "tRP", rpNow, I(rpTo), "RP", rung));
                        changes.Add(c("ras", "tRAS", rasNow, I(rasTo), "RAS", rung));
                        rcdNow = I(rcdTo);
                        rpNow = I(rpTo);
                        rasNow = I(rasTo);
                    }
                    return new BiosTuneStepPlan
                    {
                        Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = t.Primary,
                        Why = (F(T("bt_intel_rule_pri5", "tRCD i tRP schodzą po {0} z testem po każdym kroku, do {1} (Hynix przy ok. {2} MT/s), tRAS przeliczone. CL zostaje: niższe zwykle wymaga wyższego napięcia. Na obecnym napięciu."), pri.Step, goal, Math.Round(mt / 100d) * 100d)
                            + " " + VoltLine(true, Fan(d)) + " " + dieLine).Trim(),
                        Changes = changes,
                    };
                }
                if (die == null || die.Path != Ddr4Path.Full)
                    return Skip(step, T("bt_am4_skip_primary", "Na ścieżce łagodnej główne timingi zostają z profilu XMP: ta kość słabo je skaluje albo nie jest pewnie rozpoznana."));
                var p = d4.Primary;
                // The CL/tRCD/tRP target set depends on whether the data rate is within the rule's
                // limit; the VDIMM row always asks for the rule ceiling.
                var cas = mt <= p.UpToMt ? p.Low : p.High;
                var cl = Tight(u?.CL, cas.Cl);
                var rcd4 = Tight(u?.RCDRD, cas.Rcd);
                var rp4 = Tight(u?.RP, cas.Rp);
                var rtp4 = u is { RTP: not 0 } ? u.RTP : p.Rtp;
                var ras4 = Tight(u?.RAS, Math.Max(p.RasMin, rcd4 + rtp4));
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = t.Primary,
                    Why = (F(T("bt_am4_rule_3", "Cele dla Samsung B-die: CL{0} przy 3200-3600 MT/s wymaga zwykle VDIMM {1:0.00} V (sufit aplikacji). tRAS = tRCD + tRTP (min. {2}), tRC = tRAS + tRP. Błąd testu: cofnij ostatni timing o 1."), p.Low.Cl, d4.Volt.VdimmMax, p.RasMin)
                        + " " + VoltLine(false, Fan(d)) + " " + dieLine).Trim(),
                    Changes = new[]
                    {
                        c("vdimm", "VDIMM", T("bt_am4_vdimm_now", "XMP"), d4.Volt.VdimmMax.ToString("0.00", CultureInfo.InvariantCulture) + " V", "", 0),
                        c("cl", "tCL", Tus(u?.CL), I(cl), "CL", 0),
                        c("rcd", "tRCD", Tus(u?.RCDRD), I(rcd4), "RCDRD", 0),
                        c("rp", "tRP", Tus(u?.RP), I(rp4), "RP", 0),
                        c("ras", "tRAS", Tus(u?.RAS), I(ras4), "RAS", 0),
                    },
                };
            }
            case 7:
                return Skip(step, T("bt_intel_skip_ter", "Czasów przełączania odczyt/zapis (tRDRD, tWRWR, tRDWR, tWRRD) na Intelu jeszcze nie odczytuję, więc nie sprawdzę, czy weszły. Zostają na Auto."));
            case 8:
            {
                // tREFI targets come from the hottest module temperature recorded in this session.
                // When there is no reading, the text falls back to the hot-case value.
                var dimmMax = BiosTuneStage.DimmMax(s);
                // In Gear 2 the controller counts tREFI at half the memory clock, so every shown
                // value and the target are divided by 2.
                var div = u is { Gear: >= 2 } ? 2u : 1u;
                var refi = rd.Refi;
                var target = BiosTuneStage.RefiFor(dimmMax) / div;
                var why = dimmMax is { } hot
                    ? F(T("bt_rule_v2_refi", "tREFI według zmierzonej temperatury modułów: najwyżej {0:0} °C w testach tej sesji. Poniżej {1} °C: {2}, {1}-{3} °C: {4}, wyżej: {5}. Test godzinę z rozgrzanymi modułami; jeśli w teście zrobi się cieplej niż próg, krok jest niezdany."), hot, refi.CoolBelow, refi.Cool / div, refi.WarmUpTo, refi.Warm / div, refi.Hot / div)
                    : F(T("bt_rule_v2_refi_none", "Nie mam odczytu temperatury modułów, więc bezpieczne {0}. Wyższe tREFI tylko przy chłodnych modułach (poniżej {1} °C pod testem), bo pamięć rzadziej odświeżana gubi dane w cieple."), refi.Hot / div, refi.CoolBelow);
                if (div == 2)
                    why = why + " " + T("bt_intel_rule_refi_g2", "W Gear 2 BIOS i kontroler Intela liczą tREFI w taktach kontrolera (połowa zegara pamięci), dlatego liczby są o połowę mniejsze niż na AMD przy tym samym czasie.");
                // When the current tREFI is already at or above the target, the step is skipped
                // rather than lowering it.
                if (u is { REFI: not 0 } && target <= u.REFI)
                    return Skip(step, F(T("bt_intel_skip_refi", "tREFI ({0}) jest już na poziomie celu albo wyżej; zostaje."), I(u.REFI)) + " " + why);
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = t.Refi, Why = why,
                    Changes = new[] { c("trefi", "tREFI", Tus(u?.REFI), I(target), "REFI", 0) },
                };
            }
            case 10:
                return Skip(step, T("bt_intel_skip_cpumore", "Na Intelu ta wersja konfiguratora prowadzi tylko pamięć. Procesor zostaje na profilu Intel Default Settings."));
            case 11:
                return Skip(step, T("bt_intel_skip_fclk", "Intel nie ma FCLK jak AMD. Zegar pierścienia i System Agent zostają na Auto."));
            // Step 9, and any other number not handled above, gets the validation plan numbered 9
            // with no BIOS changes.
            default:
                return new BiosTuneStepPlan
                {
                    Number = 9, Title = TitleOf(9), Risk = "low", TestMinutes = t.Validate,
                    Why = T("bt_rule_8", "Bez zmian w BIOS-ie. Długi test potwierdza całość; potem szybki benchmark przed / po."),
                    Changes = Array.Empty<BiosTuneChange>(),
                };
        }
    }

    // ---------------------------------------------------------------- szczegóły

    public static void AddItems(List<BiosTuneItem> items, BiosGuideReport report, AmdUmcTimings? u, Dictionary<string, BiosTuneDeclared> declared, BiosTuneIntelInfo i)
    {
        var en = CultureInfo.InvariantCulture;
        var pl = CultureInfo.CurrentCulture;

        // Rows are added in a fixed order: profile, microcode, die, then the timing-based rows.
        // Without timings, the list stops after the timings-unavailable row. The profile row
        // rounds the data rate to the nearest hundred, so 3199 shows as 3200.
        items.Add(new BiosTuneItem
        {
            Title = T("bt_intel_row_xmp", "Profil XMP"),
            Detail = u == null ? T("bt_intel_row_xmp_unread", "Bez odczytu timingów nie rozpoznam, czy profil działa.")
                : i.XmpOn ? T("bt_row_expo_on", "Profil producenta pamięci jest włączony.")
                : T("bt_row_expo_jedec", "Pamięć pracuje na ustawieniach domyślnych (JEDEC). Włączenie profilu to pierwszy krok."),
            Value = u is { FrequencyMt: > 0 } ? (Math.Round(u.FrequencyMt / 100d) * 100d) + " MT/s · CL" + u.CL : "",
            Source = BiosTuneSource.Read, Level = u == null ? BiosTuneLevel.Unread : i.XmpOn ? BiosTuneLevel.Tuned : BiosTuneLevel.Check,
        });
        // Mikrokod (13./14. gen).
        if (i.Raptor)
        {
            // Here too, a microcode of 0 means it was not read, and the row is marked Unread
            // rather than Check.
            var bad = i.Microcode > 0 && i.Microcode < R.MicrocodeMin;
            var good = "0x" + R.MicrocodeMin.ToString("X", en);
            items.Add(new BiosTuneItem
            {
                Title = T("bt_intel_row_ucode", "Mikrokod (13. i 14. gen)"),
                Detail = i.Microcode == 0 ? F(T("bt_intel_row_ucode_unread", "Nie odczytałem. Wymagany {0} albo nowszy: sprawdź wersję BIOS-u."), good)
                    : bad ? F(T("bt_intel_row_ucode_old", "Starszy niż {0} (poprawka Vmin shift). Najpierw aktualizacja BIOS-u, dopiero potem strojenie."), good)
                    : F(T("bt_intel_row_ucode_ok", "Ma poprawkę Vmin shift (wymagany {0} albo nowszy)."), good),
                Value = i.Microcode > 0 ? "0x" + i.Microcode.ToString("X", en) : "",
                Source = BiosTuneSource.Read, Level = i.Microcode == 0 ? BiosTuneLevel.Unread : bad ? BiosTuneLevel.Check : BiosTuneLevel.Tuned,
            });
        }

        // The DDR4 die row's detail goes in order: unknown key, then an unconfirmed guess, then
        // text for the classified path. The source depends on whether the die was read with
        // certainty.
        if (!i.Ddr5 && i.Ddr4 is { } die)
        {
            items.Add(new BiosTuneItem
            {
                Title = T("bt_am4_row_die", "Kość pamięci (die)"),
                Detail = die.Key == "nieznane" ? T("bt_intel_row_die_unknown", "Nie rozpoznałem kości. Prowadzę ostrożnie: główne timingi, tRFC i napięcia zostają z profilu.")
                    : !die.Sure ? T("bt_am4_row_die_guess", "Kość zgadnięta, nie odczytana z SPD. Do potwierdzenia naklejką; do tego czasu ścieżka łagodna.")
                    : die.Path switch
                    {
                        Ddr4Path.Full => T("bt_am4_row_die_full", "Dobrze skaluje się napięciem: pełna ścieżka (główne timingi i tRFC też)."),
                        Ddr4Path.Mild => BiosTuneDdr4.MildRfc(die)
                            ? T("bt_ddr4_row_die_mild_rfc", "Ścieżka łagodna: drugorzędne, tRFC do górnej granicy typowej dla tej kości (nie zależy od napięcia), główne z profilu.")
                            : T("bt_ddr4_row_die_mild", "Ścieżka łagodna: drugorzędne; główne i tRFC z profilu."),
                        _ => T("bt_am4_row_die_profile", "Ta kość słabo reaguje na strojenie: zostajemy przy profilu XMP."),
                    },
                Value = die.Name + " · " + BiosTuneDdr4.PathText(die.Path),
                Source = die.Sure ? BiosTuneSource.SpdNoAi : BiosTuneSource.Guessed,
                Level = die.Sure ? BiosTuneLevel.Tuned : BiosTuneLevel.Ok,
            });
        }

        if (i.Ddr5)
            items.Add(new BiosTuneItem
            {
                Title = T("bt_intel_row_die5", "Kości pamięci"),
                Detail = i.Hynix5 ? T("bt_intel_row_die5_hynix", "SK Hynix: główne timingi też stroimy (po 2 w dół z testem).")
                    : T("bt_intel_row_die5_other", "Inne niż Hynix albo nierozpoznane: główne timingi zostają z profilu (ścieżka Bezpiecznie)."),
                Value = i.Die5,
                Source = report.Ram?.SpdRead == true ? BiosTuneSource.SpdNoAi : BiosTuneSource.Guessed,
                Level = i.Hynix5 ? BiosTuneLevel.Tuned : BiosTuneLevel.Ok,
            });

        // Without controller timings, only the row about the failed read or the missing driver is
        // added, and the method returns before any timing-based row.
        if (u == null)
        {
            items.Add(new BiosTuneItem
            {
                Title = T("bt_row_timings", "Timingi pamięci"),
                Detail = report.HasPawnIo ? T("bt_timings_fail", "Nie udało się odczytać kontrolera pamięci. Spróbuj „Odczytaj ponownie”.") : T("bt_timings_pawn", "Bez sterownika PawnIO nie odczytam timingów z kontrolera pamięci."),
                Source = BiosTuneSource.Read, Level = BiosTuneLevel.Unread,
            });
            return;
        }
        // Gear i Command Rate.
        var gearOk = u.Gear == GearTarget(i, u);
        // Gear is judged against the same GearTarget as steps 2 and BuildSteps, so the row and the
        // step state agree.
        items.Add(new BiosTuneItem
        {
            Title = T("bt_intel_row_gear", "Gear i Command Rate"),
            Detail = !gearOk ? F(T("bt_intel_row_gear_fix", "Kontroler w Gear {0}, a przy tej częstotliwości lepszy jest Gear {1} (krok 2)."), u.Gear, GearTarget(i, u))
                : i.Ddr5 ? T("bt_intel_row_gear5", "Gear 2 i 2T: normalne ustawienie DDR5 na Intelu.")
                : u.Cmd2T != 0 ? T("bt_intel_row_gear4_2t", "Gear 1 (najniższe opóźnienie). Command Rate 2T: spróbujemy 1T (krok 3).")
                : T("bt_intel_row_gear4_ok", "Gear 1 i 1T: najniższe opóźnienie."),
            Value = "Gear " + u.Gear + " · " + (u.Cmd2T != 0 ? "2T" : "1T"),
            Source = BiosTuneSource.Read,
            Level = !gearOk ? BiosTuneLevel.Check : (i.Ddr5 || u.Cmd2T == 0) ? BiosTuneLevel.Tuned : BiosTuneLevel.Ok,
        });
        // Primary.
        items.Add(new BiosTuneItem
        {
            Title = T("bt_row_primary", "Główne timingi"),
            Detail = F(T("bt_intel_row_primary_d", "tCL-tRCD-tRP-tRAS · tCWL {0} · tRTP {1}"), u.CWL, u.RTP),
            Value = u.Primary, Source = BiosTuneSource.Read, Level = BiosTuneLevel.Check,
        });

        // The tRFC row needs both a non-zero tRFC and a known data rate for the ns conversion, and
        // is left out otherwise.
        if (u.RFC > 0 && u.FrequencyMt > 0)
        {
            // For example, a tRFC of 560 at 3200 MT/s shows as 350 ns.
            var ns = u.RFC * 2000d / u.FrequencyMt;
            var d4 = i.Ddr4;
            items.Add(new BiosTuneItem
            {
                Title = "tRFC",
                Detail = i.Ddr5 ? T("bt_intel_row_trfc5", "Wartość tak jak w BIOS-ie. Jednostkę w Gear 2 jeszcze potwierdzamy, dlatego krok tRFC schodzi procentowo od obecnej wartości.")
                    : d4 is { RfcNsHigh: > 0 }
                        ? F(T("bt_am4_row_trfc_die", "{0} ns. Typowo dla tej kości {1}-{2} ns (integralfx)."), Math.Round(ns).ToString("0", en), d4.RfcNsLow, d4.RfcNsHigh)
                        : F(T("bt_am4_row_trfc", "{0} ns."), Math.Round(ns).ToString("0", en)),
                Value = u.RFC.ToString(en), Source = BiosTuneSource.Read, Level = BiosTuneLevel.Check,
            });
        }

        // Large read values of tRRD_L, tWR or tFAW are taken as untouched profile or Auto values,
        // and the row points to step 5.
        var secCheap = i.Ddr5 ? u.RRDL >= 12 || u.WR >= 60 : u.RRDL >= 8 || u.FAW >= 32;
        items.Add(new BiosTuneItem
        {
            Title = T("bt_row_secondary", "Drugorzędne"),
            Detail = secCheap ? T("bt_am4_row_secondary_fix", "Wyglądają na wartości z profilu albo Auto: zwykle łatwy zysk opóźnienia (krok 5).") : T("bt_row_secondary_ok", "Wartości już ustawione ręcznie."),
            Value = "tRRD " + u.RRDS + "/" + u.RRDL + " · tFAW " + u.FAW + " · tWR " + u.WR,
            Source = BiosTuneSource.Read, Level = secCheap ? BiosTuneLevel.Check : BiosTuneLevel.Tuned,
        });

        if (u.REFI > 0)
        {
            var gd = u.Gear >= 2 ? 2u : 1u;
            // Converts tREFI to microseconds, doubling the count in Gear 2 or above. For example,
            // 12480 at 3200 MT/s in Gear 1 is 7.8 µs, which is below 10, so the row is flagged for
            // raising.
            var refiMs = u.REFI * gd * 2000d / u.FrequencyMt / 1000d;
            var low = refiMs < 10;
            items.Add(new BiosTuneItem
            {
                Title = "tREFI", Detail = low ? T("bt_row_trefi_low", "Wartość domyślna. Podniesienie (przy chłodnych modułach) daje zysk.") : T("bt_row_trefi_ok", "Wartość podniesiona."),
                Value = u.REFI.ToString(en) + " (" + refiMs.ToString("0.0", pl) + " µs)",
                Source = BiosTuneSource.Read, Level = low ? BiosTuneLevel.Check : BiosTuneLevel.Tuned,
            });
        }

        // Napięcia. Intel nie odczytuje napięć pamięci, więc do porównania bierzemy wartość podaną przez użytkownika.
        var fan = declared.TryGetValue("fan", out var fd) && fd.Value == "yes";
        // Memory voltage cannot be read on Intel, so the declared "vdd" answer is parsed instead.
        // With no answer, the value is 0 and the row stays at Limit.
        var volt = declared.TryGetValue("vdd", out var vd) ? BiosTuneDiagnosis.Volt(vd.Value) : 0;
        // The row is flagged for a check only when the declared voltage exceeds the applicable
        // ceiling by more than 0.005 V. That ceiling is the DDR5 VDD limit, with or without fan,
        // or the DDR4 VDIMM maximum.
        items.Add(new BiosTuneItem
        {
            Title = T("bt_intel_row_volt", "Napięcia (sufity konfiguratora)"),
            Detail = VoltLine(i.Ddr5, fan) + (declared.TryGetValue("vdd", out var v) ? " " + F(T("bt_intel_row_volt_decl", "Podane przez Ciebie: {0} V."), v.Value) : " " + T("bt_intel_row_volt_ask", "Nie odczytuję ich na Intelu; napięcie pamięci podaj w „Uzupełnij dane”.")),
            Value = declared.TryGetValue("vdd", out var vv) ? vv.Value + " V" : "",
            Source = declared.ContainsKey("vdd") ? BiosTuneSource.YouSaid : BiosTuneSource.Guessed,
            Level = volt > (i.Ddr5 ? (fan ? R.VddMaxFan : R.VddMax) : BiosTuneRuleData.Current.Ddr4.Volt.VdimmMax) + 0.005 ? BiosTuneLevel.Check : BiosTuneLevel.Limit,
        });
    }
}
