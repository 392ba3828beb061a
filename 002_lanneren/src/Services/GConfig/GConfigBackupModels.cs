using System.Globalization;

namespace lanneren.Services.GConfig;

/// <summary>One backed-up config file of a session: the config's name and the backup file beside it.</summary>
public sealed class GConfigBackupFileEntry
{
    public string ConfigName { get; set; } = "";
    public string BackupFileName { get; set; } = "";
}

/// <summary>One backup transaction: every file one run backed up, under one id (yyyy-MM-dd_HH-mm-ss, UTC).</summary>
public sealed class GConfigBackupSession
{
    public string Id { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
    public string Source { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>The backup profile (numbered folder in the entity's backup folder) the copies went to; 0 when not known.</summary>
    public int Profile { get; set; }
    public List<GConfigBackupFileEntry> Files { get; set; } = new();
}

/// <summary>The catalog file of one game or app: its backup sessions.</summary>
public sealed class GConfigBackupCatalogDoc
{
    public string GameOrApp { get; set; } = "";
    public string GameId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<GConfigBackupSession> Sessions { get; set; } = new();
}

public static partial class GConfigBackupCatalog
{
    /// <summary>The catalog of one entity: "&lt;game|app&gt;_&lt;id&gt;.gconfig-catalog.json" in its backup folder.</summary>
    public static string GetCatalogPath(string entityBackupDir, string gameOrApp, string gameId)
    {
        string name = $"{gameOrApp}_{gameId}";
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return Path.Combine(entityBackupDir, name + ".gconfig-catalog.json");
    }

    public static string DefaultLabel(string source) => source switch
    {
        "legacy" => "Older backup",
        "restore" => "Before restore",
        "" or null => "Backup",
        _ => "Backup (" + source + ")"
    };

    /// <summary>"yyyy-MM-dd HH:mm" local time of a session id; "" when the id is not one.</summary>
    public static string FormatSessionTitle(string sessionId, bool pl)
    {
        if (!TryParseSessionId((sessionId ?? "").Trim(), out var utc))
            return "";
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return local.ToString(pl ? "dd.MM.yyyy HH:mm" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
