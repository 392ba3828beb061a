using System;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// Older scheme. UTF-8 text goes through LegacyRijndael256 with a key and IV derived from
    /// strings, and the result is Base64. ApiCryptoV2 calls it to read and write entries in this
    /// format.
    /// </summary>
    public static class ApiCryptoV1
    {
        private static IntPtr[] encryptTable;
        private static IntPtr[] decryptTable;

        private static byte[] Key(string masterKey)
        {
            return LegacyRijndael256.KeyFromUtf8(masterKey);
        }

        private static byte[] Iv(string masterKey)
        {
            return LegacyRijndael256.IvFromUtf8(masterKey);
        }

        private static Encoding TextEncoding() => Encoding.UTF8;

        private static string EmptyText() => string.Empty;

        private static byte[] GetBytes(Encoding encoding, string text) => encoding.GetBytes(text);

        private static byte[] EncryptBytes(byte[] plain, byte[] key, byte[] iv) => LegacyRijndael256.Encrypt(plain, key, iv);

        private static string ToBase64(byte[] data) => Convert.ToBase64String(data);

        /// <summary>
        /// Each table holds the addresses of static methods and is filled once, here. Callers reach
        /// an entry by its position, so reordering the assignments in an Init method changes which
        /// method an index reaches.
        /// </summary>
        static ApiCryptoV1()
        {
            InitDecryptTable();
            InitEncryptTable();
        }

        private static unsafe void InitEncryptTable()
        {
            // Seven slots, in order: key, IV, encoding, empty text, get bytes, encrypt, Base64.
            encryptTable = new IntPtr[7];
            encryptTable[0] = (nint)(delegate*<string, byte[]>)(&Key);
            encryptTable[1] = (nint)(delegate*<string, byte[]>)(&Iv);
            encryptTable[2] = (nint)(delegate*<Encoding>)(&TextEncoding);
            encryptTable[3] = (nint)(delegate*<string>)(&EmptyText);
            encryptTable[4] = (nint)(delegate*<Encoding, string, byte[]>)(&GetBytes);
            encryptTable[5] = (nint)(delegate*<byte[], byte[], byte[], byte[]>)(&EncryptBytes);
            encryptTable[6] = (nint)(delegate*<byte[], string>)(&ToBase64);
        }

        private static byte[] DecryptKey(string masterKey) => LegacyRijndael256.KeyFromUtf8(masterKey);

        private static byte[] DecryptIv(string masterKey) => LegacyRijndael256.IvFromUtf8(masterKey);

        private static byte[] FromBase64(string b64)
        {
            return Convert.FromBase64String(b64);
        }

        private static byte[] DecryptBytes(byte[] cipher, byte[] key, byte[] iv) => LegacyRijndael256.Decrypt(cipher, key, iv);

        private static Encoding DecryptEncoding() => Encoding.UTF8;

        private static string GetString(Encoding encoding, byte[] data) => encoding.GetString(data);

        private static unsafe void InitDecryptTable()
        {
            decryptTable = new IntPtr[6];
            decryptTable[0] = (nint)(delegate*<string, byte[]>)(&DecryptKey);
            decryptTable[1] = (nint)(delegate*<string, byte[]>)(&DecryptIv);
            decryptTable[2] = (nint)(delegate*<string, byte[]>)(&FromBase64);
            decryptTable[3] = (nint)(delegate*<byte[], byte[], byte[], byte[]>)(&DecryptBytes);
            decryptTable[4] = (nint)(delegate*<Encoding>)(&DecryptEncoding);
            decryptTable[5] = (nint)(delegate*<Encoding, byte[], string>)(&GetString);
        }

        /// <summary>
        /// iv is a string that goes through Iv(), not raw IV bytes. A round trip needs the same key
        /// and iv strings on both sides.
        /// </summary>
        public static string Encrypt(string plainText, string masterKey, string iv)
        {
            return Convert.ToBase64String(LegacyRijndael256.Encrypt(Encoding.UTF8.GetBytes(plainText), Key(masterKey), Iv(iv)));
        }

        /// <summary>
        /// If cipherText is not valid Base64, FromBase64 throws FormatException before any
        /// decryption. Null throws ArgumentNullException.
        /// </summary>
        public static string Decrypt(string cipherText, string key, string iv)
        {
            return Encoding.UTF8.GetString(LegacyRijndael256.Decrypt(FromBase64(cipherText), Key(key), Iv(iv)));
        }
    }
}
