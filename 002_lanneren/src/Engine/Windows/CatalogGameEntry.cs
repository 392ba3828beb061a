/*
 * Plain data record for one catalog game; every string defaults to empty instead of null.
 */
namespace lanneren.Engine.Windows;

public sealed class CatalogGameEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string Exe { get; set; } = string.Empty;
    public string Function { get; set; } = string.Empty;
    public string PathRequired { get; set; } = string.Empty;
    public string PathSteam { get; set; } = string.Empty;
    public string ConfigCounter { get; set; } = string.Empty;
    /// <summary>
    /// Name "Foo" with Exe "foo.exe" gives "Foo  ·  foo.exe"; a blank or whitespace Exe gives only
    /// Name.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Exe) ? Name : Name + "  ·  " + Exe;
}
