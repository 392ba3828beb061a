using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using lanneren.Core;
using lanneren.Engine.Management;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanneren.Tests.Servers;

public class MobileMediaGateTests
{
    private static async Task<JObject> Ask(ClientWebSocket ws, object message)
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(JObject.FromObject(message).ToString()), WebSocketMessageType.Text, true, default);
        var buf = new byte[1 << 16];
        var r = await ws.ReceiveAsync(buf, new CancellationTokenSource(5000).Token);
        return JObject.Parse(Encoding.UTF8.GetString(buf, 0, r.Count));
    }

    private static async Task<(int Code, string Body)> Post(string path)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var res = await http.PostAsync($"http://127.0.0.1:{MobileMediaGate.Port}{path}", new ByteArrayContent(Array.Empty<byte>()));
        return ((int)res.StatusCode, await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Gate_refuses_camera_and_mic_until_the_phone_is_paired_and_a_device_is_there()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-media-").FullName);
        UserDataVault.UpsertSettingValue("LanneRenMobilePIN", "4821");
        UserDataVault.UpsertSettingBool("PINCodeMobileAppBool", true);
        var server = new Mobile_server();
        await server.StartServerAsync();
        try
        {
            Assert.True(MobileMediaGate.IsRunning);
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.TCP_PORT}/"), default);
            var hello = new { function = "SWAPI", op = "media.hello", id = 1 };

            // Not paired: no token is handed out, and a guessed one opens neither stream.
            Assert.Equal("auth", (string?)(await Ask(ws, hello))["error"]);
            string guess = new string('0', 48);
            Assert.Equal(401, (await Post($"/m/{guess}/cam")).Code);
            Assert.Equal(401, (await Post($"/m/{guess}/mic")).Code);

            Assert.Equal("ok", (string?)(await Ask(ws, new { function = "PASSWORD", value = "4821" }))["value"]);
            var reply = await Ask(ws, hello);
            string token = (string)reply["data"]!["token"]!;

            // Paired, feats on: the camera still needs a virtual camera device and the mic an output device (none here).
            var cam = await Post($"/m/{token}/cam");
            Assert.Equal(409, cam.Code);
            Assert.Contains("win10", cam.Body);
            Assert.Equal("no_device", (string?)(await Ask(ws, new { function = "SWAPI", op = "mic.start", id = 2 }))["error"]);
            var mic = await Post($"/m/{token}/mic");
            Assert.Equal(409, mic.Code);
            Assert.Contains("mic_off", mic.Body);
            Assert.False(MobileCamPump.IsCamLive);
        }
        finally { server.StopServer(); }
        Assert.False(MobileMediaGate.IsRunning);
    }

    // Phone camera datagrams on the gate's UDP port reach the decoder only behind the session token.
    [Fact]
    public async Task Udp_camera_datagrams_without_the_token_are_dropped()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-media-").FullName);
        UserDataVault.UpsertSettingValue("LanneRenMobilePIN", "4821");
        UserDataVault.UpsertSettingBool("PINCodeMobileAppBool", true);
        var feeds = typeof(MobileCamPump).GetField("_avcFeeds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var server = new Mobile_server();
        await server.StartServerAsync();
        try
        {
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.TCP_PORT}/"), default);
            await Ask(ws, new { function = "PASSWORD", value = "4821" });
            var token = Convert.FromHexString((string)(await Ask(ws, new { function = "SWAPI", op = "media.hello", id = 1 }))["data"]!["token"]!);
            byte[] nal = { 0, 0, 0, 1, 0x67, 0x42, 0, 0x1F };
            using var udp = new UdpClient();
            int before = (int)feeds.GetValue(null)!;

            await udp.SendAsync(nal, nal.Length, "127.0.0.1", MobileMediaGate.Port);
            await udp.SendAsync(token.Concat(nal).ToArray(), token.Length + nal.Length, "127.0.0.1", MobileMediaGate.Port);
            for (int i = 0; i < 50 && (int)feeds.GetValue(null)! == before; i++) await Task.Delay(100);
            await Task.Delay(200);
            Assert.Equal(before + 1, (int)feeds.GetValue(null)!);
        }
        finally { server.StopServer(); }
    }

    // Loopback capture hands over its mix in the extensible format with 32-bit float samples.
    [Fact]
    public void Desk_audio_reads_extensible_float_loopback_samples_as_floats()
    {
        var src = new byte[480 * 2 * 4];
        for (int i = 0; i < 480 * 2; i++) BitConverter.GetBytes(0.5f).CopyTo(src, i * 4);
        var args = new object[] { src, src.Length, new NAudio.Wave.WaveFormatExtensible(48000, 32, 2), null };
        typeof(MobileDeskAudio).GetMethod("ConvertTo48kStereo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args);
        Assert.All((float[])args[3]!, s => Assert.Equal(0.5f, s, 3));
    }
}
