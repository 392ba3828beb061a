using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using lanneren.Core;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// One custom wallpaper behind the whole shell: a sharp JPEG copy of the
/// user's image plus one blurred render for the current radius. Renders are
/// made off the UI thread and written atomically (temp + rename); the UI
/// only swaps the image.
/// </summary>
public static partial class AppBackgroundService
{
    /// <summary>
    /// Upper bound for the blur slider, matching the clamp in SetBlur and when the setting is
    /// loaded; 40 at full size becomes a box radius of 24 at BlurSide.
    /// </summary>
    public const int MaxBlur = 40;
    /// <summary>
    /// Lower bound for opacity, so even a saved "0" leaves the photo faintly visible.
    /// </summary>
    public const int MinOpacity = 5;
    public const int DefaultBlur = 10;
    public const int DefaultOpacity = 45;

    // Decode cap for the sharp image: the primary screen's long side,
    // clamped to MinSide..MaxSide.
    private const int MaxSide = 2560;
    private const int MinSide = 1280;   // never decode below this when bigger exists
    private const int BlurSide = 960;   // blur detail is soft anyway; bounds CPU
    private const long MaxSourceBytes = 60L * 1024 * 1024;  // wide/grainy photos aren't tiny
    /// <summary>Scrim above the photo for legibility.</summary>
    private const double ScrimOpacity = 0.28;

    // Settings keys, parsed directly from the settings lines. This service
    // never writes any other keys.
    private const string KeyEnabled = "UiBgEnabled";
    private const string KeySource = "UiBgSource";
    private const string KeyBlur = "UiBgBlur";
    private const string KeyOpacity = "UiBgOpacity";

    /// <summary>Serializes every shared-file mutation (render cache, import,
    /// remove): file writes are exclusive, so rapid slider events can never
    /// race a write against another write.</summary>
    private static readonly SemaphoreSlim FileGate = new(1, 1);

    /// <summary>The shell fills AppShell wears before a photo is applied, so
    /// turning the photo OFF restores them.</summary>
    private static readonly Dictionary<string, Brush> SavedBackgrounds = [];

    /// <summary>
    /// Each shell Border that gets tinted while a photo is on: its x:Name, the theme token whose
    /// opaque colour is used, and the alpha (0-255) laid over the photo.
    /// </summary>
    private static readonly (string Name, string Key, byte Alpha)[] ShellParts =
    [
        ("AppBg", RedesignThemeService.BgVoidKey, 196),
        ("TopBar", RedesignThemeService.BgRaisedKey, 235),
        ("RailShell", RedesignThemeService.BgSurfaceKey, 165),
        ("MetricsStrip", RedesignThemeService.BgRaisedKey, 225),
    ];

    /// <summary>
    /// Raised after every state change and when Busy flips on during an import; handlers run on
    /// whichever thread called SetState.
    /// </summary>
    public static event Action? Changed;

    public static string Folder => Path.Combine(AppPaths.Data, "backgrounds");
    private static string SharpPath => Path.Combine(Folder, "background.jpg");
    private static string BlurPath(int blur) => Path.Combine(Folder, $"background-blur-{blur}.jpg");

    public static AppBackgroundStatus Status { get; private set; } = AppBackgroundStatus.Off;
    public static ImageSource? Current { get; private set; }
    public static bool Busy { get; private set; }

    public static bool Enabled
    {
        get
        {
            EnsureLoaded();
            return _enabled;
        }
    }

    public static int Blur
    {
        get
        {
            EnsureLoaded();
            return _blur;
        }
    }

    public static int Opacity
    {
        get
        {
            EnsureLoaded();
            return _opacity;
        }
    }

    private static bool _themeHooked;
    private static bool _loaded;
    private static bool _enabled;
    private static string _source = "";
    private static int _blur = DefaultBlur;
    private static int _opacity = DefaultOpacity;
    /// <summary>
    /// Bumped by every RefreshAsync; a run that finds a different value after an await drops its
    /// result, so only the newest request sets state.
    /// </summary>
    private static int _version;   // stale Refresh/background tasks never win

    /// <summary>Reapply the shell fills when the user flips a theme — the
    /// theme's background token changes while a photo is applied.</summary>
    private static void HookThemeChanges()
    {
        if (_themeHooked) { return; }
        _themeHooked = true;
        // Added at most once, on the first ApplyToShell; only repaints while a photo is showing,
        // since restored fills need no theme tint.
        RedesignThemeService.Changed += _ =>
        {
            if (Current is null) { return; }
            // The theme event may fire off the UI thread, and ApplyToShell touches XAML elements,
            // so it is queued on the window's dispatcher.
            App.ResolveMainWindow()?.DispatcherQueue.TryEnqueue(ApplyToShell);
        };
    }

    /// <summary>
    /// Index 0 and 1 are the primary screen's width and height in pixels.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Fire and forget: errors inside PrepareAsync and LoadBitmapAsync are caught and logged, so
    /// the discarded task is not expected to fault.
    /// </summary>
    public static void Refresh() => _ = RefreshAsync();

    /// <summary>Load settings + the current render, blurring off-thread when
    /// the requested radius has no render yet. Safe every navigation.</summary>
    public static async Task RefreshAsync()
    {
        EnsureLoaded();
        // Taken before any await so a later call always gets a higher number than this one.
        var myVersion = ++_version;

        if (!_enabled)
        {
            SetState(AppBackgroundStatus.Off, null);
            return;
        }
        if (!AppearanceAccess.CanCustomize(Application.Current as App))
        {
            // Locked, not deleted: the saved look is kept but the plain shell
            // is shown.
            SetState(AppBackgroundStatus.Locked, null);
            return;
        }
        // Copied into locals so the background task uses the values of this request even if
        // SetBlur or Remove change the fields meanwhile.
        var blur = _blur;
        var source = _source;
        var prepared = await Task.Run(() => PrepareAsync(source, blur, false));
        // A newer Refresh started during the render; its result wins, so this one leaves state
        // untouched.
        if (myVersion != _version) { return; }
        if (prepared.Path is null)
        {
            // Image file gone or unreadable: state kept so the user sees why.
            SetState(AppBackgroundStatus.Missing, null);
            return;
        }
        var image = await LoadBitmapAsync(prepared.Path);
        // The file passed the decoder check but BitmapImage could not show it; the second
        // PrepareAsync forces a reimport, which also drops every blur render.
        if (image is null && prepared.Path is not null)
        {
            // The render couldn't be shown: regenerate ONCE from the source
            // rather than declaring it unreadable.
            prepared = await Task.Run(() => PrepareAsync(source, blur, true));
            if (myVersion != _version) { return; }
            image = prepared.Path is null ? null : await LoadBitmapAsync(prepared.Path);
        }
        if (myVersion != _version) { return; }
        // Restored means the sharp copy had to be rebuilt from the user's original file on this
        // run.
        SetState(image is null ? AppBackgroundStatus.Missing
                               : prepared.Restored ? AppBackgroundStatus.Restored : AppBackgroundStatus.Applied, image);
    }

    private readonly record struct Prepared(string? Path, bool Restored);

    /// <summary>
    /// Build the cache image for exactly <paramref name="blur"/> radius (0 = the
    /// sharp image); returns the file to load (or null). When the sharp image
    /// is unreadable or a reimport is forced, it is rebuilt from the user's
    /// source file. Holds FileGate throughout.
    /// </summary>
    private static async Task<Prepared> PrepareAsync(string source, int blur, bool forceReimport = false)
    {
        // Held for the whole build, so a delete from Remove or a write from ImportAsync cannot
        // interleave with this render.
        await FileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var restored = false;
            var sharpOk = !forceReimport && await IsReadableImageAsync(SharpPath).ConfigureAwait(false);
            if (!sharpOk)
            {
                TryDelete(SharpPath);
                // A new or missing sharp copy makes every blur render stale.
                DeleteBlurCaches(null);
                if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) { return new(null, false); }
                // Reimport the user's own saved file into the sharp master.
                if (!await ImportCoreAsync(source).ConfigureAwait(false)) { return new(null, false); }
                restored = true;
            }
            // Radius 0 shows the sharp copy directly; no blur file is kept for it.
            if (blur <= 0) { return new(SharpPath, restored); }
            var target = BlurPath(blur);
            // Found an existing render for this radius; other radii are deleted so only one blur
            // file stays on disk.
            if (await IsReadableImageAsync(target).ConfigureAwait(false)) { DeleteBlurCaches(target); return new(target, restored); }
            TryDelete(target);
            // Blur failed: falls back to the sharp copy rather than to nothing, so the user still
            // sees the photo unblurred.
            if (!await RenderBlurAsync(SharpPath, target, blur).ConfigureAwait(false)) { return new(SharpPath, restored); }
            DeleteBlurCaches(target);
            return new(target, restored);
        }
        catch (Exception ex)
        {
            CrashProbe.Line("AppBackground.Prepare: " + ex.Message);
            return new(null, false);
        }
        finally { FileGate.Release(); }
    }

    /// <summary>
    /// Cheap readability check: the file must be at least 64 bytes and open
    /// in the WIC decoder with non-zero dimensions. Pixel data is not decoded.
    /// </summary>
    private static async Task<bool> IsReadableImageAsync(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A file under 64 bytes is treated as truncated without opening a decoder.
            if (!info.Exists || info.Length < 64) { return false; }
            using var random = File.OpenRead(path).AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(random);
            return decoder.PixelWidth > 0 && decoder.PixelHeight > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Store a chosen file as the sharp master. The source can be any size or
    /// format: oversized frames are scaled down, tiny ones are kept, and every
    /// path into the shell is a real JPEG.
    /// </summary>
    public static async Task<bool> ImportAsync(string sourcePath)
    {
        EnsureLoaded();
        // Changed is raised so the UI can show progress; Busy is cleared in finally, but no
        // Changed is raised there; the following RefreshAsync or the failure branch raises it.
        Busy = true;
        Changed?.Invoke();
        try
        {
            // File work runs off the UI thread under FileGate; a fresh sharp
            // image invalidates every blur render.
            if (!await Task.Run(async () =>
                {
                    await FileGate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (!await ImportCoreAsync(sourcePath).ConfigureAwait(false)) { return false; }
                        DeleteBlurCaches(null);
                        return true;
                    }
                    finally { FileGate.Release(); }
                }))
            {
                Busy = false;
                Changed?.Invoke();
                return false;
            }

            // Settings are written only after the sharp copy exists, so a failed import leaves the
            // previous choice intact.
            _enabled = true;
            _source = sourcePath;
            Save(KeyEnabled, "true");
            Save(KeySource, sourcePath);
            // Blur and opacity are saved too so a first import stores the defaults explicitly.
            Save(KeyBlur, _blur.ToString());
            Save(KeyOpacity, _opacity.ToString());
        }
        finally
        {
            Busy = false;
        }
        await RefreshAsync();
        return true;
    }

    /// <summary>
    /// The picker's files (SettingsV runs this off the UI thread): the first file that imports
    /// wins; otherwise the last refusal is returned. ImportAsync runs on the UI thread, since its
    /// refresh repaints the shell.
    /// </summary>
    public static async Task<AppBackgroundImportResult> ImportFromFiles(IEnumerable<string> paths)
    {
        var result = new AppBackgroundImportResult(AppBackgroundImportStatus.Failed, "");
        foreach (var path in paths ?? [])
        {
            try
            {
                // A relative path would resolve against whatever the working folder is.
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                { result = new(AppBackgroundImportStatus.ResultUnsafe, ""); continue; }
                var info = new FileInfo(path);
                if (!info.Exists || info.Length == 0) { result = new(AppBackgroundImportStatus.Invalid, ""); continue; }
                if (info.Length > MaxSourceBytes) { result = new(AppBackgroundImportStatus.TooBig, ""); continue; }
                var ok = false;
                await ThreadHelper.RunOnUIAsync(async () => ok = await ImportAsync(path));
                if (ok) { return new(AppBackgroundImportStatus.Success, ""); }
                result = new(AppBackgroundImportStatus.Invalid, "");
            }
            catch (Exception ex)
            {
                CrashProbe.Line("AppBackground.ImportFromFiles: " + ex.Message);
                result = new(AppBackgroundImportStatus.Failed, ex.Message);
            }
        }
        return result;
    }

    /// <summary>
    /// Decode the source (capped to the screen's long side) and write it as
    /// the sharp JPEG. Callers hold FileGate (it is not reentrant).
    /// </summary>
    private static async Task<bool> ImportCoreAsync(string sourcePath)
    {
        try
        {
            var info = new FileInfo(sourcePath);
            // Empty files and files over 60 MiB are rejected before reading them into memory.
            if (!info.Exists || info.Length == 0 || info.Length > MaxSourceBytes) { return false; }

            var bytes = await File.ReadAllBytesAsync(sourcePath).ConfigureAwait(false);
            var side = TargetSide();
            var decoded = await DecodeAsync(bytes, side).ConfigureAwait(false);
            // Drops the reference to the source bytes before encoding, so the raw file and the
            // encoded JPEG are not both held.
            bytes = [];
            // Images decoding to under 16 pixels on a side are refused.
            if (decoded is null || decoded.Value.Width < 16 || decoded.Value.Height < 16) { return false; }

            Directory.CreateDirectory(Folder);
            var (px, w, h) = decoded.Value;
            // Quality 0.86 for the sharp copy; blur renders use 0.82, since blurred detail hides
            // compression.
            var jpeg = await EncodeJpegAsync(px, w, h, 0.86).ConfigureAwait(false);
            WriteAtomic(SharpPath, jpeg);
            return true;
        }
        catch (Exception ex)
        {
            CrashProbe.Line("AppBackground.Import: " + ex.Message);
            return false;
        }
    }

    public static void Remove()
    {
        EnsureLoaded();
        // The setting is cleared immediately; the files are deleted later under FileGate, after
        // any render in progress.
        _enabled = false;
        _source = "";
        Save(KeyEnabled, "false");
        Save(KeySource, "");
        // No SetState here: RefreshAsync owns the state.
        _ = Task.Run(async () =>
        {
            await FileGate.WaitAsync().ConfigureAwait(false);
            try
            {
                TryDelete(SharpPath);
                DeleteBlurCaches(null);
            }
            finally { FileGate.Release(); }
        });
        // With _enabled now false, the refresh sets Off and restores the saved shell fills.
        Refresh();
    }

    /// <summary>
    /// Changes only the in-memory value and the visible opacity; nothing is saved until
    /// CommitOpacity, so slider drags avoid a settings write per step.
    /// </summary>
    public static void PreviewOpacity(int value)
    {
        EnsureLoaded();
        _opacity = Math.Clamp(value, MinOpacity, 100);
        ApplyToShell();
    }

    public static void CommitOpacity(int value)
    {
        PreviewOpacity(value);
        Save(KeyOpacity, _opacity.ToString());
    }

    /// <summary>Blur changed — repaint from the sharp source (never blurs the
    /// already-blurred). Rapid drags re-enter RefreshAsync and discard the
    /// superseded radii via the version guard.</summary>
    public static void SetBlur(int value)
    {
        EnsureLoaded();
        value = Math.Clamp(value, 0, MaxBlur);
        // Same radius while a photo is already showing is a no-op; in any other state a refresh is
        // still attempted, for example to retry after Missing.
        if (value == _blur && Status is AppBackgroundStatus.Applied or AppBackgroundStatus.Restored) { return; }
        _blur = value;
        Save(KeyBlur, value.ToString());
        Refresh();
    }

    private static void SetState(AppBackgroundStatus status, ImageSource? image)
    {
        Status = status;
        Current = image;
        ApplyToShell();
        Changed?.Invoke();
    }

    /// <summary>Put the photo behind the shell, or tear it down. The shell
    /// tints use the design tokens' opaque twins with a per-part alpha.</summary>
    private static void ApplyToShell()
    {
        var window = App.ResolveMainWindow();
        if (window is null) { return; }
        var shell = window.AppShell;
        // If the shell has no background layer or image element, nothing is changed.
        if (shell.FindName("AppBgLayer") is not FrameworkElement layer
            || shell.FindName("AppBgImage") is not Image image) { return; }

        var on = Current is not null;
        image.Source = Current;
        image.Opacity = _opacity / 100.0;
        if (shell.FindName("AppBgScrim") is UIElement scrim) { scrim.Opacity = ScrimOpacity; }
        layer.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        HookThemeChanges();

        foreach (var (name, key, alpha) in ShellParts)
        {
            if (shell.FindName(name) is not Border border) { continue; }
            if (on)
            {
                // Only the first capture is kept, so repeated applies (slider moves, theme
                // changes) never save a tinted brush as the original fill.
                if (!SavedBackgrounds.ContainsKey(name)) { SavedBackgrounds[name] = border.Background; }
                var fill = RedesignThemeService.OpaqueFill(key);
                // Rebuilds the tint from the current theme's opaque colour with this part's alpha,
                // so a theme change gives new colours.
                border.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, fill.R, fill.G, fill.B));
            }
            else if (SavedBackgrounds.Remove(name, out var saved))
            {
                border.Background = saved;
            }
        }
    }

    private static void EnsureLoaded()
    {
        // Settings read once; until the vault is initialized the getters return defaults, and a
        // later call will still load.
        if (_loaded || !UserDataVault.IsInitialized) { return; }
        _loaded = true;
        // Direct parse of the settings lines for this service's own keys.
        foreach (var line in UserDataVault.GetSettingsLines())
        {
            var eq = line.IndexOf('=');
            // Lines with no "=" or an empty key are skipped.
            if (eq <= 0) { continue; }
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (key.Equals(KeyEnabled, StringComparison.OrdinalIgnoreCase))
            {
                // "true" in any case or "1" enables the photo; every other value disables it.
                _enabled = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
            }
            else if (key.Equals(KeySource, StringComparison.OrdinalIgnoreCase))
            {
                _source = value;
            }
            else if (key.Equals(KeyBlur, StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var blur))
            {
                _blur = Math.Clamp(blur, 0, MaxBlur);
            }
            else if (key.Equals(KeyOpacity, StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var opacity))
            {
                _opacity = Math.Clamp(opacity, MinOpacity, 100);
            }
        }
    }

    private static void Save(string key, string value)
    {
        try
        {
            if (UserDataVault.IsInitialized) { UserDataVault.UpsertSettingValue(key, value); }
        }
        catch (Exception ex)
        {
            CrashProbe.Line("AppBackground.Save: " + ex.Message);
        }
    }
}
