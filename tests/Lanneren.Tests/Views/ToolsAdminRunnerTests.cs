using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Views;

public class ToolsAdminRunnerTests
{
    [Fact]
    public async Task A_script_whose_needed_file_is_missing_does_not_run()
    {
        string script = Path.GetTempFileName();
        try
        {
            Assert.False(await ToolAdminRunner.RunAsync("test", script, "", Path.Combine(Path.GetTempPath(), "no-such-wdel.ps1")));
        }
        finally { File.Delete(script); }
    }
}
