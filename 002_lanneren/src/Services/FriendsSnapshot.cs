using System.Globalization;
using System.Text.Json;

namespace lanneren.Services;

/// <summary>A friend's public profile from friends_profile_get: status text and avatar hash.</summary>
internal sealed record FriendProfile(string? Status, string? Avatar);

/// <summary>The friends state from the server (friends_sync): my profile, friends, requests, shares.
/// Also holds the small JSON readers every friends reply is read with.</summary>
internal sealed class FriendsSnapshot
{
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
