using Microsoft.Web.WebView2.Core;

namespace lanneren.Services;

// Rozszerzenia juz dodane do profilu przegladarki i dodawanie z pliku albo folderu.
internal static partial class OverlayWebExtensions
{
    /// <summary>An extension the browser profile has: its id and display name.</summary>
    internal sealed record Resolved(string Id, string Name);

    /// <summary>The saved extensions, not being removed, whose unpacked folder still holds a manifest.</summary>
    public static List<Resolved> Existing() => OverlayWebPrefs.Extensions()
        .Where(e => !e.Removing && ReadManifestFile(e.Folder) != null)
        .Select(e => new Resolved(e.Id, e.Name))
        .ToList();

    /// <summary>A .zip or .crx from disk; unpacked and described like a store package, without the store signature.</summary>
    public static Task<Prepared> PrepareFileAsync(CoreWebView2 core, string file) => PrepareLocalAsync(file);

    /// <summary>An unpacked extension folder from disk.</summary>
    public static Task<Prepared> PrepareFolderAsync(CoreWebView2 core, string folder) => PrepareLocalAsync(folder);
}
