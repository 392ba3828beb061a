using System.Globalization;
using System.Reflection;
using lanneren.Core;

namespace lanneren.Services;

// The request board (ideas, bugs, game and app wishes) the Requests page reads and writes, in the
// generation of RequestsView.xaml.cs, .2.cs and .4-.7: each call is one "requests_*" action
// through FriendsApi, and the reply is read with Str/Int/Long (list: user, admin, left, counts,
// items, more; an item: id, cat, title, body, author, created, status, score, ups, downs, my, ...).
internal static partial class RequestsApi
{
    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The board's categories, as RequestsWindow names them (Categories above are the friend-request workflow's).</summary>
    public static readonly string[] BoardCategories = { "game", "app", "feature", "bug", "other" };

    private static Task<FriendsResult> Board(string action, Dictionary<string, string> fields)
    {
        fields["lang"] = FriendsApi.Lang();
        return FriendsApi.CallAsync(action, fields);
    }

    /// <summary>One page of the board: category, sort ("top", "new"), status ("all", ...), search text, offset, page size.</summary>
    public static Task<FriendsResult> ListAsync(string cat, string sort, string status, string q, int offset, int limit) =>
        Board("requests_list", new()
        {
            ["cat"] = cat ?? "", ["sort"] = sort ?? "", ["status"] = status ?? "", ["q"] = q ?? "",
            ["offset"] = N(offset), ["limit"] = N(limit),
        });

    /// <summary>One request ("item") with its comments.</summary>
    public static Task<FriendsResult> GetAsync(int id) => Board("requests_get", new() { ["id"] = N(id) });

    /// <summary>My vote on a request: 1 up, -1 down, 0 none; the reply carries the new counts.</summary>
    public static Task<FriendsResult> VoteAsync(int id, int dir) => Board("requests_vote", new() { ["id"] = N(id), ["dir"] = N(dir) });

    public static Task<FriendsResult> FollowAsync(int id, bool follow) =>
        Board("requests_follow", new() { ["id"] = N(id), ["follow"] = follow ? "1" : "0" });

    public static Task<FriendsResult> CommentAsync(int id, string text) => Board("requests_comment", new() { ["id"] = N(id), ["text"] = text ?? "" });

    /// <summary>A new request; a bug report may carry the app version and the tail of the log.</summary>
    public static Task<FriendsResult> CreateAsync(string cat, string title, string body, string? appVer, string? diag)
    {
        var fields = new Dictionary<string, string> { ["cat"] = cat ?? "", ["title"] = title ?? "", ["body"] = body ?? "" };
        if (appVer != null) fields["app_ver"] = appVer;
        if (diag != null) fields["diag"] = diag;
        return Board("requests_create", fields);
    }

    /// <summary>My board identity ("me"); with a value, first sets whether my name is hidden.</summary>
    public static Task<FriendsResult> ProfileAsync(bool? anon = null)
    {
        var fields = new Dictionary<string, string>();
        if (anon.HasValue) fields["anon"] = anon.Value ? "1" : "0";
        return Board("requests_profile", fields);
    }

    /// <summary>A team action on the board ("delete", "hide", "status", "category", "ban", "comment_hide", ...).</summary>
    public static Task<FriendsResult> AdminAsync(string op, Dictionary<string, string> fields)
    {
        var all = new Dictionary<string, string>(fields ?? new()) { ["op"] = op ?? "" };
        return Board("requests_admin", all);
    }

    /// <summary>Reports a request or a comment (type "request"/"comment"); probe and token answer a captcha the server asked for.</summary>
    public static Task<FriendsResult> ReportAsync(string type, int id, string reason, string note, string? probe, string? token)
    {
        var fields = new Dictionary<string, string> { ["type"] = type ?? "", ["id"] = N(id), ["reason"] = reason ?? "", ["note"] = note ?? "" };
        if (probe != null) fields["probe"] = probe;
        if (token != null) fields["token"] = token;
        return Board("requests_report", fields);
    }

    public static string AppVersion() => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>The last <paramref name="maxBytes"/> of the app's trace log, "" when there is none.</summary>
    public static string ProbeLogTail(int maxBytes)
    {
        try
        {
            using var stream = new FileStream(LiveTraceLog.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > maxBytes) stream.Seek(-maxBytes, SeekOrigin.End);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }
}
