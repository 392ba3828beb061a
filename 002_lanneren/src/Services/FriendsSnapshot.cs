using System.Globalization;
using System.Text.Json;

namespace lanneren.Services;

/// <summary>A friend's public profile from friends_profile_get: status text and avatar hash.</summary>
internal sealed record FriendProfile(string? Status, string? Avatar);

/// <summary>My side of the friends state: nick and code, privacy bits, badges, status and avatar.</summary>
internal sealed record FriendsMe
{
    public string? Nick { get; init; }
    public string Code { get; init; } = "";
    public bool NeedsNick { get; init; }
    public DateTime? NickNextAt { get; init; }
    public int Privacy { get; init; }
    public bool Banned { get; init; }
    public bool Verified { get; init; }
    public bool Og { get; init; }
    public string? Status { get; init; }
    public string? Avatar { get; init; }
    public string? AvatarPending { get; init; }
}

/// <summary>A friend on my list: state is "ingame", "online", "tray" or "offline"; Game is the game being played.</summary>
internal sealed record FriendEntry(string Pid, string Nick, string State, string Game, bool Verified, bool Pro, bool Og, bool Demo)
{
    /// <summary>The older pages name the friend's id Id.</summary>
    public string Id => Pid;
}

/// <summary>Someone in an invite (either way) or on my block list.</summary>
internal sealed record FriendPeer(string Id, string Nick, bool Demo, bool Verified)
{
    /// <summary>The friends window names the peer's id Pid.</summary>
    public string Pid => Id;
}

/// <summary>What may confirm a friends action on screen (the friends page while it is shown).</summary>
internal interface IFriendsHost
{
    Task<bool> AskAsync(string text, string? primary, bool danger, string glyph);
}

/// <summary>The friends state from the server: my profile, friends, invites, blocks, the count of new shares, notifications.
/// Also holds the small JSON readers every friends reply is read with.</summary>
internal sealed partial class FriendsSnapshot
{
    public static IFriendsHost? Host { get; set; }

    public FriendsMe Me { get; init; } = new();
    public IReadOnlyList<FriendEntry> Friends { get; init; } = Array.Empty<FriendEntry>();
    public IReadOnlyList<FriendPeer> Incoming { get; init; } = Array.Empty<FriendPeer>();
    public IReadOnlyList<FriendPeer> Outgoing { get; init; } = Array.Empty<FriendPeer>();
    public IReadOnlyList<FriendPeer> Blocked { get; init; } = Array.Empty<FriendPeer>();
    /// <summary>Server counter of shares; a change means the share list must be loaded again.</summary>
    public int SharesNew { get; init; }
    public IReadOnlyList<NotificationEntry> Notifications { get; init; } = Array.Empty<NotificationEntry>();
    /// <summary>My invite link, empty when the server gave none.</summary>
    public string? Invite { get; init; }
    /// <summary>The last good state kept while the server cannot be reached.</summary>
    public bool Stale { get; init; }

    public static string Str(JsonElement e, string name, string fallback = "") =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

    public static string? NullableStr(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static double Num(JsonElement e, string name, double fallback = 0)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
    }

    public static int Int(JsonElement e, string name, int fallback = 0) => (int)Num(e, name, fallback);
}
