using System.Text;
using lanneren.Domain.Tools;
using Xunit;

namespace Lanneren.Tests.Core;

public class CrashDumpTests
{
    private static string Write(byte[] data)
    {
        var path = Path.Combine(Path.GetTempPath(), "lanneren-dump-" + Guid.NewGuid().ToString("N") + ".dmp");
        File.WriteAllBytes(path, data);
        return path;
    }

    private static void Put(byte[] d, int o, uint v) => BitConverter.GetBytes(v).CopyTo(d, o);
    private static void Put(byte[] d, int o, ulong v) => BitConverter.GetBytes(v).CopyTo(d, o);

    [Fact]
    public void Minidump_names_the_exception_and_the_module_it_hit()
    {
        var d = new byte[1024];
        Put(d, 0, 0x504D444Du); Put(d, 8, 3u); Put(d, 12, 32u);           // MDMP, 3 streams at 32
        Put(d, 32, 4u); Put(d, 36, 112u); Put(d, 40, 100u);                 // module list at 100
        Put(d, 44, 6u); Put(d, 48, 168u); Put(d, 52, 300u);                 // exception at 300
        Put(d, 56, 7u); Put(d, 60, 56u); Put(d, 64, 500u);                  // system info at 500
        Put(d, 100, 1u); Put(d, 104, 0x7FF600000000ul); Put(d, 112, 0x10000u); Put(d, 124, 700u);
        var name = Encoding.Unicode.GetBytes(@"C:\Games\game.exe");
        Put(d, 700, (uint)name.Length); name.CopyTo(d, 704);
        Put(d, 308, 0xC0000005u); Put(d, 324, 0x7FF600001234ul); Put(d, 332, 2u); Put(d, 340, 1ul); Put(d, 348, 0xDEADul);
        d[506] = 16; Put(d, 508, 10u); Put(d, 512, 0u); Put(d, 516, 22631u);
        var path = Write(d);
        try
        {
            var r = CrashDumpReportReader.ReadFile(path, d.Length);

            Assert.True(r.HasFile && r.Readable && !r.Kernel && !r.Truncated);
            Assert.Equal("0xC0000005", r.Code);
            Assert.Equal("game.exe", r.AddressModule);
            Assert.Equal("0x1, 0xDEAD", r.Parameters);
            Assert.Equal("Windows 10.0 build 22631, 16 CPUs", r.System);
            Assert.Single(r.Modules);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Kernel_dump_gives_the_stop_code_its_name_and_parameters()
    {
        var d = new byte[0x1100];
        Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(d, 0);
        Put(d, 12, 22631u); Put(d, 56, 0x124u); Put(d, 64, 0ul); Put(d, 72, 0xFFFFul);
        Encoding.ASCII.GetBytes("Dump from test").CopyTo(d, 0xFB0);
        var path = Write(d);
        try
        {
            var r = CrashDumpReportReader.ReadFile(path, d.Length + 100);

            Assert.True(r.Kernel && r.Readable && r.Truncated);
            Assert.Equal("0x00000124", r.Code);
            Assert.Equal("WHEA_UNCORRECTABLE_ERROR", r.Stop);
            Assert.Equal("0x0, 0xFFFF, 0x0, 0x0", r.Parameters);
            Assert.Equal("Dump from test", r.Comment);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void A_file_that_is_no_dump_is_reported_unreadable()
    {
        var path = Write(Encoding.ASCII.GetBytes("not a dump at all"));
        try
        {
            var r = CrashDumpReportReader.ReadFile(path, 17);
            Assert.True(r.HasFile);
            Assert.False(r.Readable);
            Assert.Equal("", r.Code);
        }
        finally { File.Delete(path); }
    }
}
