/*
 * Builds, once per process, tables of raw function pointers to small wrappers around string tests,
 * JSON reads, clock reads, HMAC-SHA256 steps and an update gate, so other members of the partial
 * class can call them by table index instead of by name. The static constructor fills the tables
 * before any member of the class is used. Each slot stores a pointer cast to nint, and a caller
 * must cast it back to exactly the signature it was stored with, or the call is undefined.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace lanneren.Engine.ApiCrypto
{
    internal static partial class SessionLease
    {
        /// <summary>
        /// Shared counter returned by CounterRef; passing that reference to Increment changes it
        /// atomically, so concurrent callers each get a distinct value.
        /// </summary>
        private static int _n;
        private static nint[] _headerTable;
        private static nint[] _auxTable;
        private static nint[] _responseTable;
        private static nint[] _fieldTable;
        private static DateTimeOffset _issuedAt;
        private static nint[] _extraTable;
        private static nint[] _proofTable;
        private static nint[] _textTable;
        private static nint[] _exitTable;

        private static bool IsNullOrEmptyText(string text) => string.IsNullOrEmpty(text);
        private static string GetSkew() => SkewAction();
        private static bool AreEqual(string left, string right) => left == right;
        private static string GetHints() => HintsAction();
        private static string GetEtag() => EtagAction();

        /// <summary>
        /// Runs once, before first use of the class; if any step throws, the type fails to
        /// initialize and every later access raises TypeInitializationException.
        /// </summary>
        static SessionLease()
        {
            InitExitTable();
            InitTextTable();
            ApplicationTrustEnumeratorAllFlags();
            SiteMembershipConditionAssemblyReferenceDependentAssemblyGroup();
            InitFieldTable();
            InitResponseTable();
            IServerChannelSinkProvidergetUtcDateTime();
            InitHeaderTable();
        }

        private static unsafe void InitHeaderTable()
        {
            // Slot order is the contract: 0 tests for empty text, 2 is ordinal equality, and 1, 3
            // and 4 return text from the partial-class actions.
            _headerTable = new nint[5];
            _headerTable[0] = (nint)(delegate*<string, bool>)(&IsNullOrEmptyText);
            _headerTable[1] = (nint)(delegate*<string>)(&GetSkew);
            _headerTable[2] = (nint)(delegate*<string, string, bool>)(&AreEqual);
            _headerTable[3] = (nint)(delegate*<string>)(&GetHints);
            _headerTable[4] = (nint)(delegate*<string>)(&GetEtag);
        }

        /// <summary>
        /// Ignores all four arguments and always returns a reference to _n, so writes through the
        /// result change the shared counter.
        /// </summary>
        private static ref int CounterRef(object state, nint handle, object[] args, int[] indices) => ref _n;

        private static int Increment(ref int counter) =>
            Interlocked.Increment(ref counter);
        /// <summary>
        /// Math.Abs throws OverflowException for int.MinValue, since its positive value does not
        /// fit in an int.
        /// </summary>
        private static int Abs(int value) =>
            Math.Abs(value);
        private static string GetHintsValue() => HintsAction();
        private static string GetEtagValue() => EtagAction();


        private static string GetSkewValue() => SkewAction();
        private static bool IsActionText(string text) => IsAction(text);
        private static bool IsBlank(string text) =>
            string.IsNullOrWhiteSpace(text);
        /// <summary>
        /// Returns -1 when value is absent; a null text throws before the search.
        /// </summary>
        private static int IndexOfText(string text, string value, StringComparison comparison) =>
            text.IndexOf(value, comparison);
        private static void RunTrip() => Trip();
        private static JObject ParseObject(string text) => JObject.Parse(text);
        private static string ReadTagValue(string json, JObject j) =>
            ReadTag(json, j);
        private static bool TextEquals(string value, string expected) =>
            value == expected;
        private static string TrimText(string text) => text.Trim();
        private static bool MatchesStopValue(string a, string b, string c) => MatchesStop(a, b, c);

        private static unsafe void InitResponseTable()
        {
            // Callers reach these by index: 4 parses JSON, 5 reads a tag from it, 3 runs Trip, and
            // 8 compares three strings through MatchesStop.
            _responseTable = new nint[9];
            _responseTable[0] = (nint)(delegate*<string, bool>)(&IsActionText);
            _responseTable[1] = (nint)(delegate*<string, bool>)(&IsBlank);
            _responseTable[2] = (nint)(delegate*<string, string, StringComparison, int>)(&IndexOfText);
            _responseTable[3] = (nint)(delegate*<void>)(&RunTrip);
            _responseTable[4] = (nint)(delegate*<string, JObject>)(&ParseObject);
            _responseTable[5] = (nint)(delegate*<string, JObject, string>)(&ReadTagValue);
            _responseTable[6] = (nint)(delegate*<string, string, bool>)(&TextEquals);
            _responseTable[7] = (nint)(delegate*<string, string>)(&TrimText);
            _responseTable[8] = (nint)(delegate*<string, string, string, bool>)(&MatchesStopValue);
        }

        private static string GetSkewText() =>
            SkewAction();
        private static bool StringEquals(string text, string other) =>
            text == other;
        /// <summary>
        /// The JObject indexer returns null when no property has this key.
        /// </summary>
        private static JToken GetToken(JObject obj, string key) =>
            obj[key];
        private static string TokenToString(JToken jt) => (string)jt;

        private static unsafe void InitFieldTable()
        {
            _fieldTable = new nint[4];
            _fieldTable[0] = (nint)(delegate*<string>)(&GetSkewText);
            _fieldTable[1] = (nint)(delegate*<string, string, bool>)(&StringEquals);
            _fieldTable[2] = (nint)(delegate*<JObject, string, JToken>)(&GetToken);
            _fieldTable[3] = (nint)(delegate*<JToken, string>)(&TokenToString);
        }

        private static DateTimeOffset GetUtcNow() => DateTimeOffset.UtcNow;
        /// <summary>
        /// Whole seconds since the Unix epoch, independent of the offset; a time 100 seconds after
        /// the epoch gives 100.
        /// </summary>
        private static long ToUnixSeconds(ref DateTimeOffset value) => value.ToUnixTimeSeconds();
        private static string ComputeMac(string path, string context, long ts, bool mark) =>
            Mac(path, context, ts, mark);
        private static bool FixedEquals(string left, string right) => FixedEq(left, right);

        private static System.Globalization.CultureInfo GetInvariantCulture() =>
            System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Formatting with the invariant culture keeps the digits of a timestamp the same on every
        /// machine, so text built from them hashes the same.
        /// </summary>
        private static string FormatLong(ref long value, IFormatProvider provider) =>
            value.ToString(provider);
        /// <summary>
        /// Null elements in parts count as empty text; a null array throws.
        /// </summary>
        private static string ConcatParts(string[] parts) => string.Concat(parts);
        private static System.Text.Encoding GetKeyEncoding() => System.Text.Encoding.UTF8;
        private static string GetSecret() =>
            BuildAttest.Secret();
        private static byte[] GetKeyBytes(System.Text.Encoding encoding, string text) =>
            encoding.GetBytes(text);
        private static System.Security.Cryptography.HMACSHA256 CreateHmac(byte[] key) =>
            new System.Security.Cryptography.HMACSHA256(key);
        private static System.Text.Encoding GetPayloadEncoding() =>
            System.Text.Encoding.UTF8;
        private static byte[] GetPayloadBytes(System.Text.Encoding encoding, string payload) =>
            encoding.GetBytes(payload);
        private static byte[] ComputeHash(System.Security.Cryptography.HashAlgorithm algorithm, byte[] data) =>
            algorithm.ComputeHash(data);
        /// <summary>
        /// Convert.ToHexString gives uppercase hex, so ToLower follows it; a 32-byte HMAC-SHA256
        /// result becomes 64 lowercase characters.
        /// </summary>
        private static string ToHex(byte[] b) =>
            Convert.ToHexString(b);
        private static string ToLower(string h) => h.ToLowerInvariant();

        /// <summary>
        /// The HMAC created by CreateHmac holds its key until disposed, so it is passed here once
        /// ComputeHash is done.
        /// </summary>
        private static void DisposeObject(IDisposable a) =>
            a.Dispose();
        private static bool IsEmpty(string text) => string.IsNullOrEmpty(text);
        private static int GetLength(string text) => text.Length;
        private static int GetTextLength(string text) => text.Length;
        /// <summary>
        /// Throws IndexOutOfRangeException unless i lies from 0 to Length minus 1.
        /// </summary>
        private static char CharAt(string text, int i) => text[i];
        private static char GetCharAt(string text, int idx) => text[idx];

        private static unsafe void InitTextTable()
        {
            _textTable = new nint[5];
            _textTable[0] = (nint)(delegate*<string, bool>)(&IsEmpty);
            _textTable[1] = (nint)(delegate*<string, int>)(&GetLength);
            _textTable[2] = (nint)(delegate*<string, int>)(&GetTextLength);
            _textTable[3] = (nint)(delegate*<string, int, char>)(&CharAt);
            _textTable[4] = (nint)(delegate*<string, int, char>)(&GetCharAt);
        }

        private static void DemandUpdate(string reason) => ForcedUpdateGate.DemandThenExit(reason);

        private static unsafe void InitExitTable()
        {
            // One slot only; index 0 hands the reason text to ForcedUpdateGate.DemandThenExit.
            _exitTable = new nint[1];
            _exitTable[0] = (nint)(delegate*<string, void>)(&DemandUpdate);
        }
    }
}
