using System;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>Reads the state out of system tool output.</summary>
    public static class SystemTweakParsers
    {
        /// <summary>
        /// DISM /Get-ReservedStorageState (run with /English): "Reserved storage is enabled." or
        /// "Reserved storage state : Enabled" gives true, the disabled forms false, anything else null.
        /// </summary>
        public static bool? ReservedState(string output)
        {
            if (string.IsNullOrWhiteSpace(output)) return null;
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.Trim();
                if (line.IndexOf("reserved storage", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (line.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (line.IndexOf("enabled", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return null;
        }
    }
}
