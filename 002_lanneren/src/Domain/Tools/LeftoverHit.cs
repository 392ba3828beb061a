using System;

namespace lanneren.Domain.Tools;

/// <summary>A leftover found after an uninstall. Path is a file or folder
/// for <see cref="LeftoverKind.File"/>/<see cref="LeftoverKind.Folder"/>;
/// a <see cref="LeftoverKind.Registry"/> hit is a hive plus a subkey.</summary>
public sealed class LeftoverHit {
    public LeftoverKind Kind { get; init; }
    public string Path { get; init; } = "";
    public string RegistryHive { get; init; } = "";
    public string RegistrySubKey { get; init; } = "";
    public string Title { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>Size in bytes; -1 when unknown.</summary>
    public long SizeBytes { get; set; } = -1;
    public bool TrustedInstall { get; init; }
    public DateTime? Modified { get; init; }
    public bool DefaultSelected { get; init; } = true;
    /// <summary>
    /// Registry hits are shown as the hive joined to the subkey with a backslash; all other hits
    /// show their path.
    /// </summary>
    public string Display => Kind == LeftoverKind.Registry ? RegistryHive + "\\" + RegistrySubKey : Path;
}
