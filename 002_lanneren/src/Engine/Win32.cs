using System.Globalization;

namespace lanneren.Engine;

/// <summary>Small text helpers the installers write into their marker files.</summary>
internal static class Win32
{
    /// <summary>A local time as "yyyy-MM-dd HH:mm:ss" (invariant).</summary>
    public static string Date(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
