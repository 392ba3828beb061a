using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// Posts an API form: every field name and value goes as V2 cipher text (ApiCryptoV2 with the
    /// V2 master); the reply is decrypted (V2, else V1), and a reply that does not decrypt is
    /// returned as the plain text it is.
    /// </summary>
    internal static class ApiHttpTransport
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        internal static async Task<string> PostFormAsync(string url, Dictionary<string, string> values)
        {
            var fields = new List<KeyValuePair<string, string>>();
            foreach (var kv in values ?? new Dictionary<string, string>())
                fields.Add(new KeyValuePair<string, string>(ApiCryptoV2.Encrypt(kv.Key, null), ApiCryptoV2.Encrypt(kv.Value ?? string.Empty, null)));

            using var content = new FormUrlEncodedContent(fields);
            using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return DecryptReply(body);
        }

        internal static string DecryptReply(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return body ?? string.Empty;
            try { return ApiCryptoV2.DecryptAny(body.Trim()); }
            catch (Exception) { return body; }
        }
    }
}
