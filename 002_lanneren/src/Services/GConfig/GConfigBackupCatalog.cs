/*
 * Keeps a JSON catalog of backup sessions for one game or app, stored under the entity's backup
 * directory and read and written with one shared set of serializer options. RegisterBackupFiles
 * loads the catalog or starts an empty one, puts the given files into a new session from a
 * GConfigBackupContext, appends it and saves the whole document back. SessionProfile reads the
 * same catalog to find a session's backup profile. Backup file names end in a 19-character
 * timestamp, which TryParseBackupTimestamp reads and ScanLegacySessions uses to group files that
 * have no catalog entry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lanneren.Services.GConfig;

/// <summary>
/// Reads and writes the transaction catalog for GConfig-generated backups.
/// Each entry in Sessions is one backup transaction.
/// </summary>
public static partial class GConfigBackupCatalog
{
    /// <summary>
    /// Camel-case names and omitted nulls apply to both reading and writing, so the stored file and
    /// the model classes must agree on them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Parses timestamp from backup filename ending: _yyyy-MM-dd_HH-mm-ss</summary>
    public static bool TryParseBackupTimestamp(string filePath, out DateTime timestamp)
    {
        timestamp = DateTime.MinValue;
        var name = Path.GetFileName(filePath);
        // A name shorter than 19 characters cannot hold the timestamp suffix, and name[^19..]
        // would throw on it.
        if (string.IsNullOrEmpty(name) || name.Length < 19)
            return false;
        var tail = name[^19..];
        // Exact parse in the invariant culture; with no style flag the result has an unspecified
        // kind.
        return DateTime.TryParseExact(tail, "yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out timestamp);
    }

    private static bool TryParseSessionId(string sessionId, out DateTime timestamp)
    {
        return DateTime.TryParseExact(sessionId, "yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out timestamp);
    }

    /// <summary>Builds sessions from backup files that have no catalog entry, grouped by the timestamp in their names.</summary>
    private static IEnumerable<GConfigBackupSession> ScanLegacySessions(string entityBackupDir)
    {
        if (!Directory.Exists(entityBackupDir))
            yield break;

        var bySession = new Dictionary<string, Dictionary<string, GConfigBackupFileEntry>>(StringComparer.Ordinal);
        // The "*_*" pattern only keeps names containing an underscore; the real filter is the
        // timestamp parse below.
        foreach (var file in Directory.GetFiles(entityBackupDir, "*_*", SearchOption.TopDirectoryOnly))
        {
            if (!TryParseBackupTimestamp(file, out var timestamp))
                continue;
            var sessionId = timestamp.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
            var fileName = Path.GetFileName(file);
            // Drops the stamp and the one separator character before it: "prefs.ini" plus "_" plus
            // a stamp is 29 characters, and Substring(0, 9) leaves "prefs.ini". Names of 19 or 20
            // characters give an empty name and are skipped.
            var configName = fileName.Length > 19 ? fileName.Substring(0, fileName.Length - 20) : string.Empty;
            if (string.IsNullOrWhiteSpace(configName))
                continue;
            if (!bySession.TryGetValue(sessionId, out var files))
            {
                // Keys ignore case, so two files whose names differ only in case within the same
                // second collapse to whichever is listed last.
                files = new Dictionary<string, GConfigBackupFileEntry>(StringComparer.OrdinalIgnoreCase);
                bySession[sessionId] = files;
            }
            files[configName] = new GConfigBackupFileEntry { ConfigName = configName, BackupFileName = fileName };
        }

        foreach (var pair in bySession)
        {
            yield return new GConfigBackupSession
            {
                Id = pair.Key,
                CreatedUtc = TryParseSessionId(pair.Key, out var created)
                    ? created.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                    : "",
                Source = "legacy",
                Label = DefaultLabel("legacy"),
                Files = pair.Value.Values.ToList()
            };
        }
    }

    public static GConfigBackupCatalogDoc? TryLoad(string entityBackupDir, string gameOrApp, string gameId)
    {
        try
        {
            var path = GetCatalogPath(entityBackupDir, gameOrApp, gameId);
            if (!File.Exists(path))
                return null;
            var json = File.ReadAllText(path);
            // A file holding the JSON literal null also yields null here.
            return JsonSerializer.Deserialize<GConfigBackupCatalogDoc>(json, JsonOptions);
        }
        catch
        {
            // Any read or parse failure is treated like a missing catalog, so a corrupt file makes
            // LoadOrCreate start a fresh document, which a later Save writes over it.
            return null;
        }
    }

    public static GConfigBackupCatalogDoc LoadOrCreate(string entityBackupDir, string gameOrApp, string gameId, string displayName)
    {
        var doc = TryLoad(entityBackupDir, gameOrApp, gameId);
        if (doc != null)
        {
            // Only a blank stored name is replaced; an existing one wins over the caller's.
            if (string.IsNullOrWhiteSpace(doc.DisplayName))
                doc.DisplayName = displayName;
            return doc;
        }

        // The new document is not written here; it reaches disk only when Save is called.
        return new GConfigBackupCatalogDoc
        {
            GameOrApp = gameOrApp,
            GameId = gameId,
            DisplayName = displayName,
            Sessions = new List<GConfigBackupSession>()
        };
    }

    /// <summary>
    /// Lists one run's backup copies in the entity's catalog as a new session (the restore prompt
    /// shows it): each copy under its file name, and the backup profile they went to. Gives the session.
    /// </summary>
    public static GConfigBackupSession RegisterBackupFiles(string entityBackupDir, string gameOrApp, string gameId, string displayName, IEnumerable<string> backupFiles, int profile = 0)
    {
        var catalog = LoadOrCreate(entityBackupDir, gameOrApp, gameId, displayName);
        // The context only supplies a fresh session and logs; disposing it at method end does not
        // touch the catalog.
        using var ctx = new GConfigBackupContext("backup", DefaultLabel(""));
        ctx.Session.Profile = profile;
        foreach (var file in backupFiles)
            ctx.Session.Files.Add(new GConfigBackupFileEntry { ConfigName = Path.GetFileName(file), BackupFileName = Path.GetFileName(file) });
        catalog.Sessions.Add(ctx.Session);
        // Rewrites the whole catalog file with the appended session included.
        Save(entityBackupDir, catalog);
        return ctx.Session;
    }

    /// <summary>The backup profile of session <paramref name="sessionId"/> (the newest session's when none is named); null when it has none.</summary>
    public static int? SessionProfile(string entityBackupDir, string gameOrApp, string gameId, string sessionId)
    {
        // A blank id matches every session; ids are zero-padded year-first stamps, so descending
        // ordinal order puts the newest first.
        var session = (TryLoad(entityBackupDir, gameOrApp, gameId)?.Sessions ?? new List<GConfigBackupSession>())
            .Where(s => string.IsNullOrWhiteSpace(sessionId) || s.Id == sessionId)
            .OrderByDescending(s => s.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        // A profile of zero or less is reported as none, the same as a missing session.
        return session?.Profile > 0 ? session.Profile : null;
    }

    public static void Save(string entityBackupDir, GConfigBackupCatalogDoc catalog)
    {
        // Creates the directory first so the write does not fail on a first backup.
        Directory.CreateDirectory(entityBackupDir);
        var path = GetCatalogPath(entityBackupDir, catalog.GameOrApp, catalog.GameId);
        File.WriteAllText(path, JsonSerializer.Serialize(catalog, JsonOptions));
    }
}
