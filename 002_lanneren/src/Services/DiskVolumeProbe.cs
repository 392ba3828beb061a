/*
 * Turns paths and drive names into normalized "X:" drive letters and reads the capacity of the
 * matching ready drive. LettersFromPaths resolves each path through LetterFromPath, which uses
 * NormalizeLetter, and keeps one copy of each letter regardless of case. When no path resolves, it
 * falls back to SystemLetter. ReadLetter scans DriveInfo.GetDrives and returns a DiskVolumeInfo,
 * or null on any failure. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lanneren.Services
{
    /// <summary>
    /// When built by ReadLetter, UsedBytes plus FreeBytes always equals TotalBytes.
    /// </summary>
    internal sealed class DiskVolumeInfo
    {
        public string Letter { get; init; } = "";
        public long TotalBytes { get; init; }
        public long UsedBytes { get; init; }
        public long FreeBytes { get; init; }
    }

    internal static class DiskVolumeProbe
    {
        /// <summary>
        /// Removes every backslash and trims the result. If the second character is a colon, only
        /// the upper-cased first character and a colon are kept, so "d:\\" and "c:\\Windows" become
        /// "D:" and "C:". Any other input comes back without its backslashes. Null or whitespace
        /// gives "".
        /// </summary>
        public static string NormalizeLetter(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var s = value.Replace("\\", "", StringComparison.Ordinal).Trim();
            if (s.Length >= 2 && s[1] == ':')
            {
                var d = char.ToUpperInvariant(s[0]);
                return $"{d}:";
            }
            return s;
        }

        public static string LetterFromPath(string path)
        {
            // Returns null here, not the "" that NormalizeLetter gives for blank input.
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // GetFullPath resolves relative paths against the current directory. Invalid paths
                // throw, and the catch turns that into null.
                return NormalizeLetter(Path.GetPathRoot(Path.GetFullPath(path)));
            }
            catch { return null; }
        }

        public static IReadOnlyList<string> LettersFromPaths(IEnumerable<string> paths)
        {
            var list = new List<string>();
            if (paths != null)
                foreach (var raw in paths)
                {
                    var letter = LetterFromPath(raw);
                    if (!string.IsNullOrEmpty(letter) && !list.Exists(x =>
                        string.Equals(x, letter, StringComparison.OrdinalIgnoreCase)))
                        list.Add(letter);
                }
            // The list is never empty, so callers always get at least the system drive.
            if (list.Count == 0) list.Add(SystemLetter());
            return list;
        }

        public static DiskVolumeInfo ReadLetter(string letter)
        {
            var want = NormalizeLetter(letter);
            if (string.IsNullOrEmpty(want)) return null;
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); }
            catch { return null; }
            foreach (var d in drives)
            {
                try
                {
                    // Drives that are not ready are skipped before their name is compared.
                    if (!d.IsReady) continue;
                    if (!string.Equals(NormalizeLetter(d.Name), want, StringComparison.OrdinalIgnoreCase)) continue;
                    var total = d.TotalSize;
                    // A matching drive that reports no size ends the scan with null instead of
                    // trying the other drives.
                    if (total <= 0) return null;
                    var free = d.AvailableFreeSpace;
                    // Free space is clamped to 0..total, so a total of 500 with 520 free becomes
                    // 500 free and 0 used.
                    if (free < 0) free = 0;
                    if (free > total) free = total;
                    return new DiskVolumeInfo
                    {
                        Letter = want,
                        TotalBytes = total,
                        FreeBytes = free,
                        UsedBytes = total - free
                    };
                }
                catch { return null; }
            }
            return null;
        }

        public static string SystemLetter()
        {
            try
            {
                // Takes the root of the Windows folder, for example "C:\\" normalized to "C:".
                var current = NormalizeLetter(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)));
                if (!string.IsNullOrEmpty(current)) return current;
            }
            catch { }
            return "C:";
        }
    }
}
