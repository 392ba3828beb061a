using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Core;

/// <summary>
/// Picks the UI culture from the saved setting. Polish is used only when its resources resolve, and
/// English is the fallback.
/// </summary>
public static class AppLanguage
{
    public static string Polish = "pl-PL";
    public static string English = "en-GB";

    // Anything that does not start with "pl" falls back to English.
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return English;
        raw = raw.Trim();

        if (raw.StartsWith("pl", StringComparison.OrdinalIgnoreCase))
            return Polish;

        return English;
    }

    /// <summary>
    /// Comparing the normalized value means "pl", "PL" and "pl-PL" all count as Polish, and null
    /// counts as English.
    /// </summary>
    public static bool IsPolish(string? raw) => string.Equals(Normalize(raw), Polish, StringComparison.OrdinalIgnoreCase);

    public static CultureInfo ResourcesCulture(string? raw) =>
        IsPolish(raw) ? PolishResources : CultureInfo.InvariantCulture;

    private static readonly CultureInfo PolishResources = CultureInfo.GetCultureInfo("pl");

    /// <summary>
    /// 0 or 1, flipped with Interlocked so the repair prompt fires at most once per process.
    /// </summary>
    private static int _repairPrompted;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    // True once the Polish resources could not be resolved and the UI fell back to English.
    public static bool PolishResourcesBroken { get; private set; }

    public static void Apply(App app)
    {
        var resolved = Normalize(app.language);

        // Reference equality holds here because Normalize returns one of the two static fields.
        if (resolved == Polish)
        {
            var ok = PolishText("Polish"); // anchor resource
            // When the anchor resolves but a newer key doesn't, the UI stays Polish and is still
            // flagged broken, so the repair is offered.
            if (!ok || !PolishText("cockpit_health_23")) // newest keys must resolve too, else translated XAML stays blank
            {
                PolishResourcesBroken = true;
                PromptRepairOnce();
            }
            // English is forced only when even the anchor key fails, because then no Polish text
            // is usable.
            if (!ok) resolved = English;
        }

        app.language = resolved;

        var culture = CultureInfo.GetCultureInfo(resolved);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        // The defaults cover threads created later. Without them, background work would keep the
        // OS culture.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        try
        {
            Properties.Langs.lang.Culture = ResourcesCulture(resolved);
        }
        catch
        {
            // Source-generated designer class; if it ever rejects the override
            // the thread culture set above still applies.
        }
    }

    // A pl value that actually differs from the invariant one proves the Polish resources resolved.
    private static bool PolishText(string key)
    {
        try
        {
            var rm = Properties.Langs.lang.ResourceManager;
            var pl = rm.GetString(key, PolishResources);
            // The resource manager falls back to invariant when the pl satellite is missing, so an
            // equal value means Polish did not load.
            return !string.IsNullOrEmpty(pl) && pl != rm.GetString(key, CultureInfo.InvariantCulture);
        }
        catch { return false; }
    }

    /// <summary>Modal prompt with an actionable button. Shown once, never blocking startup.</summary>
    private static void PromptRepairOnce()
    {
        // The second and later callers see 1 and return without queuing another dialog.
        if (Interlocked.Exchange(ref _repairPrompted, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The delay lets the main window come up before the modal box appears. Apply
                // itself never waits on it.
                await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                const string body =
                    "Pliki polskiej wersji LanneRen są niekompletne albo z innej wersji (np. po przerwanej aktualizacji), dlatego aplikacja działa teraz po angielsku.\n\n" +
                    "Naprawić teraz? Uruchomi się Updater LanneRen, który pobierze brakujące pliki.";
                // Yes/No dialog; IDYES means the user asked to repair now.
                const string caption = "LanneRen";
                var answer = MessageBoxW(IntPtr.Zero, body + "\n\n" + "Polish language files are missing or from another version, so the app runs in English. Repair now?", caption, 0x34); // Yes/No|Exclamation
                // 6 is IDYES. No, closing the box, or a failed MessageBoxW call all skip the
                // repair.
                if (answer != 6 /* IDYES */) return;
                await UpdaterLaunchHelper.StartAndConfirmAsync("--verify").ConfigureAwait(false);
            }
            catch { }
        });
    }
}

public sealed class LangExtension : Microsoft.UI.Xaml.Markup.MarkupExtension
{
    /// <summary>
    /// Resource <c>Name</c> key.
    /// </summary>
    public string Key { get; set; } = "";

    public LangExtension() { }

    public LangExtension(string key) => Key = key;

    protected override object ProvideValue() => Get(Key);

    /// <summary>
    /// Same resource chain as <see cref="ProvideValue"/>; pass <paramref name="fallback"/> when missing.
    /// </summary>
    public static string Get(string key, string? fallback = null)
    {
        if (string.IsNullOrWhiteSpace(key))
            return fallback ?? string.Empty;

        try
        {
            var culture = Microsoft.UI.Xaml.Application.Current is App app
                ? AppLanguage.ResourcesCulture(app.language)
                : Properties.Langs.lang.Culture ?? AppLanguage.ResourcesCulture(null);
            var text = Properties.Langs.lang.ResourceManager.GetString(key, culture)
                       ?? Properties.Langs.lang.ResourceManager.GetString(key);
            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }
        catch { }

        // A missing or blank key shows the key itself, so gaps are visible instead of an empty
        // control.
        return fallback ?? key;
    }

    /// <summary>The key has a non-blank text in the language resources (not just the key or a fallback).</summary>
    public static bool IsAvaliable(string key) => Get(key, "\0") != "\0";
}
