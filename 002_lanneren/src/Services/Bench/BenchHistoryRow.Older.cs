using System;

namespace lanneren.Services.Bench
{
    // One persisted stress-bench run. BenchVault keeps all rows in one encrypted
    // file; each row also names its own capture file inside the bench folder.
    public class BenchHistoryRow
    {
        /// <summary>
        /// Update and Remove match on Id, so every row sharing an Id is changed or removed
        /// together.
        /// </summary>
        public string Id { get; set; } = "";
        public string Test { get; set; } = "";
        /// <summary>
        /// Newest-first order and trimming both sort on this value.
        /// </summary>
        public DateTime AtUtc { get; set; }
        public double Seconds { get; set; }
        public bool Stable { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Jitter { get; set; }
        public string Flags { get; set; } = "";
        public string Path { get; set; } = "";       // capture file inside the bench folder
        public string Notes { get; set; } = "";
    }
}
