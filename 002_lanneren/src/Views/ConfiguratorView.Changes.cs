/*
 * Builds the configurator's change worklist and the card that shows it. Changes reads the seek
 * results in a SeekView together with the app's live settings, the game's pro settings and the
 * saved core settings. It turns each configured option into a Change that holds a name, current
 * text, target text and whether those two texts differ. CoresNow, SavedBgLimited and CoresWarn
 * supply the cores row's texts, and PrioName supplies the priority labels. ChangesCard renders the
 * list as a four-column table with differing rows first, and it attaches a warning panel to any
 * row whose Warn text is non-empty. Does and BetaNote produce standalone explainer text and a beta
 * warning line.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using lanneren.Engine.Elements;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Engine;
namespace lanneren.Views;
public sealed partial class ConfiguratorView : UserControl
{
        /// <summary>
        /// Returns whatever rows were added before any exception, because the outer catch swallows
        /// failures and a partly built list still reaches the card.
        /// </summary>
        static List<Change> Changes(SeekView v)
        {
            var L = new List<Change>();
            // Diff is an ordinal comparison of the two display strings, so a row counts as a
            // change only when its localized now and to texts differ. For example, OnOff(true) on
            // both sides gives Diff false, and the row renders as a confirmation.
            void Row(string name, string now, string to) => L.Add(new Change(name, now, to, !string.Equals(now, to, StringComparison.Ordinal)));
            try
            {
                // A is null when the running application is not an App, and the plan and Basic
                // service rows are then skipped.
                var A = Microsoft.UI.Xaml.Application.Current as App;
                lanneren.Engine.Management.ProSettingsSnapshot Pro = null;
                // A failure resolving the game's profile leaves Pro null, which drops every pro
                // row below instead of aborting the whole list.
                try { Pro = lanneren.Engine.Management.ProSettingsProfileStore.ResolveForProcess(v.Game).Settings; } catch { }
                if (v.PlanWins && A != null) Row(T("cfg_chip_plan"), T(A.PowerPlanChange ? "cfg_chg_plan_sw" : "cfg_chg_plan_own"), T(""));
                if (A != null)
                    foreach (var (key, off) in new[] { ("telemetry", A.BasicSvcTelemetry), ("location", A.BasicSvcLocation),
                        ("remote", A.BasicSvcRemote), ("network", A.BasicSvcNetwork), ("search", A.BasicSvcSearch), ("xbox", A.TurnOfXbox) })
                    {
                        // The runner measures every Basic service group as one unit (svc-all-off/-on).
                        var (off2R, on2) = SeekRows(v.Rows, "all");
                        // Both the off and the on measurement rows must have finished; otherwise
                        // this group gets no row.
                        if (off2R?.State != SeekState.Done || on2?.State != SeekState.Done) continue;
                        // A pick attached to the off row makes the off text the target; with no
                        // such pick the target is the on text.
                        bool turnOn = PickFor(v.Picks, off2R) != null;
                        // The now column follows the app's own flag for this group, and true shows
                        // the off text.
                        Row(T("seek_step_svc_" + key), T(off ? "cfg_chg_svc_off" : "cfg_chg_svc_on"),
                            T(turnOn ? "cfg_chg_svc_off" : "cfg_chg_svc_on"));
                    }
                // Only the first sys pick is used, and any Id other than sys-gamemode-on makes the
                // target off.
                var gmW = v.Picks.FirstOrDefault(p => p.Group == "sys");
                if (gmW != null)
                {
                    var gmNow = SeekSysTweaks.ReadGameMode();
                    // When the current Game Mode state cannot be read, no row is added, so no now
                    // value is invented.
                    if (gmNow.HasValue)
                        Row(T("cfg_chip_gamemode"), OnOff(gmNow.Value), OnOff(gmW.Id == "sys-gamemode-on"));
                }
                // Only entries whose group ProSeekRunner accepts as pro reach the switch, and a
                // group with no case below adds no row.
                if (Pro != null)
                    foreach (var p in ProSeekRunner.WithOffs(v).Where(x => ProSeekRunner.IsProGroup(x.Group)))
                    {
                        switch (p.Group)
                        {
                            case "timer": Row(T("cfg_chip_timer"), T(Pro.KernelTimer ? "cfg_chg_timer_on" : "cfg_chg_timer_off"),
                                T(p.Id == "timer-on" ? "cfg_chg_timer_on" : "cfg_chg_timer_off")); break;
                            case "focus": Row(T("cfg_chip_focus"), OnOff(Pro.FocusAssist), OnOff(p.Id == "focus-on")); break;
                            // The target key is the pick Id with hyphens turned into underscores,
                            // so cores-reserve2 becomes cfg_chg_cores_reserve2. The now text shows
                            // the saved core map only while the profile's Affinity flag is set.
                            case "cores": Row(T("cfg_chip_cores"), Pro.Affinity ? CoresNow() : T(""),
                                T("cfg_chg_" + p.Id.Replace('-', '_')));
                                // The warning is attached for cores-reserve2, or for cores-saved
                                // when the saved background set really limits threads. The with
                                // expression replaces the row that Row just appended, so it must
                                // run after Row and before any other row is added.
                                if (p.Id == "cores-reserve2" || (p.Id == "cores-saved" && SavedBgLimited()))
                                    // The warn line is computed fresh at render.
                                    L[L.Count - 1] = L[L.Count - 1] with { Warn = CoresWarn(v, p) };
                                break;
                            case "shell": Row(T("cfg_chip_shell"), T(Pro.ExplorerExe ? "cfg_chg_shell_off" : "cfg_chg_shell_on"),
                                T(p.Id == "shell-off" ? "cfg_chg_shell_off" : "cfg_chg_shell_on")); break;
                            // Pick ids map to levels as follows: prio-high to High, prio-above to
                            // AboveNormal, and any other id to Normal.
                            case "prio": Row(T("cfg_chip_prio"), Pro.GamePriority ? PrioName(Pro.GamePriorityLevel) : T(""),
                                PrioName(p.Id == "prio-high" ? "High" : p.Id == "prio-above" ? "AboveNormal" : "Normal")); break;
                            case "cpumin": Row(T("cfg_chip_cpumin"), T(Pro.CpuMinState ? "cfg_chg_cpumin_on" : "cfg_chg_cpumin_off"),
                                T(p.Id == "cpumin-on" ? "cfg_chg_cpumin_on" : "cfg_chg_cpumin_off")); break;
                            case "standby": Row(T("cfg_chip_standby"), OnOff(Pro.StandbyPurge), OnOff(p.Id == "standby-on")); break;
                        }
                    }
            }
            catch (Exception ex) { _ = ex; }
            return L;
        }
        /// <summary>
        /// Any level other than High or AboveNormal, including null, falls back to the normal
        /// label.
        /// </summary>
        static string PrioName(string level) => level == "High" ? T("seek_prio_high") : level == "AboveNormal" ? T("seek_prio_above") : T("seek_prio_normal");

        // Post-cores numbers, re-priced at render: the current reserve row's gain pair,
        // optionally next to an alternative row's pair.
        static string CoresWarn(SeekView v, SeekPick pick)
        {
            var none = T("");
            try
            {
                var rows = Classify(v, false);
                // cur is the first finished cores-reserve row, and alt is the first other row that
                // carries no warning of its own. alt is looked up even when cur is missing.
                var cur = rows.FirstOrDefault(i => i.Row.Id == "cores-reserve" && i.Row.State == SeekState.Done);
                var alt = rows.FirstOrDefault(i => i != cur && string.IsNullOrEmpty(i.Row.Warn));
                // Without a finished reserve row there are no numbers to show, so only the
                // not-available sentence is returned.
                if (cur == null) return none + " " + T("cfg_chg_cores_safe_na");
                // Pct formats the reserve row's average and low deltas into one gain pair. When an
                // alternative row exists, both pairs go into the comparison sentence.
                var now = Tf("cfg_res_gain_pair", Pct(cur.DAvg), Pct(cur.DLow));
                return alt != null
                    ? none + " " + Tf("cfg_chg_cores_safe_vs", now, Tf("cfg_res_gain_pair", Pct(alt.DAvg), Pct(alt.DLow)))
                    : none + " " + Tf("cfg_chg_cores_safe", now);
            }
            catch { return none; }
        }

        // Are background threads actually capped right now? Reads the saved core settings
        // and reports whether the background set is a real subset of the processors.
        static bool SavedBgLimited()
        {
            // Any failure reading or parsing the saved settings reports the background set as not
            // limited.
            try
            {
                var json = lanneren.Engine.Management.UserDataVault.ReadCpuCoresJson();
                var cs = string.IsNullOrWhiteSpace(json) ? null : System.Text.Json.JsonSerializer.Deserialize<lanneren.Engine.Elements.CpuCoreSettings>(json);
                var bg = cs?.BackgroundCores?.Count ?? 0;
                // A count of zero means there is no background set, and a count at or above
                // ProcessorCount covers every processor, so both cases report false. For example,
                // 4 background cores on a 16-processor machine gives true.
                return bg > 0 && bg < Environment.ProcessorCount;
            }
            catch { return false; }
        }

        static string CoresNow()
        {
            try
            {
                var json = lanneren.Engine.Management.UserDataVault.ReadCpuCoresJson();
                var cs = string.IsNullOrWhiteSpace(json) ? null : System.Text.Json.JsonSerializer.Deserialize<lanneren.Engine.Elements.CpuCoreSettings>(json);
                int n = Environment.ProcessorCount;
                int g = cs?.GameCores?.Count ?? 0, bgN = cs?.BackgroundCores?.Count ?? 0;
                // If there are no settings, or both sets are empty or span all processors, nothing
                // is restricted and no map text is shown. For example, on 8 processors with 8 game
                // cores and 0 background cores the method returns here.
                if (cs == null || ((g == 0 || g >= n) && (bgN == 0 || bgN >= n))) return T("");
                var bg = cs?.BackgroundCores;
                // Background cores are listed in ascending order only when they form a real
                // subset, so {3, 1} on 8 processors gives "1, 3".
                var bgList = bg != null && bg.Count > 0 && bg.Count < n ? string.Join(", ", bg.OrderBy(x => x)) : T("");
                // When GameCores is null the game count falls back to the processor count.
                return Tf("cfg_chg_cores_map", cs.GameCores?.Count ?? n, n, bgList);
            }
            catch { return T(""); }
        }

        // The worklist table (program-aware only): the user configured THESE settings - what
        // each one is now vs what applying does. Differing rows first; rows already
        // matching apply as confirmations.
        Border ChangesCard(List<Change> changes)
        {
            var card = Card(false);
            var sp = new StackPanel { Spacing = 8 };
            sp.Children.Add(new TextBlock { Text = T("cfg_chg_title"), Style = (Style)Resources["CfgTitle"] });
            sp.Children.Add(new TextBlock { Text = T("cfg_chg_note"), Style = (Style)Resources["CfgCap"], TextWrapping = TextWrapping.Wrap });
            // The header grid repeats the four columns of each row below, so headings line up with
            // their values. The fixed 18-pixel third column holds each row's glyph, and no heading
            // is placed there.
            var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 0, 12, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foreach (var (h, col) in new[] { ("cfg_chg_col_option", 0), ("cfg_chg_col_now", 1), ("cfg_chg_col_to", 3) })
            { var t = new TextBlock { Text = T(h).ToUpper(Cul), FontSize = 10.5, CharacterSpacing = 40, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwDimBrush") };
              Grid.SetColumn(t, col); grid.Children.Add(t); }
            sp.Children.Add(grid);
            // OrderByDescending on Diff puts true rows first, and because the sort is stable each
            // group keeps the order Changes built it in.
            foreach (var cg in changes.OrderByDescending(x => x.Diff))
            {
                // Matching rows are dimmed to 60 percent opacity.
                var r = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 8, 12, 8),
                    Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(8), Opacity = cg.Diff ? 1 : 0.6 };
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                r.Children.Add(new TextBlock { Text = cg.Name, FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
                var now = new TextBlock { Text = cg.Now, FontSize = 12.5, Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(now, 1); r.Children.Add(now);
                // A differing row gets one glyph in the accent brush, and a matching row gets the
                // other glyph in the dim brush.
                var arr = new FontIcon { Glyph = cg.Diff ? "\uE72A" : "\uE73E", FontSize = 11, Foreground = Res<Brush>(cg.Diff ? "SwAccBrush" : "SwDimBrush"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(arr, 2); r.Children.Add(arr);
                // A matching row shows the to_match text in place of its To value.
                var to = new TextBlock { Text = cg.Diff ? cg.To : T("cfg_chg_to_match"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = Res<FontFamily>(cg.Diff ? "SwFontSemiBold" : "SwFont"), Foreground = Res<Brush>(cg.Diff ? "SwAccBrush" : "SwDimBrush") };
                Grid.SetColumn(to, 3); r.Children.Add(to);
                // Keyed off Warn (the one cores-reserve2/cores-saved predicate), not Id.
                if (cg.Warn.Length == 0) sp.Children.Add(r);
                else
                {
                    // The row moves into a box that takes over its background and opacity.
                    // Clearing both on the row stops the fill and the dimming from being applied
                    // twice.
                    var box = new StackPanel { Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(8), Opacity = r.Opacity };
                    r.Background = null; r.Opacity = 1.0; box.Children.Add(r);
                    // The warning line sits under the row inside the same box, inset by the row's
                    // 12-pixel side padding.
                    var wg = new Grid { ColumnSpacing = 8, Padding = new Thickness(12, 0, 12, 10) };
                    wg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    wg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var wgl = Icon("M12,3 A9,9 0 1 0 12.01,3 Z M12,11 V16.5 M12,7.6 V7.7", 14, "SwWarnBrush", 1.7);
                    wgl.VerticalAlignment = VerticalAlignment.Top; wgl.Margin = new Thickness(0, 1, 0, 0);
                    wg.Children.Add(wgl);
                    var wgt = new TextBlock { Text = cg.Warn, FontSize = 12, Foreground = Res<Brush>("SwWarnBrush"), TextWrapping = TextWrapping.Wrap };
                    Grid.SetColumn(wgt, 1); wg.Children.Add(wgt);
                    box.Children.Add(wg);
                    sp.Children.Add(box);
                }
            }
            card.Child = sp;
            return card;
        }

        // One-line per-row explainer (cfg_res_does_* localized table); empty when the
        // table has no sentence for the row.
        static string Does(SeekRow r)
        {
            // Row ids map to table keys: the plan row uses plan, any sys row uses gamemode, and
            // every other row uses its group, so a timer row reads cfg_res_does_timer.
            var id = r.Id == "plan" ? "plan" : r.Group == "sys" ? "gamemode" : r.Group;
            var key = "cfg_res_does_" + id;
            var text = T(key);
            // When T hands back the key unchanged, the entry is treated as missing, so the row
            // gets an empty string rather than the raw key.
            return text != key ? text : "";
        }

        // Beta attention line: warning glyph + a short head in the warn colour, then the
        // sentence. A positive maxWidth caps the line's width; 0 leaves it unconstrained.
        FrameworkElement BetaNote(string key, double maxWidth)
        {
            var grid = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0) };
            if (maxWidth > 0) grid.MaxWidth = maxWidth;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var glyph = Icon("M12,3 A9,9 0 1 0 12.01,3 Z M12,11 V16.5 M12,7.6 V7.7", 15, "SwWarnBrush", 1.7);
            glyph.VerticalAlignment = VerticalAlignment.Top;
            glyph.Margin = new Thickness(0, 1, 0, 0);
            grid.Children.Add(glyph);
            var tb = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>("SwMutedBrush") };
            // The head is a separate Run so it can take the semibold face and the warn colour
            // while the sentence keeps the muted brush.
            tb.Inlines.Add(new Run { Text = T("cfg_beta_note_head") + " ", FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwWarnBrush") });
            tb.Inlines.Add(new Run { Text = T(key) });
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            // The automation name joins the head and the sentence, so assistive tools read the
            // whole note from the grid.
            AutomationProperties.SetName(grid, T("cfg_beta_note_head") + " " + T(key));
            return grid;
        }
}
