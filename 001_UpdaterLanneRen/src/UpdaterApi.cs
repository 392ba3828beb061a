/*
 * Calls a remote update API by posting form fields. Every field name and value is encrypted with
 * Rijndael (256-bit block, CBC, PKCS7) and Base64-encoded, and the reply is decrypted. Each public
 * method names one action. PostAction adds the fixed credential fields, tries the configured base
 * URL or else two built-in endpoints in turn, and returns the first usable reply or "Error". All
 * requests share one HttpClient with a 20-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Updater_LanneRen
{
    /// <summary>
    /// Thin client for the LanneRen updater actions. The API gates the
    /// actions behind the shared private-app username/password.
    /// </summary>
    internal static class UpdaterApi
    {
        private const string ApiUser = "<API_USER>";
        private const string ApiPassword = "<API_PASSWORD>";
        private const string ApiSecret = "<API_SECRET>";

        private const string ApiV2 = "https://api-v2.vendor.example/";
        private const string ApiPhp = "https://api.vendor.example/";

        // v1 encrypted transport: Rijndael-256 in CBC mode with PKCS7 padding.
        private const string V1Key = "REPLACE_WITH_32_CHAR_V1_KEY_0000";
        private const string V1Iv = "REPLACE_WITH_32_CHAR_V1_IV_00000";

        /// <summary>
        /// One client for the whole process, created once in the static constructor with the
        /// User-Agent header set.
        /// </summary>
        private static readonly HttpClient Client;

        static UpdaterApi()
        {
            Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            Client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "LanneRen App Updater");
        }

        /// <summary>Latest published app version; "Error" on failure.</summary>
        public static string AppVersion()
        {
            return PostAction("app_version_check", null);
        }

        /// <summary>Signed zip URL of the latest full release; "Error" on failure.</summary>
        public static string UpdateZipUrl()
        {
            return PostAction("get_update_url", null);
        }

        /// <summary>Update manifest of the latest release; "Error" on failure.</summary>
        public static string UpdateManifest()
        {
            return PostAction("get_update_manifest", null);
        }

        /// <summary>
        /// JSON update plan starting from the given version; "Error" on failure.
        /// </summary>
        public static string UpdatePlan(string fromVersion)
        {
            // A null version is sent as an empty string.
            return PostAction("get_update_plan", new Dictionary<string, string>
            {
                { "from_version", fromVersion ?? string.Empty }
            });
        }

        /// <summary>
        /// Builds the field set and lets extra fields override same-named ones. An exception or an
        /// unusable reply moves on to the next URL. Example: with UpdateApiBase empty, a timeout on
        /// the first endpoint leads to the second, and if both fail the caller gets "Error".
        /// </summary>
        private static string PostAction(string action, Dictionary<string, string> extra)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>
            {
                { "action", action },
                { "api_user", ApiUser },
                { "api_password", ApiPassword },
                { "secret_code", ApiSecret },
                { "api", "1" },
                { "newapi", "1" }
            };
            if (extra != null)
            {
                foreach (KeyValuePair<string, string> kv in extra)
                {
                    fields[kv.Key] = kv.Value ?? string.Empty;
                }
            }

            // A configured base URL replaces both built-in endpoints rather than being tried
            // first.
            string local = Properties.Settings.Default.UpdateApiBase;
            string[] endpoints = string.IsNullOrWhiteSpace(local) ? new[] { ApiV2, ApiPhp } : new[] { local.Trim() };
            foreach (string url in endpoints)
            {
                try
                {
                    string result = Normalize(PostEncrypted(url, fields));
                    if (IsUsable(result))
                    {
                        return result;
                    }
                }
                catch
                {
                    // Try the next endpoint.
                }
            }
            return "Error";
        }

        /// <summary>
        /// Strips whitespace and then surrounding double quotes, so a JSON string reply such as
        /// "\"1.2\"" becomes 1.2.
        /// </summary>
        private static string Normalize(string raw)
        {
            return (raw ?? string.Empty).Trim().Trim('"');
        }

        /// <summary>
        /// Rejects empty replies, the markers "error", "0" and "Wrong credentials" in any case, and
        /// any reply containing handler_missing. Everything else counts as usable, including a JSON
        /// plan.
        /// </summary>
        private static bool IsUsable(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }
            if (body.Equals("error", StringComparison.OrdinalIgnoreCase)
                || body.Equals("0", StringComparison.OrdinalIgnoreCase)
                || body.Equals("Wrong credentials", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (body.IndexOf("handler_missing", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each key and value is encrypted on its own, so the server receives only Base64 names and
        /// values. The blocking waits hold the calling thread until the reply is read. An empty
        /// body yields "", and anything else is trimmed and decrypted.
        /// </summary>
        private static string PostEncrypted(string url, Dictionary<string, string> fields)
        {
            Dictionary<string, string> encrypted = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in fields)
            {
                encrypted[EncryptV1(kv.Key)] = EncryptV1(kv.Value ?? string.Empty);
            }

            using (FormUrlEncodedContent content = new FormUrlEncodedContent(encrypted))
            {
                HttpResponseMessage response = Client.PostAsync(url, content).GetAwaiter().GetResult();
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(body))
                {
                    return string.Empty;
                }
                return DecryptV1(body.Trim());
            }
        }

        /// <summary>
        /// Key and IV are the UTF-8 bytes of the two constants, so each must encode to exactly 32
        /// bytes for the 256-bit key and block. A 256-bit block makes this Rijndael rather than
        /// AES, which fixes the block at 128 bits, so the server must use the same settings.
        /// </summary>
        private static string EncryptV1(string plaintext)
        {
            using (RijndaelManaged rijndael = new RijndaelManaged())
            {
                rijndael.Padding = PaddingMode.PKCS7;
                rijndael.Mode = CipherMode.CBC;
                rijndael.KeySize = 256;
                rijndael.BlockSize = 256;

                byte[] key = Encoding.UTF8.GetBytes(V1Key);
                byte[] iv = Encoding.UTF8.GetBytes(V1Iv);
                using (ICryptoTransform encryptor = rijndael.CreateEncryptor(key, iv))
                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plaintext ?? string.Empty);
                    cs.Write(plain, 0, plain.Length);
                    cs.FlushFinalBlock();
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Mirrors EncryptV1. If the body is not Base64 or fails to decrypt, it is returned
        /// unchanged, so a plain-text reply such as "error" still reaches IsUsable.
        /// </summary>
        private static string DecryptV1(string ciphertextB64)
        {
            try
            {
                using (RijndaelManaged rijndael = new RijndaelManaged())
                {
                    rijndael.Padding = PaddingMode.PKCS7;
                    rijndael.Mode = CipherMode.CBC;
                    rijndael.KeySize = 256;
                    rijndael.BlockSize = 256;

                    byte[] key = Encoding.UTF8.GetBytes(V1Key);
                    byte[] iv = Encoding.UTF8.GetBytes(V1Iv);
                    using (ICryptoTransform decryptor = rijndael.CreateDecryptor(key, iv))
                    using (MemoryStream ms = new MemoryStream())
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                    {
                        byte[] cipher = Convert.FromBase64String(ciphertextB64);
                        cs.Write(cipher, 0, cipher.Length);
                        cs.FlushFinalBlock();
                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch
            {
                return ciphertextB64;
            }
        }
    }
}
