using System.Globalization;
using System.Text.Json;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Services;

// The watcher half of RequestsNotify: polls the request inbox (RequestsApi.RequestInboxAsync:
// comments and status changes on the board requests I follow) for the signed-in account, every
// minute while the window is shown, every five minutes from the tray, not while a game is in
// front; new entries are posted to NotifyCenter once the first list has been seen. Read and
// hidden go back to the server (mark-read, ack).
internal static partial class RequestsNotify
{
    static RequestsNotify()
    {
        VisibleEvery = TimeSpan.FromMinutes(1);
        TrayEvery = TimeSpan.FromMinutes(5);
        InGameRecheck = TimeSpan.FromSeconds(30);
        FreshEnough = TimeSpan.FromSeconds(20);
        Items = Array.Empty<RequestNotification>();
    }

    public static int Unread => Items.Count(i => !i.Read);

    public static void Start()
    {
        if (_timer != null) return;
        _timer = new System.Threading.Timer(_ => _ = PollAsync(), null, TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
    }

    public static string Text(RequestNotification n)
    {
        string L(string key, string fallback) => LangExtension.Get(key, fallback);
        return n.Kind switch
        {
            "comment" => string.Format(L("req_notif_comment", "{0} skomentował(a) „{1}”."), n.Actor, n.Title),
            "status" => string.Format(L("req_notif_status", "„{0}”: nowy status {1}."), n.Title, n.Extra),
            _ => n.Title,
        };
    }

    internal static async Task PollAsync()
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        TimeSpan next = VisibleEvery;
        try
        {
            if (NotifyCenter.InGame()) { next = InGameRecheck; return; }
            next = MainShown() ? VisibleEvery : TrayEvery;
            string account = new SwApiClient().GetLoginData()[0];
            // Another account (or none) on this PC starts from an empty inbox whose first list is not announced, as FriendsSync starts afresh per account.
            if (!string.Equals(account, _account, StringComparison.OrdinalIgnoreCase)) { _account = account; Items = Array.Empty<RequestNotification>(); _primed = false; _lastListUtc = default; Changed?.Invoke(); }
            if (account.Length == 0 || DateTime.UtcNow - _lastListUtc < FreshEnough) return;
            int epoch = Volatile.Read(ref _epoch);
            FriendsResult r = await RequestsApi.RequestInboxAsync().ConfigureAwait(false);
            if (!r.Ok || epoch != Volatile.Read(ref _epoch)) return;
            var list = r.Root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(Read).ToList() : new List<RequestNotification>();
            var before = Items.Select(i => i.Id).ToHashSet();
            _lastListUtc = DateTime.UtcNow;
            Items = list;
            if (_primed)
                foreach (var n in list.Where(n => !n.Read && !before.Contains(n.Id)))
                    NotifyCenter.Post(new NotifyItem(NotifyPrefs.Source.Requests, n.Title, Text(n), "info", App.ActivateWindow));
            _primed = true;
            Changed?.Invoke();
        }
        catch (Exception ex) { LiveTraceLog.Log("requests", "inbox failed: " + ex.GetType().Name); }
        finally
        {
            Volatile.Write(ref _running, 0);
            try { _timer?.Change(next, Timeout.InfiniteTimeSpan); } catch (ObjectDisposedException) { }
        }
    }

    public static async Task MarkReadAsync()
    {
        var ids = Items.Where(i => !i.Read).Select(i => i.Id).ToList();
        if (ids.Count == 0) return;
        Interlocked.Increment(ref _epoch);
        if (!(await RequestsApi.RequestMarkReadAsync(ids).ConfigureAwait(false)).Ok) return;
        Items = Items.Select(i => ids.Contains(i.Id) ? i with { Read = true } : i).ToList();
        Changed?.Invoke();
    }

    /// <summary>Hides one entry (its id) or "all".</summary>
    public static async Task HideAsync(string id)
    {
        var ids = id == "all" ? Items.Select(i => i.Id).ToList()
            : int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int one) ? new List<int> { one } : new List<int>();
        if (ids.Count == 0) return;
        Interlocked.Increment(ref _epoch);
        if (!(await RequestsApi.RequestAckAsync(ids).ConfigureAwait(false)).Ok) return;
        Items = Items.Where(i => !ids.Contains(i.Id)).ToList();
        Changed?.Invoke();
    }

    private static RequestNotification Read(JsonElement e) => new(
        RequestsApi.Int(e, "id"), RequestsApi.Int(e, "request_id"), RequestsApi.Str(e, "kind"), RequestsApi.Str(e, "actor"),
        RequestsApi.Str(e, "extra"), RequestsApi.Str(e, "title"), DateTimeOffset.FromUnixTimeSeconds(RequestsApi.Long(e, "at")).UtcDateTime,
        RequestsApi.Int(e, "read") == 1);

    private static bool MainShown()
    {
        try { return App.ResolveMainWindow()?.Visible == true; }
        catch (Exception) { return false; }
    }
}
