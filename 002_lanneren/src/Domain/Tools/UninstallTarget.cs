using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace lanneren.Domain.Tools;

/// <summary>
/// One removable item: a registry-based program (has an UninstallString),
/// a Microsoft Store package, or a portable game folder.
/// </summary>
public sealed class UninstallTarget
{
    /// <summary>
    /// Never null by default, so display code can bind without null checks.
    /// </summary>
    public string DisplayName { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>"Programs" or "Games".</summary>
    public string Source { get; init; } = "";
    /// <summary>
    /// Set separately from Source, so nothing here keeps it in step with "Games".
    /// </summary>
    public bool IsGame { get; init; }
    /// <summary>Size in KB (0 = unknown).</summary>
    public long SizeKb { get; init; }
    /// <summary>
    /// Null when no install date is known, kept apart from a real date.
    /// </summary>
    public DateTime? InstallDate { get; init; }
    /// <summary>Folder the item is installed in.</summary>
    public string InstallFolder { get; init; } = "";
    /// <summary>Raw uninstall command (may be quoted) for the generic uninstaller.</summary>
    public string UninstallCommand { get; init; } = "";
    /// <summary>Registry hive ("HKLM"/"HKCU") the entry lives in.</summary>
    public string RegistryHive { get; init; } = "";
    /// <summary>Uninstall subkey name.</summary>
    public string RegistrySubKey { get; init; } = "";
    /// <summary>Non-empty for Store apps.</summary>
    public string PackageFullName { get; init; } = "";
    /// <summary>
    /// Treats a package name made only of whitespace as not a Store app, so such an entry falls
    /// back to the registry or game path.
    /// </summary>
    public bool IsStore => !string.IsNullOrWhiteSpace(PackageFullName);
    /// <summary>Path of the app icon for the UI.</summary>
    public string IconSource { get; init; } = "";

    /// <summary>Game .exe basenames (empty for programs).</summary>
    public IReadOnlyList<string> ExeNames { get; init; } = Array.Empty<string>();
}
