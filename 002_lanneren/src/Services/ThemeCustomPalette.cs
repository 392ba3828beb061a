/*
 * Settings panel for the custom theme colours. It shows five colour wells (background, cards,
 * accent, text, icons; the icon well is hidden), a fixed grid of swatches, and a button that opens
 * a full ColorPicker. Clicking a well sets _slot. Each swatch click and each picker change goes
 * through Commit into the selected slot. Commit checks customization access, normalizes the hex,
 * stores it on the App and in the user-data vault, and repaints through Reload. It reapplies the
 * theme when "custom" is active. Reload runs on every Loaded, so the wells match the current
 * settings.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Services;

public sealed class ThemeCustomPalette : StackPanel
{
    private readonly Border _bgWell;
    private readonly Border _cardWell;
    private readonly Border _accWell;
    private readonly Border _fgWell;
    private readonly Border _iconWell;
    /// <summary>
    /// Accent is the slot edited until the user picks another well.
    /// </summary>
    private string _slot = "acc";

    public ThemeCustomPalette()
    {
        Spacing = 10;

        var hint = new TextBlock
        {
            Text = Core.LangExtension.Get("settings_theme_custom_hint",
                "Pick a background, cards and an accent from the palette."),
            TextWrapping = TextWrapping.Wrap,
            Style = TryStyle("SwSetRowHint")
        };
        Children.Add(hint);

        var wells = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        wells.Children.Add(Slot("bg", Core.LangExtension.Get("settings_theme_slot_bg", "Background"), out _bgWell));
        wells.Children.Add(Slot("card", Core.LangExtension.Get("settings_theme_slot_card", "Cards"), out _cardWell));
        wells.Children.Add(Slot("acc", Core.LangExtension.Get("settings_theme_slot_acc", "Accent"), out _accWell));
        wells.Children.Add(Slot("text", Core.LangExtension.Get("settings_theme_slot_text", "Text"), out _fgWell));
        StackPanel iconSlot = Slot("icon", Core.LangExtension.Get("settings_theme_slot_icon", "Icons"), out _iconWell);
        // The icon well is built and wired like the others but collapsed, so it cannot be clicked.
        // Reload still paints it and MarkSlot still highlights it.
        iconSlot.Visibility = Visibility.Collapsed;
        wells.Children.Add(iconSlot);
        Children.Add(wells);

        var paletteLabel = new TextBlock
        {
            Text = Core.LangExtension.Get("settings_theme_palette", "Palette"),
            Style = TryStyle("SwSetRowTitle")
        };
        Children.Add(paletteLabel);

        const int SwatchesPerRow = 8;
        const int Swatch = 32;
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (int c = 0; c < SwatchesPerRow; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Swatch) });
        // Ceiling division. The 24 palette entries give 3 rows; 25 would give 4.
        int rows = (Palette.Length + SwatchesPerRow - 1) / SwatchesPerRow;
        for (int r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < Palette.Length; i++)
        {
            string hex = Palette[i];
            var btn = new Button
            {
                Width = Swatch, Height = Swatch, Padding = new Thickness(0),
                Background = new SolidColorBrush(RedesignThemeService.ParseHex(hex, "#101214")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Tag = hex
            };
            // _slot is read when the button is clicked, not when it is built, so a swatch always
            // lands in the currently selected well. hex is declared inside the loop, so each
            // handler keeps its own colour.
            btn.Click += (_, _) => Commit(_slot, hex);
            // Row-major placement: entry 10 goes to column 2, row 1.
            Grid.SetColumn(btn, i % SwatchesPerRow);
            Grid.SetRow(btn, i / SwatchesPerRow);
            grid.Children.Add(btn);
        }

        var open = new Button
        {
            Content = Core.LangExtension.Get("settings_theme_open_picker", "Color palette"),
            Style = TryStyle("SwGhostButton"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            MinHeight = 36
        };
        open.Click += (_, _) => OpenPicker(open);
        var paletteRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        paletteRow.Children.Add(grid);
        paletteRow.Children.Add(open);
        Children.Add(paletteRow);

        // Runs on every Loaded, not once, so values changed elsewhere show when the panel returns
        // to the tree.
        Loaded += (_, _) => Reload();
    }

    private void SelectSlot(string slot)
    {
        _slot = slot;
        MarkSlot();
    }

    public void Reload()
    {
        // Without the App type there are no stored colours to read, so the wells keep their
        // current look.
        if (Application.Current is not App) return;
        Paint(_bgWell, RedesignThemeService.CustomSlotHex("bg"));
        Paint(_cardWell, RedesignThemeService.CustomSlotHex("card"));
        Paint(_accWell, RedesignThemeService.CustomSlotHex("acc"));
        Paint(_fgWell, RedesignThemeService.CustomSlotHex("text"));
        Paint(_iconWell, RedesignThemeService.CustomSlotHex("icon"));
        MarkSlot();
    }

    private StackPanel Slot(string slot, string title, out Border well)
    {
        well = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), Tag = slot
        };
        var hit = new Button
        {
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = well,
            Tag = slot
        };
        // One slot is edited at a time: picking a swatch or the overflow
        // picker always lands in the slot highlighted here.
        string captured = slot;
        hit.Click += (_, _) => SelectSlot(captured);
        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                hit,
                new TextBlock { Text = title, HorizontalAlignment = HorizontalAlignment.Center, Style = TryStyle("SwDimText") }
            }
        };
    }

    private async void OpenPicker(FrameworkElement anchor)
    {
        if (Application.Current is not App app) return;
        // Access is checked before the picker opens, and Commit checks it again for swatch clicks.
        if (!AppearanceAccess.CanCustomize(app))
        {
            AppearanceAccess.ShowUpsell(XamlRoot, "custom", demoFriendly: false);
            return;
        }
        // The slot is captured now, so the open picker keeps writing to this slot even if _slot
        // changes meanwhile.
        string slot = _slot;
        string current = RedesignThemeService.CustomSlotHex(slot);

        var picker = new ColorPicker
        {
            ColorSpectrumShape = ColorSpectrumShape.Box,
            IsAlphaEnabled = false,
            IsMoreButtonVisible = false,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            MinWidth = 320,
            Color = RedesignThemeService.ParseHex(current, "#57C93A")
        };
        // Every colour change commits at once, which gives a live preview. Each channel becomes
        // two uppercase hex digits and alpha is dropped: R=87, G=201, B=58 becomes "#57C93A".
        picker.ColorChanged += (_, e) =>
        {
            Windows.UI.Color c = e.NewColor;
            string hex = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            Commit(slot, hex);
        };

        // A ContentDialog needs a XamlRoot. Without one the picker opens in a flyout anchored to
        // the button.
        if (XamlRoot == null)
        {
            new Flyout
            {
                Content = picker,
                Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Top
            }.ShowAt(anchor);
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Content = picker,
            PrimaryButtonText = Core.LangExtension.Get("settings_theme_picker_done", "Done"),
            DefaultButton = ContentDialogButton.Primary
        };
        // An exception from ShowAsync is swallowed. The colours already committed by ColorChanged
        // stay in place.
        try { await dialog.ShowAsync(); } catch { }
    }

    private void Commit(string slot, string hex)
    {
        if (Application.Current is not App app) return;
        if (!AppearanceAccess.CanCustomize(app))
        {
            AppearanceAccess.ShowUpsell(XamlRoot, "custom", demoFriendly: false);
            return;
        }
        _slot = slot;
        // NormalizeHex gets a per-slot fallback; any slot name not matched here is treated as the
        // accent.
        string fallbackHex = slot switch
        {
            "bg" => "#101214",
            "card" => "#1B1D21",
            "text" => "#E6E8E6",
            "icon" => "#9AA09B",
            _ => "#57C93A"
        };
        string normalized = RedesignThemeService.NormalizeHex(hex, fallbackHex);
        // The text slot maps to the "Fg" key and App property. An unknown slot falls to the
        // accent, the same as the fallback above.
        string settingKey = slot switch
        {
            "bg" => "UiThemeCustomBg",
            "card" => "UiThemeCustomCard",
            "text" => "UiThemeCustomFg",
            "icon" => "UiThemeCustomIcon",
            _ => "UiThemeCustomAcc"
        };
        if (slot == "bg") app.UiThemeCustomBg = normalized;
        else if (slot == "card") app.UiThemeCustomCard = normalized;
        else if (slot == "text") app.UiThemeCustomFg = normalized;
        else if (slot == "icon") app.UiThemeCustomIcon = normalized;
        else app.UiThemeCustomAcc = normalized;
        // Before the vault is initialized, the value is kept only on the App property for this
        // session.
        if (Engine.Management.UserDataVault.IsInitialized)
            Engine.Management.UserDataVault.UpsertSettingValue(settingKey, normalized);
        // Reload repaints the wells and the highlight. The live theme is reapplied only while
        // "custom" is selected, with saveSelection false so the chosen theme is not rewritten.
        Reload();
        if (RedesignThemeService.Normalize(app.UiTheme) == "custom")
            RedesignThemeService.Apply("custom", saveSelection: false);
    }

    private void MarkSlot()
    {
        Highlight(_bgWell, _slot == "bg");
        Highlight(_cardWell, _slot == "card");
        Highlight(_accWell, _slot == "acc");
        Highlight(_fgWell, _slot == "text");
        Highlight(_iconWell, _slot == "icon");
    }

    private static void Highlight(Border well, bool on)
    {
        // The selected well gets a 2px border. The brush is replaced only when the resource
        // exists; otherwise the previous brush stays.
        well.BorderThickness = new Thickness(on ? 2 : 1);
        var res = Application.Current?.Resources;
        if (res != null && res.TryGetValue(on ? "SwAccBrush" : "SwCtlLineBrush", out object? brush)
            && brush is Brush b)
        {
            well.BorderBrush = b;
        }
    }

    private static void Paint(Border well, string hex)
        => well.Background = new SolidColorBrush(RedesignThemeService.ParseHex(hex, "#101214"));

    private static Style? TryStyle(string key)
    {
        var res = Application.Current?.Resources;
        // Returns null for a missing or non-Style resource, and the control then keeps its default
        // style.
        if (res != null && res.TryGetValue(key, out object? style) && style is Style s) return s;
        return null;
    }

    /// <summary>
    /// 24 entries, filling three rows of eight in the swatch grid.
    /// </summary>
    private static readonly string[] Palette =
    {
        "#101214", "#0C0F17", "#140E0C", "#0A1016", "#100C16", "#1A120F", "#121820", "#18141C",
        "#57C93A", "#35D38B", "#E07A2F", "#4BA3E3", "#A78BFA", "#F472B6", "#F0B243", "#22D3EE",
        "#F4F4F4", "#FFFFFF", "#C8C8C8", "#141618", "#1C1C1C", "#000000", "#5E5E5E", "#9AA09B"
    };
}
