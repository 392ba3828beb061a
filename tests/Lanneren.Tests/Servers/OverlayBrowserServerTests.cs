using System.Net;
using System.Net.WebSockets;
using System.Text;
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

    [Fact]
    public async Task A_source_that_connects_later_gets_the_frames_of_its_module_only()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-obs-frames-").FullName);
        OverlayBrowserPrefs.Enabled = true;
        OverlayBrowserPrefs.SetSourceOn("crosshair", true);
        OverlayBrowserServer.Apply();
        try
        {
            OverlayBrowserServer.Frame("music", "music", 0, 0, 2, 2, 255, [1, 2]);
            OverlayBrowserServer.Frame("xh", "crosshair", 950, 530, 20, 20, 200, [3, 4]);
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{OverlayBrowserPrefs.Port}/ws?m=crosshair"), CancellationToken.None);
            Assert.Contains("\"t\":\"stage\"", await Receive(ws));
            string frame = await Receive(ws);
            Assert.Contains("\"t\":\"frame\",\"id\":\"xh\",\"m\":\"crosshair\",\"x\":950,\"y\":530", frame);
            Assert.Contains("\"png\":\"AwQ=\"", frame);

            OverlayBrowserServer.Move("xh", 10, 20);
            Assert.Contains("\"t\":\"move\",\"id\":\"xh\",\"x\":10,\"y\":20", await Receive(ws));
            OverlayBrowserPrefs.SetSourceOn("crosshair", false);
            OverlayBrowserServer.Apply();
            Assert.Contains("\"t\":\"hide\",\"id\":\"xh\"", await Receive(ws));
        }
        finally
        {
            OverlayBrowserPrefs.Enabled = false;
            OverlayBrowserServer.Apply();
        }
    }

    private static async Task<string> Receive(ClientWebSocket ws)
    {
        var buf = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var r = await ws.ReceiveAsync(buf, timeout.Token);
        return Encoding.UTF8.GetString(buf, 0, r.Count);
    }
}
