/*
 * Keeps the browser feature's settings, window sessions, history and bookmark trees in one cached
 * State object, read once from overlay\web.dat, decrypted with Windows DPAPI and parsed as JSON.
 * Most public members take the Gate lock, get that State through Load, read or change it, and then
 * call Save. Save only marks the state dirty and restarts a 1.5 second timer. Flush then
 * serializes the state under Gate and writes the encrypted file under WriteGate. Getters turn
 * missing or unknown stored values into fixed defaults, and several list methods return clones
 * rather than the stored nodes.
 */
using System.IO;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace lanneren.Services;

/// <summary>Browser window + shared state, in <c>overlay\web.dat</c> (DPAPI-encrypted — see below).</summary>
internal static partial class OverlayWebPrefs
{
    /// <summary>
    /// Value of the CRYPTPROTECT_UI_FORBIDDEN flag, passed to both DPAPI calls so that they fail
    /// instead of showing any prompt.
    /// </summary>
    private const int CryptprotectUiForbidden = 1;

    /// <summary>
    /// Encrypts a buffer for the current Windows user. The system allocates dataOut, and it must be
    /// released with LocalFree, which Crypt does in its finally block.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob dataIn, string? description, ref Blob entropy,
        nint reserved, nint prompt, int flags, ref Blob dataOut);

    /// <summary>
    /// Reverses CryptProtectData. It needs the same user and the same entropy bytes; otherwise it
    /// returns false and Crypt throws.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob dataIn, nint description, ref Blob entropy,
        nint reserved, nint prompt, int flags, ref Blob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);

    /// <summary>Overlay/desktop toolbar choice. The desktop shows it by default, the overlay hides it.</summary>
    public static bool ShowBar(bool overlay)
    {
        // Null means never set: the desktop bar then shows and the overlay bar hides. A stored
        // true or false overrides either default.
        lock (Gate) { var s = Load(); return overlay ? s.BarOverlay ?? false : s.BarDesktop ?? true; }
    }
    public static void SetBar(bool overlay, bool on)
    {
        // Only the flag for the chosen surface changes; the other keeps its stored value or its
        // null default.
        lock (Gate) { var s = Load(); if (overlay) s.BarOverlay = on; else s.BarDesktop = on; Save(); }
    }

    /// <summary>Default search engine (Google · Bing · DuckDuckGo · Brave).</summary>
    public static string Engine
    {
        // An id not found in Engines, null included, falls back to the first entry, google.
        // Because of this, the First lookup in Resolve always finds a match.
        get { lock (Gate) { var s = Load(); return Engines.Any(e => e.id == s.Engine) ? s.Engine! : Engines[0].id; } }
        // The setter stores any string unchecked; only the getter filters it.
        set { lock (Gate) { Load().Engine = value; Save(); } }
    }

    /// <summary>
    /// Tab mode names. The short SaveSession overload writes the literal live, which equals
    /// ModeLive, for every tab.
    /// </summary>
    public static string ModeLive = "live", ModeFreeze = "freeze", ModeClean = "clean";

    /// <summary>Lock rule: ask every time, or allow or block everything.</summary>
    public static string LockMode
    {
        // Only allow and block are kept; null or any other stored text reads back as ask.
        get { lock (Gate) { var m = Load().Lock; return m == "allow" || m == "block" ? Load().Lock! : "ask"; } }
        set { lock (Gate) { Load().Lock = value; Save(); } }
    }
    public static string LockAsk = "ask", LockAllow = "allow", LockBlock = "block";

    public static bool IsLockSite(string origin)
    {
        lock (Gate) return Load().LockSites?.Contains(origin, StringComparer.OrdinalIgnoreCase) == true;
    }

    /// <summary>Remembers an origin for the lock; at most 200 are kept, the oldest goes first.</summary>
    public static void AddLockSite(string origin)
    {
        // An empty origin is ignored before the lock is taken.
        if (origin.Length == 0) return;
        lock (Gate)
        {
            var s = Load();
            s.LockSites ??= [];
            // Duplicates (ignoring case) and origins over 200 characters return without saving.
            if (s.LockSites.Contains(origin, StringComparer.OrdinalIgnoreCase) || origin.Length > 200) return;
            s.LockSites.Add(origin);
            // Sites are appended, so index 0 is the oldest. Adding the 201st evicts it, which
            // keeps the count at 200.
            if (s.LockSites.Count > 200) s.LockSites.RemoveAt(0);
            Save();
        }
    }

    /// <summary>
    /// Zero when the list was never created or was reset by ClearLockSites.
    /// </summary>
    public static int LockSiteCount { get { lock (Gate) return Load().LockSites?.Count ?? 0; } }

    /// <summary>Is this game overlay feature (fps or boost) switched on for the origin?</summary>
    public static bool IsGameSite(string kind, string origin)
    {
        // Any kind other than fps selects the boost list. An empty origin never counts as a game
        // site.
        lock (Gate) return origin.Length > 0 && (kind == "fps" ? Load().FpsSites : Load().BoostSites)?.Contains(origin, StringComparer.OrdinalIgnoreCase) == true;
    }

    /// <summary>Per-origin switch for the game overlay — fps counter or boost.</summary>
    public static void SetGameSite(string kind, string origin, bool on)
    {
        if (origin.Length == 0) return;
        lock (Gate)
        {
            // The chosen list is created on first use, so the file is saved even when on is false.
            var s = Load(); var list = kind == "fps" ? s.FpsSites ??= [] : s.BoostSites ??= [];
            // Removing before adding keeps one entry per origin (ignoring case) and moves a
            // re-enabled origin to the end.
            list.RemoveAll(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase));
            if (on) list.Add(origin);
            Save();
        }
    }

    /// <summary>Keep the machine awake in this game overlay. Off by default.</summary>
    public static bool GameAwake
    {
        // A plain bool, so a file without this field reads as false.
        get { lock (Gate) return Load().GameAwake; }
        set { lock (Gate) { Load().GameAwake = value; Save(); } }
    }

    public static string GameFps = "fps", GameBoost = "boost";
    public static string SaverOff = "off", SaverSleep = "sleep", SaverClose = "close";
    public static string OverlayMain = "web";

    public static bool FpsAll
    {
        // Null reads as off.
        get { lock (Gate) return Load().FpsAll ?? false; }
        set { lock (Gate) { Load().FpsAll = value; Save(); } }
    }

    /// <summary>Where the counter sits: tl · tr · bl · br.</summary>
    public static string FpsCorner
    {
        // Any value other than the four corner codes, null included, reads as tl.
        get { lock (Gate) { var c = Load().FpsCorner; return c == "tl" || c == "tr" || c == "bl" || c == "br" ? Load().FpsCorner! : "tl"; } }
        set { lock (Gate) { Load().FpsCorner = value; Save(); } }
    }

    /// <summary>On by default.</summary>
    public static bool FpsLow
    {
        // Null reads as on; only a stored false turns it off.
        get { lock (Gate) return Load().FpsLow ?? true; }
        set { lock (Gate) { Load().FpsLow = value; Save(); } }
    }

    /// <summary>Off by default.</summary>
    public static bool MediaBar
    {
        get { lock (Gate) return Load().MediaBar ?? false; }
        set { lock (Gate) { Load().MediaBar = value; Save(); } }
    }

    /// <summary>Off by default.</summary>
    public static bool MediaBarOnSource
    {
        get { lock (Gate) return Load().MediaBarOnSource ?? false; }
        set { lock (Gate) { Load().MediaBarOnSource = value; Save(); } }
    }

    public static bool AutoSkipAds
    {
        get { lock (Gate) return Load().AutoSkipAds ?? false; }
        set { lock (Gate) { Load().AutoSkipAds = value; Save(); } }
    }
    /// <summary>
    /// Returns a new list, so adding items to it or removing items from it leaves the stored list
    /// unchanged.
    /// </summary>
    public static List<OverlayWebExtensions.Entry> Extensions()
    { lock (Gate) return (Load().Extensions ?? new()).ToList(); }

    public static void SaveExtension(OverlayWebExtensions.Entry entry)
    {
        lock (Gate)
        {
            var s = Load();
            s.Extensions ??= [];
            // An entry with the same StoreId is replaced, and the new one goes to the end.
            s.Extensions.RemoveAll(e => e.StoreId == entry.StoreId);
            s.Extensions.Add(entry);
            Save();
        }
    }

    public static void RemoveExtension(string storeId)
    {
        // Saves only when something matched; a null list counts as no match.
        lock (Gate) { if (Load().Extensions?.RemoveAll(e => e.StoreId == storeId) > 0) Save(); }
    }

    /// <summary>On by default.</summary>
    public static bool PipClickThrough
    {
        get { lock (Gate) return Load().PipClickThrough ?? true; }
        set { lock (Gate) { Load().PipClickThrough = value; Save(); } }
    }

    public static bool GameGpu
    {
        get { lock (Gate) return Load().GameGpu; }
        set { lock (Gate) { Load().GameGpu = value; Save(); } }
    }

    public static string Saver
    {
        // off and close are kept; anything else, null included, reads as sleep.
        get { lock (Gate) { var s = Load().Saver; return s == SaverOff || s == SaverClose ? Load().Saver! : SaverSleep; } }
        set { lock (Gate) { Load().Saver = value; Save(); } }   // off · sleep · close
    }

    public static bool GameYield
    {
        get { lock (Gate) return Load().GameYield ?? false; }
        set { lock (Gate) { Load().GameYield = value; Save(); } }
    }

    public static bool SharedTabs
    {
        get { lock (Gate) return Load().SharedTabs ?? true; }
        set { lock (Gate) { Load().SharedTabs = value; Save(); } }
    }

    public static bool OwnTaskbar
    {
        get { lock (Gate) return Load().OwnTaskbar ?? true; }
        set { lock (Gate) { Load().OwnTaskbar = value; Save(); } }
    }

    public static OverlayWebTheme.Data? Theme
    {
        get { lock (Gate) return Load().Theme; }
        set { lock (Gate) { Load().Theme = value; Save(); } }
    }
    /// <summary>
    /// Each stored theme passes through OverlayWebTheme.Copy before it is returned.
    /// </summary>
    public static List<OverlayWebTheme.Data> Themes()
    { lock (Gate) return (Load().Themes ?? []).Select(OverlayWebTheme.Copy).ToList(); }

    public static void SaveTheme(OverlayWebTheme.Data theme)
    {
        lock (Gate)
        {
            var s = Load();
            s.Themes ??= [];
            // A theme with the same Id is replaced, and the stored value is a Copy of the argument
            // rather than the argument itself.
            s.Themes.RemoveAll(t => t.Id == theme.Id);
            s.Themes.Add(OverlayWebTheme.Copy(theme));
            Save();
        }
    }

    public static void RemoveTheme(string id)
    {
        lock (Gate) { if (Load().Themes?.RemoveAll(t => t.Id == id) > 0) Save(); }
    }

    /// <summary>Off by default.</summary>
    public static bool FastDownload
    {
        get { lock (Gate) return Load().FastDownload ?? false; }
        set { lock (Gate) { Load().FastDownload = value; Save(); } }
    }

    /// <summary>Page color scheme: dark · light · auto.</summary>
    public static string PageScheme
    {
        // Only dark and light are kept; any other value reads as auto.
        get { lock (Gate) { var s = Load().PageScheme; return s == "dark" || s == "light" ? Load().PageScheme! : "auto"; } }
        set { lock (Gate) { Load().PageScheme = value; Save(); } }
    }

    public static int MemoryLimitMb
    {
        // Null reads as 1024. The setter turns negative input into 0.
        get { lock (Gate) return Load().MemoryLimitMb ?? 1024; }
        set { lock (Gate) { Load().MemoryLimitMb = Math.Max(0, value); Save(); } }
    }

    public static bool EngineIdleOff
    {
        get { lock (Gate) return Load().EngineIdleOff ?? true; }
        set { lock (Gate) { Load().EngineIdleOff = value; Save(); } }
    }

    public static bool IsNoSleepSite(string origin)
    {
        // An empty origin is never matched; otherwise the comparison ignores case, as for lock
        // sites.
        lock (Gate) return origin.Length > 0 && Load().NoSleepSites?.Contains(origin, StringComparer.OrdinalIgnoreCase) == true;
    }

    public static void SetNoSleepSite(string origin, bool on)
    {
        if (origin.Length == 0) return;
        lock (Gate)
        {
            var s = Load();
            s.NoSleepSites ??= [];
            // Remove then re-add, as with game sites, so each origin appears at most once.
            s.NoSleepSites.RemoveAll(x => string.Equals(x, origin, StringComparison.OrdinalIgnoreCase));
            if (on) s.NoSleepSites.Add(origin);
            Save();
        }
    }

    public static bool StrictTracking
    {
        get { lock (Gate) return Load().StrictTracking ?? true; }
        set { lock (Gate) { Load().StrictTracking = value; Save(); } }
    }

    public static bool MoveHidden
    {
        get { lock (Gate) return Load().MoveHidden; }
        set { lock (Gate) { Load().MoveHidden = value; Save(); } }
    }

    public static void ClearLockSites()
    { lock (Gate) { Load().LockSites = null; Save(); } }

    /// <summary>
    /// Null reads as an empty string, and assigning null stores an empty string.
    /// </summary>
    public static string Home { get { lock (Gate) return Load().Home ?? ""; } set { lock (Gate) { Load().Home = value ?? ""; Save(); } } }
    public static string DownloadFolder { get { lock (Gate) return Load().DownloadFolder ?? ""; } set { lock (Gate) { Load().DownloadFolder = value ?? ""; Save(); } } }

    /// <summary>
    /// web.dat and the web-profile folder both sit under this overlay folder inside the app data
    /// directory.
    /// </summary>
    public static string Folder => Path.Combine(lanneren.Core.AppPaths.Data, "overlay");
    public static string ProfileFolder => Path.Combine(Folder, "web-profile");
    private static string FilePath => Path.Combine(Folder, "web.dat");

    /// <summary>
    /// Overlay ids begin with web, which covers OverlayMain and the web2-and-up ids from
    /// NewWindowId. The comparison is ordinal, so case matters.
    /// </summary>
    public static bool IsOverlay(string id) => id.StartsWith("web", StringComparison.Ordinal);

    /// <summary>
    /// Largest number of history entries that AddHistory and ImportHistory keep.
    /// </summary>
    private const int HistoryCap = 300;

    /// <summary>
    /// Extra entropy mixed into DPAPI; the file only decrypts when the same bytes are passed again.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("LanneRen.OverlayWeb.v1");

    private sealed partial class State
    {
        /// <summary>
        /// Keyed by window id, such as web2 or d1. Get adds an entry as soon as a window is read or
        /// written.
        /// </summary>
        public Dictionary<string, Win> Windows = new();
        public List<Entry> History = new();
        /// <summary>
        /// Declared null! so that a new State, or a file without this field, leaves it null until
        /// Load fills it in. Load seeds the three default bookmarks only in that case, so a bar the
        /// user emptied stays empty.
        /// </summary>
        public List<Entry> Marks = null!;
        /// <summary>
        /// Nullable settings: null means never set, and each getter maps it to its own default.
        /// </summary>
        public bool? BarDesktop, BarOverlay;
        public string? Engine, Home, Lock;
        public List<string>? FpsSites, BoostSites;
        public bool GameAwake, GameGpu;
        public bool? FpsAll, FpsLow, PipClickThrough, MediaBar, MediaBarOnSource, AutoSkipAds;
        public List<OverlayWebExtensions.Entry>? Extensions;
        public string? FpsCorner;
        public List<string>? LockSites;
        public string DownloadFolder = "";
        public bool MoveHidden;
        public List<MarkFolder>? Folders;   // old shape, migrated into Marks on load
        /// <summary>
        /// Root of the second bookmark tree. FolderPaths shows it under the localized Other
        /// bookmarks label.
        /// </summary>
        public List<Entry> Other = null!;
        /// <summary>
        /// Null means PinDefault applies.
        /// </summary>
        public List<string>? Pins;
        /// <summary>
        /// Each item is an origin and a scheme joined by a pipe. LaunchSites splits it at the first
        /// pipe and skips items that have none.
        /// </summary>
        public List<string>? LaunchSites;
        public string? Saver;
        public bool? GameYield, StrictTracking;
        public List<string>? NoSleepSites;
        public int? MemoryLimitMb;
        public bool? SharedTabs;
        public OverlayWebTheme.Data? Theme;
        public List<OverlayWebTheme.Data>? Themes;
        public string? PageScheme;
        public bool? EngineIdleOff;
        public bool? OwnTaskbar, FastDownload;
    }

    /// <summary>
    /// Bookmark group from the flat layout. It is only read, so that Load can convert it.
    /// </summary>
    public sealed class MarkFolder { public string Name = ""; public List<Entry> Marks = new(); }

    /// <summary>A history or bookmark row; with <see cref="Items"/> set it is a folder.</summary>
    public sealed partial class Entry
    {
        public string Url = "";
        public string Title = "";
        /// <summary>
        /// Visit or creation time; ImportHistory sorts on it.
        /// </summary>
        public DateTime At;
        public string? Icon;
        /// <summary>
        /// Set on folders so that FindFolder, RenameFolder and RemoveNode can find them. Bookmarks
        /// added by this class leave it null.
        /// </summary>
        public string? Id;
        public List<Entry>? Items;
        /// <summary>
        /// An empty Items list still makes a folder; only null makes a bookmark.
        /// </summary>
        public bool IsFolder => Items != null;
    }

    /// <summary>
    /// Same layout as the Win32 DATA_BLOB, a byte count followed by a pointer, as the crypt32 calls
    /// expect.
    /// </summary>
    private struct Blob
    {
        public int Size;
        public nint Data;

        public static Blob From(byte[] bytes)
        {
            // At least one byte is allocated, so an empty input still gets a valid pointer while
            // Size stays 0.
            var b = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
            Marshal.Copy(bytes, 0, b.Data, bytes.Length);
            return b;
        }

        public void Free()
        {
            // Zeroing the pointer after freeing makes a second Free call do nothing.
            if (Data != IntPtr.Zero) Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
        }
    }

    /// <summary>True when the query or fragment carries a code, token, password or similar.</summary>
    public static bool Sensitive(string url)
    {
        // A string that is not an absolute URI is never treated as sensitive.
        if (!System.Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        foreach (var part in (u.Query.TrimStart('?') + "&" + u.Fragment.TrimStart('#')).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the name before the first = is checked, unescaped and compared ignoring case,
            // so ?Code=1 matches code. Values are never inspected.
            var key = Uri.UnescapeDataString(part.Split('=')[0]);
            if (SecretParams.Contains(key, StringComparer.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static string SamePage(Entry e)
    { return (Uri.TryCreate(e.Url, UriKind.Absolute, out var u) ? u.Host : e.Url) + "|" + (e.Title.Length > 0 ? e.Title : e.Url); }
    private static readonly string[] SecretParams = { "code", "completion_code", "token", "access_token", "id_token", "refresh_token", "auth", "authuser_token", "session", "sessionid", "sid", "ticket", "state", "nonce", "key", "apikey", "api_key", "password", "pass", "otp", "signature", "sig", "secret", "iss" };

    /// <summary>
    /// Pins used while none have been saved.
    /// </summary>
    public static readonly string[] PinDefault = ["downloads", "ext"];

    /// <summary>
    /// Each url is a format string whose {0} receives the escaped query. The first entry is the
    /// fallback engine.
    /// </summary>
    public static readonly (string id, string name, string url)[] Engines =
    {
        ("google", "Google", "https://www.google.com/search?q={0}"),
        ("bing", "Bing", "https://www.bing.com/search?q={0}"),
        ("duckduckgo", "DuckDuckGo", "https://duckduckgo.com/?q={0}"),
        ("brave", "Brave Search", "https://search.brave.com/search?q={0}"),
    };

    /// <summary>
    /// Depth-first search through folder nodes only. A folder's own Id is checked before its
    /// children, and the first match wins.
    /// </summary>
    private static Entry? FindFolder(List<Entry> nodes, string id)
    {
        foreach (var n in nodes.Where(n => n.Items != null))
        {
            if (n.Id == id) return n; var deep = FindFolder(n.Items!, id); if (deep != null) return deep;
        }
        return null;
    }
    /// <summary>
    /// Held around every Load and Save call here, and around the dirty check in Flush.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Serializes file writes on their own, so a timer flush and the process-exit flush never write
    /// the temp file at once, and Gate stays free during disk work.
    /// </summary>
    private static readonly object WriteGate = new();
    /// <summary>
    /// Created on the first Save; it fires once per Change call.
    /// </summary>
    private static System.Threading.Timer? _saveTimer;
    private static bool _dirty;

    /// <summary>
    /// Only http and https addresses are stored as history or bookmarks.
    /// </summary>
    private static bool Worth(string url) => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Reading an unknown id also adds an empty Win to the dictionary, though nothing reaches disk
    /// until a later Save.
    /// </summary>
    private static Win Get(string id) => Load().Windows.TryGetValue(id, out var w) ? w : Load().Windows[id] = new();

    private static State Load()
    {
        // After the first call the cached object is returned as it is, so the cleanup below runs
        // once per process.
        if (_state != null) return _state;
        // Any failure to read, decrypt or parse, including a file DPAPI cannot decrypt, falls back
        // to a fresh State below. The next Save then overwrites the file with that state.
        try { if (File.Exists(FilePath)) _state = JsonConvert.DeserializeObject<State>(System.Text.Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(FilePath)))); }
        catch { _state = null; }
        _state ??= new();
        // The JSON can set these fields to null explicitly, so each one is ensured again.
        _state.Windows ??= new();
        _state.History ??= new();
        // Older history kept full URLs, tokens included — those entries are dropped.
        _state.History.RemoveAll(e => Sensitive(e.Url));
        // Only a null Marks is seeded, so a bar the user emptied is never refilled.
        _state.Marks ??= new() { new() { Url = "https://www.google.com/", Title = "Google" }, new() { Url = "https://www.youtube.com/", Title = "YouTube" }, new() { Url = "https://www.twitch.tv/", Title = "Twitch" } };
        if (_state.Folders is { Count: > 0 } folds)
        {
            // Old folders that hold at least one bookmark become folder entries at the front of
            // the bar, each with a fresh id; empty ones are discarded. The result reaches disk
            // only with the next Save.
            _state.Marks.InsertRange(0, folds.Where(f => f.Marks.Count > 0).Select(f => new Entry { Title = f.Name, Id = Guid.NewGuid().ToString("N"), Items = f.Marks }));
            _state.Folders = null;
        }
        _state.Other ??= new();
        // Collapses top-level bookmarks of the bar that share a host and title, once per load.
        DedupeMarks(_state);
        return _state;
    }

    // Debounced write: switching a tab saves the session, and writing the encrypted file on every one of those is too much.
    private static void Save()
    {
        // Callers hold Gate, so _dirty is set under the same lock that Flush reads it with.
        _dirty = true;
        if (_saveTimer == null)
        {
            // The timer starts disabled (due and period of -1); the Change call below arms it.
            _saveTimer = new System.Threading.Timer(_ => Flush(), null, -1, -1);
            // The exit hook writes any pending change when the app closes before the timer fires.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
        }
        // Each call pushes the single-shot deadline back to 1.5 seconds after the latest change,
        // so a burst of saves produces one write.
        _saveTimer.Change(1500, -1);
    }

    public static void Flush()
    {
        string json;
        lock (Gate)
        {
            // Nothing is written when no change is pending or the state was never loaded.
            if (!_dirty || _state == null) return;
            // The snapshot is taken under Gate, so it is consistent, and _dirty is cleared with
            // it. Changes made after this point mark the state dirty again and schedule another
            // write.
            json = JsonConvert.SerializeObject(_state);
            _dirty = false;
        }
        lock (WriteGate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The new file is written to a temp path and then moved over web.dat, so a failed
                // write leaves the previous file in place.
                var tmp = FilePath + ".tmp";
                File.WriteAllBytes(tmp, Protect(System.Text.Encoding.UTF8.GetBytes(json)));
                File.Move(tmp, FilePath, true);
            }
            catch { }
        }
    }

    private static byte[] Protect(byte[] data) => Crypt(data, true);
    private static byte[] Unprotect(byte[] data) => Crypt(data, false);

    private static byte[] Crypt(byte[] data, bool protect)
    {
        // Both inputs are unmanaged copies that the finally block releases, even when the call
        // fails.
        var input = Blob.From(data);
        var entropy = Blob.From(Entropy);
        var output = default(Blob);
        try
        {
            var ok = protect
                ? CryptProtectData(ref input, null, ref entropy, IntPtr.Zero, IntPtr.Zero, CryptprotectUiForbidden, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CryptprotectUiForbidden, ref output);
            // The Win32 error code goes into the message. Load catches this exception and starts
            // with a fresh state.
            if (!ok) throw new InvalidOperationException("DPAPI " + Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            input.Free();
            entropy.Free();
            // DPAPI allocates the output itself, so it is released with LocalFree. This is skipped
            // while the pointer is still zero.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }

    /// <summary>
    /// Null until the first Load. After that, every accessor works on this one object.
    /// </summary>
    private static State? _state;

    /// <summary>What one window remembers: its tabs, placement and look.</summary>
    public sealed class Win
    {
        /// <summary>
        /// Parallel lists: Modes[i] is the mode of Tabs[i]. When Local is present, it lines up with
        /// them in the same way.
        /// </summary>
        public List<string> Tabs = new(), Modes = new();
        public int Active;
        public bool Pinned;
        public string? ScaleAnchor;
        public int PinnedTabs;
        public List<bool>? Local;
        /// <summary>
        /// Opacity and Scale are percentages. X starts at int.MinValue and Y, W and H start at 0
        /// until SetBounds stores real bounds.
        /// </summary>
        public int Opacity = 85, Scale = 100, X = int.MinValue, Y, W, H;
    }

    public static Win Window(string id)
    {
        lock (Gate)
        {
            // The result is a fresh Win, so editing it stores nothing; the Set methods are the way
            // to change a window.
            var w = Get(id);
            // Out-of-range values read back clamped: opacity 5 gives 20, a scale of 0 or below
            // becomes 100, and 300 gives 200. Modes can be null in older JSON and reads as empty.
            return new Win
            {
                Tabs = new(w.Tabs),
                Modes = new(w.Modes ?? []),
                Active = w.Active,
                Pinned = w.Pinned,
                Opacity = Math.Clamp(w.Opacity, 20, 100),
                Scale = Math.Clamp(w.Scale <= 0 ? 100 : w.Scale, 25, 200),
                ScaleAnchor = w.ScaleAnchor,
                X = w.X, Y = w.Y, W = w.W, H = w.H,
                PinnedTabs = w.PinnedTabs,
                Local = w.Local is { } lo ? new(lo) : null,
            };
        }
    }

    /// <summary>
    /// Every tab gets mode live, a pinned count of 0 and no local flags.
    /// </summary>
    public static void SaveSession(string id, IEnumerable<string> tabs, int active) => SaveSession(id, tabs.Select(u => (u, "live")), active, 0);
    public static void SaveSession(string id, IEnumerable<(string url, string mode)> tabs, int active, int pinnedTabs = 0, IEnumerable<bool>? local = null)
    {
        lock (Gate)
        {
            var w = Get(id);
            // At most 30 tabs are kept; tabs after the first 30 are dropped.
            var next = tabs.Take(30).ToList();
            var flags = local?.Take(30).ToList();
            // The flags are stored only if at least one is true; a list of only false values
            // collapses to null.
            flags = flags != null && flags.Contains(true) ? flags : null;
            // The active index is clamped to the kept tabs: 3 tabs with active 7 gives 2, and no
            // tabs gives 0.
            var i = Math.Clamp(active, 0, Math.Max(0, next.Count - 1));
            // When nothing changed, the method returns without calling Save, so repeated switches
            // to the same session do not keep restarting the write timer.
            if (w.Tabs.SequenceEqual(next.Select(t => t.url)) && (w.Modes ?? []).SequenceEqual(next.Select(t => t.mode))
                && w.Active == i && w.PinnedTabs == Math.Max(0, pinnedTabs) && (w.Local ?? []).SequenceEqual(flags ?? [])) return;
            w.PinnedTabs = Math.Max(0, pinnedTabs);
            w.Local = flags;
            w.Tabs = next.Select(t => t.url).ToList();
            w.Modes = next.Select(t => t.mode).ToList();
            w.Active = i;
            Save();
        }
    }
    public static void SetPinned(string id, bool on) { lock (Gate) { Get(id).Pinned = on; Save(); } }
    /// <summary>
    /// Clamped on write to the same 25 to 200 range that Window applies on read.
    /// </summary>
    public static void SetScale(string id, int percent) { lock (Gate) { Get(id).Scale = Math.Clamp(percent, 25, 200); Save(); } }
    public static void SetScaleAnchor(string id, string anchor) { lock (Gate) { Get(id).ScaleAnchor = anchor; Save(); } }
    /// <summary>
    /// Clamped to 20 to 100, matching Window.
    /// </summary>
    public static void SetOpacity(string id, int percent) { lock (Gate) { Get(id).Opacity = Math.Clamp(percent, 20, 100); Save(); } }
    public static void SetBounds(string id, int x, int y, int w, int h)
    { lock (Gate) { var s = Get(id); s.X = x; s.Y = y; s.W = w; s.H = h; Save(); } }

    /// <summary>
    /// Saves only when the id existed.
    /// </summary>
    public static void DropWindow(string id)
    { lock (Gate) { if (Load().Windows.Remove(id)) Save(); } }

    /// <summary>Saved overlay or desktop window ids, private ones left out.</summary>
    public static List<string> WindowIds(bool overlay) { lock (Gate) return Load().Windows.Keys.Where(k => IsOverlay(k) == overlay && !IsPrivate(k)).OrderBy(k => k.Length).ThenBy(k => k, StringComparer.Ordinal).ToList(); }
    /// <summary>
    /// Ids starting with a lower-case p count as private, and WindowIds leaves them out.
    /// </summary>
    public static bool IsPrivate(string id) => id.StartsWith('p');
    public static string NewWindowId(bool overlay, IEnumerable<string> open)
    {
        HashSet<string> used;
        // Only the snapshot of stored ids needs the lock; the search runs on this copy.
        lock (Gate) used = new(Load().Windows.Keys, StringComparer.Ordinal);
        foreach (var n in open) used.Add(n);
        // Overlay ids start at web2 and desktop ids at d1, and the first number not used by a
        // stored or open window is returned. Example: a stored web2 and an open web3 give web4.
        for (int i = overlay ? 2 : 1; ; i++)
        { var id = (overlay ? "web" : "d") + i; if (!used.Contains(id)) return id; }
    }

    // ── History ─────────────────────────────────────────────────────────

    public static List<Entry> History()
    { lock (Gate) { var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); return Load().History.Where(e => !Sensitive(e.Url) && seen.Add(SamePage(e))).ToList(); } }

    /// <summary>
    /// Non-web and sensitive addresses are never recorded.
    /// </summary>
    public static void AddHistory(string url, string title)
    {
        if (!Worth(url) || Sensitive(url)) return;
        lock (Gate)
        {
            var s = Load();
            // The same URL, ignoring case, is removed first, so a revisit moves to the front
            // instead of appearing twice. The list stays newest first.
            s.History.RemoveAll(e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase));
            s.History.Insert(0, new Entry { Url = url, Title = title, At = DateTime.Now });
            // Entries past HistoryCap at the tail, which are the oldest, are cut.
            if (s.History.Count > HistoryCap) s.History.RemoveRange(HistoryCap, s.History.Count - HistoryCap);
            Save();
        }
    }

    // The title arrives after the page has loaded, not with the navigation — so it is filled in once, onto the entry just written.
    public static void TitleHistory(string url, string title)
    {
        if (!Worth(url) || string.IsNullOrWhiteSpace(title)) return;
        lock (Gate)
        {
            var s = Load();
            // Only the newest entry is updated, and only when its URL matches and its title
            // differs. A late title for an older page is ignored.
            if (s.History.Count == 0 || !string.Equals(s.History[0].Url, url, StringComparison.OrdinalIgnoreCase) || s.History[0].Title == title) return;
            s.History[0].Title = title;
            Save();
        }
    }

    public static int ImportHistory(IEnumerable<Entry> entries)
    {
        lock (Gate)
        {
            var s = Load();
            // Existing URLs, ignoring case. The same set also skips duplicates within the import
            // itself.
            var have = new HashSet<string>(s.History.Select(e => e.Url), StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (var e in entries) if (Worth(e.Url) && !Sensitive(e.Url) && have.Add(e.Url)) { s.History.Add(new Entry { Url = e.Url, Title = e.Title, At = e.At }); n++; }
            // The merged list is sorted newest first by At and cut to 300. The returned count
            // still includes imported entries that this cut drops.
            s.History = s.History.OrderByDescending(e => e.At).Take(HistoryCap).ToList();
            Save();
            return n;
        }
    }

    public static void ClearHistory()
    {
        lock (Gate) { Load().History.Clear(); Save(); }
    }

    /// <summary>
    /// Deep copy that includes nested folders, so callers never hold the stored nodes.
    /// </summary>
    private static Entry Clone(Entry e) => new()
    {
        Url = e.Url, Title = e.Title, At = e.At, Icon = e.Icon, Id = e.Id,
        Items = e.Items?.Select(Clone).ToList(),
    };

    public static List<Entry> Marks() { lock (Gate) return Load().Marks.Select(Clone).ToList(); }
    public static List<Entry> Other() { lock (Gate) return Load().Other.Select(Clone).ToList(); }

    /// <summary>Every bookmark, folders flattened away.</summary>
    private static IEnumerable<Entry> Walk(IEnumerable<Entry> nodes)
    {
        foreach (var n in nodes)
        {
            // Folders yield nothing themselves, only the bookmarks inside them at any depth.
            if (n.Items == null) { yield return n; continue; }
            foreach (var inner in Walk(n.Items)) yield return inner;
        }
    }

    /// <summary>Every folder, as an empty copy whose title is its full path.</summary>
    private static IEnumerable<Entry> WalkFolders(IEnumerable<Entry> nodes, string path)
    {
        foreach (var f in nodes.Where(n => n.Items != null))
        {
            // Titles build up with › between levels: Work containing Docs yields Work, then Work ›
            // Docs.
            var title = path.Length > 0 ? path + " › " + f.Title : f.Title;
            // A new entry with an empty Items list, so the real children are not exposed.
            yield return new Entry { Id = f.Id, Title = title, Items = new() };
            foreach (var inner in WalkFolders(f.Items!, title)) yield return inner;
        }
    }

    /// <summary>Every node, folders and bookmarks alike.</summary>
    private static IEnumerable<Entry> WalkAll(List<Entry> nodes)
    {
        foreach (var n in nodes)
        {
            // Pre-order: each folder comes before its contents. RenameFolder uses this to reach
            // nodes at any depth.
            yield return n;
            if (n.Items == null) continue;
            foreach (var inner in WalkAll(n.Items)) yield return inner;
        }
    }

    public static List<Entry> AllMarks()
    { lock (Gate) { var s = Load(); return Walk(s.Marks).Concat(Walk(s.Other)).Select(Clone).ToList(); } }

    public static List<(string id, string title)> FolderPaths()
    {
        lock (Gate)
        {
            var s = Load();
            var other = lanneren.Core.LangExtension.Get("overlay_web_folder_other", "Other bookmarks");
            // Folders in the Other tree get the localized Other bookmarks label as their path
            // prefix. Folders without an Id are left out.
            return WalkFolders(s.Marks, "").Concat(WalkFolders(s.Other, other)).Where(f => f.Id != null).Select(f => (f.Id!, f.Title)).ToList();
        }
    }

    /// <summary>
    /// Checks bookmarks at any depth in both trees, ignoring case.
    /// </summary>
    public static bool IsMarked(string url)
    { lock (Gate) { var s = Load(); return Walk(s.Marks).Concat(Walk(s.Other)).Any(e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase)); } }

    /// <summary>Launch permissions, stored as origin|scheme.</summary>
    public static List<(string origin, string scheme)> LaunchSites()
    { lock (Gate) return (Load().LaunchSites ?? []).Select(x => x.Split('|', 2)).Where(p => p.Length == 2).Select(p => (p[0], p[1])).ToList(); }
    /// <summary>
    /// Removal ignores case, and turning a pair on again moves it to the end.
    /// </summary>
    public static void SetLaunchSite(string origin, string scheme, bool on)
    { lock (Gate) { var s = Load(); s.LaunchSites ??= []; s.LaunchSites.RemoveAll(x => string.Equals(x, $"{origin}|{scheme}", StringComparison.OrdinalIgnoreCase)); if (on) s.LaunchSites.Add($"{origin}|{scheme}"); Save(); } }

    public static bool IsLaunchSite(string origin, string scheme) { lock (Gate) return Load().LaunchSites?.Contains($"{origin}|{scheme}", StringComparer.OrdinalIgnoreCase) == true; }
    /// <summary>Pinned toolbar items default to downloads and extensions.</summary>
    public static bool IsPinned(string key) { lock (Gate) return (Load().Pins ?? PinDefault.ToList()).Contains(key); }
    /// <summary>
    /// A first change starts from the defaults, so removing one default pin keeps the other. Remove
    /// then Add keeps one copy and moves it to the end, and IsPinned compares keys
    /// case-sensitively.
    /// </summary>
    public static void SetPin(string key, bool on)
    { lock (Gate) { var s = Load(); s.Pins ??= PinDefault.ToList(); s.Pins.Remove(key); if (on) s.Pins.Add(key); Save(); } }

    /// <summary>Turn an address bar entry into a URL: URLs pass, a dotted word gets a scheme, the rest is a search.</summary>
    public static string Resolve(string text)
    {
        // Null counts as empty, and empty input gives an empty string.
        var t = (text ?? "").Trim();
        if (t.Length == 0) return "";
        // Only absolute http and https URIs pass straight through, normalized by AbsoluteUri.
        if (Uri.TryCreate(t, UriKind.Absolute, out var abs) && abs.Scheme is "http" or "https") return abs.AbsoluteUri;
        if (!t.Contains(' ') && (t.Contains('.') || t.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)) && Uri.TryCreate("https://" + t, UriKind.Absolute, out var guess)) return guess.AbsoluteUri;
        // Engine already returns a known id, so First finds it.
        var engine = Engine; var name = Engines.First(e => e.id == engine).url;
        return string.Format(name, Uri.EscapeDataString(t));
    }

    private static void DedupeMarks(State s)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only top-level bookmarks of the bar are checked; folders and their contents are
        // untouched. The first entry for each host and title stays.
        s.Marks.RemoveAll(e => e.Items == null && !seen.Add(SamePage(e)));
    }

    /// <summary>Removes matching bookmarks from the list and every folder under it; returns how many went.</summary>
    private static int RemoveEverywhere(List<Entry> nodes, Func<Entry, bool> match)
    {
        // Folders are never removed here, even when match would accept them. Only bookmarks go, in
        // this list and, recursively, inside its folders.
        var n = nodes.RemoveAll(e => e.Items == null && match(e));
        foreach (var f in nodes.Where(z => z.Items != null)) n += RemoveEverywhere(f.Items!, match);
        return n;
    }

    /// <summary>
    /// A null id means the bar's top level. An id is looked up in the bar first, then in Other, and
    /// an unknown id yields null.
    /// </summary>
    private static List<Entry>? FolderItems(State s, string? id) => id == null ? s.Marks : (FindFolder(s.Marks, id) ?? FindFolder(s.Other, id))?.Items;

    /// <summary>True when the URL was added, false when it was already there and got removed — one place for that decision so every caller agrees on what the star means.</summary>
    public static bool ToggleMark(string url, string title, string? icon = null)
    {
        // Non-web URLs change nothing and return false.
        if (!Worth(url)) return false;
        lock (Gate)
        {
            var s = Load();
            // First, every exact copy of the URL (ignoring case) in both trees is removed; if any
            // was removed, the star turns off.
            var n = RemoveEverywhere(s.Marks, e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase))
                  + RemoveEverywhere(s.Other, e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase));
            if (n == 0)
            {
                var added = new Entry { Url = url, Title = title.Length > 0 ? title : url, At = DateTime.Now, Icon = icon };
                n = s.Marks.RemoveAll(e => e.Items == null && string.Equals(SamePage(e), SamePage(added), StringComparison.OrdinalIgnoreCase));
                // Only when nothing matched is the new bookmark appended to the bar, and the call
                // then returns true.
                if (n == 0) s.Marks.Add(added);
            }
            Save();
            return n == 0;
        }
    }

    /// <summary>Merges imported bar and "Other bookmarks" trees; folders created for the import that stay empty are dropped again.</summary>
    public static int ImportMarks(List<Entry> bar, List<Entry> other)
    {
        // Folders created during this import, so that only these can be pruned afterwards.
        var created = new HashSet<Entry>();
        lock (Gate)
        {
            var s = Load();
            var n = Merge(s.Marks, bar) + Merge(s.Other, other);
            // Empty folders that already existed stay; only created folders left empty are
            // removed.
            PruneCreated(s.Marks, created);
            PruneCreated(s.Other, created);
            Save();
            return n;
        }

        int Merge(List<Entry> target, IEnumerable<Entry> nodes)
        {
            int n = 0;
            foreach (var node in nodes)
            {
                if (node.Items != null)
                {
                    // An imported folder merges into an existing folder at the same level whose
                    // title matches, ignoring case.
                    var f = target.FirstOrDefault(t => t.Items != null && string.Equals(t.Title, node.Title, StringComparison.OrdinalIgnoreCase));
                    if (f == null)
                    {
                        target.Add(f = new() { Title = node.Title, Id = Guid.NewGuid().ToString("N"), Items = new(), At = DateTime.Now });
                        created.Add(f);
                    }
                    // n counts only bookmarks added, at every depth.
                    n += Merge(f.Items!, node.Items);
                }
                else if (Worth(node.Url) && !target.Any(t => t.Items == null && string.Equals(t.Url, node.Url, StringComparison.OrdinalIgnoreCase)))
                {
                    // A web bookmark is added only when no bookmark at this same level has its
                    // URL; the same URL in another folder does not block it. An empty title falls
                    // back to the URL.
                    target.Add(new() { Url = node.Url, Title = node.Title.Length > 0 ? node.Title : node.Url, At = DateTime.Now });
                    n++;
                }
            }
            return n;
        }
    }

    private static void PruneCreated(List<Entry> nodes, HashSet<Entry> created)
    {
        // Children are pruned first, so a created folder whose only contents were empty created
        // folders becomes empty and is removed as well.
        foreach (var f in nodes.Where(n => n.Items != null)) PruneCreated(f.Items!, created);
        nodes.RemoveAll(e => e.Items is { Count: 0 } && created.Contains(e));
    }

    public static string AddFolder(string name, string? parentId = null)
    {
        lock (Gate)
        {
            var s = Load();
            // The name is trimmed, and the id is a 32-character hex Guid. An unknown parentId
            // falls back to the bar's top level.
            var folder = new Entry { Title = name.Trim(), Id = Guid.NewGuid().ToString("N"), Items = new(), At = DateTime.Now };
            (FolderItems(s, parentId) ?? s.Marks).Add(folder);
            Save();
            return folder.Id;
        }
    }

    public static void RenameFolder(string id, string name)
    {
        lock (Gate)
        {
            var s = Load();
            // Every node with this Id in either tree is renamed, and the file is saved even when
            // none matched.
            foreach (var f in WalkAll(s.Marks).Concat(WalkAll(s.Other)).Where(e => e.Id == id)) f.Title = name.Trim();
            Save();
        }
    }

    public static void RemoveFolder(string id)
    { lock (Gate) { var s = Load(); if (RemoveNode(s.Marks, id) || RemoveNode(s.Other, id)) Save(); } }

    private static bool RemoveNode(List<Entry> nodes, string id)
    {
        // Removes a matching node at this level, folder contents included. Otherwise the search
        // goes depth-first through the folders and stops at the first hit.
        if (nodes.RemoveAll(e => e.Id == id) > 0) return true;
        return nodes.Where(n => n.Items != null).Any(f => RemoveNode(f.Items!, id));
    }

    /// <summary>An empty folder id means the top level of the bar.</summary>
    public static void MoveToFolder(string url, string folderId)
    { lock (Gate) { var s = Load(); var folder = FolderItems(s, folderId.Length > 0 ? folderId : null); var hit = Walk(s.Marks).Concat(Walk(s.Other)).FirstOrDefault(e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase)); if (folder == null || hit == null) return; hit = Clone(hit); RemoveEverywhere(s.Marks, e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase)); RemoveEverywhere(s.Other, e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase)); folder.Add(hit); Save(); } }
    /// <summary>
    /// Saves only when at least one copy was removed from either tree.
    /// </summary>
    public static void RemoveMark(string url) { lock (Gate) { var s = Load(); if (RemoveEverywhere(s.Marks, e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase)) + RemoveEverywhere(s.Other, e => string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase)) > 0) Save(); } }
    /// <summary>Reorders within the bar itself, never into a folder.</summary>
    public static void MoveMark(string url, int to) { MoveNode(e => e.Items == null && string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase), to); }

    /// <summary>
    /// Folders move by Id and bookmarks by URL, and both only within the bar's top level.
    /// </summary>
    public static void MoveFolder(string id, int to) => MoveNode(e => e.Id == id, to);

    private static void MoveNode(Func<Entry, bool> match, int to)
    {
        lock (Gate)
        {
            var marks = Load().Marks;
            // Only the bar's top level is searched, so a match inside a folder or in Other is not
            // moved.
            int from = marks.FindIndex(e => match(e));
            if (from < 0) return;
            var entry = marks[from];
            marks.RemoveAt(from);
            // to is applied after the removal and then clamped: with 5 items, moving index 1 to 10
            // clamps to 4, which is the end.
            marks.Insert(Math.Clamp(to, 0, marks.Count), entry);
            Save();
        }
    }

    /// <summary>Set a site's favicon on every bookmark that points at it and has none yet: one visit is enough for all of them.</summary>
    public static bool SetMarkIcon(string url, string? icon)
    {
        lock (Gate)
        {
            var s = Load();
            // Only bookmarks that still have no icon are touched, so an icon that is already set
            // is kept.
            var hits = Walk(s.Marks).Concat(Walk(s.Other)).Where(m => string.Equals(m.Url, url, StringComparison.OrdinalIgnoreCase) && m.Icon == null).ToList();
            // Returns false without saving when no bookmark needed an icon.
            if (hits.Count == 0) return false;
            foreach (var m in hits) m.Icon = icon;
            Save();
            return true;
        }
    }
}
