/*
 * Builds a RAM slot board as WinUI elements from a RamLayout, creating a new element tree on each
 * call and keeping no state. Build groups slots by channel into side-by-side columns and draws
 * each slot with Stick, which sets the slot's accessible name and a tooltip built by TipContent.
 * Under the board, Build always adds the verdict row from Verdict, and adds the MixedWarning box
 * only when the layout is flagged as mixed. Every brush and font is fetched from application
 * resources by key, and every caption is a localized string fetched by key.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services.Config;

namespace lanneren.Views;

/// <summary>
/// Plan vizual al sloturilor RAM: câte un DIMM pe slot, grupate pe canal,
/// cu verdictul de upgrade dedesubt și, la nevoie, avertismentul de amestec.
/// </summary>
internal static class RamSlotsBoard {

    /// <summary>
    /// The cast is direct, so a resource stored under this key with another type throws
    /// InvalidCastException instead of yielding null.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.Resources[key];
    private static string T(string key) => LangExtension.Get(key);

    public static FrameworkElement Build(RamLayout ram) {
        StackPanel panel = new StackPanel { Spacing = 10 };

        Border board = new Border {
            Background = Res<Brush>("SwRowBrush"), BorderBrush = Res<Brush>("SwTileBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 10)
        };

        // Canalele ies ca grupe, în rând: orizontal, cum sunt DIMM-urile pe placă.
        StackPanel layout = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center };
        // GroupBy keeps channels in order of first appearance, and keeps each channel's slots in
        // their original order. For example, slots A1(A), B1(B), A2(A) give two columns: A with A1
        // and A2, then B with B1.
        foreach (IGrouping<string, RamSlot> group in ram.Slots.GroupBy(x => x.Channel)) {
            StackPanel col = new StackPanel { Spacing = 6 };
            // Slots with an empty channel string form one group that is drawn without a caption.
            if (group.Key.Length > 0)
                col.Children.Add(new TextBlock {
                    Text = string.Format(T("cfg_ram_channel"), group.Key),
                    FontSize = 10.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
                    Foreground = Res<Brush>("SwDimBrush"), HorizontalAlignment = HorizontalAlignment.Center
                });
            StackPanel sticks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (RamSlot slot in group) sticks.Children.Add(Stick(slot));
            col.Children.Add(sticks);
            layout.Children.Add(col);
        }
        board.Child = layout;
        panel.Children.Add(board);

        // The verdict is always shown, while the warning box depends only on ram.Mixed and not on
        // the verdict level.
        panel.Children.Add(Verdict(ram));
        if (ram.Mixed) panel.Children.Add(MixedWarning(ram));

        return panel;
    }

    /// <summary>Un slot DIMM: cel plin are contactele în culoarea de accent,
    /// cel gol doar o tăietură subțire.</summary>
    private static FrameworkElement Stick(RamSlot slot) {
        // The fixed width gives every slot column the same width, whatever the length of its name
        // or size label.
        StackPanel wrap = new StackPanel { Spacing = 3, Width = 36 };
        Border body = new Border {
            Width = 22, Height = 92, CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Center, BorderThickness = new Thickness(1.5),
            BorderBrush = Res<Brush>(slot.Filled ? "SwAccBrush" : "SwLineBrush"),
            Background = slot.Filled ? Res<Brush>("SwAccSoftBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent)
        };
        // A filled slot gets five accent-coloured pin blocks stacked in the middle, and an empty
        // one gets a thin vertical slit instead.
        if (slot.Filled) {
            StackPanel pins = new StackPanel {
                Spacing = 4, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            for (int i = 0; i < 5; i++)
                pins.Children.Add(new Border {
                    Width = 11, Height = 9, CornerRadius = new CornerRadius(2),
                    Background = Res<Brush>("SwAccBrush"), Opacity = 0.7
                });
            body.Child = pins;
        } else {
            // Slotul gol — o tăietură subțire pe mijloc.
            body.Child = new Border {
                Width = 3, Margin = new Thickness(0, 8, 0, 8), CornerRadius = new CornerRadius(2),
                Background = Res<Brush>("SwLineBrush"), HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        // Numele accesibil al slotului: nume, fabricant și model, mărime, viteză.
        string tip = slot.Filled
            ? string.Join(" · ", new[] {
                slot.Name, (slot.Maker + " " + slot.Part).Trim(),
                slot.Gb + " GB", slot.Mhz > 0 ? slot.Mhz + " MHz" : ""
            }.Where(x => x.Length > 0))
            : slot.Name + " · " + T("cfg_ram_empty");

        // For a filled slot the name skips empty parts: Maker and Part are joined and trimmed so a
        // missing one leaves no stray space, and a zero Mhz drops the speed. For example, Name
        // "DIMM1", Maker "", Part "X", Gb 8, Mhz 0 gives "DIMM1 · X · 8 GB".
        AutomationProperties.SetName(body, tip);

        wrap.Children.Add(body);
        wrap.Children.Add(new TextBlock {
            Text = slot.Name, FontSize = 11.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>(slot.Filled ? "SwFgBrush" : "SwDimBrush"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        wrap.Children.Add(new TextBlock {
            Text = slot.Filled ? slot.Gb + " GB" : T("cfg_ram_empty"),
            FontSize = 10, Foreground = Res<Brush>(slot.Filled ? "SwMutedBrush" : "SwDimBrush"),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        // Un fundal transparent pe wrap face toată coloana să răspundă la hover.
        wrap.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        // The tooltip is attached to the whole column, not just the body, so hovering the name or
        // size label also shows it.
        ToolTipService.SetToolTip(wrap, new ToolTip { Content = TipContent(slot), MaxWidth = 320 });
        HintToolTip.SetFastHover(wrap, true);
        return wrap;
    }

    /// <summary>Conținutul tooltip-ului: numele și tipul, apoi un tabel cu fabricant,
    /// model, mărime, viteză, viteza nominală (dacă diferă) și locația.</summary>
    private static FrameworkElement TipContent(RamSlot slot) {
        // The header line comes first for both cases, and an empty slot returns right after its
        // single explanatory line.
        StackPanel row = new StackPanel { Spacing = 4, MinWidth = 200 };

        // Primul rând: numele slotului și, dacă e cunoscut, tipul memoriei.
        row.Children.Add(new TextBlock {
            Text = slot.Name + (slot.Filled && slot.Info?.Kind is { Length: > 0 } kind ? " · " + kind : ""),
            FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 13,
            Foreground = Res<Brush>("SwFgBrush")
        });

        if (!slot.Filled) {
            row.Children.Add(new TextBlock {
                Text = T("pc_ram_tip_empty"), FontSize = 12,
                Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap
            });
            return row;
        }

        // Rows are collected first so the grid gets exactly one row per known field, and size is
        // the only field that is always present. For example, Maker set, Part empty, Mhz 3200 and
        // RatedMhz 3600 give maker, size, speed and rated.
        List<(string Label, string Value)> rows = new();
        if (slot.Maker.Length > 0) rows.Add((T("pc_ram_tip_maker"), slot.Maker));
        if (slot.Part.Length > 0) rows.Add((T("pc_ram_tip_model"), slot.Part));
        rows.Add((T("pc_ram_tip_size"), slot.Gb + " GB"));
        if (slot.Mhz > 0) rows.Add((T("pc_ram_tip_speed"), slot.Mhz + " MHz"));
        // Rated speed appears only when it is positive and differs from the current speed. Mhz
        // 2133 with RatedMhz 3200 shows both rows, while equal values show only the speed row.
        if (slot.Info is { RatedMhz: > 0 } info && info.RatedMhz != slot.Mhz)
            rows.Add((T("pc_ram_tip_rated"), info.RatedMhz + " MHz"));
        // The pattern has already proven Locator non-null and non-empty, which is why the
        // null-forgiving operator on the next line is sound.
        if (slot.Info is { Locator: { Length: > 0 } })
            rows.Add((T("pc_ram_tip_loc"), slot.Info.Locator!));

        Grid grid = new Grid { ColumnSpacing = 12, RowSpacing = 3 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The label column sizes to its widest label and the value column takes the rest with
        // wrapping, so long part numbers wrap instead of widening the tooltip past MaxWidth.
        for (int i = 0; i < rows.Count; i++) {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock label = new TextBlock { Text = rows[i].Label, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush") };
            TextBlock val = new TextBlock { Text = rows[i].Value, FontSize = 11.5, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(label, i); Grid.SetRow(val, i); Grid.SetColumn(val, 1);
            grid.Children.Add(label); grid.Children.Add(val);
        }
        row.Children.Add(grid);
        return row;
    }

    /// <summary>
    /// Maps the level to a badge text key and a brush key, and any level not listed falls back to
    /// the unknown text in the dim brush. The same brush colours both the badge border and its
    /// text.
    /// </summary>
    private static FrameworkElement Verdict(RamLayout ram) {
        (string key, string role) = ram.Level switch {
            TipLevel.Ok => ("cfg_pre_lv_ok", "SwAccBrush"),
            TipLevel.Change => ("cfg_pre_lv_change", "SwWarnBrush"),
            TipLevel.Consider => ("cfg_pre_lv_consider", "SwMutedBrush"),
            _ => ("cfg_pre_lv_unknown", "SwDimBrush")
        };

        Grid grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new Border {
            BorderBrush = Res<Brush>(role), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 2),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock {
                Text = T(key), FontSize = 10.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>(role)
            }
        });
        // Args is split on '|' and each piece becomes one format argument. For example, "16|32"
        // fills {0} with "16" and {1} with "32", and an empty Args still yields one empty-string
        // argument. A localized text with more placeholders than pieces makes string.Format throw
        // FormatException.
        TextBlock msg = new TextBlock {
            Text = string.Format(T(ram.Key), ram.Args.Split('|').Cast<object>().ToArray()),
            FontSize = 11.5, Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(msg, 1);
        grid.Children.Add(msg);
        return grid;
    }

    /// <summary>
    /// Uses the same badge-plus-message two-column layout as Verdict, but on a soft warning
    /// background with a fixed conflict badge.
    /// </summary>
    private static FrameworkElement MixedWarning(RamLayout ram) {
        Border box = new Border {
            Background = Res<Brush>("SwWarnSoftBrush"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8)
        };

        Grid grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new Border {
            BorderBrush = Res<Brush>("SwWarnBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 2),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock {
                Text = T("pc_hw_conflict_badge"), FontSize = 10.5,
                FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwWarnBrush")
            }
        });
        // The message placeholder is filled with the text that ConfigRamSlots.MixedWhat returns
        // for the layout's four mixed flags: capacity, maker, part and speed.
        TextBlock msg = new TextBlock {
            Text = string.Format(T("cfg_hw_mixed"), ConfigRamSlots.MixedWhat(ram.MixedCap, ram.MixedMaker, ram.MixedPart, ram.MixedSpeed)),
            FontSize = 11.5, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(msg, 1);
        grid.Children.Add(msg);

        box.Child = grid;
        return box;
    }
}
