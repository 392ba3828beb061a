namespace lanneren.Services.Bench;

public sealed partial class BenchManifest
{
    /// <summary>The server has switched this Bench version off ("disabled": true in manifest.json); the page offers no install or run.</summary>
    public bool Disabled { get; set; }
}
