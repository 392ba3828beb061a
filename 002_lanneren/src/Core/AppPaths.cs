using System.IO;

namespace lanneren.Core;

/// <summary>Folders the app keeps its own files in (under the user's local application data).</summary>
internal static class AppPaths
{
    /// <summary>%LOCALAPPDATA%\LanneRen</summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanneRen");

    /// <summary>Settings, caches and logs.</summary>
    public static string Data => Path.Combine(Root, "data");

    /// <summary>Optimize PRO files (process icons, lists).</summary>
    public static string Pro => Path.Combine(Root, "pro");

    /// <summary>Scratch files; may be emptied between runs.</summary>
    public static string Temp => Path.Combine(Path.GetTempPath(), "LanneRen");

    /// <summary>Error rows that remote sessions append.</summary>
    public static string ErrorsCsv => Path.Combine(Data, "errors.csv");

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Pro);
        Directory.CreateDirectory(Temp);
    }
}
