using System.Reflection;
using LanneRen.Bench.Shared;
using lanneren.Services.Bench;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Services;

public class BenchResultTests
{
    // A stand-in suite prints its result line as the Bench program does; the run the page gets from it
    // (BenchWorker's Result, then BenchController's Read) is trusted and may go to the ranking.
    [Fact]
    public async Task A_run_the_suite_reports_is_read_as_trusted_and_may_be_uploaded()
    {
        string dir = Directory.CreateTempSubdirectory("lanneren-bench-").FullName;
        string result = Path.Combine(dir, "run.json"), exe = Path.Combine(dir, "bench");
        File.WriteAllText(result, """{"suite":"1.0","hw":{"cpu":{"name":"Ryzen 7 7800X3D"}},"parts":{"ram":{"read_gbs":[20],"lat_ns":[80]}}}""");
        File.WriteAllText(exe, "#!/bin/sh\nsleep 1\necho '{\"type\":\"result\",\"kind\":\"bench\",\"path\":\"" + result + "\"}'\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var got = new TaskCompletionSource<BenchResultMsg>();
        using var w = BenchWorker.Start(exe, "ram", null, dir, false, 60, null, null, false, 1);
        w.Result += m => got.TrySetResult(m);

        var msg = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        typeof(BenchController).GetProperty("Mode")!.SetValue(null, "ram");
        var row = (BenchHistoryRow)typeof(BenchController).GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [msg])!;

        Assert.Equal("", row.Untrusted);
        Assert.True(BenchRanking.Eligible(row));
    }

    // The run's settings record is the BIOS snapshot (FriendsBios.GetMineAsync), whose switches are true/false;
    // the result card's settings box (SettingsRows) shows them as on/off.
    [Fact]
    public void The_settings_box_shows_the_snapshot_switches_on_and_off()
    {
        var row = new BenchHistoryRow { HwJson = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?> { ["fw"] = "uefi", ["sb"] = true, ["rebar"] = false }) };
        var rows = (List<(string, string)>)typeof(BenchmarkView).GetMethod("SettingsRows", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [row])!;
        Assert.Equal($"UEFI  ·  Secure Boot {lanneren.Core.LangExtension.Get("bench_on")}  ·  ReBAR {lanneren.Core.LangExtension.Get("bench_off")}", rows.Single().Item2);
    }
}
