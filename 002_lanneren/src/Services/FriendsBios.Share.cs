using System.Collections.Generic;
using System.Threading.Tasks;

namespace lanneren.Services;

// Whether my BIOS readings are on my player card: -1 until the server has said, then 0 or 1.
internal static partial class FriendsBios
{
    public static int Share { get; private set; } = -1;

    public static event Action? ShareChanged;

    public static async Task RefreshShareAsync()
    {
        var r = await FriendsApi.CallAsync("friends_bios_share_get", new Dictionary<string, string>());
        if (!r.Ok) return;
        Share = FriendsSnapshot.Int(r.Root, "share") == 1 ? 1 : 0;
        ShareChanged?.Invoke();
    }

    /// <summary>True when the server took the new choice.</summary>
    public static async Task<bool> SetShareAsync(bool on)
    {
        var r = await FriendsApi.CallAsync("friends_bios_share_set", new Dictionary<string, string> { ["share"] = on ? "1" : "0" });
        if (!r.Ok) return false;
        Share = on ? 1 : 0;
        ShareChanged?.Invoke();
        return true;
    }
}
