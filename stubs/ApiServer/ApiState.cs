using System.Text.Json.Nodes;

namespace ApiServer;

/// <summary>
/// The server's in-memory state. Tests fill what the app reads (accounts, catalogues, updater
/// version, notices) and read back what the app sent. Members (friends, bench, BIOS, requests)
/// are created on the first call that names their uid.
/// </summary>
public sealed partial class ApiState
{
    private readonly Dictionary<string, string> _accounts = new(StringComparer.Ordinal);

    /// <summary>Adds a sign-in account. Every account is unpaid: no licence, no trial.</summary>
    public void AddAccount(string username, string password) => _accounts[username] = password;

    internal bool HasAccount(string username) => _accounts.ContainsKey(username);

    internal bool SignsIn(string username, string password) =>
        _accounts.TryGetValue(username, out var known) && known == password;

    /// <summary>Game and app catalogue entries (get_games_lite, get_apps_lite), as JSON objects.</summary>
    public List<JsonObject> GamesLite { get; } = new();

    public List<JsonObject> AppsLite { get; } = new();

    /// <summary>App names for retrieve_distinctApp.</summary>
    public List<string> DistinctApps { get; } = new();

    /// <summary>Game names for get_games_addon_names_list.</summary>
    public List<string> AddonGameNames { get; } = new();

    /// <summary>Process names for get_process_to_suspend and get_excludes_process_to_suspend.</summary>
    public List<string> ProcessesToSuspend { get; } = new();

    public List<string> ExcludesProcessToSuspend { get; } = new();

    /// <summary>The updater version and its download address (updater_version_check, get_update_updater_url).</summary>
    public string UpdaterVersion { get; set; } = "";

    public string UpdaterUrl { get; set; } = "";

    /// <summary>The security notice shown at start (security_notice); null shows none.</summary>
    public (string Pl, string En)? SecurityNotice { get; set; }

    /// <summary>The sensitivity calculator's games and their version (get_sens_calculator).</summary>
    public JsonArray SensGames { get; } = new();

    public string SensVersion { get; set; } = "";

    /// <summary>Beta questions (beta_questions), as JSON objects {id, q, type, ...}.</summary>
    public List<JsonObject> BetaQuestions { get; } = new();

    /// <summary>What the app reported: monitor_oc_report, beta_feedback_submit, friends_report, client_stamp,
    /// online_heartbeat, free_api_login, requests_admin (refused).</summary>
    public List<(string Action, IReadOnlyDictionary<string, string> Fields)> Reports { get; } = new();

    /// <summary>HW dump collection switch and consent version (hwdump_config).</summary>
    public bool HwDumpEnabled { get; set; }

    public string HwDumpConsentVersion { get; set; } = "1";

    /// <summary>The BIOS notice version to accept ("" for none) and its effective date "yyyy-MM-dd".</summary>
    public string BiosNoticeVersion { get; set; } = "";

    public string BiosNoticeEffective { get; set; } = "";

    /// <summary>The consent version BIOS tuning logs must carry (biostune_log_put); "" takes the one the app sends.</summary>
    public string BiosLogConsentVersion { get; set; } = "";

    /// <summary>Server BIOS tuning rules (bios_rules): the sections ddr5am5, ddr4am4, intel, micro, menus, version.</summary>
    public JsonObject BiosRules { get; } = new();

    internal Dictionary<string, Member> Members { get; } = new(StringComparer.Ordinal);

    internal List<Share> Shares { get; } = new();

    internal List<BenchEntry> Bench { get; } = new();

    internal List<HwDump> HwDumps { get; } = new();

    internal List<FriendRequest> Requests { get; } = new();

    internal List<BoardItem> Board { get; } = new();

    internal List<InboxEntry> Inbox { get; } = new();

    private int _nextId;

    internal int NextId() => ++_nextId;

    internal Member Member(string uid)
    {
        if (!Members.TryGetValue(uid, out var member))
        {
            int pid = NextId();
            member = new Member(pid.ToString(), Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)));
            Members[uid] = member;
        }
        return member;
    }

    internal Member? ByPid(string pid) => Members.Values.FirstOrDefault(m => m.Pid == pid);
}

internal sealed class Member
{
    public Member(string pid, string code)
    {
        Pid = pid;
        Code = code;
    }

    public string Pid { get; }
    public string Code { get; set; }
    public string Nick { get; set; } = "";
    /// <summary>When the nick may change again (unix seconds; 0 before the first nick): once per 30 days, its case any time.</summary>
    public long NickNextAt { get; set; }
    public string Status { get; set; } = "";
    public long StatusExpires { get; set; }
    public string Privacy { get; set; } = "";
    public string Avatar { get; set; } = "";
    public Dictionary<string, byte[]> AvatarImages { get; } = new();
    public HashSet<string> Friends { get; } = new();
    public HashSet<string> Invites { get; } = new();
    public HashSet<string> Blocked { get; } = new();
    public List<Notice> Notices { get; } = new();
    public bool BiosShare { get; set; }
    /// <summary>The request board shows me without my nick (requests_profile "anon").</summary>
    public bool BoardAnon { get; set; }
    public Dictionary<string, string> BenchPref { get; } = new()
    {
        ["submit"] = "0", ["show_nick"] = "0", ["show_bios"] = "0", ["show_spec"] = "0",
        ["show_avatar"] = "1", ["show_board"] = "1", ["show_raw"] = "1",
    };
    public string AckedBiosNotice { get; set; } = "";
    public Dictionary<string, BiosLog> BiosLogs { get; } = new(StringComparer.Ordinal);
}

internal sealed record BiosLog(string Log, string Status, string Platform, long At);

internal sealed record Share(int Id, string From, string To, string Kind, string Title, string Summary, string Payload, long At)
{
    /// <summary>What the receiver made of it ("imported", "declined"); "" while new.</summary>
    public string Ack { get; set; } = "";
}

/// <summary>A notification of a member (friends_sync's "notifications").</summary>
internal sealed record Notice(int Id, string Kind, JsonObject Params, long At)
{
    public bool Read { get; set; }
}

internal sealed record BenchEntry(string Pid, string RunId, string Mode, string Suite, string Version, JsonObject Scores, JsonObject Hardware, long At,
    JsonObject? Raw = null, JsonObject? Bios = null);

internal sealed class HwDump
{
    public int Id { get; init; }
    public string Pid { get; init; } = "";
    public string Dump { get; init; } = "";
    public long At { get; init; }
    public List<string> Images { get; } = new();
}

internal sealed class FriendRequest
{
    public int Id { get; init; }
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Categories { get; init; } = "";
    public int Days { get; init; }
    public string Note { get; init; } = "";
    public long At { get; init; }
    public string Status { get; set; } = "pending";
}
