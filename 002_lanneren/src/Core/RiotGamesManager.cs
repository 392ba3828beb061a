using System.IO;

namespace lanneren.Core;

/// <summary>Tells which Riot game a path or launch command belongs to.</summary>
internal sealed class RiotGamesManager
{
    private static readonly (string Folder, string Product)[] Games =
    {
        ("League of Legends", "league_of_legends"),
        ("VALORANT", "valorant"),
        ("LoR", "bacon"),
    };

    /// <summary>
    /// The product name from the game's install folder, and the id from a "--launch-product=" argument;
    /// either is empty when not found.
    /// </summary>
    public (string gameName, string gameId) GetRiotGameIdAndNameFromPath(string path)
    {
        var text = path ?? string.Empty;
        string name = string.Empty;
        foreach (var (folder, product) in Games)
            if (text.Contains(Path.DirectorySeparatorChar + folder, StringComparison.OrdinalIgnoreCase)) { name = product; break; }

        string id = string.Empty;
        const string key = "--launch-product=";
        int at = text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
        {
            var rest = text[(at + key.Length)..].Trim('"');
            int end = rest.IndexOfAny(new[] { ' ', '"' });
            id = end < 0 ? rest : rest[..end];
        }
        return (name, id);
    }
}
