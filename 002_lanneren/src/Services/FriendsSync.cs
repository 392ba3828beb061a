/*
 * Holds the static state of a background friends poll: the latest snapshot, a status string, the
 * handler list of a change event, an API client, a timer and an epoch counter. It also exposes the
 * small steps that poll needs as static wrapper methods. Each Build...Table method stores the
 * addresses of one group of wrappers in an nint array as unmanaged function pointers. The groups
 * cover reading counts, arming or rescheduling the timer, resolving the account, turning snapshots
 * into notifications, and SHA-256 hashing. Entries are found by position, so the order inside
 * every table is part of its contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.UI.Xaml;
using lanneren.Engine;

namespace lanneren.Services
{
    /// <summary>Background poll for friends: presence, roster changes, and incoming shares.</summary>
    internal static partial class FriendsSync
    {
        /// <summary>
        /// Backing multicast delegate of the change event; null while no handler is attached. The
        /// Combine/Remove wrappers plus CompareExchange support the lock-free pattern: read the
        /// field, build a new list, and swap it in only if the field still holds what was read.
        /// </summary>
        private static System.Action _changedHandlers;
        /// <summary>
        /// Latest snapshot; read directly by ReadCurrentValue but written only through the Current
        /// property in SetCurrent.
        /// </summary>
        private static FriendsSnapshot _currentValue;
        private static string _statusValue;
        /// <summary>
        /// One client shared by the whole class and created during type initialization; CreateApi
        /// returns a separate new instance instead of this one.
        /// </summary>
        private static readonly SwApiClient Api = new();
        /// <summary>
        /// Null until a timer has been created; GetTimerForStart and GetTimerForRequest both read
        /// this same field, so start and reschedule act on one timer.
        /// </summary>
        private static System.Threading.Timer? _timer;
        private static int _running;
        private static string? _account;
        /// <summary>
        /// MinValue marks that no forced refresh has been recorded yet; GetInitialForceTime yields
        /// the same starting value.
        /// </summary>
        static DateTime _lastForceUtc = DateTime.MinValue;
        private static bool _forceNext;
        /// <summary>
        /// Changed only atomically, through IncrementValue applied to the reference from EpochRef.
        /// </summary>
        private static int _epoch;

        static nint[] AuxTable1;

        static nint[] AuxTable2;

        /// <summary>
        /// One-entry table whose slot 0 reads _currentValue.
        /// </summary>
        static nint[] CurrentGetterTable;

        static nint[] StatusGetterTable;

        /// <summary>
        /// Four entries in order: current snapshot, its incoming peer list, a count of that list,
        /// and the snapshot's SharesNew.
        /// </summary>
        static nint[] CountsTable;

        static nint[] AuxTable3;

        static nint[] StartTable;

        static nint[] RequestNowTable;

        static nint[] AccountTable;

        static nint[] AuxTable4;

        static nint[] SnapshotTable;

        static nint[] HashTable;

        static nint[] InitTable;

        /// <summary>
        /// Used on the add path; the value read here is the comparand handed to ExchangeHandlers
        /// after combining.
        /// </summary>
        static System.Action ReadChangedHandlers()
        {
            return FriendsSync._changedHandlers;
        }

        /// <summary>
        /// A null operand makes Combine return the other operand, so the first handler becomes the
        /// whole list. Duplicates are kept, so a handler added twice runs twice per raise.
        /// </summary>
        static System.Delegate CombineHandlers(System.Delegate a,
                                               System.Delegate b)
        {
            return System.Delegate.Combine(a,
                                           b);
        }

        /// <summary>
        /// All three parameters are ignored; the method only returns a reference to
        /// _changedHandlers so the exchange can write the field in place.
        /// </summary>
        static ref Action ChangedHandlersRef(object target,
                                             nint method,
                                             object[] args)
        {
            return ref FriendsSync._changedHandlers;
        }

        /// <summary>
        /// Returns the value found before the call. If it equals the comparand, the new list was
        /// stored; otherwise another thread changed the field first and the combine has to be
        /// redone on the fresh value.
        /// </summary>
        static System.Action ExchangeHandlers(ref System.Action location,
                                              System.Action value,
                                              System.Action comparand)
        {
            return System.Threading.Interlocked.CompareExchange<System.Action>(ref location,
                                                                               value,
                                                                               comparand);
        }

        /// <summary>
        /// Reader for the remove path; it plays the same comparand role as ReadChangedHandlers does
        /// for adds.
        /// </summary>
        static System.Action ReadChangedHandlersForRemove()
        {
            return FriendsSync._changedHandlers;
        }

        /// <summary>
        /// Delegate.Remove drops the last occurrence of value's invocation list. It returns null
        /// once nothing is left, and returns source unchanged when value is absent.
        /// </summary>
        static System.Delegate RemoveHandler(System.Delegate source,
                                             System.Delegate value)
        {
            return System.Delegate.Remove(source,
                                          value);
        }

        /// <summary>
        /// Ignores its parameters, like ChangedHandlersRef, and returns the same field reference
        /// for the remove exchange.
        /// </summary>
        static ref Action ChangedHandlersRefForRemove(object target,
                                                      nint method,
                                                      object[] args)
        {
            return ref FriendsSync._changedHandlers;
        }

        /// <summary>
        /// Same compare-and-swap as ExchangeHandlers; a returned value that differs from the
        /// comparand means the remove must be retried.
        /// </summary>
        static System.Action ExchangeHandlersForRemove(ref System.Action location,
                                                       System.Action value,
                                                       System.Action comparand)
        {
            return System.Threading.Interlocked.CompareExchange<System.Action>(ref location,
                                                                               value,
                                                                               comparand);
        }

        static FriendsSnapshot ReadCurrentValue()
        {
            return FriendsSync._currentValue;
        }

        /// <summary>
        /// The cast to delegate*&lt;FriendsSnapshot&gt; fixes the signature; a caller must cast
        /// slot 0 back to exactly that type before invoking it.
        /// </summary>
        static unsafe void BuildCurrentGetterTable() 
        {
            FriendsSync.CurrentGetterTable = new nint[] 
            {
                ((nint)(delegate*<FriendsSnapshot>)(&FriendsSync.ReadCurrentValue))
            };
        }

        static string ReadStatusValue()
        {
            return FriendsSync._statusValue;
        }

        /// <summary>
        /// Mirrors BuildCurrentGetterTable for _statusValue, with slot 0 typed
        /// delegate*&lt;string&gt;.
        /// </summary>
        static unsafe void BuildStatusGetterTable() 
        {
            FriendsSync.StatusGetterTable = new nint[] 
            {
                ((nint)(delegate*<string>)(&FriendsSync.ReadStatusValue))
            };
        }

        static FriendsSnapshot GetCurrent()
        {
            return FriendsSync.Current;
        }

        /// <summary>
        /// Returns an IReadOnlyList that GetPeerCount accepts as an IReadOnlyCollection, so the
        /// output of slot 1 feeds slot 2 directly.
        /// </summary>
        static System.Collections.Generic.IReadOnlyList<FriendPeer> GetIncoming(FriendsSnapshot snapshot)
        {
            return snapshot.Incoming;
        }

        static int GetPeerCount(System.Collections.Generic.IReadOnlyCollection<FriendPeer> peers)
        {
            return peers.Count;
        }

        static int GetSharesNew(FriendsSnapshot snapshot)
        {
            return snapshot.SharesNew;
        }

        /// <summary>
        /// Worked example: a snapshot with 3 incoming peers and SharesNew 2 gives 3 from slots 1
        /// and 2, and 2 from slot 3.
        /// </summary>
        static unsafe void BuildCountsTable() 
        {
            FriendsSync.CountsTable = new nint[] 
            {
                ((nint)(delegate*<FriendsSnapshot>)(&FriendsSync.GetCurrent)), 
                ((nint)(delegate*<FriendsSnapshot, System.Collections.Generic.IReadOnlyList<FriendPeer>>)(&FriendsSync.GetIncoming)), 
                ((nint)(delegate*<System.Collections.Generic.IReadOnlyCollection<FriendPeer>, int>)(&FriendsSync.GetPeerCount)), 
                ((nint)(delegate*<FriendsSnapshot, int>)(&FriendsSync.GetSharesNew))
            };
        }

        /// <summary>
        /// Parameters are ignored; only a reference to _epoch comes back, for use with
        /// IncrementValue.
        /// </summary>
        static ref int EpochRef(object target,
                                nint method,
                                object[] args)
        {
            return ref FriendsSync._epoch;
        }

        /// <summary>
        /// Returns the value after the increment: an epoch of 4 becomes 5 and 5 is returned.
        /// Interlocked.Increment wraps at int.MaxValue to int.MinValue without throwing.
        /// </summary>
        static int IncrementValue(ref int value)
        {
            return System.Threading.Interlocked.Increment(ref value);
        }

        /// <summary>
        /// Assigns through the Current property rather than the field, so any logic in that setter
        /// runs.
        /// </summary>
        static void SetCurrent(FriendsSnapshot snapshot)
        {
            FriendsSync.Current = snapshot;
        }

        /// <summary>
        /// Like SetCurrent, this goes through the Status property instead of writing _statusValue.
        /// </summary>
        static void SetStatus(string status)
        {
            FriendsSync.Status = status;
        }

        /// <summary>
        /// Snapshot of the handler list taken for raising. Invoking this local copy keeps a
        /// concurrent remove from changing the list mid-raise.
        /// </summary>
        static System.Action ReadChangedHandlersForRaise()
        {
            return FriendsSync._changedHandlers;
        }

        /// <summary>
        /// Invoke on a null delegate throws NullReferenceException, so the raise path must check
        /// the value read from ReadChangedHandlersForRaise first.
        /// </summary>
        static void InvokeAction(System.Action action)
        {
            action.Invoke();
        }

        static void CallRequestNow()
        {
            FriendsSync.RequestNow();
        }

        static System.Threading.Timer GetTimerForStart()
        {
            return FriendsSync._timer;
        }

        /// <summary>
        /// Converts a seconds value into a due time, e.g. 30 gives 00:00:30. TimeSpan.FromSeconds
        /// throws for NaN or out-of-range values.
        /// </summary>
        static System.TimeSpan SecondsToSpan(double seconds)
        {
            return System.TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// An infinite period makes a timer fire once per due time instead of repeating.
        /// </summary>
        static System.TimeSpan InfinitePeriodForStart()
        {
            return System.Threading.Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// A Timer starts counting as soon as it is constructed, so the callback can run before the
        /// caller has stored the returned instance.
        /// </summary>
        static System.Threading.Timer CreateTimer(System.Threading.TimerCallback callback,
                                                  object state,
                                                  System.TimeSpan dueTime,
                                                  System.TimeSpan period)
        {
            return new System.Threading.Timer(callback,
                                              state,
                                              dueTime,
                                              period);
        }

        /// <summary>
        /// Order: slot 0 reads _timer, slot 1 builds a due time from seconds, slot 2 gives the
        /// infinite period, slot 3 constructs the timer.
        /// </summary>
        static unsafe void BuildStartTable() 
        {
            FriendsSync.StartTable = new nint[] 
            {
                ((nint)(delegate*<System.Threading.Timer>)(&FriendsSync.GetTimerForStart)), 
                ((nint)(delegate*<double, System.TimeSpan>)(&FriendsSync.SecondsToSpan)), 
                ((nint)(delegate*<System.TimeSpan>)(&FriendsSync.InfinitePeriodForStart)), 
                ((nint)(delegate*<System.Threading.TimerCallback, object, System.TimeSpan, System.TimeSpan, System.Threading.Timer>)(&FriendsSync.CreateTimer))
            };
        }

        static System.Threading.Timer GetTimerForRequest()
        {
            return FriendsSync._timer;
        }

        /// <summary>
        /// Milliseconds variant for rescheduling; 0 gives TimeSpan.Zero, which makes Timer.Change
        /// fire right away.
        /// </summary>
        static System.TimeSpan MillisecondsToSpan(double milliseconds)
        {
            return System.TimeSpan.FromMilliseconds(milliseconds);
        }

        static System.TimeSpan InfinitePeriodForRequest()
        {
            return System.Threading.Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// Reschedules the existing timer rather than creating a new one; returns the bool from
        /// Timer.Change.
        /// </summary>
        static bool ChangeTimer(System.Threading.Timer timer,
                                System.TimeSpan dueTime,
                                System.TimeSpan period)
        {
            return timer.Change(dueTime,
                                period);
        }

        /// <summary>
        /// Same shape as StartTable, except slot 1 converts milliseconds and slot 3 changes the
        /// existing timer instead of creating one.
        /// </summary>
        static unsafe void BuildRequestNowTable() 
        {
            FriendsSync.RequestNowTable = new nint[] 
            {
                ((nint)(delegate*<System.Threading.Timer>)(&FriendsSync.GetTimerForRequest)), 
                ((nint)(delegate*<double, System.TimeSpan>)(&FriendsSync.MillisecondsToSpan)), 
                ((nint)(delegate*<System.TimeSpan>)(&FriendsSync.InfinitePeriodForRequest)), 
                ((nint)(delegate*<System.Threading.Timer, System.TimeSpan, System.TimeSpan, bool>)(&FriendsSync.ChangeTimer))
            };
        }

        static lanneren.Engine.SwApiClient GetApi()
        {
            return FriendsSync.Api;
        }

        static string[] GetLoginData(lanneren.Engine.SwApiClient client)
        {
            return client.GetLoginData();
        }

        /// <summary>
        /// True for null, empty or whitespace-only text, so all three count as having no value.
        /// </summary>
        static bool IsBlank(string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// Returns the base Application type; GetUsername needs an App, so the result must be cast
        /// before slot 4 can use it.
        /// </summary>
        static Microsoft.UI.Xaml.Application GetApplication()
        {
            return Microsoft.UI.Xaml.Application.Current;
        }

        static string GetUsername(App app)
        {
            return app.username;
        }

        static string TrimText(string text)
        {
            return text.Trim();
        }

        /// <summary>
        /// Culture-invariant lowercasing keeps account comparisons independent of the user's
        /// locale. With the trim step, " Alice " becomes "Alice" and then "alice".
        /// </summary>
        static string LowerAccount(string text)
        {
            return text.ToLowerInvariant();
        }

        /// <summary>
        /// Order: shared client, its login data, blank test, current application, its username,
        /// trim, lowercase.
        /// </summary>
        static unsafe void BuildAccountTable() 
        {
            FriendsSync.AccountTable = new nint[] 
            {
                ((nint)(delegate*<lanneren.Engine.SwApiClient>)(&FriendsSync.GetApi)), 
                ((nint)(delegate*<lanneren.Engine.SwApiClient, string[]>)(&FriendsSync.GetLoginData)), 
                ((nint)(delegate*<string, bool>)(&FriendsSync.IsBlank)), 
                ((nint)(delegate*<Microsoft.UI.Xaml.Application>)(&FriendsSync.GetApplication)), 
                ((nint)(delegate*<App, string>)(&FriendsSync.GetUsername)), 
                ((nint)(delegate*<string, string>)(&FriendsSync.TrimText)), 
                ((nint)(delegate*<string, string>)(&FriendsSync.LowerAccount))
            };
        }

        static System.Collections.Generic.IReadOnlyList<FriendPeer> GetIncomingPeers(FriendsSnapshot snapshot)
        {
            return snapshot.Incoming;
        }

        /// <summary>
        /// Enumerable.Select is deferred; no key is computed until the result is enumerated, e.g.
        /// by CreateKeySet.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> SelectPeerKeys(System.Collections.Generic.IEnumerable<FriendPeer> peers,
                                                                             System.Func<FriendPeer, string> selector)
        {
            return System.Linq.Enumerable.Select<FriendPeer, string>(peers,
                                                                     selector);
        }

        /// <summary>
        /// Ordinal comparison is case-sensitive and culture-free, so keys "Ab" and "ab" count as
        /// different.
        /// </summary>
        static System.StringComparer GetOrdinalComparer()
        {
            return System.StringComparer.Ordinal;
        }

        /// <summary>
        /// Duplicate keys collapse into one entry, and membership tests use the given comparer.
        /// </summary>
        static System.Collections.Generic.HashSet<string> CreateKeySet(System.Collections.Generic.IEnumerable<string> keys,
                                                                       System.Collections.Generic.IEqualityComparer<string> comparer)
        {
            return new System.Collections.Generic.HashSet<string>(keys,
                                                                  comparer);
        }

        static System.Collections.Generic.IReadOnlyList<FriendPeer> GetIncomingForLookup(FriendsSnapshot snapshot)
        {
            return snapshot.Incoming;
        }

        /// <summary>
        /// FirstOrDefault returns null when no peer matches, so callers must handle a null
        /// FriendPeer.
        /// </summary>
        static FriendPeer FindPeer(System.Collections.Generic.IEnumerable<FriendPeer> peers,
                                   System.Func<FriendPeer, bool> predicate)
        {
            return System.Linq.Enumerable.FirstOrDefault<FriendPeer>(peers,
                                                                     predicate);
        }

        static string Localize(string key,
                               string fallback)
        {
            return lanneren.Core.LangExtension.Get(key,
                                                       fallback);
        }

        /// <summary>
        /// Same call as Localize; it has its own table slot so a title and a format string can be
        /// looked up separately.
        /// </summary>
        static string LocalizeFormat(string key,
                                     string fallback)
        {
            return lanneren.Core.LangExtension.Get(key,
                                                       fallback);
        }

        static string GetNick(FriendPeer peer)
        {
            return peer.Nick;
        }

        /// <summary>
        /// Fills the {0} placeholder with arg, e.g. format "{0} joined" with nick "peer1" gives
        /// "peer1 joined". A format that refers to {1} throws FormatException.
        /// </summary>
        static string FormatText(string format,
                                 object arg)
        {
            return string.Format(format,
                                 arg);
        }

        static NotifyItem CreateNotifyItem(NotifyPrefs.Source source,
                                           string title,
                                           string body,
                                           string tone,
                                           Action onClick)
        {
            return new NotifyItem(source,
                                  title,
                                  body,
                                  tone,
                                  onClick);
        }

        /// <summary>
        /// The result is a one-element bool?[] array returned as object, not a boxed bool; true
        /// yields an array holding true.
        /// </summary>
        static object WrapFlag(bool value)
        {
            return new bool?[]{new bool?(value)};
        }

        /// <summary>
        /// Forwards the nullable flag unchanged, so null is passed on rather than turned into
        /// false.
        /// </summary>
        static void PostNotification(NotifyItem item,
                                     bool? force)
        {
            NotifyCenter.Post(item,
                              force);
        }

        static System.Collections.Generic.IReadOnlyList<NotificationEntry> GetNotifications(FriendsSnapshot snapshot)
        {
            return snapshot.Notifications;
        }

        /// <summary>
        /// Deferred like SelectPeerKeys; the selector runs only when the sequence is enumerated.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> SelectEntryKeys(System.Collections.Generic.IEnumerable<NotificationEntry> entries,
                                                                              System.Func<NotificationEntry, string> selector)
        {
            return System.Linq.Enumerable.Select<NotificationEntry, string>(entries,
                                                                            selector);
        }

        /// <summary>
        /// Returns null when no entry matches the predicate.
        /// </summary>
        static NotificationEntry FindEntry(System.Collections.Generic.IEnumerable<NotificationEntry> entries,
                                           System.Func<NotificationEntry, bool> predicate)
        {
            return System.Linq.Enumerable.FirstOrDefault<NotificationEntry>(entries,
                                                                            predicate);
        }

        static bool OpensFriends(NotificationEntry entry)
        {
            return NotificationFormat.OpensFriends(entry);
        }

        static string GetToastText(NotificationEntry entry)
        {
            return NotificationFormat.ToastText(entry);
        }

        static string GetTone(NotificationEntry entry)
        {
            return NotificationFormat.Tone(entry);
        }

        static int GetSharesNewForToast(FriendsSnapshot snapshot)
        {
            return snapshot.SharesNew;
        }

        /// <summary>
        /// Reads the same property as GetSharesNewForToast; the two have separate slots, 19 and 20,
        /// for the toast and badge uses.
        /// </summary>
        static int GetSharesNewForBadge(FriendsSnapshot snapshot)
        {
            return snapshot.SharesNew;
        }

        /// <summary>
        /// Twenty-one entries. Slots 0–5 build an ordinal key set and look up incoming peers. Slots
        /// 6–12 localize, format, build and post a notification. Slots 13–18 select, find and
        /// describe notification entries. Slots 19 and 20 read SharesNew.
        /// </summary>
        static unsafe void BuildSnapshotTable() 
        {
            FriendsSync.SnapshotTable = new nint[] 
            {
                ((nint)(delegate*<FriendsSnapshot, System.Collections.Generic.IReadOnlyList<FriendPeer>>)(&FriendsSync.GetIncomingPeers)), 
                ((nint)(delegate*<System.Collections.Generic.IEnumerable<FriendPeer>, System.Func<FriendPeer, string>, System.Collections.Generic.IEnumerable<string>>)(&FriendsSync.SelectPeerKeys)), 
                ((nint)(delegate*<System.StringComparer>)(&FriendsSync.GetOrdinalComparer)), 
                ((nint)(delegate*<System.Collections.Generic.IEnumerable<string>, System.Collections.Generic.IEqualityComparer<string>, System.Collections.Generic.HashSet<string>>)(&FriendsSync.CreateKeySet)), 
                ((nint)(delegate*<FriendsSnapshot, System.Collections.Generic.IReadOnlyList<FriendPeer>>)(&FriendsSync.GetIncomingForLookup)), 
                ((nint)(delegate*<System.Collections.Generic.IEnumerable<FriendPeer>, System.Func<FriendPeer, bool>, FriendPeer>)(&FriendsSync.FindPeer)), 
                ((nint)(delegate*<string, string, string>)(&FriendsSync.Localize)), 
                ((nint)(delegate*<string, string, string>)(&FriendsSync.LocalizeFormat)), 
                ((nint)(delegate*<FriendPeer, string>)(&FriendsSync.GetNick)), 
                ((nint)(delegate*<string, object, string>)(&FriendsSync.FormatText)), 
                ((nint)(delegate*<NotifyPrefs.Source, string, string, string, System.Action, NotifyItem>)(&FriendsSync.CreateNotifyItem)), 
                ((nint)(delegate*<bool, object>)(&FriendsSync.WrapFlag)), 
                ((nint)(delegate*<NotifyItem, System.Nullable<bool>, void>)(&FriendsSync.PostNotification)), 
                ((nint)(delegate*<FriendsSnapshot, System.Collections.Generic.IReadOnlyList<NotificationEntry>>)(&FriendsSync.GetNotifications)), 
                ((nint)(delegate*<System.Collections.Generic.IEnumerable<NotificationEntry>, System.Func<NotificationEntry, string>, System.Collections.Generic.IEnumerable<string>>)(&FriendsSync.SelectEntryKeys)), 
                ((nint)(delegate*<System.Collections.Generic.IEnumerable<NotificationEntry>, System.Func<NotificationEntry, bool>, NotificationEntry>)(&FriendsSync.FindEntry)), 
                ((nint)(delegate*<NotificationEntry, bool>)(&FriendsSync.OpensFriends)), 
                ((nint)(delegate*<NotificationEntry, string>)(&FriendsSync.GetToastText)), 
                ((nint)(delegate*<NotificationEntry, string>)(&FriendsSync.GetTone)), 
                ((nint)(delegate*<FriendsSnapshot, int>)(&FriendsSync.GetSharesNewForToast)), 
                ((nint)(delegate*<FriendsSnapshot, int>)(&FriendsSync.GetSharesNewForBadge))
            };
        }

        static System.Text.Encoding GetUtf8()
        {
            return System.Text.Encoding.UTF8;
        }

        static byte[] GetBytes(System.Text.Encoding encoding,
                               string text)
        {
            return encoding.GetBytes(text);
        }

        /// <summary>
        /// SHA256.HashData always returns 32 bytes, whatever the input length.
        /// </summary>
        static byte[] ComputeSha256(byte[] data)
        {
            return System.Security.Cryptography.SHA256.HashData(data);
        }

        /// <summary>
        /// Convert.ToHexString writes two uppercase hex characters per byte, e.g. offset 0 and
        /// length 8 give 16 characters; LowerHex then lowercases them.
        /// </summary>
        static string ToHex(byte[] data,
                            int offset,
                            int length)
        {
            return System.Convert.ToHexString(data,
                                              offset,
                                              length);
        }

        static string LowerHex(string text)
        {
            return text.ToLowerInvariant();
        }

        /// <summary>
        /// Order: UTF-8 encoding, encode text, SHA-256, hex of a byte range, lowercase. Run in that
        /// order, "abc" goes to 3 bytes, then 32 hash bytes, then 64 lowercase hex characters when
        /// the full range is used.
        /// </summary>
        static unsafe void BuildHashTable() 
        {
            FriendsSync.HashTable = new nint[] 
            {
                ((nint)(delegate*<System.Text.Encoding>)(&FriendsSync.GetUtf8)), 
                ((nint)(delegate*<System.Text.Encoding, string, byte[]>)(&FriendsSync.GetBytes)), 
                ((nint)(delegate*<byte[], byte[]>)(&FriendsSync.ComputeSha256)), 
                ((nint)(delegate*<byte[], int, int, string>)(&FriendsSync.ToHex)), 
                ((nint)(delegate*<string, string>)(&FriendsSync.LowerHex))
            };
        }

        /// <summary>
        /// Each Init wrapper takes no arguments and returns nothing, so all of them fit the
        /// delegate*&lt;void&gt; slots of InitTable.
        /// </summary>
        static void InitHashTable()
        {
            FriendsSync.BuildHashTable();
        }

        static void InitSnapshotTable()
        {
            FriendsSync.BuildSnapshotTable();
        }

        static void InitEventTable()
        {
            FriendsSync.EVENTINFOCLASSBindReferenceToAssemblyIdentity();
        }

        static void InitAccountTable()
        {
            FriendsSync.BuildAccountTable();
        }

        static void InitRequestNowTable()
        {
            FriendsSync.BuildRequestNowTable();
        }

        static void InitStartTable()
        {
            FriendsSync.BuildStartTable();
        }

        static void InitIteratorTable()
        {
            FriendsSync.ImportIteratorOfTToIteratorAdapter();
        }

        static void InitCountsTable()
        {
            FriendsSync.BuildCountsTable();
        }

        static void InitStatusGetterTable()
        {
            FriendsSync.BuildStatusGetterTable();
        }

        static void InitCurrentGetterTable()
        {
            FriendsSync.BuildCurrentGetterTable();
        }

        static void InitBackgroundTable()
        {
            FriendsSync.BackgroundGreenOpenRead();
        }

        static void InitAcquireTable()
        {
            FriendsSync.AcquirePerform();
        }

        /// <summary>
        /// Creates a new client on every call, separate from the shared Api field.
        /// </summary>
        static lanneren.Engine.SwApiClient CreateApi()
        {
            return new lanneren.Engine.SwApiClient();
        }

        /// <summary>
        /// Matches the starting value of _lastForceUtc.
        /// </summary>
        static System.DateTime GetInitialForceTime()
        {
            return System.DateTime.MinValue;
        }

        /// <summary>
        /// Fourteen entries: slots 0–11 are void() init routines, slot 12 returns a new SwApiClient
        /// and slot 13 returns the initial force time. Because the signatures differ, each slot
        /// must be cast to its own pointer type before it is called.
        /// </summary>
        static unsafe void BuildInitTable() 
        {
            FriendsSync.InitTable = new nint[] 
            {
                ((nint)(delegate*<void>)(&FriendsSync.InitHashTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitSnapshotTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitEventTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitAccountTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitRequestNowTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitStartTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitIteratorTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitCountsTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitStatusGetterTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitCurrentGetterTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitBackgroundTable)), 
                ((nint)(delegate*<void>)(&FriendsSync.InitAcquireTable)), 
                ((nint)(delegate*<lanneren.Engine.SwApiClient>)(&FriendsSync.CreateApi)), 
                ((nint)(delegate*<System.DateTime>)(&FriendsSync.GetInitialForceTime))
            };
        }
    }
}
