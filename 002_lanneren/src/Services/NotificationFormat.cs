using lanneren.Core;

namespace lanneren.Services;

/// <summary>The members of NotificationFormat (FriendsPresence.cs holds its empty shell). How a friends notification (NotificationEntry) reads: its text, tone ("good", "warn",
/// "info"), age, where it leads, and whether its link is a plain site path.</summary>
internal static partial class NotificationFormat
{
    private static string L(string key, string fallback) => LangExtension.Get(key, fallback);

    private static string P(NotificationEntry n, string name) => n.Params.TryGetValue(name, out var v) ? v ?? "" : "";

    public static string Text(NotificationEntry n) => n.Kind switch
    {
        "friend_invite" => string.Format(L("friends_invite_from", "{0} zaprasza Cię do znajomych."), P(n, "nick")),
        "friend_accepted" => string.Format(L("friends_accepted_by", "{0} przyjął(a) zaproszenie."), P(n, "nick")),
        "share_received" => string.Format(L("friends_shared_by", "{0} coś Ci udostępnił(a)."), P(n, "nick")),
        _ => P(n, "text"),
    };

    /// <summary>The toast line is the entry's text.</summary>
    public static string ToastText(NotificationEntry n) => Text(n);

    public static string Tone(NotificationEntry n) => n.Kind switch
    {
        "friend_accepted" or "share_received" => "good",
        "staff_message" => "warn",
        _ => P(n, "tone") is "good" or "warn" ? P(n, "tone") : "info",
    };

    /// <summary>Entries the friends page shows (the others open the account site).</summary>
    public static bool OpensFriends(NotificationEntry n) => n.Kind is "friend_invite" or "friend_accepted" or "share_received";

    public static string When(DateTime utc)
    {
        TimeSpan ago = DateTime.UtcNow - utc;
        if (ago < TimeSpan.FromMinutes(1)) return L("notif_now", "teraz");
        if (ago < TimeSpan.FromHours(1)) return (int)ago.TotalMinutes + " min";
        if (ago < TimeSpan.FromDays(1)) return (int)ago.TotalHours + " h";
        return utc.ToLocalTime().ToString("d");
    }

    /// <summary>Only a path on the site: one leading '/', no scheme, host, backslash, spaces or control characters.</summary>
    public static bool IsSafeHref(string? href) =>
        !string.IsNullOrEmpty(href) && href[0] == '/' && !href.StartsWith("//", StringComparison.Ordinal)
        && href.All(c => c > ' ' && c != '\\' && c != ':' && c != 0x7f);
}
