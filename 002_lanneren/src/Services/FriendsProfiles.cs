using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Services;

internal sealed record MyProfile(string? Status, long StatusExp, string? Avatar, string? AvatarPending);
internal sealed record AvatarDecision(bool Approved, DateTime AtUtc);

/// <summary>Client-side mirror of the server's profile store. Replaced wholesale per refresh; readers get a consistent
/// snapshot. Changed fires on the refresh thread — subscribers marshal to the UI thread themselves.</summary>
internal static class FriendsProfiles {
  public static event Action? Changed;
  public static MyProfile Me { get; private set; } = new(null, 0, null, null);
  public static AvatarDecision? LastAvatarDecision { get; private set; }
  public static AvatarDecision? RecentAvatarDecision {
    // A decision is reported only for ten minutes after it was seen, and only while no SetMine or
    // Reset has cleared it.
    get { var d = LastAvatarDecision; return d is not null && DateTime.UtcNow - d.AtUtc < TimeSpan.FromMinutes(10) ? d : null; }
  }
  private static IReadOnlyDictionary<string, FriendProfile> _friends = new Dictionary<string, FriendProfile>();
  private static DateTime _lastUtc = DateTime.MinValue;
  /// <summary>Dedup of in-flight avatar downloads, keyed by target file path.</summary>
  private static readonly ConcurrentDictionary<string, Task<string?>> Downloads = new(StringComparer.Ordinal);
  private static int _refreshing;
  /// <summary>Bumped by SetMine: a refresh that started before a set must not overwrite it with stale data.</summary>
  private static int _mineVersion;
  private static string Folder => Path.Combine(AppPaths.Data, "friends", "avatars");

  /// <summary>Drop everything the in-memory mirror holds (sign-out). The avatar disk cache stays: avatar files
  /// are named by their content hash.</summary>
  public static void Reset() {
    Interlocked.Increment(ref _mineVersion);   // an in-flight refresh must not resurrect the blanked snapshot
    Me = new MyProfile(null, 0, null, null);
    _friends = new Dictionary<string, FriendProfile>();
    LastAvatarDecision = null;
    _lastUtc = DateTime.MinValue;
    Changed?.Invoke();
  }

  public static FriendProfile? Of(string pid) => _friends.TryGetValue(pid, out var p) ? p : null;

  /// <summary>Refresh from the server unless one happened within <paramref name="minAge"/>.</summary>
  public static async Task RefreshAsync(TimeSpan? minAge = null) {
    try {
      // With no minAge the time check is skipped and the refresh always goes ahead.
      if (minAge is { } need && DateTime.UtcNow - _lastUtc < need) return;
      // Only one refresh runs at a time; a second caller returns at once instead of waiting for
      // the first.
      if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;   // another refresh already in flight
      try {
        // Read the version before the await so that a SetMine or Reset during the call makes the
        // server's "me" stale.
        var version = Volatile.Read(ref _mineVersion);
        var r = await FriendsApi.CallAsync("friends_profile_get").ConfigureAwait(false);
        if (!r.Ok) return;
        var root = r.Root;
        var meElem = root.TryGetProperty("me", out var m) ? m : default;
        string? status = null; long exp = 0;
        if (meElem.ValueKind == JsonValueKind.Object && meElem.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Object) {
          status = FriendsSnapshot.NullableStr(s, "t");
          exp = (long)FriendsSnapshot.Num(s, "exp");
        }
        // Never let these stale server reads clobber a concurrent local SetMine.
        if (version == Volatile.Read(ref _mineVersion)) {
          _lastUtc = DateTime.UtcNow;
          var previousMine = Me;
          Me = new MyProfile(status, exp, FriendsSnapshot.NullableStr(meElem, "av"), FriendsSnapshot.NullableStr(meElem, "avPending"));
          // A pending avatar that disappears was decided: approved if it became the live avatar,
          // rejected otherwise.
          if (previousMine.AvatarPending is not null && Me.AvatarPending is null)
            LastAvatarDecision = new AvatarDecision(Me.Avatar == previousMine.AvatarPending, DateTime.UtcNow);
        }
        var dict = new Dictionary<string, FriendProfile>(StringComparer.Ordinal);
        if (root.TryGetProperty("friends", out var f) && f.ValueKind == JsonValueKind.Object)
          foreach (var fp in f.EnumerateObject())
            dict[fp.Name] = new FriendProfile(FriendsSnapshot.NullableStr(fp.Value, "st"), FriendsSnapshot.NullableStr(fp.Value, "av"));
        // The friends map is swapped in only when no SetMine or Reset happened during the call; readers
        // only ever see a whole dictionary.
        if (version == Volatile.Read(ref _mineVersion)) _friends = dict;
        Changed?.Invoke();
      } finally { Interlocked.Exchange(ref _refreshing, 0); }
    } catch { /* offline / signed out: keep the last mirror */ }
  }

  /// <summary>Optimistic update after a local SetStatus/ClearStatus/SetAvatar, so the UI doesn't wait on a refetch.</summary>
  public static void SetMine(MyProfile me) {
    Interlocked.Increment(ref _mineVersion);   // before RefreshAsync's stale response can land
    Me = me;
    LastAvatarDecision = null;
    Changed?.Invoke();
  }

  /// <summary>Resolve a live avatar to a local file (downloads + caches on a hash miss; content-addressed, so
  /// immutable once named by hash). Null when there's no avatar or the download fails. The hash names the disk
  /// file, so only an exact 24-char hex hash is accepted.</summary>
  public static Task<string?> AvatarFileAsync(string pid, string hash, bool large) {
    if (string.IsNullOrEmpty(hash) || hash.Length != 24 || !hash.All(Uri.IsHexDigit)) return Task.FromResult<string?>(null);
    var path = Path.Combine(Folder, hash + (large ? "_lg" : "_sm") + ".jpg");
    // The hash names the file and the cache key is the path, so a file that already exists is
    // returned without any download.
    if (File.Exists(path)) return Task.FromResult<string?>(path);
    // GetOrAdd can invoke the factory more than once under a race, but only one task is stored, so
    // concurrent callers share a single download per path.
    return Downloads.GetOrAdd(path, _ => DownloadAsync(pid, hash, large, path));
  }

  /// <summary>
  /// Unlike AvatarFileAsync, the hash is not checked for length or hex here, and nothing is
  /// downloaded.
  /// </summary>
  public static string? CachedAvatar(string? hash, bool large) {
    if (string.IsNullOrEmpty(hash)) return null;
    var path = Path.Combine(Folder, hash + (large ? "_lg" : "_sm") + ".jpg");
    return File.Exists(path) ? path : null;
  }

  private static async Task<string?> DownloadAsync(string pid, string hash, bool large, string path) {
    try {
      var r = await FriendsApi.CallAsync("friends_avatar_img", new() { ["pid"] = pid, ["hash"] = hash, ["size"] = large ? "lg" : "sm" }).ConfigureAwait(false);
      var b64 = r.Ok ? FriendsSnapshot.Str(r.Root, "img") : "";
      if (b64.Length == 0) return null;
      var bytes = Convert.FromBase64String(b64);
      // JPEG data starts with the bytes FF D8; anything shorter than four bytes or without that
      // start is dropped and nothing is written.
      if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8) return null;   // not a JPEG
      Directory.CreateDirectory(Folder);
      // Writing to a temp file and then moving it means File.Exists never sees a half-written
      // avatar.
      var tmp = path + ".tmp";
      await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
      File.Move(tmp, path, overwrite: true);
      return path;
    } catch { return null; }
    finally { Downloads.TryRemove(path, out _); }
  }
}
