using System.Text;
using lanneren.Domain.Tools;
using Xunit;

namespace Lanneren.Tests.Core;

public class CrashLogReaderTests
{
    [Fact]
    public void ReadWer_reads_the_signature_pairs_of_the_newest_report_in_a_folder()
    {
        var dir = Directory.CreateTempSubdirectory("crashlog").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "Report.wer"),
                "Version=1\r\nFriendlyEventName=Stopped working\r\nSig[0].Name=Application Name\r\nSig[0].Value=game.exe\r\n"
                + "Sig[1].Name=Exception Code\r\nSig[1].Value=c0000005\r\nDynamicSig[1].Name=OS Version\r\nDynamicSig[1].Value=10.0\r\n"
                + "AppPath=C:\\Games\\game.exe\r\n", Encoding.Unicode);

            var lines = CrashLogReader.ReadWer(dir);

            Assert.Equal(new (string, string)[]
            {
                ("Application Name", "game.exe"), ("Exception Code", "c0000005"),
                ("FriendlyEventName", "Stopped working"), ("AppPath", "C:\\Games\\game.exe"),
            }, lines);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Merge_folds_an_error_report_into_the_fault_of_the_same_program_only_within_the_gap()
    {
        var t = new DateTime(2026, 5, 1, 12, 0, 0);
        var fault = new CrashHit { Id = 1, When = t, ExeName = "game.exe", Kind = "fault", Source = "Application Error" };
        var echo = new CrashHit { Id = 2, When = t.AddSeconds(30), ExeName = "GAME.EXE", Kind = "fault", Source = "Windows Error Reporting", Message = "report" };
        var late = new CrashHit { Id = 3, When = t.AddMinutes(10), ExeName = "game.exe", Kind = "fault", Source = "Windows Error Reporting" };

        var merged = CrashLogReader.Merge(new List<CrashHit> { fault, echo, late });

        Assert.Equal(new long[] { 3, 1 }, merged.Select(h => h.Id));
        Assert.Equal("report", merged[1].Message);
        Assert.Equal("", fault.Message);
    }

    [Fact]
    public void FriendlySource_drops_the_windows_prefix_but_keeps_a_bare_one()
    {
        Assert.Equal("Kernel-Power", CrashLogReader.FriendlySource("Microsoft-Windows-Kernel-Power"));
        Assert.Equal("Microsoft-Windows-", CrashLogReader.FriendlySource("Microsoft-Windows-"));
    }

    [Fact]
    public void BluescreenDumpReader_takes_the_stop_code_from_the_dump_header()
    {
        var path = Path.GetTempFileName();
        try
        {
            var data = new byte[0x3000];
            Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(data, 0);
            BitConverter.GetBytes(0x50u).CopyTo(data, 0x38);
            File.WriteAllBytes(path, data);

            var facts = BluescreenDumpReader.Read(path);

            Assert.True(facts.Readable);
            Assert.Equal("0x00000050", facts.Code);
            Assert.Equal("PAGE_FAULT_IN_NONPAGED_AREA", facts.Stop);
            Assert.False(BluescreenDumpReader.Read(path + ".missing").HasFile);
        }
        finally { File.Delete(path); }
    }
}
