namespace lanneren.Engine;

/// <summary>The BASIC service groups: group key and the Win32 services it stops.</summary>
internal static partial class BasicOptiCatalog
{
    private static readonly (string Key, string[] Services)[] Catalog =
    {
        ("telemetry", new[] { "DiagTrack", "dmwappushservice", "diagnosticshub.standardcollector.service", "WerSvc", "PcaSvc" }),
        ("location", new[] { "lfsvc", "MapsBroker", "RetailDemo", "WalletService" }),
        ("remote", new[] { "RemoteRegistry", "RemoteAccess", "gupdate", "gupdatem", "GoogleChromeElevationService", "edgeupdate", "edgeupdatem", "MicrosoftEdgeElevationService" }),
        ("network", new[] { "iphlpsvc", "SharedAccess", "lmhosts", "NetTcpPortSharing", "WMPNetworkSvc" }),
        ("search", new[] { "WSearch" }),
        ("xbox", new[] { "XblAuthManager", "XblGameSave", "XboxGipSvc", "XboxNetApiSvc" }),
    };

    /// <summary>Every group: (key, its services without the never-touch ones).</summary>
    internal static List<(string, IReadOnlyList<string>)> Tasks() =>
        Catalog.Select(g => (g.Key, FilterSafeWin32(g.Services))).ToList();

    /// <summary>The services of one group (key case ignored); an unknown key gives none.</summary>
    internal static IReadOnlyList<string> Group(string key)
    {
        foreach (var g in Catalog)
            if (string.Equals(g.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase))
                return FilterSafeWin32(g.Services);
        return Array.Empty<string>();
    }
}
