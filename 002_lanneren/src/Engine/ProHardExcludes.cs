/*
 * Builds tables of raw function-pointer addresses to small static helpers for building name sets,
 * comparing names, and checking exclude and lock candidates against the shared Essential array.
 * Each Init method allocates its own nint array and stores each helper's address in a fixed slot.
 * A caller reads a slot, casts it back to the exact delegate* signature used when it was stored,
 * and calls it. InitInitializerTable collects the five table initializers so they can be run
 * through the same pointer mechanism.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace lanneren.Engine
{
    public static partial class ProHardExcludes
    {
        /// <summary>
        /// Every Essential getter returns this same array reference, not a copy, so a write to an
        /// element is seen by all readers.
        /// </summary>
        private static readonly string[] Essential = null!;

        /// <summary>
        /// Each table is null until its Init method runs, and reading a slot before then throws
        /// NullReferenceException. A slot's signature is known only from the Init method that
        /// filled it, and casting it to any other delegate* type gives undefined behaviour.
        /// </summary>
        private static nint[] EssentialGetterTable = null!;
        private static nint[] CollectionHelperTable = null!;
        private static nint[] ComparisonHelperTable = null!;
        private static nint[] CandidateHelperTable = null!;
        private static nint[] LockHelperTable = null!;
        private static nint[] InitializerTable = null!;

        private static string[] GetEssential() => Essential;

        private static unsafe void InitEssentialGetterTable()
        {
            EssentialGetterTable = new nint[1];
            EssentialGetterTable[0] = (nint)(delegate*<string[]>)&GetEssential;
        }

        /// <summary>
        /// Passing this comparer to CreateNameSet gives a set that compares names ordinally but
        /// ignores letter case.
        /// </summary>
        private static StringComparer GetOrdinalIgnoreCaseComparer() => StringComparer.OrdinalIgnoreCase;

        private static HashSet<string> CreateNameSet(IEqualityComparer<string> comparer) => new HashSet<string>(comparer);

        /// <summary>
        /// The result is also a System.Collections.IEnumerator and an IDisposable, so the same
        /// object can go to MoveNextName and DisposeEnumerator. Under the IEnumerator contract,
        /// MoveNextName must return true before GetCurrentName reads a valid value.
        /// </summary>
        private static IEnumerator<string> GetNameEnumerator(IEnumerable<string> names) => names.GetEnumerator();

        private static string GetCurrentName(IEnumerator<string> enumerator) => enumerator.Current;

        /// <summary>
        /// Each table has its own wrapper around this same NormalizeName call, so each table holds
        /// a distinct address for it.
        /// </summary>
        private static string NormalizeNameForSet(string n) => ProcessSkipLists.NormalizeName(n);

        /// <summary>
        /// Throws NullReferenceException for a null name, because Length is read directly.
        /// </summary>
        private static int GetNameLengthForSet(string n) => n.Length;

        /// <summary>
        /// With the case-insensitive comparer, adding "Game.exe" returns true, and adding
        /// "GAME.EXE" afterwards returns false because the set treats it as a duplicate.
        /// </summary>
        private static bool AddToNameSet(HashSet<string> set, string n) => set.Add(n);

        private static bool MoveNextName(System.Collections.IEnumerator enumerator) => enumerator.MoveNext();

        private static void DisposeEnumerator(IDisposable disposable) => disposable.Dispose();

        /// <summary>
        /// Returns Essential itself; passing it through ToNameArray gives a new array that callers
        /// can change without touching Essential.
        /// </summary>
        private static string[] GetEssentialForSet() => Essential;

        private static string[] ToNameArray(IEnumerable<string> names) => names.ToArray();

        private static unsafe void InitCollectionHelperTable()
        {
            // Slot order is 0 comparer, 1 set factory, 2 enumerator, 3 current, 4 normalize, 5
            // length, 6 add, 7 move next, 8 dispose, 9 Essential, 10 to-array. Moving a line
            // changes what a caller gets at that index.
            CollectionHelperTable = new nint[11];
            CollectionHelperTable[0] = (nint)(delegate*<StringComparer>)&GetOrdinalIgnoreCaseComparer;
            CollectionHelperTable[1] = (nint)(delegate*<IEqualityComparer<string>, HashSet<string>>)&CreateNameSet;
            CollectionHelperTable[2] = (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)&GetNameEnumerator;
            CollectionHelperTable[3] = (nint)(delegate*<IEnumerator<string>, string>)&GetCurrentName;
            CollectionHelperTable[4] = (nint)(delegate*<string, string>)&NormalizeNameForSet;
            CollectionHelperTable[5] = (nint)(delegate*<string, int>)&GetNameLengthForSet;
            CollectionHelperTable[6] = (nint)(delegate*<HashSet<string>, string, bool>)&AddToNameSet;
            CollectionHelperTable[7] = (nint)(delegate*<System.Collections.IEnumerator, bool>)&MoveNextName;
            CollectionHelperTable[8] = (nint)(delegate*<IDisposable, void>)&DisposeEnumerator;
            CollectionHelperTable[9] = (nint)(delegate*<string[]>)&GetEssentialForSet;
            CollectionHelperTable[10] = (nint)(delegate*<IEnumerable<string>, string[]>)&ToNameArray;
        }

        private static string NormalizeNameForComparison(string n) => ProcessSkipLists.NormalizeName(n);

        private static int GetNameLengthForComparison(string n) => n.Length;

        private static bool IsNeverSuspendName(string n) => ProcessSkipLists.IsNeverSuspend(n);

        /// <summary>
        /// n must be non-null because Equals is called on it, while a null o just yields false. The
        /// comparison decides case handling: "a" and "A" match under OrdinalIgnoreCase but not
        /// under Ordinal.
        /// </summary>
        private static bool NameEquals(string n, string o, StringComparison comparison)
            => n.Equals(o, comparison);

        private static unsafe void InitComparisonHelperTable()
        {
            // Slots: 0 normalize, 1 length, 2 never-suspend test, 3 equality with a caller-chosen
            // StringComparison.
            ComparisonHelperTable = new nint[4];
            ComparisonHelperTable[0] = (nint)(delegate*<string, string>)&NormalizeNameForComparison;
            ComparisonHelperTable[1] = (nint)(delegate*<string, int>)&GetNameLengthForComparison;
            ComparisonHelperTable[2] = (nint)(delegate*<string, bool>)&IsNeverSuspendName;
            ComparisonHelperTable[3] = (nint)(delegate*<string, string, StringComparison, bool>)&NameEquals;
        }

        /// <summary>
        /// The new candidate's name is null until assigned, so GetCandidateName returns null and
        /// GetCandidateNameLength on that result throws. The first construction also runs
        /// ExcludeCandidate's static constructor.
        /// </summary>
        private static ExcludeCandidate CreateExcludeCandidate() => new ExcludeCandidate();

        private static string NormalizeCandidateName(string n) => ProcessSkipLists.NormalizeName(n);

        private static string GetCandidateName(ExcludeCandidate i) => i.name;

        private static int GetCandidateNameLength(string n) => n.Length;

        private static string[] GetEssentialForCandidates() => Essential;

        /// <summary>
        /// Wraps a raw pointer m and a state object o in a Func. Each call casts m to
        /// delegate*&lt;object, string, bool&gt; and runs it with o and the value, so m must
        /// address a static method of exactly that signature. The captured o stays alive while the
        /// Func is held.
        /// </summary>
        private static unsafe Func<string, bool> CreateCandidatePredicate(object o, nint m)
            => value => ((delegate*<object, string, bool>)m)(o, value);

        /// <summary>
        /// Any stops at the first true result. For {"a","b","c"} with a predicate true only for
        /// "b", "c" is never tested, and an empty sequence gives false without calling the
        /// predicate.
        /// </summary>
        private static bool AnyCandidateMatches(
            IEnumerable<string> values,
            Func<string, bool> predicate) => values.Any(predicate);

        private static unsafe void InitCandidateHelperTable()
        {
            // Slots: 0 new candidate, 1 normalize, 2 name read, 3 length, 4 Essential, 5 predicate
            // builder, 6 any-match.
            CandidateHelperTable = new nint[7];
            CandidateHelperTable[0] = (nint)(delegate*<ExcludeCandidate>)&CreateExcludeCandidate;
            CandidateHelperTable[1] = (nint)(delegate*<string, string>)&NormalizeCandidateName;
            CandidateHelperTable[2] = (nint)(delegate*<ExcludeCandidate, string>)&GetCandidateName;
            CandidateHelperTable[3] = (nint)(delegate*<string, int>)&GetCandidateNameLength;
            CandidateHelperTable[4] = (nint)(delegate*<string[]>)&GetEssentialForCandidates;
            CandidateHelperTable[5] = (nint)(delegate*<object, nint, Func<string, bool>>)&CreateCandidatePredicate;
            CandidateHelperTable[6] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, bool>)&AnyCandidateMatches;
        }

        /// <summary>
        /// As with ExcludeCandidate, name starts null and the first construction runs
        /// LockCandidate's static constructor.
        /// </summary>
        private static LockCandidate CreateLockCandidate() => new LockCandidate();

        private static string NormalizeLockName(string n) => ProcessSkipLists.NormalizeName(n);

        private static string GetLockCandidateName(LockCandidate i) => i.name;

        private static int GetLockNameLength(string n)
            => n.Length;

        /// <summary>
        /// IsLocked and IsEssential are wrapped so each can sit in LockHelperTable as a
        /// string-to-bool pointer; the wrappers add no logic.
        /// </summary>
        private static bool IsLockedName(string n) => IsLocked(n);

        private static bool IsEssentialName(string n)
            => IsEssential(n);

        private static unsafe Func<string, bool> CreateLockPredicate(object o, nint m)
            => value => ((delegate*<object, string, bool>)m)(o, value);

        private static bool AnyLockMatches(IEnumerable<string> values, Func<string, bool> predicate)
            => values.Any(predicate);

        private static unsafe void InitLockHelperTable()
        {
            // Slots: 0 new candidate, 1 normalize, 2 name read, 3 length, 4 locked test, 5
            // essential test, 6 predicate builder, 7 any-match.
            LockHelperTable = new nint[8];
            LockHelperTable[0] = (nint)(delegate*<LockCandidate>)&CreateLockCandidate;
            LockHelperTable[1] = (nint)(delegate*<string, string>)&NormalizeLockName;
            LockHelperTable[2] = (nint)(delegate*<LockCandidate, string>)&GetLockCandidateName;
            LockHelperTable[3] = (nint)(delegate*<string, int>)&GetLockNameLength;
            LockHelperTable[4] = (nint)(delegate*<string, bool>)&IsLockedName;
            LockHelperTable[5] = (nint)(delegate*<string, bool>)&IsEssentialName;
            LockHelperTable[6] = (nint)(delegate*<object, nint, Func<string, bool>>)&CreateLockPredicate;
            LockHelperTable[7] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, bool>)&AnyLockMatches;
        }

        /// <summary>
        /// Each RunInit method only forwards to its Init method, giving InitializerTable one void()
        /// target per table.
        /// </summary>
        private static void RunInitLockHelperTable() => InitLockHelperTable();

        private static void RunInitCandidateHelperTable() => InitCandidateHelperTable();

        private static void RunInitComparisonHelperTable() => InitComparisonHelperTable();

        private static void RunInitCollectionHelperTable() => InitCollectionHelperTable();

        private static void RunInitEssentialGetterTable() => InitEssentialGetterTable();

        private static unsafe void InitInitializerTable()
        {
            // Running the five slots in any order fills every table, because no Init method reads
            // another table. Running a slot again replaces that table's array with a new one.
            InitializerTable = new nint[5];
            InitializerTable[0] = (nint)(delegate*<void>)&RunInitLockHelperTable;
            InitializerTable[1] = (nint)(delegate*<void>)&RunInitCandidateHelperTable;
            InitializerTable[2] = (nint)(delegate*<void>)&RunInitComparisonHelperTable;
            InitializerTable[3] = (nint)(delegate*<void>)&RunInitCollectionHelperTable;
            InitializerTable[4] = (nint)(delegate*<void>)&RunInitEssentialGetterTable;
        }

        private sealed partial class ExcludeCandidate
        {
            public string name = null!;

            private static nint[] ObjectActionTable = null!;

            private static nint[] HelperTable = null!;

            /// <summary>
            /// Runs once, before the first instance or static member use; it fills HelperTable
            /// first, then ObjectActionTable.
            /// </summary>
            static ExcludeCandidate()
            {
                InitHelperTable();
                InitObjectActionTable();
            }

            private static unsafe void InitObjectActionTable()
            {
                ObjectActionTable = new nint[1];
            }

            private static string NormalizeEntryName(string n) => ProcessSkipLists.NormalizeName(n);

            private static string GetEntryName(ExcludeCandidate input) => input.name;

            private static bool EntryNameEquals(string n, string o, System.StringComparison comparison) => n.Equals(o, comparison);

            /// <summary>
            /// Slots: 0 normalize, 1 name read, 2 equality with a chosen StringComparison.
            /// LockCandidate uses the same layout, though its slot 1 takes a LockCandidate.
            /// </summary>
            private static unsafe void InitHelperTable()
            {
                HelperTable = new nint[3];
                HelperTable[0] = (nint)(delegate*<string, string>)&NormalizeEntryName;
                HelperTable[1] = (nint)(delegate*<ExcludeCandidate, string>)&GetEntryName;
                HelperTable[2] = (nint)(delegate*<string, string, StringComparison, bool>)&EntryNameEquals;
            }
        }

        private sealed partial class LockCandidate
        {
            public string name = null!;

            private static nint[] ObjectActionTable = null!;

            private static nint[] HelperTable = null!;

            static LockCandidate()
            {
                InitHelperTable();
                InitObjectActionTable();
            }

            private static unsafe void InitObjectActionTable()
            {
                ObjectActionTable = new nint[1];
            }

            private static string NormalizeEntryName(string n) => ProcessSkipLists.NormalizeName(n);

            private static string GetEntryName(LockCandidate input) => input.name;

            private static bool EntryNameEquals(string n, string o, System.StringComparison comparison)
                => n.Equals(o, comparison);

            private static unsafe void InitHelperTable()
            {
                HelperTable = new nint[3];
                HelperTable[0] = (nint)(delegate*<string, string>)&NormalizeEntryName;
                HelperTable[1] = (nint)(delegate*<LockCandidate, string>)&GetEntryName;
                HelperTable[2] = (nint)(delegate*<string, string, StringComparison, bool>)&EntryNameEquals;
            }
        }
    }
}
