namespace lanneren.Services;

/// <summary>One row of the header search: a page, an option or a catalog game/app.</summary>
public sealed class HeaderSearchHit
{
    public string Title { get; set; } = "";
    public string Group { get; set; } = "";
    public string NavName { get; set; } = "";
    public string? Highlight { get; set; }
    public string Icon { get; set; } = "";
    public bool IsPro { get; set; }
    public string Keywords { get; set; } = "";
    /// <summary>"nav", "opti", "game" or "app"; left null by plain page entries.</summary>
    public string? Kind { get; set; }
    public string? CatalogId { get; set; }
    public string? Exe { get; set; }
    public string? ImagePath { get; set; }
}
