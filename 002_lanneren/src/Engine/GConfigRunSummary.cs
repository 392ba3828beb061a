using System.Text;

namespace lanneren.Engine;

/// <summary>
/// What one game-config run did (optimize, backup or restore of a game's config files): counts,
/// the files it wrote and the problems to tell the user about.
/// </summary>
public sealed partial class GConfigRunSummary
{
    private readonly List<string> _copiedFiles = new();
    private readonly List<string> _issues = new();

    public string GameId { get; set; } = "";
    public string TrueGameId { get; set; }
    public string Action { get; set; } = "";
    public string GameOrApp { get; set; } = "";
    public string ProfileName { get; set; } = "";
    public int ChangeCount { get; set; }
    public int RestoredCount { get; set; }
    public bool NoInternetForBackup { get; set; }
    public bool Canceled { get; set; }

    public IReadOnlyList<string> CopiedFiles => _copiedFiles;
    public IReadOnlyList<string> Issues => _issues;

    /// <summary>Problems to show: a noted issue, or a backup that could not reach the server.</summary>
    public bool HasIssues => _issues.Count > 0 || NoInternetForBackup;

    public void AddCopiedFile(string path)
    {
        if (!string.IsNullOrWhiteSpace(path) && !_copiedFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
            _copiedFiles.Add(path);
    }

    /// <summary>Notes an issue; "{0}" in the text takes <paramref name="detail"/>.</summary>
    public void Add(string text, string detail = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        _issues.Add(detail == null ? text : text.Replace("{0}", detail));
    }

    public string Format(bool pl)
    {
        var sb = new StringBuilder();
        foreach (var issue in _issues)
            sb.AppendLine("• " + issue);
        if (NoInternetForBackup)
            sb.AppendLine(pl ? "• Brak internetu: kopii configu nie wysłano na serwer." : "• No internet: the config backup was not sent to the server.");
        if (ChangeCount > 0)
            sb.AppendLine(pl ? $"Zmienione pliki: {ChangeCount}" : $"Files changed: {ChangeCount}");
        if (RestoredCount > 0)
            sb.AppendLine(pl ? $"Przywrócone pliki: {RestoredCount}" : $"Files restored: {RestoredCount}");
        return sb.ToString().TrimEnd();
    }
}
