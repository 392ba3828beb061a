using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// The Recommended section of the Windows 11 Start menu (Start_IrisRecommendations). The
    /// optimization hides it (0); off shows it again.
    /// </summary>
    public static class StartRecommendationsOptimization
    {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string Value = "Start_IrisRecommendations";

        /// <summary>Only the Windows 11 Start menu has the section.</summary>
        public static bool IsPresent() => SysOptReg.NtBuild() >= 22000;

        /// <summary>True when the section is hidden.</summary>
        public static bool Check() => SysOptReg.ReadDword(Registry.CurrentUser, Key, Value) == 0;

        /// <summary>enable true hides the section, false shows it again.</summary>
        public static void Apply(bool enable = true)
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.CurrentUser, Key, Value, enable ? 0 : 1);
            TweakSnapshot.Record(enable ? "StartRecommendations" : "StartRecommendations.restore", before, Snapshot());
        }

        /// <summary>Apply that reports failure (no access, no such Start menu) instead of throwing.</summary>
        public static bool TrySet(bool enable)
        {
            if (!IsPresent()) return false;
            try
            {
                Apply(enable);
                return Check() == enable;
            }
            catch (System.Exception e) when (e is System.UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
            {
                return false;
            }
        }

        private static string Snapshot() => "iris=" + SysOptReg.ReadDword(Registry.CurrentUser, Key, Value);
    }
}
