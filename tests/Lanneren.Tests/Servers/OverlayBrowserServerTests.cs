using System.Net;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Servers;

public class OverlayBrowserServerTests
{
    [Fact]
    public async Task Serves_the_overlay_page_on_loopback_and_refuses_a_foreign_host()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-obs-").FullName);
        OverlayBrowserPrefs.Enabled = true;
        OverlayBrowserServer.Apply();
        try
        {
            Assert.True(OverlayBrowserServer.IsRunning, OverlayBrowserServer.LastError);
            using var http = new HttpClient();
            string page = await http.GetStringAsync($"http://127.0.0.1:{OverlayBrowserPrefs.Port}/overlay/fps");
            Assert.Contains("const MODULE = \"fps\";", page);

            var rebound = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{OverlayBrowserPrefs.Port}/overlay");
            rebound.Headers.Host = "attacker.example";
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(rebound)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound,
                (await http.GetAsync($"http://127.0.0.1:{OverlayBrowserPrefs.Port}/overlay/nope")).StatusCode);
        }
        finally
        {
            OverlayBrowserPrefs.Enabled = false;
            OverlayBrowserServer.Apply();
        }
        Assert.False(OverlayBrowserServer.IsRunning);
    }
}
