using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

// The extension install flow of the settings page on top of OverlayWebExtensions (store id or
// local package -> prepared -> consent -> added), the pickers for local packages, and the More
// menu's page commands (cookies, archive, export, save as, close).
public sealed partial class OverlayWebCard
{
    private enum PickerMode { File, Folder }

    /// <summary>How one install ended.</summary>
    private abstract record OverlayExtInstall
    {
        /// <summary>What a package asks for, shown on the consent card.</summary>
        public sealed record Package(string Name, List<OverlayWebExtensions.Permission> Permissions);
        public sealed record Installed(string Name, bool Unsigned) : OverlayExtInstall;
        public sealed record NeedsConsent(string Message, string Detail, Package? Unsigned, bool Force) : OverlayExtInstall;
        public sealed record Failed(string Message) : OverlayExtInstall;
    }

    /// <summary>Store references typed into the add box.</summary>
    private static class OverlayWebStore
    {
        /// <summary>The store id in a link or bare id; otherwise the error text to show.</summary>
        public static object ParseRef(string text)
            => OverlayWebExtensions.ParseStoreId(text) is { } id ? id
               : LangExtension.Get("overlay_web_ext_bad_ref", "That is not a Chrome Web Store link or extension id.");

        /// <summary>The line shown for updates that wait for the user's consent.</summary>
        public static string ConsentNeed(int waiting)
            => waiting <= 0 ? "" : string.Format(LangExtension.Get("overlay_web_store_update_consent", "{0} updates ask for new permissions; add them again to agree."), waiting);
    }

    /// <summary>The file and folder pickers for local packages (a picker needs the window it opens over).</summary>
    private static class WebView
    {
        public sealed class PickState { public string? PickError; }

        public static PickState? Pair { get; private set; }

        public static async Task<string?> PickPathAsync(PickerMode mode, string[]? types = null)
        {
            Pair = new PickState();
            try
            {
                nint owner = GetForegroundWindow();
                if (mode == PickerMode.Folder)
                {
                    var folders = new Windows.Storage.Pickers.FolderPicker();
                    folders.FileTypeFilter.Add("*");
                    WinRT.Interop.InitializeWithWindow.Initialize(folders, owner);
                    return (await folders.PickSingleFolderAsync())?.Path;
                }
                var files = new Windows.Storage.Pickers.FileOpenPicker();
                foreach (var t in types ?? ["*"]) files.FileTypeFilter.Add(t);
                WinRT.Interop.InitializeWithWindow.Initialize(files, owner);
                return (await files.PickSingleFileAsync())?.Path;
            }
            catch (Exception e) { Pair.PickError = e.Message; return null; }
        }
    }

    /// <summary>The browser's extension commands the settings page calls.</summary>
    private static class OverlayWeb
    {
        /// <summary>Adds an extension from a store id (or link) or a local package; a trailing
        /// " force" / ":force" is the user's consent to what it asks for.</summary>
        public static async Task<OverlayExtInstall> InstallAsync(string value)
        {
            bool force = value.EndsWith(" force", StringComparison.Ordinal) || value.EndsWith(":force", StringComparison.Ordinal);
            if (force) value = value[..^6];
            var core = AnyCore();
            if (core == null) return new OverlayExtInstall.Failed(LangExtension.Get("overlay_web_ext_no_engine", "Open a page first, then add the extension."));
            try
            {
                bool local = File.Exists(value) || Directory.Exists(value);
                var prepared = local
                    ? await OverlayWebExtensions.PrepareLocalAsync(value)
                    : await OverlayWebExtensions.PrepareAsync(core, OverlayWebExtensions.ParseStoreId(value) ?? value);
                if (prepared.Blocked != null)
                {
                    OverlayWebExtensions.Cancel(prepared);
                    return new OverlayExtInstall.Failed(prepared.Blocked);
                }
                // A local package or one asking for risky rights waits for the user's yes.
                if (!force && (prepared.Local || prepared.Permissions.Any(p => p.Risky)))
                {
                    OverlayWebExtensions.Cancel(prepared);
                    return new OverlayExtInstall.NeedsConsent(
                        LangExtension.Get("overlay_web_consent_title", "This extension asks for more"),
                        prepared.Local ? LangExtension.Get("overlay_web_ext_unsigned_note", "not from the store") : "",
                        new OverlayExtInstall.Package(prepared.Name, prepared.Permissions), !prepared.Local);
                }
                var error = await OverlayWebExtensions.CommitAsync(core, prepared);
                if (error != null) return new OverlayExtInstall.Failed(error);
                RepaintPinnedAll();
                return new OverlayExtInstall.Installed(prepared.Name, prepared.Local);
            }
            catch (Exception e) { return new OverlayExtInstall.Failed(e.Message); }
        }

        /// <summary>Updates the store extensions; the answer is the status line.</summary>
        public static async Task<string> UpdateAllAsync(Func<int, string>? resolver = null)
        {
            var core = AnyCore();
            if (core == null) return LangExtension.Get("overlay_web_ext_no_engine", "Open a page first, then add the extension.");
            try
            {
                var (updated, needConsent) = await OverlayWebExtensions.UpdateAllAsync(core);
                var line = string.Format(LangExtension.Get("overlay_web_store_updated", "{0} extensions updated."), updated);
                var waiting = resolver?.Invoke(needConsent) ?? "";
                return waiting.Length > 0 ? line + " " + waiting : line;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>The engine's version in a short note on the first open card.</summary>
        public static void About()
        {
            var card = Open.FirstOrDefault(c => !c._gone);
            var version = _env is { IsCompletedSuccessfully: true } ? _env.Result.BrowserVersionString : "-";
            card?.Tip(string.Format(LangExtension.Get("overlay_web_about", "LanneRen browser - WebView2 {0}"), version), null);
        }
    }

    /// <summary>Consent card: title, text, what the package asks for, and the button that adds it anyway.</summary>
    private static FrameworkElement Consent(string title, string text, UIElement permissions, string addText, Action add)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brush("SwFgBrush") });
        panel.Children.Add(new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwFgBrush") });
        panel.Children.Add(permissions);
        var button = new Button { Content = addText, Style = Res("SwAccentButton") as Style };
        AutomationProperties.SetAutomationId(button, "WebExtConsentAdd");
        button.Click += (_, _) => add();
        panel.Children.Add(button);
        return panel;
    }

    /// <summary>One line per permission, risky ones marked (only the risky ones when asked).</summary>
    private static FrameworkElement TitlePermissions(List<OverlayWebExtensions.Permission> permissions, bool riskyOnly)
    {
        var list = new StackPanel { Spacing = 2 };
        foreach (var p in permissions.Where(p => !riskyOnly || p.Risky))
            list.Children.Add(new TextBlock
            {
                Text = (p.Risky ? "\u26A0 " : "\u2022 ") + p.Text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(p.Risky ? "SwWarnBrush" : "SwMutedBrush"),
            });
        if (list.Children.Count == 0) list.Children.Add(Hint("overlay_web_perm_none"));
        return list;
    }

    /// <summary>The chosen browser's extensions, each with a button that adds it from the store.</summary>
    private void FillExtRows(StackPanel rows, OverlayWebImport.Source source)
    {
        rows.Children.Clear();
        if (source.Firefox) return;
        List<OverlayWebImport.Found> found;
        try { found = OverlayWebImport.Extensions(source); } catch { return; }
        var have = OverlayWebPrefs.Extensions().Select(e => e.StoreId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var ext in found)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = ext.Name, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("SwFgBrush") });
            var add = new Button { Content = LangExtension.Get(have.Contains(ext.StoreId) ? "overlay_web_ext_added" : "overlay_web_ext_add"), Style = Res("SwGhostButton") as Style, IsEnabled = !have.Contains(ext.StoreId) };
            var storeId = ext.StoreId;
            add.Click += async (_, _) =>
            {
                add.IsEnabled = false;
                var result = await OverlayWeb.InstallAsync(storeId);
                add.Content = result is OverlayExtInstall.Installed ? LangExtension.Get("overlay_web_ext_added") : LangExtension.Get("overlay_web_ext_add");
                add.IsEnabled = result is not OverlayExtInstall.Installed;
            };
            Grid.SetColumn(add, 1);
            row.Children.Add(add);
            rows.Children.Add(row);
        }
    }

    // ---- the More menu -----------------------------------------------------------------------

    /// <summary>A flat menu row: glyph and label; no action greys it out.</summary>
    private void Item(StackPanel panel, string glyph, string key, Action? act)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        content.Children.Add(new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14 });
        content.Children.Add(new TextBlock { Text = LangExtension.Get(key) });
        var button = new Button
        {
            Content = content, Style = Res("SwGhostButton") as Style, IsEnabled = act != null,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetAutomationId(button, "WebMore_" + key);
        button.Click += (_, _) => { _more.Flyout?.Hide(); act?.Invoke(); };
        panel.Children.Add(button);
    }

    private void OpenCookies() => OpenSettingsAt("privacy", () => _privacySection);

    /// <summary>The page as one web archive (.mhtml) in the download folder.</summary>
    private async void Archive()
    {
        var tab = Active();
        if (tab?.View?.CoreWebView2 is not { } core) return;
        try
        {
            var reply = JObject.Parse(await core.CallDevToolsProtocolMethodAsync("Page.captureSnapshot", "{\"format\":\"mhtml\"}"));
            var path = Path.Combine(DownloadDir(), SafeName(tab.Title.Length > 0 ? tab.Title : Origin(tab.Url)) + ".mhtml");
            await File.WriteAllTextAsync(path, reply["data"]?.ToString() ?? "");
            Tip(string.Format(LangExtension.Get("overlay_web_saved", "Saved: {0}"), path), () => Launch(path));
        }
        catch (Exception e) { Tip(e.Message, null); }
    }

    /// <summary>The bookmarks as a bookmarks.html other browsers import; answers the line to show
    /// and how to open the file.</summary>
    private (string line, Action? open) Export()
    {
        try
        {
            var html = new StringBuilder("<!DOCTYPE NETSCAPE-Bookmark-file-1>\n<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">\n<TITLE>Bookmarks</TITLE>\n<H1>Bookmarks</H1>\n<DL><p>\n");
            void Write(IEnumerable<OverlayWebPrefs.Entry> nodes, string indent)
            {
                foreach (var e in nodes)
                {
                    var title = System.Net.WebUtility.HtmlEncode(e.Title);
                    if (e.IsFolder)
                    {
                        html.Append(indent).Append("<DT><H3>").Append(title).Append("</H3>\n").Append(indent).Append("<DL><p>\n");
                        Write(e.Items!, indent + "    ");
                        html.Append(indent).Append("</DL><p>\n");
                    }
                    else html.Append(indent).Append("<DT><A HREF=\"").Append(System.Net.WebUtility.HtmlEncode(e.Url)).Append("\">").Append(title).Append("</A>\n");
                }
            }
            // The bar's tree, then 'Other bookmarks' as one folder, as the bar shows it.
            var other = OverlayWebPrefs.Other();
            Write(other.Count == 0 ? OverlayWebPrefs.Marks() : OverlayWebPrefs.Marks().Append(new OverlayWebPrefs.Entry { Title = LangExtension.Get("overlay_web_folder_other", "Other bookmarks"), Items = other }), "    ");
            html.Append("</DL><p>\n");
            var path = Path.Combine(DownloadDir(), "bookmarks.html");
            File.WriteAllText(path, html.ToString());
            return (string.Format(LangExtension.Get("overlay_web_saved", "Saved: {0}"), path), () => Launch(path));
        }
        catch (Exception e) { return (e.Message, null); }
    }

    /// <summary>A short note; with an action, its button opens the result.</summary>
    private void Tip(string line, Action? open)
    {
        if (Content is not Panel root) return;
        var tip = new TeachingTip { Subtitle = line, IsLightDismissEnabled = true, PreferredPlacement = TeachingTipPlacementMode.Bottom };
        if (open != null)
        {
            tip.ActionButtonContent = LangExtension.Get("overlay_web_open", "Open");
            tip.ActionButtonClick += (_, _) => { tip.IsOpen = false; open(); };
        }
        tip.Closed += (_, _) => root.Children.Remove(tip);
        root.Children.Add(tip);
        tip.IsOpen = true;
    }

    private async void SaveAs()
    {
        if (Active()?.View?.CoreWebView2 is not { } core) return;
        try { await core.ShowSaveAsUIAsync(); } catch (Exception e) { Tip(e.Message, null); }
    }

    /// <summary>Closes the window the card sits in (the private window's close item).</summary>
    private void Close() => _closeHost?.Invoke();

    private static string DownloadDir()
    {
        var dir = OverlayWebPrefs.DownloadFolder;
        if (dir.Length == 0) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string SafeName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Length > 80 ? name[..80] : name;
    }
}

public sealed partial class OverlayWebCard
{
    /// <summary>
    /// The card keeps no sign-in protection state of its own: what a site uses to recognise a
    /// returning browser lives in the profile's cookies and storage, which the wipe has just
    /// cleared. Forgetting therefore has nothing left to drop.
    /// </summary>
    private static class ProtectionSession
    {
        public static Task Forget(CoreWebView2Profile profile, bool ours) => Task.CompletedTask;
    }
}
