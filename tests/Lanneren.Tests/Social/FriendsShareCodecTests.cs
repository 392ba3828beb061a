using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Social;

public class FriendsShareCodecTests
{
    [Fact]
    public void A_settings_request_carries_no_payload_and_a_clipped_title()
    {
        var share = FriendsShareCodec.Request("  " + new string('r', 70) + "  ");

        Assert.Equal(FriendsShareCodec.KindRequest, share.Kind);
        Assert.Equal(64, share.Title.Length);
        Assert.Equal("", share.Payload);
    }

    [Theory]
    [InlineData("{\"name\":\"x\"}")]
    [InlineData("not a profile")]
    public void A_pro_profile_without_settings_is_refused(string payload)
    {
        Assert.False(FriendsShareCodec.ImportProProfile(payload, "nick", out var profile));
        Assert.Null(profile);
    }
}
