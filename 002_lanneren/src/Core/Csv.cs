using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace lanneren.Core;

/// <summary>Appends one line (UTC time, then the fields) to a CSV log such as AppPaths.ErrorsCsv; a failed write is dropped.</summary>
internal static class Csv
{
    private static readonly object Gate = new();

    public static void Append(string path, params string[] fields)
    {
        try
        {
            string line = string.Join(",", new[] { DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }.Concat(fields)
                .Select(f => "\"" + (f ?? "").Replace("\"", "\"\"").Replace('\r', ' ').Replace('\n', ' ') + "\""));
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
