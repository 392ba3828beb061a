using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Social;

public class MobileIconsCoreTests
{
    [Fact]
    public void The_pairing_code_is_a_png()
    {
        var png = MobileIconsCore.GetQrPng("lanneren://pair?v=1&ip=127.0.0.1&port=55691&user=u", 10, 3, 0x2E5FCF, 0x000000);

        Assert.True(png.Length > 8);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]);
    }
}
