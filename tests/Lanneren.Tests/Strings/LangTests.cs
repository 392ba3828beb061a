using System.Globalization;
using System.Text.RegularExpressions;
using lanneren.Properties.Langs;
using Xunit;

namespace Lanneren.Tests.Strings;

[Collection("lang culture")]
public class LangTests
{
    [Fact]
    public void Designer_property_reads_the_neutral_english_text()
    {
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        Assert.Equal("Polish", lang.Polish);
    }

    [Fact]
    public void Polish_satellite_gives_polish_text()
    {
        var pl = CultureInfo.GetCultureInfo("pl");
        Assert.Equal("Polski", lang.ResourceManager.GetString("Polish", pl));
    }

    // CollapsibleSection titles its toggle with the keys its callers hand it; a key in no lang
    // file shows as the raw key (the Polish satellite's own set is read, without the English parent).
    [Fact]
    public void Every_key_handed_to_CollapsibleSection_has_english_and_polish_text()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "lanneren.sln"))) root = Path.GetDirectoryName(root);
        var keys = Directory.GetFiles(Path.Combine(root, "002_lanneren", "src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"CollapsibleSection\.Attach\(([^;]*)\);"))
            .SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"(\\w+)\"").Select(k => k.Groups[1].Value)).ToList();
        var pl = lang.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo("pl"), true, false);

        Assert.NotEmpty(keys);
        Assert.All(keys, k => Assert.False(lang.ResourceManager.GetString(k, CultureInfo.InvariantCulture) is null || pl.GetString(k) is null, k));
    }

    // The Home RAM clean schedule box labels every choice with RamCleanSchedule.LabelKey; a key in no
    // lang file shows as the raw key.
    [Fact]
    public void Every_ram_clean_schedule_choice_has_english_and_polish_label()
    {
        var pl = lang.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo("pl"), true, false);

        Assert.All(lanneren.Services.RamCleanSchedule.Choices.Select(lanneren.Services.RamCleanSchedule.LabelKey),
            k => Assert.False(lang.ResourceManager.GetString(k, CultureInfo.InvariantCulture) is null || pl.GetString(k) is null, k));
    }

    // The settings theme tiles, the HUD skin tiles and the PC Log rows title themselves with these
    // keys and fall back to the raw id ("onyx", "magenta", "sensors") when no lang file has them.
    [Fact]
    public void Every_theme_skin_and_pc_log_area_has_english_and_polish_title()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "lanneren.sln"))) root = Path.GetDirectoryName(root);
        var areas = Directory.GetFiles(Path.Combine(root, "002_lanneren", "src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"(?:PcInfoLog\.Add\(|\bLaunch\(""[^""]*"", )""([\w-]+)""").Select(m => "pc_log_area_" + m.Groups[1].Value));
        var keys = lanneren.Services.RedesignThemeService.All.Select(id => "settings_theme_" + id)
            .Concat(lanneren.Services.OverlayHudTheme.All.Select(t => t.LabelKey)).Concat(areas).ToList();
        var pl = lang.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo("pl"), true, false);

        Assert.Contains("pc_log_area_sensors", keys);
        Assert.All(keys, k => Assert.False(lang.ResourceManager.GetString(k, CultureInfo.InvariantCulture) is null || pl.GetString(k) is null, k));
    }

    // The bookmark import summary, in English and Polish: OverlayWebCard.SettingsSections formats an import with
    // no folders with (bookmarks, folders).
    [Fact]
    public void Web_import_summary_formats_with_the_values_its_call_passes()
    {
        foreach (var c in new[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("pl") })
            Assert.Contains("12", string.Format(lang.ResourceManager.GetString("overlay_web_import_done_marks", c)!, 12, 0));
    }

    // NotificationFormat shows a friend_accepted entry with the friend's nick, in English and Polish.
    [Fact]
    public void Friend_accepted_notification_shows_the_friends_nick()
    {
        try
        {
            foreach (var c in new[] { "en-GB", "pl-PL" })
            {
                lang.Culture = lanneren.Core.AppLanguage.ResourcesCulture(c);
                Assert.Contains("Ala", lanneren.Services.NotificationFormat.Text(new() { Kind = "friend_accepted", Params = { ["nick"] = "Ala" } }));
            }
        }
        finally { lang.Culture = null; }
    }

    // The HUD style presets and text effects, the shortcut icon styles and the site permission rows
    // title themselves "prefix_" + id and fall back to the raw id ("esport", "windows-sw", "use: Camera").
    [Fact]
    public void Every_hud_style_shortcut_style_and_site_permission_id_has_english_and_polish_text()
    {
        var keys = lanneren.Services.OverlayHudStyle.Presets.Select(p => "overlay_hstyle_preset_" + p.Id)
            .Concat(lanneren.Services.OverlayHudStyle.TextFxIds.Select(id => "overlay_hstyle_fx_" + id))
            .Concat(lanneren.Core.ToolShortcut.Styles.Select(id => "settings_shortcut_style_" + id))
            .Concat(Enum.GetNames<Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind>().Select(n => "overlay_web_site_" + n.ToLowerInvariant()));
        var pl = lang.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo("pl"), true, false);

        Assert.All(keys, k => Assert.False(lang.ResourceManager.GetString(k, CultureInfo.InvariantCulture) is null || pl.GetString(k) is null, k));
    }
}
