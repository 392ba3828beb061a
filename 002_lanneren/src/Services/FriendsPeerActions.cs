using System.Threading.Tasks;

namespace lanneren.Services;

/// <summary>Remove, block and report one person on the friends server; true when the server took it.</summary>
internal sealed class FriendsPeerActions
{
    public async Task<bool> RemoveAsync(string pid) => (await FriendsApi.ByPid("friends_remove", pid)).Ok;

    public async Task<bool> BlockAsync(string pid) => (await FriendsApi.ByPid("friends_block", pid)).Ok;

    public async Task<bool> ReportAsync(string pid) => (await FriendsApi.ByPid("friends_report", pid)).Ok;
}

/// <summary>Friends changes reach the account's page through the next friends sync of a signed-in account.</summary>
internal sealed class FriendsAccountPush
{
    public void PushIfLoggedIn()
    {
        if (Microsoft.UI.Xaml.Application.Current is App { IsLoggedIn: true }) FriendsSync.RequestNow();
    }
}
