/*
 * Holds three flags and three strings, set only through object initializers.
 */
namespace lanneren.Domain.Tools;

internal sealed class BluescreenFacts
{
    public bool HasFile { get; init; }
    public bool Readable { get; init; }
    public bool DriverIsWindows { get; init; }
    /// <summary>
    /// The empty default keeps each unset string non-null.
    /// </summary>
    public string Driver { get; init; } = "";
    public string Code { get; init; } = "";
    public string Stop { get; init; } = "";
}
