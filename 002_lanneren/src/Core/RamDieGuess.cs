/*
 * Derives a die label, a reconstructed DRAM IC part number and a per-chip density for one memory
 * module from its SPD stepping byte, part-number text, DRAM vendor, density and XMP speed and
 * latency. Build tries sources in a fixed order and returns at the first that answers: known
 * part-number patterns, the SPD stepping letter for SK Hynix or Samsung, a Micron-style revision
 * suffix, density and speed heuristics, the RamKitCatalog hint, and finally the bare vendor.
 * Heuristic answers, or those made without a stepping letter, carry a localized tag such as
 * "(guessed)" or "(no SPD)". The IC part and density are worked out first and attached to
 * whichever answer wins.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace lanneren.Core
{
    /// <summary>
    /// 根据 SPD 步进字母、模组条码与已知颗粒料号推测 die 与 IC 料号；无法确认时附带推测标记。
    /// </summary>
    internal readonly struct RamDieParts
    {
        /// <summary>
        /// Null arguments are stored as "", so no property is ever null.
        /// </summary>
        public RamDieParts(string display, string icPart, string density, string dieName = "")
        {
            Display = display ?? ""; IcPart = icPart ?? ""; Density = density ?? ""; DieName = dieName ?? "";
        }
        public string Display { get; }
        public string IcPart { get; }
        public string Density { get; }
        public string DieName { get; }
    }

    internal static class RamDieGuess
    {
        private static readonly Regex HynixDdr5Ic = new Regex(@"H5CG([346D56])([468])([MABCDEJ?])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex HynixDdr5Mod = new Regex(@"HMCG\d{2}([MABCDEJ])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex SamsungBdie = new Regex(@"K4A8G085WB|K4A8G165WB|K4A4G085WB",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex HynixDdr4Ic = new Regex(@"H5AN[0-9A-Z]*(CJR|DJR|AJR|BJR|MFR|AFR|EJR)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex MicronRev = new Regex(@"-[0-9A-Z]{2,4}([A-Z])\d?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns only the display text, passes a CAS latency of 0, and treats the module as DDR5
        /// when xmpMhz is at least 4800.
        /// </summary>
        public static string Guess(string dramMaker, string modulePn, string extraText, byte? stepping,
            float densityGb, int dieCount, uint xmpMhz, string missing)
            => Build(dramMaker, modulePn, extraText, stepping, densityGb, dieCount, xmpMhz, 0, xmpMhz >= 4800, missing).Display;

        internal static RamDieParts Build(string dramMaker, string modulePn, string extraText, byte? stepping,
            float densityGb, int dieCount, uint xmpMhz, uint xmpCl, bool ddr5, string missing)
        {
            string density = FormatDensity(densityGb);
            // Spaces are removed so a part number written with spaces, or split across the module
            // PN and extra text, still matches the patterns.
            string blob = ($"{modulePn} {extraText}").Replace(" ", "");
            // Stepping bytes 0 and 255 count as empty SPD; other bytes are kept only if they are
            // ASCII letters.
            char? stepLetter = stepping is > 0 and < 255 ? SteppingLetter(stepping.Value) : null;
            string vendor = NormalizeVendor(dramMaker);
            string icPart = ReconstructIc(vendor, densityGb, dieCount, stepLetter, ddr5);

            // The catalog hint fills only fields still blank, so values derived from SPD take
            // precedence.
            if (RamKitCatalog.TryHint(dramMaker, modulePn + " " + extraText, xmpMhz, xmpCl, densityGb, out var hint))
            {
                if (string.IsNullOrWhiteSpace(vendor)) vendor = hint.DramMaker;
                if (string.IsNullOrWhiteSpace(icPart)) icPart = hint.IcPart;
                if (string.IsNullOrWhiteSpace(density)) density = hint.Density;
            }

            var known = MatchKnownPn(blob);
            // A known part-number match supplies the display and die name, while the IC part and
            // density computed above go into the result.
            if (known is RamDieParts kp)
                return new RamDieParts(kp.Display, icPart, density, kp.DieName);

            if (stepLetter is char letter && vendor.Contains("Hynix", StringComparison.OrdinalIgnoreCase))
            {
                string die = HynixGen(letter.ToString());
                return new RamDieParts(Join(vendor, die), icPart, density, die);
            }

            if (stepLetter is char sLetter && vendor.Contains("Samsung", StringComparison.OrdinalIgnoreCase))
            {
                string die = SamsungFromStep(sLetter);
                return new RamDieParts(Join(vendor, die), icPart, density, die);
            }

            // Reached for any vendor once the stepping-letter checks fail; a blank vendor is shown
            // as Micron.
            if (TryMicronLetter(modulePn, out string micronDie))
                return new RamDieParts(Join(vendor.Length > 0 ? vendor : "Micron", micronDie),
                    icPart, density, micronDie);

            // Samsung at about 8 Gb per chip with no stepping letter is labelled B-die with the
            // guessed tag.
            if (vendor.Contains("Samsung", StringComparison.OrdinalIgnoreCase) &&
                densityGb > 7f && densityGb < 9f)
            {
                string die = "B-die " + GuessTag();
                return new RamDieParts(Join("Samsung", die), icPart, density, die);
            }

            // SK Hynix DDR5 without a stepping letter falls back to the speed and latency
            // heuristic, tagged as having no SPD.
            if (ddr5 && vendor.Contains("Hynix", StringComparison.OrdinalIgnoreCase))
            {
                string die = HynixDdr5Guess(xmpMhz, xmpCl) + " " + EmptyStepTag();
                return new RamDieParts(Join("SK Hynix", die), icPart, density, die);
            }

            // The catalog hint is used only if it names a die or a maker; its die gets the no-SPD
            // tag, or the tag stands alone when only the maker is known.
            if (!string.IsNullOrWhiteSpace(hint.DieName) || !string.IsNullOrWhiteSpace(hint.DramMaker))
            {
                string die = string.IsNullOrWhiteSpace(hint.DieName) ? EmptyStepTag() : hint.DieName + " " + EmptyStepTag();
                return new RamDieParts(Join(hint.DramMaker, die), icPart, density, die.Trim());
            }

            if (vendor.Length > 0)
            {
                string die = EmptyStepTag();
                return new RamDieParts(Join(vendor, die), icPart, density, die.Trim());
            }

            // Nothing identified: the display is the caller's missing text and the die name is
            // empty.
            return new RamDieParts(missing, icPart, density, "");
        }

        private static RamDieParts? MatchKnownPn(string blob)
        {
            // Patterns are checked in order, DDR5 IC number, DDR5 module number, listed Samsung
            // parts, DDR4 SK Hynix IC suffix, and the first match wins.
            var mx = HynixDdr5Ic.Match(blob);
            if (mx.Success)
            {
                string letter = mx.Groups[3].Value;
                // A "?" in the IC number means the letter is unknown, so the die shows as A/M-die
                // with the no-SPD tag.
                string die = letter == "?" ? "A/M-die " + EmptyStepTag() : HynixGen(letter);
                return new RamDieParts(Join("SK Hynix", die), "", HynixDensity(mx.Groups[1].Value), die);
            }

            var mod = HynixDdr5Mod.Match(blob);
            if (mod.Success)
            {
                string die = HynixGen(mod.Groups[1].Value);
                return new RamDieParts(Join("SK Hynix", die), "", "", die);
            }

            if (SamsungBdie.IsMatch(blob))
                return new RamDieParts("Samsung B-die", "", "", "B-die");

            var mh = HynixDdr4Ic.Match(blob);
            if (mh.Success)
            {
                // The die letter is the first character of the matched suffix, e.g. CJR gives
                // C-die.
                string die = char.ToUpperInvariant(mh.Groups[1].Value[0]) + "-die";
                return new RamDieParts(Join("SK Hynix", die), "", "", die);
            }

            return null;
        }

        /// <summary>
        /// Traces: 6000 CL30 gives A-die; 6000 CL36 gives A/M-die; 7200 CL40 skips the second rule
        /// (above 6200) and gives A-die; 6000 CL34 reaches the fourth rule, A/M-die; 5200 gives
        /// M-die.
        /// </summary>
        private static string HynixDdr5Guess(uint mhz, uint cl)
        {
            if (cl > 0 && cl <= 32 && mhz >= 5600) return "A-die";
            if (cl >= 36 && mhz >= 5600 && mhz <= 6200) return "A/M-die";
            if (mhz >= 6800) return "A-die";
            if (mhz >= 5600) return "A/M-die";
            return "M-die";
        }

        /// <summary>
        /// Fills a part-number template with the stepping letter, or '?' when none is known: SK
        /// Hynix DDR5 at 16 Gb with letter M gives "H5CG48MEBDX014", while letter A uses a fixed
        /// string. Other densities and vendors give "", leaving room for the catalog hint.
        /// </summary>
        private static string ReconstructIc(string vendor, float densityGb, int dieCount, char? letter, bool ddr5)
        {
            char ch = letter ?? '?';
            if (vendor.Contains("Hynix", StringComparison.OrdinalIgnoreCase) && ddr5)
            {
                if (densityGb >= 22f && densityGb < 28f) return $"H5CGD8{ch}HBDX021";
                if (densityGb >= 14f && densityGb < 20f)
                    return ch == 'A' ? "H5CG48AGBDX018" : $"H5CG48{ch}EBDX014";
            }

            if (vendor.Contains("Samsung", StringComparison.OrdinalIgnoreCase) &&
                densityGb > 7f && densityGb < 9f)
                return $"K4A8G085W{ch}";

            return "";
        }

        private static char? SteppingLetter(byte stepping)
        {
            if (stepping >= 'A' && stepping <= 'Z') return (char)stepping;
            if (stepping >= 'a' && stepping <= 'z') return char.ToUpperInvariant((char)stepping);
            return null;
        }

        /// <summary>
        /// Takes the letter before an optional final digit after the last dash, e.g. "XYZ-12AB1"
        /// gives "B-die"; a part number with no such suffix returns false.
        /// </summary>
        private static bool TryMicronLetter(string pn, out string die)
        {
            die = "";
            if (string.IsNullOrWhiteSpace(pn)) return false;
            string t = pn.Trim();
            var m = MicronRev.Match(t);
            if (!m.Success) return false;
            die = char.ToUpperInvariant(m.Groups[1].Value[0]) + "-die";
            return true;
        }

        /// <summary>
        /// Any name containing one of these vendors maps to a single spelling, with Crucial counted
        /// as Micron; other names come back trimmed, and null becomes "".
        /// </summary>
        private static string NormalizeVendor(string raw)
        {
            string s = (raw ?? "").Trim();
            if (s.Contains("Hynix", StringComparison.OrdinalIgnoreCase)) return "SK Hynix";
            if (s.Contains("Samsung", StringComparison.OrdinalIgnoreCase)) return "Samsung";
            if (s.Contains("Micron", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("Crucial", StringComparison.OrdinalIgnoreCase)) return "Micron";
            return s;
        }

        private static string FormatDensity(float densityGb)
        {
            // Example: 16 gives "16 Gb"; zero or negative gives "", so the catalog hint can fill
            // it.
            if (densityGb <= 0f) return "";
            return densityGb.ToString("0", CultureInfo.InvariantCulture) + " Gb";
        }

        private static string HynixDensity(string code) => code.ToUpperInvariant() switch
        { "3" => "8 Gb", "4" => "16 Gb", "D" => "24 Gb", "5" => "32 Gb", "6" => "64 Gb", _ => "" };

        /// <summary>
        /// Unlisted letters give "", which Join drops, leaving only the vendor.
        /// </summary>
        private static string HynixGen(string letter) => char.ToUpperInvariant(letter[0]) switch
        {
            'M' => "M-die", 'A' => "A-die", 'B' => "B-die", 'C' => "C-die", 'D' => "D-die",
            'E' => "E-die", 'J' => "J-die", _ => ""
        };

        /// <summary>
        /// Unlisted Samsung letters still produce "&lt;letter&gt;-die", unlike HynixGen.
        /// </summary>
        private static string SamsungFromStep(char letter) => letter switch
        { 'B' => "B-die", 'C' => "C-die", 'D' => "D-die", 'E' => "E-die", _ => letter + "-die" };

        private static string GuessTag() => "(" + LangOr("ram_id_die_guess", "guessed") + ")";
        private static string EmptyStepTag() => "(" + LangOr("ram_id_die_step_empty", "no SPD") + ")";

        /// <summary>
        /// Unlike T in the details builder, this does not catch exceptions from the lookup.
        /// </summary>
        private static string LangOr(string key, string fallback)
        {
            string raw = LangExtension.Get(key);
            return (!string.IsNullOrWhiteSpace(raw) && raw != key) ? raw : fallback;
        }

        /// <summary>
        /// Blank parts are skipped, e.g. Join("", "B-die") gives "B-die" with no leading separator.
        /// </summary>
        private static string Join(params string[] parts)
        {
            var left = parts.Where(p => !string.IsNullOrWhiteSpace(p));
            return string.Join(" · ", left);
        }
    }
}
