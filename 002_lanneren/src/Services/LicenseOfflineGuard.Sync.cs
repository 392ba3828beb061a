using System;
using System.Globalization;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    // The other half of LicenseOfflineGuard: reading the API's dates, stamping the licence type
    // into the time snapshot, and its trace line. Nothing here extends a trial or raises a type:
    // the stamp only records what the caller has already decided (logout stamps "basic").
    public static partial class LicenseOfflineGuard
    {
        /// <summary>
        /// The zone the API writes dates without an offset in: the app's home zone (Polish),
        /// Central European time; UTC when the system knows neither id.
        /// </summary>
        private static TimeZoneInfo ResolveApiWallTimeZone()
        {
            foreach (var id in new[] { "Central European Standard Time", "Europe/Warsaw" })
            {
                try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
                catch (TimeZoneNotFoundException) { }
                catch (InvalidTimeZoneException) { }
            }
            return TimeZoneInfo.Utc;
        }

        /// <summary>
        /// A date from the API as UTC: text with an offset or "Z" is taken as it says, text without
        /// one is the API's wall time. Blank or unparsable text gives false.
        /// </summary>
        public static bool TryParseServerDate(string? value, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(value)) return false;
            var text = value.Trim().Trim('"');
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
                return false;
            bool hasZone = text.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(text, @"[+-]\d{2}:?\d{2}$");
            if (hasZone)
            {
                utc = parsed.ToUniversalTime();
                return true;
            }
            try { utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), ApiWallTimeZone); }
            catch (ArgumentException) { utc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc); }
            return true;
        }

        /// <summary>
        /// Records the licence type and trial flag in this PC's time snapshot (hwid: the machine the
        /// stamp is for, logged with it). The server and sync times stay as they were.
        /// </summary>
        public static void StampLicenseType(string licenseType, bool isTrial, string hwid)
        {
            UserDataVault.TryLoadLicenseSnapshot(out var snap);
            snap ??= new UserDataVault.LicenseTimeSnapshot();
            snap.LicenseType = licenseType ?? "";
            snap.IsTrial = isTrial;
            // A snapshot that is no longer a trial keeps no trial end.
            if (!isTrial) snap.TrialEndUtc = null;
            UserDataVault.SaveLicenseSnapshot(snap);
            LiveTraceLog.Log("licence", "stamp " + snap.LicenseType + (isTrial ? " trial" : "") + " hwid=" + (string.IsNullOrEmpty(hwid) ? "-" : hwid.Length.ToString(CultureInfo.InvariantCulture) + "ch"));
        }

        /// <summary>
        /// Before the autostart's hardware check: a PC that has no snapshot yet gets one with the
        /// type the caller read, so the offline checks have a record to read (with no server time
        /// it is not trusted time, and a trial is then not counted as running offline).
        /// </summary>
        public static Task WarmBeforeHardwareCheckAsync(string licenseType, bool isTrial)
        {
            if (!UserDataVault.TryLoadLicenseSnapshot(out _))
                StampLicenseType(licenseType, isTrial, "");
            return Task.CompletedTask;
        }

        /// <summary>The snapshot's fields and the trusted time, as one trace line.</summary>
        public static void LogDebugState(string why)
        {
            if (!UserDataVault.TryLoadLicenseSnapshot(out var snap))
            {
                LiveTraceLog.Log("licence", why + ": no snapshot");
                return;
            }
            bool trusted = TryGetTrustedUtc(snap, out var now);
            LiveTraceLog.Log("licence", why + ": type=" + snap.LicenseType + " trial=" + snap.IsTrial
                + " end=" + snap.TrialEndUtc + " server=" + snap.LastServerUtc
                + " trusted=" + (trusted ? now.ToString("O", CultureInfo.InvariantCulture) : "no"));
        }
    }
}
