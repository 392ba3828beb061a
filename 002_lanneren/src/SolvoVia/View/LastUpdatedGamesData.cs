/*
 * Carries a game's launch details with its version, last-updated text, status, and installed and
 * optimized flags, as plain settable properties usable wherever IGameLaunchInfo is expected.
 */
using lanneren.Core;
using lanneren.Services;

namespace lanneren.SolvoVia.View;

public class LastUpdatedGamesData : IGameLaunchInfo
{
    public string Name { get; set; }
    public string AppId { get; set; }
    public string Platform { get; set; }
    public string InstallPath { get; set; }
    public string ExecutablePath { get; set; }
    public string IconPath { get; set; }
    public string CoverImageUrl { get; set; }
    public string LaunchArguments { get; set; }
    public string Version { get; set; }
    public string LastUpdated { get; set; }
    public string Status { get; set; }
    public bool IsInstalled { get; set; }
    public bool IsOptimized { get; set; }
}
