using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Games;

// The games page's Minecraft step (McInstall, McLoaderUtil, Minecraft) against the stand-in API server on 127.0.0.1.
public class MinecraftCatalogTests
{
    [Fact]
    public async Task The_version_tiles_and_a_versions_loader_ids_come_from_the_servers_catalogue()
    {
        using var server = new ApiServer.ApiServer();
        server.State.MinecraftVersions.AddRange(new[] { "1.20.1", "1.21.4" });
        server.State.MinecraftLoaders["1.20.1"] = "forge=47.2.0|fabric=0.15.7";
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            Assert.Equal(new[] { "1.20.1", "1.21.4" }, McInstall.FetchVersionList());
            var ids = await McLoaderUtil.FetchVersionLoaderIdsAsync("1.20.1");
            Assert.Equal(("47.2.0", "0.15.7", false), (ids.ForgeId, ids.FabricId, ids.HasNeoForge));
            Assert.False((await McLoaderUtil.FetchVersionLoaderIdsAsync("1.21.4")).HasAny);
            Assert.Equal(new[] { "1.20.1" }, (await new Minecraft().TryGetVersionsLoadersBulkAsync()).Keys);
        }
        finally { ApiAddress.Value = ""; }
    }
}
