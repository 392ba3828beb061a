using lanneren.Services;

namespace lanneren.Optimizations;

/// <summary>Names of the app's own ETW trace sessions (FPS capture) that a Pro switch removes when they are left over.</summary>
internal static class EtwSessionNames
{
    public static readonly IReadOnlyList<string> Remove = new[] { FpsEtwPresentSource.SessionName, "SW-PresentMon" };
}
