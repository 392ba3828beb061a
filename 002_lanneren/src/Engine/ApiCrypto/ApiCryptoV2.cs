using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Engine.ApiCrypto
{
    public static partial class ApiCryptoV2
    {
        /// <summary>
        /// Public and writable. The static constructor assigns it last, to a four-character marker.
        /// Changing it later changes which texts the prefix checks treat as the newer scheme.
        /// </summary>
        public static string Prefix;

        private static IntPtr[] defaultKeyTable;
        private static IntPtr[] prefixTable;
        private static IntPtr[] encryptTable;
        private static IntPtr[] decryptTable;
        private static IntPtr[] masterBytesTable;
        private static IntPtr[] blockCopyTable;
        /// <summary>
        /// The enumerator and entry are static fields, so every map walk that goes through them
        /// shares one state. Two walks at once would disturb each other.
        /// </summary>
        private static Dictionary<string, string>.Enumerator mapEnumerator;
        private static KeyValuePair<string, string> mapEntry;
        private static IntPtr[] mapTable;
        private static IntPtr[] decryptAnyTable;
        private static IntPtr[] migrateTable;
        private static IntPtr[] charTable;

        /// <summary>
        /// The tables are filled before Prefix is assigned. Anything called during these Init steps
        /// that reads Prefix would still see null.
        /// </summary>
        static ApiCryptoV2()
        {
            InitCharTable();
            InitMigrateTable();
            InitDecryptAnyTable();
            InitEncryptTable();
            InitBlockCopyTable();
            InitMasterBytesTable();
            InitDecryptTable();
            InitPrefixTable();
            InitDefaultKeyTable();
            // Each character is a pair of constants XORed together. Edit them only as pairs.
            Prefix = new string(new char[] { (char)(798008933U ^ 798008886U), (char)(221530431U ^ 221530472U), (char)(600057008U ^ 600056962U), (char)(1225103990U ^ 1225103960U) });
        }

        private static string ReadDefaultMasterKey() => ApiSecrets.V2Master();

        private static unsafe void InitDefaultKeyTable()
        {
            defaultKeyTable = new IntPtr[1];
            defaultKeyTable[0] = (nint)(delegate*<string>)(&ReadDefaultMasterKey);
        }

        private static bool IsEmptyForPrefix(string text) => string.IsNullOrEmpty(text);

        private static bool StartsWithPrefix(string text, string prefix, StringComparison comparison) => text.StartsWith(prefix, comparison);

        private static unsafe void InitPrefixTable()
        {
            prefixTable = new IntPtr[2];
            prefixTable[0] = (nint)(delegate*<string, bool>)(&IsEmptyForPrefix);
            prefixTable[1] = (nint)(delegate*<string, string, StringComparison, bool>)(&StartsWithPrefix);
        }

        private static byte[] EncMasterBytes(string password) => GetMasterBytes(password);

        /// <summary>
        /// The ref-to-out bridge means DeriveKeys always overwrites key and iv, whatever they held
        /// before.
        /// </summary>
        private static void EncDeriveKeys(byte[] master, ref byte[] key, ref byte[] iv) => DeriveKeys(master, out key, out iv);

        /// <summary>
        /// The span views the same array, so FillRandom writes straight into data.
        /// </summary>
        private static Span<byte> AsSpan(byte[] data) => (Span<byte>)data;

        private static void FillRandom(Span<byte> span) => RandomNumberGenerator.Fill(span);

        private static Encoding EncUtf8() => Encoding.UTF8;

        private static string EncEmpty() => string.Empty;

        private static byte[] EncGetBytes(Encoding encoding, string text) => encoding.GetBytes(text);

        private static Aes EncCreateAes() => Aes.Create();

        private static void EncSetKeySize(SymmetricAlgorithm algorithm, int size) => algorithm.KeySize = size;

        private static void EncSetMode(SymmetricAlgorithm algorithm, CipherMode mode) => algorithm.Mode = mode;

        private static void EncSetPadding(SymmetricAlgorithm algorithm, PaddingMode padding) => algorithm.Padding = padding;

        private static void EncSetKey(SymmetricAlgorithm algorithm, byte[] key) => algorithm.Key = key;

        private static void EncSetIv(SymmetricAlgorithm algorithm, byte[] iv) => algorithm.IV = iv;

        private static ICryptoTransform CreateEncryptor(SymmetricAlgorithm algorithm) => algorithm.CreateEncryptor();

        /// <summary>
        /// On encryption TransformFinalBlock adds padding. On decryption it checks and strips
        /// padding, so a wrong key usually surfaces there as a CryptographicException.
        /// </summary>
        private static byte[] EncTransform(ICryptoTransform transform, byte[] data, int offset, int count) => transform.TransformFinalBlock(data, offset, count);

        private static void EncDisposeTransform(IDisposable item) => item.Dispose();

        private static void EncDisposeAes(IDisposable item) => item.Dispose();

        private static HMACSHA256 EncCreateHmac(byte[] key) => new HMACSHA256(key);

        private static void EncBlockCopy(Array source, int sourceOffset, Array target, int targetOffset, int count) => Buffer.BlockCopy(source, sourceOffset, target, targetOffset, count);

        private static byte[] EncComputeHash(HashAlgorithm hash, byte[] data) => hash.ComputeHash(data);

        private static void EncDisposeHmac(IDisposable item) => item.Dispose();

        private static string EncToBase64(byte[] data) => Convert.ToBase64String(data);

        private static string EncConcat(string first, string second) => first + second;

        private static bool DecIsV2(string text) => IsV2(text);

        /// <summary>
        /// Malformed input and a failed hash check produce different exception types:
        /// InvalidDataException here, CryptographicException in DecBadHash.
        /// </summary>
        private static InvalidDataException DecInvalidData(string message) => new InvalidDataException(message);

        private static int DecLength(string text) => text.Length;

        private static string DecSubstring(string text, int start) => text.Substring(start);

        private static byte[] DecFromBase64(string text) => Convert.FromBase64String(text);

        private static void DecBlockCopy(Array source, int sourceOffset, Array target, int targetOffset, int count) => Buffer.BlockCopy(source, sourceOffset, target, targetOffset, count);

        private static byte[] DecMasterBytes(string password) => GetMasterBytes(password);

        private static void DecDeriveKeys(byte[] master, ref byte[] key, ref byte[] iv) => DeriveKeys(master, out key, out iv);

        private static HMACSHA256 DecCreateHmac(byte[] key) => new HMACSHA256(key);

        private static byte[] DecComputeHash(HashAlgorithm hash, byte[] data) => hash.ComputeHash(data);

        private static CryptographicException DecBadHash(string message) => new CryptographicException(message);

        private static void DecDisposeHmac(IDisposable item) => item.Dispose();

        private static Aes DecCreateAes() => Aes.Create();

        private static void DecSetKeySize(SymmetricAlgorithm algorithm, int size) => algorithm.KeySize = size;

        private static void DecSetMode(SymmetricAlgorithm algorithm, CipherMode mode) => algorithm.Mode = mode;

        private static void DecSetPadding(SymmetricAlgorithm algorithm, PaddingMode padding) => algorithm.Padding = padding;

        private static void DecSetKey(SymmetricAlgorithm algorithm, byte[] key) => algorithm.Key = key;

        private static void DecSetIv(SymmetricAlgorithm algorithm, byte[] iv) => algorithm.IV = iv;

        private static ICryptoTransform CreateDecryptor(SymmetricAlgorithm algorithm) => algorithm.CreateDecryptor();

        private static byte[] DecTransform(ICryptoTransform transform, byte[] data, int offset, int count) => transform.TransformFinalBlock(data, offset, count);

        private static Encoding DecUtf8() => Encoding.UTF8;

        private static string DecGetString(Encoding encoding, byte[] data) => encoding.GetString(data);

        private static void DecDisposeTransform(IDisposable item) => item.Dispose();

        private static void DecDisposeAes(IDisposable item) => item.Dispose();

        /// <summary>
        /// An empty or null password is detected here. MasterDefaultKey supplies the fallback.
        /// </summary>
        private static bool MasterIsEmpty(string text) => string.IsNullOrEmpty(text);

        private static string MasterDefaultKey() => DefaultMasterKey;

        private static int MasterLength(string text) => text.Length;

        private static bool MasterIsHex(string text) => IsHex(text);

        private static string MasterSubstring(string text, int start, int length) => text.Substring(start, length);

        /// <summary>
        /// With base 16, "ff" gives 255. "1ff" overflows a byte and throws OverflowException.
        /// Non-hex characters throw FormatException.
        /// </summary>
        private static byte MasterParseByte(string text, int fromBase) => Convert.ToByte(text, fromBase);

        private static Encoding MasterUtf8() => Encoding.UTF8;

        private static byte[] MasterGetBytes(Encoding encoding, string text) => encoding.GetBytes(text);

        /// <summary>
        /// SHA-256 always returns 32 bytes, whatever the input length. A 5-byte password and a
        /// 500-byte password both give 32.
        /// </summary>
        private static byte[] MasterHash(byte[] data) => SHA256.HashData(data);

        private static unsafe void InitMasterBytesTable()
        {
            masterBytesTable = new IntPtr[9];
            masterBytesTable[0] = (nint)(delegate*<string, bool>)(&MasterIsEmpty);
            masterBytesTable[1] = (nint)(delegate*<string>)(&MasterDefaultKey);
            masterBytesTable[2] = (nint)(delegate*<string, int>)(&MasterLength);
            masterBytesTable[3] = (nint)(delegate*<string, bool>)(&MasterIsHex);
            masterBytesTable[4] = (nint)(delegate*<string, int, int, string>)(&MasterSubstring);
            masterBytesTable[5] = (nint)(delegate*<string, int, byte>)(&MasterParseByte);
            masterBytesTable[6] = (nint)(delegate*<Encoding>)(&MasterUtf8);
            masterBytesTable[7] = (nint)(delegate*<Encoding, string, byte[]>)(&MasterGetBytes);
            masterBytesTable[8] = (nint)(delegate*<byte[], byte[]>)(&MasterHash);
        }

        private static void CopyBlock(Array source, int sourceOffset, Array target, int targetOffset, int count) => Buffer.BlockCopy(source, sourceOffset, target, targetOffset, count);

        private static unsafe void InitBlockCopyTable()
        {
            blockCopyTable = new IntPtr[1];
            blockCopyTable[0] = (nint)(delegate*<Array, int, Array, int, int, void>)(&CopyBlock);
        }

        private static Dictionary<string, string> NewMap() => new Dictionary<string, string>();

        private static Dictionary<string, string>.Enumerator GetMapEnumerator(Dictionary<string, string> map) => map.GetEnumerator();

        /// <summary>
        /// Dictionary's enumerator is a struct. Passing it by value would advance a copy, so
        /// Current would never move. Keep it ref here and in MoveNextEntry and DisposeEnumerator.
        /// </summary>
        private static KeyValuePair<string, string> CurrentEntry(ref Dictionary<string, string>.Enumerator enumerator) => enumerator.Current;

        private static string EntryKey(ref KeyValuePair<string, string> entry) => entry.Key;

        private static string MapEncryptV1(string plainText, string key, string iv) => ApiCryptoV1.Encrypt(plainText, key, iv);

        private static string MapEncryptV2(string plainText, string password) => Encrypt(plainText, password);

        private static string EntryValue(ref KeyValuePair<string, string> entry) => entry.Value;

        private static string MapEmpty() => string.Empty;

        /// <summary>
        /// The indexer overwrites an existing key, where Add would throw on a duplicate.
        /// </summary>
        private static void SetMapValue(Dictionary<string, string> map, string key, string value) => map[key] = value;

        private static bool MoveNextEntry(ref Dictionary<string, string>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeEnumerator(ref Dictionary<string, string>.Enumerator enumerator) => enumerator.Dispose();

        private static bool AnyIsEmpty(string text) => string.IsNullOrEmpty(text);

        private static string AnyEmpty() => string.Empty;

        private static bool AnyIsV2(string text) => IsV2(text);

        private static string AnyDecryptV2(string cipherText, string password) => Decrypt(cipherText, password);

        private static string AnyDecryptV1(string cipherText, string key, string iv) => ApiCryptoV1.Decrypt(cipherText, key, iv);

        /// <summary>
        /// Slot order: empty check, empty result, V2 test, V2 decrypt, V1 decrypt.
        /// </summary>
        private static unsafe void InitDecryptAnyTable()
        {
            decryptAnyTable = new IntPtr[5];
            decryptAnyTable[0] = (nint)(delegate*<string, bool>)(&AnyIsEmpty);
            decryptAnyTable[1] = (nint)(delegate*<string>)(&AnyEmpty);
            decryptAnyTable[2] = (nint)(delegate*<string, bool>)(&AnyIsV2);
            decryptAnyTable[3] = (nint)(delegate*<string, string, string>)(&AnyDecryptV2);
            decryptAnyTable[4] = (nint)(delegate*<string, string, string, string>)(&AnyDecryptV1);
        }

        private static string MigrateEncryptV2(string plainText, string password) => Encrypt(plainText, password);

        private static bool MigrateIsV2(string text) => IsV2(text);

        private static string MigrateDecryptV2(string cipherText, string password) => Decrypt(cipherText, password);

        /// <summary>
        /// == and != on strings compare ordinally, so a difference in case counts as a difference.
        /// </summary>
        private static bool MigrateDiffers(string first, string second) => first != second;

        private static string MigrateV1Key() => ApiSecrets.V1Key();

        private static string MigrateV1Iv() => ApiSecrets.V1Iv();

        private static string MigrateEncryptV1(string plainText, string key, string iv) => ApiCryptoV1.Encrypt(plainText, key, iv);

        private static string MigrateDecryptV1(string cipherText, string key, string iv) => ApiCryptoV1.Decrypt(cipherText, key, iv);

        private static bool MigrateEquals(string first, string second) => first == second;

        private static unsafe void InitMigrateTable()
        {
            // Nine slots. The V1 key and IV come from ApiSecrets, separately from the V2 master
            // key.
            migrateTable = new IntPtr[9];
            migrateTable[0] = (nint)(delegate*<string, string, string>)(&MigrateEncryptV2);
            migrateTable[1] = (nint)(delegate*<string, bool>)(&MigrateIsV2);
            migrateTable[2] = (nint)(delegate*<string, string, string>)(&MigrateDecryptV2);
            migrateTable[3] = (nint)(delegate*<string, string, bool>)(&MigrateDiffers);
            migrateTable[4] = (nint)(delegate*<string>)(&MigrateV1Key);
            migrateTable[5] = (nint)(delegate*<string>)(&MigrateV1Iv);
            migrateTable[6] = (nint)(delegate*<string, string, string, string>)(&MigrateEncryptV1);
            migrateTable[7] = (nint)(delegate*<string, string, string, string>)(&MigrateDecryptV1);
            migrateTable[8] = (nint)(delegate*<string, string, bool>)(&MigrateEquals);
        }

        /// <summary>
        /// An index outside 0..Length-1 throws IndexOutOfRangeException.
        /// </summary>
        private static char CharAt(string text, int index) => text[index];

        private static int TextLength(string text) => text.Length;

        private static unsafe void InitCharTable()
        {
            charTable = new IntPtr[2];
            charTable[0] = (nint)(delegate*<string, int, char>)(&CharAt);
            charTable[1] = (nint)(delegate*<string, int>)(&TextLength);
        }
    }
}
