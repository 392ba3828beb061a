/*
 * Builds the overlay browser card's shelf rows, settings pieces and download handling. Folder and
 * bookmark rows reorder, rename and remove shelf entries through MutateShelf and MutateShortcuts.
 * Each action looks its entry up again by folder id or address when clicked, and removals offer an
 * undo bar that puts the entry back. Downloads go one of two ways. FastOrEngine takes plain
 * http(s) downloads away from the engine and starts RunFast; when a fast transfer fails, the
 * address goes into _fastSkip and is navigated to again, so the engine downloads it the next time.
 * Both paths, and CountEngine for engine downloads, keep _activeDownloads up to date, and
 * PaintDownloads shows that count on the downloads button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Services;
using Windows.Foundation;
using Windows.Storage.Pickers;

namespace lanneren.Views;

public sealed partial class OverlayWebCard : UserControl
{
    /// <summary>
    /// index and count are used only to enable or disable the up and down buttons for the row's
    /// position when it was built; every action finds the folder again by its id.
    /// </summary>
    private FrameworkElement FolderRow(OverlayWebPrefs.Entry f, int index, int count)
    {
        var row = new Grid { ColumnSpacing = 8, MinHeight = 34 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new FontIcon
        {
            Glyph = "\uE8B7",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = Brush("SwMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        int inside = 0;
        // Counts bookmarks rather than direct children. A plain entry adds one, and a nested
        // folder adds the count Flatten returns for its items, so a folder with two links and a
        // subfolder of three reads "(5)" if Flatten yields those three.
        foreach (var i in f.Items) inside += i.IsFolder ? OverlayWebPrefs.Flatten(i.Items).Count : 1;
        var title = new TextBlock
        {
            Text = f.Title + "  (" + inside + ")", FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("SwFgBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        // A missing id becomes an empty string, so the lookups below always get a non-null key.
        var id = f.Id ?? "";
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        var up = Icon("\uE70E", "overlay_web_mark_up", (_, _) => MutateShelf(library =>
        {
            var at = OverlayWebPrefs.IndexOf(library, id);
            // at is -1 when the folder is gone and 0 when it is already first; both leave the
            // shelf unchanged.
            if (at <= 0) return;
            (library[at], library[at - 1]) = (library[at - 1], library[at]);
        }), 30, 12);
        var down = Icon("\uE70D", "overlay_web_mark_down", (_, _) => MutateShelf(library =>
        {
            var at = OverlayWebPrefs.IndexOf(library, id);
            // Rejects a missing folder (-1) and the last slot, so the swap below never indexes
            // past the end.
            if (at < 0 || at >= library.Count - 1) return;
            (library[at], library[at + 1]) = (library[at + 1], library[at]);
        }), 30, 12);
        up.IsEnabled = index > 0;
        down.IsEnabled = index < count - 1;
        controls.Children.Add(up);
        controls.Children.Add(down);
        // Starts with an empty handler because the real one below anchors its flyout on this
        // button, which a lambda can't reference inside its own variable's initializer.
        var rename = Icon("\uE8AC", "overlay_web_folder_rename", (_, _) => { }, 30, 12);
        rename.Click += (_, _) =>
        {
            var box = new TextBox { Text = f.Title, MinWidth = 200 };
            var flyout = new Flyout { Content = box };
            box.KeyDown += (_, k) =>
            {
                // Only Enter commits. Escape or clicking away just closes the flyout with the
                // shelf untouched.
                if (k.Key != Windows.System.VirtualKey.Enter) return;
                var name = box.Text.Trim();
                flyout.Hide();
                // The flyout is already hidden here, so a blank or all-space name simply ends the
                // edit without renaming.
                if (name.Length == 0) return;
                MutateShelf(library =>
                {
                    var at = OverlayWebPrefs.IndexOf(library, id);
                    // If the folder was removed while the flyout was open, the rename is dropped.
                    if (at >= 0) library[at].Title = name;
                });
            };
            flyout.ShowAt(rename);
        };
        controls.Children.Add(rename);
        controls.Children.Add(Icon("\uE74D", "overlay_web_folder_remove", (_, _) =>
        {
            // Undoable, so the folder's bookmarks can come back after an accidental delete.
            var fId = f.Id ?? "";
            // Searches the live library for a folder with this id, so a bookmark that shares the
            // key is never taken for it.
            var at = OverlayWebPrefs.Library.FindIndex(e => e.IsFolder && e.Id == fId);
            if (at < 0) return;
            var removed = OverlayWebPrefs.Library[at];
            // Records whether the folder is also a shortcut, so undo restores it there only if it
            // was.
            var had = OverlayWebPrefs.IndexOf(OverlayWebPrefs.Shortcuts, fId) >= 0;
            MutateShelf(library => library.RemoveAt(at));
            if (had) MutateShortcuts(s => { var i = OverlayWebPrefs.IndexOf(s, fId); if (i >= 0) s.RemoveAt(i); });
            ShowUndoBar(LangExtension.Get("overlay_web_folder_removed", "Folder removed"), () =>
            {
                // Puts the folder back at its old index, or appends it when the library has shrunk
                // below that index since the removal.
                MutateShelf(library => { if (at >= OverlayWebPrefs.Library.Count) OverlayWebPrefs.Library.Add(removed); else OverlayWebPrefs.Library.Insert(at, removed); });
                if (had) MutateShortcuts(s => { if (at >= s.Count) s.Add(removed); else s.Insert(at, removed); });
            });
        }, 30, 12));
        Grid.SetColumn(controls, 2);
        row.Children.Add(controls);
        return row;
    }

    /// <summary>
    /// Builds the same three-column layout as FolderRow, but keys every action on the bookmark's
    /// address instead of an id.
    /// </summary>
    private FrameworkElement MarkRow(OverlayWebPrefs.Entry e, int index, int count)
    {
        var row = new Grid { ColumnSpacing = 8, MinHeight = 34 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(MarkIcon(e, 18));
        var title = new TextBlock
        {
            Text = e.Title.Length > 0 ? e.Title : e.Url, FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("SwFgBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The full address stays reachable as a tooltip when the title trims it or replaces it.
        ToolTipService.SetToolTip(title, e.Url);
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        var url = e.Url;
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        // Like folder rows, the bookmark is looked up by its address when clicked: the bar's list
        // popup numbers its rows with folders opened out, which is not the shelf's index.
        var up = Icon("\uE70E", "overlay_web_mark_up", (_, _) => MutateShelf(library =>
        {
            var at = OverlayWebPrefs.IndexOf(library, url);
            // A -1 (not found) or 0 (already first) leaves the order unchanged.
            if (at <= 0) return;
            (library[at], library[at - 1]) = (library[at - 1], library[at]);
        }), 30, 12);
        var down = Icon("\uE70D", "overlay_web_mark_down", (_, _) => MutateShelf(library =>
        {
            var at = OverlayWebPrefs.IndexOf(library, url);
            // Stops at -1 and at the last slot, so the swap stays inside the list.
            if (at < 0 || at >= library.Count - 1) return;
            (library[at], library[at + 1]) = (library[at + 1], library[at]);
        }), 30, 12);
        // These states reflect the row's position at build time; the clicked action checks the
        // current position again.
        up.IsEnabled = index > 0;
        down.IsEnabled = index < count - 1;
        controls.Children.Add(up);
        controls.Children.Add(down);
        controls.Children.Add(Icon("\uE74D", "overlay_web_mark_remove", (_, _) => MutateShelf(library =>
        {
            // Removing from the browse page drops the service shortcut too. Undoable.
            var i = OverlayWebPrefs.IndexOf(library, url);
            if (i < 0) return;
            var removed = library[i];
            // Remembers the shortcut position before anything is removed, so undo can restore the
            // bookmark at the same place in both lists.
            var at = OverlayWebPrefs.IndexOf(OverlayWebPrefs.Shortcuts, url);
            MutateShelf(l => l.RemoveAt(i));
            if (at >= 0) MutateShortcuts(s => { var j = OverlayWebPrefs.IndexOf(s, url); if (j >= 0) s.RemoveAt(j); });
            ShowUndoBar(LangExtension.Get("overlay_web_bookmark_removed", "Bookmark removed"), () =>
            {
                // Restores at the old index, clamped to the current length. For example, i = 3
                // with three entries left inserts at 3, which is the end.
                MutateShelf(l => { if (i > l.Count) l.Add(removed); else l.Insert(Math.Min(i, l.Count), removed); });
                // Shortcuts are restored only if the bookmark had one, clamped the same way to the
                // shortcut list's current length.
                if (at >= 0) MutateShortcuts(s => { if (at > s.Count) s.Add(removed); else s.Insert(Math.Min(at, s.Count), removed); });
            });
        }), 30, 12));
        Grid.SetColumn(controls, 2);
        row.Children.Add(controls);
        return row;
    }

    /// <summary>
    /// Returns a rounded card with a localized heading followed by the given rows in order.
    /// </summary>
    private static Border Section(string headKey, params UIElement[] rows)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = LangExtension.Get(headKey), FontSize = 14, FontFamily = Res("SwFontSemiBold") as FontFamily,
            Foreground = Brush("SwFgBrush")
        });
        foreach (var row in rows) stack.Children.Add(row);
        return new Border
        {
            Child = stack, Padding = new Thickness(16, 12, 16, 14), CornerRadius = new CornerRadius(10),
            Background = Brush("SwCardBrush"), BorderBrush = Brush("SwLineBrush"), BorderThickness = new Thickness(1)
        };
    }

    private static TextBlock Hint(string key) => new()
    {
        Text = LangExtension.Get(key), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwDimBrush")
    };

    /// <summary>
    /// changed receives the switch's new state on each toggle; the initial IsOn does not raise it.
    /// </summary>
    private static ToggleSwitch Switch(string key, bool on, Action<bool> changed)
    {
        var toggle = new ToggleSwitch { Header = LangExtension.Get(key), IsOn = on };
        toggle.Toggled += (_, _) => changed(toggle.IsOn);
        return toggle;
    }

    /// <summary>
    /// Hides the owning flyout before running the action, so any dialog or navigation it opens is
    /// not covered by the flyout.
    /// </summary>
    private static Button Act(string key, Flyout owner, Action act)
    {
        var b = new Button { Content = LangExtension.Get(key), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Style = Res("SwGhostButton") as Style };
        b.Click += (_, _) => { owner.Hide(); act(); };
        return b;
    }

    /// <summary>
    /// Clears the given data kinds on the profile of whatever core AnyCore finds; with no open view
    /// the click does nothing.
    /// </summary>
    private static Button Wipe(string key, CoreWebView2BrowsingDataKinds kinds, bool ours = true, bool noticeOnly = false)
    {
        var button = new Button
        { Content = LangExtension.Get(key), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Style = Res("SwGhostButton") as Style };
        button.Click += async (_, _) =>
        {
            try
            {
                var profile = AnyCore()?.Profile;
                if (profile == null) return;
                await profile.ClearBrowsingDataAsync(kinds);
                // Only kinds that touch site storage, cookies or cache storage also make
                // ProtectionSession forget its state for the profile, passing ours along. Any
                // failure is swallowed, so the click never throws.
                if ((kinds & (CoreWebView2BrowsingDataKinds.AllSite
                    | CoreWebView2BrowsingDataKinds.Cookies
                    | CoreWebView2BrowsingDataKinds.CacheStorage)) != 0)
                    await ProtectionSession.Forget(profile, ours);
            }
            catch { }
        };
        return button;
    }

    private void ToggleDownloads()
    {
        // Acts on the active tab only; with no active view or no core yet, nothing opens.
        var core = Active()?.View?.CoreWebView2;
        if (core == null) return;
        // The same button both opens and closes the engine's built-in download list.
        if (core.IsDefaultDownloadDialogOpen)
        {
            core.CloseDefaultDownloadDialog();
            return;
        }
        core.OpenDefaultDownloadDialog();
    }

    private FrameworkElement TaskbarSection()
    {
        var body = new StackPanel { Spacing = 8 };
        // The switch writes the preference directly on each toggle.
        body.Children.Add(Switch("overlay_web_taskbar_own", OverlayWebPrefs.OwnTaskbar,
            on => OverlayWebPrefs.OwnTaskbar = on));
        body.Children.Add(Hint("overlay_web_taskbar_hint"));
        var status = new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwMutedBrush")
        };
        var shortcut = new Button
        {
            Content = LangExtension.Get("overlay_web_taskbar_shortcut", "Create browser shortcuts (desktop and Start)"),
            Style = Res("SwGhostButton") as Style
        };
        AutomationProperties.SetAutomationId(shortcut, "WebTaskbarShortcut");
        shortcut.Click += (_, _) =>
        {
            // The outcome is written to the status line under the button, replacing any earlier
            // message.
            var made = OverlayWebTaskbarPin.CreateShortcuts();
            status.Text = made
                ? LangExtension.Get("overlay_web_taskbar_shortcut_done", "Shortcuts created")
                : LangExtension.Get("overlay_web_taskbar_shortcut_failed", "Could not create shortcuts");
        };
        body.Children.Add(shortcut);
        body.Children.Add(status);
        return body;
    }

    /// <summary>
    /// Counts a download the engine keeps and uncounts it when it leaves the in-progress state.
    /// </summary>
    private void CountEngine(CoreWebView2DownloadOperation download)
    {
        _activeDownloads++;
        PaintDownloads();
        download.StateChanged += (op, _) =>
        {
            // Any later state (completed or interrupted) ends the count. Math.Max keeps the
            // counter from dropping below zero if more than one such change arrives, and the
            // repaint is queued on the control's dispatcher.
            if (op.State == CoreWebView2DownloadState.InProgress) return;
            _activeDownloads = Math.Max(0, _activeDownloads - 1);
            DispatcherQueue.TryEnqueue(PaintDownloads);
        };
    }

    // Plain http(s) downloads run through the fast path with the page's cookies; anything
    // else, or any failure, is left to the engine.
    private async Task FastOrEngine(CoreWebView2 core,
        CoreWebView2DownloadStartingEventArgs e, Deferral deferral)
    {
        try
        {
            // With fast downloads turned off, the engine handles the download as usual.
            if (!OverlayWebPrefs.FastDownload) return;
            var url = e.DownloadOperation.Uri;
            // An address whose fast transfer failed before is the engine's this time.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase) || _fastSkip.Remove(url)) return;
            var path = e.ResultFilePath;
            // -1 tells the fast downloader the size is unknown.
            long total = e.DownloadOperation.TotalBytesToReceive is { } size ? size : -1;
            // The page's cookies for this address are joined into one header value such as "a=1;
            // b=2", sent with the tab's user agent and current page.
            var cookies = await core.CookieManager.GetCookiesAsync(url);
            var request = new OverlayWebFastDownload.Request(url,
                string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value)), core.Settings.UserAgent, core.Source);
            // The engine's download is cancelled only after every await above has succeeded; an
            // exception before this point leaves the download with the engine.
            e.Cancel = true;
            // The transfer is not awaited, so the deferral completes right away and the event
            // returns.
            _ = RunFast(core, request, path, total);
        }
        catch { }
        finally
        {
            // The deferral is completed on every path, including the early returns, since the
            // engine waits for it before it continues.
            deferral.Complete();
        }
    }

    /// <summary>
    /// Counts the transfer as active for its whole run and uncounts it in finally, whatever the
    /// outcome.
    /// </summary>
    private async Task RunFast(CoreWebView2 core, OverlayWebFastDownload.Request request, string path, long total)
    {
        _activeDownloads++;
        PaintDownloads();
        try
        {
            // Progress reports are ignored and the transfer can't be cancelled from here.
            await OverlayWebFastDownload.DownloadAsync(request, path, total, _ => { }, CancellationToken.None);
        }
        catch
        {
            // A failed transfer goes back to the engine: the address is marked so that the
            // engine's next download-starting event keeps it, then the engine fetches it again.
            _fastSkip.Add(request.Url);
            // Navigating to the address raises the engine's download-starting event again, where
            // FastOrEngine finds the _fastSkip mark and leaves the download to the engine.
            try { core.Navigate(request.Url); } catch { }
        }
        finally
        {
            _activeDownloads = Math.Max(0, _activeDownloads - 1);
            DispatcherQueue.TryEnqueue(PaintDownloads);
        }
    }

    private void PaintDownloads()
    {
        var busy = _activeDownloads > 0;
        // The icon takes the accent brush and the on state while anything is downloading. With two
        // active, the tooltip reads the localized label followed by " (2)".
        SetGlyph(_downloads, "\uE896", busy ? Brush("SwAccBrush") : null);
        SetOn(_downloads, busy);
        var tip = LangExtension.Get("overlay_web_downloads") + (busy ? " (" + _activeDownloads + ")" : "");
        ToolTipService.SetToolTip(_downloads, tip);
    }

    private FrameworkElement DownloadFolderRow(Flyout owner = null)
    {
        // An empty preference falls back to the profile's default folder, or to Downloads under
        // the user profile when no core exists.
        var current = OverlayWebPrefs.DownloadFolder;
        if (current.Length == 0)
            current = AnyCore()?.Profile.DefaultDownloadFolderPath
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var path = new TextBlock
        {
            Text = current, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("SwDimBrush"), Margin = new Thickness(2, 0, 0, 4)
        };
        ToolTipService.SetToolTip(path, current);
        var choose = new Button { Content = LangExtension.Get("overlay_web_downloads_change"), Style = Res("SwGhostButton") as Style };
        choose.Click += async (_, _) =>
        {
            owner?.Hide();
            try
            {
                var picker = new FolderPicker();
                // The picker is a WinRT dialog that needs the owning window's handle, taken from
                // the app window hosting this row.
                var hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(path.XamlRoot.ContentIslandEnvironment.AppWindowId);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                // The picker needs at least one filter to open; "*" accepts everything.
                picker.FileTypeFilter.Add("*");
                var folder = await picker.PickSingleFolderAsync();
                // Cancelling the picker returns null and leaves the preference unchanged.
                if (folder == null) return;
                OverlayWebPrefs.DownloadFolder = folder.Path;
                // The engine saves its downloads to the profile's folder.
                if (AnyCore() is { } core) core.Profile.DefaultDownloadFolderPath = folder.Path;
                // current is captured by the open button's handler, so after a pick that button
                // opens the newly chosen folder.
                current = folder.Path;
                path.Text = current;
                ToolTipService.SetToolTip(path, current);
            }
            catch { }
        };
        var open = new Button { Content = LangExtension.Get("overlay_web_downloads_open"), Style = Res("SwGhostButton") as Style };
        open.Click += async (_, _) =>
        {
            owner?.Hide();
            try { await Windows.System.Launcher.LaunchFolderPathAsync(current); }
            catch { }
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(choose);
        row.Children.Add(open);
        return new StackPanel { Spacing = 2, Children = { path, row } };
    }

    /// <summary>
    /// Returns the first core it finds in a non-private open card's tabs, then in the views in
    /// Retiring, or null. Wipe, the download folder row and the picker all use it when no
    /// particular tab is needed.
    /// </summary>
    private static CoreWebView2 AnyCore()
    {
        foreach (var c in Open.Where(c => !c._private))
            foreach (var t in c._tabs)
                if (t.View?.CoreWebView2 is { } core) return core;
        foreach (var r in Retiring)
            if (r.CoreWebView2 is { } core) return core;
        return null;
    }

    private Button Link(OverlayWebPrefs.Entry e, Flyout owner = null)
    {
        // Site name over a host/path line, beside the icon.
        var blocks = new StackPanel();
        blocks.Children.Add(new TextBlock
        {
            Text = e.Title.Length > 0 ? e.Title : e.Url, FontSize = 12.5,
            TextWrapping = TextWrapping.NoWrap, TextAlignment = TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("SwFgBrush")
        });
        blocks.Children.Add(new TextBlock
        {
            Text = ShortUrl(e.Url), FontSize = 11, TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("SwDimBrush")
        });
        var content = new Grid { ColumnSpacing = 10 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(MarkIcon(e, 18));
        Grid.SetColumn(blocks, 1);
        content.Children.Add(blocks);
        // The button stretches so the title and address lines trim at the flyout's width instead
        // of widening it.
        var b = new Button { Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6), Style = NavStyle(), CornerRadius = new CornerRadius(8) };
        ToolTipService.SetToolTip(b, e.Url);
        // Screen readers get the same title-or-address text as the first line.
        AutomationProperties.SetName(b, e.Title.Length > 0 ? e.Title : e.Url);
        b.Click += (_, _) =>
        {
            // Hides the owning flyout before navigating, so the page is visible when it loads.
            owner?.Hide();
            Navigate(e.Url);
        };
        return b;
    }

    // "host/path" with the www. prefix and trailing slash trimmed, query and fragment dropped
    // and the path cut at 40 characters; falls back to the raw url when it isn't absolute.
    private static string ShortUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        var host = u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.Host[4..] : u.Host;
        var path = u.AbsolutePath.TrimEnd('/');
        return path.Length > 40 ? host + path[..40] + "…" : host + path;
    }
}
