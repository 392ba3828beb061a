using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// What the app only reads (release, changelog, alerts, Minecraft and app catalogues, PRO process
/// lists), empty until the host or a test adds it, and the server's own side of the support tickets,
/// sign-in codes and sessions and the BIOS phone rooms.
/// </summary>
public sealed partial class ApiState
{
    /// <summary>The newest published app version (app_version_check); "" when unknown.</summary>
    public string AppVersion { get; set; } = "";

    /// <summary>The latest changelog line (get_changelog).</summary>
    public string Changelog { get; set; } = "";

    /// <summary>Server alerts (get_alerts), as JSON objects of the app's Alert fields.</summary>
    public List<JsonObject> Alerts { get; } = new();

    /// <summary>Game names for retrieve_distinctGame.</summary>
    public List<string> DistinctGames { get; } = new();

    /// <summary>The process lists of the PRO catalogue by action name (get_process_to_kill_for_pro, FetchList, ...).</summary>
    public Dictionary<string, List<string>> ProcessLists { get; } = new(StringComparer.Ordinal);

    /// <summary>Minecraft versions (minecraft_versions).</summary>
    public List<string> MinecraftVersions { get; } = new();

    /// <summary>The loader ids of a Minecraft version, "forge=..|fabric=..|neoforge=.." (minecraft_loaders).</summary>
    public Dictionary<string, string> MinecraftLoaders { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Mod packs by id: the pack's download and the id of its base (minecraft_mods_url, minecraft_mods_baseid).</summary>
    public Dictionary<string, (string Url, string BaseId)> MinecraftPacks { get; } = new(StringComparer.Ordinal);

    /// <summary>The download of a pack's base by base id (minecraft_mods_base_url).</summary>
    public Dictionary<string, string> MinecraftBases { get; } = new(StringComparer.Ordinal);

    /// <summary>The instruction lines of an app in a language (get_app_instructions).</summary>
    public Dictionary<(string Id, string Lang), List<string>> AppInstructions { get; } = new();

    private readonly Dictionary<string, string> _loginCodes = new(StringComparer.Ordinal);

    /// <summary>A one-time sign-in code of an account added with AddAccount (redeem_login_code).</summary>
    public void AddLoginCode(string code, string username) => _loginCodes[code] = username;

    /// <summary>"username|password" of the code's account, once; null for an unknown or used code.</summary>
    internal string? RedeemLoginCode(string code) =>
        _loginCodes.Remove(code, out var username) && _accounts.TryGetValue(username, out var password) ? username + "|" + password : null;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Secret, string User)> _autoLogins = new(StringComparer.Ordinal);

    /// <summary>Opens a browser/QR sign-in session for the app's secret (autologin_start); its id.</summary>
    internal string OpenAutoLogin(string secret)
    {
        string id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _autoLogins[id] = (secret, "");
        return id;
    }

    /// <summary>What the session's sign-in page does once someone signs in there: the account added with
    /// AddAccount is confirmed for the open session; false for an unknown or confirmed session or account.</summary>
    public bool ConfirmAutoLogin(string session, string username) =>
        _accounts.ContainsKey(username) && _autoLogins.TryGetValue(session, out var s) && s.User.Length == 0
        && _autoLogins.TryUpdate(session, (s.Secret, username), s);

    /// <summary>"ready" once an account is confirmed, "waiting" before; "expired" for an unknown session or another secret.</summary>
    internal string AutoLoginStatus(string session, string secret) =>
        !_autoLogins.TryGetValue(session, out var s) || s.Secret != secret ? "expired" : s.User.Length > 0 ? "ready" : "waiting";

    /// <summary>"username|password" of the confirmed account, once; null before the confirmation or for another secret.</summary>
    internal string? TakeAutoLogin(string session, string secret) =>
        _autoLogins.TryGetValue(session, out var s) && s.Secret == secret && s.User.Length > 0 && _autoLogins.TryRemove(session, out _)
        && _accounts.TryGetValue(s.User, out var password) ? s.User + "|" + password : null;

    internal Dictionary<string, string> Captchas { get; } = new(StringComparer.Ordinal);

    /// <summary>The answer of a captcha the server handed out (what its image shows); null when unknown or used.</summary>
    public string? CaptchaAnswer(string token) => Captchas.TryGetValue(token, out var code) ? code : null;

    internal List<Ticket> Tickets { get; } = new();

    /// <summary>The support team answers ticket <paramref name="code"/>; false when there is none.</summary>
    public bool StaffReply(string code, string text)
    {
        Ticket? ticket = Tickets.FirstOrDefault(t => t.Code == code);
        ticket?.Messages.Add(new TicketMessage(NextId(), "staff", "Support", text, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        return ticket != null;
    }

    internal Dictionary<string, PhoneRoom> PhoneRooms { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// What the phone page posts into a BIOS session's room (kinds "change_done", "change_undo", "note",
    /// "no_boot", "done"); false when the room is not open. "done" finishes the session.
    /// </summary>
    public bool PhoneEvent(string session, string kind, string key = "", string text = "")
    {
        if (!PhoneRooms.TryGetValue(session, out var room) || !room.IsOpen) return false;
        room.Events.Add(new PhoneEventEntry(room.Events.Count + 1, kind, key, text));
        if (kind == "done") room.Status = "finished";
        return true;
    }
}

internal sealed class Ticket(int id, string code, string owner, string subject)
{
    public int Id { get; } = id;
    public string Code { get; } = code;
    public string Owner { get; } = owner;
    public string Subject { get; } = subject;
    public List<TicketMessage> Messages { get; } = new();
}

internal sealed record TicketMessage(int Id, string Author, string AuthorName, string Body, long Created);

internal sealed class PhoneRoom(string owner, string package, long expires)
{
    public string Owner { get; } = owner;
    public string Package { get; set; } = package;
    public long Expires { get; } = expires;
    public string Status { get; set; } = "open";
    public List<PhoneEventEntry> Events { get; } = new();
    public bool IsOpen => Status == "open" && Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

internal sealed record PhoneEventEntry(int Id, string Kind, string Key, string Text);
