using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    /// <summary>The lite game catalogue the API sends: a JSON array of entries; anything else gives none.</summary>
    internal static class GameCatalogLiteJson
    {
        internal static IReadOnlyList<GameCatalogLiteEntry> ParseArray(string json) => CatalogLiteJson.Parse<GameCatalogLiteEntry>(json);
    }

    /// <summary>The lite application catalogue the API sends: a JSON array of entries; anything else gives none.</summary>
    internal static class AppCatalogLiteJson
    {
        internal static IReadOnlyList<AppCatalogLiteEntry> ParseArray(string json) => CatalogLiteJson.Parse<AppCatalogLiteEntry>(json);
    }

    internal static class CatalogLiteJson
    {
        internal static IReadOnlyList<T> Parse<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("[", StringComparison.Ordinal))
                return Array.Empty<T>();
            try
            {
                var list = JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
                list.RemoveAll(e => e == null);
                return list;
            }
            catch (JsonException)
            {
                return Array.Empty<T>();
            }
        }
    }
}
