using lanneren.Engine;

namespace lanneren.Core;

/// <summary>The apps page's instruction list source (the catalogue API's instruction lines per app).</summary>
public static class AppTweakCatalog
{
    /// <summary>The instruction lines of app <paramref name="id"/> in <paramref name="lang"/>. Blocks: run it off the UI thread.</summary>
    public static string[] LAT_LoadLines_Anticheat_Details(string id, string lang) =>
        string.IsNullOrWhiteSpace(id) ? System.Array.Empty<string>() : new Functions().GetAppInstructions(id, lang);
}
