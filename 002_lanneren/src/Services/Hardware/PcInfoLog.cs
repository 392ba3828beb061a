namespace lanneren.Services.Hardware;

/// <summary>In-memory log of the PC info page (sensors, specs, devices, drivers): what failed or was skipped while reading.</summary>
internal static class PcInfoLog
{
    internal sealed record Entry(DateTime Time, string Area, string Message, bool IsError);

    private const int Max = 500;
    private static readonly List<Entry> Entries = new();

    public static void Add(string area, string message, bool isError = false)
    {
        lock (Entries)
        {
            Entries.Add(new Entry(DateTime.Now, area, message, isError));
            if (Entries.Count > Max) Entries.RemoveAt(0);
        }
    }

    public static List<Entry> Snapshot() { lock (Entries) return new List<Entry>(Entries); }

    public static void Clear() { lock (Entries) Entries.Clear(); }
}
