/*
 * Holds a set of shared, writable static strings, one per named entry, which any code can read or
 * replace as NavIconData.Name.
 */
namespace lanneren.Core.Compat;

public static partial class NavIconData {
    /// <summary>
    /// None of these declarations has an initializer, so each field stays at its default of null
    /// unless other code assigns it; callers should allow for null.
    /// </summary>
    public static string Kokpit;
    public static string Tools;
    public static string Fps;
    public static string Benchmark;
    public static string Overlay;
    public static string Basic;
    public static string Pro;
    public static string Games;
    public static string Apps;
    public static string SystemWindows;
    public static string SystemChip;
    public static string Gpu;
    public static string Pc;
    public static string Monitor;
    public static string PcTower;
    public static string Phone;
    public static string Account;
    public static string Settings;
    public static string Requests;
    public static string About;
    public static string Friends;
    public static string Support;
}
