using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lanneren.Services.Bench;

public static partial class BenchInstaller
{
    /// <summary>Files the Bench writes itself while it runs (logs, results, its cache); they may sit
    /// beside the manifest files. Code files never count as runtime data.</summary>
    private static bool IsRuntimeData(string rel)
    {
        string ext = Path.GetExtension(rel);
        if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)) return false;
        return rel.StartsWith("logs/", StringComparison.OrdinalIgnoreCase)
            || rel.StartsWith("results/", StringComparison.OrdinalIgnoreCase)
            || rel.StartsWith("cache/", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".log", StringComparison.OrdinalIgnoreCase);
    }

    /// <returns>The first of the two own binaries (exe and its dll) that the manifest lists and that
    /// does not carry our signature, or null when both do.</returns>
    private static string VerifySignatures(string dir, IEnumerable<string> files, string exe)
    {
        var listed = new HashSet<string>(files.Select(Norm), StringComparer.OrdinalIgnoreCase);
        foreach (string rel in OwnFiles(exe))
        {
            if (!listed.Contains(Norm(rel))) continue;
            string path = Path.Combine(dir, rel);
            if (!File.Exists(path) || !lanneren.Engine.SignatureChecker.IsOurSignedFile(path)) return rel;
        }
        return null;
    }
}
