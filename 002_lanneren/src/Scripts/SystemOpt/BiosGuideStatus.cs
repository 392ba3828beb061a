namespace lanneren.Scripts.SystemOpt;

/// <summary>How a BIOS guide row stands: set as advised (Green), worth a look (Yellow), against the
/// advice (Red), or not readable from Windows (Unread).</summary>
public enum BiosGuideStatus
{
    Unread,
    Green,
    Yellow,
    Red
}
