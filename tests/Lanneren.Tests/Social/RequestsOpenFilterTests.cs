using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Social;

// The Requests page's first list: the board under the page's first status filter (stand-in API server on 127.0.0.1).
public class RequestsOpenFilterTests
{
    [Fact]
    public async Task A_new_request_is_listed_under_the_pages_open_filter()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-rsp-").FullName);
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            int id = RequestsApi.Int((await RequestsApi.CreateAsync("feature", "Quiet fan curve", "A quieter fan curve at idle.", null, null)).Root, "id");

            // RequestsView starts on _cat "all", _sort "hot", _status "open" and loads pages of 30.
            var list = await RequestsApi.ListAsync("all", "hot", "open", "", 0, 30);
            Assert.Equal(id, RequestsApi.Int(Assert.Single(list.Root.GetProperty("items").EnumerateArray()), "id"));
        }
        finally { ApiAddress.Value = ""; }
    }
}
