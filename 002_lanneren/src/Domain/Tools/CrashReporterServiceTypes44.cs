namespace lanneren.Domain.Tools;

/// <summary>
/// The crashes behind a range.
///
/// Failed means the log could not be read, which reads as a warning instead of
/// a quiet empty list.
/// </summary>
internal readonly record struct CrashLogBatch(IReadOnlyList<CrashHit> Hits, bool Failed, string Reason);

/// <summary>
/// A crash's folder, its extra key/value details and its Blue Screen facts.
/// </summary>
internal readonly record struct CrashInspect(
    string? Folder,
    IReadOnlyList<(string Key, string Value)> Extra,
    BluescreenFacts Facts)
{
    /// <summary>
    /// Folder and Facts are null here even though Facts is declared non-nullable, so callers must
    /// check before reading either.
    /// </summary>
    public static CrashInspect Empty =>
        new(null, Array.Empty<(string, string)>(), null!);
}
