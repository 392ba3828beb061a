using System;
using System.Diagnostics;
using System.IO;

namespace lanneren.Services;

/// <summary>
/// Empties one temp folder (the folder itself stays): files first, then the emptied
/// subfolders, deepest first. Files in use or protected are skipped; the run stops when its time
/// budget is spent. Every item tried is reported to the progress sink.
/// </summary>
public static class TempFolderCleaner
{
    public sealed class Snapshot
    {
        public int FilesAttempted { get; internal set; }
        public int DirsAttempted { get; internal set; }
    }

    public sealed class ProgressUpdate
    {
        public Snapshot Snapshot { get; init; } = new();
        public string CurrentPath { get; init; } = "";
        public bool WasDeleted { get; init; }
    }

    public sealed class Result
    {
        public bool FolderMissing { get; init; }
        public int FilesDeleted { get; internal set; }
        public int DirsDeleted { get; internal set; }
        public int FilesSkipped { get; internal set; }
        public int DirsSkipped { get; internal set; }
    }

    public static Result Clean(string folder, TimeSpan budget, IProgress<ProgressUpdate>? progress)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new Result { FolderMissing = true };

        var result = new Result();
        var counts = new Snapshot();
        var clock = Stopwatch.StartNew();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };

        void Report(string path, bool deleted) =>
            progress?.Report(new ProgressUpdate
            {
                Snapshot = new Snapshot { FilesAttempted = counts.FilesAttempted, DirsAttempted = counts.DirsAttempted },
                CurrentPath = path,
                WasDeleted = deleted,
            });

        foreach (var file in SafeEnumerate(() => Directory.EnumerateFiles(folder, "*", options)))
        {
            if (clock.Elapsed > budget) break;
            counts.FilesAttempted++;
            bool deleted;
            try
            {
                var attrs = File.GetAttributes(file);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
                File.Delete(file);
                deleted = !File.Exists(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                deleted = false;
            }
            if (deleted) result.FilesDeleted++; else result.FilesSkipped++;
            Report(file, deleted);
        }

        // Deepest folders first, so a parent is only tried once its children are gone.
        var dirs = new System.Collections.Generic.List<string>(SafeEnumerate(() => Directory.EnumerateDirectories(folder, "*", options)));
        dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
        foreach (var dir in dirs)
        {
            if (clock.Elapsed > budget) break;
            counts.DirsAttempted++;
            bool deleted;
            try
            {
                Directory.Delete(dir, recursive: false);
                deleted = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                deleted = false;
            }
            if (deleted) result.DirsDeleted++; else result.DirsSkipped++;
            Report(dir, deleted);
        }
        return result;
    }

    /// <summary>An enumeration that ends quietly where the folder tree cannot be read further.</summary>
    private static System.Collections.Generic.IEnumerable<string> SafeEnumerate(Func<System.Collections.Generic.IEnumerable<string>> source)
    {
        System.Collections.Generic.IEnumerator<string> e;
        try { e = source().GetEnumerator(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        using (e)
        {
            while (true)
            {
                string current;
                try
                {
                    if (!e.MoveNext()) yield break;
                    current = e.Current;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
                yield return current;
            }
        }
    }
}
