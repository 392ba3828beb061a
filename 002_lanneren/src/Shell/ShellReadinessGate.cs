using lanneren.Core;

namespace lanneren.Shell;

/// <summary>
/// Hears when the shell has switched to a new nav section (queued after the switch has run), so
/// the startup trace shows when each section went live.
/// </summary>
internal static class ShellReadinessGate
{
    /// <summary>section is the nav name, or null for "the section the shell shows now".</summary>
    public static void OnNavSectionChanged(string? section)
    {
        section ??= App.ResolveMainWindow()?.AppShell?.McpCurrentPage() ?? "?";
        CrashProbe.Line("nav section live: " + section);
    }
}
