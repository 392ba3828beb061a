using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Engine;

// The manual DNS rule: only IPv4 addresses are set, checked before any adapter is touched.
public class OptimizePcDnsTests
{
    [Fact]
    public void Manual_dns_refuses_a_bad_primary_or_secondary()
    {
        var pc = new OptimizePC();
        Assert.False(pc.TryApplyManualDns("1.1.1", "", out var applied, out _));
        Assert.Equal("", applied);
        Assert.False(pc.TryApplyManualDns("", "1.0.0.1", out _, out _));
        Assert.False(pc.TryApplyManualDns("1.1.1.1", "::1", out _, out _));
    }
}
