using lanneren.Services.Logging;

namespace lanneren.Services.GConfig;

/// <summary>
/// Manages a single backup session that tracks all GConfig operations across the app.
/// Everything that backs up a GConfig file should wrap its work in a GConfigBackupContext.
/// </summary>
public sealed class GConfigBackupContext : IDisposable
{
    public GConfigBackupSession Session { get; }
    private bool _disposed;

    /// <summary>Active context for CDP/load-time backups so write-time does not create a second session and new files.</summary>
    public static GConfigBackupContext? CurrentForCdp { get; set; }

    public GConfigBackupContext(string source, string label)
    {
        Session = new GConfigBackupSession
        {
            Id = CreateSessionId(),
            CreatedUtc = DateTime.UtcNow.ToString("o"),
            Source = source,
            Label = label
        };

        DebugLogger.Log("GConfigBackupContext",
            $"Session started: source={source}, label={label}, sessionId={Session.Id}");
    }

    public void Dispose()
    {
        // Dispose only logs and does not save the catalog, so a caller must persist the session
        // before or after disposing.
        if (_disposed) return;
        _disposed = true;

        if (Session.Files.Count > 0)
        {
            DebugLogger.Log("GConfigBackupContext",
                $"Session ending: {Session.Files.Count} file(s) tracked.");
        }
        else
        {
            DebugLogger.Log("GConfigBackupContext", "Session ended with no files backed up.");
        }
    }

    internal static string CreateSessionId()
    {
        // Second resolution only: two contexts started in the same second share an id. UTC, in the
        // invariant culture the catalog parses it with.
        return DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
