/*
 * Produces timestamps and lowercase hex digests: Unix prefers trusted UTC from the license guard
 * and falls back to the local clock, Mac signs a payload with HMAC-SHA256 keyed by the build
 * secret, and Sha hashes it without a key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine.ApiCrypto
{
    internal static class SupportProof
    {
        private static long Unix()
        {
            try
            {
                // Any exception here is swallowed, so the local clock is used instead.
                if (Services.LicenseOfflineGuard.TryGetTrustedUtc(out var u))
                    return new DateTimeOffset(DateTime.SpecifyKind(u.ToUniversalTime(), DateTimeKind.Utc)).ToUnixTimeSeconds();
            }
            catch
            {
                // ignored
            }

            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string Mac(string payload)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(BuildAttest.Secret())))
                return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }

        private static string Sha(string payload) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }
}
