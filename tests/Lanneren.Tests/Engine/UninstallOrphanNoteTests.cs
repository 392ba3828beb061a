using lanneren.Domain.Tools;
using Xunit;

namespace Lanneren.Tests.Engine;

public class UninstallOrphanNoteTests
{
    [Fact]
    public void An_orphaned_folder_is_noted_as_an_orphan_of_its_data_folder()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\');
        var dir = Path.Combine(root, "Qwixlor" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            var hits = OrphanScanner.ScanOrphans(new List<UninstallTarget>(), (_, _, _) => { });

            // The uninstaller window's note reads "<type>|<argument>".
            Assert.Equal("orphan|" + root, Assert.Single(hits, h => h.Path == dir).Note);
        }
        finally { Directory.Delete(dir, true); }
    }
}
