using System.Text;

namespace lanneren.Engine
{
    internal static partial class LegacyRijndael256
    {
        /// <summary>Key bytes as the v1 transport uses them: the UTF-8 bytes of the text (32 for 256-bit).</summary>
        internal static byte[] KeyFromUtf8(string key) => Encoding.UTF8.GetBytes(key ?? string.Empty);

        /// <summary>IV bytes: the UTF-8 bytes of the text, 32 for the 256-bit block.</summary>
        internal static byte[] IvFromUtf8(string iv) => Encoding.UTF8.GetBytes(iv ?? string.Empty);

        internal static byte[] Encrypt(byte[] plain, byte[] key, byte[] iv) => Process(true, plain, key, iv);

        internal static byte[] Decrypt(byte[] cipher, byte[] key, byte[] iv) => Process(false, cipher, key, iv);
    }
}
