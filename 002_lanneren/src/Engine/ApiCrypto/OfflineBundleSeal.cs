/*
 * Opens a sealed offline licence bundle in three checks. First the bound HWID must match the local
 * one. Next, a MAC recomputed over the flags, expiry, issue time and normalised hex fields must
 * equal the supplied MAC in fixed time. Only then is the AES-GCM ciphertext decrypted, using a key
 * from AesKey built on the bound HWID, issue time and expiry.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// Machine sealing for offline license bundles (AES-GCM).
    /// Derives an AES key from the bound HWID + issue time + expiry.
    /// MAC binds flags to the same HWID + expiry for tamper detection.
    /// </summary>
    internal static partial class OfflineBundleSeal
    {
        internal static bool TryDecrypt(string boundHwid, string localHwid,
            bool basic, bool pro, string validUntilWire, string issuedAt, string licenseType,
            bool isTrial, string ivHex, string tagHex, string encHex, string macHex,
            out string plainJson)
        {
            plainJson = null;
            var bound = NormHwid(boundHwid);
            if (!HwidMatches(bound, localHwid)) return false;
            if (string.IsNullOrWhiteSpace(ivHex) || string.IsNullOrWhiteSpace(tagHex)
                || string.IsNullOrWhiteSpace(encHex) || string.IsNullOrWhiteSpace(macHex)
                || string.IsNullOrWhiteSpace(validUntilWire) || string.IsNullOrWhiteSpace(issuedAt))
                return false;

            // The MAC is computed over trimmed lower-case hex, so upper- and lower-case forms of
            // the same bytes give the same MAC.
            var ivN = ivHex.Trim().ToLowerInvariant();
            var tagN = tagHex.Trim().ToLowerInvariant();
            var encN = encHex.Trim().ToLowerInvariant();
            var expectMac = ComputeMac(bound, basic, pro, validUntilWire, issuedAt, licenseType, isTrial, ivN, tagN, encN);
            // The MAC is checked before any decryption, so a tampered flag or expiry returns false
            // without touching the ciphertext.
            if (!FixedEqHex(expectMac, macHex)) return false;

            try
            {
                var key = AesKey(bound, issuedAt, validUntilWire);
                var nonce = Convert.FromHexString(ivHex.Trim());
                var tag = Convert.FromHexString(tagHex.Trim());
                var ct = Convert.FromHexString(encHex.Trim());
                var pt = new byte[ct.Length];
                // The tag must be exactly 16 bytes; any other length throws and lands in the
                // catch.
                using var gcm = new AesGcm(key, 16);
                // Decrypt throws if the tag does not authenticate; the same path catches bad hex
                // and wrong key or nonce lengths.
                gcm.Decrypt(nonce, ct, tag, pt);
                plainJson = Encoding.UTF8.GetString(pt);
                // Plaintext that is empty or whitespace-only counts as failure.
                return !string.IsNullOrWhiteSpace(plainJson);
            }
            catch
            {
                plainJson = null;
                return false;
            }
        }

        private static bool FixedEqHex(string want, string got)
        {
            if (string.IsNullOrWhiteSpace(want) || string.IsNullOrWhiteSpace(got)) return false;
            var a = want.Trim().ToLowerInvariant();
            var b = got.Trim().ToLowerInvariant();
            // Lengths are compared first because FixedTimeEquals only runs in fixed time for
            // inputs of equal length.
            if (a.Length != b.Length) return false;
            var ba = Encoding.UTF8.GetBytes(a);
            var bb = Encoding.UTF8.GetBytes(b);
            return CryptographicOperations.FixedTimeEquals(ba, bb);
        }
    }
}
