using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Social;

// The Requests page's team actions reach the board under the board's op names (stand-in API server on 127.0.0.1).
public class RequestsAdminOpTests
{
    // Runs one menu op on a page with no App against the stand-in board and returns what reached it.
    private static async Task<List<(string Action, IReadOnlyDictionary<string, string> Fields)>> RunOpAsync(string op, Dictionary<string, string>? extra)
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-rop-").FullName);
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            var view = (RequestsView)RuntimeHelpers.GetUninitializedObject(typeof(RequestsView));
            var method = typeof(RequestsView).GetMethod("RequestsOpAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            await (Task)method.Invoke(view, new object?[] { op, 7, extra })!;
            return server.State.Reports;
        }
        finally { ApiAddress.Value = ""; }
    }

    [Fact]
    public async Task Unhide_sends_the_boards_unhide_op()
    {
        var sent = Assert.Single(await RunOpAsync("request-unhide", null), r => r.Action == "requests_admin").Fields;
        Assert.Equal(("unhide", "7"), (sent["op"], sent["id"]));
    }

    // The menus' delete and block go through the page's confirmation; a view that cannot show it counts as "no".
    [Theory]
    [InlineData("request-delete", "")]
    [InlineData("requests-block", "publisher")]
    [InlineData("requests-block", "subscriber")]
    [InlineData("comment-delete", "")]
    public async Task Delete_and_block_reach_the_board_only_once_confirmed(string menuOp, string target) =>
        Assert.DoesNotContain(await RunOpAsync(menuOp, new Dictionary<string, string> { ["target"] = target }), r => r.Action == "requests_admin");
}
