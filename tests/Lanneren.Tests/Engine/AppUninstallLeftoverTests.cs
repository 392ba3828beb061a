using lanneren.Domain.Tools;
using Xunit;

namespace Lanneren.Tests.Engine;

public class AppUninstallLeftoverTests
{
    [Fact]
    public void Delete_refuses_what_lies_outside_the_program_and_data_folders()
    {
        string file = Path.Combine(Path.GetTempPath(), "lanneren-leftover-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "x");
        try
        {
            var outside = new LeftoverHit { Kind = LeftoverKind.File, Path = file };
            var hive = new LeftoverHit { Kind = LeftoverKind.Registry, RegistryHive = "HKCU", RegistrySubKey = "Software" };

            var result = LeftoverScanner.Delete(new[] { outside, hive });

            Assert.Equal(0, result.Deleted);
            Assert.Equal(2, result.Failed);
            Assert.All(result.Failures, f => Assert.Equal("protected", f.Code));
            Assert.True(LeftoverScanner.StillExists(outside));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Uninstall_commands_split_into_program_and_arguments()
    {
        Assert.Equal((@"C:\Program Files\Foo\uninst.exe", "/S"), AppUninstallCatalog.SplitCommand("\"C:\\Program Files\\Foo\\uninst.exe\" /S"));
        Assert.Equal((@"C:\Program Files\Foo\uninst.exe", "--remove"), AppUninstallCatalog.SplitCommand(@"C:\Program Files\Foo\uninst.exe --remove"));
        Assert.Equal(("MsiExec", "/X{1}"), AppUninstallCatalog.SplitCommand("MsiExec /X{1}"));
        Assert.Equal(("", ""), AppUninstallCatalog.SplitCommand("  "));
    }
}
