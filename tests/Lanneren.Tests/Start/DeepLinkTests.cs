using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Start;

public class DeepLinkTests
{
    [Fact]
    public void A_link_maps_to_its_sidebar_page()
    {
        string route = DeepLink.Parse("LANNEREN://Settings/?from=mail");

        Assert.Equal("settings", route);
        Assert.Equal("Menu_Settings", DeepLink.Pages[DeepLink.PageOf(route)]);
    }

    [Fact]
    public void Text_that_is_no_link_gives_no_route()
    {
        Assert.Null(DeepLink.Parse("https://lanneren.example/settings"));
        Assert.Null(DeepLink.Parse("lanneren://set tings"));
    }

    [Fact]
    public void Only_http_urls_pass_as_download_links()
    {
        Assert.Equal("https://example.com/a.zip", DeepLink.CleanUrl(" \"https://example.com/a.zip\" "));
        Assert.Null(DeepLink.CleanUrl("file:///C:/Windows/system32/cmd.exe"));
    }

    [Fact]
    public void A_pipe_open_op_gives_the_route_and_a_tool_route_is_a_tool()
    {
        Assert.True(DeepLink.TryFromPipeOp("open:Tools/Dns", out string route));
        Assert.Equal("tools/dns", route);
        Assert.True(DeepLink.IsTool(route));
        Assert.False(DeepLink.TryFromPipeOp("show", out _));
    }
}
