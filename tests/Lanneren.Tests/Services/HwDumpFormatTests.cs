using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using lanneren.Services.BiosTune.HwDump;
using Xunit;

namespace Lanneren.Tests.Services;

public class HwDumpFormatTests
{
    [Fact]
    public void Upload_is_gzipped_compact_json_and_reference_keeps_known_fields_only()
    {
        var dump = new JsonObject { ["cpu"] = "Ryzen 7 7800X3D" };
        HwDumpFormat.SetReference(dump, new Dictionary<string, string> { [HwDumpFormat.ReferenceFields[0].Field] = " " + new string('x', 30), ["bogus"] = "1" }, "manual");

        using var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(HwDumpFormat.ToUpload(dump))), CompressionMode.Decompress);
        var back = JsonNode.Parse(new StreamReader(gz, Encoding.UTF8).ReadToEnd())!.AsObject();

        Assert.Equal("Ryzen 7 7800X3D", (string)back["cpu"]!);
        var fields = back["reference"]!["fields"]!.AsObject();
        Assert.Single(fields);
        Assert.Equal(24, ((string)fields[HwDumpFormat.ReferenceFields[0].Field]!).Length);
        Assert.False(HwDumpFormat.HasIdentifierKeys(back));
        Assert.True(HwDumpFormat.HasIdentifierKeys(new JsonObject { ["disk"] = new JsonObject { ["Serial"] = "1" } }));
    }
}
