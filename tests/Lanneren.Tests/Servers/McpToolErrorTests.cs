#nullable enable
using System.Net.Http.Headers;
using System.Text;
using lanneren.Services.Mcp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanneren.Tests.Servers;

public class McpToolErrorTests
{
    [Fact]
    public async Task A_tool_that_throws_is_answered_as_an_error_result()
    {
        McpHttpServer.Start();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Off Windows the page list throws inside the tool (no WinUI shell to read).
            var msg = new JObject { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = "tools/call",
                ["params"] = new JObject { ["name"] = "list_pages" } };
            var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{McpHttpServer.Port}/mcp")
            { Content = new StringContent(msg.ToString(), Encoding.UTF8, "application/json") };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", McpToken.Get());

            var reply = JObject.Parse(await (await http.SendAsync(req)).Content.ReadAsStringAsync());

            Assert.Equal(7, (int)reply["id"]!);
            Assert.True((bool)reply["result"]!["isError"]!);
            Assert.False(string.IsNullOrEmpty((string?)reply["result"]!["structuredContent"]!["error"]));
        }
        finally { McpHttpServer.Stop(); }
    }
}
