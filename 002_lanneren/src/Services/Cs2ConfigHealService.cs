/*
 * Wraps file, path, string-comparison, game-path lookup and crash-logging calls in small static
 * helpers, and stores their addresses as function pointers in a fixed 14-slot table. The static
 * constructor fills the table once, before any static member of the class is used. Each slot index
 * belongs to one helper with a fixed signature, so a slot must be cast back to that exact
 * delegate* type before it is called.
 */
using System;
using System.IO;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Services
{
    public static partial class Cs2ConfigHealService
    {
        /// <summary>
        /// Holds slots 0 to 13 in the order set in InitializeFunctionTable. A slot's index and
        /// signature must not change unless every reader of that slot changes with it.
        /// </summary>
        private static nint[] functionTable;

        static Cs2ConfigHealService() => InitializeFunctionTable();

        private static optimizeGames CreateGameOptimizer() => new optimizeGames();

        private static string FindInstalledGamePath(optimizeGames helper, string projectPath) => helper.FindPathIfGameIsInstalled(projectPath);

        private static bool IsBlank(string plan) => string.IsNullOrWhiteSpace(plan);

        /// <summary>
        /// Uses ordinal, case-sensitive string equality, and two nulls compare equal. For a chosen
        /// comparison rule, use TextEqualsWith.
        /// </summary>
        private static bool TextEquals(string after, string before) => after == before;

        private static bool DirectoryExists(string plan) => Directory.Exists(plan);

        /// <summary>
        /// Path.Combine throws if any element is null. A later rooted element discards the parts
        /// before it.
        /// </summary>
        private static string CombinePath(string[] details) => Path.Combine(details);

        private static bool FileExists(string baseline) => File.Exists(baseline);

        private static string ReadAllText(string file) => File.ReadAllText(file);

        private static string ReplaceText(string before, string needle, string with) => before.Replace(needle, with);

        private static bool TextEqualsWith(string left, string right, StringComparison rule) => string.Equals(left, right, rule);

        private static void WriteAllText(string file, string text) => File.WriteAllText(file, text);

        /// <summary>
        /// String concatenation treats a null operand as empty, so this never returns null.
        /// </summary>
        private static string Concat(string kind, string target) => kind + target;

        private static void LogLine(string key) => CrashProbe.Line(key);

        private static void LogFailure(string key, Exception ex) => CrashProbe.Fail(key, ex);

        /// <summary>
        /// Taking the address of a method needs an unsafe context. Calling a slot through a
        /// different signature than the one it was stored with is undefined behaviour.
        /// </summary>
        private static unsafe void InitializeFunctionTable()
        {
            functionTable = new nint[14];
            functionTable[0] = (nint)(delegate*<optimizeGames>)&CreateGameOptimizer;
            functionTable[1] = (nint)(delegate*<optimizeGames, string, string>)&FindInstalledGamePath;
            functionTable[2] = (nint)(delegate*<string, bool>)&IsBlank;
            functionTable[3] = (nint)(delegate*<string, string, bool>)&TextEquals;
            functionTable[4] = (nint)(delegate*<string, bool>)&DirectoryExists;
            functionTable[5] = (nint)(delegate*<string[], string>)&CombinePath;
            functionTable[6] = (nint)(delegate*<string, bool>)&FileExists;
            functionTable[7] = (nint)(delegate*<string, string>)&ReadAllText;
            functionTable[8] = (nint)(delegate*<string, string, string, string>)&ReplaceText;
            functionTable[9] = (nint)(delegate*<string, string, StringComparison, bool>)&TextEqualsWith;
            functionTable[10] = (nint)(delegate*<string, string, void>)&WriteAllText;
            functionTable[11] = (nint)(delegate*<string, string, string>)&Concat;
            functionTable[12] = (nint)(delegate*<string, void>)&LogLine;
            functionTable[13] = (nint)(delegate*<string, Exception, void>)&LogFailure;
        }
    }
}
