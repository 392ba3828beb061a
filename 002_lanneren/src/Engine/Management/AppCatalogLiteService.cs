/*
 * Hold data for a lite catalog of installed applications: each entry is a set of settable string
 * properties, and a cache load result pairs an array of entries with a UTC timestamp.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Win32;
using lanneren.Core;

namespace lanneren.Engine.Management;

/// <summary>
/// One installed application in the lite application catalog.
/// </summary>
public sealed partial class AppCatalogLiteEntry
{
    public string Name { get; set; }
    public string Id { get; set; }
    public string RegistryTier { get; set; }
    public string Registry { get; set; }
    public string RegistryKeyPath { get; set; }
    public string SubKeyName { get; set; }
    public string Source { get; set; }
    public string Origin { get; set; }
}

public sealed partial class AppCatalogLiteCacheLoadResult
{
    public AppCatalogLiteEntry[] Apps { get; set; } = Array.Empty<AppCatalogLiteEntry>();
    public DateTime CachedAtUtc { get; set; }

    /// <summary>
    /// False for both a null and an empty Apps, since the public setter can still assign null over
    /// the empty default.
    /// </summary>
    public bool HasApps => Apps != null && Apps.Length > 0;
}
