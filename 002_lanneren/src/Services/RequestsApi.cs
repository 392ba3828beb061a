/*
 * Builds a string-keyed body for each request endpoint and passes it to FriendsApi.CallAsync
 * through the private Call helper, returning that FriendsResult task unchanged. Numbers are sent
 * as ToString text, and some null strings are replaced by defaults before sending. Tuple sequences
 * are flattened into one string, with '~' between fields and '^' or ',' between entries. The Str,
 * Int and Long readers forward to FriendsSnapshot for parsing response elements.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace lanneren.Services;

/// <summary>Thin client for the friend-request workflow on top of FriendsApi.</summary>
internal static partial class RequestsApi
{
    /// <summary>
    /// Fixed category identifiers; Categories_Get joins them into the comma-separated form that
    /// RequestSendAsync's categoriesCsv parameter takes.
    /// </summary>
    public static readonly string[] Categories =
    {
        "NaturalLearning", "EmergentCreativity", "GuidedDiscovery", "CriticalSetbacks", "FreeRoaming",
        "WebBuilding", "ProblemSolving", "CreativeExpression", "IdentityAndCognitiveGrowth",
        "CommunitySimulation", "EconomicLearning", "BehavioralIntelligence", "DistributedCooperation",
        "AdaptiveSocialDynamics", "EmergentTools", "IdleGameplay", "AdaptiveCompanions",
        "EconomyAndMarketplace", "ComplexCommunitySimulation", "IntelligentBuilds"
    };

    public static string Str(JsonElement e, string name) => FriendsSnapshot.Str(e, name);
    public static int Int(JsonElement e, string name) => FriendsSnapshot.Int(e, name);
    /// <summary>
    /// The explicit cast converts whatever numeric type FriendsSnapshot.Num returns to long.
    /// </summary>
    public static long Long(JsonElement e, string name) => (long)FriendsSnapshot.Num(e, name);

    /// <summary>
    /// Every endpoint method in this class goes through here, handing over its body dictionary as
    /// built.
    /// </summary>
    private static Task<FriendsResult> Call(string path, Dictionary<string, string?> b)
        => FriendsApi.CallAsync(path, b);

    /// <summary>
    /// Joins in array order with no spaces, e.g. "NaturalLearning,EmergentCreativity,...".
    /// </summary>
    public static string Categories_Get()
        => string.Join(",", Categories);

    public static Task<FriendsResult> RequestSendAsync(string friendPublicKey, string categoriesCsv, int daysDuration, string note)
    {
        // A null note is sent as an empty string, while friendPublicKey and categoriesCsv are
        // passed as given.
        var b = new Dictionary<string, string?>
        {
            ["friendPublicKey"] = friendPublicKey,
            ["categories"]      = categoriesCsv,
            ["days"]            = daysDuration.ToString(),
            ["note"]            = note ?? "",
        };
        return Call("/api/requests/send", b);
    }

    /// <summary>
    /// Accept, decline and revoke each send only the id, as decimal text under "requestId".
    /// </summary>
    public static Task<FriendsResult> RequestAcceptAsync(int id) => Call("/api/requests/accept", new() { ["requestId"] = id.ToString() });
    public static Task<FriendsResult> RequestDeclineAsync(int id) => Call("/api/requests/decline", new() { ["requestId"] = id.ToString() });
    public static Task<FriendsResult> RequestRevokeAsync(int id)  => Call("/api/requests/revoke",  new() { ["requestId"] = id.ToString() });

    public static Task<FriendsResult> RequestEmergencyAsync(int id, string kind, int extendDays = 0, string reason = "")
    {
        // A null kind falls back to "unlock", so RequestEmergencyAsync(5, null) sends kind
        // "unlock", days "0" and reason "".
        var b = new Dictionary<string, string?>
        {
            ["requestId"] = id.ToString(),
            ["kind"]      = kind ?? "unlock",
            ["days"]      = extendDays.ToString(),
            ["reason"]    = reason ?? "",
        };
        return Call("/api/requests/emergency", b);
    }

    /// <summary>
    /// Listing takes no parameters, so the body is an empty dictionary.
    /// </summary>
    public static Task<FriendsResult> RequestListOutgoingAsync() => Call("/api/requests/list-outgoing", new());

    public static Task<FriendsResult> RequestDisconnectAsync(int pendingLocks, int pendingUnlocks)
    {
        var b = new Dictionary<string, string?>
        {
            ["pendingLocks"]   = pendingLocks.ToString(),
            ["pendingUnlocks"] = pendingUnlocks.ToString(),
        };
        return Call("/api/requests/disconnect", b);
    }

    public static Task<FriendsResult> RequestDisconnectHoldsAsync(
        IEnumerable<(string userKey, int count, int offsetMinutes)> holds)
    {
        var parts = new List<string>();
        // Each hold becomes userKey~count~offsetMinutes and entries are joined with '^', e.g.
        // ("a",2,30) and ("b",1,-60) give "a~2~30^b~1~-60"; an empty sequence sends "".
        foreach (var (k, c, o) in holds) parts.Add($"{k}~{c}~{o}");
        var b = new Dictionary<string, string?> { ["holds"] = string.Join("^", parts) };
        return Call("/api/requests/disconnect-holds", b);
    }

    public static Task<FriendsResult> RequestPauseIntervalsAsync(IEnumerable<(string userKey, string pausedAtUtc, string resumeAtUtc)> entries)
    {
        var parts = new List<string>();
        // Same layout as the holds call, userKey~pausedAtUtc~resumeAtUtc joined by '^', with the
        // timestamp strings sent exactly as supplied.
        foreach (var (k, p, r) in entries) parts.Add($"{k}~{p}~{r}");
        var b = new Dictionary<string, string?> { ["entries"] = string.Join("^", parts) };
        return Call("/api/requests/pause-intervals", b);
    }

    public static Task<FriendsResult> RequestInboxAsync() => Call("/api/requests/inbox", new());

    /// <summary>
    /// Ids are comma-joined, e.g. [3,7] gives "3,7"; RequestAckAsync sends the same format.
    /// </summary>
    public static Task<FriendsResult> RequestMarkReadAsync(IEnumerable<int> ids)
        => Call("/api/requests/mark-read", new() { ["ids"] = string.Join(",", ids) });

    public static Task<FriendsResult> RequestAckAsync(IEnumerable<int> ids)
        => Call("/api/requests/ack", new() { ["ids"] = string.Join(",", ids) });

    /// <summary>
    /// A null kind becomes "" here, unlike RequestEmergencyAsync, which substitutes "unlock"; a
    /// negative delta is sent as signed text.
    /// </summary>
    public static Task<FriendsResult> RequestResyncEmergencyAsync(int requestId, string kind, int delta)
        => Call("/api/requests/resync-emergency", new()
           {
               ["requestId"] = requestId.ToString(),
               ["kind"]      = kind ?? "",
               ["delta"]     = delta.ToString(),
           });

    public static Task<FriendsResult> RequestResyncHoldsAsync(IEnumerable<(int requestId, int count)> entries)
    {
        var parts = new System.Collections.Generic.List<string>();
        // Pairs become requestId~count, but entries are separated by ',' rather than '^', e.g.
        // (12,3) and (15,1) give "12~3,15~1".
        foreach (var (id, cnt) in entries) parts.Add($"{id}~{cnt}");
        var b = new Dictionary<string, string?> { ["entries"] = string.Join(",", parts) };
        return Call("/api/requests/resync-holds", b);
    }
}
