using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>
/// The body of a player card (FriendsCardBuilder's JSON, one per computer): hardware, the measured
/// games and the settings a friend shares, beside this PC's own card. Privacy bits: 1 hardware,
/// 2 FPS, 8 settings (a cleared bit = the friend hides that part).
/// </summary>
internal static class FriendCardContent
{
    private const int BitHw = 1, BitFps = 2, BitSettings = 8;

    /// <summary>What the card's buttons do: apply one setting (key, value), show a setting in the app, apply a list (key, items, merge).</summary>
    public sealed record Actions(
        Func<string, string, Task<bool>> ApplyOne,
        Action<string> Show,
        Func<string, IReadOnlyList<string>, bool, Task<bool>>? ApplyList);

    private static string L(string key, string fallback) => LangExtension.Get(key, fallback);
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Why the card asks for PawnIO: the BIOS and memory readings need it.</summary>
    public static string PawnWhy() => L("friends_pawn_why",
        "Karta gracza pokazuje ustawienia BIOS i pamięci tylko z PawnIO. Zainstalować je teraz?");

    public static UIElement Build(IReadOnlyList<(string, JsonElement)> cards, int privacy, string nick,
        JsonElement mine, bool pro, Actions actions, string pid)
    {
        var col = new StackPanel { Spacing = 14 };
        foreach (var (device, card) in cards)
        {
            if (cards.Count > 1) col.Children.Add(Head(device));
            if ((privacy & BitHw) == 0 && !Has(card, "hw")) col.Children.Add(Hidden(L("friends_card_hw", "Sprzęt")));
            else col.Children.Add(HardwareSection(card, mine));
            if ((privacy & BitFps) == 0 && !Has(card, "fps")) col.Children.Add(Hidden("FPS"));
            else col.Children.Add(GamesSection(card, mine));
            if ((privacy & BitSettings) != 0 || Has(card, "settings"))
                col.Children.Add(SettingsSection(card, pro, actions, nick));
        }
        return new ScrollViewer { Content = col, Tag = pid };
    }

    /// <summary>My own cards as friends see them (nothing to compare or apply).</summary>
    public static UIElement BuildSelf(IReadOnlyList<(string, JsonElement)> cards, int privacy)
    {
        var col = new StackPanel { Spacing = 14 };
        if (cards.Count == 0) col.Children.Add(Muted(L("friends_my_card_none", "Karta pojawi się po pierwszej synchronizacji.")));
        var empty = JsonDocument.Parse("{}").RootElement.Clone();
        foreach (var (device, card) in cards)
        {
            col.Children.Add(Head(device));
            col.Children.Add((privacy & BitHw) == 0 ? Hidden(L("friends_card_hw", "Sprzęt")) : HardwareSection(card, empty));
            col.Children.Add((privacy & BitFps) == 0 ? Hidden("FPS") : GamesSection(card, empty));
        }
        return new ScrollViewer { Content = col };
    }

    private static UIElement HardwareSection(JsonElement card, JsonElement mine)
    {
        var box = Section(L("friends_card_hw", "Sprzęt"));
        var hw = Obj(card, "hw");
        var my = Obj(mine, "hw");
        AddRow(box, "CPU", Str(hw, "cpu"), Str(my, "cpu"));
        AddRow(box, "GPU", Str(hw, "gpu"), Str(my, "gpu"));
        AddRow(box, "RAM", Gb(hw), Gb(my));
        AddRow(box, "Windows", Str(hw, "os"), Str(my, "os"));
        return Card(box);
    }

    private static UIElement GamesSection(JsonElement card, JsonElement mine)
    {
        var box = Section(L("friends_card_fps", "Ostatnie gry (FPS)"));
        var myGames = Arr(mine, "fps").ToDictionary(g => Str(g, "game"), g => g, StringComparer.OrdinalIgnoreCase);
        int n = 0;
        foreach (var g in Arr(card, "fps"))
        {
            var game = Str(g, "game");
            if (game.Length == 0) continue;
            n++;
            var theirs = string.Format(CultureInfo.CurrentCulture, "{0:0} FPS · 1% {1:0}", Num(g, "avg"), Num(g, "low1"));
            var mineText = myGames.TryGetValue(game, out var m)
                ? string.Format(CultureInfo.CurrentCulture, "{0:0} FPS · 1% {1:0}", Num(m, "avg"), Num(m, "low1"))
                : "";
            AddRow(box, FriendsGameCatalog.Find(game.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? game[..^4] : game).Name, theirs, mineText);
        }
        if (n == 0) box.Children.Add(Muted(L("friends_card_no_fps", "Brak pomiarów FPS.")));
        return Card(box);
    }

    /// <summary>Settings the friend shares ({"settings": {key: value}, "lists": {key: [items]}}); each one
    /// that differs from mine can be shown in the app and (PRO keys only with PRO) applied.</summary>
    private static UIElement SettingsSection(JsonElement card, bool pro, Actions actions, string nick)
    {
        var box = Section(L("friends_card_settings", "Ustawienia"));
        int n = 0;
        foreach (var p in Props(card, "settings"))
        {
            var key = p.Name;
            var value = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
            n++;
            var row = RowGrid(FriendsSettingCatalog.Title(key), value, "");
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            bool allowed = pro || !FriendsSettingCatalog.IsPro(key);
            var apply = new Button { Content = L("friends_card_apply", "Ustaw jak u znajomego"), IsEnabled = allowed, FontSize = 12 };
            apply.Click += async (_, _) =>
            {
                apply.IsEnabled = false;
                if (await actions.ApplyOne(key, value)) apply.Content = L("friends_card_applied", "Ustawione");
                else apply.IsEnabled = true;
            };
            var show = new Button { Content = "\u2192", FontSize = 12 };
            ToolTipService.SetToolTip(show, L("friends_card_show", "Pokaż w aplikacji"));
            show.Click += (_, _) => actions.Show(key);
            buttons.Children.Add(apply);
            buttons.Children.Add(show);
            Grid.SetColumn(buttons, 3);
            row.Children.Add(buttons);
            box.Children.Add(row);
        }
        if (actions.ApplyList != null)
        {
            foreach (var p in Props(card, "lists"))
            {
                if (p.Value.ValueKind != JsonValueKind.Array) continue;
                var key = p.Name;
                var items = p.Value.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToList();
                n++;
                var row = RowGrid(FriendsSettingCatalog.Title(key), string.Format(L("friends_card_list_n", "{0} pozycji"), items.Count), "");
                var add = new Button { Content = L("friends_card_list_add", "Dopisz do mojej listy"), FontSize = 12,
                    IsEnabled = pro || !FriendsSettingCatalog.IsPro(key) };
                add.Click += async (_, _) =>
                {
                    add.IsEnabled = false;
                    if (!await actions.ApplyList(key, items, true)) add.IsEnabled = true;
                };
                Grid.SetColumn(add, 3);
                row.Children.Add(add);
                box.Children.Add(row);
            }
        }
        if (n == 0) box.Children.Add(Muted(string.Format(L("friends_card_no_settings", "{0} nie udostępnia ustawień."), nick)));
        return Card(box);
    }

    // ---- JSON reads (missing parts read as empty) ----

    private static bool Has(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

    private static JsonElement Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

    private static IEnumerable<JsonElement> Arr(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).ToList()
            : Enumerable.Empty<JsonElement>();

    private static IEnumerable<JsonProperty> Props(JsonElement e, string name)
    {
        var o = Obj(e, name);
        return o.ValueKind == JsonValueKind.Object ? o.EnumerateObject().ToList() : Enumerable.Empty<JsonProperty>();
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object ? FriendsSnapshot.Str(e, name) : "";

    private static double Num(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object ? FriendsSnapshot.Num(e, name) : 0;

    private static string Gb(JsonElement hw)
    {
        var gb = Num(hw, "ram_gb");
        return gb > 0 ? gb.ToString("0", CultureInfo.CurrentCulture) + " GB" : "";
    }

    // ---- look ----

    private static StackPanel Section(string title)
    {
        var box = new StackPanel { Spacing = 6 };
        box.Children.Add(new TextBlock { Text = title, FontSize = 14, Foreground = Res("SwFgBrush") });
        var head = RowGrid("", L("friends_card_theirs", "Znajomy"), L("friends_card_mine", "Ty"));
        head.Opacity = 0.7;
        box.Children.Add(head);
        return box;
    }

    private static void AddRow(StackPanel box, string label, string theirs, string mine)
    {
        if (theirs.Length == 0 && mine.Length == 0) return;
        box.Children.Add(RowGrid(label, theirs, mine));
    }

    private static Grid RowGrid(string label, string theirs, string mine)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddText(grid, label, 0, "SwMutedBrush");
        AddText(grid, theirs, 1, "SwFgBrush");
        AddText(grid, mine, 2, "SwMutedBrush");
        return grid;
    }

    private static void AddText(Grid grid, string text, int column, string brush)
    {
        var t = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Res(brush),
            VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(t, column);
        grid.Children.Add(t);
    }

    private static Border Card(UIElement child) => new()
    {
        Style = (Style)Application.Current.Resources["SwCard"], Padding = new Thickness(14, 10, 14, 10), Child = child
    };

    private static TextBlock Head(string text) => new() { Text = text, FontSize = 15, Foreground = Res("SwFgBrush") };

    private static UIElement Hidden(string what) =>
        Card(Muted(string.Format(L("friends_card_hidden", "{0}: znajomy ukrywa tę część karty."), what)));

    private static TextBlock Muted(string text) => new()
    {
        Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Res("SwMutedBrush")
    };
}
