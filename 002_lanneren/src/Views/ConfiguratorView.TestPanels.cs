/*
 * Builds several parts of the configurator view in code, each method returning a fresh element
 * tree that the caller places into the layout. One builds a card of badges and six navigation
 * tiles that open optimisation pages in the main window's shell. Another builds a button that
 * shows how many advanced items differ from their defaults and opens the advanced dialog. A third
 * builds a row of length stops, each with its own time estimate, which writes the choice into the
 * stored answers, saves and re-renders. The last builds a pill-shaped segment that calls back when
 * tapped. Theme brushes and fonts are looked up by key through Res, and text through T and Tf.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services.Config;

namespace lanneren.Views
{
    public sealed partial class ConfiguratorView : UserControl
    {
        private FrameworkElement OutsideTestPanel()
        {
            // Outer card, capped at 600 wide and left-aligned so it does not stretch across wide
            // windows.
            var p = new Border
            {
                Background = Res<Brush>("SwRowBrush"),
                BorderBrush = Res<Brush>("SwTileBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 14, 16, 16), Margin = new Thickness(0, 8, 0, 0),
                MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left,
            };
            var s = new StackPanel { Spacing = 10 };
            s.Children.Add(new TextBlock { Text = T("cfg_out_title2"), FontSize = 14, FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>("SwFgBrush") });
            // The chips go in a WrapPanel so they flow onto a second line when the card is too
            // narrow for all three.
            var keepWaiting = new WrapPanel();
            // Each entry is a path glyph, a text key and an accent flag; true picks the accent
            // brushes and false the warning brushes, for the chip background, icon and label
            // alike.
            foreach (var (glyph, key, accent) in new[]
            {
                ("M7,9 H17 A4,4 0 0 1 21,13 V14 A3,3 0 0 1 15.6,15.8 L14.5,14.5 H9.5 L8.4,15.8 A3,3 0 0 1 3,14 V13 A4,4 0 0 1 7,9 Z M8,11 V14 M6.5,12.5 H9.5 M15.5,12 H15.6 M17,13.5 H17.1", "cfg_out_b_live",     true),
                ("M12,3 A9,9 0 1 0 12.01,3 Z M12,7 V12 L15,14",                                                                 "cfg_out_b_norestart", true),
                ("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2",                                        "cfg_out_b_nooc",      false),
            })
            {
                var b = new Border { Background = Res<Brush>(accent ? "SwAccSoftBrush" : "SwWarnSoftBrush"), CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(10, 5, 12, 5), Margin = new Thickness(0, 0, 8, 6) };
                var r = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                r.Children.Add(Icon(glyph, 13, accent ? "SwAccBrush" : "SwWarnBrush", 1.8));
                r.Children.Add(new TextBlock { Text = T(key), FontSize = 12, FontFamily = Res<FontFamily>("SwFontSemiBold"), VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Res<Brush>(accent ? "SwAccHiBrush" : "SwWarnBrush") });
                b.Child = r;
                keepWaiting.Children.Add(b);
            }
            s.Children.Add(keepWaiting);
            s.Children.Add(new TextBlock { Text = T("cfg_out_text3"), FontSize = 12, Foreground = Res<Brush>("SwMutedBrush"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -2, 0, 2) });
            // A grid of two equal star columns, so both tiles in a row get the same width whatever
            // their text length.
            var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            (string Glyph, string Key, Action Go)[] stepTiles =
            {
                ("M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z", "system",
                    () => App.ResolveMainWindow()?.AppShell.NavigateToOptimizeSystem()),
                ("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20", "bios",
                    () => App.ResolveMainWindow()?.AppShell.NavigateToOptimizeBios()),
                ("M7,9 H17 A4,4 0 0 1 21,13 V14 A3,3 0 0 1 15.6,15.8 L14.5,14.5 H9.5 L8.4,15.8 A3,3 0 0 1 3,14 V13 A4,4 0 0 1 7,9 Z M8,11 V14 M6.5,12.5 H9.5 M15.5,12 H15.6 M17,13.5 H17.1", "games",
                    () => App.ResolveMainWindow()?.AppShell.NavigateToOptimizeGames()),
                ("M3,17 A9,9 0 0 1 21,17 M12,17 L16,11", "basic",
                    () => App.ResolveMainWindow()?.AppShell.NavigateToOptimizeBasic()),
                ("M12,3.5 L14.6,9 L20.5,9.6 L16,13.6 L17.3,19.5 L12,16.4 L6.7,19.5 L8,13.6 L3.5,9.6 L9.4,9 Z", "pro",
                    () => App.ResolveMainWindow()?.AppShell.NavigateToOptimizePro()),
                ("M12,4 L21,9 L12,14 L3,9 Z M3,13.5 L12,18.5 L21,13.5", "gpu",
                    () => App.ResolveMainWindow()?.AppShell.NavigateToOptimizeGpu()),
            };
            // The tiles fill the grid left to right, two per row, so the six entries make three
            // rows.
            for (int i = 0; i < stepTiles.Length; i++)
            {
                // A new auto-height row is added only on even indexes, once per pair. An odd count
                // would leave the last row with one tile in the left column.
                if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Go is the navigation action for this tile. It uses ?. on the main window, so the
                // click does nothing if no main window is resolved.
                var (glyph, key, go) = stepTiles[i];
                var tile = new Button
                {
                    Style = (Style)Resources["CfgSmallButton"],
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(10, 9, 10, 10),
                };
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // A 32x32 rounded square holds the 16 px icon, centred through an inner Border so
                // the icon keeps its own size.
                var icBx = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(9),
                    Background = Res<Brush>("SwAccSoftBrush"), VerticalAlignment = VerticalAlignment.Center };
                icBx.Child = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Child = Icon(glyph, 16, "SwAccBrush", 1.8) };
                row.Children.Add(icBx);
                var txt = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
                // Title and description both come from the tile key: "cfg_out_tile_" + key, with
                // "_d" added for the description, so each key needs both text entries.
                txt.Children.Add(new TextBlock { Text = T("cfg_out_tile_" + key), FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
                    Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap });
                txt.Children.Add(new TextBlock { Text = T("cfg_out_tile_" + key + "_d"), FontSize = 11,
                    Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left });
                Grid.SetColumn(txt, 1);
                row.Children.Add(txt);
                // A small trailing glyph in the third auto column, dimmed to match the description
                // text.
                var open = new FontIcon { Glyph = "\uE76C", FontSize = 11 };
                open.Foreground = Res<Brush>("SwDimBrush");
                open.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(open, 2); row.Children.Add(open);
                tile.Content = row;
                UiCursor.SetKind(tile, "Hand");
                // The screen-reader name is the tile title only; the description is not included.
                AutomationProperties.SetName(tile, T("cfg_out_tile_" + key));
                // The handler wraps go so every tile shares the same click shape, whatever the
                // action does.
                tile.Click += (_, __) => { go(); };
                // Placement is derived from the index: i / 2 gives the row and i % 2 the column.
                // For example i = 3 lands in row 1, column 1, and i = 4 in row 2, column 0.
                Grid.SetRow(tile, i / 2); Grid.SetColumn(tile, i % 2); grid.Children.Add(tile);
            }
            s.Children.Add(grid);
            p.Child = s;
            return p;
        }

        // ---------- everything else ---------------------------------------------------

        private FrameworkElement AdvancedPanel(ConfigAnswers a)
        {
            // So the collapsed header says whether anything is already set differently
            // from the defaults, without expanding it to find that out.
            int changed = AdvItems.Count(it => IsAdvChanged(a, it.prop));
            // The whole collapsed header is one button. The advanced items are not shown inline; a
            // click opens them in a dialog.
            var btn = new Button
            {
                Style = (Style)Resources["CfgSmallButton"],
                Padding = new Thickness(12, 6, 14, 7), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 0),
            };
            var hdr = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            hdr.Children.Add(new FontIcon { Glyph = "\uE713", FontSize = 13,
                Foreground = Res<Brush>("SwAccBrush"), VerticalAlignment = VerticalAlignment.Center });
            hdr.Children.Add(new TextBlock { Text = T("cfg_adv_title"), FontSize = 12.5,
                FontFamily = Res<FontFamily>("SwFontSemiBold"), VerticalAlignment = VerticalAlignment.Center });
            // Shows the changed count next to the total, e.g. 2 of 7 if two of seven advanced
            // items differ from their defaults.
            hdr.Children.Add(new TextBlock { Text = Tf("cfg_adv_count", changed, AdvItems.Length), FontSize = 12,
                Foreground = Res<Brush>("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center });
            btn.Content = hdr;
            AutomationProperties.SetAutomationId(btn, "CfgAdvToggle");
            AutomationProperties.SetName(btn, T("cfg_adv_title"));
            // The dialog is awaited inside an async lambda, so the click handler returns at the
            // first await while the dialog is still open.
            btn.Click += async (_, __) => await AdvancedDialogAsync(a);
            return btn;
        }

        // ---------- length -------------------------------------------

        private FrameworkElement LengthPicker(ConfigDiagnosis d)
        {
            // Reads the view's stored answers. The click handlers below write to this same object,
            // so the choice persists across renders.
            var a = _answers;
            // Clamps a stored length that is out of range to the first or last stop, so the
            // selection, the filled rail and the caption lookup always use a valid index.
            int cur = Math.Clamp(a.Length, 0, ConfigAnswers.Lengths.Length - 1);
            var s = new StackPanel { Spacing = 6, Margin = new Thickness(0, 6, 0, 2) };
            s.Children.Add(new TextBlock { Text = T("cfg_len_title"), FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>("SwMutedBrush") });
            // Each stop gets a star column of equal share in a track 108 px per stop, so every
            // column is 108 px wide; the rail maths below relies on that.
            var track = new Grid { Width = 108 * ConfigAnswers.Lengths.Length, HorizontalAlignment = HorizontalAlignment.Left };
            for (int c = 0; c < ConfigAnswers.Lengths.Length; c++)
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // the rail runs from the first stop's centre to the last; the filled part up to the chosen one
            var rail = new Rectangle { Height = 2 };
            rail.Fill = Res<Brush>("SwTileBorderBrush");
            rail.VerticalAlignment = VerticalAlignment.Top;
            // Inset 54 px, half a column, at each end, so the rail starts at the first stop's
            // centre and ends at the last stop's centre.
            rail.Margin = new Thickness(54, 10, 54, 0);
            rail.IsHitTestVisible = false;
            Grid.SetColumnSpan(rail, ConfigAnswers.Lengths.Length);
            track.Children.Add(rail);
            // At the first stop the filled part would have zero length, so it is skipped.
            if (cur > 0)
            {
                var filled = new Rectangle { Height = 2 };
                filled.Fill = Res<Brush>("SwAccBrush");
                filled.VerticalAlignment = VerticalAlignment.Top;
                filled.HorizontalAlignment = HorizontalAlignment.Left;
                // One 108 px step per stop passed. For example, with cur = 2 the fill runs from 54
                // to 270, which is the centre of the third column (2 * 108 + 54).
                filled.Width = cur * 108;
                filled.Margin = new Thickness(54, 10, 0, 0);
                // Both rail lines ignore pointer input, so they never get in the way of the stop
                // buttons.
                filled.IsHitTestVisible = false;
                Grid.SetColumnSpan(filled, ConfigAnswers.Lengths.Length);
                track.Children.Add(filled);
            }
            for (int i = 0; i < ConfigAnswers.Lengths.Length; i++)
            {
                // The loop variable is copied so each click handler keeps its own index rather
                // than the value i has after the loop.
                int idx = i;
                bool sel = i == cur;
                // Index 2 is marked as the default: its label stays semibold with the foreground
                // brush even when another stop is selected.
                bool isDefault = i == 2;
                // The estimate runs on a copy with only the length changed, so each stop shows its
                // own time without touching the real answers.
                var trial = CopyOf(a);
                trial.Length = i;
                var est = Configurator.Estimate(d, trial);
                // The two estimate parts are summed, divided by 60 and rounded up, with a floor of
                // 1. For example, a sum of 150 gives 3, and a sum of 0 still shows 1.
                int minutes = Math.Max(1, (int)Math.Ceiling((est.Item2 + est.Item3) / 60));
                var stop = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
                double dot = sel ? 20 : 14;
                // Stops before the selected one and the selected one itself are drawn filled,
                // matching the filled rail.
                bool lit = sel || i < cur;
                var ring = new Ellipse { Width = dot, Height = dot };
                // Margins are chosen so the ring always takes up 21 px of height: 20 + 1 + 0 when
                // selected and 14 + 4 + 3 otherwise. This keeps every label on the same baseline
                // and every ring centre at the same height.
                ring.Margin = new Thickness(0, sel ? 1 : 4, 0, sel ? 0 : 3);
                ring.HorizontalAlignment = HorizontalAlignment.Center;
                ring.Fill = Res<Brush>(lit ? "SwAccBrush" : "SwRowBrush");
                ring.Stroke = Res<Brush>(lit ? "SwAccBrush" : "SwTileBorderBrush");
                ring.StrokeThickness = sel ? 3 : 1.5;
                stop.Children.Add(ring);
                stop.Children.Add(new TextBlock { Text = T("cfg_len_" + ConfigAnswers.Lengths[i]), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                    FontFamily = Res<FontFamily>(sel || isDefault ? "SwFontSemiBold" : "SwFont"),
                    Foreground = Res<Brush>(sel ? "SwAccBrush" : isDefault ? "SwFgBrush" : "SwMutedBrush") });
                stop.Children.Add(new TextBlock { Text = Tf("cfg_len_min", minutes), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = Res<Brush>("SwDimBrush") });
                var pick = new Button
                {
                    Content = stop, Padding = new Thickness(0, 2, 0, 4),
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                    Background = new SolidColorBrush(Colors.Transparent), BorderBrush = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0),
                };
                // The screen-reader name combines the length label with its minute estimate, so
                // both are announced without reading the visual stack.
                AutomationProperties.SetName(pick, T("cfg_len_" + ConfigAnswers.Lengths[i]) + ", " + Tf("cfg_len_min", minutes));
                AutomationProperties.SetAutomationId(pick, "CfgLen" + i);
                // The pick is saved right away. Render then rebuilds the view, which recreates
                // this picker with the new selection and rail fill.
                pick.Click += (_, __) => { a.Length = idx; SaveState(); Render(); };
                Grid.SetColumn(pick, i);
                track.Children.Add(pick);
            }
            s.Children.Add(track);
            // The caption under the track describes the currently selected length, from the "_d"
            // variant of that stop's key.
            s.Children.Add(new TextBlock { Text = T("cfg_len_" + ConfigAnswers.Lengths[cur] + "_d"), Style = (Style)Resources["CfgCap"],
                TextWrapping = TextWrapping.Wrap, MaxWidth = 540, HorizontalAlignment = HorizontalAlignment.Left });
            return s;
        }

        // ---------- probe scope ------------------------------------------

        private Border ScopeSegment(string text, bool on, Action pick)
        {
            // A pill whose background, border and text brushes all switch on whether this segment
            // is the active one.
            var b = new Border
            {
                Background = Res<Brush>(on ? "SwAccSoftBrush" : "SwRowBrush"),
                BorderBrush = Res<Brush>(on ? "SwAccBrush" : "SwTileBorderBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(15), Padding = new Thickness(14, 6, 14, 6),
            };
            b.Child = new TextBlock { Text = text, FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"), VerticalAlignment = VerticalAlignment.Center,
                Foreground = Res<Brush>(on ? "SwAccBrush" : "SwFgBrush") };
            AutomationProperties.SetName(b, text);
            // Selection is handled through Tapped on a Border rather than a Button, and the pick
            // callback decides what changes.
            b.Tapped += (_, __) => pick();
            return b;
        }
    }
}
