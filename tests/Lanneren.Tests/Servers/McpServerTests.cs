#nullable enable
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using lanneren.Services.Mcp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanneren.Tests.Servers;

public class McpServerTests : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public McpServerTests()
    {
        McpHttpServer.Start();
        Assert.True(McpHttpServer.IsRunning, McpHttpServer.LastError);
        Assert.InRange(McpHttpServer.Port, 38700, 38709);
    }

    public void Dispose()
    {
        McpHttpServer.Stop();
        _http.Dispose();
    }

    private HttpRequestMessage Post(string body, string? token, string path = "/mcp")
    {
        var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{McpHttpServer.Port}{path}")
        { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    private async Task<JObject> RpcAsync(string method, JObject? p = null)
    {
        var msg = new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = p ?? new JObject() };
        var resp = await _http.SendAsync(Post(msg.ToString(), McpToken.Get()));
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        return (JObject)JObject.Parse(await resp.Content.ReadAsStringAsync())["result"]!;
    }

    private Task<JObject> CallAsync(string tool, JObject? args = null) =>
        RpcAsync("tools/call", new JObject { ["name"] = tool, ["arguments"] = args ?? new JObject() });

    [Fact]
    public async Task Initialize_and_tools_list_answer_an_authorized_client()
    {
        var init = await RpcAsync("initialize", new JObject { ["protocolVersion"] = "2025-03-26" });
        Assert.Equal("2025-03-26", (string?)init["protocolVersion"]);
        Assert.NotNull(init["capabilities"]?["tools"]);

        var names = ((JArray)(await RpcAsync("tools/list"))["tools"]!).Select(t => (string?)t["name"]).ToList();
        Assert.Contains("get_app_state", names);
        Assert.Contains("set_pro_list", names);
        Assert.Equal(names.Count, names.Distinct().Count());
    }

    [Fact]
    public async Task A_read_tool_returns_the_benchmark_history()
    {
        var r = await CallAsync("get_benchmark_results", new JObject { ["count"] = 3 });
        Assert.False((bool)r["isError"]!);
        Assert.True((bool)r["structuredContent"]!["ok"]!);
    }

    [Fact]
    public async Task A_tool_that_throws_is_answered_as_an_error_result()
    {
        // Off Windows the page list throws inside the tool (no WinUI shell to read).
        var r = await CallAsync("list_pages");
        Assert.True((bool)r["isError"]!);
        Assert.False(string.IsNullOrEmpty((string?)r["structuredContent"]!["error"]));
    }

    [Fact]
    public async Task Refuses_a_missing_or_wrong_token_a_foreign_host_and_another_path()
    {
        const string body = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}";
        var none = await _http.SendAsync(Post(body, null));
        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        Assert.Equal("Bearer", none.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.SendAsync(Post(body, McpToken.Get() + "x"))).StatusCode);

        var rebound = Post(body, McpToken.Get());
        rebound.Headers.Host = "attacker.example";
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(rebound)).StatusCode);
        var fromPage = Post(body, McpToken.Get());
        fromPage.Headers.Add("Origin", "http://attacker.example");
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(fromPage)).StatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await _http.SendAsync(Post(body, McpToken.Get(), "/other"))).StatusCode);
    }
}
