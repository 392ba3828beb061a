/*
 * Builds a read-only WinUI preview of a PRO settings snapshot received from another user,
 * optionally shown next to the local snapshot. Build stacks an intro text, a header, a card of
 * setting rows and, when at least one list is non-empty, a card of list rows. Each setting row
 * comes from Items: its selector turns a snapshot into a raw token ("on", "off", a number or a
 * level). Show turns that token into display text, and Line lays title, sender value and own value
 * into a three-column grid. Brushes, fonts and styles come from Application.Current.Resources, so
 * Build needs the app's resources loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>Podgląd przychodzącego udostępnienia profilu PRO („co jest w tym profilu”):
/// tytuł i nicki, ustawienia wierszami (wartość nadawcy wyróżniona, gdy różni się od własnej;
/// przy podanym własnym profilu także jego wartość) i niepuste listy jako wiersze z ilościami.</summary>
internal static class FriendProfilePreview
{
    private static string L(string key, string fallback) => Core.LangExtension.Get(key, fallback);
    /// <summary>
    /// The cast assumes the resource stored under key is a Brush; Font makes the same assumption
    /// for FontFamily.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    private static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];
    /// <summary>
    /// Produces the raw tokens that Show recognizes; Build compares these raw tokens, so
    /// translations never affect which rows count as different.
    /// </summary>
    private static string B(bool v) => v ? "on" : "off";

    /// <summary>Klucz katalogu i reguła odczytu wartości z profilu PRO.</summary>
    private sealed record Item(string CatalogKey, Func<Engine.Management.ProSettingsSnapshot, string?> Value);

    /// <summary>
    /// Array order is the display order of setting rows. A null KillRelaunchAskToast reads as off.
    /// For game priority and MMCSS, an enabled setting shows its level, or "on" when the level is
    /// null; a disabled one shows "off" whatever its level.
    /// </summary>
    private static readonly Item[] Items =
    {
        new("pro.settings.explorer_exe", s => B(s.ExplorerExe)),
        new("pro.settings.optimize_pro_explorer_mask", s => B(s.ExplorerMask)),
        new("pro.settings.delay_10_sec", s => B(s.DelayEnabled)),
        new("pro.addon.delay_time", s => s.DelayMs.ToString()),
        new("pro.settings.suspendprocesslist", s => B(s.SuspendList)),
        new("pro.settings.killprocesslist", s => B(s.KillList)),
        new("pro.settings.KillRelaunchAskToast", s => B(s.KillRelaunchAskToast.GetValueOrDefault())),
        new("pro.settings.ApiSuspendList", s => B(s.ApiSuspendList)),
        new("pro.settings.ApiKillList", s => B(s.ApiKillList)),
        new("pro.settings.ApiExcludeList", s => B(s.ApiExcludeList)),
        new("pro.settings.CustomDetectListPro", s => B(s.CustomDetect)),
        new("pro.settings.excludeslist", s => B(s.ExcludesList)),
        new("pro.settings.Afinity_pro", s => B(s.Affinity)),
        new("pro.settings.ram_ussage_background", s => B(s.RamBackground)),
        new("pro.settings.KernelTimer_High_Freq", s => B(s.KernelTimer)),
        new("pro.settings.KernelTimer_SkipList", s => B(s.KernelTimerSkipList)),
        new("pro.settings.FocusAssist_pro", s => B(s.FocusAssist)),
        new("pro.settings.GamePriority_pro", s => s.GamePriority ? (s.GamePriorityLevel ?? "on") : "off"),
        new("pro.settings.MmcssGames_pro", s => s.MmcssGames ? (s.MmcssLevel ?? "on") : "off"),
    };

    // Listy z rozmiarami (PRO Load Lists / listy PRO+ / kernel timer skip / RAM clean skip / listy strojenia):
    // wiersz z ilością i listą procesów w podpowiedzi.
    private static readonly (string Name, Func<Engine.Management.ProSettingsSnapshot, List<string>?> Get)[] Lists =
    {
        ("Suspend list", s => s.SuspendProcesses),
        ("Close list", s => s.KillProcesses),
        ("Fullscreen detection", s => s.WindowedGameProcesses),
        ("Exclusions", s => s.ExcludeProcesses),
        ("Kernel timer skip", s => s.KernelTimerSkipProcesses),
        ("RAM clean skip", s => s.RamCleanSkipProcesses),
        ("Game priority exclusions", s => s.GamePriorityExcludeProcesses),
        ("Affinity exclusions", s => s.AffinityExcludeProcesses),
    };

    /// <summary>
    /// Read with the same index as Lists, so both arrays must stay aligned and equally long; a list
    /// without a matching key here makes ListTitleKeys[i] throw.
    /// </summary>
    private static readonly string[] ListTitleKeys =
    {
        "pro.settings.suspendprocesslist",
        "pro.settings.killprocesslist",
        "pro.settings.CustomDetectListPro",
        "pro.settings.excludeslist",
        "pro.settings.KernelTimer_SkipList",
        "pro.settings.ram_ussage_background",
        "pro.settings.GamePriority_pro",
        "pro.settings.Afinity_pro",
    };

    /// <summary>
    /// "on"/"off" become localized words. An integer of at least 100 is treated as milliseconds,
    /// e.g. "10000" gives "10 s" and "1500" gives "1.5 s", with the current culture's decimal
    /// separator. Smaller integers, level names, "-" and null pass through unchanged.
    /// </summary>
    private static string? Show(string? raw) => raw switch
    {
        "on" => L("friends_val_on", "wł."),
        "off" => L("friends_val_off", "wył."),
        _ => int.TryParse(raw, out int ms) && ms >= 100 ? $"{ms / 1000.0:0.#} s" : raw,
    };

    /// <summary>
    /// Columns are title (star), sender value (96 px) and own value (70 px). Header mode blanks the
    /// title, uses smaller dim text and trims the top padding. differs sets the title in semibold
    /// and the sender value in the accent brush.
    /// </summary>
    private static Grid Line(string title, string? theirs, string? mine, bool header, bool differs)
    {
        Grid line = new()
        {
            ColumnSpacing = 10,
            Padding = new Thickness(0, header ? 0 : 3, 0, header ? 4 : 3),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(96) },
                new ColumnDefinition { Width = new GridLength(70) },
            },
        };
        TextBlock t = new()
        {
            Text = header ? "" : title,
            FontSize = 12.5,
            Foreground = Res(differs ? "SwFgBrush" : "SwMutedBrush"),
            FontFamily = Font(differs ? "SwFontSemiBold" : "SwFont"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The full title stays reachable when the text is trimmed with an ellipsis; in header rows
        // only the tooltip shows it.
        ToolTipService.SetToolTip(t, title);
        line.Children.Add(t);

        TextBlock a = new()
        {
            Text = theirs,
            FontSize = header ? 11 : 12.5,
            FontFamily = Font("SwFontSemiBold"),
            Foreground = Res(header ? "SwDimBrush" : (differs ? "SwAccHiBrush" : "SwFgBrush")),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(a, 1);
        line.Children.Add(a);

        TextBlock b = new()
        {
            Text = mine,
            FontSize = header ? 11 : 12,
            FontFamily = Font(header ? "SwFontSemiBold" : "SwFont"),
            Foreground = Res("SwDimBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(b, 2);
        line.Children.Add(b);
        return line;
    }

    /// <summary>Buduje treść podglądu: opis, ustawienia nadawcy obok własnych i niepuste listy.</summary>
    public static UIElement Build(Engine.Management.ProSettingsSnapshot theirs, Engine.Management.ProSettingsSnapshot? mine,
        string nick, string profileName)
    {
        // Spacing separates the intro, header and cards.
        StackPanel root = new() { Spacing = 14 };
        root.Children.Add(new TextBlock
        {
            Text = string.Format(L("friends_import_pro", "{0} udostępnił profil PRO „{1}”. Dodać go jako nowy profil? Twoje profile zostaną bez zmian."), nick, profileName),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 19,
            Foreground = Res("SwMutedBrush"),
        });

        StackPanel header = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new FontIcon { Glyph = "\uE945", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14, Foreground = Res("SwAccHiBrush") });
        header.Children.Add(new TextBlock { Text = L("friends_pro_preview_title", "Co jest w tym profilu"), FontFamily = Font("SwFontSemiBold"), FontSize = 14, Foreground = Res("SwFgBrush") });
        root.Children.Add(header);

        StackPanel settings = new() { Spacing = 4 };
        // Header row: the sender's nick labels the middle column and "you" labels the own-value
        // column.
        settings.Children.Add(Line(L("friends_pro_preview_title", "Co jest w tym profilu"), nick, L("friends_you", "ty"), true, false));
        foreach (Item item in Items)
        {
            string? a = item.Value(theirs);
            // Without an own profile the own column shows "-", and differs stays false below, so
            // no row is highlighted.
            string? b = mine == null ? "-" : item.Value(mine);
            settings.Children.Add(Line(
                FriendsSettingCatalog.Title(item.CatalogKey),
                Show(a),
                Show(b),
                false,
                mine != null && a != b));
        }
        root.Children.Add(new Border { Style = (Style)Application.Current.Resources["SwCard"], Padding = new Thickness(12, 8, 12, 8), Child = settings });

        StackPanel lists = new() { Spacing = 4 };
        lists.Children.Add(new TextBlock { Text = L("friends_pro_preview_lists", "Listy"), FontFamily = Font("SwFontSemiBold"), FontSize = 12, Foreground = Res("SwDimBrush") });
        bool any = false;
        for (int i = 0; i < Lists.Length; i++)
        {
            var list = Lists[i].Get(theirs);
            // Null and empty lists produce no row, but i still advances, so titles stay paired
            // with their lists.
            if (list == null || list.Count == 0) continue;
            any = true;
            Grid row = Line(FriendsSettingCatalog.Title(ListTitleKeys[i]), string.Format(L("friends_pro_preview_items", "pozycji: {0}"), list.Count), "", false, false);
            // The tooltip names at most 12 entries; with 15 entries it shows the first 12 joined
            // by ", " followed by "…".
            ToolTipService.SetToolTip(row, string.Join(", ", list.Take(12)) + (list.Count > 12 ? "…" : ""));
            lists.Children.Add(row);
        }
        // The lists card is added only if at least one row was produced; otherwise its header text
        // is dropped too.
        if (any) root.Children.Add(new Border { Style = (Style)Application.Current.Resources["SwCard"], Padding = new Thickness(12, 8, 12, 8), Child = lists });
        return root;
    }
}
