/*
 * Reads a tab-separated pending repair record and reports whether it belongs to a given hit and
 * reason, along with its attempt count and last Unix time. It also holds the repair launch limit
 * and cooldown constants.
 */
using System;
using System.Globalization;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// Pure decision model for Svc repair scheduling. No Windows APIs.
    /// </summary>
    internal static class InstallHealRules
    {
        internal const int MaxRepairLaunches = 3;
        /// <summary>
        /// 3600 seconds is one hour.
        /// </summary>
        internal const long RepairCooldownSeconds = 3600L;

        /// <summary>Parses a pending record: returns true if its hit and reason match.</summary>
        internal static bool TryReadPending(string? text, string hit, string why,
            out int attempts, out long lastUnix)
        {
            attempts = 0;
            lastUnix = 0;
            if (string.IsNullOrEmpty(text)) return false;
            // PENDING\t<hit>\t<why>\t<attempts>\t<lastUnix>
            var p = text.Split('\t');
            // Field 0 is never checked, so any leading tag is accepted; a record shorter than
            // three fields cannot name a hit and reason.
            if (p.Length < 3) return false;
            if (!string.Equals(p[1], hit ?? string.Empty, StringComparison.Ordinal)) return false;
            // A null hit or reason matches only an empty field.
            if (!string.Equals(p[2].Trim(), why ?? string.Empty, StringComparison.Ordinal)) return false;
            // A matching record counts as one attempt when the count is missing, unparsable or not
            // positive, e.g. "PENDING\tA\tB" gives attempts 1 and lastUnix 0.
            attempts = 1;
            if (p.Length > 3 && int.TryParse(p[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) && a > 0)
                attempts = a;
            // With "PENDING\tA\tB\t2\t500" the result is attempts 2 and lastUnix 500.
            if (p.Length > 4 && long.TryParse(p[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) && l > 0)
                lastUnix = l;
            return true;
        }
    }
}
