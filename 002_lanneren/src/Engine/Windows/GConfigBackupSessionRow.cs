/*
 * Pairs a backup session with the title and subtitle text shown for it.
 */
using lanneren.Services.GConfig;

namespace lanneren.Engine.Windows;

public sealed class GConfigBackupSessionRow
{
    public GConfigBackupSession Session { get; init; } = new();
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
}
