using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace lanneren.Engine
{
    /// <summary>
    /// Tells display adapters apart by name: which to show as "the" GPU (Score), which are
    /// integrated, and whether two names mean the same card.
    /// </summary>
    public static class GpuDisplayPicker
    {
        private static readonly string[] Hidden =
        {
            "microsoft basic", "remote display", "virtual", "parsec", "meta virtual", "spacedesk",
            "citrix", "vmware", "hyper-v", "idd", "displaylink", "mirage", "luminon",
        };

        private static readonly string[] IntegratedMarks =
        {
            "intel(r) uhd", "intel uhd", "intel(r) hd", "intel hd", "intel(r) iris", "intel iris",
            "radeon(tm) graphics", "radeon graphics", "radeon(tm) vega", "radeon vega",
            "radeon 610m", "radeon 660m", "radeon 680m", "radeon 740m", "radeon 760m", "radeon 780m",
            "arc(tm) graphics", "intel graphics",
        };

        public static bool IsNvidia(string name)
            => (name ?? "").IndexOf("nvidia", StringComparison.OrdinalIgnoreCase) >= 0
               || (name ?? "").IndexOf("geforce", StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool IsAmd(string name)
            => Regex.IsMatch(name ?? "", @"\b(amd|radeon|ati)\b", RegexOptions.IgnoreCase);

        private static bool IsIntel(string name)
            => (name ?? "").IndexOf("intel", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>An on-CPU adapter (Intel UHD/HD/Iris, Radeon Graphics/Vega/xxxM, Arc Graphics).</summary>
        public static bool IsIntegrated(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.Length == 0) return false;
            if (IntegratedMarks.Any(m => n.Contains(m))) return true;
            // "AMD Radeon(TM) Graphics" style names without a model number are the APU part.
            return IsAmd(n) && !Regex.IsMatch(n, @"\d{3,4}") && n.Contains("graphics");
        }

        /// <summary>
        /// Higher is a better card to show; negative means never show (basic, remote and virtual
        /// adapters). Discrete NVIDIA/AMD 100, Intel Arc discrete 80, other 50, integrated 10,
        /// plus <paramref name="bonus"/>.
        /// </summary>
        public static int Score(string name, int bonus = 0)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.Length == 0 || Hidden.Any(h => n.Contains(h))) return -1;
            int score;
            if (IsIntegrated(n)) score = 10;
            else if (IsNvidia(n) || IsAmd(n)) score = 100;
            else if (IsIntel(n)) score = 80;
            else score = 50;
            return score + bonus;
        }

        /// <summary>Names equal once case, "(R)"/"(TM)" marks, vendor prefixes and spacing are ignored.</summary>
        public static bool SameName(string a, string b)
        {
            string x = Key(a), y = Key(b);
            return x.Length > 0 && x == y;
        }

        private static string Key(string name)
        {
            string n = Regex.Replace((name ?? "").ToLowerInvariant(), @"\((r|tm)\)|®|™", "");
            n = Regex.Replace(n, @"\b(nvidia|amd|intel|corporation|advanced micro devices,? inc\.?)\b", "");
            return Regex.Replace(n, @"[^a-z0-9]", "");
        }

        /// <summary>"nvidia", "amd" or "intel" for the adapter Score picks among the installed ones; "" when none.</summary>
        public static string MainVendorKey()
        {
            var names = new List<string>();
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                    foreach (ManagementObject mo in searcher.Get())
                        using (mo) names.Add(mo["Name"]?.ToString() ?? "");
                }
                catch (Exception) { }
            }
            string best = names.Where(n => Score(n) >= 0).OrderByDescending(n => Score(n)).FirstOrDefault();
            if (best == null) return "";
            return IsNvidia(best) ? "nvidia" : IsAmd(best) ? "amd" : IsIntel(best) ? "intel" : "";
        }
    }
}
