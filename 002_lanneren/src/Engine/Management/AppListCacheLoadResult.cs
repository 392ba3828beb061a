using System;

namespace lanneren.Engine.Management
{
    public sealed partial class AppListCacheLoadResult
    {
        public string[] Apps { get; set; } = Array.Empty<string>();

        public DateTime CachedAtUtc { get; set; }

        /// <summary>
        /// Apps is checked for null because its setter is public and can be given null.
        /// </summary>
        public bool HasApps => Apps != null && Apps.Length > 0;

        /// <summary>
        /// With no apps this is never fresh, whatever the age. Exactly maxAge old still counts as
        /// fresh, since only a strictly greater age fails.
        /// </summary>
        public bool IsFresh(TimeSpan maxAge)
        {
            if (!HasApps)
                return false;

            return !(DateTime.UtcNow - CachedAtUtc > maxAge);
        }
    }
}
