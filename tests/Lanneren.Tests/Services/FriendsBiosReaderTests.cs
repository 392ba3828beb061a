using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// The BIOS snapshot friends compare: always the v1 contract; what cannot be read is left out, not filled in.
public class FriendsBiosReaderTests
{
    [Fact]
    public void Snapshot_keeps_the_v1_contract_when_nothing_can_be_read()
    {
        var snap = FriendsBiosReader.Capture();
        Assert.Equal(1, snap["v"]);
        Assert.Equal(false, snap["pawn"]);
        Assert.Equal("other", snap["cpu"]);
        Assert.Empty((System.Collections.IDictionary)snap["pbo"]!);
    }
}
