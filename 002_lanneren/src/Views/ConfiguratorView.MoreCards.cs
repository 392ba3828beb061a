/*
 * Builds two cards for the configurator view, each in a subscriber (`pro`) form and a free form.
 * Both cards read the `_diag` and, if present, `_bios` results, pass them through
 * `ConfigPrecheck`, and keep only tips at the `Missing` or `Wrong` level. Each kept tip is tagged
 * with whether it came from the BIOS check, and that tag picks the button label and the page it
 * opens. Navigation goes through `App.ResolveMainWindow()` and its `AppShell`, and nothing happens
 * when no window resolves. Free users get a purchase button instead, with a source tag that
 * differs per card.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using lanneren.Services;
using lanneren.Services.Config;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Views;

public sealed partial class ConfiguratorView
{
    // ─── "More to configure" — locked pro sections + PC tips ───

    Border MoreCard(bool pro)
    {
        // The outer card uses the highlighted style. Its column stacks the header, then the
        // optional tips box, then the 2x2 grid of section rows.
        var outer = Card(hi: true);
        var col = new StackPanel { Spacing = 12 };

        // The title takes the star column so its text wraps, and the unlock button sits in the
        // auto column at its natural size.
        var head = new Grid { ColumnSpacing = 16 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new StackPanel { Spacing = 3 };
        // The kicker line is upper-cased with the view's `Cul` culture, not the current thread
        // culture.
        title.Children.Add(new TextBlock { Text = T("cfg_more_kicker").ToUpper(Cul), FontSize = 11, CharacterSpacing = 40,
            FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwAccBrush") });
        title.Children.Add(new TextBlock { Text = T("cfg_more_title"), FontSize = 19, FontFamily = Res<FontFamily>("SwFontBold"),
            Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap });
        // The body text key depends on `pro`, so free users see a different description.
        title.Children.Add(new TextBlock { Text = T(pro ? "cfg_more_text" : "cfg_more_text_free"), Style = (Style)Resources["CfgBody"], TextWrapping = TextWrapping.Wrap });
        head.Children.Add(title);
        // Only free users get the unlock button, placed in header column 1.
        if (!pro)
        {
            var unlock = new Button { Content = T("cfg_more_unlock"), Style = Res<Style>("SwAccentButton"),
                MinHeight = 40, Padding = new Thickness(20, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center };
            // `Safe` runs the purchase call under the "MoreUnlock" label, and "configurator-more"
            // tells `OpenPurchase` which card it came from.
            unlock.Click += (_, _) => Safe(() => TrialUpsellService.OpenPurchase("configurator-more", false), "MoreUnlock");
            Grid.SetColumn(unlock, 1);
            head.Children.Add(unlock);
        }
        col.Children.Add(head);

        // PC tips — only for subscribers. Found issues, each with "Open it", which
        // jumps straight to where the fix lives (System / BIOS).
        if (pro && _diag != null)
        {
            // Each entry pairs a tip with `Bios`, which later picks the button label and whether
            // the click opens the BIOS or the System page.
            var found = new List<(PcTip Tip, bool Bios)>();
            try
            {
                // System tips are added before BIOS tips, so the rows list system issues first.
                found.AddRange(ConfigPrecheck.SystemTips(_diag).Where(t => t.Level is TipLevel.Missing or TipLevel.Wrong).Select(t => (t, false)));
                if (_bios != null)
                    found.AddRange(ConfigPrecheck.BiosTips(_bios).Where(t => t.Level is TipLevel.Missing or TipLevel.Wrong).Select(t => (t, true)));
            }
            catch (Exception) { }

            // Any exception from the precheck is swallowed. If `SystemTips` succeeded and
            // `BiosTips` threw, the system tips are still shown. With no tips, the warning box is
            // left out entirely.
            if (found.Count > 0)
            {
                var tipsBox = new Border { Background = Res<Brush>("SwWarnSoftBrush"), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 12) };
                var tipsCol = new StackPanel { Spacing = 8 };
                // The header shows the full count, but at most five rows follow. For example, 7
                // found tips give a header with 7 and 5 rows.
                tipsCol.Children.Add(new TextBlock { Text = Tf("cfg_more_found", found.Count), FontSize = 13,
                    FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwFgBrush") });
                foreach (var (tip, bios) in found.Take(5))
                {
                    var row = new Grid { ColumnSpacing = 10 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var text = new StackPanel { Spacing = 1 };
                    // `Current` is appended after a dot separator only when it is non-empty,
                    // otherwise only the title shows.
                    text.Children.Add(new TextBlock { Text = tip.Current.Length > 0 ? tip.Title + "  ·  " + tip.Current
                            : tip.Title, FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap });
                    // The explanation line is added only when `Why` has text.
                    if (tip.Why.Length > 0) text.Children.Add(new TextBlock { Text = tip.Why, FontSize = 12,
                        Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap });
                    row.Children.Add(text);
                    var open = new Button { Content = T(bios ? "cfg_extras_open_bios" : "cfg_more_open"),
                        Style = (Style)Resources["CfgSmallButton"], VerticalAlignment = VerticalAlignment.Top };
                    // If no main window resolves, the click does nothing. Otherwise `bios` picks
                    // the BIOS or System optimize page.
                    open.Click += (_, _) => Safe(() => { var w = App.ResolveMainWindow(); if (w == null) return;
                        if (bios) w.AppShell.NavigateToOptimizeBios(); else w.AppShell.NavigateToOptimizeSystem(); }, "MoreOpenTip");
                    Grid.SetColumn(open, 1);
                    row.Children.Add(open);
                    tipsCol.Children.Add(row);
                }
                tipsBox.Child = tipsCol;
                col.Children.Add(tipsBox);
            }
        }

        // The other sections live on their own page — one row each with an open button.
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Each entry holds SVG-style path data for the icon, a key used for both the text lookup
        // and the automation id, and the navigation to run.
        var items = new (string Icon, string Key, Action Go)[] {
            ("M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z", "system", () => { App.ResolveMainWindow()?.AppShell.NavigateToOptimizeSystem(); }),
            ("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20", "bios", () => { App.ResolveMainWindow()?.AppShell.NavigateToOptimizeBios(); }),
            ("M7,9 H17 A4,4 0 0 1 21,13 V14 A3,3 0 0 1 15.6,15.8 L14.5,14.5 H9.5 L8.4,15.8 A3,3 0 0 1 3,14 V13 A4,4 0 0 1 7,9 Z M8,11 V14 M6.5,12.5 H9.5 M15.5,12 H15.6 M17,13.5 H17.1", "games", () => { App.ResolveMainWindow()?.AppShell.NavigateToOptimizeGames(); }),
            ("M12,3.5 L14.6,9 L20.5,9.6 L16,13.6 L17.3,19.5 L12,16.4 L6.7,19.5 L8,13.6 L3.5,9.6 L9.4,9 Z", "pro", () => { App.ResolveMainWindow()?.AppShell.NavigateToOptimizePro(); }),
        };
        for (int i = 0; i < items.Length; i++)
        {
            var (iconPath, key, go) = items[i];
            var row = new Border { Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12) };
            var rg = new Grid { ColumnSpacing = 12 };
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Free users see a lock icon on a card brush in place of the section's own icon, and
            // subscribers see the section icon on the accent brush.
            var ibox = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(10),
                Background = Res<Brush>(pro ? "SwAccSoftBrush" : "SwCardBrush"),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Child = Icon(pro ? iconPath : "M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z", 17, pro ? "SwAccBrush" : "SwDimBrush", 1.8) } };
            rg.Children.Add(ibox);
            var rt = new StackPanel { Spacing = 2 };
            // Title and description come from `cfg_more_<key>` and `cfg_more_<key>_d`, e.g.
            // `cfg_more_bios` and `cfg_more_bios_d`.
            rt.Children.Add(new TextBlock { Text = T("cfg_more_" + key), FontSize = 13.5, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwFgBrush") });
            rt.Children.Add(new TextBlock { Text = T("cfg_more_" + key + "_d"), FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(rt, 1);
            rg.Children.Add(rt);
            // Only the label differs between modes. The click below runs the section's navigation
            // in both.
            var open = new Button { Content = T(pro ? "cfg_more_open" : "cfg_more_lock"), Style = (Style)Resources["CfgSmallButton"], VerticalAlignment = VerticalAlignment.Center };
            // The automation id is built from the key, e.g. `CfgMore_games`, so UI automation can
            // find each row's button.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(open, "CfgMore_" + key);
            // Unlike the other buttons here, this handler calls `go` directly without `Safe`.
            open.Click += (_, _) => go();
            Grid.SetColumn(open, 2);
            rg.Children.Add(open);
            row.Child = rg;
            // Index `i` fills the grid row by row: `i` divided by 2 gives the row and `i` mod 2
            // the column. For example, `i`=3 goes to row 1, column 1.
            Grid.SetRow(row, i / 2);
            Grid.SetColumn(row, i % 2);
            grid.Children.Add(row);
        }
        col.Children.Add(grid);
        outer.Child = col;
        return outer;
    }

    // ─── Extras — PC tips and comfort tweaks ───

    /// <summary>Free: the comfort list with an unlock button. Pro: the rig's problems first, each with "Open it", then the comfort list and a button to the Debloater.</summary>
    Border ExtrasCard(bool pro)
    {
        // A plain card, unlike `MoreCard`'s highlighted one.
        var card = Card();
        var col = new StackPanel { Spacing = 8 };
        col.Children.Add(Head("M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9,12 L11,14 L15,10",
            T("cfg_extras_title"), T(pro ? "cfg_extras_text" : "cfg_extras_text_free"), 42));

        // Tips are gathered and filtered exactly as in `MoreCard`, but every found tip is listed
        // here, with no five-row cap and no count header.
        if (pro && _diag != null)
        {
            // Real problems about the rig first — each with an Open-it that jumps to the fixing page.
            var tips = new List<(PcTip Tip, bool Bios)>();
            try
            {
                tips.AddRange(ConfigPrecheck.SystemTips(_diag)
                    .Where(t => t.Level is TipLevel.Missing or TipLevel.Wrong).Select(t => (t, false)));
                if (_bios != null)
                    tips.AddRange(ConfigPrecheck.BiosTips(_bios)
                        .Where(t => t.Level is TipLevel.Missing or TipLevel.Wrong).Select(t => (t, true)));
            }
            catch (Exception) { }
            // On an empty list or an exception in the precheck, the fix heading and rows are
            // skipped and the comfort list follows directly.
            if (tips.Count > 0)
            {
                // Every block below the header uses the same 56 left margin, so they line up in
                // one column.
                col.Children.Add(new TextBlock { Text = T("cfg_extras_fix"), FontSize = 12.5,
                    FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwFgBrush"),
                    Margin = new Thickness(56, 2, 0, 0) });
                var tipCol = new StackPanel { Spacing = 6, Margin = new Thickness(56, 0, 0, 0) };
                foreach (var (tip, bios) in tips)
                {
                    var row = new Grid { ColumnSpacing = 10 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var text = new StackPanel { Spacing = 1 };
                    text.Children.Add(new TextBlock { Text = tip.Current.Length > 0 ? tip.Title + "  ·  " + tip.Current : tip.Title,
                        FontSize = 12.5, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap });
                    if (tip.Why.Length > 0) text.Children.Add(new TextBlock { Text = tip.Why, FontSize = 12,
                        Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap });
                    row.Children.Add(text);
                    // System tips use `cfg_extras_open` here, not `MoreCard`'s `cfg_more_open`.
                    var open = new Button { Content = T(bios ? "cfg_extras_open_bios" : "cfg_extras_open"),
                        Style = (Style)Resources["CfgSmallButton"], VerticalAlignment = VerticalAlignment.Top };
                    // Same navigation rule as in `MoreCard`, logged under "ExtrasOpenTip".
                    open.Click += (_, _) => Safe(() => { var w = App.ResolveMainWindow(); if (w == null) return;
                        if (bios) w.AppShell.NavigateToOptimizeBios(); else w.AppShell.NavigateToOptimizeSystem(); }, "ExtrasOpenTip");
                    Grid.SetColumn(open, 1);
                    row.Children.Add(open);
                    tipCol.Children.Add(row);
                }
                col.Children.Add(tipCol);
            }
        }
        // The comfort list appears for both free and subscriber users.
        col.Children.Add(new TextBlock { Text = T("cfg_extras_comfort"), FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwFgBrush"), Margin = new Thickness(56, 6, 0, 0) });
        var cc = new StackPanel { Spacing = 4, Margin = new Thickness(56, 0, 0, 0) };
        // Five fixed text keys, each rendered as a check icon plus wrapped text. It is a static
        // list and reads no diagnostic state.
        foreach (string k in new[] { "cfg_extra_mouse", "cfg_extra_telemetry", "cfg_extra_explorer", "cfg_extra_windowed", "cfg_extra_network" })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(Icon("M5,12.5 L10,17 L19,7.5", 12, "SwAccBrush", 1.8));
            row.Children.Add(new TextBlock { Text = T(k), FontSize = 12.5, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap });
            cc.Children.Add(row);
        }
        col.Children.Add(cc);
        // The bottom button opens the Tools page for subscribers and the purchase flow for free
        // users.
        var go = new Button { Content = T(pro ? "cfg_extras_open" : "cfg_extras_unlock"),
            Style = (Style)Resources["CfgSmallButton"], Margin = new Thickness(56, 4, 0, 0) };
        // The null-window check comes before the branch, so when no window resolves even the free
        // purchase call is skipped.
        go.Click += (_, _) => Safe(() => { var w = App.ResolveMainWindow(); if (w == null) return;
            if (pro) w.AppShell.NavigateToTools(); else TrialUpsellService.OpenPurchase("configurator-extras", false); }, "ExtrasOpen");
        col.Children.Add(go);
        card.Child = col;
        return card;
    }
}
