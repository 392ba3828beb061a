using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Services;

// The public half of FriendsSync and its poll (friends_sync through FriendsApi): Start arms a
// one-shot timer that each cycle rearms; a good reply becomes Current and LastGood, a refused or
// failed one keeps LastGood (marked Stale) and says why in Status ("banned", "auth",
// "unavailable"; "ok" after a good reply). Changed fires on the timer thread.
internal static partial class FriendsSync
{
    private const double PollSeconds = 30;
    private static FriendsSnapshot? _lastGood;
    private static string _lastHash = "";

    public static event Action Changed
    {
        add
        {
            Action seen = ReadChangedHandlers();
            while (true)
            {
                Action next = (Action)CombineHandlers(seen, value);
                Action was = ExchangeHandlers(ref _changedHandlers, next, seen);
                if (ReferenceEquals(was, seen)) return;
                seen = was;
            }
        }
        remove
        {
            Action seen = ReadChangedHandlersForRemove();
            while (true)
            {
                Action next = (Action)RemoveHandler(seen, value);
                Action was = ExchangeHandlersForRemove(ref _changedHandlers, next, seen);
                if (ReferenceEquals(was, seen)) return;
                seen = was;
            }
        }
    }

    /// <summary>The friends state to show: the last reply, or the last good one marked Stale while the server fails; null before the first reply.</summary>
    public static FriendsSnapshot? Current { get => ReadCurrentValue(); private set => _currentValue = value; }

    /// <summary>The last state the server gave, kept through failures.</summary>
    public static FriendsSnapshot? LastGood => _lastGood;

    /// <summary>"ok", "banned", "auth" or "unavailable"; null before the first poll.</summary>
    public static string Status { get => ReadStatusValue(); private set => _statusValue = value; }

    /// <summary>Something waits for me: an invite or a new share.</summary>
    public static bool HasAttention => GetCurrent() is { } s && (GetPeerCount(GetIncoming(s)) > 0 || GetSharesNew(s) > 0);

    public static void Start()
    {
        if (GetTimerForStart() != null) return;
        _timer = CreateTimer(_ => _ = PollAsync(), null, SecondsToSpan(1), InfinitePeriodForStart());
    }

    /// <summary>Polls now; a second request within three seconds waits 1.5 s so a burst of actions costs one poll.</summary>
    public static void RequestNow()
    {
        var timer = GetTimerForRequest();
        if (timer == null) return;
        DateTime now = DateTime.UtcNow;
        double due = now - _lastForceUtc < TimeSpan.FromSeconds(3) ? 1500 : 0;
        _lastForceUtc = now;
        _forceNext = true;
        try { ChangeTimer(timer, MillisecondsToSpan(due), InfinitePeriodForRequest()); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>One cycle: the account's state from the server, then the toasts for what is new, then Changed.</summary>
    internal static async Task PollAsync()
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        IncrementValue(ref EpochRef(null, 0, null));
        try
        {
            string? account = Account();
            if (account != _account)
            {
                _account = account;
                _lastGood = null;
                _lastHash = "";
                Current = null;
            }
            if (account == null)
            {
                Publish(null, "auth", "");
                return;
            }
            FriendsResult r = await FriendsApi.CallAsync("friends_sync", new Dictionary<string, string> { ["lang"] = FriendsApi.Lang() }).ConfigureAwait(false);
            if (account != _account) return;
            if (r.Ok)
            {
                FriendsSnapshot snap = Read(r.Root);
                FriendsSnapshot? before = _lastGood;
                _lastGood = snap;
                Publish(snap, snap.Me.Banned ? "banned" : "ok", Hash(r.Root.GetRawText()));
                if (before != null) Announce(before, snap);
            }
            else
            {
                string status = r.Error is "banned" or "auth" ? r.Error : "unavailable";
                Publish(_lastGood == null ? null : Stale(_lastGood), status, "stale");
            }
        }
        catch (Exception ex)
        {
            LiveTraceLog.Log("friends", "sync failed: " + ex.GetType().Name);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
            try { GetTimerForStart()?.Change(SecondsToSpan(PollSeconds), InfinitePeriodForStart()); }
            catch (ObjectDisposedException) { }
        }
    }

    private static void Publish(FriendsSnapshot? snap, string status, string hash)
    {
        // Changed fires only when the reply or the status changed, or a caller asked for this poll.
        bool same = hash == _lastHash && status == Status && !_forceNext;
        _forceNext = false;
        _lastHash = hash;
        SetCurrent(snap);
        SetStatus(status);
        if (same) return;
        Action handlers = ReadChangedHandlersForRaise();
        if (handlers != null) InvokeAction(handlers);
    }

    /// <summary>The signed-in account (lowercase), or null when nobody is signed in.</summary>
    private static string? Account()
    {
        string[] login = GetLoginData(GetApi());
        string name = login.Length > 0 ? login[0] : "";
        if (IsBlank(name) && GetApplication() is App app) name = GetUsername(app);
        return IsBlank(name) ? null : LowerAccount(TrimText(name));
    }

    private static string Hash(string text)
    {
        byte[] digest = ComputeSha256(GetBytes(GetUtf8(), text));
        return LowerHex(ToHex(digest, 0, 8));
    }

    /// <summary>Toasts for invites, notifications and shares that were not in the previous state.</summary>
    private static void Announce(FriendsSnapshot before, FriendsSnapshot now)
    {
        HashSet<string> knownPeers = CreateKeySet(SelectPeerKeys(GetIncomingPeers(before), p => p.Id), GetOrdinalComparer());
        FriendPeer? peer = FindPeer(GetIncomingForLookup(now), p => !knownPeers.Contains(p.Id));
        if (peer != null)
            PostNotification(CreateNotifyItem(NotifyPrefs.Source.Friends, Localize("friends_incoming", "Zaproszenie do znajomych"),
                FormatText(LocalizeFormat("friends_invite_from", "{0} zaprasza Cię do znajomych."), GetNick(peer)), "info", App.ActivateWindow), null);

        HashSet<string> knownNotes = CreateKeySet(SelectEntryKeys(GetNotifications(before), n => n.Id), GetOrdinalComparer());
        NotificationEntry? note = FindEntry(GetNotifications(now), n => !n.Read && !knownNotes.Contains(n.Id));
        if (note != null)
            PostNotification(CreateNotifyItem(OpensFriends(note) ? NotifyPrefs.Source.Friends : NotifyPrefs.Source.Account,
                Localize("notif_title", "Powiadomienia"), GetToastText(note), GetTone(note), App.ActivateWindow), null);

        if (GetSharesNewForToast(now) > GetSharesNewForBadge(before))
            PostNotification(CreateNotifyItem(NotifyPrefs.Source.Shares, Localize("friends_share_toast_title", "Nowe udostępnienie"),
                Localize("friends_share_toast_body", "Znajomy coś Ci wysłał."), "good", App.ActivateWindow), null);
    }

    private static FriendsSnapshot Stale(FriendsSnapshot s) => new()
    {
        Me = s.Me, Friends = s.Friends, Incoming = s.Incoming, Outgoing = s.Outgoing, Blocked = s.Blocked,
        SharesNew = s.SharesNew, Notifications = s.Notifications, Invite = s.Invite, Stale = true,
    };

    /// <summary>Reads the friends_sync reply.</summary>
    internal static FriendsSnapshot Read(JsonElement root)
    {
        JsonElement me = Prop(root, "me");
        long nextAt = (long)FriendsSnapshot.Num(me, "nick_next_at");
        return new FriendsSnapshot
        {
            Me = new FriendsMe
            {
                Nick = FriendsSnapshot.NullableStr(me, "nick"),
                Code = FriendsSnapshot.Str(me, "code"),
                NeedsNick = Bool(me, "needs_nick"),
                NickNextAt = nextAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(nextAt).UtcDateTime : null,
                Privacy = FriendsSnapshot.Int(me, "privacy"),
                Banned = Bool(me, "banned"),
                Verified = Bool(me, "verified"),
                Og = Bool(me, "og"),
                Status = FriendsSnapshot.NullableStr(me, "status"),
                Avatar = FriendsSnapshot.NullableStr(me, "av"),
                AvatarPending = FriendsSnapshot.NullableStr(me, "av_pending"),
            },
            Friends = Items(root, "friends", f => new FriendEntry(FriendsSnapshot.Str(f, "pid"), FriendsSnapshot.Str(f, "nick"),
                FriendsSnapshot.Str(f, "state", "offline"), FriendsSnapshot.Str(f, "game"), Bool(f, "verified"), Bool(f, "pro"), Bool(f, "og"), Bool(f, "demo"))),
            Incoming = Items(root, "incoming", Peer),
            Outgoing = Items(root, "outgoing", Peer),
            Blocked = Items(root, "blocked", Peer),
            SharesNew = FriendsSnapshot.Int(root, "shares_new"),
            Notifications = Items(root, "notifications", n => new NotificationEntry
            {
                Id = FriendsSnapshot.Str(n, "id"),
                Kind = FriendsSnapshot.Str(n, "kind"),
                Params = Prop(n, "params") is { ValueKind: JsonValueKind.Object } p
                    ? p.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.ValueKind == JsonValueKind.String ? x.Value.GetString() ?? "" : x.Value.GetRawText())
                    : new Dictionary<string, string>(),
                Read = Bool(n, "read"),
                Href = FriendsSnapshot.NullableStr(n, "href"),
                CreatedUtc = DateTimeOffset.FromUnixTimeSeconds((long)FriendsSnapshot.Num(n, "at")).UtcDateTime,
            }),
            Invite = FriendsSnapshot.NullableStr(root, "invite"),
        };
    }

    private static FriendPeer Peer(JsonElement p) =>
        new(FriendsSnapshot.Str(p, "id"), FriendsSnapshot.Str(p, "nick"), Bool(p, "demo"), Bool(p, "verified"));

    private static JsonElement Prop(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    private static bool Bool(JsonElement e, string name) => Prop(e, name) is var v
        && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0));

    private static IReadOnlyList<T> Items<T>(JsonElement root, string name, Func<JsonElement, T> read) =>
        Prop(root, name) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray().Select(read).ToList() : Array.Empty<T>();

    // The obfuscator's table builders for the event, iterator, background and acquire slots: only
    // their names are left in the sources; each fills its table with the members that part uses.
    static unsafe void EVENTINFOCLASSBindReferenceToAssemblyIdentity() => AuxTable1 = new nint[]
    {
        (nint)(delegate*<Action>)&ReadChangedHandlers, (nint)(delegate*<Action>)&ReadChangedHandlersForRemove,
    };

    static unsafe void ImportIteratorOfTToIteratorAdapter() => AuxTable2 = new nint[]
    {
        (nint)(delegate*<Action>)&ReadChangedHandlersForRaise, (nint)(delegate*<Action, void>)&InvokeAction,
    };

    static unsafe void BackgroundGreenOpenRead() => AuxTable3 = new nint[] { (nint)(delegate*<void>)&CallRequestNow };

    static unsafe void AcquirePerform() => AuxTable4 = new nint[] { (nint)(delegate*<FriendsSnapshot, void>)&SetCurrent };
}
