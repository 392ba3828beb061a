using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lanneren.Engine.Management
{
    public static partial class ShaderCacheCleaner
    {
        /// <summary>Each subfolder is one cache entry: deleted whole, or kept whole when any file is in use.</summary>
        private static void CleanAtomicSubfolders(string folder, CleanResult result)
        {
            foreach (var dir in SafeDirs(folder))
                DeleteGroup(SafeFiles(dir, SearchOption.AllDirectories), result, dir);
            // Loose files in the root are entries of their own.
            foreach (var file in SafeFiles(folder, SearchOption.TopDirectoryOnly))
                DeleteGroup(new List<string> { file }, result, null);
        }

        /// <summary>Files sharing a name stem (index + data) are deleted together or not at all.</summary>
        private static void CleanPairedRoot(string folder, CleanResult result)
        {
            foreach (var group in SafeFiles(folder, SearchOption.TopDirectoryOnly)
                         .GroupBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase))
                DeleteGroup(group.ToList(), result, null);
            foreach (var dir in SafeDirs(folder))
                CleanPairedRoot(dir, result);
        }

        private static void DeleteGroup(List<string> files, CleanResult result, string dirToRemove)
        {
            // Every file must be free (openable without sharing) before any is deleted.
            foreach (var f in files)
            {
                try { using (new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                catch (Exception) { result.FilesSkipped += files.Count; return; }
            }
            foreach (var f in files)
            {
                try
                {
                    long len = new FileInfo(f).Length;
                    File.Delete(f);
                    result.FilesDeleted++;
                    result.BytesFreed += len;
                }
                catch (Exception) { result.FilesSkipped++; }
            }
            if (dirToRemove != null)
            {
                try { Directory.Delete(dirToRemove, true); } catch (Exception) { }
            }
        }

        private static List<string> SafeFiles(string folder, SearchOption option)
        {
            try { return Directory.GetFiles(folder, "*", option).ToList(); }
            catch (Exception) { return new List<string>(); }
        }

        private static string[] SafeDirs(string folder)
        {
            try { return Directory.GetDirectories(folder); }
            catch (Exception) { return Array.Empty<string>(); }
        }
    }
}
