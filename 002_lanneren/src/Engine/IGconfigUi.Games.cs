using lanneren.Engine.Windows;

namespace lanneren.Engine;

/// <summary>The backup-slot, restore-compare and status steps of the game config run.</summary>
public partial interface IGconfigUi
{
    /// <summary>
    /// The backup profile number for <paramref name="slotLabel"/> in <paramref name="backupFolder"/>:
    /// the first number from <paramref name="startNr"/> whose profile is free or already this label's.
    /// </summary>
    Task<int> EnsureUniqueBackupProfileAsync(OptimizeProgressLog progress, string lang, string backupFolder, int startNr,
        string slotLabel, string context, string version);

    /// <summary>
    /// Puts the compared copies in <paramref name="comparePath"/> back where a target lacks them:
    /// the named (file, target) pairs, or every file of the folder into <paramref name="enumeratePath"/>.
    /// True when a file was put back.
    /// </summary>
    Task<bool> TryRestoreCurrentFilesAsync(OptimizeProgressLog progress, string lang, string comparePath,
        IEnumerable<(string FileName, string TargetPath)> files = null, string enumeratePath = null);

    void SetMainStatus(string status);

    void ShowError(string title, string text);
}

public sealed partial class OptimizeMessageGconfigUi
{
    private const string ProfileMarker = "profile_{0}.txt";

    public Task<int> EnsureUniqueBackupProfileAsync(OptimizeProgressLog progress, string lang, string backupFolder, int startNr,
        string slotLabel, string context, string version)
    {
        int nr = Math.Max(1, startNr);
        if (string.IsNullOrWhiteSpace(backupFolder)) return Task.FromResult(nr);
        Directory.CreateDirectory(backupFolder);
        var label = slotLabel ?? "";
        while (true)
        {
            var marker = Path.Combine(backupFolder, string.Format(ProfileMarker, nr));
            if (!File.Exists(marker))
            {
                File.WriteAllLines(marker, new[] { label, context ?? "", version ?? "" });
                break;
            }
            var lines = File.ReadAllLines(marker);
            if (lines.Length > 0 && lines[0] == label) break;
            nr++;
        }
        progress?.Log($"Backup profile {nr}: {label}");
        return Task.FromResult(nr);
    }

    public Task<bool> TryRestoreCurrentFilesAsync(OptimizeProgressLog progress, string lang, string comparePath,
        IEnumerable<(string FileName, string TargetPath)> files = null, string enumeratePath = null)
    {
        bool restored = false;
        if (string.IsNullOrWhiteSpace(comparePath) || !Directory.Exists(comparePath)) return Task.FromResult(false);
        var pairs = files?.ToList() ?? new List<(string FileName, string TargetPath)>();
        if (!string.IsNullOrWhiteSpace(enumeratePath))
            foreach (var file in Directory.GetFiles(comparePath))
                pairs.Add((Path.GetFileName(file), Path.Combine(enumeratePath, Path.GetFileName(file))));
        foreach (var (name, target) in pairs)
        {
            var source = Path.Combine(comparePath, name ?? "");
            if (string.IsNullOrWhiteSpace(target) || File.Exists(target) || !File.Exists(source)) continue;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target);
                progress?.Log($"{Strings.Text_Restoring} {target}");
                restored = true;
            }
            catch (Exception ex) { progress?.Log(ex.Message); }
        }
        return Task.FromResult(restored);
    }

    public void SetMainStatus(string status) => App.SetStatus(status ?? "");

    public void ShowError(string title, string text) => Alert(text, text);
}
