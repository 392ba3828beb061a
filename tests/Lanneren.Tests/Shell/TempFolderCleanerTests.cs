using System;
using System.IO;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Shell;

public class TempFolderCleanerTests
{
    [Fact]
    public void Clean_empties_the_folder_but_keeps_it()
    {
        var root = Path.Combine(Path.GetTempPath(), "lanneren-tempclean-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
        File.WriteAllText(Path.Combine(root, "a.tmp"), "x");
        File.WriteAllText(Path.Combine(root, "sub", "deeper", "b.tmp"), "y");
        try
        {
            var result = TempFolderCleaner.Clean(root, TimeSpan.FromSeconds(10), null);

            Assert.False(result.FolderMissing);
            Assert.Equal(2, result.FilesDeleted);
            Assert.Equal(2, result.DirsDeleted);
            Assert.True(Directory.Exists(root));
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void A_missing_folder_is_reported_and_nothing_is_counted()
    {
        var result = TempFolderCleaner.Clean(Path.Combine(Path.GetTempPath(), "lanneren-missing-" + Guid.NewGuid().ToString("N")), TimeSpan.FromSeconds(1), null);

        Assert.True(result.FolderMissing);
        Assert.Equal(0, result.FilesDeleted + result.DirsDeleted + result.FilesSkipped + result.DirsSkipped);
    }
}
