/*
 * Encrypts or decrypts byte arrays in Process, using BouncyCastle's Rijndael engine with a 256-bit
 * block, CBC chaining and PKCS7 padding. The static constructor fills five tables of function
 * pointers: two one-slot tables that forward unchanged to Process, one table of wrappers that each
 * make a single BouncyCastle construction or cipher call, and two identical three-slot tables of
 * UTF-8 helpers. Anyone reading a table must cast each entry back to the exact signature it was
 * stored with.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace lanneren.Engine
{
    /// <summary>
    /// BouncyCastle implementation of Rijndael-256 (256-bit block size),
    /// CBC mode with PKCS7 padding. No P/Invoke.
    /// </summary>
    internal static partial class LegacyRijndael256
    {
        /// <summary>
        /// This is the block size, not the key size. Each block, and therefore the IV, is 32 bytes,
        /// while the key length comes from whatever array the caller passes.
        /// </summary>
        private const int BlockBits = 256;

        private static nint[] _processTableA;
        private static nint[] _processTableB;
        private static nint[] _cipherTable;
        private static nint[] _encodingTableA;
        private static nint[] _encodingTableB;

        /// <summary>
        /// Each Register method writes only its own table, so the call order has no effect on the
        /// result.
        /// </summary>
        static LegacyRijndael256()
        {
            RegisterEncodingProxiesB();
            RegisterEncodingProxiesA();
            RegisterCipherProxies();
            RegisterProcessProxyB();
            RegisterProcessProxyA();
        }

        /// <summary>
        /// Slot 0 of _processTableA points here; the arguments are passed straight to Process.
        /// </summary>
        private static byte[] ProcessProxyA(bool encrypt, byte[] data, byte[] key, byte[] iv) => Process(encrypt, data, key, iv);

        private static unsafe void RegisterProcessProxyA()
        {
            _processTableA = new nint[1];
            _processTableA[0] = (nint)(delegate*<bool, byte[], byte[], byte[], byte[]>)(&ProcessProxyA);
        }

        /// <summary>
        /// Slot 0 of _processTableB points here. It behaves exactly like ProcessProxyA.
        /// </summary>
        private static byte[] ProcessProxyB(bool encrypt, byte[] data, byte[] key, byte[] iv) => Process(encrypt, data, key, iv);

        private static unsafe void RegisterProcessProxyB()
        {
            _processTableB = new nint[1];
            _processTableB[0] = (nint)(delegate*<bool, byte[], byte[], byte[], byte[]>)(&ProcessProxyB);
        }

        /// <summary>
        /// Each wrapper in this group makes one call that Process also makes directly. BlockCopy is
        /// the exception, since Process trims its output with Array.Resize instead.
        /// </summary>
        private static RijndaelEngine CreateEngine(int blockBits) => new RijndaelEngine(blockBits);
        private static CbcBlockCipher CreateCbc(IBlockCipher cipher) => new CbcBlockCipher(cipher);
        private static Pkcs7Padding CreatePadding() => new Pkcs7Padding();
        private static PaddedBufferedBlockCipher CreatePaddedCipher(IBlockCipherMode mode, IBlockCipherPadding padding) => new PaddedBufferedBlockCipher(mode, padding);
        private static KeyParameter CreateKeyParameter(byte[] key) => new KeyParameter(key);
        private static ParametersWithIV CreateParametersWithIV(ICipherParameters parameters, byte[] iv) => new ParametersWithIV(parameters, iv);
        private static void InitCipher(BufferedCipherBase cipher, bool encrypt, ICipherParameters parameters) => cipher.Init(encrypt, parameters);
        private static int CipherGetOutputSize(BufferedCipherBase cipher, int length) => cipher.GetOutputSize(length);
        private static int CipherProcessBytes(BufferedCipherBase cipher, byte[] input, int inOff, int length, byte[] output, int outOff) => cipher.ProcessBytes(input, inOff, length, output, outOff);
        private static int CipherDoFinal(BufferedCipherBase cipher, byte[] output, int outOff) => cipher.DoFinal(output, outOff);
        private static void BlockCopy(Array source, int sourceOffset, Array destination, int destinationOffset, int count) => Buffer.BlockCopy(source, sourceOffset, destination, destinationOffset, count);

        private static unsafe void RegisterCipherProxies()
        {
            // The eleven slots hold the wrappers in declaration order, from CreateEngine at index
            // 0 to BlockCopy at index 10.
            _cipherTable = new nint[11];
            _cipherTable[0] = (nint)(delegate*<int, RijndaelEngine>)(&CreateEngine);
            _cipherTable[1] = (nint)(delegate*<IBlockCipher, CbcBlockCipher>)(&CreateCbc);
            _cipherTable[2] = (nint)(delegate*<Pkcs7Padding>)(&CreatePadding);
            _cipherTable[3] = (nint)(delegate*<IBlockCipherMode, IBlockCipherPadding, PaddedBufferedBlockCipher>)(&CreatePaddedCipher);
            _cipherTable[4] = (nint)(delegate*<byte[], KeyParameter>)(&CreateKeyParameter);
            _cipherTable[5] = (nint)(delegate*<ICipherParameters, byte[], ParametersWithIV>)(&CreateParametersWithIV);
            _cipherTable[6] = (nint)(delegate*<BufferedCipherBase, bool, ICipherParameters, void>)(&InitCipher);
            _cipherTable[7] = (nint)(delegate*<BufferedCipherBase, int, int>)(&CipherGetOutputSize);
            _cipherTable[8] = (nint)(delegate*<BufferedCipherBase, byte[], int, int, byte[], int, int>)(&CipherProcessBytes);
            _cipherTable[9] = (nint)(delegate*<BufferedCipherBase, byte[], int, int>)(&CipherDoFinal);
            _cipherTable[10] = (nint)(delegate*<Array, int, Array, int, int, void>)(&BlockCopy);
        }

        /// <summary>
        /// Set A and set B behave the same: UTF-8 encoding, the empty string, and UTF-8 bytes of a
        /// given string.
        /// </summary>
        private static Encoding GetUtf8A() => Encoding.UTF8;
        private static string GetEmptyA() => string.Empty;
        private static byte[] GetBytesA(Encoding encoding, string text) => encoding.GetBytes(text);

        private static unsafe void RegisterEncodingProxiesA()
        {
            _encodingTableA = new nint[3];
            _encodingTableA[0] = (nint)(delegate*<Encoding>)(&GetUtf8A);
            _encodingTableA[1] = (nint)(delegate*<string>)(&GetEmptyA);
            _encodingTableA[2] = (nint)(delegate*<Encoding, string, byte[]>)(&GetBytesA);
        }

        private static Encoding GetUtf8B() => Encoding.UTF8;
        private static string GetEmptyB() => string.Empty;
        private static byte[] GetBytesB(Encoding encoding, string text) => encoding.GetBytes(text);

        private static unsafe void RegisterEncodingProxiesB()
        {
            _encodingTableB = new nint[3];
            _encodingTableB[0] = (nint)(delegate*<Encoding>)(&GetUtf8B);
            _encodingTableB[1] = (nint)(delegate*<string>)(&GetEmptyB);
            _encodingTableB[2] = (nint)(delegate*<Encoding, string, byte[]>)(&GetBytesB);
        }

        /// <summary>
        /// Runs a single pass over data, encrypting when encrypt is true and decrypting otherwise.
        /// The result always comes back as a new array.
        /// </summary>
        private static byte[] Process(bool encrypt, byte[] data, byte[] key, byte[] iv)
        {
            // A fresh engine and cipher chain is built on every call, so concurrent calls never
            // share cipher state.
            var engine = new RijndaelEngine(BlockBits);
            var cbc = new CbcBlockCipher(engine);
            var padded = new PaddedBufferedBlockCipher(cbc, new Pkcs7Padding());
            KeyParameter keyParam = new KeyParameter(key);
            var cipherParams = new ParametersWithIV(keyParam, iv);
            // BouncyCastle throws here if the IV is not 32 bytes or the key length is not one
            // Rijndael accepts.
            padded.Init(encrypt, cipherParams);
            // This size is an upper bound. Encrypting 40 bytes reserves 64, since 40 minus 8 left
            // over plus one 32-byte block gives 64. Decrypting those 64 bytes also reserves 64,
            // although only 40 are real data.
            int outputSize = padded.GetOutputSize(data.Length);
            var outputData = new byte[outputSize];
            int length = padded.ProcessBytes(data, 0, data.Length, outputData, 0);
            // DoFinal writes after the bytes already produced. On encrypt it adds the padding; on
            // decrypt it checks and strips it, and a corrupt pad or an incomplete last block
            // throws.
            length += padded.DoFinal(outputData, length);
            // Only decryption leaves spare room. In the example above, the 64-byte array is
            // trimmed to the 40 real bytes.
            if (length < outputData.Length)
            {
                Array.Resize(ref outputData, length);
            }
            return outputData;
        }
    }
}
