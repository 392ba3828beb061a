/*
 * Keeps one per-user token string, cached in a static field and stored in a text file under local
 * application data. Get returns the cache or the stored token, and falls back to Renew, which
 * makes a new token, saves it and caches it.
 */
using System;
using System.Text.Json;
using lanneren.Services;
using Microsoft.UI.Dispatching;

namespace lanneren.Services.Mcp
{
    public static class McpToken
    {
        private static string _cached;
        private static string FilePath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanneRen", "mcp-token.txt");

        public static string Get()
        {
            if (_cached != null) return _cached;
            try
            {
                if (System.IO.File.Exists(FilePath))
                {
                    var t = System.IO.File.ReadAllText(FilePath).Trim();
                    // Trimmed file content shorter than 32 characters is ignored and replaced
                    // through Renew.
                    if (t.Length >= 32) return _cached = t;
                }
            }
            catch { }
            return Renew();
        }

        public static string Renew()
        {
            var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(24);
            // 24 random bytes become 48 lowercase hex characters, which passes the 32-character
            // check in Get.
            var t = Convert.ToHexString(bytes).ToLowerInvariant();
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                System.IO.File.WriteAllText(FilePath, t);
            }
            catch { }
            // The token is cached even if saving failed, so it works for this process but may not
            // persist.
            _cached = t;
            return t;
        }
    }
}
