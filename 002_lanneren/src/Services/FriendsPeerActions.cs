using System.Threading.Tasks;

namespace lanneren.Services;

/// <summary>Remove, block and report one person on the friends server; true when the server took it. Each then asks for a
/// friends sync, as the page's own actions do, so the lists show what the server did.</summary>
internal sealed class FriendsPeerActions
{
    public Task<bool> RemoveAsync(string pid) => RunAsync("friends_remove", pid);

    public Task<bool> BlockAsync(string pid) => RunAsync("friends_block", pid);

    public Task<bool> ReportAsync(string pid) => RunAsync("friends_report", pid);

    private static async Task<bool> RunAsync(string action, string pid)
    {
        bool ok = (await FriendsApi.ByPid(action, pid)).Ok;
        FriendsSync.RequestNow();
        return ok;
    }
}

/// <summary>Friends changes reach the account's page through the next friends sync of a signed-in account.</summary>
internal sealed class FriendsAccountPush
{
    public void PushIfLoggedIn()
    {
        if (Microsoft.UI.Xaml.Application.Current is App { IsLoggedIn: true }) FriendsSync.RequestNow();
    }
}
