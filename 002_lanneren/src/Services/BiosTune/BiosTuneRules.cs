/*
 * Turns a diagnosis of the current CPU and memory settings, plus the rules file, into a BIOS
 * change plan for one tuning step. It also produces readable snapshots of current values and the
 * differences between two snapshots. ForStep sends Intel to BiosTuneIntel, steps 1 and 10 to the
 * shared CPU helpers, and any other AM4 step to BiosTuneDdr4. The remaining AM5 memory steps are
 * built here from BiosTuneRuleData.Current. Every change passes through one local factory that
 * attaches the board's menu location. ReadValue supplies the "now" side of changes and the
 * Snapshot entries, and Diff compares two Snapshot dictionaries by label.
 */
using lanneren.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace lanneren.Services.BiosTune;

/// <summary>
/// Deterministyczna logika po ludzku: z diagnozy i pliku reguł wyznacza zmiany w BIOS-ie dla kolejnych etapów strojenia.
/// Ta sama diagnoza daje te same kroki.
/// </summary>
internal static class BiosTuneRules
{
    private static string T(string key, string fallback) => LangExtension.Get(key, fallback);
    /// <summary>
    /// Invariant formatting keeps numbers free of locale separators, so "1000" never becomes "1
    /// 000" and matches what is typed into a BIOS field.
    /// </summary>
    private static string I(uint v) => v.ToString(CultureInfo.InvariantCulture);

    private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Format tłumaczenia; przy błędnym szablonie zwraca sam szablon.</summary>
    private static string F(string format, params object[] args)
    {
        // A translated template can have more placeholders than args or broken braces; rather than
        // throwing into plan building, the raw template is shown.
        try
        {
            // Uses the current culture, unlike I, so decimals inside sentences such as "0,02 V"
            // follow the UI language.
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    /// <summary>Cel, chyba że obecna wartość jest już niższa: nie podajemy więcej niż wolno.</summary>
    private static uint Tight(uint? now, uint goal) =>
        now != null && now.Value > 0 && now.Value < goal ? now.Value : goal;

    /// <summary>Plan kroku (etapy 1..11, inne numery: końcowy test bez zmian).</summary>
    public static BiosTuneStepPlan ForStep(int step, BiosTuneDiagnosis d, BiosTuneSessionData? s = null)
    {
        bool am4 = d.Platform == BiosTunePlatform.Am4Ddr4;
        // Intel is taken only when the Intel-specific details are present; an Intel platform with
        // no such details continues down the AMD branches below.
        bool intel = d.Platform == BiosTunePlatform.Intel && d.Intel != null;

        // Factory for every change in this method and in the helpers it calls (they receive it as
        // a lambda). It looks up the option's name, menu path, certainty and note for this vendor
        // and board. readKey names the ReadValue key used to check the result after reboot, and
        // rung numbers the ladder position so the changes of one rung are applied and tested
        // together.
        BiosTuneChange Change(string menuKey, string shortName, string now, string target, string readKey = "", int rung = 0)
        {
            BiosMenuSpot spot = BiosMenuMap.Find(d.Vendor, d.Board, menuKey, am4, intel);
            return new BiosTuneChange
            {
                Option = spot.Name, Short = shortName, Now = now, Target = target, Key = readKey,
                Path = spot.Path, Sure = spot.Sure, Note = spot.Note, Menu = menuKey, Rung = rung
            };
        }

        // Intel ma własną drabinę etapów.
        if (intel)
            return BiosTuneIntel.ForStep(step, d, s,
                (menu, shortName, now, target, read, rung) => Change(menu, shortName, now, target, read, rung));


        // Etapy CPU (1 i 10) są wspólne dla AM4 i AM5.
        if (step == 1)
            return CpuBase(d, (menu, shortName, now, target, read, rung) => Change(menu, shortName, now, target, read, rung));
        // Steps 1 and 10 are checked before the AM4 branch, so AM4 also gets the shared CPU steps;
        // AM4 receives every other step from BiosTuneDdr4.
        if (step == 10)
            return CpuMore(d, (menu, shortName, now, target, read, rung) => Change(menu, shortName, now, target, read, rung));

        if (am4)
            return BiosTuneDdr4.ForStep(step, d, s,
                (menu, shortName, now, target, read, rung) => Change(menu, shortName, now, target, read, rung));

        // From here on the plan is for the DDR5 memory steps.
        AmdUmcTimings? t = d.Timings;
        // With no timings or a zero frequency, 6000 MT/s is assumed so cycle conversions still
        // give usable numbers.
        float mt = t is { FrequencyMt: > 0 } ? t.FrequencyMt : 6000f;

        // Converts nanoseconds to memory-clock cycles: the clock is MT/2 MHz, so cycles = ns ×
        // (MT/2) / 1000. Example: 160 ns at 6000 MT/s gives 160 × 6000 / 2000 = 480. Rounding up
        // keeps the time at or above the requested ns.
        uint RfcCeil(double ns) => (uint)Math.Ceiling(ns * mt / 2000.0);

        // Settings are read fresh on each call; Path decides the refresh-mode change in step 4,
        // and TryFclk decides whether step 11 is skipped.
        BiosTuneSettings run = BiosTuneStore.LoadSettings();
        string title = BiosTuneStage.Title(step, false);

        // Progi i cele etapów pochodzą z pliku reguł.

        BiosTuneRuleData rules = BiosTuneRuleData.Current;
        // Per-step test durations; each case below picks its own field.
        BiosTuneRuleData.TestMinData tm = rules.TestMin;

        switch (step)
        {
            case 2:
            {
                // The EXPO change is always listed, even when EXPO is already on, so the plan
                // states the intended profile.
                var ch = new List<BiosTuneChange>
                {
                    Change("expo", "EXPO", d.ExpoOn ? "EXPO I" : "Auto", "EXPO I", rung: 0)
                };
                // Powyżej progu schodzimy z częstotliwością do celu z reguł.
                if (mt > rules.Expo.AboveMt)
                    ch.Add(Change("memfreq", T("bt_short_mem", "pamięć"), "DDR5-" + Round100(mt), "DDR5-" + I(rules.Expo.TargetMt), "MT", rung: 0));

                // UCLK różny od MCLK: jawny krok do 1:1.
                if (d.Uclk is float u && d.Mclk is float m && Math.Abs(u - m) >= 50f)
                    ch.Add(Change("uclk", "UCLK", "UCLK = MCLK / 2", "UCLK = MCLK", rung: 0));

                // Why is filled by F with the target MT/s, so a translation that lacks {0} still
                // shows its plain text.
                return new BiosTuneStepPlan
                {
                    Number = step, Title = title, Risk = "low", TestMinutes = tm.Expo,
                    Why = F(T("bt_rule_v2_expo", "Profil producenta pamięci to bezpieczny punkt startu. Na AMD trzymamy {0} MT/s i kontroler w 1:1 (UCLK = MCLK), a FCLK na Auto: zysk bierzemy z timingów, nie z MHz. Wyższa częstotliwość tylko opcjonalnie na końcu."), rules.Expo.TargetMt),
                    Changes = ch
                };
            }

            // CR shows "?" only when there are no timings; any nonzero Cmd2T reads as 2T.
            case 3:
                // Gear Down: wymusza parzyste CL i "trudniejszą" komendę; Power Down usypia pamięć.
                return new BiosTuneStepPlan
                {
                    Number = step, Title = title, Risk = "mid", TestMinutes = tm.Gdm,
                    Why = T("bt_rule_v2_gdm", "Gear Down Mode wymusza parzyste CL i luźniejszą komendę, Power Down usypia pamięć. Wyłączamy oba zaraz po profilu i sprawdzamy, czy śmiga. Jeśli nie: najpierw stabilizacja (napięcie +0,02 V przy chłodnych modułach albo powrót do GDM on z 1T), dopiero potem dalsze etapy."),
                    Changes = new[]
                    {
                        Change("gdm", "GDM", OnOff(t?.GDM), T("bt_off_full", "Disabled"), "GDM"),
                        Change("pdm", "PDM", OnOff(t?.PDM), T("bt_off_full", "Disabled"), "PDM"),
                        Change("cmd2t", "CR", t == null ? "?" : t.Cmd2T != 0 ? "2T" : "1T", "1T", "CMD2T")
                    }
                };

            // 4. tRFC (główny zysk bez napięcia); na ścieżce Maksimum także tryb odświeżania.

            case 4:
            {
                // Step 4: every rung sets tRFC1 and tRFC2 to the same cycle count and scales
                // tRFCsb from it, with cycle counts derived from the nanosecond rules at the
                // current frequency.
                BiosTuneRuleData.RfcData rp = rules.Rfc;
                uint startRfc = RfcCeil(rp.StartNs);
                uint floor = RfcCeil(rp.FloorNs);
                uint rfc = t?.RFC ?? 0;

                // Najwyżej rp.Rungs stopni po rp.Step w dół, od startRfc albo od obecnej niższej wartości,
                // nie poniżej floor. tRFC1 i tRFC2 dostają tę samą wartość, tRFCsb proporcjonalnie.
                var rungsRfc = new List<uint>();
                // The start value is a rung only when the current tRFC is unknown or looser. If
                // the current value equals startRfc, or is already lower, the descent begins from
                // it instead.
                if (rfc == 0 || rfc > startRfc) rungsRfc.Add(startRfc);
                uint cur = rfc > 0 ? Math.Min(rfc, startRfc) : startRfc;
                // Example with start 480, floor 400, step 16, 4 rungs: current 500 gives 480, 464,
                // 448, 432. Current 450 gives 434, 418, 402; it stops there because 402 < 400 +
                // 16.
                while (rungsRfc.Count < rp.Rungs && cur >= floor + rp.Step)
                    rungsRfc.Add(cur -= rp.Step);

                var ch = new List<BiosTuneChange>();
                // Only the "max" path changes the refresh mode; on other paths it stays as read.
                if (run.Path == "max")
                    ch.Add(Change("refresh", T("bt_short_refresh", "tryb odświeżania"), ReadOr(ReadValue("REFRESH", d), d, "refresh"), "Normal", "REFRESH"));
                // tRFC2 and tRFCsb come from the diagnosis and fall back to declared values
                // because their reading can be empty (Raw maps a zero to null).
                string prevRfc = N(t?.RFC), prevRfc2 = ReadOr(ReadValue("RFC2", d), d, "trfc2"), prevRfcsb = ReadOr(ReadValue("RFCSB", d), d, "trfcsb");
                for (int i = 0; i < rungsRfc.Count; i++)
                {
                    uint rfcTarget = rungsRfc[i];
                    // The tRFCsb target (named rfc2Target) is the tRFC1 rung scaled by SbRatio.
                    // Math.Round rounds half to even, so 480 × 0.55 = 264 exactly, while a .5
                    // result goes to the even neighbour.
                    uint rfc2Target = (uint)Math.Round(rfcTarget * rp.SbRatio);
                    ch.Add(Change("trfc1", "tRFC1", prevRfc, I(rfcTarget), "RFC", rung: i));
                    ch.Add(Change("trfc2", "tRFC2", prevRfc2, I(rfcTarget), "RFC2", rung: i));
                    ch.Add(Change("trfcsb", "tRFCsb", prevRfcsb, I(rfc2Target), "RFCSB", rung: i));
                    // Each rung's "now" is the previous rung's target, so the list reads as a
                    // chain of successive edits.
                    prevRfc = prevRfc2 = I(rfcTarget);
                    prevRfcsb = I(rfc2Target);
                }

                // The step size is shown back in ns: cycles × 2000 / MT, e.g. 16 cycles at 6000
                // MT/s ≈ 5.3, shown as 5.
                return new BiosTuneStepPlan
                {
                    Number = step, Title = title, Risk = "mid", TestMinutes = tm.Rfc,
                    Why = F(T("bt_rule_v2_rfc", "Największy zysk bez dokładania napięcia. tRFC1 i tRFC2 dostają tę samą wartość, więc krok działa w każdym trybie odświeżania i tryb zostaje na Auto (z ochroną przed Rowhammer). Start od {0} ns, potem w dół o ok. {1} ns z testem po każdym kroku; pierwszy błąd kończy schodzenie na ostatniej dobrej wartości."), rp.StartNs, Math.Round(rp.Step * 2000.0 / mt))
                        + (run.Path == "max" ? " " + T("bt_rule_v2_rfc_max", "Ścieżka Maksimum: tryb Normal odświeża wszystkie banki naraz i w grach bywa minimalnie szybszy, ale wyłącza ochronę przed Rowhammer (atak, w którym program celowo uderza w sąsiednie wiersze pamięci, żeby zmienić cudze dane; AMD-SB-7048). Na domowym PC do gier ryzyko jest małe, ale to Twoja decyzja.") : ""),
                    Changes = ch
                };
            }

            // 5. Drugorzędne (prawie nie zależą od napięcia): nie podajemy więcej niż wolno.

            case 5:
            {
                // Step 5: each secondary timing goes to the rule value unless the current reading
                // is already lower and nonzero, in which case it stays (Tight).
                BiosTuneRuleData.SecondaryData sec = rules.Secondary;
                uint rrds = Tight(t?.RRDS, sec.Rrds);
                uint rrdl = Tight(t?.RRDL, sec.Rrdl);
                // tFAW is at least four tRRD_S, using the already-tightened tRRD_S.
                uint faw = Tight(t?.FAW, Math.Max(sec.FawMin, 4 * rrds));
                uint wtrs = Tight(t?.WTRS, sec.Wtrs);
                uint wtrl = Tight(t?.WTRL, sec.Wtrl);
                uint wr = Tight(t?.WR, sec.Wr);
                uint rtp = Tight(t?.RTP, sec.Rtp);
                // Unread tRCD and tRP default to 40 cycles for the tRAS and tRC sums only; no
                // change for them is emitted here.
                uint rcdrd = t is { RCDRD: > 0 } ? t.RCDRD : 40;
                uint rp = t is { RP: > 0 } ? t.RP : 40;
                // Example: tRCD 40, tRTP 12, RasMin 32 gives tRAS 52, then tRP 40 gives tRC 92. A
                // lower current tRAS or tRC still wins because both go through Tight.
                uint ras = Tight(t?.RAS, Math.Max(sec.RasMin, rcdrd + rtp));
                uint rc = Tight(t?.RC, ras + rp);
                // The Why text shows the plain rule values, not the per-board results computed
                // above.
                return new BiosTuneStepPlan
                {
                    Number = step, Title = title, Risk = "low", TestMinutes = tm.Secondary,
                    Why = F(T("bt_rule_v2_sec", "Drugorzędne prawie nie zależą od napięcia, a profile EXPO mają je luźne. Wartości łagodne z dokumentacji ({0} / {1} / {2}, {3} / {4}, tWR {5}, tRTP {6}); już niższe zostają. tRAS = tRCD + tRTP (min. {7}), tRC = tRAS + tRP, od obecnych tRCD i tRP."), sec.Rrdl, sec.Rrds, Math.Max(sec.FawMin, 4 * sec.Rrds), sec.Wtrs, sec.Wtrl, sec.Wr, sec.Rtp, sec.RasMin),
                    Changes = new[]
                    {
                        Change("rrdl", "tRRD_L", N(t?.RRDL), I(rrdl), "RRDL"),
                        Change("rrds", "tRRD_S", N(t?.RRDS), I(rrds), "RRDS"),
                        Change("faw", "tFAW", N(t?.FAW), I(faw), "FAW"),
                        Change("wtrl", "tWTR_L", N(t?.WTRL), I(wtrl), "WTRL"),
                        Change("wtrs", "tWTR_S", N(t?.WTRS), I(wtrs), "WTRS"),
                        Change("wr", "tWR", N(t?.WR), I(wr), "WR"),
                        Change("rtp", "tRTP", N(t?.RTP), I(rtp), "RTP"),
                        Change("ras", "tRAS", N(t?.RAS), I(ras), "RAS"),
                        Change("rc", "tRC", N(t?.RC), I(rc), "RC")
                    }
                };
            }

            // 6. Główne (silnie zależą od napięcia i temperatury): kolejno od najwyższych.

            case 6:
            {
                // Step 6: tRCD and tRP come down together in rungs, and tRAS and tRC are
                // recomputed at every rung.
                BiosTuneRuleData.PrimaryData pr = rules.Primary;

                // Cel zależy od tego, czy częstotliwość przekracza próg MT/s.
                uint goal = mt <= pr.AboveMt ? pr.Goal : pr.GoalAbove;

                // Defaults of 40/40/14 stand in when a reading is zero or missing, so the ladder
                // still has a starting point.
                uint rcdrd0 = t is { RCDRD: > 0 } ? t.RCDRD : 40;
                uint rp0 = t is { RP: > 0 } ? t.RP : 40;
                uint rtp0 = t is { RTP: > 0 } ? t.RTP : 14;

                string prevRcd = N(t?.RCDRD), prevRp = N(t?.RP), prevRas = N(t?.RAS), prevRc = N(t?.RC);
                var rungsPrim = new List<BiosTuneChange>();
                int r = 0;
                // The ladder starts from the larger of tRCD and tRP and stops at the goal or after
                // pr.Rungs rungs. Example: tRCD 40, tRP 38, goal 30, step 2, 4 rungs gives 38, 36,
                // 34, 32.
                for (uint rcd = Math.Max(rcdrd0, rp0); rcd > goal && r < pr.Rungs; r++)
                {
                    rcd = Math.Max(goal, rcd - pr.Step);
                    // Each timing is capped at its own current value, so a tRP already below the
                    // common level is never raised.
                    uint rcdt = Math.Min(rcdrd0, rcd);
                    uint rpt = Math.Min(rp0, rcd);
                    // tRAS uses the current tRTP, not step 5's target, and never drops below
                    // RasMin. Example: 38 + 14 = 52, and tRC = 52 + 38 = 90.
                    uint ras = Math.Max(rules.Secondary.RasMin, rcdt + rtp0);
                    uint rc = ras + rpt;
                    rungsPrim.Add(Change("rcd", "tRCDRD", prevRcd, I(rcdt), "RCDRD", rung: r));
                    rungsPrim.Add(Change("rp", "tRP", prevRp, I(rpt), "RP", rung: r));
                    rungsPrim.Add(Change("ras", "tRAS", prevRas, I(ras), "RAS", rung: r));
                    rungsPrim.Add(Change("rc", "tRC", prevRc, I(rc), "RC", rung: r));
                    prevRcd = I(rcdt);
                    prevRp = I(rpt);
                    prevRas = I(ras);
                    prevRc = I(rc);
                }

                // CL dopiero na końcu i tylko przy zmierzonych chłodnych modułach; bez pomiaru CL zostaje.
                var dimmMax = BiosTuneStage.DimmMax(s);
                // With no measured DIMM temperature, dimmMax is null and the lifted comparison is
                // false, so CL stays. CL is also skipped above the frequency threshold and when
                // the current CL is already at or below the target.
                bool coolDimms = dimmMax < pr.ClDimmBelow && mt <= pr.AboveMt
                    && (t?.CL ?? 0) > pr.Cl;
                if (coolDimms)
                    rungsPrim.Add(Change("cl", "tCL", N(t?.CL), I(pr.Cl), "CL"));

                // The CL sentence follows the same three cases as above: cool and eligible, no
                // measurement, or too warm or not applicable.
                return new BiosTuneStepPlan
                {
                    Number = step, Title = title, Risk = "mid", TestMinutes = tm.Primary,
                    Why = F(T("bt_rule_v2_pri", "Główne najbardziej zależą od napięcia i temperatury, dlatego są po drugorzędnych. tRCD i tRP schodzą po {0} z testem po każdym kroku (cel dla Hynix A-die przy {2} MT/s: {1}), tRAS i tRC przeliczone. Na obecnym napięciu."), pr.Step, goal, Round100(mt))
                        + " " + (coolDimms ? F(T("bt_rule_v2_pri_cl", "CL {0} na końcu: moduły były chłodne (< {1} °C). Jeśli nie przejdzie, VDD i VDDQ +0,02 V na raz, najwyżej 1,40 V, i tylko gdy moduły zostają poniżej {1} °C."), pr.Cl, pr.ClDimmBelow)
                            : dimmMax is null ? T("bt_rule_v2_pri_nocl", "CL zostaje: nie mam pomiaru temperatury modułów, a niższe CL zwykle wymaga wyższego napięcia.")
                            : F(T("bt_rule_v2_pri_hot", "CL zostaje: moduły miały w testach {0} °C albo więcej, a niższe CL zwykle wymaga wyższego napięcia, czyli jeszcze więcej ciepła."), pr.ClDimmBelow)),
                    Changes = rungsPrim
                };
            }

            // 7. Trzeciorzędne: przełączanie odczyt/zapis.
            case 7:
            {
                // Step 7: the two same-rank turnaround timings are tightened like in step 5, while
                // tRDWR and tWRRD are always set to the rule value, even when the current value is
                // lower.
                var ch = new List<BiosTuneChange>
                {
                    Change("rdrdscl", "tRDRDSCL", N(t?.RDRDSCL), I(Tight(t?.RDRDSCL, rules.Tertiary.Rdrdscl)), "RDRDSCL"),
                    Change("wrwrscl", "tWRWRSCL", N(t?.WRWRSCL), I(Tight(t?.WRWRSCL, rules.Tertiary.Wrwrscl)), "WRWRSCL"),
                    Change("rdwr", "tRDWR", N(t?.RDWR), I(rules.Tertiary.Rdwr), "RDWR"),
                    Change("wrrd", "tWRRD", N(t?.WRRD), I(rules.Tertiary.Wrrd), "WRRD")
                };

                return new BiosTuneStepPlan
                {
                    Number = step, Title = title, Risk = "mid", TestMinutes = tm.Tertiary,
                    Why = T("bt_rule_6", "Czasy przełączania odczyt/zapis. Wartości średnie z reguł; agresywniejsze dopiero po zdanym teście."),
                    Changes = ch
                };
            }

            // 8. tREFI według zmierzonej temperatury modułów.

            case 8:
            {
                // Step 8: the tREFI value comes from BiosTuneStage.RefiFor for the session's
                // highest DIMM temperature, while the explanation quotes the thresholds from
                // rules.Refi.
                double? dimmMax = BiosTuneStage.DimmMax(s);
                uint refi = BiosTuneStage.RefiFor(dimmMax);
                BiosTuneRuleData.RefiData rf = rules.Refi;
                // {0:0} shows the measured temperature without decimals; with no measurement a
                // second text recommends the "hot" value.
                string why = dimmMax is { } dt
                    ? F(T("bt_rule_v2_refi", "tREFI według zmierzonej temperatury modułów: najwyżej {0:0} °C w testach tej sesji. Poniżej {1} °C: {2}, {1}-{3} °C: {4}, wyżej: {5}. Test godzinę z rozgrzanymi modułami; jeśli w teście zrobi się cieplej niż próg, krok jest niezdany."), dt, rf.CoolBelow, rf.Cool, rf.WarmUpTo, rf.Warm, rf.Hot)
                    : F(T("bt_rule_v2_refi_none", "Nie mam odczytu temperatury modułów, więc bezpieczne {0}. Wyższe tREFI tylko przy chłodnych modułach (poniżej {1} °C pod testem), bo pamięć rzadziej odświeżana gubi dane w cieple."), rf.Hot, rf.CoolBelow);
                return new BiosTuneStepPlan
                {
                    Number = step, Title = title, Risk = "mid", TestMinutes = tm.Refi, Why = why,
                    Changes = new[] { Change("trefi", "tREFI", N(t?.REFI), I(refi), "REFI") }
                };
            }

            // Step 11 is skipped unless enabled in settings; the skip plan carries no changes and
            // no test time.
            case 11:
                // 11. FCLK: krok opcjonalny na końcu, tylko gdy włączony w ustawieniach.
                if (!run.TryFclk) return new BiosTuneStepPlan { Number = step, Title = title, Risk = "mid", Skip = true, Why = T("bt_rule_v2_fclk_off", "FCLK zostaje na Auto (w proporcji do pamięci). Podkręcanie FCLK to opcja na sam koniec: włączysz ją w Ustawieniach konfiguratora.") };
                {
                    // Without an FCLK reading, 2000 MHz is assumed for the comparison and the
                    // "now" column shows "?".
                    float fclk = d.Fclk ?? 2000f;
                    var ch = new List<BiosTuneChange>();
                    string prev = d.Fclk is { } fc ? Math.Round((double)fc).ToString(CultureInfo.InvariantCulture) : "?";
                    int rung = 0;
                    foreach (int target in rules.Fclk)
                    {
                        // The +1 margin treats a reading within 1 MHz of a rule value as already
                        // there. Example: FCLK 2000 and rules 2000, 2033, 2067 give rungs 0 and 1
                        // for 2033 and 2067.
                        if (target <= fclk + 1) continue;   // tylko stopnie powyżej obecnego FCLK
                        ch.Add(Change("fclk", "FCLK", prev, target.ToString(CultureInfo.InvariantCulture), "FCLK", rung: rung++));
                        prev = target.ToString(CultureInfo.InvariantCulture);
                    }
                    return new BiosTuneStepPlan
                    {
                        Number = step, Title = title, Risk = "mid", TestMinutes = tm.Fclk,
                        Why = T("bt_rule_v2_fclk", "Opcjonalnie: FCLK o jeden stopień w górę z testem po każdym. Niestabilny FCLK widać w dzienniku WHEA i w trzaskach dźwięku, a nie w teście pamięci, dlatego każdy wpis WHEA w trakcie testu oznacza krok niezdany."),
                        Changes = ch
                    };
                }

            // Any step number not handled above, including 9, 12 or 0, becomes the final
            // validation plan and is always reported as step 9.
            default: // bez zmian; finalny test obecnego stanu
                return new BiosTuneStepPlan
                {
                    Number = 9, Title = BiosTuneStage.Title(9), Risk = "low", TestMinutes = tm.Validate,
                    Why = T("bt_rule_8", "Bez zmian w BIOS-ie. Długi test potwierdza całość; potem szybki benchmark przed / po."),
                    Changes = Array.Empty<BiosTuneChange>()
                };
        }
    }

    /// <summary>Etap 1: bezpieczna baza procesora (limity PBO, Scalar, Curve Optimizer -10, potem -15).</summary>
    private static BiosTuneStepPlan CpuBase(BiosTuneDiagnosis d, Func<string, string, string, string, string, int, BiosTuneChange> c)
    {
        // Step 1: limits, Scalar and Curve Optimizer go to a base state before memory tuning.
        var ch = new List<BiosTuneChange>();
        string pboNow = PboText(d);
        // Any one limit at or above these values lists the change; a missing reading counts as
        // below.
        if (d.Ppt is >= 400 || d.Tdc is >= 300 || d.Edc is >= 300) ch.Add(c("pbo", T("bt_short_pbo", "limity PBO"), pboNow, T("bt_pbo_amd", "Auto (limity AMD)"), "PBO", 0));
        // Scalar is listed only above 1.05, the same cut-off ReadValue uses when it shows "1x".
        if (d.Scalar is float sc && sc > 1.05f) ch.Add(c("scalar", "Scalar", sc.ToString("0.#", CultureInfo.InvariantCulture) + "x", "1x", "SCALAR", 0));

        if (d.HasCurveOptimizer)
        {
            int? coMax = d.CoMax;
            string coNow = CoText(d);
            int rung = 0;
            // Etap zaczyna od -10 i kończy na -15; dalej schodzi etap 10.
            foreach (int co in new[] { -10, -15 })
            {
                // Values the CPU already has, or goes below, are skipped. Example: CoMax -12 skips
                // -10 and lists -15 as rung 0; CoMax -15 lists nothing.
                if (coMax is int m && m <= co) continue;   // nie schodzimy ponad już obecne CO
                ch.Add(c("co", "CO", coNow, I(co), "CO", rung++));
                coNow = I(co);
            }
        }

        string why = T("bt_rule_v2_cpu", "Procesor najpierw na bezpiecznej bazie: błąd rdzenia (za mocny Curve Optimizer) wygląda w teście pamięci jak błąd RAM. Limity mocy AMD, a nie „Motherboard” (płyty dają tam często 1000 / 1000 / 1000), Scalar 1x, bez dużego przesunięcia boostu, Curve Optimizer -10, a po zdanym teście -15. Test CPU z fazą „1 rdzeń na raz”. Jeśli -15 nie przejdzie, zostaje -10; jeśli -10 nie przejdzie, -5.")
            + " " + T("bt_rule_v2_units", "Sprawdź jednostkę przy polach limitów: W i A albo mW i mA (162 W = 162000 mW). Po restarcie odczyt wyłapie pomyłkę o 1000 razy.")
            + " " + (d.X3d7000 ? T("bt_rule_v2_boost_x3d", "Max CPU Boost Clock Override zostaw na 0 / Auto (na 7000X3D i tak nie działa).") : T("bt_rule_v2_boost", "Max CPU Boost Clock Override: najwyżej +25 MHz na bazie (sprawdź w BIOS-ie sam, aplikacja odczytuje tylko najwyższy zegar, nie przesunięcie)."));
        // A missing PPT reading makes the PBO check above silent, so the text asks for a manual
        // check.
        if (d.Ppt is null) why += " " + T("bt_rule_v2_cpu_unread", "Nie odczytałem limitów PBO: sprawdź w BIOS-ie, czy nie stoją na „Motherboard”.");
        if (!d.HasCurveOptimizer) why += " " + T("bt_rule_v2_cpu_noco", "Ten procesor nie ma Curve Optimizera.");
        if (d.CoMax is int coMinus15 && coMinus15 <= -15) why += " " + T("bt_rule_v2_cpu_ownco", "Masz już Curve Optimizer -15 albo mocniej: zostaje, test go sprawdzi.");

        // Step 1 has a fixed 15-minute test, not a value from the rules file.
        return new BiosTuneStepPlan { Number = 1, Title = BiosTuneStage.Title(1, d.Platform == BiosTunePlatform.Am4Ddr4), Risk = "low", TestMinutes = 15, Why = why, Changes = ch };
    }

    /// <summary>Etap 10: po stabilnym RAM-ie mocniejszy Curve Optimizer, po 5 w dół do -30.</summary>
    private static BiosTuneStepPlan CpuMore(BiosTuneDiagnosis d, Func<string, string, string, string, string, int, BiosTuneChange> c)
    {
        // Step 10: stronger Curve Optimizer in steps of 5, down to -30 at most and never more than
        // three rungs.
        bool am4 = d.Platform == BiosTunePlatform.Am4Ddr4;
        var ch = new List<BiosTuneChange>();
        if (d.HasCurveOptimizer)
        {
            // Without a CoMax reading the ladder assumes -15 was reached in step 1. Example: -15
            // gives -20, -25, -30; -25 gives only -30; -30 gives nothing.
            int target = d.CoMax ?? -15;
            string coNow = CoText(d);
            int rung = 0;
            for (int co = target - 5; co >= -30 && rung < 3; co -= 5)   // najwyżej 3 stopnie
            {
                ch.Add(c("co", "CO", coNow, I(co), "CO", rung++));
                coNow = I(co);
            }
        }
        // Test time is fixed at 30 minutes here as well.
        return new BiosTuneStepPlan
        {
            Number = 10, Title = BiosTuneStage.Title(10, am4), Risk = "mid", TestMinutes = 30,
            Why = T("bt_rule_v2_cpu_more", "RAM jest już stabilny, więc teraz mocniej procesor, po kolei: Curve Optimizer o 5 kroków na raz (do -30), test CPU z fazą „1 rdzeń na raz” po każdym. Rdzeń z błędem wraca do ostatniej dobrej wartości (Per Core), reszta może iść dalej. Boost (Max CPU Boost Clock Override) możesz potem podnosić sam po 25 MHz, tam gdzie płyta i procesor pozwalają; jeśli „zegar śr.” w pomiarze nie rośnie, wróć.")
                + (d.X3d7000 ? " " + T("bt_rule_v2_cpu_x3d", "Ryzen 7000X3D: bez przesunięcia boostu, tylko Curve Optimizer.") : ""),
            Changes = ch
        };
    }

    /// <summary>
    /// Shows the three limits as "W / A / A", with "?" for any one not read.
    /// </summary>
    private static string PboText(BiosTuneDiagnosis d) => NumText(d.Ppt, "W") + " / " + NumText(d.Tdc, "A") + " / " + NumText(d.Edc, "A");

    private static string CoText(BiosTuneDiagnosis d)
    {
        // Both ends are needed; a uniform value shows as one number, and differing per-core values
        // as "min…max".
        if (d.CoMin is not { } a || d.CoMax is not { } b) return "?";
        return a == b ? I(a) : (I(a) + "…" + I(b));
    }

    /// <summary>
    /// Math.Round rounds half to even: 5986.7 gives 6000, and 6050 also gives 6000 because 60.5
    /// rounds to 60.
    /// </summary>
    private static string Round100(float mt) => ((int)(Math.Round(mt / 100.0) * 100)).ToString(CultureInfo.InvariantCulture);

    /// <summary>Stan obecnych wartości kluczowych opcji, pod czytelnymi nazwami.</summary>
    public static Dictionary<string, string> Snapshot(BiosTuneDiagnosis d)
    {
        // Keys are display labels; options with a null or empty reading are left out, so two
        // snapshots hold only the options that were read.
        var snap = new Dictionary<string, string>();
        foreach ((string key, string label) in new (string, string)[]
        {
            ("MT", "MT/s"), ("CL", "tCL"), ("RCDRD", "tRCDRD"), ("RP", "tRP"), ("RAS", "tRAS"), ("RC", "tRC"),
            ("RRDS", "tRRD_S"), ("RRDL", "tRRD_L"), ("FAW", "tFAW"), ("WTRS", "tWTR_S"), ("WTRL", "tWTR_L"), ("WR", "tWR"),
            ("RTP", "tRTP"), ("RFC", "tRFC1"), ("RFC2", "tRFC2"), ("RFCSB", "tRFCsb"), ("REFI", "tREFI"),
            ("RDRDSCL", "tRDRDSCL"), ("WRWRSCL", "tWRWRSCL"), ("RDWR", "tRDWR"), ("WRRD", "tWRRD"),
            ("GDM", "GDM"), ("PDM", "PDM"), ("CMD2T", "CR"), ("REFRESH", "Refresh"), ("FCLK", "FCLK"), ("GEAR", "Gear"), ("PBO", T("bt_short_pbo", "limity PBO")), ("SCALAR", "Scalar"), ("CO", "CO")
        })
        {
            string? v = ReadValue(key, d);
            if (!string.IsNullOrEmpty(v)) snap[label] = v;
        }
        // UCLK and VSOC are added here directly, since ReadValue has no key for them.
        if (d.Uclk is float uclk) snap["UCLK"] = Math.Round(uclk).ToString(CultureInfo.InvariantCulture);
        if (d.Vsoc is float vsoc) snap["VSOC"] = vsoc.ToString("0.000", CultureInfo.InvariantCulture) + " V";
        // ReadValue gives null for an uneven per-core CO, so the range is stored here as one
        // string and Diff sees a single entry.
        if (d.CoMin is int a && d.CoMax is int b && a != b) snap["CO"] = I(a) + "…" + I(b);
        return snap;
    }

    /// <summary>Diff przed/po etapu (zakres CO to jeden wpis).</summary>
    public static List<BiosTuneLogChange> Diff(IReadOnlyDictionary<string, string>? before, IReadOnlyDictionary<string, string> after)
    {
        // Without an earlier snapshot there is nothing to compare, so the result is empty rather
        // than listing everything.
        var list = new List<BiosTuneLogChange>();
        if (before == null) return list;
        // Only labels present in both snapshots with a different text are reported; a value that
        // appears or disappears between them is not listed.
        foreach (var kv in after)
            if (before.TryGetValue(kv.Key, out string? oldV) && oldV != kv.Value)
                list.Add(new BiosTuneLogChange { Short = kv.Key, Option = kv.Key, From = oldV, To = kv.Value });
        return list;
    }

    /// <summary>Odczyt obecnej wartości opcji z diagnozy.
    /// Null gdy diagnoza tego nie daje.</summary>
    public static string? ReadValue(string key, BiosTuneDiagnosis d)
    {
        // Timing keys are answered only when timings exist; with no timings they fall to the final
        // null. Keys not in the first switch go to the second.
        if (d.Timings is { } t)
        {
            switch (key)
            {
                // The prefix follows the memory type and the frequency is rounded to the nearest
                // hundred, e.g. "DDR5-6000".
                case "MT": return t.FrequencyMt > 0 ? (t.IsDdr5 ? "DDR5-" : "DDR4-") + Round100(t.FrequencyMt) : null;
                case "CL": return Raw(key, t.CL);
                case "RCDRD": return Raw(key, t.RCDRD);
                case "RP": return Raw(key, t.RP);
                case "RAS": return Raw(key, t.RAS);
                case "RC": return Raw(key, t.RC);
                case "RRDS": return Raw(key, t.RRDS);
                case "RRDL": return Raw(key, t.RRDL);
                case "FAW": return Raw(key, t.FAW);
                case "WTRS": return Raw(key, t.WTRS);
                case "WTRL": return Raw(key, t.WTRL);
                case "WR": return Raw(key, t.WR);
                case "RTP": return Raw(key, t.RTP);
                case "RFC": return Raw(key, t.RFC);
                case "RFC2": return Raw(key, t.RFC2);
                case "RFCSB": return Raw(key, t.RFCsb);
                case "REFI": return Raw(key, t.REFI);
                case "RDRDSCL": return Raw(key, t.RDRDSCL);
                case "WRWRSCL": return Raw(key, t.WRWRSCL);
                case "RDWR": return Raw(key, t.RDWR);
                case "WRRD": return Raw(key, t.WRRD);
                case "GDM": return OnOff(t.GDM);
                case "PDM": return OnOff(t.PDM);
                // Any nonzero value means 2T, the same rule step 3 uses.
                case "CMD2T": return t.Cmd2T == 0 ? "1T" : "2T";
                case "REFRESH": return string.IsNullOrEmpty(t.RefreshMode) ? null : t.RefreshMode;
                case "GEAR": return t.Gear > 0 ? "Gear " + t.Gear.ToString(CultureInfo.InvariantCulture) : null;
            }
        }

        switch (key)
        {
            // FCLK, PBO, Scalar and CO come from the diagnosis itself, so they are available even
            // without memory timings.
            case "FCLK": return d.Fclk is float f ? Math.Round((double)f).ToString(CultureInfo.InvariantCulture) : null;
            // The thresholds match CpuBase: below them the limits count as the AMD defaults; at or
            // above them the raw numbers are shown.
            case "PBO": return d.Ppt is null ? null
                    : d.Ppt is >= 400 || d.Tdc is >= 300 || d.Edc is >= 300 ? PboText(d)
                    : T("bt_pbo_amd", "Auto (limity AMD)");
            // Up to 1.05 counts as 1x, matching the threshold in step 1.
            case "SCALAR": return d.Scalar is { } s ? (s <= 1.05f ? "1x" : s.ToString("0.#", CultureInfo.InvariantCulture) + "x") : null;
            // Only a uniform CO value is returned; Snapshot adds ranges itself.
            case "CO": return d.CoMin is { } lo && d.CoMax is { } hi && lo == hi ? I(lo) : null;
        }
        return null;
    }

    /// <summary>Liczba z timingów; zero dla opcji, których odczyt bywa pusty, oznacza brak odczytu.</summary>
    private static string? Raw(string key, uint v) =>
        v == 0 && key is "RFC2" or "RFCSB" or "RDRDSCL" or "WRWRSCL" or "RDWR" or "WRRD" ? null : I(v);

    /// <summary>Wartość z diagnozy; gdy odczyt pusty, z deklaracji klucza;
    /// "?" gdy i odczyt, i deklaracja nic nie dają.</summary>
    private static string ReadOr(string? read, BiosTuneDiagnosis d, string declaredKey)
    {
        // An empty reading falls back to the value declared for that option, and to "?" when
        // neither exists.
        if (string.IsNullOrEmpty(read)) return DeclaredOr(d, declaredKey);
        return read;
    }

    /// <summary>
    /// Declared keys are written in lower case ("refresh", "trfc2"), unlike the ReadValue keys.
    /// </summary>
    private static string DeclaredOr(BiosTuneDiagnosis d, string key) =>
        d.Declared.TryGetValue(key, out BiosTuneDeclared dk) ? dk.Value : "?";

    /// <summary>
    /// null gives "?", 0 gives Disabled, and any other value Enabled.
    /// </summary>
    private static string OnOff(uint? v) => v.HasValue ? v.Value == 0 ? T("bt_off_full", "Disabled") : T("bt_on_full", "Enabled") : "?";

    /// <summary>
    /// Zero is treated as unread and shown as "?", like a missing value.
    /// </summary>
    private static string N(uint? v) => v is > 0 ? v.Value.ToString(CultureInfo.InvariantCulture) : "?";
    /// <summary>
    /// Rounds to whole units, e.g. 161.6 → "162 W"; a missing value gives "?".
    /// </summary>
    private static string NumText(float? v, string unit) => v is { } x ? Math.Round((double)x).ToString(CultureInfo.InvariantCulture) + " " + unit : "?";
}
