using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace lanneren.Domain.Tools;

/// <summary>
/// Leftovers that belong to no installed program: folders under Program Files, ProgramData and
/// AppData that match none, shortcuts whose target is gone, and Uninstall entries whose program is
/// gone. All are offered unselected; the user decides.
/// </summary>
internal static class OrphanScanner
{
    public static List<LeftoverHit> ScanOrphans(List<UninstallTarget> installed, Action<string, string, double> pulse)
    {
        var names = new HashSet<string>(installed.SelectMany(t => new[] { AppUninstallNames.Clean(t.DisplayName), AppUninstallNames.Clean(t.Publisher) })
            .Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);
        var folders = installed.Select(t => t.InstallFolder.TrimEnd('\\')).Where(f => f.Length > 3).ToList();
        var hits = new List<LeftoverHit>();
        var roots = LeftoverScanner.DataRoots().ToList();
        for (int i = 0; i < roots.Count; i++)
        {
            pulse("folder", roots[i], 0.1 + 0.7 * i / Math.Max(1, roots.Count));
            foreach (var dir in LeftoverScanner.SafeDirs(roots[i]))
            {
                var name = Path.GetFileName(dir);
                var clean = AppUninstallNames.Clean(name);
                if (clean.Length == 0 || AppUninstallNames.IsProtectedName(name) || name.StartsWith('.')) continue;
                // A folder whose words appear in an installed program's name or publisher (or the
                // other way round), or that holds an install folder, belongs to something installed.
                if (names.Any(n => n.Contains(clean, StringComparison.OrdinalIgnoreCase) || clean.Contains(n, StringComparison.OrdinalIgnoreCase))) continue;
                if (folders.Any(f => f.StartsWith(dir, StringComparison.OrdinalIgnoreCase))) continue;
                hits.Add(new LeftoverHit { Kind = LeftoverKind.Folder, Path = dir, Title = name, Note = "orphan|" + roots[i], Modified = Modified(dir), DefaultSelected = false });
            }
        }
        return hits;
    }

    public static List<LeftoverHit> ScanBrokenShortcuts(Action<string, string, double> pulse)
    {
        var hits = new List<LeftoverHit>();
        if (!OperatingSystem.IsWindows() || Type.GetTypeFromProgID("WScript.Shell") is not { } shellType) return hits;
        dynamic? shell = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            var roots = LeftoverScanner.ShortcutRoots().ToList();
            for (int i = 0; i < roots.Count; i++)
            {
                pulse("shortcuts", roots[i], 0.1 + 0.7 * i / Math.Max(1, roots.Count));
                foreach (var lnk in SafeFiles(roots[i], "*.lnk"))
                {
                    string target;
                    try { target = (string)shell!.CreateShortcut(lnk).TargetPath; } catch { continue; }
                    // Shortcuts to shell items have no file target and are left alone.
                    if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target) || File.Exists(target) || Directory.Exists(target)) continue;
                    hits.Add(new LeftoverHit { Kind = LeftoverKind.Shortcut, Path = lnk, Title = Path.GetFileNameWithoutExtension(lnk), Note = "missing|" + target, Modified = Modified(lnk), DefaultSelected = false });
                }
            }
        }
        catch { }
        finally { if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        return hits;
    }

    public static List<LeftoverHit> ScanBrokenEntries(Action<string, string, double> pulse)
    {
        var hits = new List<LeftoverHit>();
        var targets = AppUninstallCatalog.Load(pulse).Where(t => !t.IsStore).ToList();
        foreach (var t in targets)
        {
            var (exe, _) = AppUninstallCatalog.SplitCommand(t.UninstallCommand);
            bool exeGone = exe.Length > 0 && Path.IsPathFullyQualified(exe) && !File.Exists(exe);
            bool folderGone = t.InstallFolder.Length > 0 && !Directory.Exists(t.InstallFolder);
            if (!(exeGone || (exe.Length == 0 && folderGone))) continue;
            hits.Add(new LeftoverHit { Kind = LeftoverKind.Registry, RegistryHive = t.RegistryHive, RegistrySubKey = t.RegistrySubKey, Title = t.DisplayName, Note = "brokenentry|" + (exeGone ? exe : t.InstallFolder), DefaultSelected = false });
        }
        return hits;
    }

    /// <summary>Bytes in the folder, counting at most maxEntries files and folders; -1 when it cannot be read.</summary>
    public static long FolderSize(string path, int maxEntries)
    {
        long size = 0;
        int entries = 0;
        try
        {
            var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", opts))
            {
                if (info is FileInfo f) size += f.Length;
                if (++entries >= maxEntries) break;
            }
            return size;
        }
        catch { return -1; }
    }

    private static IEnumerable<string> SafeFiles(string root, string pattern)
    {
        try
        {
            return Directory.Exists(root)
                ? Directory.EnumerateFiles(root, pattern, new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true })
                : Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    private static DateTime? Modified(string path)
    {
        try { return File.GetLastWriteTime(path); } catch { return null; }
    }
}
