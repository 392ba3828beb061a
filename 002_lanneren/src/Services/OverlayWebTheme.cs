using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>The overlay's web page is not Blazor - it cannot reach the WinUI brushes. Every colour below is one
/// page value, and it is set from here when a preset is picked: the primitives (card, card2, bg, accent) refresh
/// the whole theme, the role ones only where the preset is rich enough to drive them.</summary>
internal static class OverlayWebTheme
{
    public const string DefaultId = "default";

    private static readonly string[] Keys =
    {
        "SwBgBrush", "SwPanelBrush", "SwCardBrush", "SwCardHiBrush", "SwRowBrush", "SwPopupBrush",
        "SwLineBrush", "SwFgBrush", "SwMutedBrush", "SwDimBrush", "SwAccBrush", "SwAccSoftBrush",
        "SwWebPageBrush"
    };

    /// <summary>
    /// Must stay one of Keys; Paint and the Default branch single it out as the only role Default
    /// takes from the preset instead of the app.
    /// </summary>
    public const string PageKey = "SwWebPageBrush";

    /// <summary>
    /// Brushes are created once per key and only recoloured afterwards, so anything already holding
    /// one follows later theme changes.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Cache = new(StringComparer.Ordinal);
    private static bool _painted;

    public static event Action? Changed;

    /// <summary>The preview shows the picked theme before Save/Default rewrites the stored one and fires Changed -
    /// read this, never OverlayWebPrefs.Theme, or a preset picked in settings never tints the page.</summary>
    public static Data Current => _preview ?? OverlayWebPrefs.Theme ?? Presets()[0];

    private static Data? _preview;

    /// <summary>The page's plain/soft buttons are the ones with no class that mean anything, so no stylesheet
    /// rule can reach them - a WinUI style whose setters read this theme is the way in.</summary>
    private static Style? _ghost;

    /// <summary>
    /// Uses the simple weighted luma, not the gamma-correct luminance; e.g. the Light preset gives
    /// card 1.0 and page 1.0, so 1.0 &gt; 0.5.
    /// </summary>
    public static bool IsLight => (Luma(Parse(Current.Card)) + Luma(Parse(Current.Page))) / 2 > 0.5;

    /// <summary>Brush for a colour key, or null for a key this class does not know - the caller owns its fallback.</summary>
    public static Brush? Get(string key)
    {
        // Unknown keys return null without painting, so a stray lookup never forces the first
        // Paint.
        if (Array.IndexOf(Keys, key) < 0) return null;
        // First use paints lazily from Current; Apply and Preview set the flag themselves so this
        // never repaints over them.
        if (!_painted) { _painted = true; Paint(Current); }
        return Cache.TryGetValue(key, out var b) ? b : null;
    }

    public static List<Data> Presets() => new()
    {
        new Data { Id = DefaultId, Name = LangExtension.Get("overlay_web_theme_default", "LanneRen"), Accent = Hex(AppColor("SwAccBrush", Parse("#3DDC84"))), Bg = Hex(AppColor("SwBgBrush", Parse("#0E0E12"))), Panel = Hex(AppColor("SwPanelBrush", Parse("#15151B"))), Card = Hex(AppColor("SwCardBrush", Parse("#1C1C24"))), Fg = Hex(AppColor("SwFgBrush", Parse("#F2F2F5"))), Page = "#121216" },
        new Data { Id = "graphite", Name = LangExtension.Get("overlay_web_theme_graphite", "Graphite"), Accent = "#8AB4F8", Bg = "#202124", Panel = "#202124", Card = "#35363A", Fg = "#E8EAED", Page = "#202124" },
        new Data { Id = "light", Name = LangExtension.Get("overlay_web_theme_light", "Light"), Accent = "#1A73E8", Bg = "#F1F3F4", Panel = "#DEE1E6", Card = "#FFFFFF", Fg = "#202124", Page = "#FFFFFF" },
        new Data { Id = "purple", Name = LangExtension.Get("overlay_web_theme_purple", "Violet"), Accent = "#B98CFF", Bg = "#140F1F", Panel = "#1B1429", Card = "#251B38", Fg = "#F1ECFA", Page = "#120D1C" },
        new Data { Id = "ocean", Name = LangExtension.Get("overlay_web_theme_ocean", "Ocean"), Accent = "#4FC3F7", Bg = "#0B1622", Panel = "#0F1E2E", Card = "#16293D", Fg = "#E6F1FA", Page = "#0A1420" },
        new Data { Id = "red", Name = LangExtension.Get("overlay_web_theme_red", "Red"), Accent = "#FF5252", Bg = "#160D0E", Panel = "#1F1213", Card = "#2B1719", Fg = "#FAECEC", Page = "#140B0C" },
        new Data { Id = "gold", Name = LangExtension.Get("overlay_web_theme_gold", "Gold"), Accent = "#FFC83D", Bg = "#14120B", Panel = "#1C1910", Card = "#272216", Fg = "#FAF5E6", Page = "#12100A" }
    };

    /// <summary>A picked preset goes live at once and is written back, so the next overlay opens already in it.</summary>
    public static void Apply(Data data)
    {
        // The preview is dropped first, otherwise Current would keep returning it over the stored
        // theme.
        _preview = null;
        OverlayWebPrefs.Theme = data;
        Paint(data);
        _painted = true;
        Changed?.Invoke();
    }

    /// <summary>Keeps a raster beside the theme file for as long as something references it - a preset swap or a
    /// new picture leaves the old one behind, and nothing else ever comes back for it.</summary>
    public static void CleanImages()
    {
        try
        {
            if (!Directory.Exists(ImageFolder)) return;
            // Both the saved list and the active theme keep their picture; paths are compared in
            // full form, case-insensitive, as Windows paths are.
            var used = new HashSet<string>(OverlayWebPrefs.Themes().Select(t => t.Image)
                .Append(OverlayWebPrefs.Theme?.Image).Where(p => p != null)!.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.GetFiles(ImageFolder))
                if (!used.Contains(Path.GetFullPath(f))) File.Delete(f);
        }
        catch { }
    }

    /// <summary>
    /// Unlike Apply, nothing is stored; the preview lasts until Apply clears it.
    /// </summary>
    public static void Preview(Data data)
    {
        Paint(data);
        _painted = true;
        _preview = data;
        Changed?.Invoke();
    }

    private static void Paint(Data d)
    {
        var bg = Parse(d.Bg);
        var panel = Parse(d.Panel);
        var card = Parse(d.Card);
        var fg = Parse(d.Fg);
        var acc = Parse(d.Accent);
        var page = Parse(d.Page);
        (fg, panel) = Readable(fg, panel, card, page);

        var set = new Dictionary<string, Windows.UI.Color>
        {
            ["SwBgBrush"] = bg,
            ["SwPanelBrush"] = panel,
            ["SwCardBrush"] = card,
            ["SwCardHiBrush"] = Mix(card, fg, 0.08),
            ["SwRowBrush"] = Mix(card, fg, 0.05),
            ["SwPopupBrush"] = Mix(card, bg, 0.25),
            ["SwLineBrush"] = Mix(card, fg, 0.14),
            ["SwFgBrush"] = fg,
            ["SwMutedBrush"] = Mix(fg, bg, 0.35),
            ["SwDimBrush"] = Mix(fg, bg, 0.55),
            ["SwAccBrush"] = acc,
            ["SwAccSoftBrush"] = Windows.UI.Color.FromArgb(42, acc.R, acc.G, acc.B),
            ["SwWebPageBrush"] = page
        };
        // Default's roles are the app's own, so the Default theme keeps every role but the page untouched.
        if (d.Id == DefaultId)
            foreach (var k in Keys.Where(k => k != PageKey))
                set[k] = AppColor(k, set[k]);

        foreach (var (key, c) in set)
        {
            // Recolouring the existing brush in place is what lets bound UI update without being
            // handed a new object.
            if (Cache.TryGetValue(key, out var existing)) existing.Color = c;
            else Cache[key] = new SolidColorBrush(c);
        }
    }

    private static Windows.UI.Color AppColor(string key, Windows.UI.Color fallback)
    {
        // Falls back when there is no running application, the key is missing, or the resource is
        // not a solid brush.
        if (Application.Current?.Resources.TryGetValue(key, out var v) == true && v is SolidColorBrush b)
            return b.Color;
        return fallback;
    }

    internal static Windows.UI.Color Parse(string hex)
    {
        // Anything not exactly six hex digits, including null, shorthand "#FFF" or an alpha
        // "#AARRGGBB", becomes mid grey rather than throwing.
        var h = (hex ?? "").Trim().TrimStart('#');
        if (h.Length == 6 && uint.TryParse(h, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var v))
            return Windows.UI.Color.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return Windows.UI.Color.FromArgb(255, 0x80, 0x80, 0x80);
    }

    internal static string Hex(Windows.UI.Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

    internal static Windows.UI.Color Mix(Windows.UI.Color a, Windows.UI.Color b, double t) => Windows.UI.Color.FromArgb(255,
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    internal static double Luma(Windows.UI.Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255;

    internal static double Contrast(Windows.UI.Color a, Windows.UI.Color b)
    {
        var x = RelativeLuminance(a);
        var y = RelativeLuminance(b);
        // WCAG ratio, from 1 for equal colours up to 21 for black on white; the 0.05 keeps the
        // divisor above zero.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    /// <summary>Text has to stand on the card and the page behind it; a panel low over a card has to stand out
    /// from that card. A preset whose own pair fails goes back to a neutral one rather than shipping a
    /// page nobody can read.</summary>
    internal static (Windows.UI.Color fg, Windows.UI.Color panel) Readable(Windows.UI.Color fg,
        Windows.UI.Color panel, Windows.UI.Color card, Windows.UI.Color page)
    {
        var neutral = Parse("#202124");
        var lightNeutral = Parse("#F2F2F5");
        // 4.5 is the usual body-text floor against the card, 3 the looser one against the page.
        if (Contrast(fg, card) < 4.5 || Contrast(fg, page) < 3)
            fg = (Luma(card) + Luma(page)) / 2 > 0.5 ? neutral : lightNeutral;
        // Moves the panel three quarters of the way to the card instead of changing the text
        // again.
        if (Contrast(fg, panel) < 3) panel = Mix(panel, card, 0.75);
        return (fg, panel);
    }

    public static Data Copy(Data d) => new()
    {
        Id = d.Id, Name = d.Name, Accent = d.Accent, Bg = d.Bg, Panel = d.Panel, Card = d.Card, Fg = d.Fg,
        Page = d.Page, Image = d.Image, ImageDim = d.ImageDim, Radius = d.Radius
    };

    public static Style GhostStyle()
    {
        // Built once and then shared; later theme changes reach it through the recoloured brushes,
        // not a rebuilt style.
        if (_ghost != null) return _ghost;
        if (!_painted) { _painted = true; Paint(Current); }
        // The style below reads its brushes as static resources, so the theme's roles are published to the app first.
        var r = Microsoft.UI.Xaml.Application.Current.Resources;
        foreach (var role in new[] { "SwCardHiBrush", "SwFgBrush", "SwLineBrush", "SwRowBrush", "SwDimBrush" })
            r["SwWeb" + role[2..]] = Cache[role];
        try
        {
            // StaticResource is resolved at load, so every name used here must already be in the
            // app resources or the load throws and the catch takes over.
            _ghost = (Style)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">" +
                "  <Setter Property=\"Background\" Value=\"{StaticResource SwWebCardHiBrush}\"/>" +
                "  <Setter Property=\"Foreground\" Value=\"{StaticResource SwWebFgBrush}\"/>" +
                "  <Setter Property=\"BorderBrush\" Value=\"{StaticResource SwWebLineBrush}\"/>" +
                "  <Setter Property=\"BorderThickness\" Value=\"1\"/>" +
                "  <Setter Property=\"FontFamily\" Value=\"{StaticResource SwFontMedium}\"/>" +
                "  <Setter Property=\"FontSize\" Value=\"13\"/>" +
                "  <Setter Property=\"Padding\" Value=\"14,8\"/>" +
                "  <Setter Property=\"CornerRadius\" Value=\"{StaticResource SwRadiusS}\"/>" +
                "  <Setter Property=\"UseSystemFocusVisuals\" Value=\"False\"/>" +
                "  <Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"Button\">" +
                "    <Border x:Name=\"Root\" Background=\"{TemplateBinding Background}\" " +
                "            BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" " +
                "            CornerRadius=\"{TemplateBinding CornerRadius}\" Padding=\"{TemplateBinding Padding}\">" +
                "      <VisualStateManager.VisualStateGroups><VisualStateGroup x:Name=\"CommonStates\">" +
                "        <VisualState x:Name=\"Normal\"/>" +
                "        <VisualState x:Name=\"PointerOver\"><VisualState.Setters>" +
                "          <Setter Target=\"Root.Background\" Value=\"{StaticResource SwWebRowBrush}\"/>" +
                "          <Setter Target=\"Root.BorderBrush\" Value=\"{StaticResource SwWebDimBrush}\"/>" +
                "        </VisualState.Setters></VisualState>" +
                "        <VisualState x:Name=\"Pressed\"><VisualState.Setters><Setter Target=\"Root.Opacity\" Value=\"0.75\"/></VisualState.Setters></VisualState>" +
                "        <VisualState x:Name=\"Disabled\"><VisualState.Setters><Setter Target=\"Root.Opacity\" Value=\"0.45\"/></VisualState.Setters></VisualState>" +
                "      </VisualStateGroup></VisualStateManager.VisualStateGroups>" +
                "      <ContentPresenter HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" " +
                "                        VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\" " +
                "                        HorizontalContentAlignment=\"{TemplateBinding HorizontalContentAlignment}\" " +
                "                        VerticalContentAlignment=\"{TemplateBinding VerticalContentAlignment}\" " +
                "                        Foreground=\"{TemplateBinding Foreground}\" Content=\"{TemplateBinding Content}\" " +
                "                        ContentTemplate=\"{TemplateBinding ContentTemplate}\">" +
                "        <ContentPresenter.Resources><Style TargetType=\"TextBlock\"><Setter Property=\"TextWrapping\" Value=\"Wrap\"/><Setter Property=\"TextAlignment\" Value=\"Center\"/><Setter Property=\"Padding\" Value=\"1,1,2,2\"/></Style></ContentPresenter.Resources>" +
                "      </ContentPresenter></Border></ControlTemplate></Setter.Value></Setter>" +
                "</Style>");
        }
        catch (Exception ex)
        {
            CrashProbe.Line("OverlayWeb: styl przycisku motywu: " + ex.Message);
            // The fallback style keeps the app's own look rather than the page theme.
            _ghost = (Style)Application.Current.Resources["SwGhostButton"];
        }
        return _ghost;
    }

    /// <summary>Beside the theme file so the code deploy never touches it, per board so each keeps its own picture.</summary>
    public static string ImageFolder => Path.Combine(OverlayWebPrefs.Folder, "web-themes");

    internal static double Linear(byte v)
    {
        var s = v / 255d;
        // sRGB gamma expansion, which Contrast needs; the simple Luma above skips it.
        return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
    }

    internal static double RelativeLuminance(Windows.UI.Color c) =>
        0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);

    internal sealed class Data
    {
        public string Id = "", Name = "";
        public string Accent = "#3DDC84", Bg = "#0E0E12", Panel = "#15151B", Card = "#1C1C24", Fg = "#F2F2F5", Page = "#121216";
        /// <summary>The backdrop picture under the page, dimmed so the text keeps its contrast. Empty means none -
        /// which is also every board made before this existed, so nothing on them changes.</summary>
        public string? Image;
        /// <summary>
        /// Dim strength for the backdrop picture; 45 is the starting value for every new board.
        /// </summary>
        public int ImageDim = 45;
        /// <summary>Odrębne od CornerRadius widgetu (8): to jest krzywe wszystkich kontrolek Strony.</summary>
        public int Radius = 8;
    }
}
