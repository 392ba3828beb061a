/*
 * Estimates a trusted current UTC time while offline from the last server time stored in the
 * license snapshot, and from it derives the trial time left and the offline grace deadline. When
 * the snapshot holds a stopwatch reading, the stopwatch time elapsed since then is added to the
 * server time. Otherwise the local wall-clock time elapsed since the recorded sync is added. A
 * local clock more than five minutes behind that sync moment makes the estimate fail. Each public
 * call reloads the snapshot from UserDataVault.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Win32;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    /// <summary>
    /// ตรวจอายุสิทธิ์แบบออฟไลน์ — ต้อง sync กับ API แล้วเท่านั้น
    /// คำนวณหมดอายุจากเวลา API + นาฬิกาจริงตั้งแต่วัน sync (stopwatch ไม่รีเซ็ต)
    /// </summary>
    public static partial class LicenseOfflineGuard
    {
        /// <summary>
        /// Grace window measured from the last server time; it also caps how long a stopwatch
        /// reading is trusted, at grace plus one hour.
        /// </summary>
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(1);
        /// <summary>
        /// Tolerance for the local clock reading slightly earlier than the recorded sync moment.
        /// </summary>
        private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
        private static readonly TimeZoneInfo ApiWallTimeZone = ResolveApiWallTimeZone();

        public static bool TryGetOfflineTrialRemaining(out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;
            if (!UserDataVault.TryLoadLicenseSnapshot(out var snap) || !snap.IsTrial)
                return false;
            if (!TryParseUtc(snap.TrialEndUtc, out var trialEnd))
                return false;
            if (!TryGetTrustedUtc(snap, out var trusted))
                return false;

            // Example: trial ends 10:00 and trusted time is 09:30, giving 30 minutes; at 10:05 the
            // value is clamped to zero and the method still returns true.
            remaining = trialEnd - trusted;
            if (remaining.Ticks < 0)
                remaining = TimeSpan.Zero;
            return true;
        }

        /// <summary>เวลา UTC ที่เชื่อถือได้ — เวลา API ตอน sync + นาฬิกาจริงที่ผ่านไป (กันย้อนเวลา)</summary>
        public static bool TryGetTrustedUtc(out DateTime trustedUtc)
        {
            // On failure the out value is just the local clock, so callers must check the return
            // value.
            trustedUtc = DateTime.UtcNow;
            if (!UserDataVault.TryLoadLicenseSnapshot(out var snap))
                return false;
            return TryGetTrustedUtc(snap, out trustedUtc);
        }

        /// <summary>
        /// Same advance as the private path, but measured against the current local clock.
        /// </summary>
        public static bool TryAdvanceFromServerOrigin(DateTime serverOriginUtc, string syncedAtLocalIso, out DateTime trustedUtc)
            => TryAdvanceFromOrigin(serverOriginUtc, syncedAtLocalIso, DateTime.UtcNow, out trustedUtc);

        public static bool TryGetGraceDeadlineLocal(out DateTime deadlineUtc)
        {
            deadlineUtc = default;
            if (!UserDataVault.TryLoadLicenseSnapshot(out var snap))
                return false;
            if (!TryParseUtc(snap.LastServerUtc, out var anchor))
                return false;
            // The deadline is anchored at the stored server time, not at the trusted time; e.g.
            // last server time 08:00 gives 08:00 the next day, as UTC.
            deadlineUtc = anchor + OfflineGrace;
            return true;
        }

        private static bool TryParseUtc(string? value, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // RoundtripKind keeps a Z or offset marker; a value with no zone stays Unspecified and
            // is then taken as already UTC rather than converted.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                return false;
            utc = parsed.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : parsed.ToUniversalTime();
            return true;
        }

        private static bool TryGetTrustedUtc(UserDataVault.LicenseTimeSnapshot? snap, out DateTime trustedUtc)
        {
            trustedUtc = DateTime.UtcNow;
            if (snap == null || !TryParseUtc(snap.LastServerUtc, out var serverUtc))
                return false;

            if (snap.MonotonicTicks > 0)
            {
                // Converts the stopwatch tick difference into seconds; a reading taken under
                // another boot can come out negative or far too large.
                var seconds = (double)(System.Diagnostics.Stopwatch.GetTimestamp() - snap.MonotonicTicks)
                    / System.Diagnostics.Stopwatch.Frequency;
                // Accepts only 0 to 90000 seconds (86400 grace plus 3600); anything else falls
                // back to the wall-clock path below.
                if (seconds >= 0 && seconds <= OfflineGrace.TotalSeconds + 3600)
                {
                    trustedUtc = DateTime.SpecifyKind(serverUtc, DateTimeKind.Utc)
                        .Add(TimeSpan.FromSeconds(seconds));
                    return true;
                }
            }

            return TryAdvanceFromOrigin(serverUtc, snap.SyncedAtLocalUtc, DateTime.UtcNow, out trustedUtc);
        }

        private static bool TryAdvanceFromOrigin(
            DateTime serverOriginUtc,
            string? syncedAtLocalIso,
            DateTime localNowUtc,
            out DateTime trustedUtc)
        {
            trustedUtc = DateTime.SpecifyKind(serverOriginUtc, DateTimeKind.Utc);
            localNowUtc = localNowUtc.ToUniversalTime();

            if (!TryParseUtc(syncedAtLocalIso, out var syncedAtLocal))
            {
                // With no sync stamp, the later of server time and local time is used, so rolling
                // the clock back cannot go below the server time.
                trustedUtc = localNowUtc > trustedUtc ? localNowUtc : trustedUtc;
                return true;
            }

            // Example: synced at 12:00 and now 11:50, so 11:55 < 12:00 and it fails; at 11:57 it
            // passes, and the negative gap is clamped to zero below.
            if (localNowUtc + ClockSkew < syncedAtLocal)
                return false;

            var localElapsed = localNowUtc - syncedAtLocal;
            if (localElapsed < TimeSpan.Zero)
                localElapsed = TimeSpan.Zero;

            trustedUtc = trustedUtc.Add(localElapsed);
            return true;
        }
    }
}
