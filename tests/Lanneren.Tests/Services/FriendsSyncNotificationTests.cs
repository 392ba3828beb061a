using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// The bell opens a notification's href on the account site only when it is a plain site path.
public class FriendsSyncNotificationTests
{
    [Fact]
    public void A_protocol_relative_link_to_another_host_is_not_a_safe_href() =>
        Assert.False(NotificationFormat.IsSafeHref("//evil.example/pay"));
}
