/*
 * Manages browser extensions for a WebView2 profile. It fetches CRX3 packages from the Chrome Web
 * Store or reads local folders, .zip and .crx files, checks each store package's RSA signature
 * against the expected id, unpacks it under Folder and lists its permissions for consent.
 * PrepareAsync and PrepareLocalAsync return a Prepared, which the caller either hands to
 * CommitAsync or drops with Cancel; CommitAsync saves an Entry through OverlayWebPrefs.
 * UpdateAllAsync repeats that path for store extensions, and FinishPendingAsync cleans up at
 * start. Disable and remove calls run inside WithoutStrayWindows, and extension storage can be
 * copied over from a Chrome profile.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using Newtonsoft.Json.Linq;

namespace lanneren.Services;

// Rozszerzenia do naszej przegladarkowej warstwy: dodawanie ze sklepu i z dysku, weryfikacja podpisu paczki,
// uprawnienia, popupy, ikony, aktualizacje, usuwanie i ochrona przed wrogimi.
// Paczki "Cr24" (CRX3): w WebView2 rozszerzenie trzeba najpierw rozpakowac do folderu.
internal static partial class OverlayWebExtensions
{
    /// <summary>
    /// Prefix for store ids made up for extensions added from disk. IsLocal tests for it, and
    /// updates and repair skip such entries because there is no store package to fetch for them.
    /// </summary>
    public const string LocalPrefix = "local-";
    /// <summary>
    /// A 64 MiB cap. It is checked against the declared Content-Length and the running total of a
    /// download, and against the size of a local .zip or .crx before that file is read.
    /// </summary>
    private const long MaxCrxBytes = 64 * 1024 * 1024;
    /// <summary>
    /// One client shared by all store downloads. The 60 s timeout applies to each request on top of
    /// the caller's cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    // Wrogie: pozwalaja sterowac komputerem lub sledzic caly ruch - przegladarka ich nie dopuszcza;
    // przy dodawaniu blokada i komunikat.
    private static readonly HashSet<string> BlockedApi = new(StringComparer.Ordinal)
    { "nativeMessaging", "debugger", "proxy" };

    // Ryzykowne, ale da sie uzyc - na ekranie uprawnien oznaczone.
    private static readonly HashSet<string> RiskyApi = new(StringComparer.Ordinal)
    { "cookies", "webRequest", "webRequestBlocking", "declarativeNetRequest", "declarativeNetRequestWithHostAccess", "declarativeNetRequestFeedback",
      "history", "management", "downloads", "clipboardRead", "tabs", "webNavigation", "browsingData", "privacy",
      "topSites", "bookmarks", "geolocation", "pageCapture", "tabCapture", "desktopCapture", "contentSettings" };

    // Techniczne - nie pokazujemy ich na liscie uprawnien.
    private static readonly HashSet<string> SilentApi = new(StringComparer.Ordinal)
    { "storage", "unlimitedStorage", "alarms", "offscreen", "sidePanel", "idle", "action" };

    // Rozszerzenie przy wylaczeniu lub usunieciu potrafi otworzyc strone pozegnalna w osobnym oknie silnika;
    // nowe okna, ktore pojawia sie w ciagu kilku sekund, zamykamy przez WM_CLOSE.
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc proc, nint param);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint w, nint l);

    /// <summary>
    /// Callback for EnumWindows; returning true keeps the enumeration going.
    /// </summary>
    private delegate bool EnumProc(nint hwnd, nint param);

    /// <summary>
    /// Four profile-relative folders that hold an extension's storage, keyed by its id.
    /// CopyChromeSettings pairs source[i] with dest[i], so both calls must keep this order or data
    /// lands in the wrong kind of folder.
    /// </summary>
    private static string[] SettingsDirs(string id) => new[]
    {
        Path.Combine("Local Extension Settings", id),
        Path.Combine("Sync Extension Settings", id),
        Path.Combine("IndexedDB", "chrome-extension_" + id + "_0.indexeddb.leveldb"),
        Path.Combine("IndexedDB", "chrome-extension_" + id + "_0.indexeddb.blob")
    };

    // Stan rozszerzen (storage, IndexedDB) w profilach Chrome; wybieramy profil, w ktorym dla naszych
    // rozszerzen jest go najwiecej.
    public static ChromeSettings? FindChromeSettings()
    {
        // Takes only entries that are not pending removal and came from the store, since Chrome
        // keeps their data under the store id, and that have an engine id to map the data onto.
        var mine = OverlayWebPrefs.Extensions().Where(e => !e.Removing && !IsLocal(e.StoreId) && e.Id.Length > 0).ToList();
        ChromeSettings? best = null;
        // Firefox sources are skipped because the folders searched here follow Chromium's profile
        // layout.
        foreach (var source in OverlayWebImport.Sources().Where(s => !s.Firefox))
        {
            // For each extension, sums the bytes of its four folders in this profile and drops
            // extensions that have none. Example: extensions with 3 MB and 0 bytes leave one item
            // of 3 MB.
            var items = mine.Select(e => (e, bytes: SettingsDirs(e.StoreId).Sum(d => DirBytes(Path.Combine(source.Profile, d))))).Where(x => x.bytes > 0).ToList();
            // A profile replaces the current best only when its total is strictly larger, so on a
            // tie the earlier source is kept.
            if (items.Count > 0 && (best == null || items.Sum(x => x.bytes) > best.Items.Sum(x => x.bytes))) best = new(source, items);
        }
        return best;
    }

    // Kopiuje stan rozszerzen z profilu Chrome do naszego; dotychczasowy stan trafia do kopii zapasowej.
    public static int CopyChromeSettings(ChromeSettings plan)
    {
        // The engine's default user-data folder inside our profile folder, where copied storage
        // goes.
        var storage = Path.Combine(OverlayWebPrefs.ProfileFolder, "EBWebView", "Default");
        // One backup folder named by local time, shared by every extension copied in this call;
        // the invariant culture keeps the name in plain digits.
        var backup = Path.Combine(OverlayWebPrefs.Folder, "web-ext-settings-backup", DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));
        int copied = 0;
        foreach (var (e, _) in plan.Items)
        {
            // w Chrome dane leza pod identyfikatorem ze sklepu, u nas pod identyfikatorem nadanym przez WebView2
            var source = SettingsDirs(e.StoreId);
            // Built in the same order as source, so index i points at the same kind of storage
            // under the engine id.
            var dest = SettingsDirs(e.Id);
            bool any = false;
            for (int i = 0; i < source.Length; i++)
            {
                var from = Path.Combine(plan.Source.Profile, source[i]);
                // Only folders that exist in Chrome are copied; a missing one leaves our matching
                // folder untouched.
                if (!Directory.Exists(from)) continue;
                var to = Path.Combine(storage, dest[i]);
                // poprzedni stan przenosimy do kopii zapasowej, zanim go zastapimy
                if (Directory.Exists(to)) { var bak = Path.Combine(backup, dest[i]); Directory.CreateDirectory(Path.GetDirectoryName(bak)!); Directory.Move(to, bak); }
                CopyDir(from, to);
                any = true;
            }
            // Counts extensions that got at least one folder, not the folders themselves.
            if (any) copied++;
            CrashProbe.Line("OverlayWeb: ustawienia rozszerzenia " + e.Name + " z " + plan.Source.Name + " -> " + e.Id + (any ? "" : " (brak danych)"));
        }
        return copied;
    }

    /// <summary>
    /// Total size of all files under the folder, or 0 when it is missing. Any IO error, such as a
    /// denied folder or a file vanishing mid-walk, also yields 0, so a profile just counts for less
    /// instead of failing the search.
    /// </summary>
    private static long DirBytes(string folder)
    {
        try { return Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0; }
        catch { return 0; }
    }

    private static void CopyDir(string source, string target)
    {
        // Creates the target even when the source is empty, so the destination always exists after
        // the call.
        Directory.CreateDirectory(target);
        // Creates every subfolder first, so empty folders are kept as well.
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // LOCK - plik blokady silnika, nie kopiujemy
            if (Path.GetFileName(file) == "LOCK") continue;
            // Sharing ReadWrite and Delete lets this read files that a running Chrome still holds
            // open.
            using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // FileMode.Create overwrites a file of the same name already in the target.
            using var dst = new FileStream(Path.Combine(target, Path.GetRelativePath(source, file)), FileMode.Create, FileAccess.Write);
            src.CopyTo(dst);
        }
    }

    public static bool IsLocal(string storeId) => storeId.StartsWith(LocalPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Root for unpacked packages. Unpack refuses to write outside it and TryDelete refuses to
    /// delete outside it.
    /// </summary>
    public static string Folder => Path.Combine(OverlayWebPrefs.Folder, "web-extensions");

    // 32 litery a-p - identyfikator z Chrome Web Store; dokladnie 32, nie wycinek dluzszego ciagu.
    [GeneratedRegex("(?<![a-p])[a-p]{32}(?![a-p])")]
    private static partial Regex StoreIdPattern();
    /// <summary>
    /// Lowercases the trimmed input first, so an id pasted in capitals still matches; null counts
    /// as empty and gives null. The first 32-letter run bounded by non a-p characters wins, for
    /// example the id at the end of a store link.
    /// </summary>
    public static string? ParseStoreId(string text) => StoreIdPattern().Match((text ?? "").Trim().ToLowerInvariant()) is { Success: true } m ? m.Value : null;

    // ---- dodawanie ------------------------------------------------------------------------

    // Pobranie ze sklepu. Weryfikacja i rozpakowanie - w tle, zeby okno nie zamarzlo.
    public static async Task<Prepared> PrepareAsync(CoreWebView2 core, string storeId, CancellationToken token = default)
    {
        // Sends the engine's version string so the store can serve a package that suits it.
        var crx = await DownloadAsync(core.Environment.BrowserVersionString, storeId, token);
        // Verifying and unpacking run on the thread pool; the token only prevents the work from
        // starting.
        return await Task.Run(() => PrepareCrx(crx, storeId), token);
    }

    public static Task<Prepared> PrepareLocalAsync(string path) => Task.Run(() =>
    {
        // folder (wlasne rozszerzenie) albo plik .zip/.crx
        byte[] bytes;
        // A folder is zipped in memory, so both kinds of input go through the same zip-based code
        // below.
        if (Directory.Exists(path))
        {
            // najwyzej 20 tys. plikow i 256 MB - zeby omylkowo wybrany folder nie zapchal pamieci
            var files = new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories);
            // Checks both limits before zipping: more than 20000 files, or a total above 256 MiB,
            // is refused.
            if (files.Length > 20000 || files.Sum(f => f.Length) > 256L * 1024 * 1024) throw new InvalidDataException(LangExtension.Get("overlay_web_ext_local_big", "The extension is too large."));
            using var ms = new MemoryStream();
            // Leaving out the base folder name keeps manifest.json at the zip root when it sits at
            // the root of the chosen folder.
            ZipFile.CreateFromDirectory(path, ms, CompressionLevel.Fastest, false);
            bytes = ms.ToArray();
        }
        else
        {
            if (new FileInfo(path).Length > MaxCrxBytes) throw new InvalidDataException(LangExtension.Get("overlay_web_ext_local_big", "The extension is too large."));
            // ZipFromCrx returns input without the Cr24 magic unchanged, so a plain .zip passes
            // through as is.
            bytes = ZipFromCrx(File.ReadAllBytes(path));
        }
        var manifest = ReadManifest(bytes) ?? throw new InvalidDataException(LangExtension.Get("overlay_web_ext_local_nomanifest", "No manifest.json - this is not a browser extension."));
        // Lowercases the name and turns every run of other characters into one hyphen. Example:
        // "My Tool 2!" gives "my-tool-2"; a name like "__MSG_appName__" gives "msg-appname".
        // Without a name, the file name is used.
        var slug = Regex.Replace(((string?)manifest["name"] ?? Path.GetFileNameWithoutExtension(path)).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        // The slug is cut to 40 characters, or is "extension" when nothing is left. Two local
        // packages with the same slug get the same store id, so CommitAsync treats the second one
        // as an update of the first.
        var storeId = LocalPrefix + (slug.Length > 0 ? slug[..Math.Min(40, slug.Length)] : "extension");
        // Local packages are not signature-checked; they have no store key to check against.
        var prepared = PrepareCrx(bytes, storeId, verify: false);
        prepared.Local = true;
        return prepared;
    });

    /// <summary>
    /// Shared by the store and local paths. Returns either a theme (with no folder kept) or an
    /// unpacked extension with name, version, icon and permission list.
    /// </summary>
    private static Prepared PrepareCrx(byte[] crx, string storeId, bool verify = true)
    {
        // Verification comes before Unpack, so a package with a mismatched id or signature never
        // reaches the disk.
        if (verify) VerifyCrx(crx, storeId);
        // Unpack without a target makes a fresh version folder under Folder/storeId.
        var folder = Unpack(crx, storeId);
        var manifest = ReadManifestFile(folder) ?? throw new InvalidDataException("CRX: brak manifest.json");

        // motyw: nie jest rozszerzeniem do dodania - bierzemy z niego barwy, a rozpakowany folder usuwamy
        if (manifest["theme"] != null)
        {
            // The finally block removes the unpacked folder even when reading the theme throws.
            try
            {
                var name = ResolveName(folder, manifest);
                return new Prepared { StoreId = storeId, Name = name,
                    Version = (string?)manifest["version"] ?? "", Theme = OverlayWebChromeTheme.From(folder, manifest, storeId, name) };
            }
            finally { TryDelete(folder); }
        }

        // The first blocked API among required and optional permissions; host patterns are skipped
        // because they are not API names. The folder is still returned: Blocked only carries the
        // message.
        var blocked = Strings(manifest["permissions"]).Concat(Strings(manifest["optional_permissions"]))
            .Where(p => !IsHostPattern(p)).FirstOrDefault(BlockedApi.Contains);
        return new Prepared
        {
            StoreId = storeId,
            Folder = folder,
            Name = ResolveName(folder, manifest),
            Version = (string?)manifest["version"] ?? "",
            IconFile = IconFile(folder, manifest),
            Permissions = Describe(manifest),
            Blocked = blocked == null ? null : string.Format(LangExtension.Get("overlay_web_ext_blocked", "This extension asks for \"{0}\" - it could control your computer or all network traffic, so the browser does not allow it."), blocked)
        };
    }

    // Dodaje rozszerzenie do profilu i zapisuje je w ustawieniach. Juz dodane aktualizujemy w tym samym
    // folderze, zeby zachowalo identyfikator (a z nim swoje dane). Zwraca komunikat bledu albo null.
    public static async Task<string?> CommitAsync(CoreWebView2 core, Prepared prepared)
    {
        // The profile is taken from the WebView that the caller passes in.
        var profile = core.Profile;
        // Looks the package up by store id, so adding an extension that is already saved counts as
        // an update.
        var old = OverlayWebPrefs.Extensions().FirstOrDefault(e => e.StoreId == prepared.StoreId);

        Microsoft.Web.WebView2.Core.CoreWebView2BrowserExtension? ext = null;
        // Tries the in-place update first. It returns null when it gives up, and then the
        // remove-and-add path below runs. An exception it throws is not caught here.
        if (old != null) ext = await UpdateInPlaceAsync(core, profile, old, prepared);
        if (ext == null)
        {
            try
            {
                // On the fallback path the old copy is disabled and removed from the engine first,
                // then the new folder is added; the engine id may change.
                if (old != null) await RemoveFromProfile(core, profile, old.Id);
                ext = await profile.AddBrowserExtensionAsync(prepared.Folder);
            }
            catch (Exception ex)
            {
                // Cancel deletes the prepared folder only if no saved entry uses it.
                Cancel(prepared);
                CrashProbe.Line("OverlayWeb: dodanie rozszerzenia " + prepared.StoreId + ": " + ex.Message);
                return ex.Message;
            }
            // The old files are deleted only after the new copy is in the profile.
            if (old != null) TryDelete(old.Folder);
        }

        // Granted records every permission key shown for this version; UpdateAllAsync later
        // compares newer versions against it. After an in-place update, prepared.Folder already
        // holds the reused old path.
        var entry = new Entry { StoreId = prepared.StoreId, Id = ext.Id, Name = prepared.Name, Version = prepared.Version, Folder = prepared.Folder, Granted = prepared.Permissions.Select(p => p.Key).ToList() };
        OverlayWebPrefs.SaveExtension(entry);
        return null;
    }

    private static async Task<Microsoft.Web.WebView2.Core.CoreWebView2BrowserExtension?> UpdateInPlaceAsync(
        CoreWebView2 core, Microsoft.Web.WebView2.Core.CoreWebView2Profile profile, Entry old, Prepared prepared)
    {
        // current is null when the prefs list an extension that the engine no longer has.
        var current = (await profile.GetBrowserExtensionsAsync()).FirstOrDefault(x => x.Id == old.Id);

        // Trailing separators are trimmed so that ".old" makes a sibling folder, not one inside
        // the old folder.
        var folder = old.Folder.TrimEnd('\\', '/');
        var backup = folder + ".old";
        try
        {
            // Disables the extension before its files are moved. This runs in WithoutStrayWindows
            // because disabling can open a goodbye page.
            if (current != null && current.IsEnabled)
                await WithoutStrayWindows(core, () => current.EnableAsync(false).AsTask());
            // Removes a backup left by an earlier run, so the Move below does not fail on an
            // existing target.
            TryDelete(backup);
            // Swaps folders in two moves: old files to ".old", then the new package into the old
            // path, which keeps the path the engine knows.
            Directory.Move(folder, backup);
            Directory.Move(prepared.Folder, folder);
        }
        catch (Exception ex)
        {
            CrashProbe.Line("OverlayWeb: aktualizacja " + old.StoreId + " w tym samym folderze nie wyszla: " + ex.Message);
            try
            {
                // Restores the backup only if the old path is empty, that is, when the first move
                // succeeded but the second failed. Errors during the rollback are swallowed and
                // null sends CommitAsync to its fallback.
                if (!Directory.Exists(folder) && Directory.Exists(backup)) Directory.Move(backup, folder);
                if (current != null) await current.EnableAsync(true);
            }
            catch { }
            return null;
        }
        // From here on, the Prepared points at the reused path, so the saved Entry keeps the
        // folder it had.
        prepared.Folder = folder;

        Microsoft.Web.WebView2.Core.CoreWebView2BrowserExtension? fresh;
        try
        {
            // Loads the replaced files again from the same path; the log shows the id the engine
            // returns.
            fresh = await profile.AddBrowserExtensionAsync(folder);
            CrashProbe.Line("OverlayWeb: aktualizacja " + old.StoreId + " w tym samym folderze - zaladowana od nowa (" + fresh.Id + ")");
        }
        catch (Exception first)
        {
            // pliki juz podmienione; jesli rozszerzenie dalej jest w profilu pod starym identyfikatorem - wlaczamy je ponownie
            var page = (await profile.GetBrowserExtensionsAsync()).FirstOrDefault(x => x.Id == old.Id)
                ?? throw new InvalidOperationException(first.Message, first);
            // If the add failed but the old id is still in the profile, that entry is re-enabled
            // and used. If it is gone, the wrapped exception leaves this method and also
            // CommitAsync.
            await WithoutStrayWindows(core, () => page.EnableAsync(true).AsTask());
            CrashProbe.Line("OverlayWeb: aktualizacja " + old.StoreId + " w tym samym folderze - wlaczona (" + first.Message + ")");
            fresh = page;
        }
        // Makes sure the result ends up enabled, whichever branch produced it.
        if (!fresh.IsEnabled) await WithoutStrayWindows(core, () => fresh.EnableAsync(true).AsTask());
        // The backup is dropped only once the new files are loaded.
        TryDelete(backup);
        return fresh;
    }

    /// <summary>
    /// Disables, then removes every engine extension with this id, all inside one stray-window
    /// watch.
    /// </summary>
    private static Task RemoveFromProfile(CoreWebView2 core, Microsoft.Web.WebView2.Core.CoreWebView2Profile profile, string id) => WithoutStrayWindows(core, async () =>
    {
        foreach (var ext in await profile.GetBrowserExtensionsAsync())
        {
            if (ext.Id != id) continue;
            if (ext.IsEnabled) await ext.EnableAsync(false);
            await ext.RemoveAsync();
        }
    });

    // Porzucenie przygotowanej paczki - folder znika, o ile nie uzywa go zadne zapisane rozszerzenie.
    public static void Cancel(Prepared prepared)
    {
        // The paths are compared without regard to case, as on Windows. A Prepared that reuses a
        // saved entry's folder, as after an in-place update, is therefore never deleted here.
        if (!OverlayWebPrefs.Extensions().Any(e => string.Equals(e.Folder, prepared.Folder, StringComparison.OrdinalIgnoreCase))) TryDelete(prepared.Folder);
    }

    // Aktualizacja rozszerzen ze sklepu. Te, ktore prosza o nowe uprawnienia, czekaja na zgode uzytkownika.
    public static async Task<(int updated, int needConsent)> UpdateAllAsync(CoreWebView2 core, CancellationToken token = default)
    {
        // updated counts commits that succeed; needConsent counts versions held back for new
        // permissions.
        int updated = 0, needConsent = 0;
        // Local extensions and ones pending removal are not updated.
        foreach (var e in OverlayWebPrefs.Extensions().Where(x => !x.Removing && !IsLocal(x.StoreId)))
        {
            Prepared? prepared = null;
            try
            {
                var crx = await DownloadAsync(core.Environment.BrowserVersionString, e.StoreId, token);
                // Reads the version from the zip before any verify or unpack, so an unchanged
                // extension costs no disk writes. A null manifest falls through, and PrepareCrx
                // then throws.
                var manifest = ReadManifest(ZipFromCrx(crx));
                if (manifest != null && (string?)manifest["version"] == e.Version) continue;
                prepared = await Task.Run(() => PrepareCrx(crx, e.StoreId), token);
                // A second check on the verified manifest: an empty or unchanged version discards
                // the unpacked folder.
                if (prepared.Version.Length == 0 || prepared.Version == e.Version)
                {
                    Cancel(prepared);
                    continue;
                }
                // A null Granted counts as empty, so every permission of the new version then
                // needs consent.
                var granted = new HashSet<string>(e.Granted ?? new List<string>(), StringComparer.Ordinal);
                // Keys include the host list, so a change in sites counts as new. Example: granted
                // "sites:a.com", new "sites:a.com,b.com" gives a key not in the set, so the update
                // waits for consent.
                if (prepared.Blocked != null || prepared.Permissions.Any(p => !granted.Contains(p.Key)))
                {
                    Cancel(prepared);
                    needConsent++;
                    CrashProbe.Line("OverlayWeb: aktualizacja " + e.StoreId + " " + prepared.Version + " prosi o nowe uprawnienia - wymaga zgody");
                    continue;
                }
                // Counted only when CommitAsync returns no error message.
                if (await CommitAsync(core, prepared) == null) updated++;
            }
            catch (Exception ex)
            {
                // Covers failures in download, verification and commit alike; the half-prepared
                // folder is dropped and the loop moves on.
                if (prepared != null) Cancel(prepared);
                CrashProbe.Line("OverlayWeb: aktualizacja rozszerzenia " + e.StoreId + ": " + ex.Message);
            }
        }
        return (updated, needConsent);
    }

    // Usuwa rozszerzenie; gdy silnik odmowi, usuniecie zostaje odlozone do nastepnego startu.
    public static async Task<bool> RemoveAsync(CoreWebView2 core, string id)
    {
        // The entry may be missing; then only the engine copy is removed.
        var entry = OverlayWebPrefs.Extensions().FirstOrDefault(e => e.Id == id);
        foreach (var ext in await core.Profile.GetBrowserExtensionsAsync())
        {
            if (ext.Id != id) continue;
            try
            {
                await WithoutStrayWindows(core, async () =>
                {
                    // Disables first and waits 300 ms before RemoveAsync; the whole sequence sits
                    // in one stray-window watch.
                    if (ext.IsEnabled)
                    {
                        await ext.EnableAsync(false);
                        await Task.Delay(300);
                    }
                    await ext.RemoveAsync();
                });
            }
            catch (Exception ex)
            {
                // On failure the entry is marked Removing and saved, FinishPendingAsync retries at
                // the next start, and the files stay in place.
                CrashProbe.Line("OverlayWeb: usuniecie rozszerzenia " + id + " odlozone do startu: " + ex.Message);
                if (entry != null)
                {
                    entry.Removing = true;
                    OverlayWebPrefs.SaveExtension(entry);
                }
                return false;
            }
        }
        // Files and prefs go only after every engine removal succeeded. An id the engine does not
        // have is still dropped from the prefs and reported as removed.
        if (entry != null)
        {
            TryDelete(entry.Folder);
            OverlayWebPrefs.RemoveExtension(entry.StoreId);
        }
        return true;
    }

    // Rozszerzenia, ktorym zniknal folder z plikami: ze sklepu odtwarzamy po znanym identyfikatorze.
    private static async Task RepairMissingAsync(CoreWebView2 core)
    {
        // Picks entries whose folder has no manifest.json. The list is a snapshot because
        // SaveExtension runs inside the loop.
        foreach (var e in OverlayWebPrefs.Extensions().Where(x => !x.Removing && x.Folder.Length > 0 && !File.Exists(Path.Combine(x.Folder, "manifest.json"))).ToList())
        {
            // lokalnego rozszerzenia nie ma skad wziac - trzeba je dodac od nowa
            if (IsLocal(e.StoreId)) { CrashProbe.Line("OverlayWeb: brak plikow wlasnego rozszerzenia " + e.Name + " - trzeba dodac je jeszcze raz"); continue; }
            try
            {
                var crx = await DownloadAsync(core.Environment.BrowserVersionString, e.StoreId, CancellationToken.None);
                await Task.Run(() =>
                {
                    VerifyCrx(crx, e.StoreId);
                    // Verifies the package, then unpacks into the recorded folder so the path
                    // stays the same; Unpack still rejects a folder outside Folder.
                    Unpack(crx, e.StoreId, e.Folder);
                });
                // The engine may return a different id; the log notes it and the entry takes the
                // new one.
                var ext = await core.Profile.AddBrowserExtensionAsync(e.Folder);
                CrashProbe.Line("OverlayWeb: rozszerzenie " + e.StoreId + " odtworzone ze sklepu -> " + ext.Id + (ext.Id == e.Id ? " (ten sam identyfikator)" : " (NOWY identyfikator, bylo " + e.Id + ")"));
                e.Id = ext.Id;
                // Keeps the saved version when the fresh manifest cannot be read.
                e.Version = (string?)ReadManifestFile(e.Folder)?["version"] ?? e.Version;
                OverlayWebPrefs.SaveExtension(e);
            }
            catch (Exception ex) { CrashProbe.Line("OverlayWeb: odtworzenie rozszerzenia " + e.StoreId + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Runs three steps in order: delete version folders no saved entry uses, restore store
    /// extensions whose files are gone, then finish removals marked Removing.
    /// </summary>
    public static async Task FinishPendingAsync(CoreWebView2 core)
    {
        // stare wersje po aktualizacjach: katalogi, ktorych nie uzywa zadne zapisane rozszerzenie
        try
        {
            // Full paths, compared without regard to case, so differently written paths to the
            // same folder still match.
            var dirs = new HashSet<string>(OverlayWebPrefs.Extensions().Select(e => Path.GetFullPath(e.Folder)), StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<string>(OverlayWebPrefs.Extensions().Select(e => e.StoreId), StringComparer.OrdinalIgnoreCase);
            // Only id folders that belong to a saved store id are swept. ".old" backups are
            // siblings of version folders inside them, so a leftover backup is removed here too.
            if (Directory.Exists(Folder))
                foreach (var idDir in Directory.GetDirectories(Folder))
                    if (ids.Contains(Path.GetFileName(idDir)))
                    {
                        foreach (var ver in Directory.GetDirectories(idDir)) if (!dirs.Contains(Path.GetFullPath(ver))) TryDelete(ver);
                        // An id folder left empty is removed as well.
                        if (Directory.GetFileSystemEntries(idDir).Length == 0) TryDelete(idDir);
                    }
        } catch { }

        await RepairMissingAsync(core);
        // Read again after repair, which may have saved new ids and versions.
        var editable = OverlayWebPrefs.Extensions();
        var removing = editable.Where(e => e.Removing).ToList();
        if (removing.Count == 0) return;
        try
        {
            // One engine list is fetched for all pending removals.
            var current = await core.Profile.GetBrowserExtensionsAsync();
            foreach (var e in removing)
            {
                try
                {
                    var ext = current.FirstOrDefault(x => x.Id == e.Id);
                    // An id the engine no longer has only has its files and prefs removed.
                    if (ext != null) await ext.RemoveAsync();
                    TryDelete(e.Folder);
                    OverlayWebPrefs.RemoveExtension(e.StoreId);
                    CrashProbe.Line("OverlayWeb: odlozone usuniecie rozszerzenia " + e.StoreId + " - zrobione");
                }
                catch (Exception ex) { CrashProbe.Line("OverlayWeb: odlozone usuniecie rozszerzenia " + e.StoreId + ": " + ex.Message); }
            }
        }
        catch (Exception ex) { CrashProbe.Line("OverlayWeb: lista rozszerzen: " + ex.Message); }
    }

    /// <summary>
    /// Uprawnienia dodanego rozszerzenia - z manifestu w jego folderze.
    /// </summary>
    public static List<Permission> PermissionsOf(string id)
    {
        // An unknown id, or a manifest that cannot be read, gives an empty list.
        if (OverlayWebPrefs.Extensions().FirstOrDefault(e => e.Id == id) is not { } e) return new();
        var manifest = ReadManifestFile(e.Folder);
        return manifest == null ? new() : Describe(manifest);
    }

    /// <summary>Jedna pozycja listy uprawnien dla uprawnienia API.</summary>
    private static void AddApi(List<Permission> list, string name, bool optional)
    {
        // Silent APIs never enter the list, so they never appear in Granted and adding one later
        // does not ask for consent.
        if (SilentApi.Contains(name)) return;
        var label = LangExtension.Get("overlay_web_perm_" + name, "");
        // Both an empty result and the key echoed back count as a missing translation; the generic
        // label with the raw API name is used instead.
        if (string.IsNullOrEmpty(label) || label == "overlay_web_perm_" + name) label = string.Format(LangExtension.Get("overlay_web_perm_other", "Chrome permission: {0}"), name);
        if (optional) label += " " + LangExtension.Get("overlay_web_perm_optional", "(on request)");
        // The "api:opt:" prefix keeps optional keys apart from required ones. Blocked APIs are
        // also flagged risky.
        list.Add(new Permission((optional ? "api:opt:" : "api:") + name, label, RiskyApi.Contains(name) || BlockedApi.Contains(name)));
    }

    /// <summary>Lista uprawnien z manifestu: najpierw strony, potem API; opcjonalne osobno.</summary>
    internal static List<Permission> Describe(JObject manifest)
    {
        // Builds the list as required sites, optional sites, then required and optional APIs; the
        // keys feed Granted and the consent check in UpdateAllAsync.
        var list = new List<Permission>();
        var apis = Strings(manifest["permissions"]);
        // Host patterns listed under "permissions" are treated as sites, alongside
        // host_permissions and content-script matches.
        var sites = apis.Where(IsHostPattern).ToList();
        sites.AddRange(Strings(manifest["host_permissions"]));
        foreach (var cs in manifest["content_scripts"] as JArray ?? new JArray()) sites.AddRange(Strings(cs["matches"]));
        var optionalSites = Strings(manifest["optional_host_permissions"]).Concat(Strings(manifest["optional_permissions"]).Where(IsHostPattern)).ToList();
        AddHosts(list, sites, false);
        AddHosts(list, optionalSites, true);
        // Duplicates are dropped within each list; an API both required and optional shows up
        // twice, once per key.
        foreach (var api in apis.Where(p => !IsHostPattern(p)).Distinct()) AddApi(list, api, false);
        foreach (var api in Strings(manifest["optional_permissions"]).Where(p => !IsHostPattern(p)).Distinct()) AddApi(list, api, true);
        return list;
    }

    private static void AddHosts(List<Permission> list, List<string> patterns, bool optional)
    {
        if (patterns.Count == 0) return;
        var tag = optional ? " " + LangExtension.Get("overlay_web_perm_optional", "(on request)") : "";
        // A single all-sites pattern replaces the whole group with one risky entry; specific hosts
        // are then not listed.
        if (patterns.Any(IsAllSites))
        {
            list.Add(new Permission(optional ? "sites:*:opt" : "sites:*", LangExtension.Get("overlay_web_perm_all_sites", "Read and change your data on all websites") + tag, true));
            return;
        }
        var hosts = patterns.Select(HostOf).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(h => h).ToList();
        // Patterns yielding no host add nothing.
        if (hosts.Count == 0) return;
        list.Add(new Permission((optional ? "sites:opt:" : "sites:") + string.Join(",", hosts),
            string.Format(LangExtension.Get("overlay_web_perm_sites", "Read and change your data on: {0}"), string.Join(", ", hosts)) + tag, false));
    }

    /// <summary>
    /// "&lt;all_urls&gt;" or anything with "://" counts as a site pattern rather than an API name.
    /// </summary>
    private static bool IsHostPattern(string p) => p == "<all_urls>" || p.Contains("://", StringComparison.Ordinal);

    private static bool IsAllSites(string p) => p == "<all_urls>" || Regex.IsMatch(p, @"^(\*|https?|wss?|ftp|file)://\*/");

    // "https://*.dropbox.com/*" -> "dropbox.com"
    private static string HostOf(string pattern)
    {
        // Takes everything between "://" and the next "/", port included; a leading "*." is cut
        // off.
        var m = Regex.Match(pattern, "^[a-z*]+://([^/]+)");
        var host = m.Success ? m.Groups[1].Value : "";
        return host.StartsWith("*.", StringComparison.Ordinal) ? host[2..] : host;
    }

    /// <summary>
    /// A token that is not an array gives nothing; non-string and empty elements are dropped.
    /// </summary>
    private static IEnumerable<string> Strings(JToken? token) =>
        token is not JArray a ? Enumerable.Empty<string>() : a.Select(t => t.Type == JTokenType.String ? (string?)t : null).Where(s => !string.IsNullOrEmpty(s))!;

    // __MSG_nazwa__ -> messages z _locales; najpierw jezyk interfejsu, potem domyslny jezyk rozszerzenia i angielski
    internal static string ResolveName(string folder, JObject manifest)
    {
        var name = (string?)manifest["name"] ?? "";
        // Only a name that is wholly a message key is resolved; any other name is returned as
        // written.
        var m = Regex.Match(name, "^__MSG_(.+)__$");
        if (!m.Success) return name;
        // Tries, in order: the two-letter UI language, the full culture with "_" (such as
        // "pl_PL"), the manifest's default_locale or "en", then "en".
        foreach (var locale in new[] { System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
            System.Globalization.CultureInfo.CurrentUICulture.Name.Replace('-', '_'),
            (string?)manifest["default_locale"] ?? "en", "en" })
        {
            try
            {
                var file = Path.Combine(folder, "_locales", locale, "messages.json");
                if (!File.Exists(file)) continue;
                // The message key is matched without regard to case; a broken messages.json is
                // skipped.
                var msg = (string?)JObject.Parse(File.ReadAllText(file)).Properties()
                    .FirstOrDefault(p => string.Equals(p.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))?.Value["message"];
                if (msg is { Length: > 0 }) return msg;
            }
            catch { }
        }
        // If no locale resolves it, the raw "__MSG_...__" name is returned.
        return name;
    }

    // ---- podpis CRX3 ---------------------------------------------------------------------

    // Naglowek CRX3 to protobuf: dowody sha256_with_rsa (pole 2) i podpisane dane (pole 10000) z identyfikatorem.
    // Paczka musi nalezec do podanego identyfikatora i miec pasujacy podpis jego klucza.
    internal static void VerifyCrx(byte[] crx, string storeId)
    {
        var bad = LangExtension.Get("overlay_web_ext_bad_signature", "The package signature does not match this extension. Not installed.");
        // Needs the "Cr24" magic, format version 3 at offset 4, and the header length at offset 8.
        if (crx.Length < 12 || Encoding.ASCII.GetString(crx, 0, 4) != "Cr24" || BitConverter.ToUInt32(crx, 4) != 3u) throw new InvalidOperationException(bad);
        // Read as long so that 12 plus the length cannot overflow before the bounds check.
        long headerLength = BitConverter.ToUInt32(crx, 8);
        if (12 + headerLength > crx.Length) throw new InvalidOperationException(bad);
        var header = crx[12..(int)(12 + headerLength)];
        // The archive is everything after the header; the signature covers it.
        var archive = new ArraySegment<byte>(crx, (int)(12 + headerLength), crx.Length - (int)(12 + headerLength));

        var proofs = new List<(byte[] key, byte[] signature)>();
        byte[]? signedData = null;
        // Field 2 holds a proof with the key in inner field 1 and the signature in inner field 2;
        // field 10000 holds the signed data. Proofs missing either part are ignored.
        foreach (var (field, value) in Proto(header))
        {
            if (field == 2)
            {
                byte[]? key = null, signature = null;
                foreach (var (inner, data) in Proto(value))
                {
                    if (inner == 1) key = data;
                    else if (inner == 2) signature = data;
                }
                if (key != null && signature != null) proofs.Add((key, signature));
            }
            else if (field == 10000) signedData = value;
        }
        // The crx id is field 1 of the signed data; IdOf turns its bytes into letters for
        // comparison with the requested id.
        var crxId = signedData == null ? null : Proto(signedData).Where(t => t.field == 1).Select(t => t.value).FirstOrDefault();
        if (crxId == null || IdOf(crxId) != storeId) throw new InvalidOperationException(bad);

        using var ms = new MemoryStream();
        // The signed message is the "CRX3 SignedData\0" prefix, the signed-data length as uint32,
        // the signed data, then the archive; any other order fails verification.
        ms.Write(Encoding.ASCII.GetBytes("CRX3 SignedData\0"));
        ms.Write(BitConverter.GetBytes((uint)signedData!.Length));
        ms.Write(signedData);
        ms.Write(archive);
        var signed = ms.ToArray();
        foreach (var (key, signature) in proofs)
        {
            // Only proofs whose key maps to the id are tried: the first 16 bytes of SHA-256 of the
            // key, written like an id. A valid signature by any other key does not count.
            if (IdOf(SHA256.HashData(key)[..16]) != storeId) continue;
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(key, out _);
            // The first proof that verifies accepts the package; if none does, the throw below
            // rejects it.
            if (rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return;
        }
        throw new InvalidOperationException(bad);
    }

    // bajty -> identyfikator w zapisie Chrome (kazda polowka bajtu to litera a-p)
    internal static string IdOf(byte[] bytes)
    {
        // Each byte gives two letters, high nibble first. Example: 0x3A gives "dk" (3 is d, 10 is
        // k), so 16 bytes give a 32-letter id.
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            sb.Append((char)('a' + (b >> 4)));
            sb.Append((char)('a' + (b & 15)));
        }
        return sb.ToString();
    }

    // Pola protobuf z danymi o dlugosci (typ 2); liczby (typ 0) pomijamy.
    private static List<(int field, byte[] value)> Proto(byte[] buffer)
    {
        var list = new List<(int field, byte[] value)>();
        int i = 0;
        while (i < buffer.Length)
        {
            // A tag packs the field number and wire type: field << 3 | wire. Example: tag 0x12 is
            // field 2, wire type 2.
            var tag = Varint(buffer, ref i);
            int field = (int)(tag >> 3);
            int wire = (int)(tag & 7);
            // Varint values are read and discarded; any wire type other than 0 or 2 makes the
            // header invalid.
            if (wire == 0) Varint(buffer, ref i);
            else if (wire == 2)
            {
                int length = (int)Varint(buffer, ref i);
                // A negative length comes from an oversized varint cast to int; both that case and
                // an overrun are rejected.
                if (length < 0 || i + length > buffer.Length) throw new InvalidDataException("CRX: zly naglowek");
                list.Add((field, buffer[i..(i + length)]));
                i += length;
            }
            else throw new InvalidDataException("CRX: zly naglowek");
        }
        return list;
    }

    /// <summary>
    /// Seven bits per byte, low group first; a set high bit means more bytes follow. Example: 0xAC
    /// 0x02 gives 44 + 2*128 = 300. Running out of input or passing 64 bits throws.
    /// </summary>
    private static ulong Varint(byte[] buffer, ref int i)
    {
        ulong value = 0;
        for (int shift = 0; shift < 64 && i < buffer.Length; shift += 7)
        {
            byte b = buffer[i++];
            value |= (ulong)(b & 127) << shift;
            if (b < 128) return value;
        }
        throw new InvalidDataException("CRX: zly naglowek");
    }

    // ---- okna silnika ------------------------------------------------------------------

    private static HashSet<nint> EngineWindows(uint pid)
    {
        // Collects the visible top-level windows owned by the given process; a thread id of 0
        // means the lookup failed and the window is skipped.
        var set = new HashSet<nint>();
        EnumWindows((hwnd, _) =>
        {
            if (GetWindowThreadProcessId(hwnd, out var owner) != 0 && owner == pid && IsWindowVisible(hwnd)) set.Add(hwnd);
            return true;
        }, 0);
        return set;
    }

    private static async Task WithoutStrayWindows(CoreWebView2 core, Func<Task> work)
    {
        // Takes a snapshot of the engine's windows, runs the work, then for about 3 s (6 x 500 ms)
        // posts WM_CLOSE to any visible window not in the snapshot. Any engine window opened in
        // that time is closed, not only goodbye pages. If the work throws, no windows are closed.
        var pid = core.BrowserProcessId;
        var before = EngineWindows(pid);
        await work();
        for (int i = 0; i < 6; i++)
        {
            await Task.Delay(500);
            foreach (var hwnd in EngineWindows(pid).Where(h => !before.Contains(h)))
            {
                PostMessage(hwnd, 0x0010 /* WM_CLOSE */, 0, 0);
                CrashProbe.Line("OverlayWeb: zamkniete okno silnika po usunieciu rozszerzenia (strona pozegnalna)");
            }
        }
    }

    // ---- strony i ikony ------------------------------------------------------------------

    // Adres popupu albo strony opcji rozszerzenia; null, gdy go nie ma.
    public static string? PageUrl(string id, bool options)
    {
        // Looks the id up in the saved entries; an unknown id or an unreadable manifest gives
        // null.
        var entry = OverlayWebPrefs.Extensions().FirstOrDefault(e => e.Id == id);
        var manifest = entry != null ? ReadManifestFile(entry.Folder) : null;
        if (manifest == null) return null;
        // options_ui.page is preferred to options_page, and action.default_popup to
        // browser_action.default_popup.
        var page = options
            ? (string?)manifest.SelectToken("options_ui.page") ?? (string?)manifest["options_page"]
            : (string?)manifest.SelectToken("action.default_popup") ?? (string?)manifest.SelectToken("browser_action.default_popup");
        // A leading slash is trimmed so the URL has one "/" after the engine id.
        return string.IsNullOrEmpty(page) ? null : "chrome-extension://" + id + "/" + page.TrimStart('/');
    }

    public static string? IconPath(string id)
    {
        var entry = OverlayWebPrefs.Extensions().FirstOrDefault(e => e.Id == id);
        var manifest = entry != null ? ReadManifestFile(entry.Folder) : null;
        // entry is not null here, because manifest is only set when it is.
        return manifest == null ? null : IconFile(entry!.Folder, manifest);
    }

    // Ikona przycisku albo rozszerzenia; z kilku rozmiarow najblizsza 32 px (wieksze maja pierwszenstwo).
    private static string? IconFile(string folder, JObject manifest)
    {
        // The toolbar icon is preferred to the general icons map; a value may be one path or a
        // size-to-path map.
        var icon = manifest.SelectToken("action.default_icon") ?? manifest.SelectToken("browser_action.default_icon") ?? manifest["icons"];
        string? file = icon != null && icon.Type == JTokenType.String
            ? (string?)icon
            : icon is JObject sizes
                ? sizes.Properties()
                    .Select(p => (size: int.TryParse(p.Name, out var s) ? s : 0, path: (string?)p.Value))
                    .Where(p => p.path != null)
                    .OrderBy(p => p.size >= 32 ? p.size - 32 : 1000 - p.size)
                    .Select(p => p.path)
                    .FirstOrDefault()
                : null;
        if (string.IsNullOrEmpty(file)) return null;
        // The resolved path must lie under the folder and exist, so a manifest path with ".."
        // cannot point outside it.
        var full = Path.GetFullPath(Path.Combine(folder, file.TrimStart('/')));
        return full.StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
    }

    // ---- pobranie CRX3 ------------------------------------------------------------------

    private static async Task<byte[]> DownloadAsync(string browserVersion, string storeId, CancellationToken token)
    {
        // CRX3 z tego samego adresu, z ktorego pobieraja przegladarki; wersja z naszej przegladarki, zeby sklep
        // dal paczke z nia zgodna. Pusta odpowiedz = nie ma w sklepie.
        var version = Regex.Match(browserVersion ?? "", @"^\d+(\.\d+)*").Value;
        // A fallback used when the version string has no leading number.
        if (version.Length == 0) version = "130.0";
        // Asks for a redirect to a CRX3 package; the id and its parameters go in the escaped x
        // value.
        var url = "https://clients2.google.com/service/update2/crx?response=redirect&acceptformat=crx3&prodversion="
                + Uri.EscapeDataString(version) + "&x="
                + Uri.EscapeDataString("id=" + storeId + "&installsource=ondemand&uc");
        // Only headers are awaited, so the body can be streamed and capped.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        // 204 counts as success in IsSuccessStatusCode, so it is checked on its own as "not in
        // store".
        if (resp.StatusCode == System.Net.HttpStatusCode.NoContent || !resp.IsSuccessStatusCode)
            throw new InvalidOperationException(LangExtension.Get("overlay_web_ext_not_found", "The store did not return this extension. Check the link."));
        // Rejects early when the declared length is already too big; the loop below also catches a
        // missing or wrong header.
        if (resp.Content.Headers.ContentLength is { } len && len > MaxCrxBytes) throw new InvalidOperationException("CRX > 64 MB");
        await using var stream = await resp.Content.ReadAsStreamAsync(token);
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            ms.Write(buffer, 0, read);
            if (ms.Length > MaxCrxBytes) throw new InvalidOperationException("CRX > 64 MB");
        }
        return ms.ToArray();
    }

    // ---- format CRX3 ---------------------------------------------------------------------

    internal static byte[] ZipFromCrx(byte[] crx)
    {
        // Input without the Cr24 magic is returned unchanged and treated as a plain zip.
        if (crx.Length < 16 || crx[0] != (byte)'C' || crx[1] != (byte)'r' || crx[2] != (byte)'2' || crx[3] != (byte)'4') return crx;
        // Version 2 has the zip after 16 bytes plus the key and signature lengths; otherwise after
        // 12 bytes plus the header length. Example: a version 3 header of 1000 bytes puts the zip
        // at offset 1012.
        var offset = BitConverter.ToUInt32(crx, 4) == 2u
            ? 16L + BitConverter.ToUInt32(crx, 8) + BitConverter.ToUInt32(crx, 12)
            : 12L + BitConverter.ToUInt32(crx, 8);
        // The offset must fall inside the file, leaving at least one byte of zip.
        if (offset <= 0 || offset >= crx.Length) throw new InvalidDataException("CRX: zly naglowek");
        return crx[(int)offset..];
    }

    /// <summary>
    /// Rozpakowuje paczke do nowego folderu wersji albo do podanego <paramref name="into"/>;
    /// sciezki spoza folderu sa odrzucane.
    /// </summary>
    private static string Unpack(byte[] crx, string storeId, string? into = null)
    {
        var zip = ZipFromCrx(crx);
        // Keeps only digits and dots for the folder name: "1.2.3 beta" gives "1.2.3", and an empty
        // result becomes "0".
        var version = Regex.Replace((string?)(ReadManifest(zip) ?? throw new InvalidDataException("CRX: brak manifest.json"))["version"] ?? "0", @"[^0-9.]", "");
        // Names a new folder by version and UTC time, so a new version never overwrites the folder
        // the engine is using.
        var folder = into ?? Path.Combine(Folder, storeId, (version.Length > 0 ? version : "0") + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
        var root = Path.GetFullPath(folder);
        // A given target must also lie inside Folder.
        if (!root.StartsWith(Path.GetFullPath(Folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("CRX: folder poza danymi apki");
        Directory.CreateDirectory(root);

        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);

        // manifest.json zwykle w katalogu glownym, czasem w jednym podfolderze
        var prefix = ManifestPrefix(archive);

        // limit liczby plikow i sumy rozmiarow po rozpakowaniu - ochrona przed bomba zip
        if (archive.Entries.Count > 20000 || archive.Entries.Sum(e => e.Length) > 256L * 1024 * 1024)
        { TryDelete(root); throw new InvalidDataException("CRX: paczka za duza"); }

        foreach (var entry in archive.Entries)
        {
            // Entries outside the prefix folder are skipped, as is the prefix folder's own entry.
            if (!entry.FullName.StartsWith(prefix, StringComparison.Ordinal) || entry.FullName.Length == prefix.Length) continue;
            var relative = entry.FullName[prefix.Length..];
            var dest = Path.GetFullPath(Path.Combine(root, relative));
            // An entry whose resolved path leaves the target, such as one with "..", aborts the
            // whole unpack and removes the folder.
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            { TryDelete(root); throw new InvalidDataException("CRX: sciezka poza folderem: " + entry.FullName); }
            // A name ending in a separator is a folder entry and has no data to extract.
            if (relative.EndsWith('/') || relative.EndsWith('\\')) { Directory.CreateDirectory(dest); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, true);
        }
        return root;
    }

    private static string ManifestPrefix(ZipArchive archive)
    {
        // Root manifest first; otherwise exactly one manifest one folder deep. Zero or several
        // such candidates give "", and the manifest is then not found.
        if (archive.GetEntry("manifest.json") != null) return "";
        var candidates = archive.Entries.Select(e => e.FullName.Replace('\\', '/'))
            .Where(n => n.EndsWith("/manifest.json", StringComparison.Ordinal) && n.Count(c => c == '/') == 1).ToList();
        return candidates.Count == 1 ? candidates[0][..^"manifest.json".Length] : "";
    }

    private static JObject? ReadManifest(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        // Returns null only when there is no manifest entry; invalid JSON throws, unlike
        // ReadManifestFile.
        var entry = archive.GetEntry(ManifestPrefix(archive) + "manifest.json");
        if (entry == null) return null;
        using var reader = new StreamReader(entry.Open());
        return JObject.Parse(reader.ReadToEnd());
    }

    private static JObject? ReadManifestFile(string folder)
    {
        // Any read or parse error gives null.
        try { return JObject.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json"))); }
        catch { return null; }
    }

    private static void TryDelete(string folder)
    {
        // Deletes only existing folders under Folder; an empty path is ignored and errors are
        // swallowed.
        try { if (folder.Length > 0 && Directory.Exists(folder) && Path.GetFullPath(folder).StartsWith(Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase)) Directory.Delete(folder, true); }
        catch { }
    }

    /// <summary>
    /// The chosen Chrome profile and the bytes of stored data per extension found in it.
    /// </summary>
    internal sealed record ChromeSettings(OverlayWebImport.Source Source, List<(Entry e, long bytes)> Items);

    /// <summary>
    /// Saved state of one extension: StoreId is the store id or a local- id, Id is the engine's id,
    /// Removing marks a removal still pending, and Granted holds the permission keys the user
    /// accepted.
    /// </summary>
    internal sealed class Entry
    {
        public string StoreId = "", Id = "", Version = "", Folder = "", Name = "";
        public bool Removing, Pinned;
        public List<string>? Granted;
    }

    /// <summary>Pozycja listy uprawnien: klucz, opis i czy uprawnienie jest ryzykowne.</summary>
    internal sealed record Permission(string Key, string Text, bool Risky);

    /// <summary>
    /// Result of preparing a package. A theme has Theme set and no Folder; otherwise Folder is the
    /// unpacked copy, and Blocked holds a message when a blocked API is requested.
    /// </summary>
    internal sealed class Prepared
    {
        public string StoreId = "", Folder = "", Name = "", Version = "";
        public List<Permission> Permissions = new();
        public string? IconFile, Blocked;
        public bool Local;
        public OverlayWebTheme.Data? Theme;
    }
}
