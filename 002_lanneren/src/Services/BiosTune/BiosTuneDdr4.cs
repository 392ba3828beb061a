/*
 * Turns a DDR4 (AM4) memory identity and the current controller timings into a tuning plan.
 * Classify maps the first detected module's maker, die and density text to a die record. That
 * record's path (full, mild or profile only) gates the later steps. BuildSteps produces the
 * eleven-entry before/after strip from live timings, the profile flag and the PBO snapshot.
 * ForStep expands one numbered step into a plan whose change rows all come from the supplied
 * factory. Targets, thresholds and voltage ceilings are read through R4 at each use, and Tighter
 * keeps any live timing already lower than its target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using lanneren.Core;

namespace lanneren.Services.BiosTune;

/// <summary>
/// Die classifier + step builder for AM4 (DDR4).
/// Die data and thresholds come from the rule data (ddr4 section).
/// There is no refresh (tREFI) control on AM4.
/// </summary>
internal static class BiosTuneDdr4
{
    /// <summary>
    /// Reads BiosTuneRuleData.Current on every access, so each property and call uses the rule data
    /// current at that moment rather than a value captured once.
    /// </summary>
    static BiosTuneRuleData.Ddr4Data R4 => BiosTuneRuleData.Current.Ddr4;

    /// <summary>Voltage policy (AM4 ceilings), taken from the rule data.</summary>
    public static double SocMax => R4.Volt.SocMax;      // Vsoc ceiling
    public static double SocStart => R4.Volt.SocStart;  // reasonable Vsoc start for DDR4
    public static double SocNegative => R4.Volt.SocNegative;
    public static double VddgMax => R4.Volt.VddgMax;
    public static double VddgBelowSoc => R4.Volt.VddgBelowSoc;
    public static double VddpMax => R4.Volt.VddpMax;
    public static double VddpBelowVdimm => R4.Volt.VddpBelowVdimm;
    public static double VdimmMax => R4.Volt.VdimmMax;
    /// <summary>
    /// FclkSweet is the goal quoted in the step 2 note and the FCLK reason text; FclkTop caps the
    /// FCLK goal in step 2 and in FclkStep.
    /// </summary>
    public static int FclkSweet => R4.Fclk.Sweet;
    public static int FclkTop => R4.Fclk.Top;
    static string T(string key, string fallback) => LangExtension.Get(key, fallback);
    // Format with fallback to the raw text if an arg mismatches.
    static string F(string format, params object[] args)
    {
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // A localized format with more placeholders than arguments lands here, and its
            // unformatted text, placeholders included, is shown instead of an exception.
            return format;
        }
    }
    public static Ddr4Die Classify(RamIdentityReport? ram)
    {
        // Only the first module is inspected; a null report or empty module list leaves every text
        // empty, which falls through to the unknown die.
        var m = ram?.Modules.FirstOrDefault();
        // Maker and die text are joined, so Has also matches a vendor name that appears only in
        // the die text.
        string maker = m?.DramMaker + " " + m?.Die;
        string die = m?.Die ?? "";
        string density = m?.DensityText ?? "";
        // Die text containing '(' counts as uncertain, and empty die text is never certain.
        bool sure = die.Length > 0 && !die.Contains('(');
        // Missing density counts as 8 Gb, so Samsung, Hynix and Micron Rev.E dies still match when
        // density is unknown.
        bool eightGb = density.StartsWith("8", StringComparison.Ordinal) || density.Length == 0;
        bool sixteenGb = density.StartsWith("16", StringComparison.Ordinal);
        bool Has(string s) => maker.Contains(s, StringComparison.OrdinalIgnoreCase);
        bool IsDie(char c) => die.Contains(c + "-die", StringComparison.OrdinalIgnoreCase);
        // Vendors are tried in order Samsung, Micron/Crucial, Hynix, Nanya, and the first matching
        // die wins.
        if (Has("Samsung") && eightGb)
        {
            // Samsung B-die gets the full path only when the die is certain; otherwise the same
            // die falls back to the mild path.
            if (IsDie('B')) return new Ddr4Die("samsung_8gb_b", "Samsung 8 Gb B-die", sure ? Ddr4Path.Full : Ddr4Path.Mild, sure, 1.45, 120, 180);
            if (IsDie('C')) return new Ddr4Die("samsung_8gb_c", "Samsung 8 Gb C-die", Ddr4Path.ProfileOnly, sure, 1.35, 300, 340);
            if (IsDie('D')) return new Ddr4Die("samsung_8gb_d", "Samsung 8 Gb D-die", Ddr4Path.Mild, sure, 1.4, 0, 0);
        }
        if ((Has("Micron") || Has("Crucial")))
        {
            if (IsDie('E') && eightGb) return new Ddr4Die("micron_8gb_e", "Micron 8 Gb Rev.E", Ddr4Path.Mild, sure, 1.4, 280, 310);
            if (IsDie('B') && sixteenGb) return new Ddr4Die("micron_16gb_b", "Micron 16 Gb Rev.B", Ddr4Path.Mild, sure, 1.4, 280, 310);
            // Rev.B at 8 Gb also needs a known density, because an empty density would otherwise
            // satisfy eightGb.
            if (IsDie('B') && eightGb && density.Length > 0) return new Ddr4Die("micron_8gb_b", "Micron 8 Gb Rev.B", Ddr4Path.ProfileOnly, sure, 1.35, 0, 0);
        }
        if (Has("Hynix") && eightGb)
        {
            // D is tested before C and A/M, so die text that matches several letters takes the
            // first.
            if (IsDie('D')) return new Ddr4Die("hynix_8gb_djr", "Hynix 8 Gb DJR (D-die)", Ddr4Path.Mild, sure, 1.45, 240, 260);
            if (IsDie('C')) return new Ddr4Die("hynix_8gb_cjr", "Hynix 8 Gb CJR (C-die)", Ddr4Path.Mild, sure, 1.4, 260, 280);
            if (IsDie('A') || IsDie('M')) return new Ddr4Die("hynix_8gb_afr_mfr", "Hynix 8 Gb AFR / MFR", Ddr4Path.ProfileOnly, sure, 1.35, 260, 280);
        }
        // Nanya matches regardless of density or die letter.
        if (Has("Nanya"))
            return new Ddr4Die("nanya", "Nanya", Ddr4Path.ProfileOnly, sure, 1.35, 150, 170);
        // Fallback for anything unmatched, including a null report: mild path, never certain,
        // zeros for the numeric fields. MildRfc therefore rejects it, and step 4 is skipped.
        return new Ddr4Die("nieznane", T("bt_am4_die_unknown", "nieznane"), Ddr4Path.Mild, false, 0d, 0, 0);
    }

    /// <summary>
    /// Mild path that may still move tRFC: only for Micron dies recognised with certainty,
    /// up to the die's upper ns bound.
    /// </summary>
    public static bool MildRfc(Ddr4Die d) =>
        d.Path == Ddr4Path.Mild && d.Sure && d.RfcNsHigh > 0
        && d.Key is "micron_8gb_e" or "micron_16gb_b";

    /// <summary>
    /// Any path other than Full or Mild, ProfileOnly included, gets the profile-only text.
    /// </summary>
    public static string PathText(Ddr4Path p) => p switch
    {
        Ddr4Path.Full => T("bt_am4_path_full", "pełna"),
        Ddr4Path.Mild => T("bt_am4_path_mild", "łagodna"),
        _ => T("bt_am4_path_profile", "tylko profil"),
    };

    /// <summary>Before / after strip. Refresh is not exposed on AM4.</summary>
    public static List<BiosTuneStep> BuildSteps(AmdUmcTimings? umc, bool xmp, AmdPboSnapshot pbo, Ddr4Die die)
    {
        var fclkNow = pbo?.FclkMhz;
        // Step 3 counts as applied when GDM, power down and 2T command rate all read 0; a null umc
        // leaves it unapplied.
        bool fclkOn = umc is { GDM: 0, PDM: 0, Cmd2T: 0 };
        bool full = die.Path == Ddr4Path.Full;
        bool skip = die.Path == Ddr4Path.ProfileOnly;
        string confirm = T("bt_step_confirm", "do potwierdzenia testem");
        string fromProfile = T("bt_am4_from_profile", "z profilu");
        // Memory is at the sweet spot when FCLK lies within 20 MHz of half the transfer rate, e.g.
        // 3600 MT/s with FCLK 1800 differs by 0. This needs both a positive rate and a read FCLK.
        bool memSweet = umc is { FrequencyMt: > 0f }
                        && fclkNow is float fc && Math.Abs(fc - umc.FrequencyMt / 2f) < 20f;
        var cpu = BiosTuneDiagnosis.CpuBaseStep(pbo);
        var testMin = R4.TestMin;
        // The list always ends with eleven entries: the CPU base step, step 2, five entries for
        // 3–7 from either branch, then 8 to 11.
        var steps = new List<BiosTuneStep>
        {
            new()
            {
                // Number, minutes, state and note are copied from the shared CPU base step; only
                // the title is computed here.
                Number = cpu.Number, Title = TitleOf(cpu.Number), TestMinutes = cpu.TestMinutes, State = cpu.State, Note = cpu.Note,
            },
            new()
            {
                Number = 2, Title = TitleOf(2), TestMinutes = testMin.Expo,
                State = xmp && memSweet ? BiosTuneStepState.Done : BiosTuneStepState.Todo,
                Note = !xmp ? T("bt_step_1_off", "włącz profil") : memSweet ? T("bt_step_1_on", "włączone") : F(T("bt_am4_step_7_goal", "cel {0} · 1:1"), FclkSweet),
            },
        };
        // Profile-only dies show steps 3–7 as done with a "from profile" note, so nothing is
        // suggested for them.
        if (skip)
        {
            foreach (var n in new[] { 3, 4, 5, 6, 7 })
                steps.Add(InfoStep(n, fromProfile));
        }
        else
        {
            // When the step 3 settings already read as applied, the step asks for a stability test
            // instead of showing the 1T target.
            steps.Add(new BiosTuneStep { Number = 3, Title = TitleOf(3), TestMinutes = testMin.Gdm, State = fclkOn ? BiosTuneStepState.Verify : BiosTuneStepState.Todo, Note = fclkOn ? confirm : "1T" });
            // tRFC is offered on the full path or for a certain Micron mild die; step 6 is offered
            // only on the full path.
            steps.Add(full || MildRfc(die) ? TodoStep(4, testMin.Rfc, "tRFC") : InfoStep(4, fromProfile));
            steps.Add(TodoStep(5, testMin.Secondary, "tRRD, tWTR, tFAW"));
            steps.Add(full ? TodoStep(6, testMin.Primary, "tCL, tRCD, tRP") : InfoStep(6, fromProfile));
            steps.Add(TodoStep(7, testMin.Tertiary, "SCL, tRDWR, tWRRD"));
        }
        // Step 8 is always informational because the AM4 BIOS exposes no refresh interval.
        steps.Add(InfoStep(8, T("bt_am4_no_refi", "brak w BIOS-ie AM4")));
        steps.Add(TodoStep(9, testMin.Validate, testMin.Validate + " min"));
        // Step 10 uses a fixed 30 minutes rather than a rule-data value.
        steps.Add(TodoStep(10, 30, T("bt_st_cpu_more_note", "CO po 5 kroków")));
        // The note shows the current FCLK rounded to whole MHz when it was read.
        steps.Add(TodoStep(11, testMin.Fclk, fclkNow is float f ? string.Format(CultureInfo.CurrentCulture, T("bt_st_fclk_note", "{0}, opcjonalnie"), Math.Round(f)) : T("bt_st_fclk_note_none", "opcjonalnie")));
        return steps;
    }

    public static string TitleOf(int step) => BiosTuneStage.Title(step, true, false);

    /// <summary>
    /// c builds one change row from an id, a label, the current and target texts, a further name
    /// and an index. The index runs as a sequence only in the stepped tRFC list.
    /// </summary>
    public static BiosTuneStepPlan ForStep(int step, BiosTuneDiagnosis d, BiosTuneSessionData s, Func<string, string, string, string, string, int, BiosTuneChange> c)
    {
        var umc = d.Timings;
        // A missing die falls back to the unknown classification, which takes the mild path.
        var die = d.Ddr4 ?? Classify(null);
        // An unread or zero transfer rate defaults to 3600 MT/s, so cycle conversions and FCLK
        // goals still have a rate.
        float mt = umc is { FrequencyMt: > 0f } ? umc.FrequencyMt : 3600f;
        var rule = R4;
        var tm = rule.TestMin;
        bool full = die.Path == Ddr4Path.Full;
        // dieLine is appended to the reasons of steps 2 and 4–7, every skip and the FCLK step, but
        // not to step 3 or the validation plan.
        string dieLine = string.Format(CultureInfo.CurrentCulture, T("bt_am4_die_line", "Kość: {0} (ścieżka {1})."), die.Name, PathText(die.Path));
        var ic = CultureInfo.InvariantCulture;
        // Profile-only dies skip every timing step 3–7 before the switch is reached.
        if (die.Path == Ddr4Path.ProfileOnly && step is >= 3 and <= 7)
            return SkipStep(step, T("bt_am4_skip_profile", "Dla tej kości zostajemy przy profilu XMP: dalsze strojenie zwykle nic nie daje albo pogarsza stabilność."));
        switch (step)
        {
            case 2:
            {
                // The vendor comparison is exact and case-sensitive.
                string target = d.Vendor == "ASUS"
                    ? "DOCP"
                    : T("bt_am4_xmp_target", "Profile 1");
                // The current value shows the target name when the profile is already on,
                // otherwise Auto.
                var ch = new List<BiosTuneChange> { c("expo", "XMP", d.ExpoOn ? target : "Auto", target, "", 0) };
                // The memory-speed row appears only well below the minimum: with MinMt 3200, 2666
                // MT/s adds it but 3166 does not, since 3166 is not below 3150. mt > 0 always
                // holds here because of the default.
                if (mt > 0f && mt < rule.MinMt - 50)
                    ch.Add(c("memfreq", T("bt_am4_short_mem", "pamięć"), $"DDR4-{Math.Round(mt).ToString(ic)}", $"DDR4-{rule.MinMt.ToString(ic)}", "MT", 0));
                // The FCLK goal is half the higher of the actual and minimum rate, e.g. 3600 MT/s
                // gives 1800. It is suggested only when the read FCLK is off by at least 20 MHz
                // and the goal does not exceed FclkTop.
                int fclkGoal = (int)Math.Round(Math.Max(mt, rule.MinMt) / 2d);
                if (d.Fclk is float fc && Math.Abs(fc - fclkGoal) >= 20 && fclkGoal <= FclkTop)
                    ch.Add(c("fclk", "FCLK", Math.Round(fc).ToString(ic), fclkGoal.ToString(ic), "FCLK", 0));
                // UCLK and MCLK differing by 50 MHz or more is shown as the half-rate mode.
                if (d.Uclk is float uc && d.Mclk is float mc && Math.Abs(uc - mc) >= 50)
                    ch.Add(c("uclk", "UCLK", "UCLK=MEMCLK/2", "UCLK=MEMCLK", "", 0));
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "low", TestMinutes = tm.Expo,
                    Why = F(T("bt_am4_rule_v2_1", "Profil XMP producenta pamięci to bezpieczny punkt startu (na ASUS AM4 nazywa się DOCP). Cel: co najmniej {0} MT/s, a lepsze kości zostają na swoim profilu. Zegary w proporcji 1:1 (FCLK = MCLK = UCLK). Zysk bierzemy z niskich timingów, nie z MHz."), rule.MinMt) + " " + dieLine,
                    Changes = ch,
                };
            }
            case 3:
            {
                // Targets are fixed: GDM and PDM disabled and a 1T command rate. Current values
                // show '?' when unread.
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = tm.Gdm,
                    Why = T("bt_am4_rule_2", "Gear Down Mode zaokrągla CL w górę do parzystej i łagodzi sygnał, Power Down usypia pamięć. GDM off z 1T daje najniższe opóźnienie; gdy nie jest stabilne, wróć do GDM on z 1T (to też dobre ustawienie)."),
                    Changes = new[]
                    {
                        c("gdm", "GDM", OnOff(umc?.GDM), T("bt_off_full", "Disabled"), "GDM", 0),
                        c("cmd2t", "CR", umc == null ? "?" : umc.Cmd2T != 0 ? "2T" : "1T", "1T", "CMD2T", 0),
                        c("pdm", "PDM", OnOff(umc?.PDM), T("bt_off_full", "Disabled"), "PDM", 0),
                    },
                };
            }
            case 6:
            {
                // In Classify only a certain Samsung B-die gets the full path, so only that die
                // reaches the primary timing targets.
                if (!full)
                    return SkipStep(step, T("bt_am4_skip_primary", "Na ścieżce łagodnej główne timingi zostają z profilu XMP: ta kość słabo je skaluje albo nie jest pewnie rozpoznana."));
                var ue = rule.Primary;
                // The low target set applies at or below UpToMt, otherwise the high set.
                var g = mt <= ue.UpToMt ? ue.Low : ue.High;
                uint cl = Tighter(umc?.CL, g.Cl), rcd = Tighter(umc?.RCDRD, g.Rcd), rp = Tighter(umc?.RP, g.Rp);
                // tRTP comes from the live value when read, else the rule default, and is not
                // tightened here.
                uint rtp = umc is { RTP: > 0 } ? umc.RTP : ue.Rtp;
                // The tRAS goal uses the already tightened tRCD: e.g. tRCD 16 and tRTP 8 give 24
                // unless RasMin is larger. tRC then targets tRAS + tRP, say 24 + 16 = 40. Each
                // still keeps a lower live value.
                uint ras = Tighter(umc?.RAS, Math.Max(ue.RasMin, rcd + rtp));
                uint rc = Tighter(umc?.RC, ras + rp);
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = tm.Primary,
                    Why = F(T("bt_am4_rule_3", "Cele dla Samsung B-die: CL{0} przy 3200-3600 MT/s wymaga zwykle VDIMM {1:0.00} V (sufit aplikacji). tRAS = tRCD + tRTP (min. {2}), tRC = tRAS + tRP. Błąd testu: cofnij ostatni timing o 1."), ue.Low.Cl, VdimmMax, ue.RasMin) + " " + dieLine,
                    Changes = new[]
                    {
                        // first: VDIMM is left on XMP and not read here, the row shows the ceiling
                        c("vdimm", "VDIMM", T("bt_am4_vdimm_now", "XMP"), VdimmMax.ToString("0.00", ic) + " V", "", 0),
                        c("cl","tCL", U(umc?.CL), U(cl), "CL", 0),
                        c("rcd","tRCDRD", U(umc?.RCDRD), U(rcd), "RCDRD", 0),
                        c("rp","tRP", U(umc?.RP), U(rp), "RP", 0),
                        c("ras","tRAS", U(umc?.RAS), U(ras), "RAS", 0),
                        c("rc","tRC", U(umc?.RC), U(rc), "RC", 0),
                    },
                };
            }
            case 4:
            {
                // Mild path moves tRFC only when this die's upper ns bound is known.
                if (MildRfc(die))
                {
                    // Current tRFC in ns is cycles × 2000 / MT/s, e.g. 630 cycles at 3600 MT/s is
                    // 350 ns; it is 0 when unread.
                    double rfcNow = umc is { RFC: > 0 } && mt > 0f ? umc.RFC * 2000d / mt : 0;
                    // Cycles rounds up, so 300 ns at 3733 MT/s is 559.95, which becomes 560. A
                    // lower live value is kept.
                    uint rfcGoal = Tighter(umc?.RFC, Cycles(die.RfcNsHigh));
                    // When the live value already prints the same as the goal, the plan carries no
                    // changes.
                    return new BiosTuneStepPlan
                    {
                        Number = step, Title = TitleOf(step), Risk = "low", TestMinutes = tm.Rfc,
                        Why = F(T("bt_intel_rule_rfc4_mild", "Profile XMP mają zwykle tRFC ok. 350 ns (teraz {0:0} ns). Dla tej kości typowo {1}-{2} ns, a jej tRFC nie zależy od napięcia (integralfx), więc ustawiamy górną granicę, {2} ns, bez zmiany napięcia."), rfcNow, die.RfcNsLow, die.RfcNsHigh) + " " + dieLine,
                        Changes = U(umc?.RFC) == U(rfcGoal) ? Array.Empty<BiosTuneChange>() : new[]
                        {
                            c("trfc1","tRFC", U(umc?.RFC), U(rfcGoal), "RFC", 0),
                        },
                    };
                }
                // Reached by a mild-path die outside the Micron exception, or by a full-path die
                // with no upper ns bound.
                if (!full || die.RfcNsHigh <= 0)
                    return SkipStep(step, T("bt_am4_skip_trfc", "Na ścieżce łagodnej tRFC zostaje z profilu XMP. tREFI na AM4 nie jest dostępne w BIOS-ie."));
                var chr = new List<BiosTuneChange>();
                // last starts at the live tRFC text, '?' if unread, so the first row runs from it.
                string last = U(umc?.RFC);
                int k = 0;
                // Each ns value becomes a row only when its tightened cycle count differs from the
                // previous row. k numbers those rows 0, 1, 2…, so they are tried one test at a
                // time.
                foreach (double ns in rule.RfcNs)
                {
                    uint nv = Tighter(umc?.RFC, Cycles(ns));
                    if (last != U(nv)) { chr.Add(c("trfc1", "tRFC", last, U(nv), "RFC", k++)); last = U(nv); }
                }
                // The reason text reads the first and last entries of RfcNs, so the list needs at
                // least one entry.
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = tm.Rfc,
                    Why = F(T("bt_am4_rule_v2_4", "tRFC od {1} ns, potem w dół do {2} ns, z testem po każdym kroku (B-die zwykle schodzi do {0}-{2} ns, przy {3:0.00} V). B-die daje błędy powyżej ok. 45 °C: przy wysokim obciążeniu przyda się przepływ powietrza nad pamięcią."), die.RfcNsLow, rule.RfcNs[0], rule.RfcNs[^1], VdimmMax) + " " + dieLine,
                    Changes = chr,
                };
            }
            case 5:
            {
                var sec = rule.Secondary;
                // The three tRRD/tRTP targets switch between the full and mild sets; the tWTR
                // targets and FawMin are shared by both.
                var shiftv = full ? sec.Full : sec.Mild;
                uint rrds = Tighter(umc?.RRDS, shiftv.Rrds), rrdl = Tighter(umc?.RRDL, shiftv.Rrdl);
                // The tFAW goal is four times the tightened tRRD_S, e.g. 4 gives 16, unless FawMin
                // is larger.
                uint faw = Tighter(umc?.FAW, Math.Max(sec.FawMin, 4 * rrds));
                // tWR derives from the tightened tRTP, e.g. 8 gives 16.
                uint rtp = Tighter(umc?.RTP, shiftv.Rtp), wr = Tighter(umc?.WR, 2 * rtp);
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "low", TestMinutes = tm.Secondary,
                    Why = T("bt_am4_rule_5", "Drugorzędne z profilu bywają bardzo luźne. Zmieniamy tylko tę grupę; tFAW = 4 × tRRD_S, tWR = 2 × tRTP. Wartości już niższe od celu zostają.") + " " + dieLine,
                    Changes = new[]
                    {
                        c("rrds","tRRD_S", U(umc?.RRDS), U(rrds), "RRDS", 0),
                        c("rrdl","tRRD_L", U(umc?.RRDL), U(rrdl), "RRDL", 0),
                        c("faw","tFAW", U(umc?.FAW), U(faw), "FAW", 0),
                        c("wtrs","tWTR_S", U(umc?.WTRS), U(Tighter(umc?.WTRS, sec.Wtrs)), "WTRS", 0),
                        c("wtrl","tWTR_L", U(umc?.WTRL), U(Tighter(umc?.WTRL, sec.Wtrl)), "WTRL", 0),
                        c("rtp","tRTP", U(umc?.RTP), U(rtp), "RTP", 0),
                        c("wr","tWR", U(umc?.WR), U(wr), "WR", 0),
                    },
                };
            }
            case 7:
            {
                // The one Scl value feeds both the tRDRDSCL and tWRWRSCL rows.
                var trn = full ? rule.Tertiary.Full : rule.Tertiary.Mild;
                uint scl = trn.Scl;
                return new BiosTuneStepPlan
                {
                    Number = step, Title = TitleOf(step), Risk = "mid", TestMinutes = tm.Tertiary,
                    Why = T("bt_am4_rule_6", "Czasy przełączania odczyt/zapis. Wartości średnie z poradników DDR4 (forum); agresywniejsze dopiero po zdanym teście.") + " " + dieLine,
                    Changes = new[]
                    {
                        c("rdrdscl","tRDRDSCL", U(umc?.RDRDSCL), U(Tighter(umc?.RDRDSCL, scl)), "RDRDSCL", 0),
                        c("wrwrscl","tWRWRSCL", U(umc?.WRWRSCL), U(Tighter(umc?.WRWRSCL, scl)), "WRWRSCL", 0),
                        c("rdwr","tRDWR", U(umc?.RDWR), U(Tighter(umc?.RDWR, trn.Rdwr)), "RDWR", 0),
                        c("wrrd","tWRRD", U(umc?.WRRD), U(Tighter(umc?.WRRD, trn.Wrrd)), "WRRD", 0),
                    },
                };
            }
            case 8:
                return SkipStep(step, T("bt_am4_skip_refi", "tREFI na AM4 nie jest dostępne w BIOS-ie, więc ten etap pomijamy."));
            case 11:
                // Settings are loaded on every step 11 call, and FCLK tuning is planned only when
                // TryFclk is set.
                if (!BiosTuneStore.LoadSettings().TryFclk)
                    return SkipStep(step, T("bt_rule_v2_fclk_off", "FCLK zostaje na Auto (w proporcji do pamięci). Podkręcanie FCLK to opcja na sam koniec: włączysz ją w Ustawieniach konfiguratora."));
                return FclkStep(d, c, mt, dieLine);
            // Any other number, including 1, 9, 10 or an out-of-range step, yields the validation
            // plan, which is always numbered 9.
            default:
                return new BiosTuneStepPlan
                {
                    Number = 9, Title = TitleOf(9), Risk = "low", TestMinutes = tm.Validate,
                    Why = T("bt_rule_8", "Bez zmian w BIOS-ie. Długi test potwierdza całość; potem szybki benchmark przed / po."),
                    Changes = Array.Empty<BiosTuneChange>(),
                };
        }

        // The DDR4 clock in MHz is half the transfer rate, so cycles = ns × MT/s / 2000, rounded
        // up, using mt with its 3600 default.
        uint Cycles(double ns) => (uint)Math.Ceiling(ns * mt / 2000d);

        // Skip plans carry zero test minutes and append the die line to the reason.
        BiosTuneStepPlan SkipStep(int n, string why) =>
            new() { Number = n, Title = TitleOf(n), Risk = "low", TestMinutes = 0, Skip = true, Why = why + " " + dieLine };
    }

    /// <summary>
    /// Optional FCLK overclock as the last step (11): FCLK = MCLK = UCLK, memory capped at
    /// twice the FCLK ceiling, SOC kept when read within range, otherwise the start value.
    /// Shown only when the user turned it on in the settings.
    /// </summary>
    static BiosTuneStepPlan FclkStep(BiosTuneDiagnosis d, Func<string, string, string, string, string, int, BiosTuneChange> c, float mt, string dieLine)
    {
        var ic = CultureInfo.InvariantCulture;
        // Math.Round rounds halves to even, so 3733 MT/s gives 1866 rather than 1867.
        int memMax = (int)Math.Round(mt / 2d);
        int cur = d.Fclk is float f ? (int)Math.Round(f) : 0;
        // The target is capped at FclkTop, and the memory goal is twice that, so a kit faster than
        // the cap is asked to come down and stay 1:1.
        int target = Math.Min(memMax, FclkTop);
        int memGoal = target * 2;
        var ch = new List<BiosTuneChange>();
        // The row appears whenever the doubled target differs from the rounded rate, e.g. 3733
        // gives 1866 × 2 = 3732. So even an odd rate below the cap adds a row.
        if (memGoal != (int)Math.Round(mt))
            ch.Add(c("memfreq", T("bt_am4_short_mem", "pamięć"), "DDR4-" + Math.Round(mt).ToString(ic), "DDR4-" + memGoal.ToString(ic), "", 0));
        // The FCLK row is always added, with '?' when FCLK was not read.
        ch.Add(c("fclk", "FCLK", cur > 0 ? cur.ToString(ic) : "?", target.ToString(ic), "FCLK", 0));
        // sync is true when UCLK and MCLK differ by 50 MHz or more, which is shown as the
        // half-rate mode.
        bool sync = d.Uclk is float u && d.Mclk is float m && Math.Abs(u - m) >= 50;
        ch.Add(c("uclk", "UCLK", d.Uclk == null ? "?" : sync ? "UCLK=MEMCLK/2" : "UCLK=MEMCLK", "UCLK=MEMCLK", "", 0));
        string socNow = d.Vsoc is float v ? v.ToString("0.000", ic) + " V" : "Auto";
        // A read SOC voltage between 1.0 V and SocMax is kept, rounded to three decimals. Anything
        // else, including no reading, targets SocStart.
        double socNeed = d.Vsoc is float s && s >= 1f && s <= SocMax ? Math.Round(s, 3) : SocStart;
        ch.Add(c("vsoc", "SOC", socNow, socNeed.ToString("0.000", ic) + " V", "", 0));
        return new BiosTuneStepPlan
        {
            Number = 11, Title = TitleOf(11), Risk = "mid", TestMinutes = R4.TestMin.Fclk,
            Why = F(T("bt_am4_rule_7", "FCLK = MCLK = UCLK (1:1). {0} (DDR4-{1}) to typowy punkt; wyżej, do {2}, tylko z testem RAM + CPU i sprawdzeniem dziennika WHEA (zdarzenie 19 = za wysoki FCLK). SOC zaczyna od {3:0.00} V, sufit {4:0.00} V; VDDG i VDDP zostaw na Auto (VDDG najwyżej {5:0.00} V i co najmniej {6:0.0#} V poniżej SOC, VDDP najwyżej {7:0.00} V i {8:0.0#} V poniżej VDIMM)."), FclkSweet, FclkSweet * 2, FclkTop, SocStart, SocMax, VddgMax, VddgBelowSoc, VddpMax, VddpBelowVdimm) + " " + F(T("bt_am4_rule_7_nomem", "Nie podnosimy częstotliwości pamięci ponad profil; zestaw szybszy niż DDR4-{0} schodzi do {0}, żeby zostać w 1:1."), FclkTop * 2) + " " + dieLine,
            Changes = ch,
        };
    }

    /// <summary>
    /// null reads as '?', 0 as Disabled, any other value as Enabled.
    /// </summary>
    static string OnOff(uint? v) => v is { } x ? (x == 0 ? T("bt_off_full", "Disabled") : T("bt_on_full", "Enabled")) : "?";

    /// <summary>
    /// Informational steps are marked done and take no test time.
    /// </summary>
    internal static BiosTuneStep InfoStep(int n, string note) =>
        new() { Number = n, Title = TitleOf(n), TestMinutes = 0, State = BiosTuneStepState.Done, Note = note };

    internal static BiosTuneStep TodoStep(int n, int min, string note) =>
        new() { Number = n, Title = TitleOf(n), TestMinutes = min, State = BiosTuneStepState.Todo, Note = note };

    /// <summary>
    /// The nullable overload renders both null and 0 as '?'. Plain uint arguments use the overload
    /// below, which prints 0 as a number.
    /// </summary>
    internal static string U(uint? v) => v is > 0 ? v.Value.ToString(CultureInfo.InvariantCulture) : "?";

    internal static string U(uint v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A live value is kept only when it is positive and below the goal: with goal 16, 14 stays 14,
    /// 18 becomes 16, and null or 0 becomes 16.
    /// </summary>
    internal static uint Tighter(uint? now, uint goal) => now is > 0 && now.Value < goal ? now.Value : goal;
}
