using lanneren.Engine.ApiCrypto;
using Xunit;

namespace Lanneren.Tests.Engine;

public class LicenseGateTests
{
    [Fact]
    public void Only_a_pro_licence_type_counts_as_pro()
    {
        Assert.True(LicenseAccessGate.IsProLicense(" PRO "));
        Assert.False(LicenseAccessGate.IsProLicense("basic"));
        Assert.False(LicenseAccessGate.IsProLicense(null));
        Assert.False(LicenseAccessGate.IsProLicense("0easyoptimizer.4.0.s"));
        Assert.False(LicenseAccessGate.IsProLicense("Loading..."));
    }
}
