/*
 * Builds two settings lists for the overlay web card: the installed browser extensions with their
 * controls, and a memory breakdown of browser processes per tab. Both methods refill a StackPanel
 * passed in by the caller and show a hint when no browser core or environment is ready.
 * FillExtensions reads extensions from a WebView2 profile and merges them with entries saved in
 * OverlayWebPrefs. The _extFill counter lets it drop results from calls that a newer call has
 * superseded. FillMemory gets process infos from the environment, sums their memory off the UI
 * thread, charges each process to tabs of all open cards and reports what is left as shared.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Services;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;

namespace lanneren.Views;

public sealed partial class OverlayWebCard : UserControl
{
    // Lista rozszerzen przegladarki z przelacznikiem, opcjami, usuwaniem i uprawnieniami.
    private async Task FillExtensions(StackPanel list)
    {
        // Each call increments _extFill and keeps its own number, so the check after the await can
        // tell whether a later call started in the meantime.
        int fill = ++_extFill;
        list.Children.Clear();
        var core = AnyCore();
        if (core == null)
        {
            list.Children.Add(Hint("overlay_web_ext_need_page"));
            return;
        }

        IReadOnlyList<CoreWebView2BrowserExtension> exts;
        try
        {
            // Querying the profile can throw; in that case the exception message is shown as muted
            // text instead of rows.
            exts = await core.Profile.GetBrowserExtensionsAsync();
        }
        catch (Exception ex)
        {
            list.Children.Add(new TextBlock
            {
                Text = ex.Message,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("SwMutedBrush")
            });
            return;
        }

        // Nowsze wypelnianie juz ruszylo - ten wynik jest nieaktualny.
        if (fill != _extFill) return;

        // The list is cleared again because an older call that failed can add its error text after
        // this call's first clear, and that error path does not check the counter.
        list.Children.Clear();
        var known = OverlayWebPrefs.Extensions();
        // The same Listed filter drives the hint and the loop, so the "none" hint appears only
        // when no extension passes it.
        if (!exts.Any(x => Listed(x))) list.Children.Add(Hint("overlay_web_ext_none"));

        foreach (var ext in exts.Where(x => Listed(x)))
        {
            // The saved entry is matched by Id and may be null. The state text is then empty;
            // otherwise it is the saved version, or the localized "removing" text while removal is
            // pending.
            var entry = known.FirstOrDefault(e => e.Id == ext.Id);
            string state = entry?.Version ?? "";
            if (entry != null && entry.Removing) state = LangExtension.Get("overlay_web_ext_removing", null);

            var row = new Grid { ColumnSpacing = 8, MinHeight = 36 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The state follows the name after two spaces, e.g. name "Foo" with version "1.2"
            // gives "Foo  1.2"; an empty state leaves only the name.
            row.Children.Add(new TextBlock
            {
                Text = ext.Name + (state.Length > 0 ? "  " + state : ""),
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brush("SwFgBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var toggle = new ToggleSwitch { IsOn = ext.IsEnabled, OnContent = "", OffContent = "", MinWidth = 0 };
            AutomationProperties.SetName(toggle, ext.Name);
            toggle.Toggled += (_, _) => OnExtensionToggled(ext, toggle);
            actions.Children.Add(toggle);

            // The options button is added only when PageUrl returns a URL for this extension id.
            var optionsUrl = OverlayWebExtensions.PageUrl(ext.Id, true);
            if (optionsUrl != null)
            {
                var options = new Button
                {
                    Content = LangExtension.Get("overlay_web_ext_options", null),
                    Style = Res("SwGhostButton") as Style
                };
                options.Click += (_, _) => OpenExtensionPage(optionsUrl);
                actions.Children.Add(options);
            }

            var remove = new Button
            {
                Content = LangExtension.Get("overlay_web_ext_remove", null),
                Style = Res("SwGhostButton") as Style
            };
            string id = ext.Id;
            // Removal is disabled while the saved entry is marked Removing, so a second removal
            // cannot be started from this row.
            remove.IsEnabled = entry == null || !entry.Removing;
            remove.Click += (_, _) => RemoveExtension(id, remove, list);
            actions.Children.Add(remove);
            Grid.SetColumn(actions, 1);
            row.Children.Add(actions);

            var item = new StackPanel { Spacing = 4 };
            item.Children.Add(row);

            // The permission details are built up front and start collapsed; the Permissions
            // button switches them between visible and collapsed.
            var details = new Border
            {
                Visibility = Visibility.Collapsed,
                Padding = new Thickness(12, 4, 0, 6),
                Child = PermList(OverlayWebExtensions.PermissionsOf(id))
            };
            var perms = new Button
            {
                Content = LangExtension.Get("overlay_web_perm_details", "Permissions"),
                Style = Res("SwGhostButton") as Style
            };
            // The automation id uses the saved StoreId when an entry has one, otherwise the
            // extension id.
            AutomationProperties.SetAutomationId(perms, "WebExtPerms_" + (entry?.StoreId ?? id));
            perms.Click += (_, _) => details.Visibility = details.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // Inserting at index 1 places Permissions right after the toggle, giving the order
            // toggle, permissions, options (if any), remove.
            actions.Children.Insert(1, perms);
            item.Children.Add(details);
            list.Children.Add(item);
        }
    }

    // Zuzycie pamieci przegladarki: suma, kazda zakladka osobno i czesc wspoldzielona.
    private async Task FillMemory(StackPanel list)
    {
        // _env is a task, and Result is read only after it has completed successfully, so the call
        // does not block.
        if (_env == null || !_env.IsCompletedSuccessfully)
        {
            list.Children.Clear();
            list.Children.Add(Hint("overlay_web_ext_need_page"));
            return;
        }

        IReadOnlyList<CoreWebView2ProcessExtendedInfo> infos;
        try
        {
            infos = await _env.Result.GetProcessExtendedInfosAsync();
        }
        catch (Exception ex)
        {
            // On failure the error is only logged and the list keeps whatever it already showed.
            CrashProbe.Line("OverlayWeb: pamiec: " + ex.Message);
            return;
        }

        // ProcessMemory runs on the thread pool and yields memory per process id; its values
        // summed form the browser total.
        var memory = await Task.Run(() => ProcessMemory(infos));
        long total = memory.Values.Sum();
        // A process that serves several tabs is charged only to the first tab that claims it;
        // later tabs get nothing for it, so per-tab sums never count a process twice.
        var counted = new HashSet<int>();
        var rows = new List<(Tab, OverlayWebCard, long)>();
        foreach (var card in Open)
        {
            foreach (var tab in card._tabs)
            {
                var core = tab.View?.CoreWebView2;
                if (core == null)
                {
                    // Tabs with no core but a URL are listed with -1, which marks them as closed;
                    // tabs with an empty URL are skipped.
                    if (tab.Url.Length > 0) rows.Add((tab, card, -1L));
                }
                else
                {
                    long used = 0;
                    foreach (var info in infos.Where(i => Serves(i, core)))
                    {
                        if (counted.Add(info.ProcessInfo.ProcessId)) used += memory.GetValueOrDefault(info.ProcessInfo.ProcessId);
                    }
                    rows.Add((tab, card, used));
                }
            }
        }

        list.Children.Clear();
        // The limit is in megabytes, and shifting left by 20 converts it to bytes, e.g. 512
        // becomes 536870912. A total above that switches to the warning brush; 0 or less means no
        // limit.
        int limitMb = OverlayWebPrefs.MemoryLimitMb;
        var totalText = new TextBlock
        {
            Text = string.Format(LangExtension.Get("overlay_web_perf_total", "Browser in total: {0} ({1} processes)"), Mb(total), infos.Count)
                   + (limitMb > 0 ? " / " + Mb((long)limitMb << 20) : ""),
            FontSize = 12.5,
            Foreground = Brush(limitMb > 0 && total > ((long)limitMb << 20) ? "SwWarnBrush" : "SwFgBrush")
        };
        AutomationProperties.SetAutomationId(totalText, "WebPerfTotal");
        list.Children.Add(totalText);

        // Rows are ordered by bytes, largest first, so closed tabs with -1 come last.
        foreach (var (tab, card, used) in rows.OrderByDescending(r => r.Item3))
        {
            var row = new Grid { ColumnSpacing = 8, MinHeight = 30 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string site = Origin(tab.Url);
            var keep = new CheckBox
            {
                Content = LangExtension.Get("overlay_web_perf_keep", "Keep"),
                IsChecked = OverlayWebPrefs.IsNoSleepSite(site),
                MinWidth = 0,
                IsEnabled = site.Length > 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            keep.Click += (_, _) => KeepSite(site, keep.IsChecked == true);
            Grid.SetColumn(keep, 3);
            row.Children.Add(keep);

            // Closed tabs show the closed text; sleeping tabs show their size plus "asleep"; all
            // others show only the size.
            string size = used < 0
                ? LangExtension.Get("overlay_web_perf_closed", "closed (0 MB)")
                : tab.Slept
                    ? Mb(used) + " · " + LangExtension.Get("overlay_web_perf_asleep", "asleep")
                    : Mb(used);
            row.Children.Add(new TextBlock
            {
                Text = tab.Title.Length > 0 ? tab.Title : tab.Url,
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brush(tab.Slept || used < 0 ? "SwMutedBrush" : "SwFgBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var sizeText = new TextBlock
            {
                Text = size,
                FontSize = 12,
                Foreground = Brush("SwMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(sizeText, 1);
            row.Children.Add(sizeText);

            // A Sleep button is offered only for live, awake tabs that their card does not
            // currently show and that still have a core.
            if (used >= 0 && !tab.Slept && !card.Visible(tab))
            {
                var core = tab.View?.CoreWebView2;
                if (core != null)
                {
                    var sleep = new Button
                    {
                        Content = LangExtension.Get("overlay_web_perf_sleep", "Sleep"),
                        Style = Res("SwGhostButton") as Style,
                        Padding = new Thickness(10, 2, 10, 2)
                    };
                    sleep.Click += (_, _) => SleepTab(card, tab, core, list);
                    Grid.SetColumn(sleep, 2);
                    row.Children.Add(sleep);
                }
            }
            list.Children.Add(row);
        }

        // Only positive amounts are summed. The rest of the total is shown as shared and clamped
        // at zero, e.g. total 900 MB with 600 MB in tabs gives 300 MB.
        long inTabs = rows.Where(r => r.Item3 > 0).Sum(r => r.Item3);
        list.Children.Add(new TextBlock
        {
            Text = string.Format(LangExtension.Get("overlay_web_perf_shared", "Engine, graphics and extensions (shared): {0}"), Mb(Math.Max(0L, total - inTabs))),
            FontSize = 12,
            Foreground = Brush("SwMutedBrush")
        });
    }
}
