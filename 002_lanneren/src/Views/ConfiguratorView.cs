/*
 * Builds pieces of the configurator's pre-check screen in code: a banner naming the background
 * programs that this run auto-paused, a BIOS/firmware card, recommendation rows, and a hardware
 * card with RAM modules and CPU/GPU temperature tiles. The methods read the fields _picks,
 * _pauseAdded and _bios and use the class's helpers for resources, text and card chrome. Adaptive
 * is the shared layout helper that puts two panes side by side, or stacks them when the grid is
 * narrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Services.Config;

namespace lanneren.Views;

public sealed partial class ConfiguratorView
{
    /// 이번(최근) 적용에서 자동 일시정지한 배경 프로그램 안내 줄 — 목록(없으면 없음 문구) + 일시정지 목록 열기 링크.
    private FrameworkElement PauseDone()
    {
        // 배경 프로그램 표(_picks) 가운데 이번에 자동 일시정지한 이름(_pauseAdded)과 겹치는 것의 제목만.
        List<string> done = _picks.Where(p => _pauseAdded.Contains(p.P.Name, StringComparer.OrdinalIgnoreCase))
            .Select(p => p.P.Title).ToList();
        Border b = new()
        {
            Background = Res<Brush>("SwAccSoftBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
        };
        // Three columns: the icon and the link size to their content, and the star column takes
        // the rest so the text wraps instead of pushing the link off.
        Grid g = new() { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // No column is set on the icon, so it sits in column 0.
        g.Children.Add(Icon("M5,12.5 L10,17 L19,7.5", 16, "SwAccBrush", 2.2));
        StackPanel stack = new() { Spacing = 2 };
        // If two auto-paused titles match, say "A" and "B", the format string gets "A, B"; if none
        // match, the fixed none message is shown instead.
        stack.Children.Add(new TextBlock
        {
            Text = done.Count > 0 ? Tf("cfg_pre_bg_added", string.Join(", ", done)) : T("cfg_pre_bg_added_none"),
            FontSize = 13, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwFgBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = T("cfg_pre_bg_added_hint"), FontSize = 12,
            Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(stack, 1);
        g.Children.Add(stack);
        HyperlinkButton link = new()
        {
            Content = T("cfg_pre_bg_open"), Padding = new Thickness(0), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The click runs inside Safe under the tag "OpenPauseList"; if no main window resolves,
        // the null-conditional skips navigation.
        link.Click += (_, _) => Safe(() =>
        {
            App.ResolveMainWindow()?.AppShell.NavigateToOptimizePro();
        }, "OpenPauseList");
        Grid.SetColumn(link, 2);
        g.Children.Add(link);
        b.Child = g;
        return b;
    }

    /// BIOS/펌웨어 카드 — 무료(Pro 미보유) 안내 또는 실 점검 결과/피드백 문구.
    private Border BiosCard(ConfigDiagnosis? d)
    {
        // A finished diagnosis without Pro returns the free notice early, so _bios is never read
        // on that path.
        if (d != null && !d.Pro)
        {
            Border fb = Card(false);
            StackPanel stack = new() { Spacing = 12 };
            stack.Children.Add(Head("M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z",
                T("cfg_pre_bios_title"), T("cfg_pre_bios_free"), 42));
            fb.Child = stack;
            return fb;
        }
        // tips stays null while _bios is not loaded yet.
        List<PcTip>? tips = _bios == null ? null : ConfigPrecheck.BiosTips(_bios);
        // The busy text covers both d and _bios being null, so tips is only dereferenced when
        // _bios is set. An empty list gets the unread text and a non-empty list gets the normal
        // text. If d is null but _bios is set, the header says busy while the rows still render.
        string sub = d == null || _bios == null ? T("cfg_pre_bios_busy")
            : tips.Count == 0 ? T("cfg_pre_bios_unread") : T("cfg_pre_bios_text");
        return TipsCard("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20",
            T("cfg_pre_bios_title"), sub, tips, T("cfg_pre_bios_foot"));
    }

    /// 제목+권고 목록 카드. tips가 null이거나 비었으면 머리줄만.
    private Border TipsCard(string icon, string title, string sub, List<PcTip>? tips, string foot)
    {
        Border card = Card(false);
        StackPanel stack = new() { Spacing = 12 };
        stack.Children.Add(Head(icon, title, sub, 42));
        // The footer caption appears only together with rows, so a header-only card has no stray
        // footnote.
        if (tips != null && tips.Count > 0)
        {
            StackPanel rows = new();
            // Passing i > 0 gives every row except the first a top divider line.
            for (int i = 0; i < tips.Count; i++)
                rows.Children.Add(TipRow(tips[i], i > 0));
            stack.Children.Add(rows);
            stack.Children.Add(new TextBlock { Text = foot, Style = (Style)Resources["CfgCap"] });
        }
        card.Child = stack;
        return card;
    }

    /// 권고 한 줄 = [제목 · 현재 설정] [수준 배지] + [이유(변경 권고면 권장값)]. 첫 줄이 아니면 위에 구분선.
    private static FrameworkElement TipRow(PcTip tip, bool divider)
    {
        string lv; string lvBrush;
        // Maps the level to a text key and a badge brush. Change and Wrong share the same label
        // and the warning brush, and any level not listed falls to the unknown label with the dim
        // brush.
        switch (tip.Level)
        {
            case TipLevel.Ok: (lv, lvBrush) = ("cfg_pre_lv_ok", "SwAccBrush"); break;
            case TipLevel.Change: case TipLevel.Wrong: (lv, lvBrush) = ("cfg_pre_lv_change", "SwWarnBrush"); break;
            case TipLevel.Consider: (lv, lvBrush) = ("cfg_pre_lv_consider", "SwMutedBrush"); break;
            case TipLevel.Test: (lv, lvBrush) = ("cfg_pre_lv_test", "SwMutedBrush"); break;
            case TipLevel.Info: (lv, lvBrush) = ("cfg_pre_lv_info", "SwMutedBrush"); break;
            default: (lv, lvBrush) = ("cfg_pre_lv_unknown", "SwDimBrush"); break;
        }
        Grid row = new()
        {
            ColumnSpacing = 10, RowSpacing = 2,
            Padding = new Thickness(0, 8, 0, 8),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // t1 and the badge fill row 0, and the body below spans both columns.
        TextBlock t1 = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        t1.Inlines.Add(new Run { Text = tip.Title, FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwFgBrush") });
        t1.Inlines.Add(new Run { Text = "  ·  " + tip.Current, Foreground = Res<Brush>("SwMutedBrush") });
        row.Children.Add(t1);
        Border badge = Badge(T(lv), lvBrush);
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        row.Children.Add(badge);
        // The recommended value is appended only for Change or Wrong when it is non-empty. For
        // example, Why "X" with Recommended "Y" becomes "X " plus the formatted recommendation;
        // other levels show Why alone.
        string body = tip.Why + (tip.Level is TipLevel.Change or TipLevel.Wrong && tip.Recommended.Length > 0
            ? " " + Tf("cfg_pre_rec", tip.Recommended) : "");
        TextBlock t2 = new() { Text = body, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(t2, 1);
        Grid.SetColumnSpan(t2, 2);
        // Two auto-height rows hold the title with its badge, then the reason text.
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.Children.Add(t2);
        // The divider is a Border with only a 1-pixel top edge, wrapped around the row.
        if (!divider) return row;
        return new Border
        {
            BorderBrush = Res<Brush>("SwLineBrush"), BorderThickness = new Thickness(0, 1, 0, 0),
            Child = row,
        };
    }

    /// 하드웨어 카드 — RAM 슬롯·모듈 현황과 CPU·GPU 온도 점검 타일.
    private Border HardwareCard(ConfigDiagnosis d)
    {
        Border outer = Card(false);
        StackPanel stack = new() { Spacing = 16 };
        stack.Children.Add(Head("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2",
            T("cfg_hw_title"), T("cfg_hw_sub"), 42));

        stack.Children.Add(SubTitle(T("")));
        // The RAM board and module list appear only when the layout has at least one slot, side by
        // side when the grid is 620 or wider.
        if (d.Ram != null && d.Ram.Slots.Count > 0)
            stack.Children.Add(Adaptive(RamSlotsBoard.Build(d.Ram), ModuleList(d.Ram), 620, 20));
        else
            stack.Children.Add(new TextBlock { Text = T(""), Style = (Style)Resources["CfgCap"] });

        StackPanel temp = new() { Spacing = 4 };
        temp.Children.Add(SubTitle(T("cfg_hw_temp")));
        temp.Children.Add(new TextBlock { Text = T(""), Style = (Style)Resources["CfgCap"] });
        stack.Children.Add(temp);
        // The CPU and GPU tiles share the same 620 breakpoint, with a tighter 12 gap.
        stack.Children.Add(Adaptive(
            TestTile(d, HeatPart.Cpu),
            TestTile(d, HeatPart.Gpu), 620, 12));
        stack.Children.Add(new TextBlock { Text = T(""), Style = (Style)Resources["CfgCap"] });

        outer.Child = stack;
        return outer;
    }

    /// 소제목(작은 굵은 글씨).
    private static TextBlock SubTitle(string text) => new()
    {
        Text = text, FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 13.5,
        Foreground = Res<Brush>("SwFgBrush"),
    };

    // 좁아짐(fold) 대응: 두 칸을 breakpoint 폭 밑에서는 가로로 넘치지 않도록 세로로 쌓습니다.
    private static Grid Adaptive(FrameworkElement a, FrameworkElement b, double breakpoint, double gap = 12)
    {
        // Both columns start as equal star widths, and neither child has a column or row set
        // before apply runs.
        Grid g = new() { ColumnSpacing = gap, RowSpacing = gap };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.Children.Add(a);
        g.Children.Add(b);
        void apply(double width)
        {
            // A width of 0 or less returns at once, so the apply(0) call changes nothing and
            // placement waits for the first SizeChanged.
            if (width <= 0) return;
            // With breakpoint 620, a width of 500 collapses column 1 to 0 and moves b under a in
            // column 0, row 1. A width of 800 puts b back in column 1, row 0.
            bool narrow = width < breakpoint;
            g.ColumnDefinitions[1].Width = narrow
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(b, narrow ? 0 : 1);
            // a always stays at row 0, column 0, so only b moves between layouts.
            Grid.SetRow(a, 0);
            Grid.SetRow(b, narrow ? 1 : 0);
        }
        apply(0);
        // Runs on every resize, so the layout switches back and forth as the width crosses the
        // breakpoint.
        g.SizeChanged += (_, e) => apply(e.NewSize.Width);
        return g;
    }

    // 장착된 모듈 한 줄씩(슬롯 이름 · 모델명 · 용량 GB · 속도 MHz · 종류).
    private static FrameworkElement ModuleList(RamLayout ram)
    {
        StackPanel stack = new() { Spacing = 8 };
        // Only filled slots get a row; if none are filled, the stack is returned empty.
        foreach (RamSlot s in ram.Slots.Where(x => x.Filled))
        {
            Border row = new()
            {
                Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9),
            };
            Grid g = new() { ColumnSpacing = 12 };
            // A fixed 30-pixel column keeps the slot names aligned across rows.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(new TextBlock
            {
                Text = s.Name, FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 13,
                Foreground = Res<Brush>("SwAccBrush"), VerticalAlignment = VerticalAlignment.Center,
            });
            StackPanel info = new() { Spacing = 1 };
            // Trim drops the joining space when the maker or part is empty; if both are empty, the
            // trimmed result is "" and "-" is shown.
            string model = (s.Maker + " " + s.Part).Trim();
            info.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(model) ? "-" : model,
                FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>("SwFgBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // For example, 16 GB with speed 0 and no kind gives "16 GB", while speed 3200 gives
            // "16 GB · 3200 MHz".
            List<string> meta = new() { s.Gb.ToString() + " GB" };
            if (s.Mhz > 0) meta.Add(s.Mhz.ToString() + " MHz");
            // Info may be null, and the kind is added only when it has text.
            string? kind = s.Info?.Kind;
            if (kind is { Length: > 0 }) meta.Add(kind);
            info.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", meta), FontSize = 11.5, Foreground = Res<Brush>("SwMutedBrush"),
            });
            Grid.SetColumn(info, 1);
            g.Children.Add(info);
            row.Child = g;
            stack.Children.Add(row);
        }
        return stack;
    }

}
