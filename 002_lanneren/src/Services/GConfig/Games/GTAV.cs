namespace lanneren.Services.GConfig.Games;

/// <summary>Where FiveM (the GTA V multiplayer client) keeps its files on this PC.</summary>
internal static class GTAV
{
    /// <summary>FiveM's app folder (%LocalAppData%\FiveM\FiveM.app); "" when FiveM is not installed.</summary>
    public static string FiveMRoot
    {
        get
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.app");
            return Directory.Exists(root) ? root : "";
        }
    }

    public static string FivemModsPath => FiveMRoot.Length == 0 ? "" : Path.Combine(FiveMRoot, "mods");

    /// <summary>The FiveM folder beside the GTA V install folder ("FiveM"), "" when there is none.</summary>
    public static string App_Locate(string gtaPath)
    {
        var cut = (gtaPath ?? "").LastIndexOf("GTA", StringComparison.OrdinalIgnoreCase);
        if (cut <= 0) return "";
        return Directory.Exists(Path.Combine(gtaPath.Substring(0, cut), "FiveM", "FiveM.app")) ? "FiveM" : "";
    }
}
