// Manifest and install records of the Bench add-on; the callers (BenchInstaller, BenchmarkView) name them in lanneren.Services.Bench.
using System;
using System.Collections.Generic;

namespace lanneren.Services.Bench;

/// <summary>
/// manifest.json of a Bench add-on version: the zip to fetch, its size and SHA-256, the program
/// inside it, every file with its SHA-256, and the versions that can be installed.
/// </summary>
public sealed partial class BenchManifest
{
    public int Proto { get; set; }
    public string Version { get; set; } = "";
    public string Suite { get; set; } = "";
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public long Unpacked { get; set; }
    public string Sha256 { get; set; } = "";
    public string Exe { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string NotesPl { get; set; } = "";
    public string NotesEn { get; set; } = "";
    public List<BenchVersionRef> Versions { get; set; } = new();
}

/// <summary>A version listed in the manifest, with the URL of its own manifest.</summary>
public sealed class BenchVersionRef
{
    public string Version { get; set; } = "";
    public string Suite { get; set; } = "";
    public string Manifest { get; set; } = "";
}

/// <summary>
/// An installed Bench version: its folder, program, size, install time and the file hashes it
/// was installed with. Dev marks a developer copy that skips the checks.
/// </summary>
public sealed class BenchInstalled
{
    public string Version { get; set; } = "";
    public string Suite { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Exe { get; set; } = "";
    public DateTime InstalledUtc { get; set; }
    public long Bytes { get; set; }
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Dev { get; set; }
}
