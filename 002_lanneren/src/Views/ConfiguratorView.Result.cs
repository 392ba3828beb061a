using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using lanneren.Services.Config;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    #region Results

    private void BuildResult(ConfigResult r)
    {
        ResultPanel.Children.Clear();
        var v = r.View();
        bool ok = v != null && r.Phase == "done";
        if (!ok)
        {
            ResultPanel.Children.Add(FailCard(r));
            // A measured-but-broken run still has the per-option list to inspect
            // (which settings succeeded / failed). An unmeasured one (v == null:
            // crash) records no steps, so there is nothing to show.
            if (Configurator.Measured(v))
            {
                int attention = v.Rows.Count(x => x.State == 2 || x.State == 3);
                ResultPanel.Children.Add(new TextBlock
                {
                    Text = Tf("cfg_partial_note", attention, v.Rows.Count),
                    Style = (Style)Resources["CfgBody"],
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 4, 0, 0),
                });
                ResultPanel.Children.Add(StepsCard(v, true));
            }
            return;
        }

        var card = Card(hi: true);
        var stack = new StackPanel { Spacing = 10 };

        double avgPct = v.BeforeAvg > 0 && v.AfterAvg > 0 ? (v.AfterAvg - v.BeforeAvg) / v.BeforeAvg * 100 : 0;
        double lowPct = v.BeforeLow > 0 && v.AfterLow > 0 ? (v.AfterLow - v.BeforeLow) / v.BeforeLow * 100 : 0;
        // Did we see anything worth keeping? "What we found" leads with the size of the
        // win; nothing beat your current settings is also a good outcome, so lead with that
        // instead.
        bool improved = v.PlanWins || v.Picks.Count > 0;
        // Pro answers were asked but didn't all run.
        // Say so here too, so the user reads "LanneRen found all it could" as qualified.
        bool proLeft = ProSkipped(Classify(v, false)).Item1 > 0;
        // How many of the config's own settings got changed.
        var changes = Changes(v);
        int changed = changes.Count(c => c.Diff);

        // Header: which test this was, and when -- so a text screenshot says what it is.
        stack.Children.Add(new TextBlock
        {
            Text = (T("cfg_res_kicker") + "  ·  " + Configurator.ArenaName(r.Arena) + "  ·  " + r.AtUtc.ToLocalTime().ToString("g", Cul)).ToUpper(Cul),
            FontSize = 11,
            CharacterSpacing = 40,
            FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwAccBrush"),
        });
        stack.Children.Add(new TextBlock
        {
            Text = improved ? (changed == 0 ? T("cfg_res_title_same") : Tf(changed == 1 ? "cfg_res_title_one" : "cfg_res_title", changed))
                   : T(!ProNow() ? "cfg_res_title_free_none" : proLeft ? "cfg_out_none_partial" : "cfg_result_none"),
            FontFamily = Res<FontFamily>("SwFontBold"),
            FontSize = 22,
            Foreground = Res<Brush>("SwFgBrush"),
            TextWrapping = TextWrapping.Wrap,
        });

        // Config-shaped before/after tiles (+% up, -% down, bar widths on the FPS range).
        // These exist only to show a measured before and after.
        if (v.BeforeAvg > 0 && v.AfterAvg > 0)
        {
            // Plain verbs: "Average" and "1% low" are reviewer-style jargon; nobody
            // outside building FPS counters thinks in those terms.
            var grid = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 2, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(MetricTile(T("cfg_res_avg"), T("cfg_res_avg_d"), avgPct, v.BeforeAvg, v.AfterAvg, improved));
            var lowTile = MetricTile(T("cfg_res_low"), T("cfg_res_low_d"), lowPct, v.BeforeLow, v.AfterLow, improved);
            Grid.SetColumn(lowTile, 1);
            grid.Children.Add(lowTile);
            stack.Children.Add(grid);
            // Say how the tiles were actually judged, so a percentage can't be mistaken for the
            // same meaning every time.
            stack.Children.Add(new TextBlock
            {
                Text = T(!improved ? "cfg_res_how_none" : v.BeforeIsPro ? "cfg_res_how_pro" : "cfg_res_how"),
                Style = (Style)Resources["CfgCap"],
                TextWrapping = TextWrapping.Wrap,
            });
        }
        stack.Children.Add(BetaNote("cfg_beta_note_result", 0));

        // Actions. Apply is offered only when there is something to apply.
        bool hasPro = ProNow() && v.Picks.Any(p => ProSeekRunner.IsProGroup(p.Group));
        bool systemPicked = v.PlanWins || v.Picks.Any(p => p.Group == "svc" || p.Group == "sys");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 4, 0, 0) };
        var status = new TextBlock { Style = (Style)Resources["CfgCap"], Text = r.Applied.Length > 0 ? Tf("cfg_applied_at", r.Applied) : "" };
        if (hasPro || systemPicked)
        {
            var apply = new Button
            {
                Content = Tf("cfg_res_apply", changed),
                Style = Res<Style>("SwAccentButton"),
                MinHeight = 40,
                Padding = new Thickness(20, 0, 20, 0),
            };
            AutomationProperties.SetAutomationId(apply, "CfgApply");
            apply.Click += (_, _) => WaitApplyAsync(r, hasPro, apply, status);
            actions.Children.Add(apply);
            var discard = new Button { Content = T("cfg_discard"), Style = (Style)Resources["CfgSmallButton"] };
            discard.Click += (_, _) => HideResults();
            actions.Children.Add(discard);
        }
        {
            // Copy a diagnosable report: the settings that were tried, with measured
            // FPS, drop rate and frame times.
            var copy = new Button { Content = T("cfg_copy_report"), Style = (Style)Resources["CfgSmallButton"] };
            copy.Click += (_, _) =>
            {
                var rep = r.View() != null ? r.Report : null;
                // Nothing measured -> still put the raw steps on the clipboard, so a
                // failed run isn't a dead end for a bug report.
                string text = rep != null ? ConfigResultWriter.Text(r)
                    : r.View() == null ? r.ViewJson
                    : ConfigResultWriter.Text(r, r.View());
                try { if (!lanneren.Engine.Windows.OptimizeMessageWindow.TryCopyToClipboard(text)) throw new InvalidOperationException(); status.Text = T("cfg_copied_report"); }
                catch { status.Text = T("cfg_copy_failed"); }
            };
            actions.Children.Add(copy);
        }
        // Offer the next mode, so judging a result never ends the session.
        actions.Children.Add(NewTestButton());
        stack.Children.Add(actions);
        stack.Children.Add(status);
        if (!ProNow()) stack.Children.Add(HeroProStrip(improved));
        card.Child = stack;
        ResultPanel.Children.Add(card);

        // What changed, against your config -- the whole point of a config run.
        // Only when there's a change at all: an empty changes panel reads as
        // "verified clean", which it isn't.
        if (changes.Count > 0)
            ResultPanel.Children.Add(ChangesCard(changes));

        // What the test itself did, what the launch setup actually did, and what the
        // last Auto pass saw.
        var auto = Classify(v, false);
        ResultPanel.Children.Add(OutcomeCard(r, v, auto));

        // How each option / round went -- the work log, in order.
        ResultPanel.Children.Add(StepsCard(v, false));

        // The second step plus the "best settings" suggestions. Anchored to the result
        // so nobody has to scroll after a test to reach them.
        var two = r.View2();
        if (two != null)
            ResultPanel.Children.Add(SecondCard(r, two));
        else if (r.Answers?.SecondMode == "skip" && string.IsNullOrEmpty(r.Note2))
            ResultPanel.Children.Add(Banner(T("cfg_second_skipped"), ""));
        else if (r.Note2.Length > 0)
        {
            var c2 = Card();
            c2.Child = Head("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2", T("cfg_second_title"), r.Note2, 42);
            ResultPanel.Children.Add(c2);
        }
        if (r.Suggest.Count > 0)
        {
            var c3 = Card();
            var sp = new StackPanel { Spacing = 8 };
            sp.Children.Add(Head("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z", T("cfg_bg_suggest_title"), T(""), 42));
            var chips = Chips(r.Suggest, "SwWarnBrush");   // waiting on a call, not a failure
            chips.Margin = new Thickness(56, 0, 0, 0);
            sp.Children.Add(chips);
            c3.Child = sp;
            ResultPanel.Children.Add(c3);
        }
        // "Want the next level?" always closes a run, for Free and Pro alike; Free
        // also gets the Pro card under it.
        ResultPanel.Children.Add(MoreCard(r.Pro || ProNow()));
        if (!r.Pro && !ProNow() && !lanneren.Engine.Management.UserDataVault.GetSettingBool("ConfiguratorProDismissed", false)) ResultPanel.Children.Add(ProCard());
    }

    private static Border MetricTile(string name, string means, double pct, double before, double after, bool any)
    {
        var card = new Border
        {
            Background = Res<Brush>("SwRowBrush"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 14),
        };
        var col = new StackPanel { Spacing = 4 };
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labels = new StackPanel { Spacing = 0 };
        labels.Children.Add(new TextBlock { Text = name, FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwFgBrush") });
        labels.Children.Add(new TextBlock { Text = means, FontSize = 11, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap });
        top.Children.Add(labels);
        bool up = any && pct >= 0.05;
        var pctText = new TextBlock
        {
            Text = any ? Pct(pct) : "0%",
            FontSize = 26,
            FontFamily = Res<FontFamily>("SwFontBold"),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = Res<Brush>(up ? "SwAccBrush" : "SwMutedBrush"),
        };
        Grid.SetColumn(pctText, 1);
        top.Children.Add(pctText);
        col.Children.Add(top);

        double maxV = Math.Max(1, Math.Max(before, after));
        foreach (var (label, val, b) in new (string label, double val, string brush)[]
        {
            (T("cfg_res_before"), before, "SwDimBrush"),
            (T("cfg_res_after"), after, up ? "SwAccBrush" : "SwMutedBrush"),
        })
        {
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            line.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Res<Brush>("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center });
            var bar = new Grid { Height = 8, VerticalAlignment = VerticalAlignment.Center };
            bar.Children.Add(new Border { Background = Res<Brush>("SwCardBrush"), CornerRadius = new CornerRadius(4) });
            // Map the FPS VALUES onto the bar, not the count: the range runs from 70% of the
            // larger value up to the larger value, so identical values pin both bars to full
            // width and a real lift still reads visibly wider.
            double frac = Math.Clamp((val / maxV - 0.7) / 0.3, 0.04, 1);
            var fill = new Border { Background = Res<Brush>(b), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left };
            bar.SizeChanged += (_, e) => fill.Width = Math.Max(10, e.NewSize.Width * frac);
            bar.Children.Add(fill);
            Grid.SetColumn(bar, 1);
            line.Children.Add(bar);
            var num = new TextBlock
            {
                Text = val.ToString("0", Cul) + " FPS",
                FontSize = 11.5,
                FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>("SwMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(num, 2);
            line.Children.Add(num);
            col.Children.Add(line);
        }
        card.Child = col;
        return card;
    }
    #endregion
}
