using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using lanneren.Services.Config;
using Windows.System;

namespace lanneren.Views
{
    public sealed partial class ConfiguratorView : UserControl
    {
        // ---------------- Apply (only selected settings: a graded listing) ----------------
        FrameworkElement SettingRow(Q q, bool divider)
        {
            var grid = new Grid { ColumnSpacing = 14, Padding = new Thickness(16, 14, 16, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var badge = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(9),
                Background = Res<Brush>("SwRowBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Icon(q.Icon, 16, "SwFgBrush", 1.7)
            };
            grid.Children.Add(badge);

            var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock
            {
                Text = q.Title,
                FontFamily = Res<FontFamily>("SwFontSemiBold"),
                FontSize = 13.5,
                Foreground = Res<Brush>("SwFgBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrWhiteSpace(q.Hint))
                texts.Children.Add(new TextBlock
                {
                    Text = q.Hint,
                    FontSize = 12,
                    Foreground = Res<Brush>("SwMutedBrush"),
                    TextWrapping = TextWrapping.Wrap
                });
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            var trailing = Choices(q, false);
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);

            if (!divider) return grid;
            return new Border { BorderBrush = Res<Brush>("SwLineBrush"), BorderThickness = new Thickness(0, 1, 0, 0), Child = grid };
        }

        // ---------------- Run ----------------
        void BuildRun()
        {
            SeekView v = ProSeekRunner.Read();
            // The panel is rebuilt only when the runner's snapshot version changes. Outside the
            // run phase, the panel is rebuilt on every call so the phase note stays current.
            if (v.Version == _lastSeekVersion && RunPanel.Children.Count > 0 && Configurator.Phase == "run")
                return;

            _lastSeekVersion = v.Version;
            RunPanel.Children.Clear();

            var card = Card(hi: true);
            var stack = new StackPanel { Spacing = 12 };

            string arena = Configurator.ArenaName(Configurator.Arena);
            // During a run the step line names the current row when Index is in range. Otherwise
            // it falls back to the runner's note, for example before the first row or after the
            // last.
            string step = Configurator.Phase == "run"
                ? v.Index >= 0 && v.Index < v.Rows.Count
                    ? Tf("cfg_run_step", v.Index + 1, v.Rows.Count) + "  ·  " + v.Rows[v.Index].Title
                    : v.Note
                : Configurator.Note;
            stack.Children.Add(Head("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2",
                (arena.Length > 0 ? arena + "  ·  " : "") + T("cfg_run_title"), step, 52));

            // Outside the run phase the bar is indeterminate, because no progress fraction is
            // available.
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = Configurator.Phase == "run" ? v.Progress : 0,
                IsIndeterminate = Configurator.Phase != "run",
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Foreground = Res<Brush>("SwAccBrush"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            stack.Children.Add(bar);

            // Live fps is shown only once a positive value has arrived, so the view never shows "0
            // fps".
            if (v.Fps > 0 && Configurator.Phase == "run")
                stack.Children.Add(new TextBlock
                {
                    Text = Tf("cfg_run_live", v.Fps.ToString("0", Cul), v.Low.ToString("0", Cul)),
                    Style = (Style)Resources["CfgBody"],
                    FontFamily = Res<FontFamily>("SwFontSemiBold")
                });

            var stop = new Button
            {
                Content = T("cfg_stop"),
                Style = (Style)Resources["CfgSmallButton"],
                HorizontalAlignment = HorizontalAlignment.Left
            };
            AutomationProperties.SetAutomationId(stop, "CfgStop");
            stop.Click += (_, _) => Safe(Configurator.Stop, "Stop");
            stack.Children.Add(stop);

            stack.Children.Add(new TextBlock { Text = T("cfg_run_safe"), Style = (Style)Resources["CfgCap"] });
            card.Child = stack;
            RunPanel.Children.Add(card);

            // Steps appear live during the research pass, graded by what they actually measured.
            if (v.Rows.Count > 0 && Configurator.Phase == "run")
                RunPanel.Children.Add(StepsCard(v, live: true));
        }

        // ---------------- The outcome: classify what actually happened, and say why ----------------

        static bool IsProRow(SeekRow r) => r.Id == "pro" || ProSeekRunner.IsProGroup(r.Group);

        // A row that exists only to measure against. On a good run it keeps nothing.
        static bool IsReference(SeekRow r)
            => r.IsRef || (r.Group == "svc" && r.Id.EndsWith("-on", StringComparison.Ordinal));

        /// <summary>
        /// Lowercases only a word that looks capitalised, such as "Needs", so that it can sit
        /// inside a sentence. Acronyms like "GPU" stay as they are.
        /// </summary>
        static string LowerFirst(string s)
            => s.Length > 1 && char.IsUpper(s[0]) && char.IsLower(s[1]) ? char.ToLower(s[0], Cul) + s[1..] : s;

        // A machine reason ("X.X ms > Y.Y ms GATE") carries a period; a phrase must not.
        static string Phrase(string s) => s.Trim().TrimEnd('.').Trim();

        /// <summary>
        /// Gives the reason shown for a skipped row: the runner's own detail when there is one,
        /// otherwise a stock message that differs for Pro rows and the final row.
        /// </summary>
        static string SkipWhy(SeekRow r)
        {
            if (!string.IsNullOrWhiteSpace(r.Detail)) return Phrase(r.Detail);
            return T(IsProRow(r) || r.Id == "final" ? "cfg_out_skip_pro_old" : "cfg_out_skip_old");
        }

        // One place that decides what happened to a row, used both live and afterwards.
        static List<StepInfo> Classify(SeekView v, bool live)
        {
            // The first "base" row that reached Kept is the fallback reference. If there is none,
            // rows that RefRow cannot pair get no base, and their deltas stay at zero.
            SeekRow ref0 = v.Rows.FirstOrDefault(r => r.Id == "base" && r.State == SeekState.Kept);

            // Ordinal matching, because row ids are compared as exact keys. "plan" has no pick of
            // its own and joins the kept set only through PlanWins.
            HashSet<string> keptSet = new(v.Picks.Select(p => p.Id), StringComparer.Ordinal);
            if (v.PlanWins) keptSet.Add("plan");

            // Defaults in percent, used when a row has no Gate or LowTol. A 0.4 % average gain
            // counts as real, and a 1 % low loss is tolerated up to 3 %.
            double minGainPct = 0.4;
            double maxLowLoss = 3.0;

            var list = new List<StepInfo>();
            foreach (SeekRow r in v.Rows)
            {
                SeekRow other = ProSeekRunner.RefRow(r, ref0);
                // A reference with no positive average gives base0 = 0. Then no percentage is
                // computed and no division by zero can happen.
                double base0 = other?.Avg > 0 ? other.Avg : 0;

                double dAvg = 0, dLow = 0;
                if (r.State == SeekState.Kept && base0 > 0)
                {
                    // Percent change against the reference. With an average of 144 against 140,
                    // this is (144 - 140) / 140 * 100 ≈ 2.86.
                    dAvg = (r.Avg - base0) / base0 * 100;
                    // dLow is computed only when both lows are positive. Otherwise it stays 0 and
                    // counts as no change in the low.
                    if (other!.Low > 0 && r.Low > 0) dLow = (r.Low - other.Low) / other.Low * 100;
                }

                StepKind kind;
                string why = "";
                // Gate and LowTol are fractions, so a Gate of 0.01 becomes a 1.0 % threshold here.
                double minGain = r.Gate > 0 ? r.Gate * 100 : minGainPct;
                double maxLow = r.LowTol > 0 ? r.LowTol * 100 : maxLowLoss;

                switch (r.State)
                {
                    case SeekState.Waiting: kind = StepKind.Waiting; break;
                    case SeekState.Running: kind = StepKind.Measuring; break;
                    case SeekState.Skipped:
                        kind = StepKind.Skipped;
                        why = SkipWhy(r);
                        break;
                    default:
                        // Base, final, pro and reference rows only measure. They are never graded
                        // as kept or reverted, even after the run.
                        if (r.Id == "base") { kind = StepKind.Base; break; }
                        if (r.Id == "final") { kind = StepKind.Final; break; }
                        if (r.Id == "pro") { kind = StepKind.Measured; break; }
                        if (IsReference(r)) { kind = StepKind.Reference; break; }
                        // A live pass has no picks yet, so every other finished row is shown only
                        // as measured until the run ends.
                        if (live) { kind = StepKind.Measured; break; }

                        if (keptSet.Contains(r.Id)) { kind = StepKind.Kept; break; }
                        // The runner's own comparison overrides the local thresholds. If the
                        // reference beat this row, the row is reverted whatever dAvg says.
                        if (other != null && ProSeekRunner.Beats(r, other))
                        {
                            kind = StepKind.Reverted;
                            why = T(r.Dropped ? "cfg_out_why_dropped"
                                : r.Group == "svc" ? "cfg_out_why_svc_on" : "cfg_out_why_other");
                        }
                        else if (dAvg >= minGain && dLow < -maxLow)
                        {
                            kind = StepKind.Reverted;
                            why = Tf("cfg_out_why_low", Pct(dAvg), Pct(dLow));
                        }
                        else if (dAvg > -minGain && dLow > -maxLow)
                        {
                            kind = StepKind.Same;
                            why = Tf("cfg_out_why_small", Pct(dAvg), minGain.ToString("0.0", Cul));
                        }
                        else
                        {
                            kind = StepKind.Reverted;
                            why = Tf("cfg_out_why_slower", Pct(dAvg), Pct(dLow));
                        }
                        break;
                }
                list.Add(new StepInfo(r, kind, dAvg, dLow, why));
            }

            return list;
        }

        static string Gain(StepInfo i)
        {
            // The same 0.4 % fallback as minGainPct in Classify. Change the two together.
            double gate = i.Row.Gate > 0 ? i.Row.Gate * 100 : 0.4;
            // When the average gain is under the gate but the low improved more, the low is shown
            // instead. For example, +0.2 % avg with +4 % low shows the low gain.
            if (i.DAvg < gate && i.DLow > i.DAvg) return Tf("cfg_gain_low", Pct(i.DLow));
            return Pct(i.DAvg);
        }

        // Number of consecutive Pro steps skipped at the start of the run (and one real reason).
        static (int n, string why) ProSkipped(List<StepInfo> info)
        {
            var pro = info.Where(i => IsProRow(i.Row)).ToList();
            // This counts only when every Pro row was skipped and the first one is the "pro" row
            // itself. Any Pro row that ran means no banner.
            if (pro.Count == 0 || pro.Any(i => i.Kind != StepKind.Skipped) || pro[0].Row.Id != "pro")
                return (0, "");
            return (pro.Count, pro[0].Why);
        }

        Border OutcomeCard(ConfigResult r, SeekView v, List<StepInfo> info)
        {
            var card = Card(hi: false);
            var stack = new StackPanel { Spacing = 14 };
            stack.Children.Add(new TextBlock { Text = T("cfg_out_title"), Style = (Style)Resources["CfgTitle"] });

            var (proN, proWhy) = ProSkipped(info);
            // Compared after Phrase, because SkipWhy passes the detail through Phrase too. Without
            // that, a trailing period would make the match fail.
            bool licensePro = proWhy.Equals(Phrase(T("seek_skip_pro_license")), StringComparison.Ordinal);
            if (proN > 0)
                stack.Children.Add(Banner(
                    Tf("cfg_out_pro_banner", proN, LowerFirst(proWhy)),
                    (r.Pro && !licensePro) ? T("cfg_out_pro_retry") : ""));

            // What is actually in the final state: the profile, the Pro steps, and the
            // individual settings that measured their way in.
            var kept = info.Where(i => i.Kind == StepKind.Kept)
                .Select(i => (i.Row.Title, Does(i.Row), Tf("cfg_res_gain_pair", Pct(i.DAvg), Pct(i.DLow)))).ToList();
            stack.Children.Add(OutcomeBlock("M5,12.5 L10,17 L19,7.5", kept.Count == 0 ? "SwDimBrush" : "SwAccBrush",
                T("cfg_out_kept"), kept, kept.Count == 0 ? T("cfg_out_kept_none") : ""));

            // What was tried and pulled back: it measurably helped, so naming it is what makes
            // the result believable rather than a pile of excuses.
            var back = info.Where(i => i.Kind is StepKind.Reverted or StepKind.Same)
                .Select(i => (i.Row.Title, i.Why, i.Kind == StepKind.Same ? T("cfg_out_same") : Pct(i.DAvg))).ToList();
            if (back.Count > 0)
                stack.Children.Add(OutcomeBlock("M9,14 L4,9 L9,4 M4,9 H14 A6,6 0 0 1 14,21 H11",
                    "SwDimBrush", T("cfg_out_back"), back, ""));

            var pending = new List<(string, string, string)>();
            // The free-tier note appears only on a normal (non-check) run without Pro and with no
            // Pro rows at all. A banner already covers the case where Pro was skipped.
            if (proN == 0 && !v.Check && !r.Pro)
            {
                bool anyPro = v.Rows.Any(IsProRow);
                if (!anyPro)
                    pending.Add((T("cfg_out_pro_steps_free"), T("cfg_out_pro_free"), ""));
            }

            // Skipped rows that share a reason are merged into one line, titles joined by commas.
            // The grouping relies on the reason text matching exactly.
            foreach (var g in info.Where(i => i.Kind == StepKind.Skipped)
                                  .GroupBy(i => i.Why))
                pending.Add((string.Join(", ", g.Select(i => i.Row.Title)), LowerFirst(g.Key), ""));

            if (pending.Count > 0)
                stack.Children.Add(OutcomeBlock("M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z",
                    proN > 0 ? "SwWarnBrush" : "SwDimBrush", T("cfg_out_skipped"), pending, ""));

            card.Child = stack;
            return card;
        }

        static Border Banner(string text, string hint)
        {
            var b = new Border { Background = Res<Brush>("SwWarnSoftBrush"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10) };
            var g = new Grid { ColumnSpacing = 10 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lockIcon = Icon("M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z", 15, "SwWarnBrush", 1.9);
            lockIcon.VerticalAlignment = VerticalAlignment.Top;
            lockIcon.Margin = new Thickness(0, 2, 0, 0);
            g.Children.Add(lockIcon);

            var texts = new StackPanel { Spacing = 2 };
            texts.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>("SwFgBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            if (hint.Length > 0)
                texts.Children.Add(new TextBlock
                {
                    Text = hint,
                    FontSize = 12,
                    Foreground = Res<Brush>("SwMutedBrush"),
                    TextWrapping = TextWrapping.Wrap
                });
            Grid.SetColumn(texts, 1);
            g.Children.Add(texts);
            b.Child = g;
            return b;
        }

        static FrameworkElement OutcomeBlock(string icon, string brush, string title, List<(string title, string sub, string value)> items, string empty)
        {
            var stack = new StackPanel { Spacing = 6 };

            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            head.Children.Add(Icon(icon, 14, brush, 1.9));
            head.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = Res<FontFamily>("SwFontSemiBold"),
                FontSize = 13,
                Foreground = Res<Brush>(brush == "SwDimBrush" ? "SwFgBrush" : brush),
                VerticalAlignment = VerticalAlignment.Center
            });
            if (items.Count > 0)
                head.Children.Add(new Border
                {
                    Background = Res<Brush>("SwRowBrush"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(7, 1, 7, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = items.Count.ToString(Cul),
                        FontSize = 11,
                        FontFamily = Res<FontFamily>("SwFontSemiBold"),
                        Foreground = Res<Brush>("SwMutedBrush")
                    }
                });
            stack.Children.Add(head);

            var list = new StackPanel { Spacing = 4, Margin = new Thickness(22, 0, 0, 0) };
            // The empty text is shown only when a caller supplies one. Blocks passed "" simply
            // show no rows.
            if (items.Count == 0 && empty.Length > 0)
                list.Children.Add(new TextBlock
                {
                    Text = empty,
                    FontSize = 12.5,
                    Foreground = Res<Brush>("SwMutedBrush"),
                    TextWrapping = TextWrapping.Wrap
                });

            foreach (var (t, sub, val) in items)
            {
                var g = new Grid
                {
                    ColumnSpacing = 12,
                    Padding = new Thickness(12, 7, 12, 7),
                    Background = Res<Brush>("SwRowBrush"),
                    CornerRadius = new CornerRadius(8)
                };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var texts = new StackPanel { Spacing = 1 };
                texts.Children.Add(new TextBlock
                {
                    Text = t,
                    FontSize = 12.5,
                    FontFamily = Res<FontFamily>("SwFontSemiBold"),
                    Foreground = Res<Brush>("SwFgBrush"),
                    TextWrapping = TextWrapping.Wrap
                });
                if (sub.Length > 0)
                    texts.Children.Add(new TextBlock
                    {
                        Text = sub,
                        FontSize = 12,
                        Foreground = Res<Brush>("SwMutedBrush"),
                        TextWrapping = TextWrapping.Wrap
                    });
                g.Children.Add(texts);

                if (val.Length > 0)
                {
                    var v = new TextBlock
                    {
                        Text = val,
                        FontSize = 12.5,
                        FontFamily = Res<FontFamily>("SwFontSemiBold"),
                        Foreground = Res<Brush>(brush == "SwAccBrush" ? "SwAccBrush" : "SwMutedBrush"),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(v, 1);
                    g.Children.Add(v);
                }
                list.Children.Add(g);
            }

            stack.Children.Add(list);
            return stack;
        }
    }
}
