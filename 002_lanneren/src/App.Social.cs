using lanneren.Services;

namespace lanneren;

// The friends page's person actions and its push of friends changes to the account's page.
public partial class App
{
    internal static FriendsPeerActions FriendsClient { get; } = new();

    internal static FriendsAccountPush AccountSync { get; } = new();
}
