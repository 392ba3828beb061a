using lanneren.Domain.Tools;
using Xunit;

namespace Lanneren.Tests.Engine;

public class LeftoverInstallFolderTests
{
    [Fact]
    public void The_trusted_install_folder_the_scan_found_outside_program_files_is_deleted()
    {
        var dir = Directory.CreateTempSubdirectory("lanneren-install").FullName;
        File.WriteAllText(Path.Combine(dir, "game.exe"), "x");
        try
        {
            var hits = LeftoverScanner.Scan(new UninstallTarget { DisplayName = "Zorblax Quest", InstallFolder = dir }, (_, _, _) => { });
            var install = Assert.Single(hits, h => h.TrustedInstall);

            var result = LeftoverScanner.Delete(new[] { install });

            Assert.Equal((1, 0), (result.Deleted, result.Failed));
            Assert.False(Directory.Exists(dir));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
