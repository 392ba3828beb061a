using System;
using System.Collections.Generic;
using lanneren.Domain.Tools;

namespace lanneren.Engine.Windows;

/// <summary>
/// The disk analyzer's file operations on a list of paths, one result per path in the same order
/// (true when that path was recycled, deleted or moved).
/// </summary>
internal static class DiskFileOps
{
    public static List<bool> Recycle(IntPtr owner, List<string> paths) => Each(paths, p => DiskUsageScanner.MoveToRecycleBin(p, owner));

    public static List<bool> Delete(IntPtr owner, List<string> paths) => Each(paths, p => DiskUsageScanner.DeletePermanently(p, owner));

    public static List<bool> Move(IntPtr owner, List<string> paths, string targetFolder) => Each(paths, p => DiskUsageScanner.MoveTo(p, targetFolder, owner));

    private static List<bool> Each(List<string> paths, Func<string, bool> op)
    {
        var done = new List<bool>(paths.Count);
        foreach (var p in paths)
        {
            try { done.Add(op(p)); }
            catch { done.Add(false); }
        }
        return done;
    }
}
