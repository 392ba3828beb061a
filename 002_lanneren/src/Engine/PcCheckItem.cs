/*
 * Plain data record for one PC check result: its status, title, detail text and what it helps
 * with.
 */
namespace lanneren.Engine
{
    public sealed class PcCheckItem
    {
        public PcCheckStatus Status { get; init; }
        public string Title { get; init; } = "";
        public string Detail { get; init; } = "";
        public string HelpsWith { get; init; } = "";
    }
}
