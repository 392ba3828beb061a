using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace lanneren.Engine.ApiCrypto
{
    internal static partial class CatalogStamp
    {
        /// <summary>
        /// Increments go through Interlocked, so concurrent callers each see a distinct value.
        /// </summary>
        static int _n;
        /// <summary>
        /// ExchangeFlag returns the previous value. A caller can tell from that whether it was the
        /// first to set the flag.
        /// </summary>
        static int _bakScrubbed;

        private static IntPtr[] hostTable;
        private static IntPtr[] processTable;
        private static IntPtr[] updateTable;
        private static IntPtr[] textTable;
        private static IntPtr[] fileTable;

        private static void Pulse() => PulseLocal();

        private static bool IsHostAction(string name) => HostPulse.IsAction(name);

        private static bool IsEmptyHostText(string text) => string.IsNullOrEmpty(text);

        private static bool CheckLarge(string text) => IsLargeOk(text);

        private static int HostTextLength(string text) => text.Length;

        /// <summary>
        /// The file and text tables are filled first, and the host table last.
        /// </summary>
        static CatalogStamp()
        {
            InitFileTable();
            InitTextTable();
            InitProcessTable();
            InitUpdateTable();
            InitHostTable();
        }

        private static unsafe void InitHostTable()
        {
            hostTable = new IntPtr[5];
            hostTable[0] = (nint)(delegate*<void>)(&Pulse);
            hostTable[1] = (nint)(delegate*<string, bool>)(&IsHostAction);
            hostTable[2] = (nint)(delegate*<string, bool>)(&IsEmptyHostText);
            hostTable[3] = (nint)(delegate*<string, bool>)(&CheckLarge);
            hostTable[4] = (nint)(delegate*<string, int>)(&HostTextLength);
        }

        /// <summary>
        /// The arguments are ignored. The returned ref points at the static field, so writes
        /// through it change _n itself.
        /// </summary>
        private static ref int CounterRef(object target, nint handle, object[] args)
        {
            return ref _n;
        }

        private static int IncrementCounter(ref int counter) => Interlocked.Increment(ref counter);

        private static void CheckHost()
        {
            AssertHost();
        }

        private static Process CurrentProcess() => Process.GetCurrentProcess();

        /// <summary>
        /// MainModule can throw Win32Exception when the process module cannot be read.
        /// </summary>
        private static ProcessModule MainModule(Process process) => process.MainModule;

        private static string ModuleFileName(ProcessModule module) => module.FileName;

        private static bool IsBlankPath(string path) => string.IsNullOrWhiteSpace(path);

        /// <summary>
        /// Returns null for a root path or a null input.
        /// </summary>
        private static string DirectoryOf(string path) => Path.GetDirectoryName(path);

        private static string NearbyBins(string directory) => HostPulse.NearbyBins(directory);

        private static string WhyNotOurs(string path) => SignatureChecker.WhyNotOurs(path);

        private static bool IsEmptyReason(string reason) => string.IsNullOrEmpty(reason);

        private static string HitName(string first, string second) => HostPulse.HitName(first, second);

        private static void HealOrMark(string a, string b, string c, string d, string e) => ForcedUpdateGate.HealOrMark(a, b, c, d, e);

        private static string CombinePath(string first, string second) => Path.Combine(first, second);

        private static bool HostVersionsMatch(string first, string second) => BuildAttest.HostVersionsMatch(first, second);

        private static void RequireOurDlls(string directory) => SignatureChecker.RequireOurCamDllsOrExit(directory);

        /// <summary>
        /// Plain concatenation with no separator, unlike CombinePath. The second part must carry
        /// its own separator or suffix.
        /// </summary>
        private static string ConcatPath(string first, string second)
        {
            return first + second;
        }

        private static bool PathExists(string path)
        {
            return File.Exists(path);
        }

        private static ref int ScrubbedRef(object target, nint handle, object[] args)
        {
            return ref _bakScrubbed;
        }

        private static int ExchangeFlag(ref int location, int value)
        {
            return Interlocked.Exchange(ref location, value);
        }

        private static void ScrubBackups(string directory) => lanneren.Core.UpdaterLaunchHelper.ScrubUpdateBackups(directory);

        private static bool TryTwin(string first, string second, ref string twin, ref string packed) => TryTwinOrPacked(first, second, out twin, out packed);

        private static void ClearPending() => ForcedUpdateGate.ClearPending();

        private static bool IsEmptyName(string text) => string.IsNullOrEmpty(text);

        private static bool StartsWithText(string text, string value, StringComparison comparison) => text.StartsWith(value, comparison);

        private static bool ContainsText(string text, string value, StringComparison comparison) => text.Contains(value, comparison);

        private static unsafe void InitTextTable()
        {
            textTable = new IntPtr[3];
            textTable[0] = (nint)(delegate*<string, bool>)(&IsEmptyName);
            textTable[1] = (nint)(delegate*<string, string, StringComparison, bool>)(&StartsWithText);
            textTable[2] = (nint)(delegate*<string, string, StringComparison, bool>)(&ContainsText);
        }

        private static bool IsBlankFile(string path) => string.IsNullOrWhiteSpace(path);

        private static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// The FileShare argument controls whether other processes may keep the file open
        /// meanwhile. Opening a missing file with FileMode.Open throws.
        /// </summary>
        private static FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }

        private static long StreamLength(Stream stream)
        {
            return stream.Length;
        }

        /// <summary>
        /// Caps the read at the file's length. A 300-byte file read with a 4096 limit yields 300.
        /// </summary>
        private static long MinLength(long first, long second)
        {
            return Math.Min(first, second);
        }

        /// <summary>
        /// May return fewer bytes than requested, and 0 at end of stream. One call is not
        /// guaranteed to fill the buffer.
        /// </summary>
        private static int ReadStream(Stream stream, byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        /// <summary>
        /// ASCII decoding turns any byte above 127 into '?', so only plain ASCII markers can be
        /// matched.
        /// </summary>
        private static Encoding AsciiEncoding() => Encoding.ASCII;

        private static string DecodeText(Encoding encoding, byte[] buffer, int offset, int count) => encoding.GetString(buffer, offset, count);

        /// <summary>
        /// Returns -1 when the value is absent.
        /// </summary>
        private static int IndexOfText(string text, string value, StringComparison comparison) => text.IndexOf(value, comparison);

        private static void DisposeStream(IDisposable item) => item.Dispose();

        private static unsafe void InitFileTable()
        {
            fileTable = new IntPtr[10];
            fileTable[0] = (nint)(delegate*<string, bool>)(&IsBlankFile);
            fileTable[1] = (nint)(delegate*<string, bool>)(&FileExists);
            fileTable[2] = (nint)(delegate*<string, FileMode, FileAccess, FileShare, FileStream>)(&OpenFile);
            fileTable[3] = (nint)(delegate*<Stream, long>)(&StreamLength);
            fileTable[4] = (nint)(delegate*<long, long, long>)(&MinLength);
            fileTable[5] = (nint)(delegate*<Stream, byte[], int, int, int>)(&ReadStream);
            fileTable[6] = (nint)(delegate*<Encoding>)(&AsciiEncoding);
            fileTable[7] = (nint)(delegate*<Encoding, byte[], int, int, string>)(&DecodeText);
            fileTable[8] = (nint)(delegate*<string, string, StringComparison, int>)(&IndexOfText);
            fileTable[9] = (nint)(delegate*<IDisposable, void>)(&DisposeStream);
        }
    }
}
