/*
 * Picks the NPI release that matches the installed NVIDIA driver. Stable releases come from the
 * GitHub release list, or from the NPI catalog when that list yields none. The version, minimum
 * and maximum driver rows then go to PickForDriver along with the lazily read driver version.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Engine;

/// <summary>
/// Resolves which NPI release matches this PC's installed NVIDIA driver.
/// </summary>
internal static partial class NvidiaNpiDriverMatch
{
    /// <summary>
    /// The driver version is read once on first access and reused afterwards, and Lazy's default
    /// mode makes that first read thread-safe.
    /// </summary>
    private static readonly Lazy<double> Driver = new(ReadNvidiaDriver);

    internal readonly record struct Choice(string Version, string DriverText, string Reason, NpiGithubInstaller.Release Github);

    public static double InstalledDriver => Driver.Value;

    public static async Task<Choice> ResolveAsync()
    {
        var releases = await NpiGithubInstaller.FetchAllReleasesAsync().ConfigureAwait(false);
        var rows = releases
            .Where(r => !r.Prerelease)
            .Select(r => (Version: r.Version, Min: r.MinDriver, Max: r.MaxDriver))
            .ToList();
        // An empty list, including one where every GitHub release is a prerelease, triggers the
        // catalog fallback.
        if (rows.Count == 0)
        {
            var cat = await NvidiaNpiCatalog.FetchAsync().ConfigureAwait(false);
            rows = cat
                .Where(v => !v.IsPrerelease && !string.IsNullOrWhiteSpace(v.Version))
                .Select(v => (Version: v.Version, Min: v.MinDriver, Max: v.MaxDriver))
                .ToList();
        }

        var pick = PickForDriver(rows, InstalledDriver);
        return new Choice(pick.Version, pick.DriverText, pick.Reason, pick.Release);
    }
}
