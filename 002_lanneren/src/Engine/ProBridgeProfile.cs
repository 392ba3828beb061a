namespace lanneren.Engine;

/// <summary>Limits the PRO wizard keeps a prepared profile within.</summary>
internal static class ProBridgeProfile
{
    /// <summary>Longest start delay (ms) a prepared profile keeps; the PRO page's own default is 500.</summary>
    public const int CapDelayMs = 2000;
}
