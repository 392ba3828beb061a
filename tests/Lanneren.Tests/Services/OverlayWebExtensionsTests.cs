using System.IO.Compression;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

public class OverlayWebExtensionsTests
{
    private static byte[] Zip()
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry("manifest.json").Open()))
            w.Write("""{"name":"x","version":"1.2"}""");
        return ms.ToArray();
    }

    [Fact]
    public void Crx3_header_is_skipped_and_a_plain_zip_passes_through()
    {
        byte[] zip = Zip(), header = [1, 2, 3, 4, 5];
        byte[] crx = [.. "Cr24"u8, .. BitConverter.GetBytes(3u), .. BitConverter.GetBytes((uint)header.Length), .. header, .. zip];
        Assert.Equal(zip, OverlayWebExtensions.ZipFromCrx(crx));
        Assert.Equal(zip, OverlayWebExtensions.ZipFromCrx(zip));
    }

    [Fact]
    public void Crx_header_longer_than_the_file_is_refused()
    {
        byte[] crx = [.. "Cr24"u8, .. BitConverter.GetBytes(3u), .. BitConverter.GetBytes(1000u), 0, 0, 0, 0];
        Assert.Throws<InvalidDataException>(() => OverlayWebExtensions.ZipFromCrx(crx));
    }
}
