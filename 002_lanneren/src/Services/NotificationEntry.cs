namespace lanneren.Services;

/// <summary>One entry of the friends notification feed (the bell): its id, kind ("status",
/// "staff_message", ...), the kind's parameters, whether it was read and when it was made.</summary>
internal sealed class NotificationEntry
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public Dictionary<string, string> Params { get; set; } = new();
    public bool Read { get; set; }
    /// <summary>The link the entry opens (a site path); null when it has none.</summary>
    public string? Href { get; set; }
    public DateTime CreatedUtc { get; set; }
}
