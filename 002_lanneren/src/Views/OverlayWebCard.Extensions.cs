/*
 * Builds the browser card's per-site game menu, its extensions menu and popups, and the extension
 * manager panel in settings. Both menus are rebuilt from OverlayWebPrefs each time they are
 * filled, so they show the stored state. ShowExtPopup hosts an extension's popup or options page
 * in a WebView2 inside a flyout and resizes it to its content after each navigation. In the
 * manager, the store ID, file and folder sources all feed one add path that prepares the extension
 * through OverlayWebExtensions, then either applies a theme at once or shows a consent panel. The
 * panel's handlers share its status text, add button and consent border through closures.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.WinUI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>Extension management inside the browser card (Ustawienia -> Rozszerzenia
/// -> Dodaj), plus the per-site game menu.</summary>
public sealed partial class OverlayWebCard
{
    // ---- game menu -------------------------------------------------------------

    private void FillGameMenu(MenuFlyout menu)
    {
        // The same flyout is refilled each time, so old items are cleared first; otherwise they
        // would pile up.
        menu.Items.Clear();
        var tab = Active();
        // With no active tab the origin is empty, and both toggles below are disabled so no site
        // entry is stored under an empty origin.
        var origin = tab != null ? Origin(tab.Url) : "";
        menu.Items.Add(new MenuFlyoutItem { Text = "overlay_web_game_menu_hint".Get(), IsEnabled = false });
        var fps = new ToggleMenuFlyoutItem
        {
            Text = "overlay_web_game_fps".Get(),
            IsChecked = OverlayWebPrefs.IsGameSite("fps", origin),
            IsEnabled = origin.Length > 0,
            Icon = Glyph("\uE9D9"),
        };
        // The closure captures the origin from when the menu was filled, so the toggle applies to
        // that site even if the active tab changes while the menu is open.
        fps.Click += (_, _) => SetFpsSite(origin, fps.IsChecked);
        var boost = new ToggleMenuFlyoutItem
        {
            Text = "overlay_web_game_boost".Get(),
            IsChecked = OverlayWebPrefs.IsGameSite("boost", origin),
            IsEnabled = origin.Length > 0,
            Icon = Glyph("\uE945"),
        };
        boost.Click += (_, _) =>
        {
            // The preference is written before Rebalance and PaintNav run.
            OverlayWebPrefs.SetGameSite("boost", origin, boost.IsChecked);
            Rebalance();
            PaintNav();
        };
        menu.Items.Add(fps);
        menu.Items.Add(boost);
    }

    // ---- footer ----------------------------------------------------------------

    private void OpenExtensionsMenu(object o, object e)
    {
        // Cleared on every open so the menu matches the current extension list.
        _extMenu.Items.Clear();
        // Removing ones leave the menu at once.
        var live = OverlayWebPrefs.Extensions().Where(x => !x.Removing).ToList();
        foreach (var x in live)
        {
            // The popup page is preferred, with the options page as fallback; when neither exists,
            // the item stays visible but disabled, with a suffix added to its text.
            var popup = OverlayWebExtensions.PageUrl(x.Id, false)
                ?? OverlayWebExtensions.PageUrl(x.Id, options: true);
            var mi = new MenuFlyoutItem
            {
                Text = x.Name.Length > 0 ? x.Name : x.StoreId,
                IsEnabled = popup != null,
            };
            if (popup == null) mi.Text += " " + "overlay_web_ext_no_popup".Get();
            var id = x.Id;
            // The popup anchors to the footer's _ext button, not to the menu item, which closes
            // with the menu.
            mi.Click += (_, _) => ShowExtPopup(_ext, id);
            _extMenu.Items.Add(mi);
        }
        // The separator and pin toggles appear only when at least one live extension exists;
        // otherwise the menu holds just the manage entry.
        if (live.Count > 0)
        {
            _extMenu.Items.Add(new MenuFlyoutSeparator());
            // Pinning lands on the bar at once - the card stays open so several
            // extensions can be pinned in a row.
            foreach (var x in live)
            {
                var pin = new ToggleMenuFlyoutItem
                {
                    Text = string.Format("overlay_web_ext_pin".Get("Pin to the bar: {0}"), x.Name.Length > 0 ? x.Name : x.StoreId),
                    IsChecked = x.Pinned,
                    Icon = Glyph("\uE718"),
                };
                pin.Click += (_, _) =>
                {
                    // The toggle's new state goes into the entry, is saved, and then every pinned
                    // bar is repainted.
                    x.Pinned = pin.IsChecked;
                    OverlayWebPrefs.SaveExtension(x);
                    RepaintPinnedAll();
                };
                _extMenu.Items.Add(pin);
            }
            _extMenu.Items.Add(new MenuFlyoutSeparator());
        }
        // The manage entry is always last and opens settings scrolled to the extension section.
        _extMenu.Items.Add(Item("overlay_web_ext_manage", "\uE713", true,
            () => OpenSettingsAt("ext", () => _extSection)));
    }

    private void ShowExtPopup(Button button, string extensionId)
    {
        // Same popup-then-options fallback as the menu; with neither page the method returns
        // without showing anything.
        var url = OverlayWebExtensions.PageUrl(extensionId, false)
            ?? OverlayWebExtensions.PageUrl(extensionId, options: true);
        if (url == null) return;
        // A bare extension WebView2 collapses to ~20x20 (no intrinsic size); the
        // flyout must be an EXPLICIT size and the page must resize itself to
        // document.body.scrollWidth/Height below.
        var view = new Microsoft.UI.Xaml.Controls.WebView2
        {
            Width = 340,
            Height = 300,
            DefaultBackgroundColor = Microsoft.UI.Colors.Transparent,
        };
        // Layout from top to bottom: an open-in-tab button, a hint line, then the page view.
        var root = new StackPanel { Spacing = 6 };
        var openLink = new Button { Content = "overlay_web_ext_open".Get() };
        openLink.Click += (_, _) =>
        {
            ((Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)_extPopup)?.Hide();
            OpenTab(url, true, "live");
        };
        root.Children.Add(openLink);
        root.Children.Add(new TextBlock { Text = "overlay_web_ext_popup_hint".Get(), Opacity = 0.6, FontSize = 11 });
        root.Children.Add(view);
        var flyout = new Flyout { Content = root };
        // Stored so the open-in-tab button can hide the popup.
        _extPopup = flyout;
        // Set when the flyout closes so Connect, which awaits initialisation, stops before wiring
        // handlers onto a view that is already closed.
        bool closed = false;
        flyout.Closed += (_, _) => { closed = true; try { view.Close(); } catch { } };
        async void Fit(Microsoft.Web.WebView2.Core.CoreWebView2 core, object _)
        {
            try
            {
                // ExecuteScriptAsync returns the result JSON-encoded, so the "W,H" string arrives
                // wrapped in quotes that are trimmed below; the script takes the larger of the
                // root and body sizes, rounded up.
                var raw = await core.ExecuteScriptAsync(
                    "(()=>{const d=document.documentElement,b=document.body||d;" +
                    "return Math.ceil(Math.max(d.scrollWidth,b.scrollWidth))+','+Math.ceil(Math.max(d.scrollHeight,b.scrollHeight));})()");
                var p = raw.Trim('"').Split(',');
                if (p.Length == 2 && double.TryParse(p[0], out var w) && double.TryParse(p[1], out var h))
                {
                    // Clamped to sane bounds: a page reporting 1000 by 90 gives a 800 by 120 view.
                    // On any failure, the catch below leaves the initial 340 by 300.
                    view.Width = Math.Clamp(w, 200, 800);
                    view.Height = Math.Clamp(h, 120, 600);
                }
            }
            catch { }
        }
        async Task Connect()
        {
            await view.EnsureCoreWebView2Async();
            if (closed) return;
            var core = view.CoreWebView2;
            // Fit runs on every completed navigation, so the view is resized again when the popup
            // moves to another page.
            core.NavigationCompleted += Fit;
            // Window requests from the extension page open as card tabs instead of new windows,
            // and the popup closes.
            core.NewWindowRequested += (_, ev) =>
            {
                ev.Handled = true;
                OpenTab(ev.Uri, true, "live");
                flyout.Hide();
            };
            // A window.close() from the page closes the popup.
            core.WindowCloseRequested += (_, _) => flyout.Hide();
            // The source is set only after the handlers are attached, so the first
            // NavigationCompleted reaches Fit.
            view.Source = new Uri(url);
        }
        // Not awaited: the flyout shows at once while the WebView2 initialises inside it.
        _ = Connect();
        flyout.ShowAt(button);
    }

    /// <summary>The manager in Ustawienia -> Rozszerzenia: Chrome-settings style
    /// input (a store ID or a Chrome Web Store URL) plus the install-from-Chrome
    /// bridge.</summary>
    private FrameworkElement ExtensionsSection()
    {
        var fromChrome = new Button { Content = "overlay_web_ext_from_chrome".Get() };
        var status = new TextBlock { FontSize = 12, Opacity = 0.72, TextWrapping = TextWrapping.Wrap };
        fromChrome.Click += async (_, _) =>
        {
            // Disabled while the import runs, so a second click cannot start a parallel import;
            // the returned string becomes the status.
            fromChrome.IsEnabled = false;
            status.Text = await ImportExtSettingsAsync();
            fromChrome.IsEnabled = true;
        };
        var input = new TextBox
        {
            MinWidth = SettingsWindow.ControlMinWidth,
            PlaceholderText = "overlay_web_ext_placeholder".Get(),
        };
        var add = new Button { Background = Brush("Brand.Orange"), Content = "update_download_button".Get() };
        var consent = new Border { Visibility = Visibility.Collapsed };
        var list = new StackPanel { Spacing = 12 };
        // The list is filled once here and refilled after update-all.
        FillExtList(list);
        add.Click += (_, _) => Go();
        // The ID - or anything holding one - straight from the field.
        Task Go()
        {
            // A null result means no ID could be found in the text; only a message is shown and
            // nothing starts.
            var storeId = OverlayWebExtensions.ParseStoreId(input.Text);
            if (storeId == null) { status.Text = "overlay_web_ext_bad_id".Get(); return Task.CompletedTask; }
            // Preparation is passed as a function so AddExtensionAsync can supply the CoreWebView2
            // it finds.
            return AddExtensionAsync(storeId,
                core => OverlayWebExtensions.PrepareAsync(core, storeId));
        }
        // A ZIP of an unpacked extension, or a .crx.
        var addFile = new Button { Background = Brush("Brand.Orange"), Content = "update_download_button".Get() };
        addFile.Click += (_, _) =>
        {
            // The filter uses the Win32 format of NUL-separated description and pattern pairs
            // ending in a double NUL.
            var file = NativeFileDialog.Open(OwnHwnd(), "overlay_web_ext_from_file".Get("From file (ZIP / CRX)"),
                "ZIP / CRX (*.zip;*.crx)\0*.zip;*.crx\0\0", "zip");
            if (file == null) return;
            // The file name serves as the display label in the log lines.
            _ = AddExtensionAsync(Path.GetFileName(file),
                core => OverlayWebExtensions.PrepareFileAsync(core, file));
        };
        // An unpacked extension folder loads as is.
        var addFolder = new Button { Background = Brush("Brand.Orange"), Content = "update_download_button".Get() };
        addFolder.Click += (_, _) =>
        {
            var folder = NativeFileDialog.PickFolder(OwnHwnd(), "overlay_web_ext_from_folder".Get("From folder"));
            if (folder == null) return;
            _ = AddExtensionAsync(Path.GetFileName(folder),
                core => OverlayWebExtensions.PrepareFolderAsync(core, folder));
        };
        // One click re-fetches every installed extension.
        var update = new Button { Content = "overlay_web_ext_update_all".Get() };
        update.Click += async (_, _) =>
        {
            // Updating needs some live CoreWebView2; without one, only a message is shown.
            var core = AnyCore();
            if (core == null) { status.Text = "overlay_web_ext_need_page".Get(); return; }
            update.IsEnabled = false;
            status.Text = "overlay_web_ext_adding".Get();
            // Returns how many were updated and how many now ask for new permissions; the second
            // count adds an extra sentence only when it is above zero.
            var (updated, asking) = await OverlayWebExtensions.UpdateAllAsync(core);
            status.Text = string.Format("overlay_web_ext_updated".Get(), updated)
                + (asking > 0
                    ? " " + string.Format("overlay_web_perm_update_consent".Get("{0} update(s) ask for new permissions - add the extension again to see them."), asking)
                    : "");
            update.IsEnabled = true;
            FillExtList(list);
        };

        /// Shared add path: prepare, then either apply a store theme on the spot
        /// or ask for consent before anything loads.
        async Task AddExtensionAsync(string what,
            Func<Microsoft.Web.WebView2.Core.CoreWebView2, Task<OverlayWebExtensions.Prepared>> prepare)
        {
            // Every add source depends on a live CoreWebView2 in the same way.
            var core = AnyCore();
            if (core == null) { status.Text = "overlay_web_ext_need_page".Get(); return; }
            // Only the store-ID add button is disabled, even for file or folder adds; the theme
            // branch, the catch, or Done re-enables it.
            add.IsEnabled = false;
            consent.Visibility = Visibility.Collapsed;
            status.Text = "overlay_web_ext_adding".Get();
            OverlayWebExtensions.Prepared prepared = null;
            // Passed to ConsentPanel as its callback; whatever the answer, it hides the consent
            // box and re-enables the add button.
            async Task Done(bool ok)
            {
                consent.Visibility = Visibility.Collapsed;
                add.IsEnabled = true;
                if (!ok) return;
            }
            try
            {
                prepared = await prepare(core);
                status.Text = "";
                // A theme changes how the browser LOOKS - straight onto the card.
                if (prepared.Theme is { } theme)
                {
                    // The theme is saved, applied and its images cleaned up, then settings jump to
                    // the look section; the method returns before any consent step.
                    OverlayWebPrefs.SaveTheme(theme);
                    OverlayWebTheme.Apply(theme);
                    OverlayWebTheme.CleanImages();
                    CrashProbe.Line($"OverlayWeb: motyw ze sklepu {what} -> {theme.Name}");
                    input.Text = "";
                    add.IsEnabled = true;
                    OpenSettingsAt("look", () => _lookSection);
                    return;
                }
                // Anything other than a theme goes through the consent panel, scrolled into view.
                consent.Child = ConsentPanel(prepared, Done);
                consent.Visibility = Visibility.Visible;
                consent.StartBringIntoView();
            }
            catch (Exception ex)
            {
                // InvalidOperationException messages are shown as they are; other errors get the
                // generic failure text with the message in parentheses.
                status.Text = ex is InvalidOperationException ? ex.Message
                    : "overlay_web_ext_failed".Get() + " (" + ex.Message + ")";
                CrashProbe.Line($"OverlayWeb: dodanie rozszerzenia {what}: {ex}");
                add.IsEnabled = true;
            }
        }

        // Layout: heading, two hints, the ID row with its add and folder buttons, a row with
        // Chrome import, update-all and file add, then status, consent and the installed list.
        return new StackPanel { Spacing = 12 }
            .Add(Section("overlay_web_extensions"))
            .Add(new TextBlock { Text = "overlay_web_ext_hint".Get(), FontSize = 12, Opacity = 0.62, TextWrapping = TextWrapping.Wrap })
            .Add(new TextBlock { Text = "overlay_web_ext_yours_dev".Get(), FontSize = 11, Opacity = 0.6, TextWrapping = TextWrapping.Wrap })
            .Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }.Add(input).Add(add).Add(addFolder))
            .Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }
                .Add(fromChrome)
                .Add(update)
                .Add(addFile))
            .Add(status)
            .Add(consent)
            .Add(list);
    }
}
