using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// The V2 transport encoding: Prefix + Base64(iv[16] | AES-256-CBC-PKCS7 cipher | HMAC-SHA256[32]).
    /// The password gives a 32-byte master (64 hex digits are taken as the bytes, any other text is
    /// hashed with SHA-256, an empty one falls back to ApiSecrets.V2Master); the AES key and the
    /// MAC key are HMAC-SHA256(master, "enc") and HMAC-SHA256(master, "mac"). The MAC covers iv and
    /// cipher and is checked before anything is decrypted.
    /// </summary>
    public static partial class ApiCryptoV2
    {
        private const int IvBytes = 16;
        private const int MacBytes = 32;

        private static string DefaultMasterKey => ApiSecrets.V2Master();

        public static bool IsV2(string text)
            => !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(Prefix) && text.StartsWith(Prefix, StringComparison.Ordinal);

        private static bool IsHex(string text)
        {
            foreach (char c in text)
                if (!Uri.IsHexDigit(c)) return false;
            return text.Length > 0;
        }

        private static byte[] GetMasterBytes(string password)
        {
            if (string.IsNullOrEmpty(password)) password = DefaultMasterKey;
            if (password.Length == 64 && IsHex(password))
            {
                var bytes = new byte[32];
                for (int i = 0; i < 32; i++) bytes[i] = Convert.ToByte(password.Substring(i * 2, 2), 16);
                return bytes;
            }
            return SHA256.HashData(Encoding.UTF8.GetBytes(password));
        }

        private static void DeriveKeys(byte[] master, out byte[] encKey, out byte[] macKey)
        {
            encKey = HMACSHA256.HashData(master, Encoding.ASCII.GetBytes("enc"));
            macKey = HMACSHA256.HashData(master, Encoding.ASCII.GetBytes("mac"));
        }

        public static string Encrypt(string plainText, string password)
        {
            DeriveKeys(GetMasterBytes(password), out var encKey, out var macKey);
            var iv = new byte[IvBytes];
            RandomNumberGenerator.Fill(iv);
            byte[] cipher;
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = encKey;
                aes.IV = iv;
                using var enc = aes.CreateEncryptor();
                var plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
            }
            var body = new byte[IvBytes + cipher.Length + MacBytes];
            Buffer.BlockCopy(iv, 0, body, 0, IvBytes);
            Buffer.BlockCopy(cipher, 0, body, IvBytes, cipher.Length);
            using (var hmac = new HMACSHA256(macKey))
            {
                var mac = hmac.ComputeHash(body, 0, IvBytes + cipher.Length);
                Buffer.BlockCopy(mac, 0, body, IvBytes + cipher.Length, MacBytes);
            }
            return Prefix + Convert.ToBase64String(body);
        }

        /// <summary>
        /// Throws InvalidDataException for text that is not V2 or too short, CryptographicException
        /// when the MAC does not match (wrong password or altered text).
        /// </summary>
        public static string Decrypt(string cipherText, string password)
        {
            if (!IsV2(cipherText)) throw new InvalidDataException("Not a V2 cipher text.");
            var body = Convert.FromBase64String(cipherText.Substring(Prefix.Length));
            if (body.Length < IvBytes + 16 + MacBytes) throw new InvalidDataException("V2 cipher text too short.");
            int cipherLen = body.Length - IvBytes - MacBytes;
            DeriveKeys(GetMasterBytes(password), out var encKey, out var macKey);
            byte[] expect;
            using (var hmac = new HMACSHA256(macKey))
                expect = hmac.ComputeHash(body, 0, IvBytes + cipherLen);
            if (!CryptographicOperations.FixedTimeEquals(expect, body.AsSpan(IvBytes + cipherLen, MacBytes)))
                throw new CryptographicException("V2 MAC mismatch.");
            var iv = new byte[IvBytes];
            Buffer.BlockCopy(body, 0, iv, 0, IvBytes);
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = encKey;
            aes.IV = iv;
            using var dec = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(dec.TransformFinalBlock(body, IvBytes, cipherLen));
        }

        /// <summary>V2 text with the V2 master, anything else as V1 with the V1 key and IV.</summary>
        public static string DecryptAny(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return IsV2(text) ? Decrypt(text, null) : ApiCryptoV1.Decrypt(text, ApiSecrets.V1Key(), ApiSecrets.V1Iv());
        }

        private static unsafe void InitEncryptTable()
        {
            encryptTable = new IntPtr[2];
            encryptTable[0] = (nint)(delegate*<string, byte[]>)(&EncMasterBytes);
            encryptTable[1] = (nint)(delegate*<string, string, string>)(&EncConcat);
        }

        private static unsafe void InitDecryptTable()
        {
            decryptTable = new IntPtr[2];
            decryptTable[0] = (nint)(delegate*<string, bool>)(&DecIsV2);
            decryptTable[1] = (nint)(delegate*<string, byte[]>)(&DecFromBase64);
        }
    }
}
