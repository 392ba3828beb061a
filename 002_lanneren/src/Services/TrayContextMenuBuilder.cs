/*
 * Fills a tray context-menu StackPanel with rows, in this order: configured tray items, pinned
 * cockpit actions, up to three recently launched games, and fixed rows for showing the app,
 * friends, optimization, features and exit. Build is the entry point and rebuilds the whole panel
 * on each call. Hover callbacks on rows open child or side menus through the window's
 * OpenChildMenu, anchored at the row's right edge, and lambdas fill those menus by calling back
 * into the same row builders. Rows with a power menu share a TrayRowColorSink with their side
 * menu, so toggling there repaints the parent row's indicator. Recent games are read from two
 * vault files and deduplicated against configured shortcuts by a filename-based key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Models;
using lanneren.Properties.Langs;

namespace lanneren.Services;

public static class TrayContextMenuBuilder
{
    /// <summary>
    /// Caps the list LoadTrayGames returns. AddGame stops accepting candidates once it is reached,
    /// so the newest lines of lastrungamesnew.txt win over ManualRun.txt entries.
    /// </summary>
    private const int RecentLaunchLimit = 3;

    public static void Build(StackPanel panel, MainWindow host, TrayContextMenuWindow window)
    {
        // Clearing first lets Build run again on the same panel without stacking a second copy of
        // every row.
        panel.Children.Clear();

        var app = host.AppInstance;
        // With no app instance the panel is left empty, because the clear above has already run.
        if (app is null)
            return;

        // The same list is handed to LoadTrayGames below, so a recent game that is already
        // configured as a shortcut is not listed twice.
        var items = TrayConfigManager.Load();

        foreach (var item in items)
        {
            // AddConfigItem only handles groups and shortcuts, so delays would add nothing anyway;
            // skipping them here keeps that explicit.
            if (item is TrayDelay)
                continue;

            AddConfigItem(panel, host, window, item);
        }

        var pro = app.HasProCatalogAccess();
        // clear_ram is filtered out because the Optimization section adds its own RAM-clean row
        // with a power menu for pro users.
        var cockpit = CockpitTrayPinManager
            .GetPinnedActions(pro)
            .Where(a => a.Id != "clear_ram")
            .ToList();
        if (cockpit.Count > 0)
        {
            // SubMenu mode collapses all pinned actions into one hoverable row. Any other mode
            // lists them inline under a section header.
            if (CockpitTrayPinManager.DisplayMode == CockpitTrayDisplayMode.SubMenu)
            {
                panel.Children.Add(CreateCockpitSubMenuRow(host, window, cockpit));
            }
            else
            {
                panel.Children.Add(TrayContextMenuRowFactory.CreateSectionHeader(lang.TraySectionCockpit));
                foreach (var action in cockpit)
                    panel.Children.Add(CreateCockpitRow(host, action, window));
            }
        }

        var recent = LoadTrayGames(items);
        if (recent.Count > 0)
        {
            panel.Children.Add(TrayContextMenuRowFactory.CreateSectionHeader(RecentSectionTitle()));
            foreach (var (id, name, command, imgPath) in recent)
                panel.Children.Add(CreateGameRow(host, id, name, command, imgPath, window));
        }

        panel.Children.Add(TrayContextMenuRowFactory.CreateSectionHeader(lang.TraySectionMenu));
        panel.Children.Add(CreateShowRow(host, window));

        // The friends row appears only for a logged-in user, and its incoming count is read once
        // per Build.
        if (app.IsLoggedIn)
            panel.Children.Add(CreateFriendsRow(window));

        panel.Children.Add(TrayContextMenuRowFactory.CreateSectionHeader(LangExtension.Get("tray_section_optimize", "Optymalizacja")));
        panel.Children.Add(CreateOptimizeBasicRow(host, window));
        // The pro optimize and RAM-clean rows both depend on the same catalog-access check taken
        // once above.
        if (pro)
            panel.Children.Add(CreateOptimizeProRow(host, window));
        if (pro)
            panel.Children.Add(CreateRamCleanRow(host, window));

        panel.Children.Add(TrayContextMenuRowFactory.CreateSectionHeader(LangExtension.Get("tray_section_features", "Funkcje")));
        panel.Children.Add(CreateOverlayRow(host, window));
        // The browser row follows the web overlay module preference, so turning that module off
        // removes the row on the next Build.
        if (OverlayModulePrefs.Web)
            panel.Children.Add(CreateBrowserRow(host, window));
        panel.Children.Add(CreateMobileServerRow(host, window));
        panel.Children.Add(CreateMiniStatusRow(host, app, window));
        panel.Children.Add(TrayContextMenuRowFactory.CreateSeparator());
        panel.Children.Add(CreateExitRow(host, window));
    }

    /// <summary>
    /// Turns one configured item into a row. A group becomes either a hoverable submenu row or a
    /// clickable row that runs all its children, and a shortcut becomes a launch row with badges.
    /// Any other item type adds nothing. Every produced row opens an actions side menu on slider
    /// hover.
    /// </summary>
    private static void AddConfigItem(StackPanel panel, MainWindow host, TrayContextMenuWindow window, ITrayItem item)
    {
        if (item is TrayGroup group)
        {
            // A SubMenu group with no children falls through to the plain group row, so hovering
            // never opens an empty child menu.
            if (group.MenuBehavior == TrayGroupMenuBehavior.SubMenu && group.Children.Count > 0)
            {
                var subIcon = TrayMenuUiHelper.IconForMenu(group.EffectiveIconPath, GroupFallback(group));
                // onHover opens the group's children as a child menu, while onSliderHover opens
                // the run/remove/add actions menu instead.
                panel.Children.Add(TrayContextMenuRowFactory.CreateMenuRow(
                    group.Name,
                    subIcon,
                    TrayContextMenuRowFactory.DefaultTextColor(),
                    TrayMenuRowKind.SubMenu,
                    onHover: row => OpenGroupChildren(window, host, row, group),
                    onSliderHover: row => OpenGroupMenu(window, host, row, group),
                    itemId: group.Id));
            }
            else
            {
                var icon = TrayMenuUiHelper.IconForMenu(group.EffectiveIconPath, GroupFallback(group));
                // Clicking runs every child of the group. Entering the row closes any child menu
                // left open by another row.
                panel.Children.Add(TrayContextMenuRowFactory.CreateMenuRow(
                    group.Name,
                    icon,
                    TrayContextMenuRowFactory.DefaultTextColor(),
                    TrayMenuRowKind.Group,
                    onClick: async () => await TrayLaunchService.RunGroupChildrenAsync(group, null).ConfigureAwait(true),
                    onMouseEnter: window.CloseChildren,
                    onSliderHover: row => OpenGroupMenu(window, host, row, group),
                    itemId: group.Id));
            }

            return;
        }

        if (item is TrayShortcut shortcut)
        {
            var icon = TrayMenuUiHelper.IconForMenu(shortcut.EffectiveIconPath, "menu-icons/tray_shortcut_default.png");
            panel.Children.Add(TrayContextMenuRowFactory.CreateMenuRow(
                shortcut.Name,
                icon,
                TrayContextMenuRowFactory.DefaultTextColor(),
                TrayMenuRowKind.Item,
                onClick: async () => await TrayLaunchService.LaunchShortcutAsync(shortcut).ConfigureAwait(true),
                badges: TrayContextMenuRowFactory.BuildBadges(shortcut),
                onMouseEnter: window.CloseChildren,
                onSliderHover: row => OpenShortcutMenu(window, row, shortcut),
                itemId: shortcut.Id));
        }
    }

    /// <summary>
    /// The third argument is the distance between the row's right and left screen points, floored
    /// at 8. For example, a right edge at 420 and a left edge at 200 give 220. PopulateGroupSubMenu
    /// calls AddConfigItem again, so nested groups can open their own submenus.
    /// </summary>
    private static void OpenGroupChildren(TrayContextMenuWindow window, MainWindow host, Border row, TrayGroup group)
    {
        var anchor = window.GetRowScreenPoint(row, anchorRight: true);
        var itemLeft = window.GetRowScreenPoint(row, anchorRight: false);
        window.OpenChildMenu(
            (childPanel, childWindow) => PopulateGroupSubMenu(childPanel, host, childWindow, group),
            anchor,
            Math.Max(8, anchor.X - itemLeft.X),
            row);
    }

    /// <summary>
    /// The two Run entries differ only in the last argument of LaunchShortcutAsync: false launches
    /// normally and true runs as administrator.
    /// </summary>
    private static void OpenShortcutMenu(TrayContextMenuWindow window, Border row, TrayShortcut shortcut)
    {
        OpenSideMenu(window, row, (panel, _) =>
        {
            panel.Children.Add(MenuAction(MenuText("Uruchom", "Run"),
                async () => await TrayLaunchService.LaunchShortcutAsync(shortcut, null, false).ConfigureAwait(true)));
            panel.Children.Add(MenuAction(
                lang.tray_setting_run_as_admin,
                async () => await TrayLaunchService.LaunchShortcutAsync(shortcut, null, true).ConfigureAwait(true)));
            panel.Children.Add(TrayContextMenuRowFactory.CreateSeparator());
            panel.Children.Add(MenuAction(MenuText("Usuń z tray", "Remove from tray"), () =>
            {
                // Removal is by id, so it also works for a shortcut nested inside a group.
                TrayMenuConfigEdit.Remove(shortcut.Id);
                return Task.CompletedTask;
            }));
            panel.Children.Add(MenuAction(MenuText("Dodaj nowy skrót", "Add shortcut"), OpenConfiguratorAsync));
        });
    }

    private static void OpenGroupMenu(TrayContextMenuWindow window, MainWindow host, Border row, TrayGroup group)
    {
        OpenSideMenu(window, row, (panel, _) =>
        {
            panel.Children.Add(MenuAction(lang.tray_group_run_all,
                async () => await TrayLaunchService.RunGroupChildrenAsync(group, null).ConfigureAwait(true)));
            panel.Children.Add(TrayContextMenuRowFactory.CreateSeparator());
            panel.Children.Add(MenuAction(MenuText("Usuń z tray", "Remove from tray"), () =>
            {
                TrayMenuConfigEdit.Remove(group.Id);
                return Task.CompletedTask;
            }));
            panel.Children.Add(MenuAction(MenuText("Dodaj nowy skrót", "Add shortcut"), OpenConfiguratorAsync));
        });
    }

    /// <summary>
    /// Shared by all side menus so that they are anchored and sized the same way as group child
    /// menus (right edge, width at least 8).
    /// </summary>
    private static void OpenSideMenu(TrayContextMenuWindow window, Border row, Action<StackPanel, TrayContextMenuWindow> populate)
    {
        var anchor = window.GetRowScreenPoint(row, anchorRight: true);
        var itemLeft = window.GetRowScreenPoint(row, anchorRight: false);
        window.OpenChildMenu(populate, anchor, Math.Max(8, anchor.X - itemLeft.X), row);
    }

    /// <summary>
    /// Builds an iconless, badge-free Item row in the default color, used for the plain entries of
    /// side menus.
    /// </summary>
    private static Border MenuAction(string text, Func<Task> onClick)
        => TrayContextMenuRowFactory.CreateMenuRow(text, null, TrayContextMenuRowFactory.DefaultTextColor(), TrayMenuRowKind.Item, onClick);

    /// <summary>
    /// Adds a blank shortcut to the configuration first and then opens a fresh settings window. It
    /// returns a completed task so it fits MenuAction's Func&lt;Task&gt; slot.
    /// </summary>
    private static Task OpenConfiguratorAsync()
    {
        TrayMenuConfigEdit.AddBlankShortcut();
        new TraySettingsWindow().ActivatePainted();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Detects Polish by checking whether a localized string starts with a Polish word. A missing
    /// key yields the empty fallback and so English text.
    /// </summary>
    private static bool IsPolish
        => LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);

    private static string MenuText(string pl, string en)
        => IsPolish ? pl : en;

    /// <summary>
    /// Fills a group's child menu with its non-delay children. If the group has any children, a
    /// separator and a Run all row that launches the whole group follow them.
    /// </summary>
    private static void PopulateGroupSubMenu(StackPanel subPanel, MainWindow host, TrayContextMenuWindow window, TrayGroup group)
    {
        foreach (var child in group.Children)
        {
            if (child is TrayDelay)
                continue;

            AddConfigItem(subPanel, host, window, child);
        }

        // An empty group gets no Run all row, so the child menu stays empty rather than showing an
        // action with nothing to run.
        if (group.Children.Count == 0)
            return;

        subPanel.Children.Add(TrayContextMenuRowFactory.CreateSeparator());
        subPanel.Children.Add(TrayContextMenuRowFactory.CreateMenuRow(
            lang.tray_group_run_all,
            null,
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.Item,
            async () => await TrayLaunchService.RunGroupChildrenAsync(group, null).ConfigureAwait(true),
            onMouseEnter: window.CloseChildren));
    }

    /// <summary>
    /// Wraps a recent game in an unsaved TrayShortcut so that launching and the side menu reuse the
    /// shortcut launcher. When no image path exists, the command is used as the icon source, with
    /// dashboard.png as the fallback.
    /// </summary>
    private static Border CreateGameRow(
        MainWindow host, string id, string name, string command, string imgPath, TrayContextMenuWindow window)
    {
        var pseudo = new TrayShortcut { Name = name, Command = command, IconPath = imgPath };
        var icon = TrayMenuUiHelper.IconForMenu(
            string.IsNullOrWhiteSpace(imgPath) ? command : imgPath,
            "menu-icons/dashboard.png");

        return TrayContextMenuRowFactory.CreateMenuRow(
            name,
            icon,
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.Item,
            onClick: async () => await TrayLaunchService.LaunchShortcutAsync(pseudo).ConfigureAwait(true),
            onMouseEnter: window.CloseChildren,
            onSliderHover: row => OpenRecentMenu(window, row, pseudo));
    }

    /// <summary>
    /// Same Run and Run as admin entries as a configured shortcut, but in place of Remove it offers
    /// saving the game as a real shortcut.
    /// </summary>
    private static void OpenRecentMenu(TrayContextMenuWindow window, Border row, TrayShortcut shortcut)
    {
        OpenSideMenu(window, row, (panel, _) =>
        {
            panel.Children.Add(MenuAction(MenuText("Uruchom", "Run"),
                async () => await TrayLaunchService.LaunchShortcutAsync(shortcut, null, false).ConfigureAwait(true)));
            panel.Children.Add(MenuAction(
                lang.tray_setting_run_as_admin,
                async () => await TrayLaunchService.LaunchShortcutAsync(shortcut, null, true).ConfigureAwait(true)));
            panel.Children.Add(TrayContextMenuRowFactory.CreateSeparator());
            panel.Children.Add(MenuAction(MenuText("Dodaj jako skrót", "Add as shortcut"), () =>
            {
                // Command can be null on a TrayShortcut, so it is passed as an empty string.
                TrayMenuConfigEdit.AddFromRecent(shortcut.Name, shortcut.Command ?? "", shortcut.IconPath);
                return Task.CompletedTask;
            }));
        });
    }

    /// <summary>
    /// The child rows receive childWindow rather than the parent window, so entering one of them
    /// closes menus opened from that child menu.
    /// </summary>
    private static Border CreateCockpitSubMenuRow(
        MainWindow host,
        TrayContextMenuWindow window,
        List<CockpitTrayAction> pinned)
    {
        return TrayContextMenuRowFactory.CreateMenuRow(
            lang.TraySectionCockpit,
            TrayMenuUiHelper.CreateAppxIcon("menu-icons/mintray.png", 15),
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.SubMenu,
            onHover: row =>
            {
                var anchor = window.GetRowScreenPoint(row, anchorRight: true);
                var itemLeft = window.GetRowScreenPoint(row, anchorRight: false);
                window.OpenChildMenu(
                    (subPanel, childWindow) =>
                    {
                        foreach (var action in pinned)
                            subPanel.Children.Add(CreateCockpitRow(host, action, childWindow));
                    },
                    anchor,
                    Math.Max(8, anchor.X - itemLeft.X), row);
            });
    }

    /// <summary>
    /// window is optional. Without it the row gets no mouse-enter handler and does not close
    /// sibling child menus.
    /// </summary>
    private static Border CreateCockpitRow(MainWindow host, CockpitTrayAction action, TrayContextMenuWindow? window = null)
    {
        return TrayContextMenuRowFactory.CreateMenuRow(
            action.GetTitle(),
            TrayMenuUiHelper.TryCreateIcon(action.IconPath, 15),
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.Item,
            onClick: async () => await CockpitTrayActions.RunAsync(action.Id, null).ConfigureAwait(true),
            onMouseEnter: window is null ? null : window.CloseChildren);
    }

    /// <summary>
    /// Unlike the cockpit rows, this passes the host to the clear_ram action and closes the menu
    /// after the click.
    /// </summary>
    private static Border CreateRamCleanRow(MainWindow host, TrayContextMenuWindow window)
    {
        return TrayContextMenuRowFactory.CreateMenuRow(
            lang.ClearRam_Btn,
            TrayMenuUiHelper.CreateAppxIcon("new_ui/ramClean.png", 15),
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.Item,
            onClick: () => CockpitTrayActions.RunAsync("clear_ram", host),
            hasPowerMenu: true,
            closesMenuAfterClick: true,
            onMouseEnter: window.CloseChildren);
    }

    /// <summary>
    /// Brings the main window back from the tray and leaves every other menu behaviour to the row
    /// factory's defaults.
    /// </summary>
    private static Border CreateShowRow(MainWindow host, TrayContextMenuWindow window)
    {
        return TrayContextMenuRowFactory.CreateMenuRow(
            lang.Show,
            TrayMenuUiHelper.CreateAppxIcon("menu-icons/show32x32.png", 15),
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.Item,
            onClick: () =>
            {
                host.ShowFromTray();
                return Task.CompletedTask;
            },
            onMouseEnter: window.CloseChildren);
    }

    /// <summary>
    /// Adds a localized NEW badge whose tooltip comes from the web module hint string, with a
    /// Fluent/MDL2 font glyph as the icon.
    /// </summary>
    private static Border CreateBrowserRow(MainWindow host, TrayContextMenuWindow window)
    {
        var newBadge = new TrayMenuBadge(
            LangExtension.Get("nav_badge_new", "NEW"),
            LangExtension.Get("overlay_web_module_hint", null),
            Color.FromArgb(255, 200, 248, 226),
            Color.FromArgb(34, 61, 220, 151),
            Color.FromArgb(102, 61, 220, 151));

        return TrayContextMenuRowFactory.CreateMenuRow(
            LangExtension.Get("tray_browser", "Browser"),
            new FontIcon
            {
                Glyph = "\uE774",
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 15
            },
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.Item,
            onClick: () =>
            {
                WebBrowserWindow.ShowFromTray();
                return Task.CompletedTask;
            },
            badges: new[] { newBadge },
            onMouseEnter: window.CloseChildren);
    }

    /// <summary>
    /// Appends the pending request count to the label, so 3 incoming requests give "Znajomi (3)"
    /// with the fallback text. With no FriendsSync instance the count is 0 and no suffix is added.
    /// </summary>
    private static Border CreateFriendsRow(TrayContextMenuWindow window)
    {
        var incoming = FriendsSync.Current?.Incoming.Count ?? 0;
        var label = LangExtension.Get("tray_friends", "Znajomi");
        if (incoming > 0)
            label += $" ({incoming})";

        return TrayContextMenuRowFactory.CreateMenuRow(
            label,
            TrayMenuUiHelper.CreateAppxIcon("user.png", 15),
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.Item,
            onClick: () =>
            {
                FriendsListWindow.ShowOrFocus();
                return Task.CompletedTask;
            },
            onMouseEnter: window.CloseChildren);
    }

    /// <summary>
    /// The sink links this row to its power menu, whose toggle calls sink.Apply to recolor the row.
    /// The initial color and getIndicatorColor both read the same optimize flag, and the autostart
    /// choice is saved under optimizeautostart.
    /// </summary>
    private static Border CreateOptimizeBasicRow(MainWindow host, TrayContextMenuWindow window)
    {
        var sink = new TrayRowColorSink();
        return TrayContextMenuRowFactory.CreateMenuRow(
            lang.OptimizeBasic,
            TrayMenuUiHelper.CreateAppxIcon("menu-icons/rocket32x32.png", 15),
            TrayContextMenuRowFactory.OnOffColor(host.AppInstance?.optimize ?? false),
            TrayMenuRowKind.Item,
            onClick: () => host.RunTrayOptimizeBasicAsync(),
            hasPowerMenu: true,
            closesMenuAfterClick: true,
            getIndicatorColor: () => TrayContextMenuRowFactory.OnOffColor(host.AppInstance?.optimize ?? false),
            onMouseEnter: window.CloseChildren,
            onSliderHover: row => OpenPowerMenu(
                window,
                row,
                sink,
                () => host.AppInstance?.optimize ?? false,
                () => host.RunTrayOptimizeBasicAsync(),
                () => host.AppInstance?.AutostartOptimize ?? false,
                on => SetAutostart(host, "optimizeautostart", on, app => app.AutostartOptimize = on)),
            sink: sink);
    }

    /// <summary>
    /// Mirrors the basic optimize row, but reads optimizePro and saves autostart under
    /// optimizeproautostart.
    /// </summary>
    private static Border CreateOptimizeProRow(MainWindow host, TrayContextMenuWindow window)
    {
        var sink = new TrayRowColorSink();
        return TrayContextMenuRowFactory.CreateMenuRow(
            lang.OptimizePro,
            TrayMenuUiHelper.CreateAppxIcon("menu-icons/optimizepro32x32.png", 15),
            TrayContextMenuRowFactory.OnOffColor(host.AppInstance?.optimizePro ?? false),
            TrayMenuRowKind.Item,
            onClick: () => host.RunTrayOptimizeProAsync(),
            hasPowerMenu: true,
            closesMenuAfterClick: true,
            getIndicatorColor: () => TrayContextMenuRowFactory.OnOffColor(host.AppInstance?.optimizePro ?? false),
            onMouseEnter: window.CloseChildren,
            onSliderHover: row => OpenPowerMenu(
                window,
                row,
                sink,
                () => host.AppInstance?.optimizePro ?? false,
                () => host.RunTrayOptimizeProAsync(),
                () => host.AppInstance?.autostartoptimizepro ?? false,
                on => SetAutostart(host, "optimizeproautostart", on, app => app.autostartoptimizepro = on)),
            sink: sink);
    }

    /// <summary>
    /// No autostart getter or setter is passed, so the power menu shows only the toggle. A click
    /// leaves the menu open, so the indicator can show the new overlay state.
    /// </summary>
    private static Border CreateOverlayRow(MainWindow host, TrayContextMenuWindow window)
    {
        var sink = new TrayRowColorSink();
        return TrayContextMenuRowFactory.CreateMenuRow(
            LangExtension.Get("nav_overlay", "Overlay"),
            TrayMenuUiHelper.CreateAppxIcon("overlay/fps.png", 15),
            TrayContextMenuRowFactory.OnOffColor(host.AppInstance?.OverlayHudEnabled ?? false),
            TrayMenuRowKind.Item,
            onClick: () => host.ToggleOverlayFromTrayAsync(),
            hasPowerMenu: true,
            closesMenuAfterClick: false,
            getIndicatorColor: () => TrayContextMenuRowFactory.OnOffColor(host.AppInstance?.OverlayHudEnabled ?? false),
            onMouseEnter: window.CloseChildren,
            onSliderHover: row => OpenPowerMenu(
                window,
                row,
                sink,
                () => host.AppInstance?.OverlayHudEnabled ?? false,
                () => host.ToggleOverlayFromTrayAsync()),
            sink: sink);
    }

    /// <summary>
    /// Server state is asked from CheckServerStatus every time it is needed. A missing app or
    /// server counts as off, and autostart is saved under AutostartMobileServer.
    /// </summary>
    private static Border CreateMobileServerRow(MainWindow host, TrayContextMenuWindow window)
    {
        var sink = new TrayRowColorSink();
        return TrayContextMenuRowFactory.CreateMenuRow(
            lang.MobileBtnServer,
            TrayMenuUiHelper.CreateAppxIcon("menu-icons/mobileserwer32x32.png", 15),
            TrayContextMenuRowFactory.OnOffColor(host.AppInstance?._mobileServer?.CheckServerStatus() ?? false),
            TrayMenuRowKind.Item,
            onClick: () => host.ToggleMobileServerFromTrayAsync(),
            hasPowerMenu: true,
            closesMenuAfterClick: true,
            getIndicatorColor: () => TrayContextMenuRowFactory.OnOffColor(host.AppInstance?._mobileServer?.CheckServerStatus() ?? false),
            onMouseEnter: window.CloseChildren,
            onSliderHover: row => OpenPowerMenu(
                window,
                row,
                sink,
                () => host.AppInstance?._mobileServer?.CheckServerStatus() ?? false,
                () => host.ToggleMobileServerFromTrayAsync(),
                () => host.AppInstance?.AutostartMobileAppBool ?? false,
                on => SetAutostart(host, "AutostartMobileServer", on, app => app.AutostartMobileAppBool = on)),
            sink: sink);
    }

    /// <summary>
    /// Saves the setting under key, then mirrors it into the in-memory App property through assign.
    /// With no app instance nothing is saved.
    /// </summary>
    private static void SetAutostart(MainWindow host, string key, bool on, Action<App> assign)
    {
        var app = host.AppInstance;
        if (app is null)
            return;

        app.SettingUse(key, on);
        assign(app);
        // The pages' autostart switches and the cockpit repaint from the new value.
        app.NotifyAutostartUiChanged();
    }

    /// <summary>
    /// Opens a side menu with an on/off toggle and, when both autostart delegates are given, an
    /// autostart toggle. Render clears and rebuilds the panel after each click, so labels and
    /// colors always match the state read at that moment.
    /// </summary>
    private static void OpenPowerMenu(
        TrayContextMenuWindow window,
        Border row,
        TrayRowColorSink sink,
        Func<bool> isOn,
        Func<Task> toggle,
        Func<bool>? isAuto = null,
        Action<bool>? setAuto = null)
    {
        OpenSideMenu(window, row, (panel, _) => Render(panel));

        void Render(StackPanel panel)
        {
            panel.Children.Clear();

            // The state is read once per render, and it picks both the label (Turn off when on)
            // and the row color.
            var on = isOn();
            void Add(string text, Color color, Func<Task> onClick)
            {
                panel.Children.Add(TrayContextMenuRowFactory.CreateMenuRow(
                    text,
                    null,
                    color,
                    TrayMenuRowKind.Item,
                    onClick,
                    hasPowerMenu: true,
                    closesMenuAfterClick: false));
            }

            Add(on ? MenuText("Wyłącz", "Turn off") : MenuText("Włącz", "Turn on"),
                TrayContextMenuRowFactory.OnOffColor(on),
                async () =>
                {
                    // The state is read again after the toggle completes, so the parent row is
                    // recolored from the real result rather than the assumed opposite. Render then
                    // relabels this menu.
                    await toggle().ConfigureAwait(true);
                    sink.Apply?.Invoke(TrayContextMenuRowFactory.OnOffColor(isOn()));
                    Render(panel);
                });

            // Both delegates are needed: the overlay row passes neither, so its menu ends after
            // the first row.
            if (isAuto is null || setAuto is null)
                return;

            var auto = isAuto();
            Add(auto
                    ? MenuText("Autostart: włączony", "Autostart: on")
                    : MenuText("Autostart: wyłączony", "Autostart: off"),
                TrayContextMenuRowFactory.OnOffColor(auto),
                () =>
                {
                    // isAuto is read again instead of reusing auto, so the flip starts from the
                    // current stored value even if it changed after this render.
                    setAuto(!isAuto());
                    Render(panel);
                    return Task.CompletedTask;
                });
        }
    }

    /// <summary>
    /// Toggles whether the optimize progress popup is shown. The initial color and
    /// getIndicatorColor both read the same App flag.
    /// </summary>
    private static Border CreateMiniStatusRow(MainWindow host, App app, TrayContextMenuWindow window)
    {
        return TrayContextMenuRowFactory.CreateMenuRow(
            lang.TrayMiniStatusMenu,
            TrayMenuUiHelper.CreateAppxIcon("menu-icons/tray_toast_progress.png", 15),
            TrayContextMenuRowFactory.OnOffColor(app.TrayOptimizeProgressPopup),
            TrayMenuRowKind.Item,
            onClick: () =>
            {
                // Flipped and saved as the Settings switch does; the menu stays open so the
                // indicator shows the new value.
                app.TrayOptimizeProgressPopup = !app.TrayOptimizeProgressPopup;
                // The value is saved after it is flipped, so the stored setting matches the
                // in-memory flag.
                app.SettingUse("TrayOptimizeProgressPopup", app.TrayOptimizeProgressPopup);
                return Task.CompletedTask;
            },
            hasPowerMenu: true,
            closesMenuAfterClick: false,
            getIndicatorColor: () => TrayContextMenuRowFactory.OnOffColor(app.TrayOptimizeProgressPopup),
            onMouseEnter: window.CloseChildren);
    }

    /// <summary>
    /// Exit asks for confirmation, and a false answer keeps the app running.
    /// </summary>
    private static Border CreateExitRow(MainWindow host, TrayContextMenuWindow window)
    {
        return TrayContextMenuRowFactory.CreateMenuRow(
            lang.Exit,
            TrayMenuUiHelper.CreateAppxIcon("menu-icons/exit32x32.png", 15),
            TrayContextMenuRowFactory.DefaultTextColor(),
            TrayMenuRowKind.Item,
            onClick: async () =>
            {
                try
                {
                    if (await StartupDebugLog.ConfirmExitAndMaybeUploadAsync().ConfigureAwait(true))
                        host.RequestForceExit();
                }
                catch
                {
                    host.RequestForceExit();
                }
            },
            onMouseEnter: window.CloseChildren);
    }

    /// <summary>
    /// Hard-coded in both languages and chosen by the same IsPolish check as the side-menu texts.
    /// </summary>
    private static string RecentSectionTitle()
        => IsPolish ? "Ostatnio odpalone" : "Recently launched";

    /// <summary>
    /// Picks the fallback icon used when a group has no usable icon path of its own.
    /// </summary>
    private static string GroupFallback(TrayGroup group)
        => group.IsSubMenuGroup ? "menu-icons/tray_submenu_default.png" : "menu-icons/tray_group_default.png";

    /// <summary>
    /// Collects up to RecentLaunchLimit launchable games, newest first, that are not already
    /// configured tray shortcuts. It returns an empty list when the vault is not initialized.
    /// </summary>
    private static List<(string Id, string Name, string Command, string ImagePath)> LoadTrayGames(
        IEnumerable<ITrayItem> configured)
    {
        var games = new List<(string Id, string Name, string Command, string ImagePath)>();
        if (!TempDataVault.IsInitialized)
            return games;

        // Keys are compared case-insensitively, so "Foo" and "foo.EXE" count as the same launch.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        RememberConfigured(configured, taken);

        if (TempDataVault.EntryExists("lastrungamesnew.txt"))
        {
            var lines = TempDataVault.ReadLines("lastrungamesnew.txt");
            // Reversed so that the file's last lines are read first, which lets them take the
            // limited slots.
            Array.Reverse(lines);

            foreach (var line in lines)
            {
                // Four or more fields mean id|name|exe|command. For example,
                // "42|Game|C:\g.exe|C:\g.exe -x" gives exe C:\g.exe and command "C:\g.exe -x".
                // Three fields mean id|name|command with no exe, and lines with fewer fields are
                // skipped.
                var p = line.Split('|');
                if (p.Length < 3)
                    continue;

                var id = p[0].Trim();
                var name = p[1].Trim();
                var exe = p.Length >= 4 ? p[2].Trim() : "";
                // Fields from the fourth on are joined back together, so a command that itself
                // contains '|', such as a SHELL| command, survives the split.
                var command = p.Length >= 4 ? string.Join("|", p.Skip(3)).Trim() : p[2].Trim();
                AddGame(id, name, exe, command, "");
            }
        }

        if (TempDataVault.EntryExists("ManualRun.txt"))
        {
            foreach (var mline in TempDataVault.ReadLines("ManualRun.txt"))
            {
                var p = mline.Split('|');
                if (p.Length < 3)
                    continue;

                // ManualRun lines are appId|title|command. The appId becomes the image hint, and
                // the id is built from the title, so "My Game" gives "MANUAL_My_Game".
                var appId = p[0].Trim();
                var title = p[1].Trim();
                var command = string.Join("|", p.Skip(2)).Trim();
                AddGame("MANUAL_" + title.Replace(' ', '_'), title, "", command, appId);
            }
        }

        return games;

        // Recurses into groups, so shortcuts at any depth block matching recent entries by both
        // name and command.
        static void RememberConfigured(IEnumerable<ITrayItem> items, HashSet<string> set)
        {
            foreach (var item in items)
            {
                if (item is TrayGroup group)
                {
                    RememberConfigured(group.Children, set);
                    continue;
                }

                if (item is not TrayShortcut shortcut)
                    continue;

                RememberKey(set, shortcut.Name);
                RememberKey(set, shortcut.Command);
            }
        }

        // Checks run in order: the limit, then launchability, then duplicates. Only an accepted
        // game adds its name, exe and launch keys, so a later entry for the same game is dropped.
        void AddGame(string id, string name, string exe, string command, string imageHint)
        {
            if (games.Count >= RecentLaunchLimit)
                return;

            var launch = FirstLaunch(command, exe);
            if (!CanLaunch(launch))
                return;

            if (AlreadyShown(taken, name, exe, launch))
                return;

            // Without a resolved icon, the launch path itself is handed on as the icon source.
            var icon = ResolveRecentIcon(id, imageHint, launch, name) ?? launch;
            RememberKey(taken, name);
            RememberKey(taken, exe);
            RememberKey(taken, launch);
            games.Add((id, name, launch, icon));
        }
    }

    /// <summary>
    /// The full command is preferred over the bare exe. An empty string means neither can launch,
    /// and AddGame rejects it.
    /// </summary>
    private static string FirstLaunch(string command, string exe)
    {
        if (CanLaunch(command))
            return command;

        if (CanLaunch(exe))
            return exe;

        return "";
    }

    /// <summary>
    /// Tries icon sources from most to least specific: a per-id PNG in the data images folder, then
    /// the image hint (used directly when it is an image file, otherwise through its cached icon),
    /// then the launch path's cached icon, then a cached app icon matched by display name. It
    /// returns null when none exists.
    /// </summary>
    private static string? ResolveRecentIcon(
        string id,
        string imageHint,
        string launchPath,
        string displayName)
    {
        // MANUAL_ ids are built from titles, so they never have a per-id image and skip the
        // lookup.
        if (id.Length > 0 && !id.StartsWith("MANUAL_", StringComparison.Ordinal))
        {
            var byId = Path.Combine(AppPaths.Data, "images", id + ".png");
            if (File.Exists(byId))
                return byId;
        }

        // File.Exists is false for an empty hint, so recent-file entries, which pass "", go
        // straight to the launch-path step.
        if (File.Exists(imageHint))
        {
            var ext = Path.GetExtension(imageHint);
            if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".ico", StringComparison.OrdinalIgnoreCase))
                return imageHint;

            var hintCached = TrayShortcutIconHelper.TryGetCachedIconPath(imageHint);
            if (!string.IsNullOrWhiteSpace(hintCached))
                return hintCached;
        }

        // URLs and SHELL| commands have no file to take an icon from. Surrounding quotes are
        // stripped before the lookup.
        if (CanLaunch(launchPath)
            && !launchPath.Contains("://", StringComparison.Ordinal)
            && !launchPath.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase))
        {
            var fileIcon = TrayShortcutIconHelper.TryGetCachedIconPath(launchPath.Trim().Trim('"'));
            if (!string.IsNullOrWhiteSpace(fileIcon))
                return fileIcon;
        }

        var appIcon = TrayIconHelper.TryGetCachedAppIconPath(displayName);
        // The cached path is returned only if the file still exists on disk.
        return string.IsNullOrWhiteSpace(appIcon) || !File.Exists(appIcon) ? null : appIcon;
    }

    private static bool CanLaunch(string? command)
    {
        var u = (command ?? "").Trim().Trim('"');
        if (u.Length < 3)
            return false;

        if (u.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase))
            return true;

        if (u.Contains("://", StringComparison.Ordinal))
            return true;

        return u.Contains('\\') || u.Contains('/');
    }

    /// <summary>
    /// A candidate is shown already if any one of its name, exe or command reduces to a key already
    /// taken.
    /// </summary>
    private static bool AlreadyShown(HashSet<string> taken, string name, string exe, string command)
        => taken.Contains(LaunchKey(name))
           || taken.Contains(LaunchKey(exe))
           || taken.Contains(LaunchKey(command));

    /// <summary>
    /// Keys shorter than two characters are never stored, so an empty exe or a one-letter name
    /// cannot cause false duplicate matches.
    /// </summary>
    private static void RememberKey(HashSet<string> taken, string? value)
    {
        var key = LaunchKey(value);
        if (key.Length >= 2)
            taken.Add(key);
    }

    /// <summary>
    /// Reduces a value to a comparable key: it trims spaces and quotes, keeps only the file name,
    /// and drops a trailing .exe. For example, "\"C:\Games\Foo.EXE\"" becomes "Foo", which matches
    /// a shortcut named "Foo".
    /// </summary>
    private static string LaunchKey(string? value)
    {
        var u = (value ?? "").Trim().Trim('"');
        if (u.Length == 0)
            return "";

        // If GetFileName throws, the trimmed whole value is kept as the key.
        try
        {
            var leaf = Path.GetFileName(u);
            if (!string.IsNullOrEmpty(leaf))
                u = leaf;
        }
        catch
        {
        }

        // Removing the extension lets an executable path match a display name without ".exe".
        if (u.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            u = u[..^4];

        return u;
    }
}
