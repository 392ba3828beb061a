namespace lanneren.Core
{
    public static partial class InstalledAppScanner
    {
        /// <summary>
        /// Display names of the last scan (no new scan: empty until GetInstalledApplications has run).
        /// </summary>
        public static IReadOnlyList<string> GetCachedDisplayNames()
        {
            var apps = _cachedApplications;
            if (apps == null) return Array.Empty<string>();
            return apps.Select(a => a?.DisplayName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()!;
        }
    }
}
