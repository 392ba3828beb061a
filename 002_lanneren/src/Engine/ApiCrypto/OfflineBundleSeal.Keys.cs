using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine.ApiCrypto
{
    internal static partial class OfflineBundleSeal
    {
        /// <summary>HWIDs compare trimmed and upper-case; null gives "".</summary>
        internal static string NormHwid(string hwid) => (hwid ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>A bundle without a bound HWID matches no machine.</summary>
        internal static bool HwidMatches(string normBound, string localHwid)
            => normBound.Length > 0 && string.Equals(normBound, NormHwid(localHwid), StringComparison.Ordinal);

        private static byte[] SealSecret() => Encoding.UTF8.GetBytes(ApiSecrets.V2Master());

        /// <summary>AES-256 key: HMAC-SHA256(secret, "key|hwid|issuedAt|validUntil").</summary>
        internal static byte[] AesKey(string normBound, string issuedAt, string validUntilWire)
            => HMACSHA256.HashData(SealSecret(), Encoding.UTF8.GetBytes("key|" + normBound + "|" + issuedAt.Trim() + "|" + validUntilWire.Trim()));

        /// <summary>Lower-case hex HMAC-SHA256 over every field of the bundle, '|' between them.</summary>
        internal static string ComputeMac(string normBound, bool basic, bool pro, string validUntilWire, string issuedAt,
            string licenseType, bool isTrial, string ivHex, string tagHex, string encHex)
        {
            string payload = string.Join("|", "mac", normBound, basic ? "1" : "0", pro ? "1" : "0", validUntilWire.Trim(),
                issuedAt.Trim(), (licenseType ?? string.Empty).Trim(), isTrial ? "1" : "0", ivHex, tagHex, encHex);
            return Convert.ToHexString(HMACSHA256.HashData(SealSecret(), Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }
    }
}
