namespace lanneren.Services;

/// <summary>The hero banner code's names for the card's own fields.</summary>
public sealed partial class GameCardItem
{
    /// <summary>The small cover: the card image.</summary>
    public string CoverLowUrl => ImagePath;

    /// <summary>The large cover: the banner.</summary>
    public string CoverHighUrl => BannerPath;

    public string GameId => Id;

    /// <summary>Where the game is installed (the installed-games scan keeps it in Date).</summary>
    public string InstallPath => Date;
}

public sealed partial class GameCardItem
{
    /// <summary>The card's action flags (the config run checks e.g. "WithFilesToCopy"): the catalog's token list.</summary>
    public string Buttons => Functions;
}
