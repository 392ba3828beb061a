/*
 * Clears GPU and DirectX shader cache folders under the user's local application data, choosing
 * which folders to visit from the flags in the target mask. CleanSessionCaches builds a list of
 * roots and visits them in order. It passes each existing root to one of two cleaning routines,
 * picked by the root's mode, and those routines add their counts to a shared CleanResult. The
 * progress and log callbacks are optional and are invoked as each root is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lanneren.Engine.Management
{
    public static partial class ShaderCacheCleaner
    {
        /// <summary>
        /// Each value is a distinct bit, so callers can combine vendors with |, and All is the
        /// union of the five.
        /// </summary>
        [Flags]
        public enum ShaderCacheTarget
        {
            None = 0,
            DirectX = 1,
            Nvidia = 2,
            Amd = 4,
            Intel = 8,
            Vulkan = 16,
            All = DirectX | Nvidia | Amd | Intel | Vulkan
        }

        /// <summary>
        /// Holds totals accumulated across every root in one call; the cleaning routines increment
        /// the file and byte counts.
        /// </summary>
        public sealed class CleanResult
        {
            public int FoldersProcessed { get; set; }
            public int FoldersMissing { get; set; }
            public int FilesDeleted { get; set; }
            public int FilesSkipped { get; set; }
            public long BytesFreed { get; set; }
        }

        /// <summary>
        /// Picks the cleaning routine for a root: D3DSCache uses AtomicSubfolders, and every other
        /// root uses PairedByStem.
        /// </summary>
        private enum RootMode { PairedByStem, AtomicSubfolders }

        public enum LogKind
        {
            Info,
            Ok,
            Skip,
            Warn
        }

        public static CleanResult CleanSessionCaches(
            Action<int, string>? progress = null,
            Action<string, LogKind>? log = null,
            ShaderCacheTarget targets = ShaderCacheTarget.All)
        {
            var result = new CleanResult();
            // Only an exact None mask returns early; any other value, including a mix of bits,
            // goes on to build the root list.
            if (targets == ShaderCacheTarget.None)
            {
                // Nothing selected: clear nothing, return instantly.
                progress?.Invoke(100, "done");
                return result;
            }
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roots = new List<(string Name, string Folder, RootMode Mode)>(8);
            if ((targets & ShaderCacheTarget.DirectX) != 0)
                roots.Add(("D3DSCache", Path.Combine(local, "D3DSCache"), RootMode.AtomicSubfolders));
            if ((targets & ShaderCacheTarget.Nvidia) != 0)
            {
                roots.Add(("NVIDIA DXCache", Path.Combine(local, "NVIDIA", "DXCache"), RootMode.PairedByStem));
                roots.Add(("NVIDIA GLCache", Path.Combine(local, "NVIDIA", "GLCache"), RootMode.PairedByStem));
                roots.Add(("NVIDIA NV_Cache", Path.Combine(local, "NVIDIA Corporation", "NV_Cache"), RootMode.PairedByStem));
            }
            if ((targets & ShaderCacheTarget.Amd) != 0)
            {
                roots.Add(("AMD DxCache", Path.Combine(local, "AMD", "DxCache"), RootMode.PairedByStem));
                roots.Add(("AMD DxcCache", Path.Combine(local, "AMD", "DxcCache"), RootMode.PairedByStem));
            }
            if ((targets & ShaderCacheTarget.Intel) != 0)
                roots.Add(("Intel ShaderCache", Path.Combine(local, "Intel", "ShaderCache"), RootMode.PairedByStem));
            if ((targets & ShaderCacheTarget.Vulkan) != 0)
                roots.Add(("Vulkan PipelineCache", Path.Combine(local, "Khronos", "Vulkan", "PipelineCache"), RootMode.PairedByStem));

            for (int i = 0; i < roots.Count; i++)
            {
                var (name, folder, mode) = roots[i];
                // Reports the share of roots already started, capped at 99 so that 100 is sent
                // only with "done"; with 8 roots, root 3 reports (int)(3 * 12.5) = 37.
                progress?.Invoke(Math.Min(99, (int)(i * (100.0 / roots.Count))), name);
                if (!Directory.Exists(folder))
                {
                    result.FoldersMissing++;
                    log?.Invoke(name + " - skip (missing)", LogKind.Skip);
                    continue;
                }
                result.FoldersProcessed++;
                log?.Invoke(name + " - " + folder, LogKind.Info);
                // Takes a snapshot of the running totals so this root's own deltas can be logged,
                // because result keeps accumulating across roots.
                int del0 = result.FilesDeleted, skip0 = result.FilesSkipped;
                if (mode == RootMode.AtomicSubfolders)
                    CleanAtomicSubfolders(folder, result);
                else
                    CleanPairedRoot(folder, result);
                int dDel = result.FilesDeleted - del0, dSkip = result.FilesSkipped - skip0;
                // The line is logged as Ok only when at least one file was deleted from this root,
                // and as Info otherwise.
                log?.Invoke(name + " - deleted " + dDel + ", skipped " + dSkip, dDel > 0 ? LogKind.Ok : LogKind.Info);
                if (dSkip > 0)
                    log?.Invoke(name + " - " + dSkip + " in use (whole cache entries kept intact)", LogKind.Warn);
            }
            progress?.Invoke(100, "done");
            return result;
        }
    }
}
