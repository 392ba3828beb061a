/*
 * Drives the ranking tab of the benchmark view. It shows the board only to signed-in members,
 * debounces the search box and saves the board and "mine" options, and each of these resets
 * _rankPage before starting LoadRankAsync. For each loaded page it builds the pager and one card
 * per entry: medal or rank disc, avatar, name chips, hardware lines, per-part scores, the score
 * and date, and a details panel that is built the first time it is opened. The JSON helpers at the
 * end read optional BIOS and RAM fields into display strings, or null when a field is absent.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using lanneren.Engine;


namespace lanneren.Views {
    public sealed partial class BenchmarkView : UserControl {
        /* ---------------------------------------------------------- ranking - */

        /// <summary>Ranking is for signed-in members; guests see a sign-in
        /// prompt instead of a permanently empty board.</summary>
        private void ShowRanking() {
            try {
                // The one login flag sets the sign-in card and the board body to opposite states,
                // so exactly one of them is visible.
                var logged = lanneren.Services.Bench.BenchRanking.LoggedIn;
                RankLoginCard.Visibility = logged ? Visibility.Collapsed : Visibility.Visible;
                RankBody.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
                // Only the signed-in branch starts a load. The task is discarded, so ShowRanking
                // returns before the board is filled.
                if (logged) _ = LoadRankAsync();
            } catch (Exception) { }
        }

        /// <summary>Debounce typing into one query.</summary>
        private void RankSearch_TextChanged(object sender,
            Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) {
            // The timer is created on the first keystroke and reused after that.
            if (_searchTimer == null) _searchTimer = DispatcherQueue.CreateTimer();
            _searchTimer.Stop();
            _searchTimer.Interval = TimeSpan.FromMilliseconds(450);
            _searchTimer.IsRepeating = false;
            // Removing the handler before adding it keeps a single SearchTick subscription however
            // many keystrokes arrive. Without the removal, each keystroke would add another
            // handler and one tick would start several loads.
            _searchTimer.Tick -= SearchTick; _searchTimer.Tick += SearchTick;
            // Every keystroke restarts the 450 ms wait, so only the pause after the last key
            // fires. For example, typing three letters 100 ms apart gives one load, 450 ms after
            // the third letter.
            _searchTimer.Start();
        }

        private void SearchTick(Microsoft.UI.Dispatching.DispatcherQueueTimer t, object o) {
            // A new query starts again from page 1, because the old page number may lie past the
            // end of the filtered board.
            t.Stop(); _rankPage = "1"; _ = LoadRankAsync();
        }

        /// <summary>Remember suite/board/mine between visits.</summary>
        private void RankOption_Changed(object sender, RoutedEventArgs e) {
            try {
                // Suite/Options are built on first load; until then this fires
                // with nothing to remember.
                if (_suiteSync || RankingScroll?.Visibility != Visibility.Visible) return;
                // Only a change that comes from the suite box sets _suitePicked. Board and "mine"
                // changes leave it as it is.
                if (sender == (object)RankSuite) _suitePicked = true;
                // The stored board is replaced only when the selection is a ComboBoxItem with a
                // string Tag. Otherwise the previously saved board stays.
                if (RankBoard.SelectedItem is Microsoft.UI.Xaml.Controls.ComboBoxItem ci
                    && ci.Tag is string bt)
                    lanneren.Services.Bench.BenchRanking.Local.Board = bt;
                lanneren.Services.Bench.BenchRanking.Local.Mine = RankMine.IsChecked == true;
                lanneren.Services.Bench.BenchRanking.Local.Save();
                // The options are saved before the reload, so the new query and the next visit
                // both see the same choice.
                _rankPage = "1"; _ = LoadRankAsync();
            } catch (Exception ex) { lanneren.Core.LiveTraceLog.Log("ranking", ex.Message); }
        }

        /// <summary>Open a page of the board; "me" opens the one with my entry.</summary>
        private void GoRankPage(string page) {
            // The page is a string so it can carry "me" as well as a number.
            _rankPage = page; _ = LoadRankAsync();
            // Jumps to the top without animation (the last argument disables it), so the new page
            // is read from its first row.
            RankingScroll.ChangeView(null, 0, null, true);
        }

        /// <summary>My car: last benched CPU (+GPU) from the local vault, else
        /// the live probe. Null when nothing can say.</summary>
        private static (string? cpu, string? gpu) MyHardware() {
            // Takes the first "bench" record that has a CPU name, in the order BenchVault.All
            // returns them.
            var last = lanneren.Services.Bench.BenchVault.All()
                .FirstOrDefault(r => r.Kind == "bench" && r.Cpu.Length > 0);
            // An empty GPU name from the record becomes null rather than an empty string.
            if (last != null) return (last.Cpu, last.Gpu.Length > 0 ? last.Gpu : null);
            // The live probe supplies only the CPU. Any exception while reading it gives (null,
            // null).
            try { return (HwProfile.Current.CpuName, null); }
            catch { return (null, null); }
        }

        /// <summary>bench.1265: where you fell to. You are not on this page, so
        /// one tap takes you to the page that holds you.</summary>
        private Microsoft.UI.Xaml.FrameworkElement RankGap(int myPage) {
            // A centred row of a muted "• • •" and a link that names the page holding the entry.
            var row = new Microsoft.UI.Xaml.Controls.StackPanel {
                Orientation = Orientation.Horizontal, Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock {
                Text = "• • •", FontSize = 14,
                Foreground = Res<Brush>("SwMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var go = new Microsoft.UI.Xaml.Controls.HyperlinkButton {
                Content = Tf("rank_go_mine", myPage.ToString(Cul)),
                FontSize = 12, Padding = new Thickness(4, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The link passes "me", not myPage, so the load resolves the page holding the entry at
            // the moment it is clicked.
            go.Click += (_, __) => GoRankPage("me");
            row.Children.Add(go);
            return row;
        }

        private void BuildPager(lanneren.Services.Bench.BenchRankPage page) {
            RankPager.Children.Clear();
            // With zero or one page the pager stays empty, since the earlier Clear already removed
            // the old buttons.
            if (page.Pages <= 1) return;
            var cur = page.Page; var last = page.Pages;
            // The previous button is disabled on page 1. Its target there would be "0", but it
            // cannot be clicked.
            RankPager.Children.Add(PageButton("‹", (cur - 1).ToString(Cul), cur > 1, false, T("rank_prev")));
            // The SortedSet removes duplicates and keeps the pages in order. At the edges it holds
            // 0 or last+1, and the filter below drops those.
            var show = new SortedSet<int> { 1, last, cur - 1, cur, cur + 1 };
            // The member's own page is always offered, even when it is far from the current page.
            if (page.MyPage is int mp) show.Add(mp);
            var prev = 0;
            foreach (var p in show.Where(p => p >= 1 && p <= last)) {
                // A "…" marks any jump of more than one page. For example, cur=5, last=12, mine=9
                // gives {1,4,5,6,9,12}, which renders as 1 … 4 5 6 … 9 • … 12.
                if (p - prev > 1) RankPager.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock {
                    Text = "…", Foreground = Res<Brush>("SwMutedBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 2, 0)
                });
                // MyPage is a nullable int, so with no own entry this comparison is false for
                // every page.
                var isMine = page.MyPage == p;
                // The own page gets a " •" suffix and a localised description. The highlighted
                // button is the one whose number equals cur.
                var b = PageButton(p.ToString(Cul) + (isMine ? " •" : ""), p.ToString(Cul), true, p == cur,
                    isMine ? Tf("rank_page_mine", p.ToString(Cul)) : null);
                if (isMine) ToolTipService.SetToolTip(b, T("rank_page_mine_tip"));
                RankPager.Children.Add(b);
                prev = p;
            }
            // The next button is disabled on the last page.
            RankPager.Children.Add(PageButton("›", (cur + 1).ToString(Cul), cur < last, false, T("rank_next")));
        }

        private Border RankCard(lanneren.Services.Bench.BenchRankRow r, string suite,
                                string board, IReadOnlyDictionary<string, int> mine) {
            // RankCard builds one board entry. The board argument picks which part score is
            // highlighted, and suite and mine are handed on to the details panel.
            var top = Res<Brush>("SwFgBrush");
            var dim = Res<Brush>("SwDimBrush");

            var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
            // Four columns: a 44-wide badge, a 40-wide avatar, the body taking the remaining
            // width, and the score column sized to its content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The badge stays in column 0 because no column is set for it.
            grid.Children.Add(RankBadge(r.Rank));
            var av = RankAvatar(r, 38);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(av, 1);
            grid.Children.Add(av);

            var body = new Microsoft.UI.Xaml.Controls.StackPanel {
                Spacing = 2, VerticalAlignment = VerticalAlignment.Center
            };
            var nameLine = new Microsoft.UI.Xaml.Controls.StackPanel {
                Orientation = Orientation.Horizontal, Spacing = 8
            };
            // Anonymous entries get the localised anonymous label before the name and are drawn in
            // the muted colour.
            nameLine.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock {
                Text = r.Anon ? T("rank_anon") + " " + r.Name : r.Name,
                FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 13.5,
                Foreground = r.Anon ? Res<Brush>("SwMutedBrush") : top,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The "you" chip and the accent border further down both follow the server's Me flag.
            if (r.Me) nameLine.Children.Add(Chip(T("rank_you"), "SwAccSoftBrush", "SwAccBrush"));
            if (r.Tie) { // bench.1249: section 8 — the server decided this
                var tie = Chip(T("rank_tie"), "SwRowBrush", "SwWarnBrush");
                ToolTipService.SetToolTip(tie, T("rank_tie_tip"));
                nameLine.Children.Add(tie);
            }
            body.Children.Add(nameLine);

            body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock {
                Text = r.Cpu + (r.Gpu.Length > 0 ? "  ·  " + r.Gpu : ""),
                FontSize = 12, Foreground = top, TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Empty fields are dropped before the join, so no stray separators appear. When all
            // three fields are empty, the line is left out.
            var memBits = new[] { r.Ram, r.RamIc, r.Board }.Where(s => s.Length > 0);
            var memLine = string.Join("  ·  ", memBits);
            if (memLine.Length > 0)
                body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock {
                    Text = memLine, FontSize = 11.5, Foreground = dim,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

            // Rows with zero or one part score show no breakdown line.
            if (r.Parts.Count > 1) {
                var parts = new Microsoft.UI.Xaml.Controls.TextBlock {
                    FontSize = 11.5, Foreground = dim,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                };
                var first = true;
                // RankParts fixes the display order. Parts the row lacks are skipped, and the flag
                // adds the three-space gap only between entries that are actually shown.
                foreach (var (key, _) in RankParts) {
                    if (!r.Parts.TryGetValue(key, out var pts)) continue;
                    if (!first) parts.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run {
                        Text = "   "
                    });
                    first = false;
                    // The part whose key equals the selected board is drawn in the accent colour
                    // and semibold. All other parts are muted.
                    var o = key == board;
                    parts.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run {
                        Text = T("rank_s_" + key) + " "
                    });
                    var rn = new Microsoft.UI.Xaml.Documents.Run { Text = pts.ToString("N0", Cul) };
                    if (o) { rn.Foreground = Res<Brush>("SwAccBrush");
                        rn.FontFamily = Res<FontFamily>("SwFontSemiBold"); }
                    else rn.Foreground = Res<Brush>("SwMutedBrush");
                    parts.Inlines.Add(rn);
                }
                body.Children.Add(parts);
            }
            // The BIOS chip row is added only when BiosChips produced at least one chip.
            var biosChips = BiosChips(r.Bios);
            if (biosChips.Children.Count > 0) body.Children.Add(biosChips);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(body, 2);
            grid.Children.Add(body);

            var right = new Microsoft.UI.Xaml.Controls.StackPanel {
                Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The score column holds the score, the date and the details toggle, all
            // right-aligned.
            right.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock {
                Text = Pts(r.Score), FontFamily = Res<FontFamily>("SwFontBold"),
                FontSize = 18, Foreground = top, HorizontalAlignment = HorizontalAlignment.Right
            });
            // Tied rows show the full local date and time ("G"), other rows only the short date
            // ("d").
            right.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock {
                Text = r.At.ToLocalTime().ToString(r.Tie ? "G" : "d", Cul), // server's tied flag, not the local number
                FontSize = 11, Foreground = dim, HorizontalAlignment = HorizontalAlignment.Right
            });
            var chev = new Microsoft.UI.Xaml.Controls.TextBlock {
                Text = T("rank_details") + "  ▾", FontSize = 11,
                Foreground = Res<Brush>("SwAccBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 3, 0, 0)
            };
            right.Children.Add(chev);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(right, 3);
            grid.Children.Add(right);

            // The full sheet, behind the chevron.
            var det = new Microsoft.UI.Xaml.Controls.StackPanel {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(108, 12, 0, 4), Spacing = 12
            };

            // The details panel sits under the grid in a single column. Its 108 left margin equals
            // 44 + 40 + two 12 spacings, which lines it up with the body column.
            var col = new Microsoft.UI.Xaml.Controls.StackPanel();
            col.Children.Add(grid);
            col.Children.Add(det);

            var border = new Border {
                Style = Res<Style>("SwCard"),
                Padding = new Thickness(12, 10, 16, 10), Child = col
            };
            // The member's own card is outlined in the accent colour.
            if (r.Me) border.BorderBrush = Res<Brush>("SwAccBrush");
            // Screen readers announce rank, name, score, CPU and GPU as one name for the whole
            // card.
            AutomationProperties.SetName(border,
                $"{r.Rank}. {r.Name}, {Pts(r.Score)}, {r.Cpu}, {r.Gpu}");
            // Only the header grid handles taps, so clicks inside the open details do not collapse
            // them.
            grid.Tapped += (_, __) => {
                var open = det.Visibility != Visibility.Visible;
                // The details (part scores against mine, PC, raw figures, BIOS) are built on first open.
                if (open && det.Children.Count == 0) FillRankDetails(det, r, suite, mine);
                det.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                // Only the label changes between show and hide; the ▾ glyph stays the same.
                chev.Text = (open ? T("rank_details_hide") : T("rank_details")) + "  ▾";
            };
            return border;
        }

        /// <summary>Position badge: a gold medal for 1st, silver for 2nd, a
        /// copper one for 3rd, a plain disc for the rest.</summary>
        private static Microsoft.UI.Xaml.FrameworkElement RankBadge(int rank) {
            // Ranks 0, negative, and 4 and above get a plain disc. The font shrinks as the number
            // grows: 99 gets 16, 100 to 999 get 13, and 1000 and above get 11.
            if (rank < 1 || rank > 3) {
                return new Border {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
                    Background = Res<Brush>("SwRowBrush"), VerticalAlignment = VerticalAlignment.Center,
                    Child = new Microsoft.UI.Xaml.Controls.TextBlock {
                        Text = rank.ToString(Cul), FontFamily = Res<FontFamily>("SwFontBold"),
                        FontSize = rank < 100 ? 16 : rank < 1000 ? 13 : 11,
                        Foreground = Res<Brush>("SwMutedBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
            }
            // Tinted fill, border and number, so the mark reads as a medal
            // rather than another chip.
            var c = Medal[rank - 1];
            // For ranks 1 to 3, Medal is indexed by rank − 1, so rank 1 reads entry 0. This one
            // colour drives the trophy stroke and the number.
            var brush = new Microsoft.UI.Xaml.Media.SolidColorBrush(c);

            // Trophy over a little stand, with the number below it.
            var content = new Microsoft.UI.Xaml.Controls.StackPanel {
                Spacing = 0,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // The trophy outline is parsed from path markup and uniformly stretched into an 18 by
            // 18 box.
            content.Children.Add(new Microsoft.UI.Xaml.Shapes.Path {
                Data = (Microsoft.UI.Xaml.Media.Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Microsoft.UI.Xaml.Media.Geometry), "M8,4 H16 V9 A4,4 0 0 1 8,9 Z M8,5.5 H5 V7 A3,3 0 0 0 8,10 M16,5.5 H19 V7 A3,3 0 0 1 16,10 M12,13 V17 M8.5,20 H15.5 M9.5,17 H14.5 V20 H9.5 Z"),
                Stroke = brush, StrokeThickness = 1.8,
                StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round,
                StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                Width = 18, Height = 18, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock {
                Text = rank.ToString(Cul), FontSize = 11, FontFamily = Res<FontFamily>("SwFontBold"),
                Foreground = brush, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0) // the drawn stand has its own bottom pad
            });
            // The fill and the edge reuse the medal colour with alpha 0x26 (about 15%) and 0x5A
            // (about 35%), which gives a tinted tile with a stronger rim.
            var badge = new Border {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x26, c.R, c.G, c.B)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x5A, c.R, c.G, c.B)),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
                Child = content
            };
            // The accessible name is only the number, because the drawn trophy carries no text.
            AutomationProperties.SetName(badge, rank.ToString(Cul));
            return badge;
        }

        /// <summary>Round face: initials over a deterministic tint. An
        /// account's own avatar fills the ring once it has loaded.</summary>
        private static Microsoft.UI.Xaml.FrameworkElement RankAvatar(lanneren.Services.Bench.BenchRankRow r, double size) {
            // Anonymous entries get a neutral person glyph with no name or image.
            if (r.Anon) return new Border {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                Background = Res<Brush>("SwRowBrush"), VerticalAlignment = VerticalAlignment.Center,
                Child = Icon("M12,4 A4,4 0 1 1 11.99,4 Z M4.5,20.5 C5.5,15 18.5,15 19.5,20.5",
                    size * 0.5, "SwMutedBrush", 1.6)
            };
            // Your own tile keeps the accent ring.
            Brush ring = r.Me ? Res<Brush>("SwAccBrush")
                              : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
            // A preset avatar is drawn straight away; a published image is
            // loaded afterwards over the initials tile.
            var pre = r.Av.StartsWith("preset:", StringComparison.Ordinal);
            // A "preset:" avatar is passed to Build whole. Any other value is passed as null, so
            // the initials tile is drawn first.
            var g = lanneren.Engine.Windows.FriendAvatar.Build(r.Name, ring, size,
                "me", pre ? r.Av : null);
            // The image is loaded only for a non-empty, non-preset avatar, and only when the
            // tile's first child is the Ellipse it will paint.
            if (!pre && r.Av.Length > 0 && g.Children.Count > 0
                && g.Children[0] is Microsoft.UI.Xaml.Shapes.Ellipse face) {
                // The dispatcher queue is read here on the UI thread and handed to the background
                // task, which uses it to put the loaded image on the face.
                var queue = g.DispatcherQueue;
                // The upgrade runs off the UI thread and its task is discarded, so the card is
                // returned without waiting for it.
                _ = System.Threading.Tasks.Task.Run(() =>
                    lanneren.Engine.Windows.FriendAvatar.TryUpgradeAsync(r.Av, face, queue));
            }
            return g;
        }

        /* ------------------------------------------------------------ helpers */
        private static Border Chip(string text, string bg, string fg) => new Border {
            Background = Res<Brush>(bg), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = new Microsoft.UI.Xaml.Controls.TextBlock {
                Text = text, FontSize = 10.5,
                FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>(fg)
            }
        };

        /// <summary>One detail line, empty when the BIOS didn't report the field.</summary>
        private static string? Val(JsonElement? obj, string key) {
            // Val returns null when the parent is missing or not an object, or when the key is
            // absent.
            if (obj is not JsonElement o || o.ValueKind != JsonValueKind.Object
                || !o.TryGetProperty(key, out var v)) return null;
            // Numbers use "0.###": 1.25 gives "1.25", 3.0 gives "3" and 1.23456 gives "1.235".
            // Empty strings, arrays, objects and JSON null give null, and booleans map to the
            // localised on/off words.
            return v.ValueKind switch {
                JsonValueKind.Number => v.GetDouble().ToString("0.###", Cul),
                JsonValueKind.String => v.GetString() is { Length: > 0 } s ? s : null,
                JsonValueKind.True => T("rank_d_on"),
                JsonValueKind.False => T("rank_d_off"),
                _ => null
            };
        }

        private static JsonElement? Sub(JsonElement? bios, string key) {
            // Sub returns the nested value only when it is itself an object, so Val callers can
            // pass the result straight on.
            if (bios is JsonElement b && b.ValueKind == JsonValueKind.Object
                && b.TryGetProperty(key, out var s) && s.ValueKind == JsonValueKind.Object)
                return s;
            return null;
        }

        private static string? Timings(JsonElement? ram) {
            var cl = Val(ram, "cl");
            // Without a CL value there is no timing string at all.
            if (cl == null) return null;
            // Missing later timings are dropped rather than left blank. For example, cl 16, rcd
            // 18, no rp and ras 36 give "16-18-36".
            return string.Join("-", new[] { cl, Val(ram, "rcd"), Val(ram, "rp"), Val(ram, "ras") }
                .Where(x => x != null));
        }

    }
}
