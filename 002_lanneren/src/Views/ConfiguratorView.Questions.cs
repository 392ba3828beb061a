/*
 * Builds in code the question and settings parts of the configurator view: scope chips, preset
 * pills, the estimate meta line, the quiz question list, choice controls, a restore-point toggle
 * and the fine-tune settings page. Most interactive controls write into the shared _answers
 * object, persist it with Configurator.SaveAnswers, then rebuild part of the view (BuildList,
 * BuildStart, BuildStep or Render) instead of restyling the control in place. Questions() is the
 * one list of question definitions; BuildSettings splits it by InQuiz into a play card and a
 * measurement card. AskAsync walks four quiz steps, awaiting _evt.Task for each one.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Services;
using lanneren.Services.Config;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    // --- scope chips ---------------------------------------------------------

    // icon + label toggle
    private Border ScopeChip(string icon, string text, string test, ConfigAnswers a)
    {
        // The chip's brushes, opacity, icon and tooltip all follow this flag. When the flag is on,
        // the caller's icon is replaced by a checkmark path.
        var on = a.Wants(test);
        var chip = new Border
        {
            Background = Res<Brush>(on ? "SwRowBrush" : "SwCardBrush"),
            BorderBrush = Res<Brush>(on ? "SwAccBrush" : "SwTileBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(9, 5, 12, 5),
            Opacity = on ? 1 : 0.55
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        row.Children.Add(Icon(on ? "M5,12.5 L10,17 L19,7.5" : icon, 14, on ? "SwAccBrush" : "SwDimBrush", 1.8));
        row.Children.Add(new TextBlock
        {
            Text = text, FontSize = 12,
            FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>(on ? "SwFgBrush" : "SwDimBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        chip.Child = row;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(chip, text);
        ToolTipService.SetToolTip(chip, T(on ? "cfg_scope_chip_on" : "cfg_scope_chip_off"));
        // The handler changes the passed answers but saves _answers, then rebuilds the list and
        // start views, so the new state shows on freshly built chips rather than on this one.
        chip.Tapped += (_, _) =>
        {
            a.ApplyScope(test);
            Configurator.SaveAnswers(_answers);
            BuildList();   // chips + estimate re-render
            BuildStart();
        };
        return chip;
    }

    /// <summary>
    /// Unlike a chip tap, this rebuilds only the start view, not the list.
    /// </summary>
    private void ScopeChanged()
    {
        Configurator.SaveAnswers(_answers);
        BuildStart();
    }

    // --- quick preset pills (header, muted) ---------------------------------

    private static StackPanel Pills(IEnumerable<(string Icon, string Text)> items)
    {
        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(0, 2, 0, 4) };
        StackPanel? row = null;
        int i = 0;
        foreach (var (icon, text) in items)
        {
            // A new horizontal row starts every fourth item, so 6 items give rows of 4 and 2. The
            // first pass has i == 0, so row is always set before the null-forgiving use below.
            if (i++ % 4 == 0)
            {
                row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                stack.Children.Add(row);
            }
            var pill = new Border
            {
                Background = Res<Brush>("SwRowBrush"),
                BorderBrush = Res<Brush>("SwTileBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(9, 5, 12, 5)
            };
            var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            p.Children.Add(Icon(icon, 14, "SwAccBrush", 1.7));
            p.Children.Add(new TextBlock
            {
                Text = T(text), FontSize = 12,
                FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>("SwFgBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            pill.Child = p;
            row!.Children.Add(pill);
        }
        return stack;
    }

    // --- estimate meta line --------------------------------------------------

    private string MetaText(ConfigDiagnosis d)
    {
        // Minutes are rounded up over both passes combined: 90 s + 45 s = 135 s → 2.25 → 3.
        var (mbTotal, secMain, secSecond, arena, secondArena) = Configurator.Estimate(d, _answers);
        int min = (int)Math.Ceiling((secMain + secSecond) / 60.0);
        string mode = _answers.SecondMode;
        // "skip" shows only the main arena name. Any other mode appends the second arena, using
        // the full template for "full" and the check template for everything else.
        string second = mode == "skip" ? Configurator.ArenaName(arena)
            : Configurator.ArenaName(arena) + " + "
              + Tf(mode == "full" ? "cfg_meta_full" : "cfg_meta_check",
                   Configurator.ArenaName(secondArena));
        // bare word, without the bracketed part
        string len = T("cfg_len_" + ConfigAnswers.Lengths[Math.Clamp(_answers.Length, 0, ConfigAnswers.Lengths.Length - 1)]);
        // Length is first clamped into the Lengths range, so out-of-range values still find a key.
        // The label is cut at its first " (", so "Long (10 min)" becomes "Long". If there is no
        // such part, or it starts at index 0, the whole label is kept.
        int cut = len.IndexOf(" (", StringComparison.Ordinal);
        return Tf("cfg_meta", min, second, cut > 0 ? len[..cut] : len);
    }

    /// <summary>
    /// Joins four localized parts with " · ". An unknown GameKind falls back to the esport label,
    /// and an unknown Priority falls back to balanced.
    /// </summary>
    private string AnswersSummary()
        => $"{T(_answers.GameKind switch { "aaa" => "cfg_q_games_aaa", "mixed" => "cfg_q_games_mixed", _ => "cfg_q_games_esport" })} · {T(_answers.Stream ? "cfg_sum_stream" : "cfg_sum_nostream")} · {T(_answers.Discord ? "cfg_sum_discord" : "cfg_sum_nodiscord")} · {T(_answers.Priority switch { "fps" => "cfg_q_prio_fps", "smooth" => "cfg_q_prio_smooth", _ => "cfg_q_prio_balanced" })}";

    // --- quiz ----------------------------------------------------------------

    // InQuiz: what belongs in the guided flow; the rest is measurement setup.
    private List<Q> Questions()
    {
        // Each Q holds an icon path, title, hint, options as (value, label) pairs, a getter, a
        // setter and InQuiz. Values are strings, so boolean answers map to "1"/"0". The lambdas
        // capture this answers object and read and write it when they are called.
        var a = _answers;
        var qs = new List<Q>
        {
            new("M7,9 H17 A4,4 0 0 1 21,13 V14 A3,3 0 0 1 15.6,15.8 L14.5,14.5 H9.5 L8.4,15.8 A3,3 0 0 1 3,14 V13 A4,4 0 0 1 7,9 Z M8,11 V14 M6.5,12.5 H9.5 M15.5,12 H15.6 M17,13.5 H17.1", T("cfg_q_games"), "", new[] { ("esport", T("cfg_q_games_esport")), ("aaa", T("cfg_q_games_aaa")), ("mixed", T("cfg_q_games_mixed")) }, () => a.GameKind, v => a.GameKind = v, InQuiz: true),
            new("M12,3 A3,3 0 0 1 15,6 V11 A3,3 0 0 1 9,11 V6 A3,3 0 0 1 12,3 Z M6,11 A6,6 0 0 0 18,11 M12,17 V21", T("cfg_q_stream"), T("cfg_q_stream_hint"), new[] { ("1", T("cfg_yes")), ("0", T("cfg_no")) }, () => a.Stream ? "1" : "0", v => a.Stream = v == "1", InQuiz: true),
            new("M4,5 H20 V16 H9 L5,20 V16 H4 Z", T("cfg_q_discord"), T("cfg_q_discord_hint"), new[] { ("1", T("cfg_yes")), ("0", T("cfg_no")) }, () => a.Discord ? "1" : "0", v => a.Discord = v == "1", InQuiz: true),
            new("M12,3 A9,9 0 1 0 12.01,3 Z M12,7.5 A4.5,4.5 0 1 0 12.01,7.5 Z M12,11.5 V12.5", T("cfg_q_priority"), T("cfg_q_priority_hint"), new[] { ("fps", T("cfg_q_prio_fps")), ("smooth", T("cfg_q_prio_smooth")), ("balanced", T("cfg_q_prio_balanced")) }, () => a.Priority, v => a.Priority = v, InQuiz: true),
        };
        // The power question is added only when a diagnosis exists and reports a laptop. A null
        // _diag leaves it out.
        if (_diag?.Laptop ?? false)
            qs.Add(new("M9,3 V8 M15,3 V8 M6,8 H18 V11 A6,6 0 0 1 6,11 Z M12,17 V21", "", T("cfg_q_ac_hint"), new[] { ("1", T("cfg_yes")), ("0", T("cfg_no")) }, () => a.OnAc ? "1" : "0", v => a.OnAc = v == "1", InQuiz: true));
        qs.Add(new("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z", "", "", new[] { ("1", T("cfg_yes")), ("0", T("cfg_no")) }, () => a.SuggestBackground ? "1" : "0", v => a.SuggestBackground = v == "1", InQuiz: true));
        qs.Add(new("M7,9 H17 A4,4 0 0 1 21,13 V14 A3,3 0 0 1 15.6,15.8 L14.5,14.5 H9.5 L8.4,15.8 A3,3 0 0 1 3,14 V13 A4,4 0 0 1 7,9 Z M8,11 V14 M6.5,12.5 H9.5 M15.5,12 H15.6 M17,13.5 H17.1", T("cfg_q_scene"), "", new[] { ("arena", T("cfg_q_scene_plaza")), ("arena2", T("cfg_q_scene_assault")) }, () => a.EsportArena, v => a.EsportArena = v, InQuiz: false));
        // Option values are indexes into ConfigAnswers.Lengths written with the invariant culture.
        // An unparsable value sets Length to 3.
        qs.Add(new("M12,3 A9,9 0 1 0 12.01,3 Z M12,7 V12 L15,14", T("cfg_q_length"), T("cfg_q_length_hint"), ConfigAnswers.Lengths.Select((k, i) => (i.ToString(CultureInfo.InvariantCulture), T("cfg_len_" + k))).ToArray(), () => a.Length.ToString(CultureInfo.InvariantCulture), v => a.Length = int.TryParse(v, out var n) ? n : 3, InQuiz: false));
        // Levels 0–3 use the digit as both value and label. An unparsable value falls back to 3.
        qs.Add(new("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2", "", "", new[] { ("0", "0"), ("1", "1"), ("2", "2"), ("3", "3") }, () => a.GfxLevel.ToString(CultureInfo.InvariantCulture), v => a.GfxLevel = int.TryParse(v, out var n) ? n : 3, InQuiz: false));
        // BuildSettings keeps this order within each card, so adding a question here places it in
        // that card.
        return qs;
    }

    /// <summary>
    /// Tests and Allow get new collections, so editing the copy's list or dictionary leaves the
    /// source untouched. The other members are assigned directly.
    /// </summary>
    private static ConfigAnswers CopyOf(ConfigAnswers a) => new()
    {
        GameKind = a.GameKind, Stream = a.Stream, Discord = a.Discord,
        Priority = a.Priority, OnAc = a.OnAc,
        SuggestBackground = a.SuggestBackground, Precise = a.Precise, Length = a.Length,
        GfxLevel = a.GfxLevel, Second = a.Second,
        EsportArena = a.EsportArena, Scope = a.Scope, FreeUser = a.FreeUser,
        Tests = new List<string>(a.Tests), RestorePoint = a.RestorePoint,
        Allow = new Dictionary<string, bool>(a.Allow)
    };

    /// <summary>
    /// A grid with the switch in an auto-width column and the title plus hint in the star column,
    /// capped at 560 wide.
    /// </summary>
    private FrameworkElement RestoreToggle()
    {
        var grid = new Grid
        {
            ColumnSpacing = 12,
            Margin = new Thickness(0, 2, 0, 0),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Empty On/Off content and MinWidth 0 keep the auto column as narrow as the switch graphic
        // itself.
        var sw = new ToggleSwitch
        {
            Style = Res<Style>("ToggleSwitchStyle"),
            IsOn = _answers.RestorePoint,
            OnContent = "", OffContent = "",
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(sw, "CfgRestorePoint");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(sw, T("cfg_rp_title"));
        grid.Children.Add(sw);

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = T("cfg_rp_title"),
            FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwMutedBrush")
        });
        // The hint is chosen only when the toggle is built. The Toggled handler calls Render,
        // which rebuilds the view so the hint text matches the new state.
        var hint = new TextBlock
        {
            Text = T(_answers.RestorePoint ? "cfg_rp_on" : "cfg_rp_off"),
            FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        text.Children.Add(hint);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        sw.Toggled += (_, _) =>
        {
            _answers.RestorePoint = sw.IsOn;
            Configurator.SaveAnswers(_answers);
            Render();
        };
        return grid;
    }

    /// <summary>
    /// Each pass shows the header for AStep, marks the nav bar busy, animates the panel in, waits
    /// for a result string and animates it out. labels has four entries, and AStep stays within 0–3
    /// inside the loop. The method returns whether the caller should go on to start, after saving
    /// the answers.
    /// </summary>
    private async Task<bool> AskAsync(bool thenStart)
    {
        var labels = new[] { T("cfg_q1_head"), T("cfg_q2_head"), T("cfg_q3_head"), T("cfg_q4_head") };
        while (true)
        {
            ProgressHdr(labels[AStep], AStep);
            NavBar("Busy");
            await AnimateIn(Panel, Dir(thenStart));
            // Only "back" moves backwards. Any other result advances one step.
            var r = await _evt.Task;
            await AnimateOut(Panel, Dir(thenStart, true));
            if (r == "back")
            {
                _aDir = 1;
                // Back at step 0 clears thenStart and shows the estimate, then loops again at step
                // 0 with the new animation direction.
                if (AStep > 0) { AStep--; continue; }
                thenStart = false;
                BuildEstimate(_diag!);
                continue;
            }
            _aDir = 1;
            AStep++;
            // Leaving the loop leaves AStep at 4.
            if (AStep > 3) break;
        }
        Configurator.SaveAnswers(_answers);
        return thenStart;
    }

    private FrameworkElement Choices(Q q, bool big)
    {
        // A fresh GroupName per call keeps radio buttons from different questions on the same page
        // from unchecking each other.
        var group = "cfgq" + Guid.NewGuid().ToString("N");
        // The current value is read once. Each option is checked when its value equals it, so a
        // value matching no option leaves none checked.
        string cur = q.Get();

        // Compact questions: one connected bar in the search-box family -
        // a segmented control, not loose buttons.
        if (!big)
        {
            var bar = new Border
            {
                Style = Res<Style>("SwSegBar"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            var bp = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var (v, label) in q.Options)
            {
                var rb = new RadioButton
                {
                    GroupName = group,
                    Style = Res<Style>("SwSeg"),
                    MinWidth = 0,   // the uniform big-button width doesn't fit here
                    Margin = new Thickness(1),
                    IsChecked = v == cur,
                    Content = new TextBlock
                    {
                        Text = label,
                        FontFamily = Res<FontFamily>("SwFontSemiBold"),
                        FontSize = 11.5
                    }
                };
                // IsChecked is set in the initializer before this handler is attached, so building
                // the control does not trigger a save or a rebuild.
                rb.Checked += (_, _) => { q.Set(v); Configurator.SaveAnswers(_answers); BuildStep(); };
                bp.Children.Add(rb);
            }
            bar.Child = bp;
            return bar;
        }

        // Big choice questions: same connected-bar family, stacked.
        var seg = new Border
        {
            Style = Res<Style>("SwSegBar"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        var panel = new StackPanel { Spacing = 3 };
        foreach (var (v, label) in q.Options)
        {
            var rb = new RadioButton
            {
                GroupName = group,
                IsChecked = v == cur,
                Style = Res<Style>("SwSeg"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 11, 14, 11),
                FontSize = 13.5,
                Content = new TextBlock
                {
                    Text = label,
                    FontFamily = Res<FontFamily>("SwFontSemiBold"),
                    FontSize = 13.5
                }
            };
            // Only the big variant sets an automation name on each button.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(rb, label);
            rb.Checked += (_, _) => { q.Set(v); Configurator.SaveAnswers(_answers); BuildStep(); };
            panel.Children.Add(rb);
        }
        seg.Child = panel;
        return seg;
    }

    // --- fine-tune settings list ---------------------------------------------

    private void BuildSettings()
    {
        // Clearing first lets this run again without duplicating cards.
        SettingsPanel.Children.Clear();

        SettingsPanel.Children.Add(Section(T("cfg_set_play_title"), T("cfg_set_play_text")));
        var play = new Border { Style = Res<Style>("SwCard"), Padding = new Thickness(0) };
        var stack = new StackPanel();
        var qs = Questions();
        // The flag is false for the first row of each card and true for every later row.
        foreach (var q in qs.Where(q => q.InQuiz))
            stack.Children.Add(SettingRow(q, stack.Children.Count > 0));
        play.Child = stack;
        SettingsPanel.Children.Add(play);

        SettingsPanel.Children.Add(Section(T("cfg_set_measure_title"), T("cfg_set_measure_text")));
        var measure = new Border { Style = Res<Style>("SwCard"), Padding = new Thickness(0) };
        var mstack = new StackPanel();
        foreach (var q in qs.Where(q => !q.InQuiz))
            mstack.Children.Add(SettingRow(q, mstack.Children.Count > 0));
        measure.Child = mstack;
        SettingsPanel.Children.Add(measure);

        // A final card offers rerunning the quiz via AskAndRebuild.
        var test = Card(false);
        var trow = new Grid { ColumnSpacing = 14 };
        trow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        trow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        trow.Children.Add(Head("M9,9 A3,3 0 1 1 13.5,11.6 C12.5,12.2 12,12.8 12,14 M12,17.5 V17.6 M12,3 A9,9 0 1 0 12.01,3 Z", T("cfg_set_quiz_title"), T("cfg_set_quiz_text"), 42));
        var again = new Button
        {
            Content = T("cfg_set_quiz_again"),
            Style = (Style)Resources["CfgSmallButton"],
            VerticalAlignment = VerticalAlignment.Center
        };
        again.Click += (_, _) =>
        {
            AskAndRebuild();
        };
        Grid.SetColumn(again, 1);
        trow.Children.Add(again);
        test.Child = trow;
        SettingsPanel.Children.Add(test);
    }
}
