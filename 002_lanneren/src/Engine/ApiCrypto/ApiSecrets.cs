using System;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// The API credentials and transport keys. The first commit hides the product's values; they
    /// are not recovered here. Each member gives this program's own value instead (hex of a
    /// SHA-256 over the member's label), the same on every run, so the app and a local stand-in
    /// server agree. The real server does not accept them.
    /// </summary>
    internal static class ApiSecrets
    {
        private static string Own(string label, int length)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lanneren.ApiSecrets." + label))).ToLowerInvariant().Substring(0, length);

        /// <summary>V1 Rijndael-256 key: 32 characters, used as their UTF-8 bytes.</summary>
        internal static string V1Key() => Own("V1Key", 32);

        /// <summary>V1 Rijndael-256 IV: 32 characters (one 256-bit block).</summary>
        internal static string V1Iv() => Own("V1Iv", 32);

        /// <summary>V2 master key: 64 hex digits, taken as 32 bytes.</summary>
        internal static string V2Master() => Own("V2Master", 64);

        internal static string Login() => Own("Login", 16);

        internal static string Pass() => Own("Pass", 32);

        internal static string Hash() => Own("Hash", 32);
    }
}
