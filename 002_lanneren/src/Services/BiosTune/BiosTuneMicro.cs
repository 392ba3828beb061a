/*
 * Turns one broad tune stage plan into a list of small micro-steps, and supplies the heading and
 * plain-language explanation each micro-step card shows for a parameter group. Split reads the
 * plan's changes and maps each menu id to a parameter group through GroupOf. It then makes one
 * step per distinct group and rung pair, in the order the pairs first appear. Test lengths come
 * from BiosTuneRuleData.Current.Micro, read on each call, so a change to that rule data affects
 * the next Split call. Title and Simple switch on the Group string a step carries and pass a text
 * key and a built-in default text through T; unlisted groups fall to a generic entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Services.BiosTune
{
    // A Micro-profile splits one broad tune stage into small steps. The changes are grouped by their
    // parameter group and broad rung, so each group gets its own step. A change-free stage has nothing
    // to micro-tune, except the long validation and the CPU check, which become a single milestone.
    internal static class BiosTuneMicro
    {
        /// <summary>
        /// Every text returned by Title and Simple goes through here: the key and its built-in
        /// default are handed to LangExtension.Get, so the shown text depends on that lookup.
        /// </summary>
        private static string T(string key, string fallback) => lanneren.Core.LangExtension.Get(key, fallback);

        // The baseline is in the rule data.
        public static int BaselineMinutes => BiosTuneRuleData.Current.Micro.BaselineMin;

        // Map a micro-tune menu id to its parameter group, so settings of the same group step together.
        public static string GroupOf(string menu)
        {
            // Menu ids not listed are returned unchanged, so a menu such as fclk or trefi becomes
            // a group of its own name; that is the only way Split's long-test check on those names
            // can match. A null menu matches no case and comes back as null.
            switch (menu)
            {
                // An empty menu id is grouped under other, which Title and Simple show with their
                // generic texts.
                case "": return "other";
                // The menus rcd, rp, rtp, ras and rc share the row group, so their changes at one
                // rung form one step, and Title shows the row heading rather than the per-menu
                // headings it also has.
                case "rcd": case "rp": case "rtp": case "ras": case "rc": return "row";
                // The refresh menus map to rfc, which Split treats as a long-test group.
                case "trfcsb": case "refresh": case "trfc1": case "trfc2": return "rfc";
                // faw is folded into the rrds group rather than standing alone.
                case "faw": case "rrds": return "rrds";
                // The two scl menus form one group and step together.
                case "wrwrscl": case "rdrdscl": return "scl";
                // memfreq and uclk step together, matching the single memory frequency and clock
                // ratio card.
                case "memfreq": case "uclk": return "memfreq";
                default: return menu;
            }
        }

        /// <summary>
        /// Returns an empty list for a skipped plan, for a change-free plan other than stages 1 and
        /// 9, and when every change is marked Same; otherwise one step per distinct group and rung
        /// pair. Example: changes rcd rung 1, rp rung 1, cl rung 0, rcd rung 2 give three steps,
        /// row/1, cl/0, row/2, with row a ladder and cl not.
        /// </summary>
        public static List<BiosTuneMicroStep> Split(BiosTuneStepPlan plan)
        {
            // Skip is checked before anything else, so a skipped plan yields no steps even if it
            // lists changes or is stage 1 or 9.
            if (plan.Skip) return new List<BiosTuneMicroStep>();
            // A change-free step normally has nothing to micro-tune. Step 9 is the long whole-system
            // validation and step 1 is the settings-only CPU check; both become a single long milestone.
            if (plan.Changes.Count == 0)
            {
                // The single step is both first and last: it takes the whole stage TestMinutes
                // with no short minimum applied, and Changes and Rung are left at their defaults.
                if (plan.Number == 9) return new List<BiosTuneMicroStep> { new BiosTuneMicroStep { Index = 0, Count = 1, Group = "validate", TestMinutes = plan.TestMinutes, Milestone = true } };
                if (plan.Number == 1) return new List<BiosTuneMicroStep> { new BiosTuneMicroStep { Index = 0, Count = 1, Group = "cpucheck", TestMinutes = plan.TestMinutes, Milestone = true } };
                // Any other change-free stage gives no micro-steps at all.
                return new List<BiosTuneMicroStep>();
            }

            // Group the real changes by parameter group and rung, in the order the plan gives them.
            var order = new List<(string g, int rung)>();
            // The walk follows plan order, so the first appearance of a group and rung decides
            // where its step lands.
            foreach (var c in plan.Changes)
            {
                // The key uses the mapped group, not the menu id, so rcd and rp changes at the
                // same rung share one key.
                var key = (GroupOf(c.Menu), c.Rung);
                // A change marked Same never opens a step, and Contains makes a repeated pair
                // count only once.
                if (!c.Same && !order.Contains(key)) order.Add(key);
            }
            // Reached when every change is marked Same, so no setting would be altered.
            if (order.Count == 0) return new List<BiosTuneMicroStep>();

            // A group is a ladder when it has 2+ members, or when its member carries a real broad
            // rung (>0); a ladder group moves as a unit.
            var ladderGroups = order.GroupBy(k => k.g)
                .Where(g => g.Count() > 1 || g.Any(k => k.rung > 0)).Select(g => g.Key).ToHashSet();

            var list = new List<BiosTuneMicroStep>();
            // Index runs from 0 to Count-1 in key order, and only the final key is treated as
            // last.
            for (int i = 0; i < order.Count; i++)
            {
                var (g, rung) = order[i];
                // last decides both whether the stage test length applies and whether the step can
                // be a milestone.
                bool last = i == order.Count - 1;
                // The last step keeps at least the stage test length; each other step stays short.
                // CPU stages, refresh, FCLK and tREFI get the longer short test.
                var md = BiosTuneRuleData.Current.Micro;
                // In a stage that BiosTuneStage.IsCpu reports as CPU, every group uses the longer
                // minimum; in other stages only rfc, fclk and trefi do.
                bool longTest = BiosTuneStage.IsCpu(plan.Number)
                    || g == "rfc" || g == "fclk" || g == "trefi";
                // Both minimums come from the rule data. Example with ShortMin 10 and plan
                // TestMinutes 30: a middle step tests 10 minutes, and the last tests max(10, 30) =
                // 30 and is a milestone. With TestMinutes 5 the last step tests 10 minutes and is
                // not a milestone, since 5 is not above 10.
                int min = longTest ? md.ShortMinLong : md.ShortMin;
                // Changes are fetched again from the whole plan by group and rung, and this filter
                // doesn't check Same, so an unchanged entry sharing the key travels with the step.
                // Ladder holds the group name for ladder groups and an empty string otherwise.
                list.Add(new BiosTuneMicroStep
                {
                    Index = i,
                    Count = order.Count,
                    Group = g,
                    Rung = rung,
                    Ladder = ladderGroups.Contains(g) ? g : "",
                    Changes = plan.Changes.Where(c => GroupOf(c.Menu) == g && c.Rung == rung).ToList(),
                    TestMinutes = last ? Math.Max(min, plan.TestMinutes) : min,
                    Milestone = last && plan.TestMinutes > min,
                });
            }
            // Only the last step can carry Milestone, and it does so only when the stage test is
            // longer than that step's short minimum.
            return list;
        }

        // What the micro-step card shows: the parameter group being tuned, not the broad stage on top.
        public static string Title(string group) => group switch
        {
            "expo" => T("bt_simple_t_expo", "W\u0142\u0105cz fabryczny profil pami\u0119ci"),
            "row" => T("bt_simple_t_row", "Szybsze otwieranie i zamykanie wiersza"),
            "rcd" => T("bt_simple_t_rcd", "Szybsze otwieranie wiersza (tRCD)"),
            "rp" => T("bt_simple_t_rp", "Szybsze zamykanie wiersza (tRP)"),
            "rtp" => T("bt_simple_t_rtp", "Szybsze przej\u015bcie z odczytu do zamkni\u0119cia wiersza"),
            "ras" => T("bt_simple_t_ras", "Czas otwarcia wiersza (tRAS i tRC)"),
            "rfc" => T("bt_simple_t_rfc", "Kr\u00f3tsza przerwa na od\u015bwie\u017canie"),
            "rrds" => T("bt_simple_t_rrd", "Kr\u00f3tsze odst\u0119py mi\u0119dzy operacjami"),
            "rrdl" => T("bt_simple_t_rrd", "Kr\u00f3tsze odst\u0119py mi\u0119dzy operacjami"),
            "scl" => T("bt_simple_t_scl", "Kr\u00f3tsze odst\u0119py w seriach odczyt\u00f3w i zapis\u00f3w"),
            "wtrs" => T("bt_simple_t_wtr", "Szybsze przej\u015bcie z zapisu na odczyt"),
            "wtrl" => T("bt_simple_t_wtr", "Szybsze przej\u015bcie z zapisu na odczyt"),
            "wr" => T("bt_simple_t_wr", "Szybsze ko\u0144czenie zapisu (tWR)"),
            "rdwr" => T("bt_simple_t_rw", "Szybsze prze\u0142\u0105czanie odczyt / zapis"),
            "wrrd" => T("bt_simple_t_rw", "Szybsze prze\u0142\u0105czanie odczyt / zapis"),
            "cmd2t" => T("bt_simple_t_cmd", "Szybszy tryb polece\u0144 (1T)"),
            "gear" => T("bt_simple_t_gear", "Tryb kontrolera pami\u0119ci (Gear)"),
            "cl" => T("bt_simple_t_cl", "Kr\u00f3tsze g\u0142\u00f3wne op\u00f3\u017anienie (CL)"),
            "fclk" => T("bt_simple_t_fclk", "Szybsze \u0142\u0105cze procesor \u2194 pami\u0119\u0107 (FCLK)"),
            "trefi" => T("bt_simple_t_refi", "Rzadsze od\u015bwie\u017canie pami\u0119ci"),
            "scalar" => T("bt_simple_t_scalar", "Scalar PBO na 1x"),
            "boost" => T("bt_simple_t_boost", "Przesuni\u0119cie boostu procesora"),
            "co" => T("bt_simple_t_co", "Curve Optimizer (mniej napi\u0119cia na rdzeniach)"),
            "pbo" => T("bt_simple_t_pbo", "Limity mocy procesora jak u AMD"),
            "pdm" => T("bt_simple_t_pdm", "Wy\u0142\u0105cz usypianie pami\u0119ci"),
            "gdm" => T("bt_simple_t_gdm", "Wy\u0142\u0105cz Gear Down Mode"),
            "bios" => T("bt_simple_t_bios", "Aktualizacja BIOS-u (mikrokod)"),
            "vsoc" or "vddg" or "vddp" or "vdimm" => T("bt_simple_t_volt", "Napi\u0119cie"),
            "memfreq" => T("bt_simple_t_mem", "Cz\u0119stotliwo\u015b\u0107 pami\u0119ci i proporcja zegar\u00f3w"),
            "validate" => T("bt_simple_t_validate", "D\u0142ugi test ca\u0142o\u015bci"),
            "cpucheck" => T("bt_simple_t_cpucheck", "Test procesora na obecnych ustawieniach"),
            "intelprofile" => T("bt_simple_t_intelprofile", "Procesor na ustawieniach Intela"),
            _ => T("bt_simple_t_other", "Jedna zmiana w BIOS-ie"),
        };

        // What the micro-step card explains: what this one setting does.
        public static string Simple(string group) => group switch
        {
            "expo" => T("bt_simple_expo", "To ustawienia przygotowane przez producenta Twoich ko\u015bci. Bezpieczny punkt startu, od kt\u00f3rego zaczynamy."),
            "row" => T("bt_simple_row", "Pami\u0119\u0107 dzia\u0142a jak arkusz: przed odczytem otwiera wiersz, potem go zamyka. Kr\u00f3tsze czasy to mniej czekania."),
            "rcd" => T("bt_simple_row", "Pami\u0119\u0107 dzia\u0142a jak arkusz: przed odczytem otwiera wiersz, potem go zamyka. Kr\u00f3tsze czasy to mniej czekania."),
            "rp" => T("bt_simple_row", "Pami\u0119\u0107 dzia\u0142a jak arkusz: przed odczytem otwiera wiersz, potem go zamyka. Kr\u00f3tsze czasy to mniej czekania."),
            "rtp" => T("bt_simple_sec", "Drobne odst\u0119py mi\u0119dzy kolejnymi operacjami. Ka\u017cdy z osobna daje ma\u0142o, razem wyra\u017anie zmniejszaj\u0105 op\u00f3\u017anienie."),
            "ras" => T("bt_simple_row", "Pami\u0119\u0107 dzia\u0142a jak arkusz: przed odczytem otwiera wiersz, potem go zamyka. Kr\u00f3tsze czasy to mniej czekania."),
            "rfc" => T("bt_simple_rfc", "Pami\u0119\u0107 co chwil\u0119 si\u0119 od\u015bwie\u017ca i wtedy nie pracuje. Skracamy t\u0119 przerw\u0119."),
            "rrds" => T("bt_simple_sec", "Drobne odst\u0119py mi\u0119dzy kolejnymi operacjami. Ka\u017cdy z osobna daje ma\u0142o, razem wyra\u017anie zmniejszaj\u0105 op\u00f3\u017anienie."),
            "rrdl" => T("bt_simple_sec", "Drobne odst\u0119py mi\u0119dzy kolejnymi operacjami. Ka\u017cdy z osobna daje ma\u0142o, razem wyra\u017anie zmniejszaj\u0105 op\u00f3\u017anienie."),
            "scl" => T("bt_simple_ter", "Odst\u0119py przy prze\u0142\u0105czaniu mi\u0119dzy odczytem a zapisem. Ostatnie szlify, dlatego zmieniamy po jednym."),
            "wtrs" => T("bt_simple_sec", "Drobne odst\u0119py mi\u0119dzy kolejnymi operacjami. Ka\u017cdy z osobna daje ma\u0142o, razem wyra\u017anie zmniejszaj\u0105 op\u00f3\u017anienie."),
            "wtrl" => T("bt_simple_sec", "Drobne odst\u0119py mi\u0119dzy kolejnymi operacjami. Ka\u017cdy z osobna daje ma\u0142o, razem wyra\u017anie zmniejszaj\u0105 op\u00f3\u017anienie."),
            "wr" => T("bt_simple_sec", "Drobne odst\u0119py mi\u0119dzy kolejnymi operacjami. Ka\u017cdy z osobna daje ma\u0142o, razem wyra\u017anie zmniejszaj\u0105 op\u00f3\u017anienie."),
            "rdwr" => T("bt_simple_ter", "Odst\u0119py przy prze\u0142\u0105czaniu mi\u0119dzy odczytem a zapisem. Ostatnie szlify, dlatego zmieniamy po jednym."),
            "wrrd" => T("bt_simple_ter", "Odst\u0119py przy prze\u0142\u0105czaniu mi\u0119dzy odczytem a zapisem. Ostatnie szlify, dlatego zmieniamy po jednym."),
            "cmd2t" => T("bt_simple_cmd", "Polecenia do pami\u0119ci id\u0105 co takt zamiast co drugi. Mniej czekania przy ka\u017cdym dost\u0119pie."),
            "gear" => T("bt_simple_gear", "Gear m\u00f3wi, jak szybko kontroler pami\u0119ci w procesorze pracuje wzgl\u0119dem pami\u0119ci. Gear 1 (DDR4) daje najni\u017csze op\u00f3\u017anienie, DDR5 na Intelu pracuje w Gear 2."),
            "cl" => T("bt_simple_cl", "To g\u0142\u00f3wny czas, po jakim pami\u0119\u0107 oddaje dane. Mniejsza liczba to szybsza odpowied\u017a."),
            "fclk" => T("bt_simple_fclk", "Szybsze po\u0142\u0105czenie procesora z pami\u0119ci\u0105. B\u0142\u0119dy tego \u0142\u0105cza nie wychodz\u0105 w zwyk\u0142ym te\u015bcie, wi\u0119c sprawdzimy te\u017c dziennik b\u0142\u0119d\u00f3w sprz\u0119tu (WHEA)."),
            "trefi" => T("bt_simple_refi", "Pami\u0119\u0107 b\u0119dzie si\u0119 od\u015bwie\u017ca\u0107 rzadziej. Dzia\u0142a tylko przy ch\u0142odnych modu\u0142ach, dlatego test pilnuje temperatury."),
            "scalar" => T("bt_simple_scalar", "Scalar pozwala procesorowi d\u0142u\u017cej trzyma\u0107 wy\u017csze napi\u0119cie. Na bazie zostaje 1x: mniej ciep\u0142a, a w grach r\u00f3\u017cnica jest zwykle niewidoczna."),
            "boost" => T("bt_simple_boost", "Przesuni\u0119cie boostu podnosi najwy\u017cszy zegar. Na bazie najwy\u017cej +25 MHz, mocniej dopiero na ko\u0144cu, po kolei i z pomiarem, czy zegar naprawd\u0119 ro\u015bnie."),
            "co" => T("bt_simple_co", "Curve Optimizer obni\u017ca napi\u0119cie rdzeni przy tym samym zegarze: ch\u0142odniej i wy\u017cszy boost. Za mocny daje b\u0142\u0119dy, dlatego po ka\u017cdej zmianie test procesora, tak\u017ce na ka\u017cdym rdzeniu osobno. Za mocny bywa te\u017c bez b\u0142\u0119d\u00f3w (clock stretching): zegar pokazany ro\u015bnie, a rdze\u0144 liczy wolniej. Gdy \u201ezegar \u015br.\u201d w pomiarze spada albo w HWiNFO zegar efektywny odstaje od zwyk\u0142ego, wr\u00f3\u0107 do poprzedniej warto\u015bci."),
            "pbo" => T("bt_simple_pbo", "P\u0142yta mo\u017ce pozwala\u0107 procesorowi bra\u0107 prawie bez limitu pr\u0105du. Na czas strojenia wracamy do limit\u00f3w AMD, \u017ceby b\u0142\u0105d procesora nie udawa\u0142 b\u0142\u0119du pami\u0119ci. Sprawd\u017a jednostk\u0119 przy polach: W i A albo mW i mA."),
            "pdm" => T("bt_simple_pdm", "Pami\u0119\u0107 nie b\u0119dzie zasypia\u0107 w kr\u00f3tkich przerwach, wi\u0119c nie musi si\u0119 wybudza\u0107 i odpowiada szybciej."),
            "gdm" => T("bt_simple_gdm", "Ten tryb spowalnia przekazywanie polece\u0144 do pami\u0119ci. Po wy\u0142\u0105czeniu pami\u0119\u0107 odpowiada szybciej."),
            "bios" => T("bt_simple_bios", "Procesory Intel 13. i 14. gen potrzebuj\u0105 BIOS-u z poprawionym mikrokodem (Vmin shift). Najpierw aktualizacja, dopiero potem strojenie."),
            "vsoc" or "vddg" or "vddp" or "vdimm" => T("bt_simple_volt", "Ustawiamy napi\u0119cie na warto\u015b\u0107 bezpieczn\u0105 i wystarczaj\u0105c\u0105. Nie przekraczamy limit\u00f3w."),
            "memfreq" => T("bt_simple_mem", "Na AMD trzymamy stabiln\u0105 cz\u0119stotliwo\u015b\u0107 i kontroler w proporcji 1:1, a zysk bierzemy z timing\u00f3w. Wy\u017csza cz\u0119stotliwo\u015b\u0107 to osobna opcja na sam koniec."),
            "intelprofile" => T("bt_simple_intelprofile", "P\u0142yty cz\u0119sto daj\u0105 procesorowi Intela wi\u0119cej pr\u0105du i mocy ni\u017c zaleca Intel. Na czas strojenia wracamy do ustawie\u0144 Intela, \u017ceby b\u0142\u0105d procesora nie udawa\u0142 b\u0142\u0119du pami\u0119ci."),
            "validate" => T("bt_simple_validate", "Nic nie zmieniasz. D\u0142ugi test potwierdza, \u017ce ca\u0142o\u015b\u0107 jest stabilna na co dzie\u0144."),
            "cpucheck" => T("bt_simple_cpucheck", "Ustawienia procesora s\u0105 ju\u017c w bazie (limity, Scalar, Curve Optimizer). Nic nie zmieniasz, tylko sprawdzamy je testem procesora, tak\u017ce ka\u017cdy rdze\u0144 osobno, zanim zaczniemy z pami\u0119ci\u0105."),
            _ => T("bt_simple_other", "Zmieniamy jedn\u0105 rzecz i od razu sprawdzamy, czy wszystko dzia\u0142a."),
        };
    }
}
