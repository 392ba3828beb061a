/*
 * Recognises a flag token whose key is "nowe" or "new", in any letter case, and turns its optional
 * value into a UTC start time. It tries Unix seconds or milliseconds first, then a yyyy-MM-dd
 * date, then any invariant-culture date text.
 */
using System;
using System.Globalization;

namespace lanneren.Engine
{
    public static partial class CatalogNewFlag
    {
        public const int ActiveDays = 7;

        private static bool TryParseStartUtc(string token, out DateTime startUtc)
        {
            startUtc = default;
            var eq = token.IndexOf('=');
            // Without '=', the whole token is the key and the value is empty, so "new" yields key
            // "new". The key is not trimmed, so "new =5" is rejected.
            var key = eq < 0 ? token : token[..eq];
            var value = eq < 0 ? "" : token[(eq + 1)..].Trim();
            if (!key.Equals("nowe", StringComparison.OrdinalIgnoreCase) &&
                !key.Equals("new", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.IsNullOrEmpty(value))
            {
                // A bare key, or one with an empty value, starts at today's UTC midnight.
                startUtc = DateTime.UtcNow.Date;
                return true;
            }

            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            {
                try
                {
                    // Thirteen or more characters count as milliseconds and fewer as seconds. For
                    // example, "1700000000000" is read as milliseconds and "1700000000" as
                    // seconds. Out-of-range values throw and are caught below.
                    startUtc = value.Length >= 13
                        ? DateTimeOffset.FromUnixTimeMilliseconds(n).UtcDateTime
                        : DateTimeOffset.FromUnixTimeSeconds(n).UtcDateTime;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
            {
                startUtc = d.Date;
                return true;
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            {
                // Text without a zone is taken as UTC and keeps its time of day.
                startUtc = dt.ToUniversalTime();
                return true;
            }

            return false;
        }
    }
}
