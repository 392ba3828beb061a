using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lanneren.Services;

/// <summary>Reply of the friends API (api/friends.php): "ok", "error" and whatever else the action
/// returns, reachable through <see cref="Root"/>.</summary>
public sealed class FriendsResult
{
    public bool ok { get; set; }
    public string error { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Rest { get; set; } = new();

    /// <summary>A failed reply made on this side (busy, no connection); a reason goes where the server puts it.</summary>
    public static FriendsResult Fail(string error, string reason = "")
    {
        var r = new FriendsResult { ok = false, error = error };
        if (reason.Length > 0) r.Rest["reason"] = JsonSerializer.SerializeToElement(reason);
        return r;
    }

    [JsonIgnore] public bool Ok => ok;
    [JsonIgnore] public string Error => error;

    /// <summary>The other fields of the reply as one JSON object (empty when there are none).</summary>
    [JsonIgnore] public JsonElement Root => _root ??= JsonSerializer.SerializeToElement(Rest ?? new Dictionary<string, JsonElement>());
    private JsonElement? _root;
}
