namespace lanneren.Views;

/// <summary>
/// Obfuscator call-table proxy the overlay page calls after a tab switch; its target exists
/// nowhere in the sources. As with the other hidden proxies (see ApiCrypto.B64DecodeUtf8), it
/// stands as a neutral placeholder: the switch needs nothing prepared beyond what the page does.
/// </summary>
internal static class AutoShowPrevTab
{
    public static void PrepareSwitch() { }
}
