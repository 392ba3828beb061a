/*
 * Builds static lookup tables of raw method addresses. Each InitProxyTable method allocates a
 * fixed-length nint array, stores it in a static field of optimizePRO, and fills chosen slots with
 * the address of a small static forwarder cast from a managed function pointer. Each forwarder
 * wraps exactly one call. That call is either a framework operation such as Trim, Split,
 * string.Join, concatenation or a LINQ step, or an optimizePRO member that reads, appends,
 * rewrites or normalizes a process list. Instance members are reached through forwarders that take
 * the object as their first argument, because & only yields addresses of static methods. A table
 * field stays null until its InitProxyTable method has run.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using lanneren;
using lanneren.Services;
using D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE = lanneren.Engine.NativeMethods.D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE;

namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>
        /// Fills a one-slot table with the address of ResetConnectAccessUnicodeCategory. Whoever
        /// reads slot 0 must cast it back to delegate*&lt;string, string&gt; before invoking it,
        /// because calling through any other signature is undefined behaviour.
        /// </summary>
        private static unsafe void InitProxyTable1()
        {
            // A fresh array is assigned on every call, so running the initializer again replaces
            // the table rather than extending it.
            EnablePropertygetSalt = new nint[1];
            // Converting the function pointer to nint lets pointers of different signatures share
            // one array; only the address is kept, not the signature.
            EnablePropertygetSalt[0] = (nint)(delegate*<string, string>)&ResetConnectAccessUnicodeCategory;
        }

        /// <summary>
        /// Trim removes leading and trailing white space; a null argument throws
        /// NullReferenceException instead of returning null or empty.
        /// </summary>
        private static string Trim2(string a) => a.Trim();
        /// <summary>
        /// Static forwarder that gives the list helper an address matching the two-string,
        /// void-returning signature of slot 1.
        /// </summary>
        private static void AppendProList2(string a, string b) => AppendProList(a, b);

        /// <summary>
        /// Two-slot table: slot 0 trims a string and slot 1 appends to a pro list. Tables 3 and 7
        /// use the same layout, each built from its own forwarders.
        /// </summary>
        private static unsafe void InitProxyTable2()
        {
            OemMinusgetExceptionHandlingClauses = new nint[2];
            OemMinusgetExceptionHandlingClauses[0] = (nint)(delegate*<string, string>)&Trim2;
            OemMinusgetExceptionHandlingClauses[1] = (nint)(delegate*<string, string, void>)&AppendProList2;
        }

        private static string Trim3(string a) => a.Trim();
        private static void AppendProList3(string a, string b) => AppendProList(a, b);

        private static unsafe void InitProxyTable3()
        {
            // Same layout as table 2, so a caller indexes slot 0 for trimming and slot 1 for
            // appending.
            DescriptionMetadataSupportUrlWrite = new nint[2];
            DescriptionMetadataSupportUrlWrite[0] = (nint)(delegate*<string, string>)&Trim3;
            DescriptionMetadataSupportUrlWrite[1] = (nint)(delegate*<string, string, void>)&AppendProList3;
        }

        /// <summary>
        /// Creates a new dnx; together with slot 1, a caller can create the object and read its
        /// procesname field through the table alone.
        /// </summary>
        private static optimizePRO.dnx NewScope4() => new optimizePRO.dnx();
        private static string GetScopeProcessName4(optimizePRO.dnx a) => a.procesname;
        private static string Trim4(string a) => a.Trim();
        private static string ReadProList4(string a) => ReadProList(a);
        /// <summary>
        /// With StringSplitOptions.RemoveEmptyEntries, an input of "a;;b;" split on ';' yields two
        /// entries, a and b; with None it yields four, two of them empty.
        /// </summary>
        private static string[] Split4(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
        /// <summary>
        /// Returns whatever dnk.zno currently holds, with no null check, so a null field reaches
        /// the caller unchanged.
        /// </summary>
        private static Func<string, string> GetCachedSelector4() => optimizePRO.dnk.zno;
        private static optimizePRO.dnk GetLambdaCache4() => optimizePRO.dnk.zmi;
        /// <summary>
        /// Select and Where are deferred: nothing runs until the result is enumerated, and each new
        /// enumeration runs the selector again.
        /// </summary>
        private static IEnumerable<string> Select4(IEnumerable<string> a, Func<string, string> b) => Enumerable.Select(a, b);
        private static IEnumerable<string> Where4(IEnumerable<string> a, Func<string, bool> b) => Enumerable.Where(a, b);
        /// <summary>
        /// ToList enumerates once and keeps the results, so later Join or Any calls on the list do
        /// not rerun the selector or filter.
        /// </summary>
        private static List<string> ToList4(IEnumerable<string> a) => Enumerable.ToList(a);
        /// <summary>
        /// string.Join over an empty sequence returns an empty string, and null elements are
        /// written as empty text.
        /// </summary>
        private static string Join4(string a, IEnumerable<string> b) => string.Join(a, b);
        /// <summary>
        /// Any without a predicate returns false for an empty sequence and stops after the first
        /// element otherwise.
        /// </summary>
        private static bool Any4(IEnumerable<string> a) => Enumerable.Any(a);
        /// <summary>
        /// Concatenation treats a null operand as empty, so null + "x" gives "x".
        /// </summary>
        private static string Concat4(string a, string b) => a + b;
        private static void WriteProList4(string a, string b) => WriteProList(a, b);

        /// <summary>
        /// Sixteen-slot table ordered roughly as a read, trim, split, select, filter, join and
        /// write sequence. Slots 7 and 9 are never assigned here and keep the default zero, so only
        /// fourteen indices hold addresses.
        /// </summary>
        private static unsafe void InitProxyTable4()
        {
            GetCreationTimeUtcFileSourcePath = new nint[16];
            GetCreationTimeUtcFileSourcePath[0] = (nint)(delegate*<optimizePRO.dnx>)&NewScope4;
            GetCreationTimeUtcFileSourcePath[1] = (nint)(delegate*<optimizePRO.dnx, string>)&GetScopeProcessName4;
            GetCreationTimeUtcFileSourcePath[2] = (nint)(delegate*<string, string>)&Trim4;
            GetCreationTimeUtcFileSourcePath[3] = (nint)(delegate*<string, string>)&ReadProList4;
            GetCreationTimeUtcFileSourcePath[4] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)&Split4;
            GetCreationTimeUtcFileSourcePath[5] = (nint)(delegate*<Func<string, string>>)&GetCachedSelector4;
            GetCreationTimeUtcFileSourcePath[6] = (nint)(delegate*<optimizePRO.dnk>)&GetLambdaCache4;
            // Indices skip 7 here and 9 below; reading either of those slots gives a zero address.
            GetCreationTimeUtcFileSourcePath[8] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)&Select4;
            GetCreationTimeUtcFileSourcePath[10] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)&Where4;
            GetCreationTimeUtcFileSourcePath[11] = (nint)(delegate*<IEnumerable<string>, List<string>>)&ToList4;
            GetCreationTimeUtcFileSourcePath[12] = (nint)(delegate*<string, IEnumerable<string>, string>)&Join4;
            GetCreationTimeUtcFileSourcePath[13] = (nint)(delegate*<IEnumerable<string>, bool>)&Any4;
            GetCreationTimeUtcFileSourcePath[14] = (nint)(delegate*<string, string, string>)&Concat4;
            GetCreationTimeUtcFileSourcePath[15] = (nint)(delegate*<string, string, void>)&WriteProList4;
        }

        /// <summary>
        /// Exposes the instance async method through a static signature, taking the optimizePRO
        /// object as argument a.
        /// </summary>
        private static Task<string> GetAffinityProcessListTask(optimizePRO a) => a.GetAllProcessListForAffinityAsync();
        /// <summary>
        /// When b is false, the continuation is not marshalled back to the captured synchronization
        /// context.
        /// </summary>
        private static ConfiguredTaskAwaitable<string> ConfigureAffinityTask(Task<string> a, bool b) => a.ConfigureAwait(b);
        /// <summary>
        /// The awaitable is a struct and is taken by ref, so GetAwaiter runs on the caller's copy
        /// and not on a fresh copy.
        /// </summary>
        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetAffinityTaskAwaiter(ref ConfiguredTaskAwaitable<string> a) => a.GetAwaiter();
        /// <summary>
        /// GetResult blocks if the task has not finished. It rethrows the task's first exception
        /// directly rather than wrapping it in an AggregateException.
        /// </summary>
        private static string GetAffinityTaskResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter a) => a.GetResult();
        /// <summary>
        /// Mirrors the forwarders above for the OLD affinity list variant, with its own configure,
        /// awaiter and result steps of identical signatures.
        /// </summary>
        private static Task<string> GetAffinityProcessListOldTask(optimizePRO a) => a.GetAllProcessListForAffinityOLDAsync();
        private static ConfiguredTaskAwaitable<string> ConfigureAffinityOldTask(Task<string> a, bool b) => a.ConfigureAwait(b);
        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetAffinityOldTaskAwaiter(ref ConfiguredTaskAwaitable<string> a) => a.GetAwaiter();
        private static string GetAffinityOldTaskResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter a) => a.GetResult();

        /// <summary>
        /// Forwarders for table 6, a shorter read, split, select and join sequence with no trim,
        /// filter, list or write step.
        /// </summary>
        private static string ReadProList6(string a) => ReadProList(a);
        private static string[] Split6(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
        /// <summary>
        /// Uses dnk.znt, a different cached selector from the zno and znu fields used by tables 4
        /// and 8.
        /// </summary>
        private static Func<string, string> GetCachedSelector6() => optimizePRO.dnk.znt;
        private static optimizePRO.dnk GetLambdaCache6() => optimizePRO.dnk.zmi;
        private static IEnumerable<string> Select6(IEnumerable<string> a, Func<string, string> b) => Enumerable.Select(a, b);
        private static string Join6(string a, IEnumerable<string> b) => string.Join(a, b);
        private static bool Any6(IEnumerable<string> a) => Enumerable.Any(a);
        private static string Concat6(string a, string b) => a + b;

        /// <summary>
        /// Nine-slot table with slot 4 left at zero; the remaining eight slots follow the order
        /// read, split, selector, cache object, select, join, any, concat.
        /// </summary>
        private static unsafe void InitProxyTable6()
        {
            EnumerateDirectoriesGetEventItfType = new nint[9];
            EnumerateDirectoriesGetEventItfType[0] = (nint)(delegate*<string, string>)&ReadProList6;
            EnumerateDirectoriesGetEventItfType[1] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)&Split6;
            EnumerateDirectoriesGetEventItfType[2] = (nint)(delegate*<Func<string, string>>)&GetCachedSelector6;
            EnumerateDirectoriesGetEventItfType[3] = (nint)(delegate*<optimizePRO.dnk>)&GetLambdaCache6;
            EnumerateDirectoriesGetEventItfType[5] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)&Select6;
            EnumerateDirectoriesGetEventItfType[6] = (nint)(delegate*<string, IEnumerable<string>, string>)&Join6;
            EnumerateDirectoriesGetEventItfType[7] = (nint)(delegate*<IEnumerable<string>, bool>)&Any6;
            EnumerateDirectoriesGetEventItfType[8] = (nint)(delegate*<string, string, string>)&Concat6;
        }

        private static string Trim7(string a) => a.Trim();
        private static void AppendProList7(string a, string b) => AppendProList(a, b);

        private static unsafe void InitProxyTable7()
        {
            WriteObjectDataEqualsExact = new nint[2];
            WriteObjectDataEqualsExact[0] = (nint)(delegate*<string, string>)&Trim7;
            WriteObjectDataEqualsExact[1] = (nint)(delegate*<string, string, void>)&AppendProList7;
        }

        /// <summary>
        /// Creates a new dny, whose procesname field slot 1 then reads.
        /// </summary>
        private static optimizePRO.dny NewScope8() => new optimizePRO.dny();
        private static string GetScopeProcessName8(optimizePRO.dny a) => a.procesname;
        private static string Trim8(string a) => a.Trim();
        private static string ReadProList8(string a) => ReadProList(a);
        private static string[] Split8(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
        /// <summary>
        /// Returns dnk.znu, the selector that distinguishes table 8 from table 4.
        /// </summary>
        private static Func<string, string> GetCachedSelector8() => optimizePRO.dnk.znu;
        private static optimizePRO.dnk GetLambdaCache8() => optimizePRO.dnk.zmi;
        private static IEnumerable<string> Select8(IEnumerable<string> a, Func<string, string> b) => Enumerable.Select(a, b);
        private static IEnumerable<string> Where8(IEnumerable<string> a, Func<string, bool> b) => Enumerable.Where(a, b);
        private static List<string> ToList8(IEnumerable<string> a) => Enumerable.ToList(a);
        private static string Join8(string a, IEnumerable<string> b) => string.Join(a, b);
        private static bool Any8(IEnumerable<string> a) => Enumerable.Any(a);
        private static string Concat8(string a, string b) => a + b;
        private static void WriteProList8(string a, string b) => WriteProList(a, b);

        /// <summary>
        /// Same slot layout as table 4, including the empty slots 7 and 9, but built on dny and the
        /// znu selector. Code written against one layout therefore reads the same indices in the
        /// other.
        /// </summary>
        private static unsafe void InitProxyTable8()
        {
            EnumAssembliesFLicensed = new nint[16];
            EnumAssembliesFLicensed[0] = (nint)(delegate*<optimizePRO.dny>)&NewScope8;
            EnumAssembliesFLicensed[1] = (nint)(delegate*<optimizePRO.dny, string>)&GetScopeProcessName8;
            EnumAssembliesFLicensed[2] = (nint)(delegate*<string, string>)&Trim8;
            EnumAssembliesFLicensed[3] = (nint)(delegate*<string, string>)&ReadProList8;
            EnumAssembliesFLicensed[4] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)&Split8;
            EnumAssembliesFLicensed[5] = (nint)(delegate*<Func<string, string>>)&GetCachedSelector8;
            EnumAssembliesFLicensed[6] = (nint)(delegate*<optimizePRO.dnk>)&GetLambdaCache8;
            EnumAssembliesFLicensed[8] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)&Select8;
            EnumAssembliesFLicensed[10] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)&Where8;
            EnumAssembliesFLicensed[11] = (nint)(delegate*<IEnumerable<string>, List<string>>)&ToList8;
            EnumAssembliesFLicensed[12] = (nint)(delegate*<string, IEnumerable<string>, string>)&Join8;
            EnumAssembliesFLicensed[13] = (nint)(delegate*<IEnumerable<string>, bool>)&Any8;
            EnumAssembliesFLicensed[14] = (nint)(delegate*<string, string, string>)&Concat8;
            EnumAssembliesFLicensed[15] = (nint)(delegate*<string, string, void>)&WriteProList8;
        }

        private static string ReadProList9(string a) => ReadProList(a);
        private static bool IsNullOrWhiteSpace9(string a) => string.IsNullOrWhiteSpace(a);
        /// <summary>
        /// Returns the array reference itself, not a copy, so writing into the returned array
        /// changes DefaultKernelTimerSkipProcesses for every later reader.
        /// </summary>
        private static string[] GetDefaultKernelTimerSkipProcesses9() => DefaultKernelTimerSkipProcesses;
        /// <summary>
        /// Joining an empty array gives an empty string; a separator of ";" over {"a","b"} gives
        /// "a;b".
        /// </summary>
        private static string JoinArray9(string a, string[] b) => string.Join(a, b);
        private static string Concat9(string a, string b) => a + b;
        private static void WriteProList9(string a, string b) => WriteProList(a, b);

        /// <summary>
        /// Six slots, in index order: read a list, test it for blank, fetch the default kernel
        /// timer skip names, join them, concatenate, and write a list.
        /// </summary>
        private static unsafe void InitProxyTable9()
        {
            AllocMonthGenitiveNames = new nint[6];
            AllocMonthGenitiveNames[0] = (nint)(delegate*<string, string>)&ReadProList9;
            AllocMonthGenitiveNames[1] = (nint)(delegate*<string, bool>)&IsNullOrWhiteSpace9;
            AllocMonthGenitiveNames[2] = (nint)(delegate*<string[]>)&GetDefaultKernelTimerSkipProcesses9;
            AllocMonthGenitiveNames[3] = (nint)(delegate*<string, string[], string>)&JoinArray9;
            AllocMonthGenitiveNames[4] = (nint)(delegate*<string, string, string>)&Concat9;
            AllocMonthGenitiveNames[5] = (nint)(delegate*<string, string, void>)&WriteProList9;
        }

        /// <summary>
        /// Static wrapper so the instance method fits a delegate*&lt;optimizePRO, void&gt; slot;
        /// the instance arrives as the first argument.
        /// </summary>
        private static void EnsureKernelTimerSkipDefaults10(optimizePRO a) => a.EnsureKernelTimerSkipDefaults();
        private static string ReadProList10(string a) => ReadProList(a);
        private static string NormalizeSemicolonList10(string a) => NormalizeSemicolonList(a);

        /// <summary>
        /// Three slots: ensure the kernel timer defaults on an instance, read a list, and normalize
        /// a semicolon-separated list.
        /// </summary>
        private static unsafe void InitProxyTable10()
        {
            EntryAssemblyGetConstantValue = new nint[3];
            EntryAssemblyGetConstantValue[0] = (nint)(delegate*<optimizePRO, void>)&EnsureKernelTimerSkipDefaults10;
            EntryAssemblyGetConstantValue[1] = (nint)(delegate*<string, string>)&ReadProList10;
            EntryAssemblyGetConstantValue[2] = (nint)(delegate*<string, string>)&NormalizeSemicolonList10;
        }

        private static string NormalizeProcessName11(string a) => NormalizeProcessName(a);
        /// <summary>
        /// Unlike the IsNullOrWhiteSpace forwarders, a string of only spaces counts as non-empty
        /// here, so "  " returns false.
        /// </summary>
        private static bool IsNullOrEmpty11(string a) => string.IsNullOrEmpty(a);
        private static void EnsureKernelTimerSkipDefaults11(optimizePRO a) => a.EnsureKernelTimerSkipDefaults();
        private static void AppendProList11(string a, string b) => AppendProList(a, b);

        /// <summary>
        /// Four slots pairing process name normalization, an emptiness test, the kernel timer
        /// defaults step and an append to a pro list.
        /// </summary>
        private static unsafe void InitProxyTable11()
        {
            PEPlusgetStateMachineType = new nint[4];
            PEPlusgetStateMachineType[0] = (nint)(delegate*<string, string>)&NormalizeProcessName11;
            PEPlusgetStateMachineType[1] = (nint)(delegate*<string, bool>)&IsNullOrEmpty11;
            PEPlusgetStateMachineType[2] = (nint)(delegate*<optimizePRO, void>)&EnsureKernelTimerSkipDefaults11;
            PEPlusgetStateMachineType[3] = (nint)(delegate*<string, string, void>)&AppendProList11;
        }

        private static string NormalizeProcessName12(string a) => NormalizeProcessName(a);
        /// <summary>
        /// Static forwarder taking two strings and returning nothing, matching slot 1 of table 12.
        /// </summary>
        private static void RewriteListWithout12(string a, string b) => RewriteListWithout(a, b);

        private static unsafe void InitProxyTable12()
        {
            // Two slots: normalize a process name, then rewrite a list without an entry.
            GetMonthFrameSecurityDescriptor = new nint[2];
            GetMonthFrameSecurityDescriptor[0] = (nint)(delegate*<string, string>)&NormalizeProcessName12;
            GetMonthFrameSecurityDescriptor[1] = (nint)(delegate*<string, string, void>)&RewriteListWithout12;
        }

        /// <summary>
        /// Creates a new dnz; this type exposes processName, spelled differently from the
        /// procesname field on dnx and dny.
        /// </summary>
        private static optimizePRO.dnz NewScope13() => new optimizePRO.dnz();
        private static string GetScopeProcessName13(optimizePRO.dnz a) => a.processName;
        private static string NormalizeProcessName13(string a) => NormalizeProcessName(a);
        /// <summary>
        /// Reads the kernel timer skip list from the optimizePRO instance passed as a.
        /// </summary>
        private static string GetKernelTimerSkipList13(optimizePRO a) => a.GetKernelTimerSkipList();
        private static string[] Split13(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
        /// <summary>
        /// Any with a predicate stops at the first match and returns false for an empty sequence.
        /// </summary>
        private static bool AnyMatch13(IEnumerable<string> a, Func<string, bool> b) => Enumerable.Any(a, b);

        /// <summary>
        /// Seven slots with slot 5 left at zero; slot 3 needs an optimizePRO instance as its
        /// argument, unlike the static list readers.
        /// </summary>
        private static unsafe void InitProxyTable13()
        {
            getCachePathElementCount = new nint[7];
            getCachePathElementCount[0] = (nint)(delegate*<optimizePRO.dnz>)&NewScope13;
            getCachePathElementCount[1] = (nint)(delegate*<optimizePRO.dnz, string>)&GetScopeProcessName13;
            getCachePathElementCount[2] = (nint)(delegate*<string, string>)&NormalizeProcessName13;
            getCachePathElementCount[3] = (nint)(delegate*<optimizePRO, string>)&GetKernelTimerSkipList13;
            getCachePathElementCount[4] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)&Split13;
            getCachePathElementCount[6] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, bool>)&AnyMatch13;
        }

        /// <summary>
        /// Returns the int from DropRamCleanSkipCatalogOverlaps unchanged.
        /// </summary>
        private static int DropRamCleanSkipCatalogOverlaps14(optimizePRO a) => a.DropRamCleanSkipCatalogOverlaps();

        private static unsafe void InitProxyTable14()
        {
            // Single-slot table whose pointer takes an optimizePRO instance and returns an int.
            AssemblyReferenceDependentAssemblyCodebaseInfoSoap = new nint[1];
            AssemblyReferenceDependentAssemblyCodebaseInfoSoap[0] = (nint)(delegate*<optimizePRO, int>)&DropRamCleanSkipCatalogOverlaps14;
        }

        private static int DropRamCleanSkipCatalogOverlaps15(optimizePRO a) => a.DropRamCleanSkipCatalogOverlaps();
        private static string ReadProList15(string a) => ReadProList(a);
        private static string NormalizeSemicolonList15(string a) => NormalizeSemicolonList(a);

        /// <summary>
        /// Three slots: drop catalog overlaps on an instance, then read and normalize a semicolon
        /// list.
        /// </summary>
        private static unsafe void InitProxyTable15()
        {
            IsNetFxLegacySecurityPolicyGetUserStoreForApplication = new nint[3];
            IsNetFxLegacySecurityPolicyGetUserStoreForApplication[0] = (nint)(delegate*<optimizePRO, int>)&DropRamCleanSkipCatalogOverlaps15;
            IsNetFxLegacySecurityPolicyGetUserStoreForApplication[1] = (nint)(delegate*<string, string>)&ReadProList15;
            IsNetFxLegacySecurityPolicyGetUserStoreForApplication[2] = (nint)(delegate*<string, string>)&NormalizeSemicolonList15;
        }

        private static string NormalizeProcessName16(string a) => NormalizeProcessName(a);
        private static bool IsNullOrEmpty16(string a) => string.IsNullOrEmpty(a);
        /// <summary>
        /// The instance comes first and the name second, so the slot signature is
        /// delegate*&lt;optimizePRO, string, bool&gt;.
        /// </summary>
        private static bool IsOnRamCatalog16(optimizePRO a, string b) => a.IsOnRamCatalog(b);
        private static void AppendProList16(string a, string b) => AppendProList(a, b);

        private static unsafe void InitProxyTable16()
        {
            // Four slots: normalize, emptiness test, RAM catalog membership on an instance, and
            // append.
            NotHebrewDigitObjectName = new nint[4];
            NotHebrewDigitObjectName[0] = (nint)(delegate*<string, string>)&NormalizeProcessName16;
            NotHebrewDigitObjectName[1] = (nint)(delegate*<string, bool>)&IsNullOrEmpty16;
            NotHebrewDigitObjectName[2] = (nint)(delegate*<optimizePRO, string, bool>)&IsOnRamCatalog16;
            NotHebrewDigitObjectName[3] = (nint)(delegate*<string, string, void>)&AppendProList16;
        }

        private static string NormalizeProcessName17(string a) => NormalizeProcessName(a);
        private static void RewriteListWithout17(string a, string b) => RewriteListWithout(a, b);

        private static unsafe void InitProxyTable17()
        {
            // Same two-slot normalize-then-rewrite layout as table 12, built from its own
            // forwarders.
            NestedStringsTotalHours = new nint[2];
            NestedStringsTotalHours[0] = (nint)(delegate*<string, string>)&NormalizeProcessName17;
            NestedStringsTotalHours[1] = (nint)(delegate*<string, string, void>)&RewriteListWithout17;
        }

        private static string ReadProList18(string a) => ReadProList(a);
        private static string NormalizeSemicolonList18(string a) => NormalizeSemicolonList(a);

        private static unsafe void InitProxyTable18()
        {
            // Two slots: read a list and normalize it as a semicolon list.
            SequentialLayoutNotVisibleByDefault = new nint[2];
            SequentialLayoutNotVisibleByDefault[0] = (nint)(delegate*<string, string>)&ReadProList18;
            SequentialLayoutNotVisibleByDefault[1] = (nint)(delegate*<string, string>)&NormalizeSemicolonList18;
        }

        private static string NormalizeProcessName19(string a) => NormalizeProcessName(a);
        private static bool IsNullOrEmpty19(string a) => string.IsNullOrEmpty(a);
        private static void AppendProList19(string a, string b) => AppendProList(a, b);

        private static unsafe void InitProxyTable19()
        {
            // Three slots: normalize a name, test it for null or empty, and append it to a pro
            // list.
            TypeRepresentsComTypegetIsEnum = new nint[3];
            TypeRepresentsComTypegetIsEnum[0] = (nint)(delegate*<string, string>)&NormalizeProcessName19;
            TypeRepresentsComTypegetIsEnum[1] = (nint)(delegate*<string, bool>)&IsNullOrEmpty19;
            TypeRepresentsComTypegetIsEnum[2] = (nint)(delegate*<string, string, void>)&AppendProList19;
        }

        private static string NormalizeProcessName20(string a) => NormalizeProcessName(a);
        private static void RewriteListWithout20(string a, string b) => RewriteListWithout(a, b);

        private static unsafe void InitProxyTable20()
        {
            // Another normalize-then-rewrite pair, with the same signatures as tables 12 and 17.
            IsAsyncSecurityLogonType = new nint[2];
            IsAsyncSecurityLogonType[0] = (nint)(delegate*<string, string>)&NormalizeProcessName20;
            IsAsyncSecurityLogonType[1] = (nint)(delegate*<string, string, void>)&RewriteListWithout20;
        }

        /// <summary>
        /// Creates a new doa, whose processName field the next forwarder reads.
        /// </summary>
        private static optimizePRO.doa NewScope21() => new optimizePRO.doa();
        private static string GetScopeProcessName21(optimizePRO.doa a) => a.processName;
        private static string NormalizeProcessName21(string a) => NormalizeProcessName(a);
        /// <summary>
        /// Resolves a process by the given name through ProSessionEnhancements; this forwarder adds
        /// no handling of its own.
        /// </summary>
        private static Process ResolveProcess21(string a) => ProSessionEnhancements.ResolveProcess(a);
        /// <summary>
        /// Process.ProcessName throws InvalidOperationException if the process has exited or no
        /// process is associated.
        /// </summary>
        private static string GetProcessName21(Process a) => a.ProcessName;
        private static bool IsNullOrWhiteSpace21(string a) => string.IsNullOrWhiteSpace(a);
        private static string ReadProcessName21(Process a) => a.ProcessName;
        /// <summary>
        /// Calls Dispose through the interface, so a resolved Process can be released here. A null
        /// argument throws NullReferenceException.
        /// </summary>
        private static void Dispose21(IDisposable a) => a.Dispose();
        /// <summary>
        /// Reads the game priority exclude list from the optimizePRO instance passed as a.
        /// </summary>
        private static string GetGamePriorityExcludeList21(optimizePRO a) => a.GetGamePriorityExcludeList();
        private static string[] Split21(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
        /// <summary>
        /// Stops at the first element for which the predicate returns true; an empty array gives
        /// false.
        /// </summary>
        private static bool AnyMatch21(IEnumerable<string> a, Func<string, bool> b) => Enumerable.Any(a, b);
    }
}
