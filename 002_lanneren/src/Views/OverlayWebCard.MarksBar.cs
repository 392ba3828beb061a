/*
 * Builds the browser card's secondary interface: the crash overlay for the active tab, the extra
 * WebView2 context-menu entries, and the bookmarks bar with folder chips, draggable bookmark chips
 * and their menus. Bookmark changes made here go to OverlayWebPrefs and are generally followed by
 * a rebuild, either RefreshAll across every open card or PaintBar on this one. Chips are recreated
 * on each repaint rather than patched in place. Page opening from the bar, menus and search goes
 * through Navigate, which acts on whatever Active() returns. Each chip keeps its address or folder
 * id in Tag, and a drag reads those tags back to save the new order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Services;
using Lang = lanneren.Core.LangExtension;

namespace lanneren.Views;

public sealed partial class OverlayWebCard : UserControl
{
    /// <summary>
    /// Rebuilds the overlay from scratch on every call, so it can be called repeatedly as crash
    /// state changes without stacking old panels.
    /// </summary>
    private void PaintCrash()
    {
        Tab? tab = Active();
        string? key = tab?.Crash;
        // With no crash key or no view, the overlay is hidden and its content dropped. Otherwise
        // the key selects both the headline and its "_hint" text, for example key + "_hint".
        if (key == null || tab!.View == null) { _crash.Visibility = Visibility.Collapsed; _crash.Child = null; return; }
        StackPanel panel = new() { Spacing = 10 };
        panel.Children.Add(new FontIcon { Glyph = "\uE783", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 30, Foreground = Brush("SwWarnBrush"), HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = Lang.Get(key), FontSize = 16, FontFamily = Res("SwFontSemiBold") as FontFamily,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Brush("SwFgBrush") });
        panel.Children.Add(new TextBlock { Text = Lang.Get(key + "_hint"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Foreground = Brush("SwMutedBrush") });
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        Button reload = new() { Content = Lang.Get("overlay_web_reload"), Style = Res("SwAccentButton") as Style };
        AutomationProperties.SetAutomationId(reload, "WebCrashReload");
        // The view and its core are re-read when the button is clicked. Any exception from Reload
        // is swallowed, so the overlay stays up if the reload cannot start.
        reload.Click += (_, _) => { try { tab.View?.CoreWebView2?.Reload(); } catch { } };
        // Only the hung state offers Wait. Wait just collapses the overlay and leaves the page
        // untouched.
        if (key == "overlay_web_crash_hung")
        {
            Button wait = new() { Content = Lang.Get("overlay_web_crash_wait", "Wait"), Style = Res("SwGhostButton") as Style };
            wait.Click += (_, _) => _crash.Visibility = Visibility.Collapsed;   // za hangiem może bardzo ciężka strona — da się poczekać
            actions.Children.Add(wait);
        }
        actions.Children.Add(reload);
        panel.Children.Add(actions);
        _crash.Child = panel;
        _crash.Visibility = Visibility.Visible;
    }


    /// <summary>
    /// Changes the WebView2 menu in place before it is shown. Each step adds entries only for its
    /// own target kind. Any exception is logged with CrashProbe.Line, and whatever was already
    /// added stays in the menu.
    /// </summary>
    private void OnContextMenu(Tab tab, CoreWebView2 core, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        try
        {
            CoreWebView2ContextMenuTarget target = e.ContextMenuTarget;
            IList<CoreWebView2ContextMenuItem> items = e.MenuItems;
            CoreWebView2Environment? env = core.Environment;
            // Creates a command item with no icon whose CustomItemSelected runs the given action.
            // The environment is taken from the core once, at the start.
            CoreWebView2ContextMenuItem MenuItem(string label, Action run)
            {
                CoreWebView2ContextMenuItem item = env!.CreateContextMenuItem(label, null, CoreWebView2ContextMenuItemKind.Command);
                item.CustomItemSelected += (_, _) => run();
                return item;
            }
            // Only links starting with "http" (any case) get the new-tab entry. WebView2's own
            // "openLinkInNewWindow" item is replaced at the same position. When that item is
            // absent, the entry goes to the top, at index 0.
            if (target.HasLinkUri && target.LinkUri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                string link = target.LinkUri;
                int index = 0;
                for (int i = 0; i < items.Count; i++)
                    if (items[i].Name == "openLinkInNewWindow") { items.RemoveAt(i); index = i; break; }
                items.Insert(index, MenuItem(Lang.Get("overlay_web_menu_link_tab", "Open link in new tab"),
                    () => OpenTab(link, true)));
            }
            if (target.HasSelection)
            {
                string? sel = target.SelectionText.Trim();
                // Whitespace-only selections and selections inside editable fields get no search
                // entry.
                if (sel is { Length: > 0 } && !target.IsEditable)
                {
                    // Only the label is shortened. A 40-character selection shows its first 32
                    // characters, right-trimmed, followed by "…". The search itself uses the full
                    // trimmed text.
                    string shown = sel.Length > 32 ? sel[..32].TrimEnd() + "…" : sel;
                    // If no engine id matches OverlayWebPrefs.Engine, First throws, and the outer
                    // catch logs the exception.
                    string engine = OverlayWebPrefs.Engines.First(x => x.id == OverlayWebPrefs.Engine).name;
                    // The entry goes right after the first Command item. When there is none,
                    // FirstOrDefault yields -1, and -1 + 1 puts the entry at index 0.
                    int anchor = Enumerable.Range(0, items.Count).FirstOrDefault(i => items[i].Kind == CoreWebView2ContextMenuItemKind.Command, -1);
                    items.Insert(anchor + 1, MenuItem(
                        string.Format(Lang.Get("overlay_web_menu_search", "Search {0} for \"{1}\""), engine, shown),
                        () =>
                        {
                            // A search opens an empty tab first. Navigate then targets Active(),
                            // and only when OpenTab reported an index of 0 or more.
                            int idx = OpenTab("", true);
                            if (idx >= 0) Navigate(OverlayWebPrefs.SearchUrl(sel));
                        }));
                }
            }
            // The bookmark toggle appears only for a bare main-frame page click, with no link,
            // selection or editable field, and only on http(s) pages. Its label depends on whether
            // the page is already marked.
            bool plainPage = target.Kind == CoreWebView2ContextMenuTargetKind.Page && target.IsRequestedForMainFrame
                && !target.HasLinkUri && !target.HasSelection && !target.IsEditable;
            if (plainPage && core.Source.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                bool star = OverlayWebPrefs.IsMarked(core.Source);
                items.Add(env!.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));
                items.Add(MenuItem(Lang.Get(star ? "overlay_web_menu_unmark" : "overlay_web_menu_mark", "Bookmark this page"), ToggleMark));
            }
        }
        catch (Exception ex) { CrashProbe.Line("OverlayWeb: menu kontekstowe: " + ex.Message); }
    }


    /// <summary>
    /// One button serves two roles. While IsLoading reports true it stops the load; otherwise it
    /// reloads. Nothing happens until the core exists.
    /// </summary>
    private void Reload()
    {
        WebView2? active = Active()?.View;
        if (active?.CoreWebView2 == null) return;
        if (IsLoading(active)) active.CoreWebView2.Stop();
        else active.Reload();
    }

    /// <summary>
    /// True only when the core exists and the view's Tag holds a boxed true. A null or non-bool Tag
    /// counts as not loading.
    /// </summary>
    private static bool IsLoading(WebView2 view)
        => view.CoreWebView2 != null && view.Tag is bool loading && loading;

    private void Navigate(string url)
    {
        Tab? tab = Active();
        // An empty address is ignored, so callers such as the search entry can pass a possibly
        // empty value without clearing the tab.
        if (tab == null || url.Length == 0) return;
        // When the settings panel is visible, Show(_active) runs first, before the new address is
        // applied.
        if (_settings.Visibility == Visibility.Visible) Show(_active);
        tab.Url = url;
        _address.Text = url;
        _start.Visibility = Visibility.Collapsed;
        // With a live core, the tab navigates directly and errors are swallowed. Without one,
        // EnsureView gets the tab, whose Url already holds the new address. The session is saved
        // in both cases.
        if (tab.View?.CoreWebView2 != null) { try { tab.View.CoreWebView2.Navigate(url); } catch { } }
        else EnsureView(tab);
        SaveSession();
        tab.View?.Focus(FocusState.Programmatic);
    }


    private void ToggleMark()
    {
        Tab? tab = Active();
        if (tab == null || tab.Url.Length == 0) return;
        string url = tab.Url;
        string title = tab.Title;
        // Only icons of up to 24,000 characters are stored with the bookmark. Longer or missing
        // icons are passed as null.
        string? icon = tab.Icon is { Length: <= 24_000 } ? tab.Icon : null;
        bool nowMarked = OverlayWebPrefs.ToggleMark(url, title, icon);
        RefreshAll();
        // The folder picker opens only when the toggle added a bookmark. Removing one just
        // repaints.
        if (nowMarked) StarFlyout(tab.Url);    // zapytaj w jakim folderze
    }

    private Tab NewTab()
    {
        string home = OverlayWebPrefs.Home;
        // The new tab starts at the resolved home address, or is empty when no home is set. The
        // index OpenTab returns is used directly into _tabs.
        return _tabs[OpenTab(home.Length > 0 ? OverlayWebPrefs.Resolve(home) : "", true, "live")];
    }

    private void StarFlyout(string url)
    {
        StackPanel panel = new() { Spacing = 10, Width = 300 };
        panel.Children.Add(new TextBlock { Text = Lang.Get("overlay_web_star_added", "Bookmark added"),
            FontSize = 14, FontFamily = Res("SwFontSemiBold") as FontFamily, Foreground = Brush("SwFgBrush") });
        ComboBox folder = new() { Header = Lang.Get("overlay_web_star_folder", "Folder"), HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(folder, "WebStarFolder");
        var folders = OverlayWebPrefs.FolderPaths();
        folder.Items.Add(Lang.Get("overlay_web_mark_to_bar", "Bookmarks bar"));
        foreach (var f in folders) { string label = f.title; folder.Items.Add(label); }
        // The selection is set before the handler is attached, so showing the picker does not move
        // the bookmark.
        folder.SelectedIndex = 0;
        folder.SelectionChanged += (_, _) =>
        {
            // Item 0 is the bar and folders follow in FolderPaths order. SelectedIndex 3 therefore
            // maps to folders[2], and any index below 1 maps to the bar ("").
            int idx = folder.SelectedIndex - 1;                 // 0: Pasek zakładek, potem foldery (uporządkowane)
            OverlayWebPrefs.MoveToFolder(url, idx < 0 ? "" : folders[idx].id);
            RefreshAll();                                       // chip od razu siedzi w wybranym miejscu
        };
        panel.Children.Add(folder);
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // The flyout is created before the Remove handler is wired so that the handler can close
        // it. Remove deletes the bookmark outright, whatever folder was chosen.
        Flyout flyout = new() { Content = panel, Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        Button remove = new() { Content = Lang.Get("overlay_web_mark_remove", "Remove"), Style = Res("SwGhostButton") as Style };
        remove.Click += (_, _) =>
        {
            OverlayWebPrefs.RemoveMark(url);
            RefreshAll();
            flyout.Hide();
        };
        Button done = new() { Content = Lang.Get("overlay_web_star_done", "Done"), Style = Res("SwAccentButton") as Style };
        AutomationProperties.SetAutomationId(done, "WebStarDone");
        done.Click += (_, _) => flyout.Hide();
        row.Children.Add(remove);
        row.Children.Add(done);
        panel.Children.Add(row);
        flyout.ShowAt(_star);
    }

    private static void RefreshAll()
    {
        // A snapshot of Open is iterated. Each card rebuilds its bar and navigation. The start
        // page is repainted only where it is currently visible.
        foreach (OverlayWebCard card in Open.ToList())
        {
            card.PaintBar();
            card.PaintNav();
            if (card._start.Visibility == Visibility.Visible) card.PaintStart();
        }
    }

    /// <summary>
    /// Clears and refills the bar in order: root entries first, then a synthetic Other folder if
    /// there are unfiled bookmarks, and a placeholder text only when both are empty.
    /// </summary>
    private void PaintBar()
    {
        _barRow.Visibility = OverlayWebPrefs.ShowBar(_overlay) ? Visibility.Visible : Visibility.Collapsed;
        _barPanel.Children.Clear();
        IReadOnlyList<OverlayWebPrefs.Entry> roots = OverlayWebPrefs.Marks();
        foreach (OverlayWebPrefs.Entry entry in roots)
            _barPanel.Children.Add(entry.IsFolder ? FolderChip(entry) : MarkChip(entry));
        List<OverlayWebPrefs.Entry> other = OverlayWebPrefs.Other();    // stare zakładki bez przypisanego folderu
        if (other.Count > 0)
            _barPanel.Children.Add(FolderChip(new OverlayWebPrefs.Entry
                { Title = Lang.Get("overlay_web_folder_other", "Other bookmarks"), Items = other }));
        if (roots.Count == 0 && other.Count == 0)
            _barPanel.Children.Add(new TextBlock { Text = Lang.Get("overlay_web_bar_empty"), FontSize = 12,
                Foreground = Brush("SwDimBrush"), Margin = new Thickness(8, 5, 0, 5) });
    }

    /// <summary>
    /// Recurses into subfolders. A subfolder that ends up with no items gets a disabled
    /// placeholder, so the menu never shows an empty submenu. Bookmarks fall back to their address
    /// when they have no title.
    /// </summary>
    private void FillFolderMenu(IList<MenuFlyoutItemBase> items, List<OverlayWebPrefs.Entry> nodes)
    {
        foreach (OverlayWebPrefs.Entry node in nodes)
        {
            if (node.IsFolder)
            {
                MenuFlyoutSubItem sub = new() { Text = node.Title, Icon = Glyph("\uE8B7") };
                FillFolderMenu(sub.Items, node.Items);
                if (sub.Items.Count == 0) sub.Items.Add(new MenuFlyoutItem { Text = Lang.Get("overlay_web_folder_empty", "(empty)"), IsEnabled = false });
                items.Add(sub);
            }
            else
            {
                string url = node.Url;
                MenuFlyoutItem item = new() { Text = node.Title.Length > 0 ? node.Title : node.Url };
                ToolTipService.SetToolTip(item, url);
                item.Click += (_, _) => Navigate(url);
                item.ContextFlyout = MarkMenu(url);
                items.Add(item);
            }
        }
    }

    /// <summary>Folder na pasku (prawy GPM): rozwija swoją listę.</summary>
    private Button FolderChip(OverlayWebPrefs.Entry folder)
    {
        StackPanel inner = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        inner.Children.Add(new FontIcon { Glyph = "\uE8B7", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14, Foreground = Brush("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(new TextBlock { Text = folder.Title, FontSize = 12, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
        Button button = new()
        {
            Content = inner,
            Style = Res("SwGhostButton") as Style,
            Padding = new Thickness(8, 4, 10, 4),
            MinHeight = 28,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        AutomationProperties.SetName(button, folder.Title);
        // The folder id in Tag is what the chip contributes to the order saved after a drag.
        button.Tag = folder.Id;
        MenuFlyout flyout = new() { MenuFlyoutPresenterStyle = Res("SwFlyoutPresenter") as Style, ShouldConstrainToRootBounds = false };
        List<OverlayWebPrefs.Entry> items = folder.Items;
        // The menu is rebuilt on each click from the item list captured when the chip was created,
        // so it reflects the prefs as of the last repaint.
        button.Click += (_, _) =>
        {
            flyout.Items.Clear();
            if (items.Count == 0) flyout.Items.Add(new MenuFlyoutItem { Text = Lang.Get("overlay_web_folder_empty", "(empty)"), IsEnabled = false });
            else FillFolderMenu(flyout.Items, items);
            flyout.ShowAt(button, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        };
        string? id = folder.Id;
        if (id != null)   // zmiana nazwy/usunięcie to tylko dla folderów prawdziwych; "Inne zakładki" (id == null) nie ruszamy
        {
            MenuFlyout ctx = new() { MenuFlyoutPresenterStyle = Res("SwFlyoutPresenter") as Style };
            ctx.Items.Add(Item("overlay_web_folder_rename", "\uE8AC", true, () => AskName(button, "overlay_web_folder_label", folder.Title,
                name => { OverlayWebPrefs.RenameFolder(id, name); RefreshAll(); })));
            ctx.Items.Add(Item("overlay_web_folder_remove", "\uE74D", true, () => { OverlayWebPrefs.RemoveFolder(id); RefreshAll(); }));
            button.ContextFlyout = ctx;
        }
        return button;
    }

    /// <summary>Flyout z polem tekstu (na prawy GPM: nazwa folderu). <paramref name="done"/> — po Enter/OK, pustej nazwie nie robi nic.</summary>
    private void AskName(FrameworkElement anchor, string titleKey, string initial, Action<string> done)
    {
        TextBox box = new() { Text = initial, MinWidth = 240 };
        AutomationProperties.SetAutomationId(box, "WebFolderName");
        Button ok = new() { Content = "OK", Style = Res("SwAccentButton") as Style };
        AutomationProperties.SetAutomationId(ok, "WebFolderNameOk");
        StackPanel panel = new() { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = Lang.Get(titleKey), FontSize = 13, Foreground = Brush("SwFgBrush") });
        panel.Children.Add(box);
        panel.Children.Add(ok);
        Flyout flyout = new() { Content = panel };
        void Finish()
        {
            string name = box.Text.Trim();
            flyout.Hide();
            if (name.Length > 0) done(name);
        }
        ok.Click += (_, _) => Finish();
        box.KeyDown += (_, e) => { if (e.Key == global::Windows.System.VirtualKey.Enter) { Finish(); e.Handled = true; } };
        flyout.Opened += (_, _) => box.Focus(FocusState.Programmatic);
        flyout.ShowAt(anchor);
    }


    /// <summary>
    /// Left-button press starts a capture. Dragging reorders chips live through MoveChip. Release
    /// either opens the page or saves the new order. The chip's context menu comes from MarkMenu.
    /// </summary>
    private Border MarkChip(OverlayWebPrefs.Entry e)
    {
        string url = e.Url;
        string title = e.Title.Length > 0 ? e.Title : e.Url;
        StackPanel inner = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        inner.Children.Add(MarkIcon(e, 16));
        inner.Children.Add(new TextBlock { Text = title, FontSize = 12, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
        Border chip = new() { Child = inner, Padding = new Thickness(8, 4, 10, 4), CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Colors.Transparent), MinHeight = 28 };
        chip.Tag = url;
        ToolTipService.SetToolTip(chip, title == url ? url : title + "\n" + url);
        AutomationProperties.SetName(chip, title);
        chip.PointerEntered += (_, _) => chip.Background = Brush("SwSurfaceDim");
        chip.PointerExited += (_, _) => chip.Background = new SolidColorBrush(Colors.Transparent);
        chip.ContextFlyout = MarkMenu(url);
        chip.ManipulationMode = ManipulationModes.TranslateX;   // przeciąganie w bok zmienia kolejność
        // These are per-chip state shared by the pointer handlers: the slot index and bar-relative
        // X at press time. They are compared on release.
        int pressedAt = -1; double pressedX = 0;
        // Only the left button captures the pointer. Without a capture, the move and release
        // handlers do nothing.
        chip.PointerPressed += (_, args) => { if (args.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) { pressedAt = _barPanel.Children.IndexOf(chip); pressedX = args.GetCurrentPoint(_barPanel).Position.X; chip.CapturePointer(args.Pointer); } };
        chip.PointerMoved += (_, args) => { if (chip.PointerCaptures?.Count > 0) MoveChip(chip, args.GetCurrentPoint(_barPanel).Position.X); };
        // Only a drag that held capture until release is persisted. The order is read from the
        // chips as MoveChip left them (each carries its address or folder id in Tag) before the
        // capture goes, then the bar is rebuilt. A chip released where it was pressed (same slot, the
        // pointer moved no more than 4 px) was clicked: it opens its page.
        chip.PointerReleased += (_, args) => { if (chip.PointerCaptures?.Count > 0) { var order = _barPanel.Children.OfType<FrameworkElement>().Select(c => c.Tag as string ?? "").Where(y => y.Length > 0).ToList(); bool moved = _barPanel.Children.IndexOf(chip) != pressedAt || Math.Abs(args.GetCurrentPoint(_barPanel).Position.X - pressedX) > 4; chip.ReleasePointerCaptures(); if (!moved) { Navigate(url); return; } OverlayWebPrefs.Restwithout(order); PaintBar(); } };
        // Any lost capture rebuilds the bar from the stored bookmarks, discarding chip positions
        // that were not saved.
        chip.PointerCaptureLost += (_, _) => PaintBar();        // anulowanie też oddaje porządek zachowany
        return chip;
    }

    /// <summary>
    /// The target slot is the number of other bar children whose horizontal midpoint lies left of
    /// x. For example, a chip at index 1 with the pointer past the midpoints of children 0, 2 and 3
    /// gets to = 3. The loop then shifts children 2 and 3 left one place each, leaving the chip at
    /// index 3. Every child counts, including folder chips and text.
    /// </summary>
    private void MoveChip(Border chip, double x)
    {
        var children = _barPanel.Children;
        int from = children.IndexOf(chip);
        int to = 0;
        foreach (UIElement child in children)
            if (!ReferenceEquals(child, chip) && child is FrameworkElement f
                && x > f.TransformToVisual(_barPanel).TransformPoint(default).X + f.ActualWidth / 2) to++;
        for (; from != to; from += to > from ? 1 : -1)
        {
            int step = to > from ? 1 : -1;
            UIElement moved = children[from + step];
            children.RemoveAt(from + step);
            children.Insert(from, moved);
        }
    }

    private MenuFlyout MarkMenu(string url)
    {
        MenuFlyout menu = new() { MenuFlyoutPresenterStyle = Res("SwFlyoutPresenter") as Style };
        // "Przenieś do" pod "Otwórz w nowej karcie"; opcje menu buduje się dopiero przy otwarciu.
        MenuFlyoutSubItem move = new() { Text = Lang.Get("overlay_web_mark_move", "Move to folder"), Icon = Glyph("\uE8DE") };
        // The Move submenu is rebuilt each time the menu opens, so it reflects the current
        // location and folder list. The folder the bookmark already sits in (its ParentId) is left
        // out.
        menu.Opening += (_, _) =>
        {
            move.Items.Clear();
            OverlayWebPrefs.Entry? at = OverlayWebPrefs.MarkEntry(url);
            string current = at?.Location ?? "";
            // The label of the bar entry depends on whether the bookmark's Location is empty.
            // Either way, the entry moves the bookmark to the bar ("") and repaints.
            move.Items.Add(Item(current.Length == 0 ? "overlay_web_mark_to_bar" : "overlay_web_mark_bar_root", "\uE734", true,
                () => { OverlayWebPrefs.MoveToFolder(url, ""); PaintBar(); }));
            move.Items.Add(Item("overlay_web_mark_new_folder", "\uE710", true,
                () => AskName(_barRow, "overlay_web_mark_folder_name", "", name => MoveMarkTo(url, OverlayWebPrefs.AddFolder(name)))));
            var folders = OverlayWebPrefs.FolderPaths();
            if (folders.Count > 0) move.Items.Add(new MenuFlyoutSeparator());
            foreach (var f in folders)
                if (f.id != at?.ParentId) move.Items.Add(Item(f.title, "\uE8B7", true, () => MoveMarkTo(url, f.id)));
        };
        menu.Items.Add(Item("overlay_web_mark_open_new", "\uE8A7", true, () => OpenTab(url, true)));
        menu.Items.Add(Item("overlay_web_mark_remove", "\uE74D", true, () => { OverlayWebPrefs.RemoveMark(url); PaintBar(); }));
        // Move is inserted at index 1, after the items above are added, giving the order: open in
        // new tab, move to folder, remove.
        menu.Items.Insert(1, move);
        return menu;
    }
}
