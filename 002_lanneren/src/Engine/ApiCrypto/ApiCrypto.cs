using System;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine.ApiCrypto
{
    internal static class ApiCrypto
    {
        /// <summary>
        /// The first commit keeps the API addresses as hidden Base64 constants; they are not
        /// decoded. Each constant gives a placeholder address of its own
        /// (https://api.lanneren.example/h + 8 hex digits), which the ApiAddress setting points
        /// at a server.
        /// </summary>
        internal static string B64DecodeUtf8(string hidden)
            => "https://api.lanneren.example/h"
               + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hidden ?? string.Empty)), 0, 4).ToLowerInvariant();
    }
}
