namespace lanneren.Services;

internal static partial class OverlayWebImport
{
    /// <summary>Brings a browser's bookmarks (bar and filed) and history over as asked; answers the
    /// counts taken and how many of its extensions could be added from the store.</summary>
    public static (int bookmarks, int pages, int extensions) Import(Source source, bool marks, bool history)
    {
        int bookmarks = 0, pages = 0;
        if (marks)
        {
            var (loose, filed) = Bookmarks(source);
            bookmarks = OverlayWebPrefs.ImportMarks(loose, filed);
        }
        if (history) pages = OverlayWebPrefs.ImportHistory(History(source));
        int extensions = source.Firefox ? 0 : Extensions(source).Count;
        return (bookmarks, pages, extensions);
    }
}
