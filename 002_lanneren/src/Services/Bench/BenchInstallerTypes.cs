using System;
using System.Collections.Generic;

namespace lanneren.Services.Bench;

/// <summary>manifest.json of one Bench add-on version: the zip to fetch, its size and SHA-256,
/// and the SHA-256 of every file the zip holds.</summary>
public sealed class BenchManifest
{
    public string Version { get; set; } = "";
    public string Suite { get; set; } = "";
    public int Proto { get; set; }
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Exe { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>One entry of versions.json: a version and the immutable URL of its manifest.</summary>
public sealed class BenchVersionRef
{
    public string Version { get; set; } = "";
    public string Suite { get; set; } = "";
    public string Manifest { get; set; } = "";
}

/// <summary>An installed version (installed.dat / versions.dat).</summary>
public sealed class BenchInstalled
{
    public string Version { get; set; } = "";
    public string Suite { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Exe { get; set; } = "";
    public DateTime InstalledUtc { get; set; }
    public long Bytes { get; set; }
    public bool Dev { get; set; }
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Install progress: bytes done of total, average rate, and the stage
/// ("download", "retry", "verify", "unpack", "files").</summary>
public sealed record BenchDownloadProgress(long Done, long Total, double BytesPerSecond, string Stage, int Streams = 1);
