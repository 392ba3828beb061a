using System;
using System.Collections.Generic;

namespace lanneren.Services.Bench;

/// <summary>Install progress: bytes done of total, average rate, and the stage
/// ("download", "retry", "verify", "unpack", "files").</summary>
public sealed record BenchDownloadProgress(long Done, long Total, double BytesPerSecond, string Stage, int Streams = 1);
