/*
 * Posts a friends action with the session uid through one shared client and maps the JSON reply to
 * a FriendsResult; a missing uid, a null parse or any exception returns a failed result instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

internal static partial class FriendsApi
{
    private static readonly Engine.SwApiClient Api = new Engine.SwApiClient();

    public static async Task<FriendsResult> CallAsync(string action, Dictionary<string, string> fields = null)
    {
        fields ??= new Dictionary<string, string>();
        // Ensure we have a session/uid
        string? uid = await Api.GetUidOrEstablishAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(uid))
            return new FriendsResult { ok = false, error = "No uid" };

        // Written after the caller's entries, so these overwrite any caller-supplied "action" or
        // "uid" keys in the passed dictionary.
        fields["action"] = action;
        fields["uid"] = uid!;

        try
        {
            string raw = await Api.FormPostAsync("/api/friends.php", fields).ConfigureAwait(false);

            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A JSON null reply deserializes to null and is reported below as a bad response.
            var parsed = JsonSerializer.Deserialize<FriendsResult>(raw, opts);
            if (parsed != null)
                return parsed;

            return new FriendsResult { ok = false, error = "Bad response" };
        }
        catch (Exception ex)
        {
            return new FriendsResult { ok = false, error = ex.Message };
        }
    }
}
