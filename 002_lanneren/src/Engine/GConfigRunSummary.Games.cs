using lanneren.Engine.Windows;

namespace lanneren.Engine;

public sealed partial class GConfigRunSummary
{
    /// <summary>Set when a backup went to another folder than the one asked for ("" when not).</summary>
    public string BackupProfileRedirectedFromBackupFolder { get; set; } = "";

    /// <summary>The backup slot asked for when the backup was redirected (0 when not).</summary>
    public int BackupProfileRedirectedFromBackupSlot { get; set; }

    /// <summary>
    /// For a FiveM run, names the profile after the game build folder FiveM keeps in its Citizen
    /// folder (e.g. "game_b3095"); nothing for other games, for "0" or a missing folder.
    /// </summary>
    public void TryStampFiveMProfileFromFolder(string citizenFolder, bool isFiveM, string action, string lang, OptimizeProgressLog progress)
    {
        if (!isFiveM || string.IsNullOrWhiteSpace(citizenFolder) || citizenFolder == "0" || !Directory.Exists(citizenFolder)) return;
        var build = Directory.GetDirectories(citizenFolder, "game_b*")
            .Select(Path.GetFileName)
            .OrderByDescending(n => n, StringComparer.Ordinal)
            .FirstOrDefault();
        if (string.IsNullOrEmpty(build)) return;
        ProfileName = "FiveM " + build;
        progress?.Log($"{action}: {ProfileName}");
    }
}
