using System.IO.Compression;
using System.Security.Cryptography;
using lanneren.Services.Bench;
using Xunit;

namespace Lanneren.Tests.Services;

public class BenchInstallerTests
{
    [Fact]
    public void A_manifest_is_newer_by_numeric_version()
    {
        Assert.True(BenchInstaller.IsNewer(new BenchManifest { Version = "1.10" }, new BenchInstalled { Version = "1.9" }));
        Assert.False(BenchInstaller.IsNewer(new BenchManifest { Version = "1.9" }, new BenchInstalled { Version = "1.10" }));
    }

    [Fact]
    public void Versions_that_do_not_parse_compare_as_ordinal_text()
    {
        Assert.True(BenchInstaller.CompareVersions("1.10-beta", "1.9-beta") < 0);
    }

    private static (string zip, string exeHash) MakeZip(string dir)
    {
        string zip = Path.Combine(dir, "bench.zip");
        byte[] exe = "MZ bench"u8.ToArray();
        using (var a = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var s = a.CreateEntry("Bench.exe").Open()) s.Write(exe);
        return (zip, Convert.ToHexString(SHA256.HashData(exe)));
    }

    private static BenchManifest Manifest(string zip, string zipHash, string exeHash) => new()
    {
        Proto = BenchInstaller.Proto, Version = "0.0.1-test", Url = zip, Size = new FileInfo(zip).Length,
        Sha256 = zipHash, Exe = "Bench.exe", Files = new Dictionary<string, string> { ["Bench.exe"] = exeHash },
    };

    private static async Task<string> InstallCode(Func<string, string, string, BenchManifest> make)
    {
        string dir = Directory.CreateTempSubdirectory("bench-test").FullName;
        try
        {
            var (zip, exeHash) = MakeZip(dir);
            string zipHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
            var m = make(zip, zipHash, exeHash);
            var e = await Assert.ThrowsAsync<BenchInstallException>(() => BenchInstaller.InstallAsync(m, new Progress<BenchDownloadProgress>(), CancellationToken.None));
            return e.Code;
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task A_download_whose_hash_differs_from_the_manifest_is_refused()
    {
        Assert.Equal("hash", await InstallCode((zip, _, exe) => Manifest(zip, new string('0', 64), exe)));
    }

    [Fact]
    public async Task An_unpacked_file_whose_hash_differs_from_the_manifest_is_refused()
    {
        Assert.Equal("files", await InstallCode((zip, zh, _) => Manifest(zip, zh, new string('0', 64))));
    }

    [Fact]
    public async Task Files_that_match_but_carry_no_signature_of_ours_are_refused()
    {
        Assert.Equal("signature", await InstallCode((zip, zh, exe) => Manifest(zip, zh, exe)));
    }
}
