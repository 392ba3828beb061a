/*
 * Holds shared static state for scanning installed applications: a time-stamped cache of the
 * scanned list, a case-insensitive memo of yes/no results alongside a stored app list, and
 * name-matching thresholds. Also offers a shell-icon lookup by display name and a helper that
 * gathers distinct folder paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using lanneren.Models;

namespace lanneren.Core
{
    public static partial class InstalledAppScanner
    {
        /// <summary>
        /// A null list with a MinValue timestamp marks the cache as empty, which is the state
        /// ClearCache restores.
        /// </summary>
        private static List<InstalledAppInfo>? _cachedApplications = null;
        private static DateTime _cacheTimestamp = DateTime.MinValue;
        private const int CacheDurationMinutes = 30;
        /// <summary>Forgets the cached list so the next read scans again (after an uninstall).</summary>
        public static void ClearCache() { _cachedApplications = null; _cacheTimestamp = DateTime.MinValue; }

        private const double NameSimilarityMin = 0.8;
        private static readonly string[] EditionFluffTokens = { "gold", "platinum", "complete", "edition", "mod", "hd", "g4ld" };
        private static readonly Regex VersionTokenRegex = new(@"v\d+(\.\d+)*$", RegexOptions.Compiled);

        /// <summary>
        /// Keys compare ignoring case, so "Steam" and "steam" share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _installedMemo = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static List<InstalledAppInfo>? _installedMemoFor;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(IntPtr pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, int nFolder, bool fCreate);

        public static IntPtr GetShellAppIconHandle(string displayName)
        {
            // IntPtr.Zero means no Apps-folder item matched, so no icon can be fetched.
            IntPtr pidl = ShellHelper.FindAppsFolderItemPidL(displayName);
            if (pidl == IntPtr.Zero)
            {
                Console.WriteLine($"Nie znaleziono PIDL dla {displayName}");
                return IntPtr.Zero;
            }
            Console.WriteLine($"Znaleziono PIDL dla {displayName}: {pidl}");

            SHFILEINFO info;
            SHGetFileInfo(pidl, 0, out info, (uint)Marshal.SizeOf<SHFILEINFO>(), 1284u | 0x8u);
            // The PIDL is freed right after the query, since only the icon handle is returned;
            // that handle is the caller's to release with DestroyIcon.
            ShellNative.CoTaskMemFree(pidl);
            return info.hIcon;
        }

        /// <summary>
        /// Ignores paths that are not real folders and trims trailing slashes, so "C:\Games\" and
        /// "C:\Games" count as one; the trimmed path is added only when no stored entry matches
        /// through matcher.xhs.
        /// </summary>
        private static void AddUniqueFolder(string folder, ref FolderAccumulator accumulator)
        {
            var matcher = new FolderPathMatcher();
            if (!IsRealFolder(folder)) return;
            matcher.trimmed = folder.TrimEnd('\\', '/');
            if (!accumulator.result.Any(matcher.xhs)) accumulator.result.Add(matcher.trimmed);
        }
    }
}
