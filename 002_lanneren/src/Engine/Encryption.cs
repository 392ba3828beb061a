using System;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine
{
    /// <summary>
    /// String cipher of the vault and cache files: AES-CBC under one fixed key, written as
    /// URL-safe Base64 so an encrypted name can also serve as a file name. The same text always
    /// gives the same cipher text, because vault entry keys are looked up by their encrypted form.
    /// A value that does not decrypt is returned as it is; hidden constants of the first commit
    /// are not decoded here.
    /// </summary>
    public static class Encryption
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("lanneren.Engine.Encryption.v1"));
        private static readonly byte[] Iv = MD5.HashData(Key);

        public static string Encrypt(string plain)
        {
            if (plain == null) return null;
            using var aes = Aes.Create();
            aes.Key = Key;
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), Iv);
            return Convert.ToBase64String(cipher).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string Decrypt(string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return cipher;
            try
            {
                string b64 = cipher.Trim().Replace('-', '+').Replace('_', '/');
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                using var aes = Aes.Create();
                aes.Key = Key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(b64), Iv));
            }
            catch (Exception)
            {
                return cipher;
            }
        }

        /// <summary>
        /// Hidden char-array constants stay hidden: the result is an opaque name made from the
        /// bytes (stable, so a name used twice stays the same), never their plain text.
        /// </summary>
        public static string Decrypt(byte[] hidden)
            => hidden == null ? null : "h" + Convert.ToHexString(SHA256.HashData(hidden), 0, 8).ToLowerInvariant();
    }
}
