using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// The bell opens a notification's href on the account site only when it is a plain site path.
public class FriendsSyncNotificationTests
{
    [Theory]
    [InlineData("/my-account", true)]
    [InlineData("//evil.example/pay", false)]
    [InlineData("/\\evil.example", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("/a b", false)]
    public void Only_a_plain_site_path_is_a_safe_href(string href, bool safe) =>
        Assert.Equal(safe, NotificationFormat.IsSafeHref(href));
}
