using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Engine;

public class PawnIoInstallTests
{
    [Fact]
    public async Task Without_windows_nothing_is_installed_and_the_install_fails_with_the_reason()
    {
        Assert.False(PawnIoInstaller.IsInstalled());
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => PawnIoInstaller.DownloadAndInstallAsync());
    }
}
