/*
 * Holds a case-insensitive map from launcher names to game names and a case-insensitive set of
 * known game names. Alongside these are tables of raw function pointers to one-line wrappers for
 * trimming, blank checks, lookups and process queries. Each Init method allocates a fixed-size
 * table and stores each wrapper's address in a numbered slot. A caller must cast a slot back to
 * the exact signature stored there before invoking it. InitStartupHelpers fills a table whose
 * first five slots reach the other Init methods, and whose remaining slots build and fill maps and
 * sets using the ordinal ignore-case comparer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace lanneren.Engine
{
    public static partial class ProGameProcessResolver
    {
        /// <summary>
        /// Maps a launcher process name to the game names it can start; lookups ignore case.
        /// </summary>
        static readonly Dictionary<string,string[]> LauncherToGames=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Known game process names, matched ignoring case.
        /// </summary>
        static readonly HashSet<string> KnownGames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Slot tables of function addresses stored as nint. Each stays null until its Init method
        /// runs.
        /// </summary>
        static nint[] _knownGameHelpers;
        static nint[] _launcherHelpers;
        static nint[] _resolveHelpers;
        static nint[] _sessionHelpers;
        static nint[] _processHelpers;
        static nint[] _startupHelpers;

        static bool IsBlankGameName(string p) => string.IsNullOrWhiteSpace(p);
        static HashSet<string> GetKnownGames() => KnownGames;
        static string TrimGameName(string e) => e.Trim();
        static bool SetContains(HashSet<string> h, string s) => h.Contains(s);
        /// <summary>
        /// Slots are 0 blank check, 1 the KnownGames set, 2 trim, and 3 set membership.
        /// </summary>
        static unsafe void InitKnownGameHelpers()
        {
            _knownGameHelpers = new nint[4];
            _knownGameHelpers[0]=(nint)(delegate*<string, bool>)&IsBlankGameName;
            _knownGameHelpers[1]=(nint)(delegate*<HashSet<string>>)&GetKnownGames;
            _knownGameHelpers[2]=(nint)(delegate*<string, string>)&TrimGameName;
            _knownGameHelpers[3]=(nint)(delegate*<HashSet<string>, string, bool>)&SetContains;
        }

        static bool IsBlankLauncherName(string n) => string.IsNullOrWhiteSpace(n);
        static Dictionary<string, string[]> GetLauncherMap() => LauncherToGames;
        static string TrimLauncherName(string n) => n.Trim();
        static bool MapContains(Dictionary<string, string[]> m, string p) => m.ContainsKey(p);
        /// <summary>
        /// Slots are 0 blank check, 1 the LauncherToGames map, 2 trim, and 3 key lookup.
        /// </summary>
        static unsafe void InitLauncherHelpers()
        {
            _launcherHelpers = new nint[4];
            _launcherHelpers[0]=(nint)(delegate*<string, bool>)&IsBlankLauncherName;
            _launcherHelpers[1]=(nint)(delegate*<Dictionary<string, string[]>>)&GetLauncherMap;
            _launcherHelpers[2]=(nint)(delegate*<string, string>)&TrimLauncherName;
            _launcherHelpers[3]=(nint)(delegate*<Dictionary<string, string[]>, string, bool>)&MapContains;
        }

        /// <summary>
        /// Thin wrappers used when resolving a target process. Keep their parameter lists fixed,
        /// since a signature change breaks any call made through a cast pointer.
        /// </summary>
        static string GetProcessName(Process p) => p.ProcessName;
        static bool IsKnownGameName(string n) => IsKnownGame(n);
        static Dictionary<string, string[]> GetLaunchers() => LauncherToGames;
        /// <summary>
        /// Uses ref so the result can pass through a function pointer. On a miss, TryGetValue
        /// leaves games null.
        /// </summary>
        static bool TryGetLauncherGames(Dictionary<string, string[]> m,string p,ref string[] games) => m.TryGetValue(p, out games);
        static Process FindAliveByName(string n) => FindFirstAlive(n);
        /// <summary>
        /// On a parse failure, int.TryParse leaves pid at 0.
        /// </summary>
        static bool TryParsePid(string s, ref int pid) => int.TryParse(s, out pid);
        static Process GetProcessById(int pid) => Process.GetProcessById(pid);
        static Process ResolveTarget(Process p) => ResolveSessionTarget(p);

        static bool IsBlankProcessName(string n) => string.IsNullOrWhiteSpace(n);
        static Process[] GetProcessesByName(string n) => Process.GetProcessesByName(n);
        /// <summary>
        /// The filter matches processes whose HasExited is true.
        /// </summary>
        static Func<Process, bool> GetExitedFilter() => new Func<Process,bool>(delegate (Process p) { return p.HasExited; });
        static unsafe Func<Process, bool> CreateProcessFilter(object? state, nint methodPtr) => new Func<Process,bool>((Process p) => p.HasExited);
        static Process FirstMatch(IEnumerable<Process> h, Func<Process, bool> match) => h.FirstOrDefault(match);
        /// <summary>
        /// Slots 0 to 2 hold the blank check, name lookup and exited filter, while 4 and 5 hold the
        /// filter factory and the first-match helper.
        /// </summary>
        static unsafe void InitProcessHelpers()
        {
            _processHelpers = new nint[6];
            _processHelpers[0]=(nint)(delegate*<string, bool>)&IsBlankProcessName;
            _processHelpers[1]=(nint)(delegate*<string, Process[]>)&GetProcessesByName;
            _processHelpers[2]=(nint)(delegate*<Func<Process, bool>>)&GetExitedFilter;
            _processHelpers[4]=(nint)(delegate*<object, nint, Func<Process, bool>>)&CreateProcessFilter;
            _processHelpers[5]=(nint)(delegate*<IEnumerable<Process>, Func<Process, bool>, Process>)&FirstMatch;
        }

        /// <summary>
        /// Parameterless wrappers let the startup table hold each Init method behind a single void
        /// signature.
        /// </summary>
        static void CallInitProcessHelpers() => InitProcessHelpers();
        static void CallInitResolveHelpers() => InitResolveHelpers();
        static void CallInitSessionHelpers() => InitSessionHelpers();
        static void CallInitLauncherHelpers() => InitLauncherHelpers();
        static void CallInitKnownGameHelpers() => InitKnownGameHelpers();
        /// <summary>
        /// Comparer source, plus factories and add helpers for building name maps and sets.
        /// </summary>
        static StringComparer GetNameComparer() => StringComparer.OrdinalIgnoreCase;
        static Dictionary<string, string[]> NewLauncherMap(IEqualityComparer<string> comparer) => new Dictionary<string, string[]>(comparer);
        static void AddLauncher(Dictionary<string, string[]> m, string launcher, string[] games) => m.Add(launcher, games);
        static HashSet<string> NewNameSet(IEqualityComparer<string> comparer) => new HashSet<string>(comparer);
        static bool AddName(HashSet<string> s, string name) => s.Add(name);
        /// <summary>
        /// Slots 0 to 4 run the other table initializers, slot 5 returns the comparer, and slots 6
        /// to 9 create and fill launcher maps and name sets.
        /// </summary>
        static unsafe void InitStartupHelpers()
        {
            _startupHelpers = new nint[10];
            _startupHelpers[0]=(nint)(delegate*<void>)&CallInitProcessHelpers;
            _startupHelpers[1]=(nint)(delegate*<void>)&CallInitResolveHelpers;
            _startupHelpers[2]=(nint)(delegate*<void>)&CallInitSessionHelpers;
            _startupHelpers[3]=(nint)(delegate*<void>)&CallInitLauncherHelpers;
            _startupHelpers[4]=(nint)(delegate*<void>)&CallInitKnownGameHelpers;
            _startupHelpers[5]=(nint)(delegate*<StringComparer>)&GetNameComparer;
            _startupHelpers[6]=(nint)(delegate*<IEqualityComparer<string>, Dictionary<string, string[]>>)&NewLauncherMap;
            _startupHelpers[7]=(nint)(delegate*<Dictionary<string, string[]>, string, string[], void>)&AddLauncher;
            _startupHelpers[8]=(nint)(delegate*<IEqualityComparer<string>, HashSet<string>>)&NewNameSet;
            _startupHelpers[9]=(nint)(delegate*<HashSet<string>, string, bool>)&AddName;
        }
    }
}
