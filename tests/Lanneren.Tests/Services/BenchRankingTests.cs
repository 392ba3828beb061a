using System.Reflection;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Services.Bench;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Services;

public class BenchRankingTests
{
    private static BenchHistoryRow Clean() => new() { Kind = "bench", Mode = "quick", Cpu = "Ryzen 7 7800X3D", Overall = 12000 };

    [Fact]
    public void A_clean_quick_run_with_a_total_may_be_uploaded()
    {
        Assert.True(BenchRanking.Eligible(Clean()));
    }

    [Fact]
    public void A_stopped_run_is_not_uploaded()
    {
        var r = Clean();
        r.Stopped = "user";
        Assert.False(BenchRanking.Eligible(r));
    }

    [Fact]
    public void A_quick_run_without_a_total_is_not_uploaded()
    {
        var r = Clean();
        r.Overall = null;
        Assert.False(BenchRanking.Eligible(r));
    }

    [Fact]
    public void A_run_measured_under_untrusted_conditions_is_not_uploaded()
    {
        var r = Clean();
        r.Untrusted = "throttle";
        Assert.False(BenchRanking.Eligible(r));
    }

    // A quick run, sent to the stand-in API server as FlushAsync sends it (BenchRanking's run payload in bench_submit), is on
    // the board the Ranking tab opens first (RankBoards' first, asked as TopAsync asks before a suite is picked).
    // FlushAsync and TopAsync themselves read the sign-in through Application.Current, which does not run off Windows.
    [Fact]
    public async Task A_quick_run_uploaded_is_on_the_board_the_page_opens_first()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-rank-").FullName);
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            var run = Clean();
            (run.Id, run.Suite, run.Ram) = ("run-1", "1.0", 9000);
            string json = (string)typeof(BenchRanking).GetMethod("RunJson", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [run, ("", "")])!;
            Assert.True((await FriendsApi.CallAsync("bench_submit", new() { ["run"] = json })).Ok);

            var boards = (ValueTuple<string, string, string>[])typeof(BenchmarkView).GetField("RankBoards", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            var (board, caption, _) = boards[0];
            var top = await FriendsApi.CallAsync("bench_top", new() { ["mode"] = board, ["board"] = caption, ["suite"] = "", ["q"] = "", ["page"] = "1" });
            var row = Assert.Single(top.Root.GetProperty("rows").EnumerateArray());
            Assert.Equal((1, 9000, 1), (row.GetProperty("me").GetInt32(), row.GetProperty("score").GetInt32(), top.Root.GetProperty("me").GetProperty("rank").GetInt32()));
        }
        finally { ApiAddress.Value = ""; }
    }
}
