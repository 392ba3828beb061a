using System;
using System.Linq;

namespace lanneren.Domain.Tools;

internal static partial class AppUninstallNames
{
    /// <summary>
    /// The words of an app or folder name that identify it: without bracketed parts, versions,
    /// punctuation and stop words, lower case ("Foo Editor (x64) 2.1" gives "foo editor").
    /// </summary>
    public static string Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var text = Versions.Replace(Parens.Replace(name, " "), " ");
        var words = NonWord.Split(text.ToLowerInvariant()).Where(w => w.Length > 1 && !StopWords.Contains(w));
        return string.Join(" ", words);
    }

    /// <summary>A publisher name that names no one vendor (e.g. "Microsoft Corporation", "Games").</summary>
    public static bool IsGenericPublisher(string? publisher)
        => string.IsNullOrWhiteSpace(publisher) || GenericPublishers.Contains(publisher.Trim()) || GenericPublishers.Contains(Clean(publisher));

    /// <summary>A folder name that belongs to Windows, drivers or shared runtimes and is never offered.</summary>
    public static bool IsProtectedName(string? folderName)
        => string.IsNullOrWhiteSpace(folderName) || Protected.Contains(folderName.Trim());
}
