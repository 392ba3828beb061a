#nullable enable
using System.Net.Http.Headers;
using System.Text;
using lanneren.Services.Mcp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanneren.Tests.Servers;

// The MCP server's registration: every tool tools/list offers is one the tools/call dispatcher runs.
public class McpToolRegistrationTests
{
    [Fact]
    public async Task Every_listed_tool_reaches_its_tool_through_tools_call()
    {
        McpHttpServer.Start();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        try
        {
            async Task<JObject> Rpc(string method, JObject p)
            {
                var msg = new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = p };
                var req = new HttpRequestMessage(HttpMethod.Post, McpHttpServer.Url)
                { Content = new StringContent(msg.ToString(), Encoding.UTF8, "application/json") };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", McpToken.Get());
                var resp = await http.SendAsync(req);
                return (JObject)JObject.Parse(await resp.Content.ReadAsStringAsync())["result"]!;
            }

            var names = ((JArray)(await Rpc("tools/list", new JObject()))["tools"]!).Select(t => (string)t["name"]!).ToList();
            Assert.NotEmpty(names);
            foreach (var name in names)
            {
                // Off Windows most tools answer an error of their own (no window, no App); none may be unknown.
                var r = await Rpc("tools/call", new JObject { ["name"] = name, ["arguments"] = new JObject() });
                Assert.NotEqual($"Unknown tool: {name}", (string?)r["structuredContent"]!["error"]);
            }
        }
        finally { McpHttpServer.Stop(); }
    }
}
