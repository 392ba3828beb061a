using System;
using System.Linq;

namespace lanneren.Engine
{
    public static partial class ProHardExcludes
    {
        static ProHardExcludes()
        {
            // Windows itself: freezing, killing or listing one of these breaks the desktop session.
            Essential = new[]
            {
                "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
                "svchost", "dwm", "explorer", "fontdrvhost", "sihost", "audiodg", "conhost", "taskmgr",
                "searchhost", "startmenuexperiencehost", "shellexperiencehost", "textinputhost", "ctfmon",
            };
        }

        /// <summary>Windows processes no PRO list may take (normalised, case ignored).</summary>
        public static bool IsEssential(string name)
        {
            string n = NormalizeNameForComparison(name);
            if (GetNameLengthForComparison(n) == 0) return false;
            return GetEssential().Any(e => NameEquals(ProcessSkipLists.NormalizeName(e), n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Names locked out of every PRO list: never-suspend (voice chat, this app) and anti-cheat.</summary>
        public static bool IsLocked(string name)
        {
            string n = NormalizeNameForComparison(name);
            if (GetNameLengthForComparison(n) == 0) return false;
            return IsNeverSuspendName(n)
                || ProcessSkipLists.AntyCheat.Any(a => NameEquals(ProcessSkipLists.NormalizeName(a), n, StringComparison.OrdinalIgnoreCase));
        }
    }
}
