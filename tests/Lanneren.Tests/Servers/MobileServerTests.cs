using System.Net.WebSockets;
using System.Text;
using lanneren.Core;
using lanneren.Engine.Management;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanneren.Tests.Servers;

public class MobileServerTests
{
    private static async Task<JObject> Ask(ClientWebSocket ws, object message)
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(JObject.FromObject(message).ToString()), WebSocketMessageType.Text, true, default);
        var buf = new byte[1 << 16];
        var r = await ws.ReceiveAsync(buf, new CancellationTokenSource(5000).Token);
        return JObject.Parse(Encoding.UTF8.GetString(buf, 0, r.Count));
    }

    [Fact]
    public async Task Phone_pairs_with_the_pin_only_while_the_pin_switch_is_on_and_then_lists_files()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-mobile-").FullName);
        UserDataVault.UpsertSettingValue("LanneRenMobilePIN", "4821");
        var server = new Mobile_server();
        await server.StartServerAsync();
        try
        {
            Assert.True(server.CheckServerStatus());
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.TCP_PORT}/"), default);

            var list = new { function = "SWAPI", op = "file.list", id = 1 };
            Assert.Equal("auth", (string?)(await Ask(ws, list))["error"]);
            // The Mobile page's PIN switch is off: its stored PIN does not pair.
            Assert.Equal("bad", (string?)(await Ask(ws, new { function = "PASSWORD", value = "4821" }))["value"]);
            UserDataVault.UpsertSettingBool("PINCodeMobileAppBool", true);
            Assert.Equal("bad", (string?)(await Ask(ws, new { function = "PASSWORD", value = "4822" }))["value"]);
            Assert.Equal("ok", (string?)(await Ask(ws, new { function = "PASSWORD", value = "4821" }))["value"]);

            var reply = await Ask(ws, list);
            Assert.True((bool?)reply["ok"], reply.ToString());
            Assert.Equal(1, (int?)reply["id"]);
            Assert.NotNull(reply["data"]);
        }
        finally { server.StopServer(); }
        Assert.False(server.CheckServerStatus());
    }

    // The option ops of the phone protocol (MobileFeats' opt.* vocabulary).
    [Fact]
    public async Task The_phone_reads_a_pro_process_list_and_its_candidates()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-opt-").FullName);
        UserDataVault.UpsertSettingValue("LanneRenMobilePIN", "4821");
        UserDataVault.UpsertSettingBool("PINCodeMobileAppBool", true);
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

    // The phone's optimisation switch (the pipe call the PC pushes as {"function":"OptimizeBasic","value":"ON"|"OFF"}).
    [Fact]
    public async Task A_paired_phone_reads_the_basic_optimisation_switch()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-optsw-").FullName);
        var server = new Mobile_server();
        await server.StartServerAsync();
        try
        {
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.TCP_PORT}/"), default);
            var check = new { function = "OptimizeBasic", value = "check" };
            Assert.Equal("auth", (string?)(await Ask(ws, check))["error"]);
            Assert.Equal("ok", (string?)(await Ask(ws, new { function = "PASSWORD", ticket = server.PairTicket }))["value"]);
            var reply = await Ask(ws, check);
            Assert.Equal("OptimizeBasic", (string?)reply["function"]);
            Assert.Equal("OFF", (string?)reply["value"]);
        }
        finally { server.StopServer(); }
    }
}
