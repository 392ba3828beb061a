using System.Collections.Generic;

namespace lanneren.Core
{
    /// <summary>The RAM details window's content: titled sections of label/value rows, a note, and
    /// the same as plain text for the clipboard.</summary>
    internal sealed class RamDetailsDump
    {
        public IReadOnlyList<RamDetailSection> Sections { get; set; } = new List<RamDetailSection>();
        public string Note { get; set; } = "";
        public string CopyText { get; set; } = "";
    }

    internal sealed class RamDetailSection
    {
        public string Title { get; set; } = "";
        public List<RamDetailRow> Rows { get; set; } = new();
    }

    internal sealed class RamDetailRow
    {
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
    }
}
