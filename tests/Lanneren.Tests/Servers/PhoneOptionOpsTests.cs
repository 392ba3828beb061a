using System.Net.WebSockets;
using System.Text;
using lanneren.Core;
using lanneren.Engine.Management;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanneren.Tests.Servers;

// The option ops of the phone protocol (MobileFeats' opt.* vocabulary), against a running Mobile_server.
public class PhoneOptionOpsTests
{
    private static async Task<JObject> Ask(ClientWebSocket ws, object message)
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(JObject.FromObject(message).ToString()), WebSocketMessageType.Text, true, default);
        var buf = new byte[1 << 16];
        var r = await ws.ReceiveAsync(buf, new CancellationTokenSource(5000).Token);
        return JObject.Parse(Encoding.UTF8.GetString(buf, 0, r.Count));
    }

    [Fact]
    public async Task The_phone_reads_a_pro_process_list_and_its_candidates()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-opt-").FullName);
        UserDataVault.UpsertSettingValue("LanneRenMobilePIN", "4821");
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-opt-pro-").FullName);
        ProDataVault.SetList(ProDataVault.ListKeys.AddonKillProcessList, "game.exe;tool.exe;");
        var server = new Mobile_server();
        await server.StartServerAsync();
        try
        {
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.TCP_PORT}/"), default);
            Assert.Equal("ok", (string?)(await Ask(ws, new { function = "PASSWORD", value = "4821" }))["value"]);

            var get = await Ask(ws, new { function = "SWAPI", op = "opt.get", id = 1, data = new { list = "kill" } });
            Assert.True((bool?)get["ok"], get.ToString());
            Assert.Equal(new[] { "game.exe", "tool.exe" }, get["data"]!["saved"]!.Values<string>());

            var candidates = await Ask(ws, new { function = "SWAPI", op = "opt.candidates", id = 2, data = new { list = "nope" } });
            Assert.True((bool?)candidates["ok"], candidates.ToString());
            Assert.Empty(candidates["data"]!["candidates"]!);
        }
        finally { server.StopServer(); }
    }
}
