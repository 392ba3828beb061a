namespace lanneren.Domain.Tools;

// Reads system crash dumps so we can explain what probably caused a bluescreen.

internal static partial class BluescreenReader
{
    private const int MaxHits = 40;
    private static readonly Dictionary<uint, string> Stops = new();

    /// Read the file's modified-time; false when the file is missing or unreadable.
    private static bool TryStamp(string path, out DateTime when)
    {
        // Assigned first because an out parameter must be set on every return, including the catch
        // path.
        when = DateTime.MinValue;
        // Any exception, such as denied access, is treated as unreadable and returns false.
        try { if (!File.Exists(path)) return false; when = File.GetLastWriteTime(path); return true; } catch { return false; }
    }
}
