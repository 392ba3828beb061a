namespace lanneren.Services;

/// <summary>The apps catalogue's downloaded list (AppListCache's file in the data folder).</summary>
public static class AppCatalogRemoteLoader
{
    /// <summary>Drops the cached list so the next load downloads it again.</summary>
    public static void InvalidateCache()
    {
        try
        {
            var file = Path.Combine(lanneren.Core.AppPaths.Data, "vault", lanneren.Engine.Management.AppListCache.VaultFileName);
            if (File.Exists(file)) File.Delete(file);
        }
        catch { }
    }
}
